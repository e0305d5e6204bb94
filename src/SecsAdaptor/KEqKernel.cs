/*
 * Connects the host side to an equipment driver through a KSingleEventBus. The constructor loads
 * the bus settings from an ini section and hooks the connect, disconnect, send and receive
 * callbacks, and Open then starts the bus. Each host request method fills a small XML template,
 * sends it on cv_ChannelId and returns a tick string taken from GetSerial, so a later reply can be
 * matched to its request; the reply methods instead echo a tick the caller already holds. Incoming
 * messages are logged and then passed on through SendAppEvnetMessage. A separate group loads PLC
 * point definitions from PLCIO.xml into two name-keyed dictionaries and, when polled, sends an
 * event for each point whose freshly read value differs from the cached one.
 */
using System;
using System.Collections.Generic;

namespace SecsAdaptor
{
    using KgsCommon;
    using ZALBETOR;
    using static SecsAdaptor.source.KPlckernel;
    
    /// <summary>
    /// Kernel for the equipment channel; the constructor stores the instance in g_EqKernel and sets
    /// cv_ChannelId, which every host request uses as its sending channel.
    /// </summary>
    class KEqKernel : KCommonIF
    {
        /// <summary>
        /// Two-state connection marker; the constructor starts it at esWaitClear.
        /// </summary>
        public enum KEQConect
        {
            esWaitClear,
            esClear
        }

        /// <summary>
        /// One process command for Send_FORMATTED_PROCESS_PROGRAM_SEND: its CCode becomes the CCODE
        /// element, and each ParamList entry becomes one Param element, in list order.
        /// </summary>
        public class FormatedRecipeParam
        {
            public string CCode = "";
            public List<string> ParamList = new List<string>();
        }


        /// <summary>
        /// Bus used for every send; it is created and configured in the constructor, and Open
        /// starts it.
        /// </summary>
        private KSingleEventBus cv_SingleEventBus;

        private KEQConect cv_EQconect;

        /// <summary>
        /// Next tick to hand out; GetSerial returns the current value and then increments it.
        /// </summary>
        private uint cv_Serial = 0;


        /// <summary>
        /// Static handle to the most recently constructed kernel, assigned in the constructor.
        /// </summary>
        public static KEqKernel g_EqKernel = null;

        /// <summary>
        /// PLC points read from the SVLIST section of PLCIO.xml, keyed by their Name attribute;
        /// each PlcObj.Value caches the last value that was reported.
        /// </summary>
        private Dictionary<string, PlcObj> cv_SVID = new Dictionary<string, PlcObj>();
        /// <summary>
        /// PLC points read from the SECOND section of the same file, also keyed by Name;
        /// DoEqDataClear resets their cached values.
        /// </summary>
        private Dictionary<string, PlcObj> cv_Second = new Dictionary<string, PlcObj>();
       
        /// <summary>
        /// The ini path and section select the bus settings; the handlers are attached here, but
        /// nothing is sent until Open is called.
        /// </summary>
        public KEqKernel(string m_IniPathName, string m_SectionId)
        {
            g_EqKernel = this;
            cv_ChannelId = "EqKernel";
            cv_LogModule = "EqKernel";
            cv_EQconect = KEQConect.esWaitClear;

            // Random.Next returns a non-negative int, so the first tick falls between 0 and
            // int.MaxValue rather than always starting at 0.
            Random ser = new Random();
            cv_Serial = (uint)ser.Next();

            cv_SingleEventBus = new KSingleEventBus();
            cv_SingleEventBus.LoadFromIni(m_IniPathName, m_SectionId);
            // Writes the settings just loaded back to the same ini section.
            cv_SingleEventBus.SaveToIni(m_IniPathName, m_SectionId);

            // The handlers are attached after the settings are loaded and before Open, so no
            // callback is missed once the bus starts.
            cv_SingleEventBus.OnMessageReceived += OnSingleEventBusMessageReceived;
            cv_SingleEventBus.OnMessageSent += OnSingleEventBusMessageSent;
            cv_SingleEventBus.OnConnected += OnSingleEventBusConnected;
            cv_SingleEventBus.OnDisconnected += OnSingleEventBusDisconnected;

      
        }

        /// <summary>
        /// Public pass-through that lets outside code write to this kernel's message log.
        /// </summary>
        public void writellog(string mes)
        {
            WriteMessageLog(mes);
        }
        /// <summary>
        /// Logs a timestamp, raises the cv_IsConnected flag and then posts EQ_KERNEL_CONNECTED with
        /// an empty item on this kernel's channel.
        /// </summary>
        private void OnSingleEventBusConnected()
        {
            WriteLog(SysUtils.Now().LongDateTimeString());

            WriteLog("SECS EQ Driver Connected");

            cv_IsConnected = true;

            WriteLog(" ");
            // Raised only after cv_IsConnected is set, so a handler that reacts to this event
            // already sees the connected state.
            AddEvent(cv_ChannelId, "EQ_KERNEL_CONNECTED", new KXmlItem());
          
        }

        /// <summary>
        /// Clears cv_IsConnected and logs the drop; unlike the connect path, it posts no event.
        /// </summary>
        private void OnSingleEventBusDisconnected()
        {
            WriteLog(SysUtils.Now().LongDateTimeString());
            WriteLog("SECS EQ Driver OnDisconnected");
            cv_IsConnected = false;
            WriteLog(" ");
          
        }

      

        /// <summary>
        /// Starts the bus and only then marks the kernel initialized; since it is virtual, a
        /// subclass can add steps.
        /// </summary>
        public virtual void Open()
        {
            cv_SingleEventBus.Open();


            cv_Initialized = true;
        }

        /// <summary>
        /// Logs a blank separator line, the message id and the message body line by line, then
        /// hands the original message on to the application.
        /// </summary>
        private void OnSingleEventBusMessageReceived(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            WriteMessageLog("");
            WriteMessageLog("Recv " + m_MessageId);

           
            // The body is logged from a copy, and the untouched m_Message is what gets forwarded.
            KXmlItem t_newMessage = new KXmlItem(m_Message);
            t_newMessage.XmlByStrings.ForEach(WriteMessageLog);
            SendAppEvnetMessage(m_MessageId, m_Message);
        }

        /// <summary>
        /// Send-side log; it writes the same layout as the receive side, taking its lines directly
        /// from the sent message.
        /// </summary>
        private void OnSingleEventBusMessageSent(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            WriteMessageLog("");
            WriteMessageLog("Sent " + m_MessageId);

            m_Message.XmlByStrings.ForEach(WriteMessageLog);
        }

        /// <summary>
        /// Changes the message in place and returns the same object: inside an SVList list, each
        /// entry whose SVID parses to 2014 has its Value replaced with asterisks.
        /// </summary>
        private KXmlItem DoRecvEQPasswordHide(KXmlItem m_Message)
        {
            //若是EQ Password 隱藏其值
            KXmlItem t_XmlItem = m_Message.ItemsByName["SVList"];
            // When SVList is not a list, nothing is masked and the message comes back unchanged.
            if (t_XmlItem.ItemType == KXmlItemType.xitList)
            {

                for (int i = 0; i < t_XmlItem.ItemNumber; i++)
                {
                    if (SysUtils.StrToUInt(t_XmlItem.Items[i].ItemsByName["SVID"].AsString) == 2014)
                    {
                        t_XmlItem.Items[i].ItemsByName["Value"].AsString = "********";
                    }

                    // Puts the edited SVList back under the message on every pass of the loop.
                    m_Message.ItemsByName["SVList"] = t_XmlItem;
                }
            }
            return m_Message;
        }

        /// <summary>
        /// Returns the current serial and then increments it, so the first call after a start value
        /// of 500 returns 500 and leaves 501; after uint.MaxValue the counter wraps to 0.
        /// </summary>
        public UInt32 GetSerial()
        {
            UInt32 t_Serial = 0;
            // The read and the increment sit between cv_Cs.Enter and Leave, so callers that share
            // cv_Cs cannot obtain the same tick.
            cv_Cs.Enter();
            try
            {                
                t_Serial = cv_Serial++;               
            }
            catch{}
            // Leave comes after the catch, so it still runs when the increment throws.
            cv_Cs.Leave();
            return t_Serial;
        }


        #region -- 連線模式 --
        //設定EQ為連線狀態 
        public string Send_HOST_REQUEST_ON_LINE_MODE()
        {
            // The returned tick is the same one placed in the message, so the caller can match the
            // equipment's answer to this request.
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId,
                                             "HOST_REQUEST_ON_LINE_MODE",
                                             t_XmlItem);

            return t_Tick;
        }

        //設定EQ為斷線狀態 
        public string Send_HOST_REQUEST_OFF_LINE_MODE()
        {
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId,
                                             "HOST_REQUEST_OFF_LINE_MODE",
                                             t_XmlItem);
            return t_Tick;
        }
        #endregion
        #region -- 狀態變數需求/報告 --

        //狀態變數需求
        public string Send_HOST_REQUEST_STATUS_VARIABLE(List<UInt32> m_SvidList)
        {
            // Asks for the current values of the listed SVIDs; the reply should carry the tick
            // returned here.
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick><SVIDList><SVID></SVID></SVIDList></Data>";

            KXmlItem t_ItemSVIDList = t_XmlItem.ItemsByName["SVIDList"];
            // The template has a single SVID child. Setting ItemNumber to the list count is what
            // makes room for indexing up to Count-1, and an empty list leaves SVIDList with no
            // entries.
            t_ItemSVIDList.ItemNumber = m_SvidList.Count;
            int t_index = 0;
            foreach (UInt32 t_Svid in m_SvidList)
            {
                // Each slot is explicitly named SVID before its value is written, so every entry
                // carries the element name the template shows.
                t_ItemSVIDList.Items[t_index].Name = "SVID";
                t_ItemSVIDList.Items[t_index].AsString = SysUtils.ToString(t_Svid);
                t_index++;
            }

            cv_SingleEventBus.SendMessage(cv_ChannelId,
                                             "HOST_REQUEST_STATUS_VARIABLE",
                                             t_XmlItem);
            return t_Tick;
        }


        //狀態變數資訊需求
        public string Send_HOST_REQUEST_STATUS_VARIABLE_INFO(List<UInt32> m_SvidList)
        {
            // Same layout as the status-variable request, but sent as
            // HOST_REQUEST_STATUS_VARIABLE_INFO, which asks for the descriptions of the SVIDs
            // rather than their values.
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick><SVIDList><SVID></SVID></SVIDList></Data>";

            KXmlItem t_ItemSVIDList = t_XmlItem.ItemsByName["SVIDList"];
            t_ItemSVIDList.ItemNumber = m_SvidList.Count;
            int t_index = 0;
            foreach (UInt32 t_Svid in m_SvidList)
            {
                t_ItemSVIDList.Items[t_index].Name = "SVID";
                t_ItemSVIDList.Items[t_index].AsString = SysUtils.ToString(t_Svid);
                t_index++;
            }

            cv_SingleEventBus.SendMessage(cv_ChannelId,
                                             "HOST_REQUEST_STATUS_VARIABLE_INFO",
                                             t_XmlItem);
            return t_Tick;
        }

        #endregion
        #region -- 配方上傳下載 --

        //制程程式下載
        public string Send_FORMATTED_PROCESS_PROGRAM_SEND(string m_Ppid,
                                                          List<FormatedRecipeParam> m_ProcessCommandList)
        {
            // Builds a single PPID and a ProcessCommandList with one ProcessCommand per
            // FormatedRecipeParam; each command has its own ParamList sized to its parameters.
            string t_Tick = SysUtils.ToString(GetSerial());
            //<Data>
            //<Tick>111</Tick><PPID>ss</PPID>
            //<ProcessCommandList>
            //<ProcessCommand><CCODE>0</CCODE><ParamList><Param>0</Param></ParamList></ProcessCommand>
            //<ProcessCommand><CCODE>0</CCODE><ParamList><Param>0</Param></ParamList></ProcessCommand>
            //</ProcessCommandList></Data>
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick +
                             "</Tick>" +
                             "<PPID>" + m_Ppid + "</PPID>" +
                             "<ProcessCommandList><ProcessCommand><CCODE></CCODE><ParamList><Param></Param></ParamList></ProcessCommand></ProcessCommandList>" +
                             "</Data>";

            KXmlItem t_ItemProcessCommandList = t_XmlItem.ItemsByName["ProcessCommandList"];
            // The template command is cloned before ItemNumber resizes the list, so a clean
            // template stays on hand however the resize treats the existing children.
            KXmlItem t_ItemProcessCommand = t_ItemProcessCommandList.ItemsByName["ProcessCommand"].Clone();

            int t_ProcessCommandListIndex = 0;
            t_ItemProcessCommandList.ItemNumber = m_ProcessCommandList.Count;
            foreach (FormatedRecipeParam t_Data in m_ProcessCommandList)
            {                
                // Every command starts from a fresh clone. For example, CCode 1 with params a and
                // b, then CCode 2 with no params, gives two ProcessCommand entries, with two Param
                // elements in the first and an empty ParamList in the second.
                KXmlItem t_Clone = t_ItemProcessCommand.Clone();
                t_Clone.ItemsByName["CCODE"].AsString = t_Data.CCode;               
                int t_ParamIndex = 0;
                KXmlItem t_ItemParamList = t_Clone.ItemsByName["ParamList"];
                t_ItemParamList.ItemNumber = t_Data.ParamList.Count;
                foreach (string t_Para in t_Data.ParamList)
                {
                    t_ItemParamList.Items[t_ParamIndex].Name = "Param";
                    t_ItemParamList.Items[t_ParamIndex].AsString = t_Para;
                    t_ParamIndex++;
                }
                // The filled clone replaces the slot that the resize created at this index.
                t_ItemProcessCommandList.Items[t_ProcessCommandListIndex] = t_Clone;
                t_ProcessCommandListIndex++;
            }
                       
            cv_SingleEventBus.SendMessage(cv_ChannelId, "FORMATTED_PROCESS_PROGRAM_SEND", t_XmlItem);

            return t_Tick;           
        }

        //制程程式上傳
        public string Send_FORMATTED_PROCESS_PROGRAM_REQUEST(string m_Ppid)
        {
            // Sends only the PPID and a tick; the program contents are expected to come back in a
            // later message.
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick><PPID>" + m_Ppid + "</PPID></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "FORMATTED_PROCESS_PROGRAM_REQUEST", t_XmlItem);
            return t_Tick;
        }
        #endregion
       
        #region -- HOST命令應答 --

        //HOST Command
        public string Send_HOST_COMMAND_SEND(string m_Rcmd,
                                             Dictionary<string, string> m_ParamList)
        {
            // Sends the remote command name plus one Param element, holding a Name and a Value,
            // for each dictionary entry.
            string t_Tick = SysUtils.ToString(GetSerial());

            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick><RCMD>" + m_Rcmd +
                             "</RCMD><ParamList><Param><Name></Name><Value></Value></Param></ParamList></Data>";

            KXmlItem t_ItemParamList = t_XmlItem.ItemsByName["ParamList"];
            // A clone of the template Param is taken before the list is resized, for the same
            // reason as in the process-program send.
            KXmlItem t_ItemParam = t_ItemParamList.ItemsByName["Param"].Clone();

            t_ItemParamList.ItemNumber = m_ParamList.Count;
            int i = 0;
            // Parameters are emitted in the dictionary's enumeration order, which Dictionary does
            // not promise to match insertion order.
            foreach (KeyValuePair<string, string> t_Pair in m_ParamList)
            {
                KXmlItem t_Clone = t_ItemParam.Clone();
                t_Clone.ItemsByName["Name"].AsString = t_Pair.Key;
                t_Clone.ItemsByName["Value"].AsString = t_Pair.Value;
                t_ItemParamList.Items[i] = t_Clone;
                i++;
            }

            cv_SingleEventBus.SendMessage(cv_ChannelId, "HOST_COMMAND_SEND", t_XmlItem);

            return t_Tick;
        }

        //Host Message
        public string Send_HOST_MESSAGE_SEND(UInt32 m_Tid, List<string> m_TextList)
        {
            // Type is 1 for zero or one text line and 2 when there is more than one line; for
            // example, ["Hello"] gives Type 1 and ["A","B"] gives Type 2.
            Int32 TIME_INFOMATION = 1;
            Int32 PROMPT_RESPONSE_MESSAGE = 2;

            Int32 t_Type = TIME_INFOMATION;
            if (m_TextList.Count > 1)
                t_Type = PROMPT_RESPONSE_MESSAGE;


            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick +
                             "</Tick><Type>" + SysUtils.ToString(t_Type) +
                             "</Type><TID>" + SysUtils.ToString(m_Tid) + "</TID><TEXTLIST><TEXT></TEXT></TEXTLIST></Data>";


            KXmlItem t_TextList = t_XmlItem.ItemsByName["TEXTLIST"];
            // The text lines become TEXT children in list order; an empty list still sends Type 1
            // with no TEXT entries.
            t_TextList.ItemNumber = m_TextList.Count;
            int t_index = 0;
            foreach (string t_Text in m_TextList)
            {
                t_TextList.Items[t_index].Name = "TEXT";
                t_TextList.Items[t_index].AsString = t_Text;
                t_index++;
            }

            cv_SingleEventBus.SendMessage(cv_ChannelId, "HOST_MESSAGE_SEND", t_XmlItem);

            return t_Tick;
        }

        //警報重設
        public string Send_ENABLE_DISABLE_ALARM_SEND(bool m_EnableFlag, string m_AlarmId)
        {
            // The enable flag is sent as ALED 1 or 0, and the alarm id is copied into ALID as
            // given.
            string t_Tick = SysUtils.ToString(GetSerial());

            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick><ALED>" + (m_EnableFlag ? "1" : "0") + "</ALED><ALID>" + m_AlarmId + "</ALID></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "ENABLE_DISABLE_ALARM_SEND", t_XmlItem);
            return t_Tick;
        }
        #endregion 

        #region -- 警報查詢 --
        /// <summary>
        /// Asks about the listed alarm ids, one ALID child per id, using the same resize-and-fill
        /// pattern as the SVID requests.
        /// </summary>
        public string Send_LIST_ALARM_REQUEST(List<UInt32> m_AlarmidList)
        {
            //<Data><Tick>111</Tick><ALIDList><ALID>111</ALID></ALIDList></Data>
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick><ALIDList><ALID></ALID></ALIDList></Data>";

            KXmlItem t_ALIDList = t_XmlItem.ItemsByName["ALIDList"];
            t_ALIDList.ItemNumber = m_AlarmidList.Count;
            int t_index = 0;
            foreach (UInt32 t_Alarmid in m_AlarmidList)
            {
                t_ALIDList.Items[t_index].Name = "ALID";
                t_ALIDList.Items[t_index].AsString = SysUtils.ToString(t_Alarmid);
                t_index++;
            }

            cv_SingleEventBus.SendMessage(cv_ChannelId,
                                             "LIST_ALARM_REQUEST",
                                             t_XmlItem);
            return t_Tick;
        }

        /// <summary>
        /// Carries only a tick; the enabled alarms come back in a later message.
        /// </summary>
        public string Send_LIST_ENABLED_ALARM_REQUEST()
        {
            string t_Tick = SysUtils.ToString(GetSerial());
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + t_Tick + "</Tick></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "LIST_ENABLED_ALARM_REQUEST", t_XmlItem);
            return t_Tick;
        }
        #endregion
        
        #region -- 應答Function --
        /// <summary>
        /// Replies carry the caller's ticket instead of a new serial, so the equipment can pair
        /// each reply with the request it answers.
        /// </summary>
        public void Send_EQ_ESTABLISH_COMMUNICATION_REPLY(String m_Ticket, Int32 m_Ack)
        {
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + m_Ticket + "</Tick><Ack>" + SysUtils.ToString(m_Ack) + "</Ack></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "EQ_ESTABLISH_COMMUNICATION_REPLY", t_XmlItem);

        }

        /// <summary>
        /// Acknowledges the equipment's on-line request using the given ticket and ack code.
        /// </summary>
        public void Send_EQ_ON_LINE_REPLY(String m_Ticket, Int32 m_Ack)
        {
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + m_Ticket + "</Tick><Ack>" + SysUtils.ToString(m_Ack) + "</Ack></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "EQ_ON_LINE_REPLY", t_XmlItem);
        }

        /// <summary>
        /// Returns the host time string under TIME, echoing the ticket of the equipment's request.
        /// </summary>
        public void Send_DATE_TIME_REQUEST_REPLY(String m_Ticket, String m_DateTimeString)
        {
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick>" + m_Ticket + "</Tick><TIME>" + m_DateTimeString + "</TIME></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "DATE_TIME_REQUEST_REPLY", t_XmlItem);
        }

        #endregion

        #region -- PlcFunction 取得plc的設備狀態到這區塊 --
        /// <summary>
        /// These PLC-related messages send an empty Tick and return nothing, so they take no serial
        /// and cannot be matched by tick.
        /// </summary>
        public void Send_EQ_PROCESS_STATUS_REQUEST()
        {
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick></Tick></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "EQ_PROCESS_STATUS_REQUEST", t_XmlItem);
        }

        /// <summary>
        /// Reports a barcode and a process state string back over the bus, with an empty tick.
        /// </summary>
        public void Send_EQ_PROCESS_STATUS_REQUEST_REPLY(string m_Barcode, string m_EQProcess)
        {
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick></Tick><BARCODE>" + m_Barcode + "</BARCODE><EQPROCESS>" + m_EQProcess+ "</EQPROCESS></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "EQ_PROCESS_STATUS_REQUEST_REPLY", t_XmlItem);
        }

        /// <summary>
        /// Posts EQ_PROCESS_INITIAL with only an empty tick.
        /// </summary>
        public void Send_EQ_INITIAL()
        {
            KXmlItem t_XmlItem = new KXmlItem();
            t_XmlItem.Text = "<Data><Tick></Tick></Data>";
            cv_SingleEventBus.SendMessage(cv_ChannelId, "EQ_PROCESS_INITIAL", t_XmlItem);
        }
        #endregion

        #region -- PlcFunction -- by Plckernel 專案相關取得PLCIO狀態的程式
        /// <summary>
        /// Loads the SVLIST section of Config\PLCIO.xml, resolved relative to the current
        /// directory, into cv_SVID; a file without that section adds nothing.
        /// </summary>
        private void GetPLCIOFormXML()
        {
            KXmlItem t_item = new KXmlItem();
            t_item.LoadFromFile(Environment.CurrentDirectory + @"\..\Config\" + "PLCIO.xml");
            if (t_item.IsItemExist("SVLIST"))
            {

                KXmlItem t_ItemSVIDList = t_item.ItemsByName["SVLIST"];
                if (t_ItemSVIDList.ItemNumber > 0)
                {
                    for (int i = 0; i < t_ItemSVIDList.ItemNumber; i++)
                    {
                        KXmlItem t_temp = t_ItemSVIDList.Items[i];

                        PlcObj t_PlcObj = new PlcObj();
                        // The port, address, length, unit, type, scale, name, SVID and rounding of
                        // each point come from attributes of that point's element.
                        t_PlcObj.MIO_port = SysUtils.StrToInt(t_temp.Attributes["Port"]);
                        t_PlcObj.Plc_adress = SysUtils.StrToInt(t_temp.Attributes["Adress"]);
                        t_PlcObj.length = SysUtils.StrToInt(t_temp.Attributes["Length"]);
                        t_PlcObj.Unit = t_temp.Attributes["Unit"];
                        t_PlcObj.Type = t_temp.Attributes["Type"];
                        t_PlcObj.scale = SysUtils.StrToDouble(t_temp.Attributes["Scale"]);
                        t_PlcObj.Name = t_temp.Attributes["Name"];
                        t_PlcObj.Svid = SysUtils.StrToUInt(t_temp.Attributes["SVID"]);
                        t_PlcObj.Round = SysUtils.StrToInt(t_temp.Attributes["Round"]);
                        // Dictionary.Add throws on a repeated Name, so every point name in the
                        // section must be unique.
                        cv_SVID.Add(t_PlcObj.Name, t_PlcObj);
                    }

                }

            }

        }



        /// <summary>
        /// Same parsing as GetPLCIOFormXML, but it reads the SECOND section of the same file into
        /// cv_Second.
        /// </summary>
        private void GetPLCSecondFormXML()
        {
            KXmlItem t_item = new KXmlItem();
            t_item.LoadFromFile(Environment.CurrentDirectory + @"\..\Config\" + "PLCIO.xml");
            if (t_item.IsItemExist("SECOND"))
            {

                KXmlItem t_ItemSVIDList = t_item.ItemsByName["SECOND"];
                if (t_ItemSVIDList.ItemNumber > 0)
                {
                    for (int i = 0; i < t_ItemSVIDList.ItemNumber; i++)
                    {
                        KXmlItem t_temp = t_ItemSVIDList.Items[i];

                        PlcObj t_PlcObj = new PlcObj();
                        t_PlcObj.MIO_port = SysUtils.StrToInt(t_temp.Attributes["Port"]);
                        t_PlcObj.Plc_adress = SysUtils.StrToInt(t_temp.Attributes["Adress"]);
                        t_PlcObj.length = SysUtils.StrToInt(t_temp.Attributes["Length"]);
                        t_PlcObj.Unit = t_temp.Attributes["Unit"];
                        t_PlcObj.Type = t_temp.Attributes["Type"];
                        t_PlcObj.scale = SysUtils.StrToDouble(t_temp.Attributes["Scale"]);
                        t_PlcObj.Name = t_temp.Attributes["Name"];
                        t_PlcObj.Svid = SysUtils.StrToUInt(t_temp.Attributes["SVID"]);
                        t_PlcObj.Round = SysUtils.StrToInt(t_temp.Attributes["Round"]);
                        cv_Second.Add(t_PlcObj.Name, t_PlcObj);
                    }

                }

            }

        }

        
        /// <summary>
        /// Polls each SECOND point through EqBase and sends PLC_PPIDLIST_VALUE only for points
        /// whose value changed; the check is skipped while no Plckernel is present.
        /// </summary>
        private void DoCheckPLCValue()
        {
            if (EqBase.g_EqBase.Plckernel == null)
                return;

            foreach (KeyValuePair<string, PlcObj> pair in cv_Second)
            {
                string value = EqBase.g_EqBase.GetPlcObjValue(pair.Value);
                // A change is judged against the cached value. If the cache holds 12 and the read
                // returns 13, one event with VALUE 13 is sent and 13 is stored; another read of 13
                // sends nothing.
                if (pair.Value.Value != value)
                {
                    // The cache is updated before the message is built, so the event carries the
                    // newly read value.
                    pair.Value.Value = value;
                    KXmlItem t_item = new KXmlItem();
                    t_item.Text = @"<Message Name=""PLC_PPIDLIST_VALUE"">
                              <Event>
                                    <RECIPENO KGS_TYPE=""A""></RECIPENO>
                                    <NAME KGS_TYPE=""A""></NAME>
                                    <VALUE KGS_TYPE=""A""></VALUE>
                              </Event>
                          </Message>";
                    // RECIPENO is always sent as 0 from here.
                    t_item.ItemsByName["RECIPENO"].AsString = "0";
                    t_item.ItemsByName["NAME"].AsString = pair.Value.Name;
                    t_item.ItemsByName["VALUE"].AsString = pair.Value.Value;
                    // This goes out on the literal channel Eqkernel rather than on cv_ChannelId.
                    cv_SingleEventBus.SendMessage("Eqkernel", "PLC_PPIDLIST_VALUE", t_item);
                   


                    WriteMessageLog(t_item.Text);

                }
            }
            
        }

        /// <summary>
        /// Same change detection for the SVLIST points, but each change is sent as PLC_VALUE,
        /// without a recipe number, on the Plckernel channel.
        /// </summary>
        private void DoCheckPLCIOValue()
        {


            if (EqBase.g_EqBase.Plckernel == null)
                return;
            
            foreach (KeyValuePair<string,PlcObj> pair in cv_SVID)
            {
                string value = EqBase.g_EqBase.GetPlcObjValue(pair.Value);
                if(pair.Value.Value !=value)
                {
                    pair.Value.Value = value;
                    KXmlItem t_item = new KXmlItem();
                    t_item.Text = @"<Message Name=""PLC_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>                           
                        </Event>
                    </Message>";
                    t_item.ItemsByName["NAME"].AsString = pair.Value.Name;
                    t_item.ItemsByName["VALUE"].AsString = pair.Value.Value;
                    cv_SingleEventBus.SendMessage("Plckernel", "PLC_VALUE", t_item);
                    WriteMessageLog(t_item.Text);

                }
            }
            
        }
        #endregion

        /// <summary>
        /// Empties the cached values of the SECOND points, so the next DoCheckPLCValue reports
        /// every point whose read value is not empty.
        /// </summary>
        public void DoEqDataClear()
        {
            foreach (KeyValuePair<string, PlcObj> pair in cv_Second)
            {
                pair.Value.Value = "";
            }
        }
        }
}
