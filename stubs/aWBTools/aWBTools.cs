// Stand-in for the aWBTools library (not served): the password check and transform that
// EqBase applies to a login report's password (SVID 2014) before it goes to the host.
using System.Security.Cryptography;
using System.Text;

namespace aWBTools
{
    public class aWBTools
    {
        public const int MIN_LENGTH = 4;
        public const int MAX_LENGTH = 16;

        // A password of 4 to 16 characters becomes the upper-case hex of its SHA-256 digest;
        // any other length is refused.
        public bool encryption(string m_Plain, ref string m_Encrypted)
        {
            if (m_Plain == null || m_Plain.Length < MIN_LENGTH || m_Plain.Length > MAX_LENGTH)
            {
                return false;
            }
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(m_Plain)))
                {
                    sb.Append(b.ToString("X2"));
                }
                m_Encrypted = sb.ToString();
            }
            return true;
        }
    }
}
