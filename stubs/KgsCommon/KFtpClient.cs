// Stand-in for the maker's KgsCommon library (not served): the FTP client, only constructed here.
namespace KgsCommon
{
    public class KFtpClient
    {
        public KFtpClient()
        {
        }
    }
}
