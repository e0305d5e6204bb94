// Stand-in for the maker's KgsCommon library (not served): Delphi-like helpers for numbers, text,
// files, zip archives and XML buffers.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Threading;

namespace KgsCommon
{
    public static partial class SysUtils
    {
        // ---- numbers ----

        public static int StrToInt(string m_Text)
        {
            int result;
            return int.TryParse(m_Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static uint StrToUInt(string m_Text)
        {
            uint result;
            return uint.TryParse(m_Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static double StrToDouble(string m_Text)
        {
            double result;
            return double.TryParse(m_Text, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static string ToString(long m_Value)
        {
            return m_Value.ToString(CultureInfo.InvariantCulture);
        }

        public static string IntToStr(long m_Value)
        {
            return m_Value.ToString(CultureInfo.InvariantCulture);
        }

        public static string IntToHex(long m_Value)
        {
            return m_Value.ToString("X", CultureInfo.InvariantCulture);
        }

        public static string IntToHex(long m_Value, int m_Digits)
        {
            return m_Value.ToString("X" + Math.Max(0, m_Digits), CultureInfo.InvariantCulture);
        }

        public static int HexToInt(string m_Text)
        {
            int result;
            return int.TryParse(m_Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static byte[] HexToBinary(string m_Text)
        {
            if (string.IsNullOrEmpty(m_Text))
                return new byte[0];
            StringBuilder digits = new StringBuilder(m_Text.Length);
            foreach (char c in m_Text)
            {
                if (char.IsWhiteSpace(c))
                    continue;
                if (!Uri.IsHexDigit(c))
                    return new byte[0];
                digits.Append(c);
            }
            if (digits.Length % 2 != 0)
                return new byte[0];
            byte[] result = new byte[digits.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = (byte)((Uri.FromHex(digits[2 * i]) << 4) | Uri.FromHex(digits[2 * i + 1]));
            return result;
        }

        // ---- time ----

        public static KDateTime Now()
        {
            return new KDateTime();
        }

        public static long MilliSecondsBetween(KDateTime m_A, KDateTime m_B)
        {
            return (long)(m_A.Value - m_B.Value).TotalMilliseconds;
        }

        public static void Sleep(int m_MilliSeconds)
        {
            Thread.Sleep(m_MilliSeconds);
        }

        public static int GetTickCount()
        {
            return Environment.TickCount;
        }

        // ---- text ----

        // Trims white space and control characters (spaces, tabs, NULs, line breaks) at both ends.
        public static string Trim(string m_Text)
        {
            if (m_Text == null)
                return "";
            int start = 0;
            int end = m_Text.Length;
            while (start < end && m_Text[start] <= ' ')
                start++;
            while (end > start && m_Text[end - 1] <= ' ')
                end--;
            return m_Text.Substring(start, end - start);
        }

        public static string TrimLeftByLength(string m_Text, int m_Length)
        {
            if (m_Text == null)
                return "";
            return m_Text.Length <= m_Length ? m_Text : m_Text.Substring(0, Math.Max(0, m_Length));
        }

        public static string TrimLeft(string m_Text, int m_Length)
        {
            if (m_Text == null || m_Text.Length < m_Length)
                return "";
            return m_Text.Substring(Math.Max(0, m_Length));
        }

        public static string StringReplaceAll(string m_Text, string m_Old, string m_New)
        {
            if (m_Text == null)
                return "";
            if (string.IsNullOrEmpty(m_Old))
                return m_Text;
            return m_Text.Replace(m_Old, m_New ?? "");
        }

        public static void StringSplit(string m_Text, string m_Separator, List<string> m_Result, bool m_Trim)
        {
            if (m_Text == null || m_Result == null)
                return;
            string[] parts = string.IsNullOrEmpty(m_Separator)
                ? new string[] { m_Text }
                : m_Text.Split(new string[] { m_Separator }, StringSplitOptions.None);
            foreach (string part in parts)
                m_Result.Add(m_Trim ? Trim(part) : part);
        }

        public static string GetFixedLengthString(string m_Text, int m_Length)
        {
            if (m_Length <= 0)
                return "";
            return (m_Text ?? "").PadLeft(m_Length, '0').Substring(0, m_Length);
        }

        // ---- files ----

        public static string GetExeName()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            return entry == null ? "" : entry.Location;
        }

        private static int LastSeparator(string m_Path)
        {
            return m_Path.LastIndexOfAny(new char[] { '/', '\\' });
        }

        public static string ExtractFilePath(string m_Path)
        {
            if (m_Path == null)
                return "";
            return m_Path.Substring(0, LastSeparator(m_Path) + 1);
        }

        public static string ExtractFileName(string m_Path)
        {
            if (m_Path == null)
                return "";
            return m_Path.Substring(LastSeparator(m_Path) + 1);
        }

        public static string ChangeFileExt(string m_Path, string m_Ext)
        {
            if (m_Path == null)
                return "";
            int dot = m_Path.LastIndexOf('.');
            string stem = dot > LastSeparator(m_Path) ? m_Path.Substring(0, dot) : m_Path;
            return stem + (m_Ext ?? "");
        }

        public static bool FileExists(string m_Path)
        {
            return File.Exists(m_Path);
        }

        public static bool DirExists(string m_Path)
        {
            return Directory.Exists(m_Path);
        }

        public static void ForceCreateDirectory(string m_Path)
        {
            Directory.CreateDirectory(m_Path);
        }

        public static List<string> GetFileNameList(string m_Folder)
        {
            List<string> names = new List<string>();
            if (!Directory.Exists(m_Folder))
                return names;
            foreach (string path in Directory.GetFiles(m_Folder))
                names.Add(Path.GetFileName(path));
            names.Sort(StringComparer.Ordinal);
            return names;
        }

        public static void LoadFromFile(string m_Path, List<string> m_Lines)
        {
            if (m_Lines == null || !File.Exists(m_Path))
                return;
            m_Lines.AddRange(File.ReadAllLines(m_Path, Encoding.UTF8));
        }

        public static void SaveToFile(string m_Path, string m_Text)
        {
            File.WriteAllText(m_Path, m_Text ?? "", new UTF8Encoding(false));
        }

        // ---- zip and XML buffers ----

        public static byte[] CreateZip(byte[] m_Data, int m_Count)
        {
            try
            {
                int count = m_Data == null ? 0 : Math.Max(0, Math.Min(m_Count, m_Data.Length));
                using (MemoryStream ms = new MemoryStream())
                {
                    using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    {
                        ZipArchiveEntry entry = archive.CreateEntry("data.xml");
                        using (Stream es = entry.Open())
                        {
                            if (count > 0)
                                es.Write(m_Data, 0, count);
                        }
                    }
                    return ms.ToArray();
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static byte[] UnZip(byte[] m_Data, int m_Count)
        {
            try
            {
                if (m_Data == null)
                    return null;
                int count = Math.Max(0, Math.Min(m_Count, m_Data.Length));
                using (MemoryStream ms = new MemoryStream(m_Data, 0, count, false))
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Read))
                {
                    if (archive.Entries.Count == 0)
                        return new byte[0];
                    using (Stream es = archive.Entries[0].Open())
                    using (MemoryStream result = new MemoryStream())
                    {
                        es.CopyTo(result);
                        return result.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void SaveXmlItemToMemoryStream(KXmlItem m_Item, KMemoryStream m_Stream)
        {
            byte[] data = new UTF8Encoding(false).GetBytes(m_Item.ToDocument(true));
            m_Stream.Write(data, data.Length);
        }

        public static KXmlItem LoadXmlItemFromMemoryBuffer(byte[] m_Data)
        {
            if (m_Data == null)
                return null;
            KXmlItem item = new KXmlItem();
            using (MemoryStream ms = new MemoryStream(m_Data, false))
            {
                return item.LoadFromStream(ms) ? item : null;
            }
        }

        // ---- trace ----

        public static void DebugWindowTrace(string m_Window, string m_Module, int m_Level, string m_Text)
        {
            string text = (m_Text ?? "").Replace("\r", " ").Replace("\n", " ");
            Trace.WriteLine("[" + m_Window + "][" + m_Module + "][" + m_Level + "] " + text);
        }
    }
}
