// Stand-in for the maker's KgsCommon library (not served): a plain INI file. Each write goes to
// the file at once; a write that changes nothing leaves the file untouched.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace KgsCommon
{
    public class KIniFile
    {
        private static readonly object cv_FileLock = new object();
        private readonly string cv_PathName;

        public KIniFile(string m_PathName)
        {
            cv_PathName = m_PathName;
        }

        private List<string> ReadLines()
        {
            return File.Exists(cv_PathName) ? new List<string>(File.ReadAllLines(cv_PathName, Encoding.UTF8)) : new List<string>();
        }

        private static string SectionOf(string m_Line)
        {
            string t = m_Line.Trim();
            return t.StartsWith("[") && t.EndsWith("]") ? t.Substring(1, t.Length - 2).Trim() : null;
        }

        // Returns the index of the key's line in the section, or -1; m_SectionEnd is where a new
        // key of the section goes (-1 when the section is missing).
        private static int FindKey(List<string> m_Lines, string m_Section, string m_Key, out int m_SectionEnd)
        {
            m_SectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < m_Lines.Count; i++)
            {
                string section = SectionOf(m_Lines[i]);
                if (section != null)
                {
                    inSection = string.Equals(section, m_Section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        m_SectionEnd = i + 1;
                    continue;
                }
                if (!inSection)
                    continue;
                if (m_Lines[i].Trim().Length > 0)
                    m_SectionEnd = i + 1;
                int eq = m_Lines[i].IndexOf('=');
                if (eq > 0 && string.Equals(m_Lines[i].Substring(0, eq).Trim(), m_Key, StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public string ReadString(string m_Section, string m_Key, string m_Default)
        {
            lock (cv_FileLock)
            {
                List<string> lines = ReadLines();
                int end;
                int i = FindKey(lines, m_Section, m_Key, out end);
                if (i < 0)
                    return m_Default;
                return lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
            }
        }

        public void WriteString(string m_Section, string m_Key, string m_Value)
        {
            lock (cv_FileLock)
            {
                List<string> lines = ReadLines();
                int end;
                int i = FindKey(lines, m_Section, m_Key, out end);
                string line = m_Key + "=" + m_Value;
                if (i >= 0)
                {
                    if (lines[i].Substring(lines[i].IndexOf('=') + 1).Trim() == (m_Value ?? "").Trim())
                        return;
                    lines[i] = line;
                }
                else if (end >= 0)
                {
                    lines.Insert(end, line);
                }
                else
                {
                    lines.Add("[" + m_Section + "]");
                    lines.Add(line);
                }
                File.WriteAllLines(cv_PathName, lines.ToArray(), new UTF8Encoding(false));
            }
        }
    }
}
