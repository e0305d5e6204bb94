// Stand-in for the maker's KgsCommon library (not served): a log written to one file per day.
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace KgsCommon
{
    public class KMemoLog
    {
        private static readonly object cv_FileLock = new object();
        private bool cv_Loaded;
        private string cv_Enabled = "1";
        private string cv_Path = "..\\Log\\";
        private string cv_FileName = "";

        public KMemoLog()
        {
        }

        public void LoadFromIni(string m_IniPathName, string m_SectionId)
        {
            KIniFile ini = new KIniFile(m_IniPathName);
            cv_Enabled = ini.ReadString(m_SectionId, "Enabled", "1");
            cv_Path = ini.ReadString(m_SectionId, "Path", "..\\Log\\");
            cv_FileName = ini.ReadString(m_SectionId, "FileName", m_SectionId);
            cv_Loaded = true;
        }

        public void SaveToIni(string m_IniPathName, string m_SectionId)
        {
            KIniFile ini = new KIniFile(m_IniPathName);
            ini.WriteString(m_SectionId, "Enabled", cv_Enabled);
            ini.WriteString(m_SectionId, "Path", cv_Path);
            ini.WriteString(m_SectionId, "FileName", cv_FileName.Length > 0 ? cv_FileName : m_SectionId);
        }

        public void WriteLog(string m_Text)
        {
            if (!cv_Loaded || cv_Enabled != "1")
                return;
            try
            {
                DateTime now = DateTime.Now;
                string folder = cv_Path;
                if (folder.Length > 0 && !folder.EndsWith("/") && !folder.EndsWith("\\"))
                    folder += folder.Contains("/") ? "/" : "\\";
                string pathName = folder + cv_FileName + "_" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log";
                string line = now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + m_Text + Environment.NewLine;
                lock (cv_FileLock)
                {
                    if (folder.Length > 0)
                        Directory.CreateDirectory(folder);
                    File.AppendAllText(pathName, line, new UTF8Encoding(false));
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
