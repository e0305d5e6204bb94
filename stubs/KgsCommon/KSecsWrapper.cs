// Stand-in for the maker's KgsCommon library (not served): an HSMS-SS (SEMI E37) driver over TCP with one session.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace KgsCommon
{
    public class KSecsWrapper
    {
        public delegate void OnConnectedEvent();
        public delegate void OnMessageEvent(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag, bool m_IsDefined);
        public delegate void OnTransactionLogEvent(string m_Log);
        public delegate void OnTransactionErrorEvent(KSecsMessage m_Message, UInt32 m_Ticket, System.Int32 m_ErrorCode, string m_SmlTag, bool m_IsDefined);

        public event OnConnectedEvent OnConnected;
        public event OnConnectedEvent OnDisconnected;
        public event OnMessageEvent OnPrimaryReceived;
        public event OnMessageEvent OnPrimarySent;
        public event OnMessageEvent OnSecondaryReceived;
        public event OnMessageEvent OnSecondarySent;
        public event OnTransactionLogEvent OnTransactionLog;
        public event OnTransactionErrorEvent OnTransactionError;

        private const int cv_KeyDeviceId = 0, cv_KeyEntity = 1, cv_KeyRole = 2, cv_KeyIp = 3, cv_KeyPort = 4, cv_KeyT3 = 5,
            cv_KeyT5 = 6, cv_KeyT6 = 7, cv_KeyT7 = 8, cv_KeyT8 = 9, cv_KeyLinkTest = 10, cv_KeyMessageFile = 11;
        private const byte cv_SelectReq = 1, cv_SelectRsp = 2, cv_LinktestReq = 5, cv_LinktestRsp = 6, cv_RejectReq = 7, cv_SeparateReq = 9;
        private const int cv_MaxMessageLength = 64 * 1024 * 1024;
        private static readonly string[] cv_Keys = { "DeviceID", "Entity", "Role", "IP", "Port", "T3", "T5", "T6", "T7", "T8", "LinkTest", "MessageFile" };
        private static readonly string[] cv_Defaults = { "0", "Passive", "Equipment", "127.0.0.1", "5000", "45", "10", "5", "10", "5", "0", "SecsMessages.xml" };

        private sealed class MessageDefinition
        {
            public string Tag;
            public int Stream;
            public int Function;
            public bool WBit;
            public string Direction;
            public KSecsItem Template;
        }

        private sealed class Session
        {
            public Socket Socket;
            public readonly object WriteLock = new object();
            public volatile bool Selected;
            public bool Closed;
            public DateTime ConnectTime;
            public DateTime NextLinktest;
            public string PendingName;
            public uint PendingSystemBytes;
            public DateTime PendingDeadline;
        }

        private sealed class RunContext
        {
            public volatile bool Stopped;
            public readonly ManualResetEvent StopEvent = new ManualResetEvent(false);
            public TcpListener Listener;
            public readonly List<Thread> Threads = new List<Thread>();
        }

        private readonly string[] cv_Values = (string[])cv_Defaults.Clone();
        private readonly object cv_Lock = new object();
        private readonly Dictionary<uint, KSecsTransaction> cv_OpenTransactions = new Dictionary<uint, KSecsTransaction>();
        private List<MessageDefinition> cv_Definitions = new List<MessageDefinition>();
        private RunContext cv_Run;
        private Session cv_Session;
        private int cv_SystemBytes;
        private int cv_Ticket;

        public KSecsWrapper()
        {
        }

        // ---- settings -------------------------------------------------------------------------

        private int IntSetting(int m_Key)
        {
            int value;
            if (int.TryParse(cv_Values[m_Key].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value;
            return int.Parse(cv_Defaults[m_Key], CultureInfo.InvariantCulture);
        }

        private int Millis(int m_Key)
        {
            return Math.Max(1, IntSetting(m_Key)) * 1000;
        }

        private bool IsPassive
        {
            get { return !string.Equals(cv_Values[cv_KeyEntity].Trim(), "Active", StringComparison.OrdinalIgnoreCase); }
        }

        private bool IsEquipment
        {
            get { return !string.Equals(cv_Values[cv_KeyRole].Trim(), "Host", StringComparison.OrdinalIgnoreCase); }
        }

        public void LoadFromIni(string m_IniPathName, string m_SectionId)
        {
            KIniFile ini = new KIniFile(m_IniPathName);
            for (int i = 0; i < cv_Keys.Length; i++)
                cv_Values[i] = ini.ReadString(m_SectionId, cv_Keys[i], cv_Defaults[i]);
            string file = cv_Values[cv_KeyMessageFile].Trim();
            bool rooted = Path.IsPathRooted(file) || file.StartsWith("\\") || (file.Length > 1 && file[1] == ':');
            if (!rooted)
            {
                int cut = Math.Max(m_IniPathName.LastIndexOf('/'), m_IniPathName.LastIndexOf('\\'));
                file = m_IniPathName.Substring(0, cut + 1) + file;
            }
            cv_Definitions = LoadDefinitions(file);
        }

        public void SaveToIni(string m_IniPathName, string m_SectionId)
        {
            KIniFile ini = new KIniFile(m_IniPathName);
            for (int i = 0; i < cv_Keys.Length; i++)
                ini.WriteString(m_SectionId, cv_Keys[i], cv_Values[i]);
        }

        // ---- message definitions --------------------------------------------------------------

        private List<MessageDefinition> LoadDefinitions(string m_PathName)
        {
            List<MessageDefinition> list = new List<MessageDefinition>();
            if (!File.Exists(m_PathName))
            {
                Log("No message definitions: " + m_PathName);
                return list;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(m_PathName);
                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    XmlElement e = node as XmlElement;
                    if (e == null || e.LocalName != "Message")
                        continue;
                    MessageDefinition def = new MessageDefinition();
                    def.Tag = e.GetAttribute("Tag");
                    int.TryParse(e.GetAttribute("Stream"), out def.Stream);
                    int.TryParse(e.GetAttribute("Function"), out def.Function);
                    string w = e.GetAttribute("WBit").Trim();
                    def.WBit = w == "1" || w.Equals("true", StringComparison.OrdinalIgnoreCase) || w.Equals("W", StringComparison.OrdinalIgnoreCase);
                    def.Direction = e.GetAttribute("Direction").Trim().ToUpperInvariant();
                    if (def.Direction != "H2E" && def.Direction != "E2H")
                        def.Direction = "BOTH";
                    foreach (XmlNode child in e.ChildNodes)
                    {
                        if (child is XmlElement)
                        {
                            def.Template = BuildTemplate((XmlElement)child);
                            break;
                        }
                    }
                    list.Add(def);
                }
            }
            catch (Exception ex)
            {
                Log("Message definitions not read (" + m_PathName + "): " + ex.Message);
            }
            return list;
        }

        private static KSecsItem BuildTemplate(XmlElement m_Element)
        {
            KSecsItem item = new KSecsItem();
            item.Name = m_Element.LocalName;
            foreach (XmlNode node in m_Element.ChildNodes)
            {
                if (node is XmlElement)
                {
                    item.ItemType = KSecsItemType.List;
                    item.Children.Add(BuildTemplate((XmlElement)node));
                }
            }
            if (item.Children.Count > 0)
                return item;
            KSecsItemType type;
            KSecsItem.TryParseSmlName(m_Element.GetAttribute("KGS_TYPE"), out type);
            item.ItemType = type;
            item.SetValuesFromText(m_Element.InnerText);
            return item;
        }

        private MessageDefinition FindDefinition(int m_Stream, int m_Function, bool m_Received)
        {
            string wanted = (m_Received == IsEquipment) ? "H2E" : "E2H";
            foreach (MessageDefinition def in cv_Definitions)
            {
                if (def.Stream == m_Stream && def.Function == m_Function && (def.Direction == wanted || def.Direction == "BOTH"))
                    return def;
            }
            return null;
        }

        private MessageDefinition FindDefinition(string m_Tag)
        {
            foreach (MessageDefinition def in cv_Definitions)
            {
                if (def.Tag == m_Tag)
                    return def;
            }
            return null;
        }

        public KSecsMessage LoadMessage(string m_Tag)
        {
            KSecsMessage message = new KSecsMessage();
            MessageDefinition def = FindDefinition(m_Tag);
            if (def != null)
            {
                message.Stream = def.Stream;
                message.Function = def.Function;
                message.WBit = def.WBit;
                message.Tag = def.Tag;
                if (def.Template != null)
                    message.RootItem = new KSecsItem(def.Template);
                return message;
            }
            Match m = Regex.Match(m_Tag ?? "", @"^S(\d+)F(\d+)", RegexOptions.IgnoreCase);
            if (m.Success)
            {
                message.Stream = int.Parse(m.Groups[1].Value);
                message.Function = int.Parse(m.Groups[2].Value);
            }
            return message;
        }

        private static void ApplyNames(KSecsItem m_Template, KSecsItem m_Item)
        {
            m_Item.Name = m_Template.Name;
            if (m_Template.ItemType != KSecsItemType.List || m_Item.ItemType != KSecsItemType.List)
                return;
            List<KSecsItem> defined = m_Template.Children;
            List<KSecsItem> received = m_Item.Children;
            for (int k = 0; k < received.Count; k++)
            {
                if (defined.Count == 1)
                    ApplyNames(defined[0], received[k]);
                else if (k < defined.Count)
                    ApplyNames(defined[k], received[k]);
            }
        }

        private bool TagOfReceived(KSecsMessage m_Message, out string m_Tag)
        {
            MessageDefinition def = FindDefinition(m_Message.Stream, m_Message.Function, true);
            if (def == null)
            {
                m_Tag = "S" + m_Message.Stream + "F" + m_Message.Function;
                return false;
            }
            if (def.Template != null && m_Message.RootItem.HasBody)
                ApplyNames(def.Template, m_Message.RootItem);
            m_Tag = def.Tag;
            return true;
        }

        private bool TagOfSent(KSecsMessage m_Message, int m_Stream, int m_Function, out string m_Tag)
        {
            MessageDefinition def = m_Message.Tag != null ? FindDefinition(m_Message.Tag) : null;
            if (def == null)
                def = FindDefinition(m_Stream, m_Function, false);
            m_Tag = def != null ? def.Tag : "S" + m_Stream + "F" + m_Function;
            return def != null;
        }

        // ---- open / close ---------------------------------------------------------------------

        public void Open()
        {
            RunContext ctx;
            lock (cv_Lock)
            {
                if (cv_Run != null)
                    return;
                ctx = new RunContext();
                cv_Run = ctx;
            }
            if (IsPassive)
            {
                StartListener(ctx);
                StartThread(ctx, () => ListenLoop(ctx), "HSMS listen");
            }
            else
            {
                StartThread(ctx, () => ConnectLoop(ctx), "HSMS connect");
            }
            StartThread(ctx, () => MonitorLoop(ctx), "HSMS timers");
        }

        public void Close()
        {
            RunContext ctx;
            Session session;
            lock (cv_Lock)
            {
                ctx = cv_Run;
                cv_Run = null;
                if (ctx == null)
                    return;
                ctx.Stopped = true;
                session = cv_Session;
            }
            ctx.StopEvent.Set();
            if (session != null)
            {
                if (session.Selected)
                    SendControl(session, cv_SeparateReq, 0, 0, NextSystemBytes());
                DropSession(session, "closed by program");
            }
            StopListener(ctx);
            List<Thread> threads;
            lock (ctx.Threads)
                threads = new List<Thread>(ctx.Threads);
            foreach (Thread t in threads)
            {
                if (t != Thread.CurrentThread)
                    t.Join(2000);
            }
        }

        private void StartThread(RunContext m_Context, ThreadStart m_Body, string m_Name)
        {
            Thread t = new Thread(m_Body);
            t.IsBackground = true;
            t.Name = m_Name;
            lock (m_Context.Threads)
            {
                m_Context.Threads.RemoveAll(x => !x.IsAlive);
                m_Context.Threads.Add(t);
                t.Start();
            }
        }

        private bool StartListener(RunContext m_Context)
        {
            try
            {
                IPAddress address;
                if (!IPAddress.TryParse(cv_Values[cv_KeyIp].Trim(), out address))
                    address = IPAddress.Any;
                TcpListener listener = new TcpListener(address, IntSetting(cv_KeyPort));
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                listener.Start();
                m_Context.Listener = listener;
                Log("Listening on " + address + ":" + IntSetting(cv_KeyPort));
                return true;
            }
            catch (Exception ex)
            {
                Log("Listen failed: " + ex.Message);
                return false;
            }
        }

        private static void StopListener(RunContext m_Context)
        {
            TcpListener listener = m_Context.Listener;
            m_Context.Listener = null;
            if (listener != null)
            {
                try
                {
                    listener.Stop();
                }
                catch (Exception)
                {
                }
            }
        }

        private Session NewSession(Socket m_Socket)
        {
            Session s = new Session();
            s.Socket = m_Socket;
            s.ConnectTime = DateTime.UtcNow;
            return s;
        }

        private void ListenLoop(RunContext m_Context)
        {
            while (!m_Context.Stopped)
            {
                TcpListener listener = m_Context.Listener;
                if (listener == null)
                {
                    if (!StartListener(m_Context))
                        m_Context.StopEvent.WaitOne(Millis(cv_KeyT5));
                    continue;
                }
                Socket socket;
                try
                {
                    socket = listener.AcceptSocket();
                }
                catch (Exception ex)
                {
                    if (!m_Context.Stopped)
                    {
                        Log("Accept failed: " + ex.Message);
                        StopListener(m_Context);
                    }
                    continue;
                }
                Session s = null;
                lock (cv_Lock)
                {
                    if (!m_Context.Stopped && cv_Session == null)
                    {
                        s = NewSession(socket);
                        cv_Session = s;
                    }
                }
                if (s == null)
                {
                    Log("Connection from " + socket.RemoteEndPoint + " refused: a session is open");
                    socket.Close();
                    continue;
                }
                Log("Accepted " + socket.RemoteEndPoint);
                StartThread(m_Context, () => SessionLoop(s), "HSMS receive");
            }
        }

        private void ConnectLoop(RunContext m_Context)
        {
            while (!m_Context.Stopped)
            {
                Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    IAsyncResult ar = socket.BeginConnect(cv_Values[cv_KeyIp].Trim(), IntSetting(cv_KeyPort), null, null);
                    if (!ar.AsyncWaitHandle.WaitOne(Millis(cv_KeyT5)))
                        throw new TimeoutException("connect timed out");
                    socket.EndConnect(ar);
                }
                catch (Exception ex)
                {
                    Log("Connect to " + cv_Values[cv_KeyIp] + ":" + cv_Values[cv_KeyPort] + " failed: " + ex.Message);
                    socket.Close();
                    socket = null;
                }
                if (socket != null)
                {
                    Session s = null;
                    lock (cv_Lock)
                    {
                        if (!m_Context.Stopped)
                        {
                            s = NewSession(socket);
                            cv_Session = s;
                        }
                    }
                    if (s == null)
                    {
                        socket.Close();
                        break;
                    }
                    Log("Connected to " + socket.RemoteEndPoint);
                    SendControlRequest(s, cv_SelectReq, "Select.req");
                    SessionLoop(s);
                }
                m_Context.StopEvent.WaitOne(Millis(cv_KeyT5));
            }
        }

        private void DropSession(Session m_Session, string m_Reason)
        {
            bool wasSelected;
            lock (cv_Lock)
            {
                if (m_Session.Closed)
                    return;
                m_Session.Closed = true;
                wasSelected = m_Session.Selected;
                m_Session.Selected = false;
                if (cv_Session == m_Session)
                    cv_Session = null;
            }
            try
            {
                m_Session.Socket.Shutdown(SocketShutdown.Both);
            }
            catch (Exception)
            {
            }
            m_Session.Socket.Close();
            Log("Disconnected: " + m_Reason);
            if (wasSelected)
                Raise(() => OnDisconnected?.Invoke(), "OnDisconnected");
        }

        // ---- timers ---------------------------------------------------------------------------

        private void MonitorLoop(RunContext m_Context)
        {
            while (!m_Context.StopEvent.WaitOne(100))
            {
                DateTime now = DateTime.UtcNow;
                Session s = cv_Session;
                if (s != null && !s.Closed)
                {
                    string pending;
                    DateTime deadline;
                    lock (s)
                    {
                        pending = s.PendingName;
                        deadline = s.PendingDeadline;
                    }
                    if (pending != null && now > deadline)
                    {
                        DropSession(s, "T6 timeout waiting for the reply to " + pending);
                    }
                    else if (!s.Selected && now > s.ConnectTime.AddMilliseconds(Millis(cv_KeyT7)))
                    {
                        DropSession(s, "T7 timeout (not selected)");
                    }
                    else if (s.Selected && pending == null && IntSetting(cv_KeyLinkTest) > 0 && now >= s.NextLinktest)
                    {
                        s.NextLinktest = now.AddSeconds(IntSetting(cv_KeyLinkTest));
                        SendControlRequest(s, cv_LinktestReq, "Linktest.req");
                    }
                }
                List<KSecsTransaction> expired = new List<KSecsTransaction>();
                lock (cv_OpenTransactions)
                {
                    foreach (KSecsTransaction t in cv_OpenTransactions.Values)
                    {
                        if (now > t.T3Deadline)
                            expired.Add(t);
                    }
                    foreach (KSecsTransaction t in expired)
                        cv_OpenTransactions.Remove(t.SystemBytes);
                }
                foreach (KSecsTransaction t in expired)
                {
                    Log("T3 timeout " + t.Tag + " SB=" + t.SystemBytes.ToString("X8"));
                    Raise(() => OnTransactionError?.Invoke(t.Primary, t.Ticket, 3, t.Tag, t.IsDefined), "OnTransactionError");
                }
            }
        }

        // ---- receiving ------------------------------------------------------------------------

        private void SessionLoop(Session m_Session)
        {
            string reason = "connection closed by the other side";
            try
            {
                byte[] lengthBytes = new byte[4];
                while (!m_Session.Closed && ReadExact(m_Session, lengthBytes, true))
                {
                    uint length = (uint)KSecsItem.ReadBE(lengthBytes, 0, 4);
                    if (length < 10 || length > cv_MaxMessageLength)
                        throw new IOException("bad message length " + length);
                    byte[] frame = new byte[length];
                    ReadExact(m_Session, frame, false);
                    HandleFrame(m_Session, frame);
                }
            }
            catch (SocketException ex)
            {
                reason = ex.SocketErrorCode == SocketError.TimedOut ? "T8 timeout" : ex.Message;
            }
            catch (Exception ex)
            {
                reason = ex.Message;
            }
            DropSession(m_Session, reason);
        }

        // Reads the whole buffer; false on a clean end before the first byte of a message.
        private bool ReadExact(Session m_Session, byte[] m_Buffer, bool m_MessageStart)
        {
            int got = 0;
            while (got < m_Buffer.Length)
            {
                m_Session.Socket.ReceiveTimeout = m_MessageStart && got == 0 ? 0 : Millis(cv_KeyT8);
                int n = m_Session.Socket.Receive(m_Buffer, got, m_Buffer.Length - got, SocketFlags.None);
                if (n <= 0)
                {
                    if (m_MessageStart && got == 0)
                        return false;
                    throw new IOException("connection closed inside a message");
                }
                got += n;
            }
            return true;
        }

        private static string ControlName(int m_SType)
        {
            switch (m_SType)
            {
                case cv_SelectReq: return "Select.req";
                case cv_SelectRsp: return "Select.rsp";
                case 3: return "Deselect.req";
                case 4: return "Deselect.rsp";
                case cv_LinktestReq: return "Linktest.req";
                case cv_LinktestRsp: return "Linktest.rsp";
                case cv_RejectReq: return "Reject.req";
                case cv_SeparateReq: return "Separate.req";
                default: return "SType " + m_SType;
            }
        }

        private void HandleFrame(Session m_Session, byte[] m_Frame)
        {
            byte b3 = m_Frame[3];
            byte pType = m_Frame[4];
            byte sType = m_Frame[5];
            uint sb = (uint)KSecsItem.ReadBE(m_Frame, 6, 4);
            string sbText = " SB=" + sb.ToString("X8");
            if (pType != 0)
            {
                Log("Recv PType " + pType + sbText);
                SendControl(m_Session, cv_RejectReq, pType, 2, sb);
                return;
            }
            if (sType == 0)
            {
                HandleData(m_Session, m_Frame, sb);
                return;
            }
            Log("Recv " + ControlName(sType) + (sType == cv_SelectRsp ? " status=" + b3 : "") + sbText);
            switch (sType)
            {
                case cv_SelectReq:
                    bool already = m_Session.Selected;
                    SendControl(m_Session, cv_SelectRsp, 0, (byte)(already ? 1 : 0), sb);
                    if (!already)
                        MarkSelected(m_Session);
                    break;
                case cv_SelectRsp:
                case cv_LinktestRsp:
                    lock (m_Session)
                    {
                        if (m_Session.PendingName == null || m_Session.PendingSystemBytes != sb)
                            break;
                        m_Session.PendingName = null;
                    }
                    if (sType == cv_SelectRsp && b3 == 0 && !m_Session.Selected)
                        MarkSelected(m_Session);
                    else if (sType == cv_SelectRsp && b3 != 0)
                        DropSession(m_Session, "Select refused, status " + b3);
                    break;
                case cv_LinktestReq:
                    SendControl(m_Session, cv_LinktestRsp, 0, 0, sb);
                    break;
                case cv_RejectReq:
                    break;
                case cv_SeparateReq:
                    DropSession(m_Session, "Separate.req received");
                    break;
                default:
                    SendControl(m_Session, cv_RejectReq, sType, 1, sb);
                    break;
            }
        }

        private void MarkSelected(Session m_Session)
        {
            lock (cv_Lock)
            {
                if (m_Session.Closed)
                    return;
                m_Session.Selected = true;
                m_Session.NextLinktest = DateTime.UtcNow.AddSeconds(IntSetting(cv_KeyLinkTest));
            }
            Log("Selected");
            Raise(() => OnConnected?.Invoke(), "OnConnected");
        }

        private void HandleData(Session m_Session, byte[] m_Frame, uint m_SystemBytes)
        {
            KSecsMessage message = new KSecsMessage();
            message.Stream = m_Frame[2] & 0x7F;
            message.WBit = (m_Frame[2] & 0x80) != 0;
            message.Function = m_Frame[3];
            string sbText = " SB=" + m_SystemBytes.ToString("X8");
            Log("Recv S" + message.Stream + "F" + message.Function + (message.WBit ? " W" : "") + sbText);
            if (!m_Session.Selected)
            {
                SendControl(m_Session, cv_RejectReq, 0, 4, m_SystemBytes);
                return;
            }
            if (m_Frame.Length > 10)
            {
                try
                {
                    int position = 10;
                    message.RootItem = KSecsItem.Decode(m_Frame, ref position, m_Frame.Length);
                    if (position != m_Frame.Length)
                        Log("Ignored " + (m_Frame.Length - position) + " bytes after the body" + sbText);
                }
                catch (FormatException ex)
                {
                    Log("Dropped S" + message.Stream + "F" + message.Function + ": " + ex.Message);
                    return;
                }
            }
            string tag;
            bool defined = TagOfReceived(message, out tag);
            if (message.Function % 2 == 1)
            {
                KSecsTransaction t = new KSecsTransaction(NextTicket(), m_SystemBytes, message);
                KSecsMessage reply = new KSecsMessage();
                reply.Stream = message.Stream;
                reply.Function = message.Function + 1;
                t.Secondary = reply;
                Raise(() => OnPrimaryReceived?.Invoke(t, message, tag, defined), "OnPrimaryReceived");
                return;
            }
            KSecsTransaction open;
            lock (cv_OpenTransactions)
            {
                if (cv_OpenTransactions.TryGetValue(m_SystemBytes, out open))
                    cv_OpenTransactions.Remove(m_SystemBytes);
            }
            if (open == null)
            {
                Log("No open transaction for " + tag + sbText + ", dropped");
                return;
            }
            open.Secondary = message;
            Raise(() => OnSecondaryReceived?.Invoke(open, message, tag, defined), "OnSecondaryReceived");
        }

        // ---- sending --------------------------------------------------------------------------

        private uint NextSystemBytes()
        {
            return unchecked((uint)Interlocked.Increment(ref cv_SystemBytes));
        }

        private uint NextTicket()
        {
            return unchecked((uint)Interlocked.Increment(ref cv_Ticket));
        }

        private bool Send(Session m_Session, byte[] m_Frame, string m_LogLine)
        {
            try
            {
                lock (m_Session.WriteLock)
                {
                    if (m_Session.Closed)
                        return false;
                    m_Session.Socket.Send(m_Frame);
                }
                Log(m_LogLine);
                return true;
            }
            catch (Exception ex)
            {
                Log("Send failed (" + m_LogLine + "): " + ex.Message);
                DropSession(m_Session, ex.Message);
                return false;
            }
        }

        private static byte[] Frame(int m_SessionId, byte m_B2, byte m_B3, byte m_SType, uint m_SystemBytes, KSecsItem m_Body)
        {
            MemoryStream ms = new MemoryStream();
            ms.Write(new byte[4], 0, 4);
            ms.Write(KSecsItem.WriteBE((ulong)m_SessionId, 2), 0, 2);
            ms.WriteByte(m_B2);
            ms.WriteByte(m_B3);
            ms.WriteByte(0);
            ms.WriteByte(m_SType);
            ms.Write(KSecsItem.WriteBE(m_SystemBytes, 4), 0, 4);
            if (m_Body != null && m_Body.HasBody)
                m_Body.Encode(ms);
            byte[] frame = ms.ToArray();
            Array.Copy(KSecsItem.WriteBE((ulong)(frame.Length - 4), 4), frame, 4);
            return frame;
        }

        private void SendControl(Session m_Session, byte m_SType, byte m_B2, byte m_B3, uint m_SystemBytes)
        {
            string line = "Send " + ControlName(m_SType) + (m_SType == cv_SelectRsp ? " status=" + m_B3 : "") + " SB=" + m_SystemBytes.ToString("X8");
            Send(m_Session, Frame(0xFFFF, m_B2, m_B3, m_SType, m_SystemBytes, null), line);
        }

        private void SendControlRequest(Session m_Session, byte m_SType, string m_Name)
        {
            uint sb = NextSystemBytes();
            lock (m_Session)
            {
                m_Session.PendingName = m_Name;
                m_Session.PendingSystemBytes = sb;
                m_Session.PendingDeadline = DateTime.UtcNow.AddMilliseconds(Millis(cv_KeyT6));
            }
            SendControl(m_Session, m_SType, 0, 0, sb);
        }

        private byte[] DataFrame(int m_Stream, int m_Function, bool m_WBit, uint m_SystemBytes, KSecsItem m_Body)
        {
            byte b2 = (byte)((m_Stream & 0x7F) | (m_WBit ? 0x80 : 0));
            return Frame(IntSetting(cv_KeyDeviceId) & 0x7FFF, b2, (byte)m_Function, 0, m_SystemBytes, m_Body);
        }

        private static string DataLine(int m_Stream, int m_Function, bool m_WBit, uint m_SystemBytes)
        {
            return "Send S" + m_Stream + "F" + m_Function + (m_WBit ? " W" : "") + " SB=" + m_SystemBytes.ToString("X8");
        }

        public KSecsTransaction SendPrimary(KSecsMessage m_Message)
        {
            KSecsMessage message = m_Message ?? new KSecsMessage();
            uint sb = NextSystemBytes();
            KSecsTransaction t = new KSecsTransaction(NextTicket(), sb, message);
            string tag;
            bool defined = TagOfSent(message, message.Stream, message.Function, out tag);
            t.Tag = tag;
            t.IsDefined = defined;
            Session s = cv_Session;
            if (s == null || !s.Selected)
            {
                Log("Not selected, " + tag + " not sent");
                return t;
            }
            byte[] frame = DataFrame(message.Stream, message.Function, message.WBit, sb, message.RootItem);
            if (message.WBit)
            {
                t.T3Deadline = DateTime.UtcNow.AddMilliseconds(Millis(cv_KeyT3));
                lock (cv_OpenTransactions)
                    cv_OpenTransactions[sb] = t;
            }
            if (Send(s, frame, DataLine(message.Stream, message.Function, message.WBit, sb)))
                Raise(() => OnPrimarySent?.Invoke(t, message, tag, defined), "OnPrimarySent");
            return t;
        }

        public void SendReplyByTransaction(KSecsTransaction m_Transaction)
        {
            if (m_Transaction == null || m_Transaction.Secondary == null)
            {
                Log("No reply to send");
                return;
            }
            KSecsMessage reply = m_Transaction.Secondary;
            int stream = m_Transaction.Primary.Stream;
            int function = reply.Function;
            string tag;
            bool defined = TagOfSent(reply, stream, function, out tag);
            Session s = cv_Session;
            if (s == null || !s.Selected)
            {
                Log("Not selected, " + tag + " not sent");
                return;
            }
            uint sb = m_Transaction.SystemBytes;
            byte[] frame = DataFrame(stream, function, false, sb, function == 0 ? null : reply.RootItem);
            if (Send(s, frame, DataLine(stream, function, false, sb)))
                Raise(() => OnSecondarySent?.Invoke(m_Transaction, reply, tag, defined), "OnSecondarySent");
        }

        // ---- events ---------------------------------------------------------------------------

        private void Log(string m_Line)
        {
            OnTransactionLogEvent handler = OnTransactionLog;
            if (handler == null)
                return;
            try
            {
                handler(m_Line);
            }
            catch (Exception)
            {
            }
        }

        private void Raise(Action m_Fire, string m_EventName)
        {
            try
            {
                m_Fire();
            }
            catch (Exception ex)
            {
                Log(m_EventName + " handler failed: " + ex.Message);
            }
        }
    }
}
