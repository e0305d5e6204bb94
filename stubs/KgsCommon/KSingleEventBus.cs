// Stand-in for the maker's KgsCommon library (not served): the link to the equipment program.
// Messages travel over TCP as UTF-8 lines "<channel>\t<message id>\t<single-line xml>\n".
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace KgsCommon
{
    public class KSingleEventBus
    {
        public delegate void OnMessageEvent(string m_ChannelId, string m_MessageId, KXmlItem m_Message);
        public delegate void OnConnectedEvent();

        public event OnMessageEvent OnMessageReceived;
        public event OnMessageEvent OnMessageSent;
        public event OnConnectedEvent OnConnected;
        public event OnConnectedEvent OnDisconnected;

        private readonly object cv_PeerLock = new object();
        private readonly object cv_SendLock = new object();
        private string cv_Mode = "Server";
        private string cv_Ip = "127.0.0.1";
        private string cv_Port = "5100";
        private TcpClient cv_Peer;
        private Thread cv_Thread;

        public KSingleEventBus()
        {
        }

        public void LoadFromIni(string m_IniPathName, string m_SectionId)
        {
            KIniFile ini = new KIniFile(m_IniPathName);
            cv_Mode = ini.ReadString(m_SectionId, "Mode", "Server");
            cv_Ip = ini.ReadString(m_SectionId, "IP", "127.0.0.1");
            cv_Port = ini.ReadString(m_SectionId, "Port", "5100");
        }

        public void SaveToIni(string m_IniPathName, string m_SectionId)
        {
            KIniFile ini = new KIniFile(m_IniPathName);
            ini.WriteString(m_SectionId, "Mode", cv_Mode);
            ini.WriteString(m_SectionId, "IP", cv_Ip);
            ini.WriteString(m_SectionId, "Port", cv_Port);
        }

        public void Open()
        {
            if (cv_Thread != null)
                return;
            bool client = string.Equals(cv_Mode.Trim(), "Client", StringComparison.OrdinalIgnoreCase);
            cv_Thread = new Thread(client ? (ThreadStart)RunClient : RunServer);
            cv_Thread.IsBackground = true;
            cv_Thread.Start();
        }

        public void SendMessage(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            KXmlItem message = m_Message ?? new KXmlItem();
            byte[] line = Encoding.UTF8.GetBytes(m_ChannelId + "\t" + m_MessageId + "\t" + message.Text + "\n");
            TcpClient peer;
            lock (cv_PeerLock)
            {
                peer = cv_Peer;
            }
            if (peer != null)
            {
                lock (cv_SendLock)
                {
                    try
                    {
                        peer.GetStream().Write(line, 0, line.Length);
                    }
                    catch (Exception)
                    {
                        peer.Close();
                    }
                }
            }
            FireMessage(OnMessageSent, m_ChannelId, m_MessageId, message);
        }

        private void RunServer()
        {
            IPAddress address;
            if (!IPAddress.TryParse(cv_Ip.Trim(), out address))
                address = IPAddress.Any;
            TcpListener listener = new TcpListener(address, SysUtils.StrToInt(cv_Port));
            while (true)
            {
                try
                {
                    listener.Start();
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(5000);
                }
            }
            while (true)
            {
                TcpClient peer;
                try
                {
                    peer = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    Thread.Sleep(1000);
                    continue;
                }
                TcpClient old;
                lock (cv_PeerLock)
                {
                    old = cv_Peer;
                    cv_Peer = peer;
                }
                if (old != null)
                {
                    old.Close();
                    FireConnection(OnDisconnected);
                }
                FireConnection(OnConnected);
                Thread reader = new Thread(() => ReadPeer(peer));
                reader.IsBackground = true;
                reader.Start();
            }
        }

        private void RunClient()
        {
            while (true)
            {
                TcpClient peer = new TcpClient();
                try
                {
                    peer.Connect(cv_Ip.Trim(), SysUtils.StrToInt(cv_Port));
                }
                catch (Exception)
                {
                    peer.Close();
                    Thread.Sleep(5000);
                    continue;
                }
                lock (cv_PeerLock)
                {
                    cv_Peer = peer;
                }
                FireConnection(OnConnected);
                ReadPeer(peer);
                Thread.Sleep(5000);
            }
        }

        // Reads lines until the peer goes; OnDisconnected fires only if it is still the current peer.
        private void ReadPeer(TcpClient m_Peer)
        {
            try
            {
                using (StreamReader reader = new StreamReader(m_Peer.GetStream(), new UTF8Encoding(false)))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                        HandleLine(line);
                }
            }
            catch (Exception)
            {
            }
            m_Peer.Close();
            bool current;
            lock (cv_PeerLock)
            {
                current = cv_Peer == m_Peer;
                if (current)
                    cv_Peer = null;
            }
            if (current)
                FireConnection(OnDisconnected);
        }

        private void HandleLine(string m_Line)
        {
            string[] parts = m_Line.Split(new char[] { '\t' }, 3);
            if (parts.Length < 3)
                return;
            KXmlItem message = new KXmlItem();
            if (!message.ParseText(parts[2]))
                return;
            FireMessage(OnMessageReceived, parts[0], parts[1], message);
        }

        private static void FireMessage(OnMessageEvent m_Event, string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            try
            {
                if (m_Event != null)
                    m_Event(m_ChannelId, m_MessageId, m_Message);
            }
            catch (Exception)
            {
            }
        }

        private static void FireConnection(OnConnectedEvent m_Event)
        {
            try
            {
                if (m_Event != null)
                    m_Event();
            }
            catch (Exception)
            {
            }
        }
    }
}
