/*
 * Static helpers shared by the modules. They convert GB2312 or Big5 text to UTF-8, sleep by
 * polling, and derive config paths from the running executable's location. The __FILE__, __FUNC__
 * and __LINE__ indexers build caller descriptions from the stack, and fixed-arity __FORMAT__
 * wrappers around string.Format format log messages.
 */
using System;
using System.Text;
using System.Diagnostics;
using KgsCommon;

namespace ZALBETOR
{
    class Common
    {
        /// <summary>
        /// Encodes the string with Encoding.Default, reinterprets those bytes as GB2312, converts
        /// them to UTF-8 bytes, and decodes those back into a .NET string.
        /// </summary>
        public static String GB2UTF8(String m_Str)
        {
            String strRst = "";
            System.Text.Encoding gb = System.Text.Encoding.GetEncoding("gb2312");
            System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
            byte[] temp = System.Text.Encoding.Default.GetBytes(m_Str);
            strRst = utf8.GetString(Encoding.Convert(gb, utf8, temp));
            return (strRst);
        }
        /// <summary>
        /// Same byte path as GB2UTF8, with Big5 as the source encoding.
        /// </summary>
        public static String BIG2UTF8(String m_Str)
        {
            String strRst = "";
            System.Text.Encoding gb = System.Text.Encoding.GetEncoding("big5");
            System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
            byte[] temp = System.Text.Encoding.Default.GetBytes(m_Str);
            strRst = utf8.GetString(Encoding.Convert(gb, utf8, temp));
            return (strRst);
        }
        /// <summary>
        /// Waits in 10 ms sleeps until m_MSec ticks have passed. A value of 0 or less returns on
        /// the first check, and if the tick count goes backwards the wait restarts from the new
        /// tick, so the total can exceed m_MSec.
        /// </summary>
        public static void SLEEP(int m_MSec)
        {
            int StartTime = KgsCommon.SysUtils.GetTickCount();
            int TimeDiff;
            while (true)
            {
                TimeDiff = KgsCommon.SysUtils.GetTickCount() - StartTime;
                if (TimeDiff < 0)
                {
                    StartTime = KgsCommon.SysUtils.GetTickCount();
                }
                else if (TimeDiff >= m_MSec)
                    break;
                KgsCommon.SysUtils.Sleep(10);
            }
        }
        /// <summary>
        /// Config folders are relative to the executable's folder. Static initializers run in
        /// textual order, so PATHNAME_MODULE_INI must stay below PATH_MODULE_CONFIGS, or it would
        /// be built without the folder prefix.
        /// </summary>
        public static string PATH_MODULE_CONFIGS = KgsCommon.SysUtils.ExtractFilePath(KgsCommon.SysUtils.GetExeName()) + @"..\config\";
        public static string PATH_SYSTEM_CONFIGS = KgsCommon.SysUtils.ExtractFilePath(KgsCommon.SysUtils.GetExeName()) + @"..\..\System\";
        /// <summary>
        /// The executable's file name, passed through ChangeFileExt with an empty extension, plus
        /// .ini, inside the config folder; KCommonEqpSecs loads its driver settings from this file.
        /// </summary>
        public static string PATHNAME_MODULE_INI = PATH_MODULE_CONFIGS + KgsCommon.SysUtils.ChangeFileExt(KgsCommon.SysUtils.ExtractFileName(KgsCommon.SysUtils.GetExeName()), "") + ".ini";
        public static string PATHNAME_SYSTEM_INI = PATH_SYSTEM_CONFIGS + @"System.ini";

        /// <summary>
        /// Level n describes the n calling frames above the getter, outermost first and joined by
        /// ::, so level 2 gives [caller's caller file]::[caller file]. Frames without file
        /// information show [NULL], and levels deeper than the stack stop early.
        /// </summary>
        public class _FILE_ITEM_
        {
            public string this[int m_Level]
            {
                get
                {
                    StackTrace StackTrace = new StackTrace();
                    string Result = "";
                    for (int nLevel = 1; nLevel <= m_Level; nLevel++)
                    {
                        if (nLevel >= StackTrace.FrameCount)
                            break;
                        if (Result != "")
                            Result = "::" + Result;
                        StackFrame StackFrame = new StackFrame(nLevel, true);
                        string FileName = StackFrame.GetFileName();
                        if (String.IsNullOrEmpty(FileName))
                        {
                            Result = "[NULL]" + Result;
                        }
                        else
                        {
                            Result = "[" + KgsCommon.SysUtils.ExtractFileName(StackFrame.GetFileName()) + "]" + Result;
                        }
                    }
                    return (Result);
                }
            }
        }

        /// <summary>
        /// Each access returns a new stateless object, so the stack is walked at the point where
        /// the indexer is used.
        /// </summary>
        public static _FILE_ITEM_ __FILE__
        {
            get
            {
                return (new _FILE_ITEM_());
            }
        }

        /// <summary>
        /// Works like _FILE_ITEM_ but with method names, so __FUNC__[1] inside a method yields
        /// [ThatMethod].
        /// </summary>
        public class _FUNC_ITEM_
        {
            public string this[int m_Level]
            {
                get
                {
                    StackTrace StackTrace = new StackTrace();
                    string Result = "";
                    for (int nLevel = 1; nLevel <= m_Level; nLevel++)
                    {
                        if (nLevel >= StackTrace.FrameCount)
                            break;
                        if (Result != "")
                            Result = "::" + Result;
                        Result = "[" + StackTrace.GetFrame(nLevel).GetMethod().Name + "]" + Result;
                    }
                    return (Result);
                }
            }
        }

        public static _FUNC_ITEM_ __FUNC__
        {
            get
            {
                return (new _FUNC_ITEM_());
            }
        }

        /// <summary>
        /// Line numbers come from symbol information; when it is unavailable GetFileLineNumber
        /// returns 0, which shows as [0].
        /// </summary>
        public class _LINE_ITEM_
        {
            public string this[int m_Level]
            {
                get
                {
                    StackTrace StackTrace = new StackTrace();
                    string Result = "";
                    for (int nLevel = 1; nLevel <= m_Level; nLevel++)
                    {
                        if (nLevel >= StackTrace.FrameCount)
                            break;
                        if (Result != "")
                            Result = "::" + Result;
                        StackFrame StackFrame = new StackFrame(nLevel, true);
                        int Line = 0;
                        Line += StackFrame.GetFileLineNumber();
                        Result = "[" + Line.ToString() + "]" + Result;
                    }
                    return (Result);
                }
            }
        }

        public static _LINE_ITEM_ __LINE__
        {
            get
            {
                return (new _LINE_ITEM_());
            }
        }

        /// <summary>
        /// These overloads for one to five arguments only pack them into an array; string.Format
        /// throws FormatException if m_Format refers to an index past the supplied arguments.
        /// </summary>
        public static string __FORMAT__(string m_Format, object m_Obj1)
        {
            object[] ObjList = new object[1] { m_Obj1 };
            return (string.Format(m_Format, ObjList));
        }

        public static string __FORMAT__(string m_Format, object m_Obj1, object m_Obj2)
        {
            object[] ObjList = new object[2] { m_Obj1, m_Obj2 };
            return (string.Format(m_Format, ObjList));
        }

        public static string __FORMAT__(string m_Format, object m_Obj1, object m_Obj2, object m_Obj3)
        {
            object[] ObjList = new object[3] { m_Obj1, m_Obj2, m_Obj3 };
            return (string.Format(m_Format, ObjList));
        }

        public static string __FORMAT__(string m_Format, object m_Obj1, object m_Obj2, object m_Obj3, object m_Obj4)
        {
            object[] ObjList = new object[4] { m_Obj1, m_Obj2, m_Obj3, m_Obj4 };
            return (string.Format(m_Format, ObjList));
        }

        public static string __FORMAT__(string m_Format, object m_Obj1, object m_Obj2, object m_Obj3, object m_Obj4, object m_Obj5)
        {
            object[] ObjList = new object[5] { m_Obj1, m_Obj2, m_Obj3, m_Obj4, m_Obj5 };
            return (string.Format(m_Format, ObjList));
        }

        /// <summary>
        /// Sends to the debug trace window under the fixed name EQ_HSMS, passing m_Module and
        /// m_Level through.
        /// </summary>
        public static void WriteLog(string m_Module, string m_Log, int m_Level)
        {
            KgsCommon.SysUtils.DebugWindowTrace("EQ_HSMS", m_Module, m_Level, m_Log);
        }
    }
}
