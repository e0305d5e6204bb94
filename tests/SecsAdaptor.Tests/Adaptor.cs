/*
 * Runs the adaptor as a child process in a throwaway copy of the repository's bin and config
 * folders, with its HSMS and event-bus ports rewritten to free loopback ports, so tests can drive
 * it from every side through one object. Adaptor owns that process and creates at most one Host,
 * EqPc and Bus on demand; each connects when constructed and buffers what arrives, through a
 * driver callback or a background reader thread. Tests take messages out of those buffers with
 * WaitPrimary, WaitEvent or WaitFor, all built on the polling helper WaitUntil, and read or write
 * PLC words directly in the memory file. Config edits must come before Start, and Dispose closes
 * the clients, kills the process and deletes the copy.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using KgsCommon;

namespace SecsAdaptor.Tests
{
    /// <summary>
    /// Starts SecsAdaptor as the README does (mono SecsAdaptor.exe from its bin folder, with
    /// MONO_IOMAP=all) in a fresh copy of its layout, and plays its outside parties: the host over
    /// HSMS, the equipment PC on TCP 3002, the equipment program on the event bus and the PLC
    /// through its word memory file.
    /// </summary>
    public class Adaptor : IDisposable
    {
        /// <summary>The PLC words of the lock signal and of the local (0) / remote (1) flag.</summary>
        public const int LockWord = 910;
        public const int LocalRemoteWord = 12100;
        /// <summary>
        /// Found once per test run by walking up from the test binaries' folder; if no ancestor
        /// holds config/SecsAdaptor.ini it is null, and the constructor's Path.Combine then throws.
        /// </summary>
        public static readonly string RepoRoot = FindRepoRoot();
        /// <summary>
        /// A fresh GUID per instance gives every Adaptor its own temp folder, so instances do not
        /// share config or memory files.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "secsadaptor-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Both ports are chosen once per instance and written into the copied SecsAdaptor.ini by
        /// the constructor.
        /// </summary>
        public readonly int HsmsPort = FreePort();
        public readonly int BusPort = FreePort();
        private Process cv_Process;
        private Host cv_Host;
        private EqPc cv_EqPc;
        private Bus cv_Bus;

        public Adaptor()
        {
            CopyFolder(Path.Combine(RepoRoot, "bin"), Path.Combine(Root, "bin"));
            CopyFolder(Path.Combine(RepoRoot, "config"), Path.Combine(Root, "config"));
            // ln stores the relative target, which resolves from the link's own folder, so
            // Root/Config leads to Root/config and config/Id_table leads to config/id_table.
            Symlink("config", Path.Combine(Root, "Config"));
            Symlink("id_table", Path.Combine(Root, "config", "Id_table"));
            // Only the copied ini is rewritten, so the repository's file keeps its own ports; T3
            // is set to 10, the same value the test host writes into its own ini.
            KIniFile ini = new KIniFile(Config("SecsAdaptor.ini"));
            ini.WriteString("SECS", "Port", HsmsPort.ToString());
            ini.WriteString("SECS", "T3", "10");
            ini.WriteString("SingleEventBus", "Port", BusPort.ToString());
        }

        public string Config(string m_Name)
        {
            return Path.Combine(Root, "config", m_Name);
        }

        /// <summary>Replaces text in a config file of this copy (before Start).</summary>
        public Adaptor Edit(string m_Name, string m_Old, string m_New)
        {
            // Every occurrence is replaced. If m_Old is absent the file is written back unchanged
            // without any error, and an empty m_Old makes string.Replace throw. Returns this so
            // edits can chain before Start.
            File.WriteAllText(Config(m_Name), File.ReadAllText(Config(m_Name)).Replace(m_Old, m_New));
            return this;
        }

        /// <summary>Starts the program and waits until its HSMS port answers.</summary>
        public Adaptor Start()
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "SecsAdaptor.exe");
            // With bin as the working directory, any relative path the program opens resolves
            // inside this copy and not in the repository.
            start.WorkingDirectory = Path.Combine(Root, "bin");
            start.UseShellExecute = false;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            cv_Process = Process.Start(start);
            // Start blocks until the port answers, for up to 60 seconds.
            return WaitForHsms();
        }

        public Adaptor WaitForHsms()
        {
            // Tries a plain TCP connect every 250 ms for 60 s. The first success pauses 200 ms and
            // returns, and the using block closes the probe socket. Only SocketException is
            // caught; if the process has already exited, the loop throws with its exit code
            // instead of waiting out the minute.
            DateTime until = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < until)
            {
                try
                {
                    using (TcpClient probe = new TcpClient())
                    {
                        probe.Connect(IPAddress.Loopback, HsmsPort);
                        Thread.Sleep(200);
                        return this;
                    }
                }
                catch (SocketException)
                {
                    if (cv_Process != null && cv_Process.HasExited)
                        throw new Exception("SecsAdaptor exited with code " + cv_Process.ExitCode);
                    Thread.Sleep(250);
                }
            }
            throw new TimeoutException("SecsAdaptor did not open its HSMS port");
        }

        public bool HasExited
        {
            // cv_Process is only set by Start, so reading this before Start throws
            // NullReferenceException.
            get { return cv_Process.HasExited; }
        }

        /// <summary>The host, connected and selected; S1F13 done when m_Establish.</summary>
        public Host Host(bool m_Establish = true)
        {
            // The host is made once. Later calls return the same host whatever m_Establish is, so
            // false only matters on the first call or the first call after ReconnectHost.
            if (cv_Host == null)
            {
                cv_Host = new Host(Root, HsmsPort);
                if (m_Establish)
                {
                    // S1F13 is Establish Communications Request. A missing reply, or a first item
                    // other than 0, throws; cv_Host is already set by then, so a later call
                    // returns this host without retrying S1F13.
                    KSecsMessage reply = cv_Host.Send(1, 13, Item.L(Item.A("HOST"), Item.A("1.0")));
                    if (reply == null || reply.RootItem.Items[0].AsByte != 0)
                        throw new Exception("S1F13 failed");
                }
            }
            return cv_Host;
        }

        /// <summary>Drops the host's HSMS link; the next Host() connects anew.</summary>
        public void ReconnectHost()
        {
            // Throws NullReferenceException if no host exists. After closing the link it pauses 1
            // s before the next Host() may connect.
            cv_Host.Dispose();
            cv_Host = null;
            Thread.Sleep(1000);
        }

        /// <summary>The host, connected, communicating and online (S1F13, then S1F17).</summary>
        public Host OnlineHost()
        {
            Host host = Host();
            // S1F17 is Request On-Line. It goes out with a header only, and its reply is not
            // checked.
            host.Send(1, 17, null);
            return host;
        }

        public EqPc EqPc()
        {
            // A new client replaces one that the program has closed, so tests can connect again
            // after a drop; the old instance is not disposed here.
            if (cv_EqPc == null || cv_EqPc.Closed)
                cv_EqPc = new EqPc();
            return cv_EqPc;
        }

        public Bus Bus()
        {
            // Unlike EqPc, a Bus is never replaced once made, even after its link ends.
            if (cv_Bus == null)
                cv_Bus = new Bus(BusPort);
            return cv_Bus;
        }

        /// <summary>Sets one 16-bit word of the PLC memory file (word n at byte 2n).</summary>
        public void SetWord(int m_Port, int m_Value)
        {
            // FileShare.ReadWrite keeps this open from denying other readers and writers of the
            // file. A shorter file is grown to 131072 bytes (words 0 to 65535). Each word is
            // little-endian: SetWord(12100, 1) writes 01 at byte 24200 and 00 at byte 24201.
            using (FileStream fs = new FileStream(Path.Combine(Root, "bin", "KGSMEMORYIODEMO.mem"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite))
            {
                if (fs.Length < 131072)
                    fs.SetLength(131072);
                fs.Seek(2 * m_Port, SeekOrigin.Begin);
                // Only the low 16 bits are kept, so -1 is written as FF FF.
                fs.Write(new[] { (byte)(m_Value & 0xFF), (byte)((m_Value >> 8) & 0xFF) }, 0, 2);
            }
        }

        /// <summary>Sets a PLC text of even length, two characters a word, the first in the low byte.</summary>
        public void SetText(int m_Port, string m_Text)
        {
            // Odd-length text throws IndexOutOfRangeException on the last m_Text[i + 1]. Example:
            // "AB" at word 100 gives 'A' | 'B' << 8 = 0x4241 in word 100.
            for (int i = 0; i < m_Text.Length; i += 2)
                SetWord(m_Port + i / 2, m_Text[i] | (m_Text[i + 1] << 8));
        }

        public int GetWord(int m_Port)
        {
            // Throws if the file does not exist yet. A word past the end of the file reads as 0,
            // because Read returns no bytes and b stays zeroed.
            using (FileStream fs = new FileStream(Path.Combine(Root, "bin", "KGSMEMORYIODEMO.mem"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                byte[] b = new byte[2];
                fs.Seek(2 * m_Port, SeekOrigin.Begin);
                fs.Read(b, 0, 2);
                return b[0] | (b[1] << 8);
            }
        }

        public void Dispose()
        {
            // The test clients are closed before the process is killed; Kill is followed by a wait
            // of up to 10 s for the exit.
            if (cv_Host != null)
                cv_Host.Dispose();
            if (cv_EqPc != null)
                cv_EqPc.Dispose();
            if (cv_Bus != null)
                cv_Bus.Dispose();
            if (cv_Process != null && !cv_Process.HasExited)
            {
                cv_Process.Kill();
                cv_Process.WaitForExit(10000);
            }
            try
            {
                // Only IOException is swallowed, which leaves a still-locked folder in temp; other
                // errors, such as UnauthorizedAccessException, propagate out of Dispose.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        public static bool WaitUntil(Func<bool> m_Condition, int m_Milliseconds = 10000)
        {
            // The condition is tested before the deadline, so a condition already true returns at
            // once even with 0 ms. Callers pass conditions that remove what they find, so a true
            // result means the item has been taken.
            DateTime until = DateTime.Now.AddMilliseconds(m_Milliseconds);
            while (!m_Condition())
            {
                if (DateTime.Now > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose. The listener is stopped at once, which frees the port but
            // does not reserve it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (dir != null && !File.Exists(Path.Combine(dir, "config", "SecsAdaptor.ini")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return dir;
        }

        private static void CopyFolder(string m_From, string m_To)
        {
            // File.Copy throws if the target exists, which a fresh Root does not. Folder links are
            // skipped rather than followed; the constructor makes its own links afterwards.
            Directory.CreateDirectory(m_To);
            foreach (string file in Directory.GetFiles(m_From))
                File.Copy(file, Path.Combine(m_To, Path.GetFileName(file)));
            foreach (string dir in Directory.GetDirectories(m_From))
            {
                if (new FileInfo(dir).Attributes.HasFlag(FileAttributes.ReparsePoint))
                    continue;
                CopyFolder(dir, Path.Combine(m_To, Path.GetFileName(dir)));
            }
        }

        private static void Symlink(string m_Target, string m_Link)
        {
            // Waits for ln to finish so the links exist before the constructor opens the ini.
            Process.Start(new ProcessStartInfo("ln", "-sfn " + m_Target + " " + m_Link) { UseShellExecute = false }).WaitForExit();
        }
    }

    /// <summary>Builds SECS items for the host's messages.</summary>
    public static class Item
    {
        public static KSecsItem L(params KSecsItem[] m_Items)
        {
            KSecsItem item = new KSecsItem();
            item.ItemType = KSecsItemType.List;
            item.ItemNumber = 0;
            foreach (KSecsItem child in m_Items)
                item.Items[item.ItemNumber] = child;
            return item;
        }

        public static KSecsItem A(string m_Text)
        {
            KSecsItem item = new KSecsItem();
            item.AsString = m_Text;
            return item;
        }

        /// <summary>
        /// Each value takes four bytes, most significant first: U4(1, 258) gives 00 00 00 01 00 00
        /// 01 02.
        /// </summary>
        public static KSecsItem U4(params uint[] m_Values)
        {
            KSecsItem item = new KSecsItem();
            item.ItemType = KSecsItemType.UInteger4;
            byte[] raw = new byte[4 * m_Values.Length];
            for (int i = 0; i < m_Values.Length; i++)
            {
                raw[4 * i] = (byte)(m_Values[i] >> 24);
                raw[4 * i + 1] = (byte)(m_Values[i] >> 16);
                raw[4 * i + 2] = (byte)(m_Values[i] >> 8);
                raw[4 * i + 3] = (byte)m_Values[i];
            }
            item.SetRawData(raw, raw.Length);
            return item;
        }

        public static KSecsItem B(params byte[] m_Bytes)
        {
            KSecsItem item = new KSecsItem();
            item.ItemType = KSecsItemType.Binary;
            item.SetRawData(m_Bytes, m_Bytes.Length);
            return item;
        }

        public static KSecsItem Bool(bool m_Value)
        {
            KSecsItem item = new KSecsItem();
            item.AsBoolean = m_Value;
            return item;
        }
    }

    /// <summary>
    /// The factory host: an active HSMS session (the KgsCommon stand-in's driver in the Host role)
    /// that sends primaries and collects the equipment's primaries, answering those that want a
    /// reply with an ack (S1F1 with S1F2, S2F17 with a TIME).
    /// </summary>
    public class Host : IDisposable
    {
        /// <summary>
        /// Replies are keyed by transaction ticket so each Send picks out its own. Primaries are
        /// kept in arrival order under a lock shared with the driver callback.
        /// </summary>
        private readonly KSecsWrapper cv_Driver = new KSecsWrapper();
        private readonly ConcurrentDictionary<uint, KSecsMessage> cv_Replies = new ConcurrentDictionary<uint, KSecsMessage>();
        private readonly List<KSecsMessage> cv_Primaries = new List<KSecsMessage>();
        private volatile bool cv_Connected = false;
        public string HostTime = "20240105133000";

        public Host(string m_Root, int m_Port)
        {
            string ini = Path.Combine(m_Root, "host.ini");
            // Entity=Active makes this side connect out to the adaptor's HSMS port on loopback.
            // The handlers are attached before Open, so no event from the new link can fire before
            // they exist.
            File.WriteAllText(ini, "[HOST]\nEntity=Active\nRole=Host\nIP=127.0.0.1\nPort=" + m_Port + "\nT3=10\nT5=1\nMessageFile=none.xml\n");
            cv_Driver.LoadFromIni(ini, "HOST");
            cv_Driver.OnConnected += () => cv_Connected = true;
            cv_Driver.OnDisconnected += () => cv_Connected = false;
            // Every secondary is stored, including one that arrives after its Send gave up;
            // nothing removes such a late reply.
            cv_Driver.OnSecondaryReceived += (t, m, tag, defined) => cv_Replies[t.Ticket] = m;
            cv_Driver.OnPrimaryReceived += OnPrimary;
            cv_Driver.Open();
            if (!Adaptor.WaitUntil(() => cv_Connected, 20000))
                throw new TimeoutException("host not selected");
        }

        public bool Connected
        {
            get { return cv_Connected; }
        }

        private void OnPrimary(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_Tag, bool m_IsDefined)
        {
            // Every primary is recorded, even the ones answered here, so tests can still wait for
            // them. A primary without the W bit gets no reply.
            lock (cv_Primaries)
                cv_Primaries.Add(m_Message);
            if (!m_Message.WBit)
                return;
            // S1F1 is answered with the same L[A, A] the host sends in S1F13, S2F17 (Date and Time
            // Request) with HostTime, and anything else with a one-byte binary 0.
            if (m_Message.Stream == 1 && m_Message.Function == 1)
                m_Transaction.Secondary.RootItem = Item.L(Item.A("HOST"), Item.A("1.0"));
            else if (m_Message.Stream == 2 && m_Message.Function == 17)
                m_Transaction.Secondary.RootItem = Item.A(HostTime);
            else
                m_Transaction.Secondary.RootItem = Item.B(0);
            cv_Driver.SendReplyByTransaction(m_Transaction);
        }

        /// <summary>Sends SxFy W with the body (null: none) and returns the reply, or null.</summary>
        public KSecsMessage Send(int m_Stream, int m_Function, KSecsItem m_Body, int m_Milliseconds = 10000)
        {
            KSecsMessage message = new KSecsMessage();
            message.Stream = m_Stream;
            message.Function = m_Function;
            message.WBit = true;
            if (m_Body != null)
                message.RootItem = m_Body;
            // The reply may arrive before this line returns; the dictionary holds it until
            // WaitUntil removes it. After the timeout the result is null.
            uint ticket = cv_Driver.SendPrimary(message).Ticket;
            KSecsMessage reply = null;
            Adaptor.WaitUntil(() => cv_Replies.TryRemove(ticket, out reply), m_Milliseconds);
            return reply;
        }

        /// <summary>Waits for a primary SxFy from the equipment that fits, and takes it.</summary>
        public KSecsMessage WaitPrimary(int m_Stream, int m_Function, Func<KSecsMessage, bool> m_Fits = null, int m_Milliseconds = 10000)
        {
            KSecsMessage found = null;
            Adaptor.WaitUntil(() =>
            {
                lock (cv_Primaries)
                {
                    // The oldest matching primary is taken, and non-matching ones stay for later
                    // waits. m_Fits runs inside the lock, so it must not block.
                    found = cv_Primaries.FirstOrDefault(m => m.Stream == m_Stream && m.Function == m_Function && (m_Fits == null || m_Fits(m)));
                    if (found != null)
                        cv_Primaries.Remove(found);
                }
                return found != null;
            }, m_Milliseconds);
            return found;
        }

        /// <summary>The S6F11 of that CEID, or null.</summary>
        public KSecsMessage WaitEvent(uint m_Ceid, int m_Milliseconds = 10000)
        {
            // In S6F11 the body is L[DATAID, CEID, reports], so the second item is read as the
            // CEID.
            return WaitPrimary(6, 11, m => m.RootItem.Items[1].AsU4 == m_Ceid, m_Milliseconds);
        }

        public void ClearPrimaries()
        {
            lock (cv_Primaries)
                cv_Primaries.Clear();
        }

        public void Dispose()
        {
            cv_Driver.Close();
        }
    }

    /// <summary>The equipment PC: a client of TCP 3002 exchanging the @-messages.</summary>
    public class EqPc : IDisposable
    {
        private readonly TcpClient cv_Client = new TcpClient();
        private readonly StringBuilder cv_Received = new StringBuilder();
        private volatile bool cv_Closed = false;

        public EqPc()
        {
            // Port 3002 is fixed, not one of the ports chosen per Adaptor.
            cv_Client.Connect(IPAddress.Loopback, 3002);
            // The reader appends text as ASCII until end of stream or any error, then sets Closed
            // so Adaptor.EqPc makes a new client. The constructor pauses 300 ms after starting it.
            Thread reader = new Thread(() =>
            {
                byte[] buffer = new byte[4096];
                try
                {
                    int n;
                    while ((n = cv_Client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                    {
                        lock (cv_Received)
                            cv_Received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    }
                }
                catch (Exception)
                {
                }
                cv_Closed = true;
            });
            reader.IsBackground = true;
            reader.Start();
            Thread.Sleep(300);
        }

        /// <summary>True once the program has closed this link.</summary>
        public bool Closed
        {
            get { return cv_Closed; }
        }

        public void Send(string m_Text)
        {
            byte[] data = Encoding.ASCII.GetBytes(m_Text);
            cv_Client.GetStream().Write(data, 0, data.Length);
            // Every Send pauses 200 ms after writing.
            Thread.Sleep(200);
        }

        /// <summary>Waits for a message starting with the prefix and takes it (up to the next '@').</summary>
        public string WaitFor(string m_Prefix, int m_Milliseconds = 10000)
        {
            string found = null;
            Adaptor.WaitUntil(() =>
            {
                lock (cv_Received)
                {
                    string text = cv_Received.ToString();
                    int at = text.IndexOf(m_Prefix, StringComparison.Ordinal);
                    if (at < 0)
                        return false;
                    // The search starts past the match's own first character, so its leading '@'
                    // is not taken as its end. Remove(0, end) also drops any earlier text: in
                    // "@A1@B2@C", prefix "@B" returns "@B2" and leaves only "@C".
                    int end = text.IndexOf('@', at + 1);
                    if (end < 0)
                        end = text.Length;
                    found = text.Substring(at, end - at);
                    cv_Received.Remove(0, end);
                    return true;
                }
            }, m_Milliseconds);
            return found;
        }

        public void Dispose()
        {
            cv_Client.Close();
        }
    }

    /// <summary>The equipment program on the single event bus: one line per message,
    /// channel TAB message id TAB xml.</summary>
    public class Bus : IDisposable
    {
        private readonly TcpClient cv_Client = new TcpClient();
        private readonly List<KeyValuePair<string, KXmlItem>> cv_Received = new List<KeyValuePair<string, KXmlItem>>();
        private StreamWriter cv_Writer;

        public Bus(int m_Port)
        {
            cv_Client.Connect(IPAddress.Loopback, m_Port);
            // AutoFlush sends each line at once. UTF-8 without a BOM keeps the first line from
            // starting with one, and every line ends in a bare '\n'.
            cv_Writer = new StreamWriter(cv_Client.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            StreamReader reader = new StreamReader(cv_Client.GetStream(), Encoding.UTF8);
            Thread thread = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // At most three parts, so tabs inside the xml stay in parts[2]. Lines with
                        // fewer than two tabs are dropped, and the channel in parts[0] is ignored.
                        string[] parts = line.Split(new[] { '\t' }, 3);
                        if (parts.Length < 3)
                            continue;
                        KXmlItem xml = new KXmlItem();
                        xml.Text = parts[2];
                        lock (cv_Received)
                            cv_Received.Add(new KeyValuePair<string, KXmlItem>(parts[1], xml));
                    }
                }
                catch (Exception)
                {
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Send(string m_MessageId, string m_Xml)
        {
            // Every message goes out on channel EQ.
            cv_Writer.WriteLine("EQ\t" + m_MessageId + "\t" + m_Xml);
        }

        public KXmlItem WaitFor(string m_MessageId, int m_Milliseconds = 10000)
        {
            KXmlItem found = null;
            Adaptor.WaitUntil(() =>
            {
                lock (cv_Received)
                {
                    // Takes the oldest entry with exactly that message id; unlike EqPc.WaitFor,
                    // other messages stay in the buffer.
                    int i = cv_Received.FindIndex(kv => kv.Key == m_MessageId);
                    if (i < 0)
                        return false;
                    found = cv_Received[i].Value;
                    cv_Received.RemoveAt(i);
                    return true;
                }
            }, m_Milliseconds);
            return found;
        }

        public void Dispose()
        {
            cv_Client.Close();
        }
    }
}
