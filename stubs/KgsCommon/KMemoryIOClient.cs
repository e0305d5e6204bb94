// Stand-in for the maker's KgsCommon library (not served): the PLC's 16-bit word memory, kept in
// the file "<ServerName>.mem" in the current directory (word n at byte 2n, little-endian).
using System;
using System.IO;
using System.Text;

namespace KgsCommon
{
    public class KMemoryIOClient
    {
        private const int WordCount = 65536;

        private readonly object cv_Lock = new object();
        private FileStream cv_File;

        public KMemoryIOClient()
        {
            ServerName = "";
        }

        public string ServerName { get; set; }

        public bool Connected
        {
            get { return cv_File != null; }
        }

        public void Open()
        {
            lock (cv_Lock)
            {
                if (cv_File != null)
                    return;
                try
                {
                    string pathName = Path.Combine(Environment.CurrentDirectory, ServerName + ".mem");
                    FileStream file = new FileStream(pathName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite, 1, FileOptions.WriteThrough);
                    if (file.Length < WordCount * 2)
                        file.SetLength(WordCount * 2);
                    cv_File = file;
                }
                catch (Exception)
                {
                    cv_File = null;
                }
            }
        }

        public int GetPortValue(int m_Port)
        {
            byte[] data = ReadWords(m_Port, 1);
            return data.Length < 2 ? 0 : data[0] | (data[1] << 8);
        }

        public void SetPortValue(int m_Port, int m_Value)
        {
            lock (cv_Lock)
            {
                if (cv_File == null || m_Port < 0 || m_Port >= WordCount)
                    return;
                try
                {
                    cv_File.Seek((long)m_Port * 2, SeekOrigin.Begin);
                    cv_File.Write(new byte[] { (byte)(m_Value & 0xFF), (byte)((m_Value >> 8) & 0xFF) }, 0, 2);
                    cv_File.Flush();
                }
                catch (Exception)
                {
                }
            }
        }

        public string GetBinaryLengthData(int m_Port, int m_Length)
        {
            byte[] data = ReadWords(m_Port, m_Length);
            int end = Array.IndexOf(data, (byte)0);
            return Encoding.ASCII.GetString(data, 0, end < 0 ? data.Length : end);
        }

        public int GetDeviceErrorCode(int m_Device)
        {
            return Connected ? 0 : 1;
        }

        // Reads m_Count words from m_Port fresh from the file (clipped to the memory); empty when
        // not connected or out of range.
        private byte[] ReadWords(int m_Port, int m_Count)
        {
            lock (cv_Lock)
            {
                if (cv_File == null || m_Port < 0 || m_Port >= WordCount || m_Count <= 0)
                    return new byte[0];
                int count = Math.Min(m_Count, WordCount - m_Port) * 2;
                byte[] data = new byte[count];
                try
                {
                    cv_File.Seek((long)m_Port * 2, SeekOrigin.Begin);
                    int done = 0;
                    while (done < count)
                    {
                        int n = cv_File.Read(data, done, count - done);
                        if (n <= 0)
                            break;
                        done += n;
                    }
                }
                catch (Exception)
                {
                }
                return data;
            }
        }
    }
}
