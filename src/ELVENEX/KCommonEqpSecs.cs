/*
 * Connects a SECS driver to the surrounding component. The constructor loads driver and identity
 * settings from ini files and wires the driver's connection, message, log and error events to the
 * virtual handlers below. Those handlers log traffic, dispatch received messages by SML tag to
 * handlers registered through the two Add methods, and forward defined messages as XML app events.
 * Received primaries that expect a reply stay in a ticket-keyed map under cv_Cs until SendReply
 * removes them or DoProcess drops them once they are about ten minutes old. The driver starts only
 * through Open, or restarts through DoUpdateSECSIni, and SendPrimary and SendReply send nothing
 * while cv_HostOnineS1F13 is false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KgsCommon;

namespace ELVENEX
{
    public class KCommonEqpSecs : ZALBETOR.KCommonIF
    {
        /// <summary>
        /// Driver instance owned by this object; it takes its settings from the module ini, and its
        /// events are attached once in the constructor.
        /// </summary>
        private KSecsWrapper cv_SecsDriver = new KSecsWrapper();
        /// <summary>
        /// Handlers keyed by the SML tag the driver reports; the receive paths look them up by
        /// exact, case-sensitive match on that tag.
        /// </summary>
        protected Dictionary<string, OnSecsHandlerFunction> cv_SecsPrimaryMessageHandlerFunction = new Dictionary<string, OnSecsHandlerFunction>();
        protected Dictionary<string, OnSecsHandlerFunction> cv_SecsSecondaryMessageHandlerFunction = new Dictionary<string, OnSecsHandlerFunction>();
        /// <summary>
        /// Tick of the last sweep of the open-transaction map; because it starts at 0, the first
        /// DoProcess call sweeps once the tick count reaches 60000.
        /// </summary>
        protected Int64 cv_OpenPrimaryTransactionCheckStartTime = 0;
        /// <summary>
        /// A received primary that is waiting for its reply, with the tick at which it arrived so
        /// DoProcess can age it out.
        /// </summary>
        protected class OpenTransactionData
        {
            public UInt32 Ticket;
            public KSecsTransaction Transaction;
            public Int64 StartTime;
        }
        /// <summary>
        /// Open primaries keyed by driver ticket and guarded by cv_Cs; only messages with the W-bit
        /// set are added.
        /// </summary>
        protected Dictionary<UInt32, OpenTransactionData> cv_OpenPrimaryTransactionMap = new Dictionary<UInt32, OpenTransactionData>();

        public Int64 T9 = 45;
        public string MDLN = "";
        public string SOFTREV = "";

        public KCommonEqpSecs(string m_IniPathName, string m_SectionId)
        {
            // The driver loads from and saves back to the module ini, whatever m_IniPathName
            // names.
            cv_SecsDriver.LoadFromIni(ZALBETOR.Common.PATHNAME_MODULE_INI, m_SectionId);
            cv_SecsDriver.SaveToIni(ZALBETOR.Common.PATHNAME_MODULE_INI, m_SectionId);
            KIniFile Ini = new KIniFile(m_IniPathName);
            // T9, MDLN and SOFTREV are read from m_IniPathName with defaults 45, EQ001 and 1.0,
            // then written back below, so the file holds them after construction even if they were
            // missing.
            T9 = KgsCommon.SysUtils.StrToInt(Ini.ReadString(m_SectionId, "T9", "45"));
            // Zero or negative values end as 0: a stored -5 becomes 0, and 0 is written back.
            if (T9 <= 0)
                T9 = 0;
            MDLN = Ini.ReadString(m_SectionId, "MDLN", "EQ001");
            SOFTREV = Ini.ReadString(m_SectionId, "SOFTREV", "1.0");
            Ini.WriteString(m_SectionId, "T9", KgsCommon.SysUtils.ToString(T9));
            Ini.WriteString(m_SectionId, "MDLN", MDLN);
            Ini.WriteString(m_SectionId, "SOFTREV", SOFTREV);

            // The eight driver events go to virtual methods, so a subclass can override any of
            // them.
            cv_SecsDriver.OnConnected += new KSecsWrapper.OnConnectedEvent(OnConnected);
            cv_SecsDriver.OnDisconnected += new KSecsWrapper.OnConnectedEvent(OnDisconnected);
            cv_SecsDriver.OnPrimaryReceived += new KSecsWrapper.OnMessageEvent(OnPrimaryReceived);
            cv_SecsDriver.OnPrimarySent += new KSecsWrapper.OnMessageEvent(OnPrimarySent);
            cv_SecsDriver.OnSecondaryReceived += new KSecsWrapper.OnMessageEvent(OnSecondaryReceived);
            cv_SecsDriver.OnSecondarySent += new KSecsWrapper.OnMessageEvent(OnSecondarySent);
            cv_SecsDriver.OnTransactionLog += new KSecsWrapper.OnTransactionLogEvent(OnTransactionLog);
            cv_SecsDriver.OnTransactionError += new KSecsWrapper.OnTransactionErrorEvent(OnTransactionError);
        }

        /// <summary>
        /// Signature shared by primary and secondary handlers; m_SmlTag is the tag the handler was
        /// looked up under.
        /// </summary>
        public delegate void OnSecsHandlerFunction(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag);

        /// <summary>
        /// One handler per tag: a second registration for the same tag makes Dictionary.Add throw,
        /// the exception is logged, and the first handler stays.
        /// </summary>
        public virtual void AddSecsPrimaryMessageHandler(string m_MessageId, OnSecsHandlerFunction m_FunctionHandler)
        {
            // The catch handles every exception, so execution always reaches the Leave below.
            cv_Cs.Enter();
            try
            {
                cv_SecsPrimaryMessageHandlerFunction.Add(m_MessageId, m_FunctionHandler);
            }
            catch (System.Exception e)
            {
                WriteLog(ZALBETOR.Common.__FUNC__[1], ZALBETOR.Common.__LINE__[1], ZALBETOR.Common.__FORMAT__("Error reading from {0}. Exception : {1}", cv_ChannelId, e.ToString()));
            }
            finally
            {
            }
            cv_Cs.Leave();
        }

        /// <summary>
        /// Same rules as the primary registration, applied to received secondary messages; a
        /// duplicate tag is logged and ignored.
        /// </summary>
        public virtual void AddSecsSecondaryMessageHandler(string m_MessageId, OnSecsHandlerFunction m_FunctionHandler)
        {
            cv_Cs.Enter();
            try
            {
                cv_SecsSecondaryMessageHandlerFunction.Add(m_MessageId, m_FunctionHandler);
            }
            catch (System.Exception e)
            {
                WriteLog(ZALBETOR.Common.__FUNC__[1], ZALBETOR.Common.__LINE__[1], ZALBETOR.Common.__FORMAT__("Error reading from {0}. Exception : {1}", cv_ChannelId, e.ToString()));
            }
            finally
            {
            }
            cv_Cs.Leave();
        }

        protected virtual void OnConnected()
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("SECS HOST Driver Connected");
            cv_IsConnected = true;
            WriteLog(" ");
        }

        /// <summary>
        /// Clears cv_IsConnected only; open transactions stay in the map until they are answered or
        /// aged out by DoProcess.
        /// </summary>
        protected virtual void OnDisconnected()
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("SECS HOST Driver OnDisconnected");
            cv_IsConnected = false;
            WriteLog(" ");
        }

        /// <summary>
        /// Logs the message, records it as open when a reply is expected, calls the handler for
        /// m_SmlTag if there is one, and forwards defined messages last. The handler runs after
        /// cv_Cs is left, so it can call SendReply, which takes the lock itself.
        /// </summary>
        protected virtual void OnPrimaryReceived(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag, bool m_IsDefined)
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("Received : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);
            WriteLog("");
            System.GC.Collect();

            WriteMessageLog("");
            WriteMessageLog("Received : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);
            // Each string in TextByStrings becomes its own line in the message log.
            m_Message.TextByStrings.ForEach(WriteMessageLog);

            // The transaction is recorded before the handler runs, so a handler that replies at
            // once removes it again.
            OpenTransactionData TData = new OpenTransactionData();
            TData.Ticket = m_Transaction.Ticket;
            TData.Transaction = m_Transaction;
            TData.StartTime = GetTickCount();

            cv_Cs.Enter();
            try
            {
                // Only W-bit messages are tracked, since only they get replies; the indexer
                // overwrites an entry with the same ticket instead of throwing.
                if (m_Message.WBit == true)
                {
                    cv_OpenPrimaryTransactionMap[TData.Ticket] = TData;
                }
            }
            catch
            {
            }
            finally
            {
                cv_Cs.Leave();
            }
            // A tag with no handler, or with a null handler, is not dispatched; the app event
            // below is still sent when m_IsDefined is true.
            if (cv_SecsPrimaryMessageHandlerFunction.ContainsKey(m_SmlTag) == true)
            {
                OnSecsHandlerFunction FunctionHandler = cv_SecsPrimaryMessageHandlerFunction[m_SmlTag];
                if (FunctionHandler != null)
                {
                    FunctionHandler(m_Transaction, m_Message, m_SmlTag);
                }
            }
            else
            {
            }
            // Automation 인터페이스를 통해서 시스템에게 전달되어야 하는 메시지라면 OnAppEvent 이벤트를 발생시킨다.
            if (m_IsDefined == true)
            {
                // The whole message is serialized and embedded as raw bytes next to its ticket;
                // that ticket is the key GetOpenTransactionByTicket accepts.
                KMemoryStream MemStream = new KMemoryStream();
                KgsCommon.SysUtils.SaveSecsMessageToMemoryStream(m_Message, MemStream);
                UInt32 M_Ticket = m_Transaction.Ticket;
                KXmlItem XmlRoot = new KXmlItem();
                XmlRoot.Text = "<Data><Tick>" + KgsCommon.SysUtils.ToString(M_Ticket) + "</Tick>" + "<Binary></Binary>" + "</Data>";
                KXmlItem XmlBin = XmlRoot.ItemsByName["Binary"];
                XmlBin.ItemType = KXmlItemType.Binary;
                XmlBin.SetRawData(MemStream.GetBuffer(), MemStream.Size);
                SendAppEvnetMessage(m_SmlTag, XmlRoot);
            }
        }

        /// <summary>
        /// Logging only; sent primaries are not tracked here, and their ticket is the one
        /// SendPrimary returns.
        /// </summary>
        protected virtual void OnPrimarySent(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag, bool m_IsDefined)
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("Send : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);

            WriteLog("");

            WriteMessageLog("");
            WriteMessageLog("Send : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);
            m_Message.TextByStrings.ForEach(WriteMessageLog);
        }

        /// <summary>
        /// Calls the secondary handler for the tag between the log lines, then forwards defined
        /// messages the same way as OnPrimaryReceived; the open map is not touched.
        /// </summary>
        protected virtual void OnSecondaryReceived(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag, bool m_IsDefined)
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);

            if (cv_SecsSecondaryMessageHandlerFunction.ContainsKey(m_SmlTag) == true)
            {
                OnSecsHandlerFunction FunctionHandler = cv_SecsSecondaryMessageHandlerFunction[m_SmlTag];
                if (FunctionHandler != null)
                {
                    FunctionHandler(m_Transaction, m_Message, m_SmlTag);
                }
            }
            else
            {
            }
            WriteLog("");

            WriteMessageLog("");
            WriteMessageLog("Received : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);
            m_Message.TextByStrings.ForEach(WriteMessageLog);
            // Automation 인터페이스를 통해서 시스템에게 전달되어야 하는 메시지라면 OnAppEvent 이벤트를 발생시킨다.
            if (m_IsDefined == true)
            {
                KMemoryStream MemStream = new KMemoryStream();
                KgsCommon.SysUtils.SaveSecsMessageToMemoryStream(m_Message, MemStream);
                UInt32 M_Ticket = m_Transaction.Ticket;
                KXmlItem XmlRoot = new KXmlItem();
                XmlRoot.Text = "<Data><Tick>" + KgsCommon.SysUtils.ToString(M_Ticket) + "</Tick>" + "<Binary></Binary>" + "</Data>";
                KXmlItem XmlBin = XmlRoot.ItemsByName["Binary"];
                XmlBin.ItemType = KXmlItemType.Binary;
                XmlBin.SetRawData(MemStream.GetBuffer(), MemStream.Size);
                SendAppEvnetMessage(m_SmlTag, XmlRoot);
            }
        }

        protected virtual void OnSecondarySent(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag, bool m_IsDefined)
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);

            WriteLog("");

            WriteMessageLog("");
            WriteMessageLog("Send : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);
            m_Message.TextByStrings.ForEach(WriteMessageLog);
        }

        /// <summary>
        /// Driver transaction log lines go to the separate transaction log, prefixed with the
        /// current date and time.
        /// </summary>
        protected virtual void OnTransactionLog(String m_Log)
        {
            WriteTxLog(KgsCommon.SysUtils.Now().LongDateTimeString() + " " + m_Log);
        }

        /// <summary>
        /// Logs the failed message and its error code only; no handler is called and no entry is
        /// removed from the open map.
        /// </summary>
        protected virtual void OnTransactionError(KSecsMessage m_Message, UInt32 m_Ticket, System.Int32 m_ErrorCode, string m_SmlTag, bool m_IsDefined)
        {
            WriteLog(KgsCommon.SysUtils.Now().LongDateTimeString());
            WriteLog("S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag);
            WriteLog("");

            WriteMessageLog("");
            WriteMessageLog("Transaction Error : S" + m_Message.Stream + "F" + m_Message.Function + ":" + m_SmlTag + " Code[" + KgsCommon.SysUtils.ToString(m_ErrorCode) + "]");
            m_Message.TextByStrings.ForEach(WriteMessageLog);
        }

        /// <summary>
        /// Starts the driver and marks the component initialized; handlers registered before this
        /// call are in place for the first messages that arrive.
        /// </summary>
        public virtual void Open()
        {
            cv_SecsDriver.Open();
            cv_Initialized = true;
        }

        public virtual KSecsMessage LoadMessage(string m_Tag)
        {
            return cv_SecsDriver.LoadMessage(m_Tag);
        }

        /// <summary>
        /// Returns 0 without sending while cv_HostOnineS1F13 is false; otherwise returns the
        /// driver's ticket for the new transaction.
        /// </summary>
        public virtual UInt32 SendPrimary(KSecsMessage m_Message)
        {
            if(cv_HostOnineS1F13 == false)
            {
                return 0;
            }
            KSecsTransaction Transaction = cv_SecsDriver.SendPrimary(m_Message);
            return Transaction.Ticket;
        }

        /// <summary>
        /// Sends the reply held in the transaction's Secondary and drops its open entry. While
        /// cv_HostOnineS1F13 is false nothing is sent, and the entry stays until DoProcess ages it
        /// out.
        /// </summary>
        public virtual void SendReply(KSecsTransaction m_Transaction)
        {
            if(cv_HostOnineS1F13 == false)
            {
                return;
            }
            cv_Cs.Enter();
            try
            {
                if (cv_OpenPrimaryTransactionMap.ContainsKey(m_Transaction.Ticket) == true)
                {
                    cv_OpenPrimaryTransactionMap.Remove(m_Transaction.Ticket);
                }
            }
            catch
            {
            }
            finally
            {
                cv_Cs.Leave();
            }
            // When cv_HostOnLine is false, only replies whose primary is stream 1 and whose
            // secondary function is 14, 2 or 18 go out unchanged; any other reply is sent with its
            // function set to 0, so a secondary with function 42 leaves with function 0.
            if (cv_HostOnLine == false)
            {
                if (m_Transaction.Primary.Stream == 1 && m_Transaction.Secondary.Function == 14)
                {
                    // 성공 처리
                    cv_SecsDriver.SendReplyByTransaction(m_Transaction);
                    return;
                }
                else if (m_Transaction.Primary.Stream == 1 && m_Transaction.Secondary.Function == 2)
                {
                    // The early return above means this flag is true here, so an S1F2 reply is
                    // always sent unchanged.
                    if (cv_HostOnineS1F13 == true)
                    { 
                        cv_SecsDriver.SendReplyByTransaction(m_Transaction);
                        return;
                    }
                }
                else if (m_Transaction.Primary.Stream == 1 && m_Transaction.Secondary.Function == 18)
                {
                    cv_SecsDriver.SendReplyByTransaction(m_Transaction);
                    return;
                }
                m_Transaction.Secondary.Function = 0;
            }
            // Reached when online, or when offline after the function was set to 0.
            cv_SecsDriver.SendReplyByTransaction(m_Transaction);
        }
        /// <summary>
        /// Returns the open transaction for a ticket, or null if it was already replied to, was
        /// aged out, or was never tracked because it had no W-bit.
        /// </summary>
        public virtual KSecsTransaction GetOpenTransactionByTicket(UInt32 m_Ticket)
        {
            KSecsTransaction Transaction = null;
            cv_Cs.Enter();
            try
            {
                if (cv_OpenPrimaryTransactionMap.ContainsKey(m_Ticket) == true)
                {
                    Transaction = cv_OpenPrimaryTransactionMap[m_Ticket].Transaction;
                }
            }
            catch
            {
            }
            finally
            {
                cv_Cs.Leave();
            }
            return (Transaction);
        }
        /// <summary>
        /// Runs the base processing, then at most once every 60000 ticks removes open transactions
        /// that are 600000 ticks old or older.
        /// </summary>
        protected override void DoProcess() 
        {
            base.DoProcess();

            Int64 CurrentTime = GetTickCount();
            Int64 DeltaT = CurrentTime - cv_OpenPrimaryTransactionCheckStartTime;
            // If the tick count has gone backwards, the check start is reset to 0; this pass does
            // not sweep, but the next one computes CurrentTime - 0 and sweeps.
            if (DeltaT < 0)
                cv_OpenPrimaryTransactionCheckStartTime = 0;
            if (DeltaT >= 60 * 1000)
            {
                cv_OpenPrimaryTransactionCheckStartTime = CurrentTime;
                // Expired tickets are collected first and removed after the loop, because removing
                // from a Dictionary while enumerating it throws InvalidOperationException.
                List<UInt32> TickList = new List<uint>();
                cv_Cs.Enter();
                try
                {
                    foreach (KeyValuePair<UInt32, OpenTransactionData> Pair in cv_OpenPrimaryTransactionMap)
                    {
                        DeltaT = CurrentTime - Pair.Value.StartTime;
                        // A start tick ahead of the current tick is reset to 0. For example, an
                        // entry started at 100000 and checked at 705000 gives 605000, which is at
                        // least 600000, so it is removed.
                        if (DeltaT < 0)
                            Pair.Value.StartTime = 0;
                        if (DeltaT >= 10 * 60 * 1000)
                        {
                            TickList.Add(Pair.Key);
                        }
                    }
                    if (TickList.Count > 0)
                    {
                        foreach(UInt32 Tick in TickList)
                        {
                            cv_OpenPrimaryTransactionMap.Remove(Tick);
                        }
                    }
                }
                catch
                {
                }
                cv_Cs.Leave();
            }
            return;
        }

        /// <summary>
        /// Closes the driver first, writes the new connection and identity values to m_IniPathName,
        /// updates MDLN and SOFTREV in memory, then reloads the driver from the module ini and
        /// reopens it. The driver sees the new values only through the module ini, so they reach it
        /// when m_IniPathName names that file.
        /// </summary>
        public void DoUpdateSECSIni(string m_IniPathName, string m_SectionId, string m_Deviceid, string m_Mode, string m_Role, string m_IP, string m_Port, string m_MDLN, string m_SOFT)
        {
            cv_SecsDriver.Close();

            KIniFile Ini = new KIniFile(m_IniPathName);
            Ini.WriteString(m_SectionId, "DeviceID", m_Deviceid);
            Ini.WriteString(m_SectionId, "Entity", m_Mode);
            Ini.WriteString(m_SectionId, "Role", m_Role);
            Ini.WriteString(m_SectionId, "IP", m_IP);
            Ini.WriteString(m_SectionId, "Port", m_Port);
            MDLN = m_MDLN;
            SOFTREV = m_SOFT;
            Ini.WriteString(m_SectionId, "MDLN", MDLN);
            Ini.WriteString(m_SectionId, "SOFTREV", SOFTREV);

            cv_SecsDriver.LoadFromIni(ZALBETOR.Common.PATHNAME_MODULE_INI, m_SectionId);
            cv_SecsDriver.SaveToIni(ZALBETOR.Common.PATHNAME_MODULE_INI, m_SectionId);

            cv_SecsDriver.Open();
        }

        public void DoSECSIniLoadDefaul(string m_IniPathName, string m_SectionId, out string m_Deviceid, out string m_Mode, out string m_Role, out string m_IP, out string m_Port, out string m_MDLN, out string m_SOFT)
        {
            KIniFile Ini = new KIniFile(m_IniPathName);
            m_Deviceid = Ini.ReadString(m_SectionId, "DeviceID", "");
            m_Mode = Ini.ReadString(m_SectionId, "Entity", "");
            m_Role = Ini.ReadString(m_SectionId, "Role", "");
            m_IP = Ini.ReadString(m_SectionId, "IP", "");
            m_Port = Ini.ReadString(m_SectionId, "Port", "");
            m_MDLN = Ini.ReadString(m_SectionId, "MDLN", "EQ001");
            m_SOFT = Ini.ReadString(m_SectionId, "SOFTREV", "1.0.0.1");
        }
    }
}
