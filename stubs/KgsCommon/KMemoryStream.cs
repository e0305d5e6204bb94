// Stand-in for the maker's KgsCommon library (not served): a growable byte buffer.
using System.IO;

namespace KgsCommon
{
    public class KMemoryStream : MemoryStream
    {
        public int Size
        {
            get { return (int)Length; }
        }

        public void Write(byte[] m_Buffer, int m_Count)
        {
            if (m_Buffer != null && m_Count > 0)
                Write(m_Buffer, 0, m_Count);
        }

        public void Clear()
        {
            SetLength(0);
        }

        public void LoadFromFile(string m_PathName)
        {
            Clear();
            byte[] data = File.ReadAllBytes(m_PathName);
            Write(data, 0, data.Length);
            Position = 0;
        }

        public void SaveToFile(string m_PathName)
        {
            using (FileStream fs = new FileStream(m_PathName, FileMode.Create, FileAccess.Write))
            {
                fs.Write(GetBuffer(), 0, Size);
            }
        }
    }
}
