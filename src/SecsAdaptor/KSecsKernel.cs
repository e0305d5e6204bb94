/*
 * Connects a SECS host to the equipment. The constructor reads the recipe folder from an INI file,
 * loads status-variable definitions from EventLayout.xml and registers handlers for incoming
 * primary messages. Replies and outgoing messages start from templates returned by LoadMessage and
 * are sent with SendReply or SendPrimary; most ticket-based Send_ methods first look up the open
 * transaction and do nothing if it is gone. Report and event definitions come from EventLayout.xml
 * overlaid by host files that S2F33 and S2F35 rewrite. Trace requests are kept in
 * cv_TraceCommandMap and sampled on each DoProcess call, with cv_Cs guarding the shared maps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using KgsCommon;
using ELVENEX;
using ZALBETOR;
using static SecsAdaptor.source.KPlckernel;
namespace SecsAdaptor
{
    /// <summary>
    /// Equipment-side SECS kernel. Status values flow from EqBase.g_EqBase.ReportObj into
    /// cv_StatusVariableMap, and from there into S1F4, S2F14, S6F11, S6F16 and S6F20 bodies.
    /// </summary>
    internal class KSecsKernel : KCommonEqpSecs
    {
        #region Member Variable
        /// <summary>
        /// Root folder for recipes. Each PPID is a subfolder under it: S7F3 writes the subfolder
        /// and S7F5 reads it back, and both first check that the PPID folder resolves inside this
        /// root.
        /// </summary>
        protected string cv_RecipeFilePath;
        #endregion

        /// <summary>
        /// The base constructor runs first. This body then names the channel and log module, reads
        /// the recipe path, fills the status-variable maps and registers the message handlers, in
        /// that order.
        /// </summary>
        public KSecsKernel(string m_IniPathName, string m_SectionId)
            : base(m_IniPathName, m_SectionId)
        {
            cv_ChannelId = "SecsKernel";
            cv_LogModule = "SecsKernel";
            KIniFile Ini = new KIniFile(m_IniPathName);
            // The default c:\Recipes is used when the key is absent. The value read is written
            // straight back, so after the first start the INI file always holds an explicit
            // RecipePath entry.
            cv_RecipeFilePath = Ini.ReadString(m_SectionId, "RecipePath", @"c:\Recipes");
            Ini.WriteString(m_SectionId, "RecipePath", cv_RecipeFilePath);

            // Fills cv_StatusVariableMap, cv_StatusVariableNameMap and cv_ECIDStatusVariableMap
            // before any handler is registered, so handlers that read these maps find them
            // populated. cv_ECIDStatusVariableMap has a field initializer, so it already exists
            // when this runs.
            ConfigSattusVariableMap();
            ConfigEventHandlers();
        }

        #region Local Declaration
        /// <summary>
        /// Win32 call that reads the current local time into a SYSTEMTIME.
        /// </summary>
        [DllImport("kernel32.dll")]
        protected static extern void GetLocalTime(ref SYSTEMTIME lpSystemTime);
        /// <summary>
        /// Win32 call that sets the system local time. Recv_S2F31_DateTimeSet uses it and ignores
        /// the returned status.
        /// </summary>
        [DllImport("kernel32.dll")]
        protected static extern uint SetLocalTime(ref SYSTEMTIME lpSystemTime);
        /// <summary>
        /// Marshalled by value to kernel32, so the eight ushort fields must stay in the Win32
        /// SYSTEMTIME order: year, month, day of week, day, hour, minute, second, milliseconds.
        /// Reordering them would set the wrong date parts.
        /// </summary>
        protected struct SYSTEMTIME
        {
            public ushort wYear;
            public ushort wMonth;
            public ushort wDayOfWeek;
            public ushort wDay;
            public ushort wHour;
            public ushort wMinute;
            public ushort wSecond;
            public ushort wMilliseconds;
        }
        #endregion

        #region Status Variable Matter
        /// <summary>
        /// Maps an SVID to its VID element from EventLayout.xml. Only S1F11 reads it, taking the
        /// Name and Unit attributes for each SVID.
        /// </summary>
        protected Dictionary<uint, KXmlItem> cv_StatusVariableNameMap = new Dictionary<uint, KXmlItem>();
        /// <summary>
        /// Maps an SVID to a typed KSecsItem that holds the latest value. UpdateSattusVariableMap
        /// writes into these items, and BuildSecsStatusVariableListItem clones them so built
        /// messages do not change when values update later.
        /// </summary>
        protected Dictionary<uint, KSecsItem> cv_StatusVariableMap = new Dictionary<uint, KSecsItem>();
        /// <summary>
        /// Reads each child of the VIDs element in EventLayout.xml and creates one KSecsItem per
        /// ID, recording it in both maps. When two children share an ID, the later one overwrites
        /// the earlier in both maps.
        /// </summary>
        void ConfigSattusVariableMap()
        {
            KXmlItem Root = new KXmlItem();
            Root.LoadFromFile(Common.PATH_MODULE_CONFIGS + @"id_table\EventLayout.xml");

            KXmlItem VidRoot = Root.ItemsByName["VIDs"];
            // If VIDs is not a parent element, nothing is loaded and every SVID lookup later falls
            // back to the unknown-SVID paths.
            if (VidRoot.ItemType == KXmlItemType.Parent)
            {
                int j = VidRoot.ItemNumber;
                string strId;
                string strName;
                string strUnit;
                for (int i = 0; i < j; i++)
                {
                    KXmlItem VidItem = VidRoot.Items[i];
                    strId = VidItem.Attributes["ID"];
                    strName = VidItem.Attributes["Name"];
                    strUnit = VidItem.Attributes["Unit"];
                    WriteLog("[Vid] Id:" + strId + ", Name:" + strName + ", Unit:" + strUnit);

                    uint uId = SysUtils.StrToUInt(strId);
                    KSecsItem item = new KSecsItem();
                    item.Name = strName;
                    // The item type copied from the XML element decides which conversion
                    // UpdateSattusVariableMap applies to the raw value string.
                    item.ItemType = VidItem.ItemType;
                    cv_StatusVariableMap[uId] = item;
                    cv_StatusVariableNameMap[uId] = VidItem;
                    // The same item object is stored in cv_ECIDStatusVariableMap for IDs above
                    // 30000. Because it is shared, values written through cv_StatusVariableMap
                    // also show up when S2F14 reads the ECID map.
                    if (SysUtils.StrToInt(strId) > 30000)
                    {
                        cv_ECIDStatusVariableMap[uId] = item;
                    }
                }
            }
        }
        /// <summary>
        /// Copies current PLC values into the typed status items. It first snapshots ReportObj into
        /// an SVID-to-string dictionary, then converts each string under cv_Cs according to the
        /// item's type. SVIDs that were never loaded from EventLayout.xml are skipped.
        /// </summary>
        public void UpdateSattusVariableMap()
        {
            Dictionary<uint, string> dsVid = new Dictionary<uint, string>();
            foreach (KeyValuePair<string, PlcObj> kv in EqBase.g_EqBase.ReportObj)
            {
                // Dictionary.Add throws if two ReportObj entries share an Svid. That exception
                // leaves the method before cv_Cs is entered.
                dsVid.Add(kv.Value.Svid, kv.Value.Value);
            }

            // The lock keeps readers such as BuildSecsStatusVariableListItem from cloning an item
            // while its value is being replaced.
            cv_Cs.Enter();
            try
            {
                uint uid;
                string strValue;
                foreach (KeyValuePair<uint, string> kv in dsVid)
                {
                    uid = kv.Key;
                    strValue = kv.Value;

                    if (cv_StatusVariableMap.ContainsKey(uid))
                    {
                        KSecsItem si = cv_StatusVariableMap[uid];
                        if (si.ItemType == KSecsItemType.Binary)
                        {
                            // The hex text is decoded by SysUtils.HexToBinary, and the whole byte
                            // array becomes the item's raw data.
                            byte[] b = SysUtils.HexToBinary(strValue);
                            si.SetRawData(b, b.Length);
                        }
                        else if (si.ItemType == KSecsItemType.Boolean)
                        {
                            // Any nonzero integer text is true. For example, "1" or "5" gives true
                            // and "0" gives false.
                            bool b = SysUtils.StrToUInt(strValue) != 0;
                            si.AsBoolean = b;
                        }
                        else if (si.ItemType == KSecsItemType.Ascii)
                        {
                            si.AsString = strValue;
                        }
                        else if (si.ItemType == KSecsItemType.Integer8)
                        {
                            long l;
                            // TryParse sets the out value to 0 when parsing fails, so text such as
                            // "abc" is stored as 0 rather than raising an error. The same holds
                            // for every numeric branch below.
                            long.TryParse(strValue, out l);
                            si.AsI8 = l;
                        }
                        else if (si.ItemType == KSecsItemType.Integer1)
                        {
                            int i;
                            // Integer1, Integer2 and Integer4 all parse into an int, and the
                            // matching As setter receives that value.
                            int.TryParse(strValue, out i);
                            si.AsI1 = i;
                        }
                        else if (si.ItemType == KSecsItemType.Integer2)
                        {
                            int i;
                            int.TryParse(strValue, out i);
                            si.AsI2 = i;
                        }
                        else if (si.ItemType == KSecsItemType.Integer4)
                        {
                            int i;
                            int.TryParse(strValue, out i);
                            si.AsI4 = i;
                        }
                        else if (si.ItemType == KSecsItemType.Float8)
                        {
                            double d;
                            // double.TryParse without a format provider uses the current culture,
                            // so the decimal separator in the PLC string must match that culture.
                            double.TryParse(strValue, out d);
                            si.AsF8 = d;
                        }
                        else if (si.ItemType == KSecsItemType.Float4)
                        {
                            double d;
                            double.TryParse(strValue, out d);
                            si.AsF4 = d;
                        }
                        else if (si.ItemType == KSecsItemType.UInteger8)
                        {
                            ulong u;
                            // Unsigned types fail to parse negative text, so a value such as "-1"
                            // becomes 0.
                            ulong.TryParse(strValue, out u);
                            si.AsU8 = u;
                        }
                        else if (si.ItemType == KSecsItemType.UInteger1)
                        {
                            uint u;
                            uint.TryParse(strValue, out u);
                            si.AsU1 = u;
                        }
                        else if (si.ItemType == KSecsItemType.UInteger2)
                        {
                            uint u;
                            uint.TryParse(strValue, out u);
                            si.AsU2 = u;
                        }
                        else if (si.ItemType == KSecsItemType.UInteger4)
                        {
                            uint u;
                            uint.TryParse(strValue, out u);
                            si.AsU4 = u;
                        }
                    }
                }
            }
            catch
            {
            }

            // Reached after the empty catch as well, so cv_Cs is released even when a conversion
            // throws inside the try block.
            cv_Cs.Leave();
        }
        #endregion

        #region Secs Message
        /// <summary>
        /// Each SML tag routes to one handler. The _Empty and numbered variants of S2F33, S2F35 and
        /// S2F37 send messages whose lists are empty to the same handler as the full form, and
        /// those handlers treat an empty list as a special case.
        /// </summary>
        private void ConfigEventHandlers()
        {
            AddSecsPrimaryMessageHandler("S1F1", Recv_S1F1_OnlineData);
            AddSecsPrimaryMessageHandler("S1F11", Recv_S1F11_StatusVariableNamelistRequest);
            AddSecsPrimaryMessageHandler("S1F13_Recv", Recv_S1F13_ConnectRequest);
            AddSecsPrimaryMessageHandler("S2F17", Recv_S2F17_DateTimeReply);
            AddSecsPrimaryMessageHandler("S2F23", Recv_S2F23_TraceInitializeSendRequest);
            AddSecsPrimaryMessageHandler("S2F25", Recv_S2F25_LoopBack);
            AddSecsPrimaryMessageHandler("S2F31", Recv_S2F31_DateTimeSet);
            AddSecsPrimaryMessageHandler("S2F33", Recv_S2F33_DefineReport);
            AddSecsPrimaryMessageHandler("S2F33_02_RPTsEmpty", Recv_S2F33_DefineReport);
            AddSecsPrimaryMessageHandler("S2F33_01_VsEmpty", Recv_S2F33_DefineReport);
            AddSecsPrimaryMessageHandler("S2F35", Recv_S2F35_LinkEventReport);
            AddSecsPrimaryMessageHandler("S2F35_02_CEIDsEmpty", Recv_S2F35_LinkEventReport);
            AddSecsPrimaryMessageHandler("S2F35_01_RPTIDsEmpty", Recv_S2F35_LinkEventReport);
            AddSecsPrimaryMessageHandler("S2F37", Recv_S2F37_EnableEventReport);
            AddSecsPrimaryMessageHandler("S2F37_Empty", Recv_S2F37_EnableEventReport);
            AddSecsPrimaryMessageHandler("S7F1", Recv_S7F1_ProcessProgramLoad);
            AddSecsPrimaryMessageHandler("S7F3", Recv_S7F3_DownloadProcessProgram);
            AddSecsPrimaryMessageHandler("S7F5", Recv_S7F5_UploadProcessProgram);
            AddSecsPrimaryMessageHandler("S7F17", Recv_S7F17_DeleteProcessProgram);
            AddSecsPrimaryMessageHandler("S7F19", Recv_S7F19_PPIDDirectoryReport);

        }

        //common
        protected override void DoProcess()
        {
            // Each cycle of the base class processing runs one trace-sampling pass, so the spacing
            // between DoProcess calls limits how precisely trace periods are met.
            DoTraceData();
        }
        /// <summary>
        /// One report definition: its RPTID, a display name and the ordered SVIDs whose values make
        /// up the report body.
        /// </summary>
        public class ReportData
        {
            public uint ReportId = 0;
            public string Name = "";
            public List<uint> SvidList = new List<uint>();
        }
        /// <summary>
        /// One collection-event definition. Trigger "1" means EventLayout.xml has the event
        /// enabled, and RpidList gives the reports attached to it, in order.
        /// </summary>
        public class EventData
        {
            public uint EventId = 0;
            public string Name = "";
            public string Trigger = "";
            public List<uint> RpidList = new List<uint>();

        }
        /// <summary>
        /// Clears both dictionaries passed in and rebuilds them. Reports and events are read from
        /// EventLayout.xml, then overlaid by HostReportDef.xml and HostCeidDef.xml when those files
        /// exist. For example, if EventLayout.xml defines report 5 with VIDs 1,2 and the host file
        /// defines report 5 with VID 3, the result for report 5 holds VID 3 only.
        /// </summary>
        public void LoadDefinedEventReporDataFormFile(Dictionary<uint, ReportData> m_ReportDataList, Dictionary<uint, EventData> m_EventDataList)
        {
            KXmlItem EqRoot;
            KXmlItem Root = new KXmlItem();
            Root.LoadFromFile(Common.PATH_MODULE_CONFIGS + @"id_table\EventLayout.xml");
            EqRoot = Root.ItemsByName["RPTs"];
            int rptCount = EqRoot.ItemNumber;

            // Clearing here means the caller's dictionaries hold only file contents afterwards,
            // whatever they held before.
            m_ReportDataList.Clear();
            if (EqRoot.ItemType == KXmlItemType.Parent)
            {
                for (int i = 0; i < rptCount; i++)
                {
                    ReportData rp = new ReportData();

                    KXmlItem rptItem = EqRoot.Items[i];
                    uint rptid = SysUtils.StrToUInt(rptItem.Attributes["ID"]);
                    rp.ReportId = rptid;
                    rp.Name = rptItem.Attributes["Name"];

                    KXmlItem vItem = rptItem.ItemsByName["VIDs"];
                    int vidCount = vItem.ItemNumber;
                    for (int j = 0; j < vidCount; j++)
                    {
                        rp.SvidList.Add(vItem.Items[j].AsU4);
                    }

                    // Add throws if EventLayout.xml repeats a report ID. The host overlay below
                    // uses the indexer, so a repeat there simply replaces.
                    m_ReportDataList.Add(rptid, rp);
                }
            }

            KXmlItem CeidRoot = Root.ItemsByName["CEIDs"];
            int CeidCount = CeidRoot.ItemNumber;

            m_EventDataList.Clear();
            if (CeidRoot.ItemType == KXmlItemType.Parent)
            {
                for (int i = 0; i < CeidCount; i++)
                {
                    EventData evt = new EventData();

                    KXmlItem ceidItem = CeidRoot.Items[i];
                    uint ceid = SysUtils.StrToUInt(ceidItem.Attributes["ID"]);
                    evt.EventId = ceid;
                    evt.Name = ceidItem.Attributes["Name"];
                    evt.Trigger = ceidItem.Attributes["Trigger"];

                    KXmlItem rIdItem = ceidItem.ItemsByName["RPIDs"];
                    // An event without a parent RPIDs element is kept with an empty report list.
                    if (rIdItem.ItemType == KXmlItemType.Parent)
                    {
                        int rptidCount = rIdItem.ItemNumber;
                        for (int j = 0; j < rptidCount; j++)
                        {
                            evt.RpidList.Add(rIdItem.Items[j].AsU4);
                        }
                    }

                    // Add throws on a repeated CEID in EventLayout.xml.
                    m_EventDataList.Add(ceid, evt);
                }
            }

            // The same Root object is reused for each load, so each LoadFromFile replaces the tree
            // that was read before it.
            if (SysUtils.FileExists(Common.PATH_MODULE_CONFIGS + @"id_table\HostReportDef.xml"))
            {
                Root.LoadFromFile(Common.PATH_MODULE_CONFIGS + @"id_table\HostReportDef.xml");
                EqRoot = Root.ItemsByName["RPTs"];
                if (EqRoot.ItemType == KXmlItemType.Parent)
                {
                    rptCount = EqRoot.ItemNumber;
                    for (int i = 0; i < rptCount; i++)
                    {
                        ReportData rp = new ReportData();

                        KXmlItem rptItem = EqRoot.Items[i];
                        uint rptid = SysUtils.StrToUInt(rptItem.Attributes["ID"]);
                        rp.ReportId = rptid;
                        rp.Name = rptItem.Attributes["Name"];

                        KXmlItem vItem = rptItem.ItemsByName["VIDs"];
                        int vidCount = vItem.ItemNumber;
                        for (int j = 0; j < vidCount; j++)
                        {
                            // Zero VIDs are dropped. For example, a host report listing 0 and 101
                            // keeps only 101.
                            if (vItem.Items[j].AsU4 != 0)
                                rp.SvidList.Add(vItem.Items[j].AsU4);
                        }

                        // The indexer replaces an EventLayout.xml report with the same ID
                        // outright, or adds a report that only the host defined.
                        m_ReportDataList[rptid] = rp;
                    }
                }
            }

            if (SysUtils.FileExists(Common.PATH_MODULE_CONFIGS + @"id_table\HostCeidDef.xml"))
            {
                Root.LoadFromFile(Common.PATH_MODULE_CONFIGS + @"id_table\HostCeidDef.xml");
                CeidRoot = Root.ItemsByName["CEIDs"];
                if (CeidRoot.ItemType == KXmlItemType.Parent)
                {
                    CeidCount = CeidRoot.ItemNumber;
                    for (int i = 0; i < CeidCount; i++)
                    {
                        EventData evt = new EventData();

                        KXmlItem ceidItem = CeidRoot.Items[i];
                        uint ceid = SysUtils.StrToUInt(ceidItem.Attributes["ID"]);
                        evt.EventId = ceid;
                        evt.Name = ceidItem.Attributes["Name"];

                        KXmlItem rIdItem = ceidItem.ItemsByName["RPIDs"];
                        if (rIdItem.ItemType == KXmlItemType.Parent)
                        {
                            int rptidCount = rIdItem.ItemNumber;
                            for (int j = 0; j < rptidCount; j++)
                            {
                                evt.RpidList.Add(rIdItem.Items[j].AsU4);
                            }
                        }

                        // HostCeidDef.xml carries no Trigger, so the enable flag is carried over
                        // from the EventLayout.xml entry. Events found only in the host file keep
                        // the empty Trigger.
                        if (m_EventDataList.ContainsKey(ceid))
                        {
                            evt.Trigger = m_EventDataList[ceid].Trigger;
                        }

                        m_EventDataList[ceid] = evt;
                    }
                }
            }
        }
        /// <summary>
        /// Rewrites HostReportDef.xml from the whole dictionary, in the element layout that
        /// LoadDefinedEventReporDataFormFile reads back: RPT with ID and Name attributes, an RPTID
        /// value and a VIDs list. The previous file content is replaced.
        /// </summary>
        private void SaveReporDataToFile(Dictionary<uint, ReportData> m_ReportDataList)
        {
            string Xml = "";
            string xmlPart = "";
            foreach (KeyValuePair<uint, ReportData> kv in m_ReportDataList)
            {
                ReportData rp = kv.Value;
                Xml = "    <RPT ID=\"" + SysUtils.IntToStr(rp.ReportId) + "\" Name=\"" + rp.Name + "\">\r\n";
                Xml += "        <RPTID KGS_TYPE=\"U4\">" + SysUtils.IntToStr(rp.ReportId) + "</RPTID>\r\n";
                Xml += "        <VIDs>\r\n";
                foreach (uint svid in rp.SvidList)
                {
                    Xml += "            <VID KGS_TYPE=\"U4\">" + SysUtils.IntToStr(svid) + "</VID>\r\n";
                }
                Xml += "        </VIDs>\r\n";
                Xml += "    </RPT>\r\n";

                // Entries are separated by a blank line. The check keeps one from being added
                // before the first entry.
                if (!string.IsNullOrEmpty(xmlPart)) xmlPart += "\r\n";
                xmlPart += Xml;
            }

            // An empty dictionary writes an RPTs root with no children. The next load then finds
            // no host overrides and uses only the EventLayout.xml reports.
            string Text = "<RPTs>\r\n" + xmlPart + "\r\n</RPTs>";
            SysUtils.SaveToFile(Common.PATH_MODULE_CONFIGS + @"id_table\HostReportDef.xml", Text);
        }
        /// <summary>
        /// Rewrites HostCeidDef.xml with each event's CEID and its linked RPIDs. No Trigger is
        /// written, because the loader takes the trigger from EventLayout.xml.
        /// </summary>
        private void SaveEventDataToFile(Dictionary<uint, EventData> m_EventDataList)
        {
            string Xml = "";
            string xmlPart = "";
            foreach (KeyValuePair<uint, EventData> kv in m_EventDataList)
            {
                EventData evt = kv.Value;
                Xml = "    <EVENT ID=\"" + SysUtils.IntToStr(evt.EventId) + "\" Name=\"" + evt.Name + "\">\r\n";
                Xml += "        <CEID KGS_TYPE=\"U4\">" + SysUtils.IntToStr(evt.EventId) + "</CEID>\r\n";
                Xml += "        <RPIDs>\r\n";
                foreach (uint rpid in evt.RpidList)
                {
                    Xml += "            <RPID KGS_TYPE=\"U4\">" + SysUtils.IntToStr(rpid) + "</RPID>\r\n";
                }
                Xml += "        </RPIDs>\r\n";
                Xml += "    </EVENT>\r\n";

                if (!string.IsNullOrEmpty(xmlPart)) xmlPart += "\r\n";
                xmlPart += Xml;
            }

            string Text = "<CEIDs>\r\n" + xmlPart + "\r\n</CEIDs>";
            SysUtils.SaveToFile(Common.PATH_MODULE_CONFIGS + @"id_table\HostCeidDef.xml", Text);
        }
        /// <summary>
        /// Answers Are You There with S1F2, giving the model name and software revision each a
        /// fixed length of 10.
        /// </summary>
        private void Recv_S1F1_OnlineData(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            //Are U There
            m_Transaction.Secondary = LoadMessage("S1F2_Send");
            m_Transaction.Secondary.RootItem.ItemsByName["MDLN"].AsString = MDLN;
            m_Transaction.Secondary.RootItem.ItemsByName["MDLN"].FixedLength = 10;

            m_Transaction.Secondary.RootItem.ItemsByName["SOFTREV"].AsString = SOFTREV;
            m_Transaction.Secondary.RootItem.ItemsByName["SOFTREV"].FixedLength = 10;

            SendReply(m_Transaction);
        }
        /// <summary>
        /// Builds an S1F12 reply listing SVID, name and unit for each requested SVID under cv_Cs.
        /// The reply is sent only after the lock is released.
        /// </summary>
        private void Recv_S1F11_StatusVariableNamelistRequest(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            cv_Cs.Enter();
            try
            {
                //Status Variable NameList Request
                List<uint> SvidList = new List<uint>();
                int j;
                // An empty request list means every known SVID, and the reply root is sized to
                // the entries written below.
                int l = m_Message.RootItem.ItemNumber;
                for (j = 0; j < l; j++)
                {
                    SvidList.Add(m_Message.RootItem.Items[j].AsU4);
                }

                m_Transaction.Secondary = LoadMessage("S1F12");
                KSecsItem SIList = m_Transaction.Secondary.RootItem.ItemsByName["SV_INFO"];
                m_Transaction.Secondary.RootItem.ItemNumber = l == 0 ? cv_StatusVariableNameMap.Count : l;
                j = 0;
                string svName;
                string svUnit;

                if (SvidList.Count != 0)
                {
                    foreach (uint ui in SvidList)
                    {
                        svName = "";
                        svUnit = "";
                        // SVIDs not defined in EventLayout.xml are still echoed back, with an
                        // empty name and unit.
                        if (cv_StatusVariableNameMap.ContainsKey(ui))
                        {
                            svName = cv_StatusVariableNameMap[ui].Attributes["Name"];
                            svUnit = cv_StatusVariableNameMap[ui].Attributes["Unit"];
                        }

                        // Each entry is a separate clone of the SV_INFO template, so filling one
                        // entry does not change the template or the other entries.
                        KSecsItem item = SIList.Clone();
                        item.ItemsByName["SVID"].AsU4 = ui;
                        item.ItemsByName["SVNAME"].AsString = svName;
                        item.ItemsByName["SVNAME"].FixedLength = 30;
                        item.ItemsByName["UNIT"].AsString = svUnit;
                        item.ItemsByName["UNIT"].FixedLength = 30;
                        m_Transaction.Secondary.RootItem.Items[j] = item;
                        j++;
                    }
                }
                else
                {
                    // For an empty request, entries follow the dictionary's enumeration order,
                    // which is the order in which the VIDs were loaded unless some were
                    // overwritten.
                    foreach (KeyValuePair<uint, KXmlItem> kv in cv_StatusVariableNameMap)
                    {
                        svName = cv_StatusVariableNameMap[kv.Key].Attributes["Name"];
                        svUnit = cv_StatusVariableNameMap[kv.Key].Attributes["Unit"];

                        KSecsItem item = SIList.Clone();
                        item.ItemsByName["SVID"].AsU4 = kv.Key;
                        item.ItemsByName["SVNAME"].AsString = svName;
                        item.ItemsByName["SVNAME"].FixedLength = 30;
                        item.ItemsByName["UNIT"].AsString = svUnit;
                        item.ItemsByName["UNIT"].FixedLength = 30;
                        m_Transaction.Secondary.RootItem.Items[j] = item;
                        j++;
                    }
                }
            }
            catch { }
            // Also reached after the empty catch, so the lock is released before SendReply even if
            // filling the reply threw.
            cv_Cs.Leave();

            SendReply(m_Transaction);
        }
        /// <summary>
        /// Returns 0 without sending when the link is down. Otherwise it returns whatever
        /// SendPrimary returns for the S1F1.
        /// </summary>
        public UInt32 Send_S1F1_OnlineRequest()
        {
            if (!cv_IsConnected)
            {
                return 0;
            }

            KSecsMessage m = LoadMessage("S1F1");
            return SendPrimary(m);
        }
        /// <summary>
        /// Needs both a connected link and a host that is online. Otherwise it returns 0 and
        /// nothing is sent.
        /// </summary>
        public uint Send_S2F17_DateTimeRequest()
        {
            if (!cv_IsConnected || !cv_HostOnLine)
            {
                return 0;
            }
            KSecsMessage m = LoadMessage("S2F17");
            return SendPrimary(m);
        }
        /// <summary>
        /// Builds a list with one element per SVID, in request order. Known SVIDs get a clone of
        /// the current typed value, and unknown ones get an empty U4 of zero elements. For example,
        /// [1, 999] with only 1 known gives [value of 1, U4 with no elements]. Callers run
        /// UpdateSattusVariableMap first so the values are current.
        /// </summary>
        protected KSecsItem BuildSecsStatusVariableListItem(List<uint> m_SvidList)
        {
            KSecsItem Item = new KSecsItem();

            Item.ItemType = KSecsItemType.List;
            Item.ItemNumber = m_SvidList.Count;
            cv_Cs.Enter();
            try
            {
                int j = 0;
                foreach (uint ui in m_SvidList)
                {
                    if (cv_StatusVariableMap.ContainsKey(ui))
                    {
                        // Cloning under cv_Cs copies the value as it stands now, so a later
                        // UpdateSattusVariableMap does not alter a message already built.
                        Item.Items[j] = cv_StatusVariableMap[ui].Clone();
                    }
                    else
                    {
                        Item.Items[j].ItemType = KSecsItemType.UInteger4;
                        Item.Items[j].ItemNumber = 0;
                    }

                    j++;
                }
            }
            catch { }
            cv_Cs.Leave();

            return Item;
        }
        /// <summary>
        /// Refreshes the status values, then replies S1F4 to the open transaction. An empty SVID
        /// list is filled in place with every known SVID, so the caller's list is changed.
        /// </summary>
        public void Send_S1F4_StatusVariableReply(uint m_Ticket, List<uint> m_SvidList)
        {
            UpdateSattusVariableMap();

            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                if (m_SvidList.Count == 0)
                {
                    cv_Cs.Enter();
                    try
                    {
                        foreach (KeyValuePair<uint, KSecsItem> kv in cv_StatusVariableMap)
                        {
                            m_SvidList.Add(kv.Key);
                        }
                    }
                    catch { }
                    cv_Cs.Leave();
                }

                t.Secondary = LoadMessage("S1F4");
                // The whole template root is replaced by the built list, so the reply contains
                // only the SVID values.
                t.Secondary.RootItem = BuildSecsStatusVariableListItem(m_SvidList);
                
                SendReply(t);
            }
        }
        /// <summary>
        /// Sends S1F13 with the model name and software revision, each with a fixed length of 10.
        /// Returns 0 without sending when the link is down.
        /// </summary>
        public uint Send_S1F13_EstablishCommunication()
        {
            if (!cv_IsConnected)
            {
                return 0;
            }

            KSecsMessage m = LoadMessage("S1F13_Send");
            m.RootItem.ItemsByName["MDLN"].AsString = MDLN;
            m.RootItem.ItemsByName["MDLN"].FixedLength = 10;
            m.RootItem.ItemsByName["SOFTREV"].AsString = SOFTREV;
            m.RootItem.ItemsByName["SOFTREV"].FixedLength = 10;
            return SendPrimary(m);
        }
        /// <summary>
        /// Accepts every host S1F13 with COMMACK 0 and records that the host established
        /// communication by setting cv_HostOnineS1F13.
        /// </summary>
        private void Recv_S1F13_ConnectRequest(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            m_Transaction.Secondary = LoadMessage("S1F14_Send");
            m_Transaction.Secondary.RootItem.ItemsByName["COMMACK"].AsByte = 0;
            m_Transaction.Secondary.RootItem.ItemsByName["MDLN"].AsString = MDLN;
            m_Transaction.Secondary.RootItem.ItemsByName["MDLN"].FixedLength = 10;
            m_Transaction.Secondary.RootItem.ItemsByName["SOFTREV"].AsString = SOFTREV;
            m_Transaction.Secondary.RootItem.ItemsByName["SOFTREV"].FixedLength = 10;

            cv_HostOnineS1F13 = true;

            SendReply(m_Transaction);
        }
        /// <summary>
        /// The int ack is cast to Byte without a check, so only its low eight bits are sent. For
        /// example, 256 is sent as 0.
        /// </summary>
        public void Send_S1F16_HostRequestOfflineAck(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S1F16");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }
        /// <summary>
        /// Same single-byte acknowledgement pattern as S1F16, here for the host's online request.
        /// </summary>
        public void Send_S1F18_HostRequestOnlineAck(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S1F18");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }
        /// <summary>
        /// Replies S2F42 with the command ack and one two-element list for each parameter error:
        /// the parameter name as text and its error code as a byte. Entries follow the dictionary's
        /// enumeration order.
        /// </summary>
        public void Send_S2F42_RemoteCommandReply(uint m_Ticket, int m_Ack, Dictionary<string, uint> m_ParamErrorList)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S2F42");
                t.Secondary.RootItem.ItemsByName["ACK2"].AsByte = (Byte)m_Ack;
                KSecsItem paramListItem = t.Secondary.RootItem.ItemsByName["ParamList"];
                int i;
                int paramCount = m_ParamErrorList.Count;

                i = 0;
                // ParamList is sized before filling, so an empty error dictionary sends an empty
                // list.
                paramListItem.ItemNumber = paramCount;
                foreach (KeyValuePair<string, uint> kv in m_ParamErrorList)
                {
                    KSecsItem item = new KSecsItem();
                    item.ItemType = KSecsItemType.List;
                    item.ItemNumber = 2;
                    item.Items[0].AsString = kv.Key;
                    item.Items[1].AsByte = (Byte)kv.Value;
                    paramListItem.Items[i] = item;
                    i++;
                }

                SendReply(t);
            }
        }
        /// <summary>
        /// Sends S5F1 with no connection check. ALCD is 0x81 when the alarm is set and 0x01 when it
        /// is cleared; the two values differ only in the high bit.
        /// </summary>
        public uint Send_S5F1_AlarmReport(bool m_Enabled, uint m_AlarmId, string m_AlarmText)
        {
            KSecsMessage m = LoadMessage("S5F1");
            m.RootItem.ItemsByName["ALCD"].AsByte = (Byte)(m_Enabled ? 0x81 : 0x01);
            m.RootItem.ItemsByName["ALID"].AsU4 = m_AlarmId;
            m.RootItem.ItemsByName["ALTX"].AsString = m_AlarmText;
            return SendPrimary(m);
        }
        /// <summary>
        /// Single-byte acknowledgement for an enable or disable alarm request.
        /// </summary>
        public void Send_S5F4_EnableDisableAlarmAck(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S5F4");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }

        /// <summary>
        /// One alarm entry for S5F6 and S5F8. Enabled selects the ALCD high bit in the same way as
        /// Send_S5F1_AlarmReport.
        /// </summary>
        public class AlarmData
        {
            public bool Enabled = false;
            public uint AlarmId = 0;
            public string AlarmText = null;
        }
        /// <summary>
        /// Fills ALARM_LIST with one clone of the ALARM template per entry. The list is sized
        /// first, so an empty input sends an empty list.
        /// </summary>
        public void Send_S5F6_ListAlarmData(uint m_Ticket, List<AlarmData> m_AlarmDataList)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S5F6");
                KSecsItem alarmListItem = t.Secondary.RootItem.ItemsByName["ALARM_LIST"];
                KSecsItem alarmItem = alarmListItem.ItemsByName["ALARM"];
                int i;
                int alarmCount = m_AlarmDataList.Count;
                alarmListItem.ItemNumber = alarmCount;
                i = 0;
                foreach (AlarmData ad in m_AlarmDataList)
                {
                    KSecsItem item = alarmItem.Clone();
                    item.ItemsByName["ALCD"].AsByte = (Byte)(ad.Enabled ? 0x81 : 0x01);
                    item.ItemsByName["ALID"].AsU4 = ad.AlarmId;
                    item.ItemsByName["ALTX"].AsString = ad.AlarmText;
                    alarmListItem.Items[i] = item;
                    i++;
                }

                SendReply(t);
            }
        }
        /// <summary>
        /// Uses the same layout as S5F6 and sends the list exactly as given. No entries are removed
        /// by their Enabled flag.
        /// </summary>
        public void Send_S5F8_ListEnabledAlarmData(uint m_Ticket, List<AlarmData> m_AlarmDataList)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S5F8");
                KSecsItem alarmListItem = t.Secondary.RootItem.ItemsByName["ALARM_LIST"];
                KSecsItem alarmItem = alarmListItem.ItemsByName["ALARM"];
                int i;
                int alarmCount = m_AlarmDataList.Count;
                alarmListItem.ItemNumber = alarmCount;
                i = 0;
                foreach (AlarmData ad in m_AlarmDataList)
                {
                    KSecsItem item = alarmItem.Clone();
                    item.ItemsByName["ALCD"].AsByte = (Byte)(ad.Enabled ? 0x81 : 0x01);
                    item.ItemsByName["ALID"].AsU4 = ad.AlarmId;
                    item.ItemsByName["ALTX"].AsString = ad.AlarmText;
                    alarmListItem.Items[i] = item;
                    i++;
                }

                SendReply(t);
            }
        }

        #endregion

        #region TraceMatter
        /// <summary>
        /// Live state of one trace. Period and SampleInterval hold the interval in milliseconds.
        /// ReportGroup is how many samples go into each S6F1. SampleCount is the SMPLN sent next.
        /// Totsmp is the requested total, with -1 meaning no limit, and TotsmpNow is what remains
        /// of it. SvGroup buffers the samples not yet sent.
        /// </summary>
        public class TraceCommand
        {
            public uint TraceId = 0;
            public uint Period = 0;
            public uint SampleCount = 0;
            public uint ReportGroup = 0;
            public List<uint> SvidList = new List<uint>();
            public List<List<KSecsItem>> SvGroup = new List<List<KSecsItem>>();
            public bool Start = false;
            public int Totsmp = 0;
            public int TotsmpNow = 0;

            public long SampleInterval = 0;
            public KDateTime StartTime = new KDateTime();
            //============================================

            public long GetDiffTime()
            {
                // A null StartTime yields 0 elapsed time, so the trace waits and takes no sample.
                long lDiff = 0;
                if (StartTime == null)
                {
                    return lDiff;
                }

                KDateTime ktNow = SysUtils.Now();
                lDiff = SysUtils.MilliSecondsBetween(ktNow, StartTime);
                // A negative difference, for example after the clock is moved back by S2F31,
                // restarts the measurement from now instead of leaving the trace stalled.
                if (lDiff < 0)
                {
                    StartTime = SysUtils.Now();
                    lDiff = 0;
                }

                return lDiff;
            }
        }
        /// <summary>
        /// Sends S6F1 for one trace. TRID and SMPLN come from the caller, and STIME is the current
        /// time text with '/', ' ' and ':' removed, followed by the millisecond value padded or cut
        /// to two characters by GetFixedLengthString. All buffered values are flattened into
        /// SVIDLIST in group order.
        /// </summary>
        public uint SendS6F1_TraceDataSend(uint m_TraceId, uint m_SampleCount, List<List<KSecsItem>> m_SvGroup)
        {
            KSecsMessage m = LoadMessage("S6F1");

            KDateTime kt = SysUtils.Now();
            string strDateTime = kt.DateTimeString();
            strDateTime = strDateTime.Replace("/", "").Replace(" ", "").Replace(":", "");
            strDateTime += SysUtils.GetFixedLengthString(kt.MSec.ToString(), 2);

            m.RootItem.ItemsByName["TRID"].AsU4 = m_TraceId;
            m.RootItem.ItemsByName["SMPLN"].AsU4 = m_SampleCount;
            m.RootItem.ItemsByName["STIME"].AsString = strDateTime;

            //========================================================================
            int j = 0;
            int k = 0;
            int iSvid = 0;

            KSecsItem ksi = m.RootItem.ItemsByName["SVIDLIST"];
            // A copy of the VID template becomes the scratch list used for multi-valued samples.
            KSecsItem item = new KSecsItem(ksi.ItemsByName["VID"]);

            // SVIDLIST starts empty and grows group by group below.
            ksi.ItemNumber = 0;
            j = 0;
            foreach (List<KSecsItem> ls in m_SvGroup)
            {
                iSvid = ls.Count;

                KSecsItem ksiTopList = ksi;
                KSecsItem ksiSvidList = item;

                // ksiTopList and ksi are the same item, and k counts the values already placed.
                // For example, with two groups of three values, the first pass sizes the list to 3
                // and fills 0 to 2, and the second sizes it to 6 and fills 3 to 5.
                ksiTopList.ItemNumber = iSvid + k;

                foreach (KSecsItem SI in ls)
                {
                    // An item with more than one text value is copied into the VID template list,
                    // and a copy of that list is sent. Scalar items are sent as strings with
                    // embedded NUL characters removed.
                    if (SI.TextByStrings.Count > 1)
                    {
                        // The scratch list must already hold at least SI.ItemNumber elements for
                        // these assignments.
                        for (int m2 = 0; m2 < SI.ItemNumber; m2++)
                        {
                            ksiSvidList.Items[m2].AsString = SI.Items[m2].AsString;
                        }
                        ksi.Items[k] = ksiSvidList.Clone();
                        // Cleared after cloning, so the next multi-valued item starts from an
                        // empty scratch list.
                        ksiSvidList.Clear();
                    }
                    else
                    {
                        ksiTopList.Items[k].AsString = SI.AsString.Replace("\0", "");
                    }
                    k++;
                }
                j++;
            }

            //========================================================================
            return SendPrimary(m);
        }
        /// <summary>
        /// Echoes a clone of the host's S2F25 body back in S2F26, so later changes to the primary
        /// cannot reach the reply.
        /// </summary>
        private void Recv_S2F25_LoopBack(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            m_Transaction.Secondary = LoadMessage("S2F26");
            m_Transaction.Secondary.RootItem = m_Transaction.Primary.RootItem.Clone();
            SendReply(m_Transaction);
        }
        #endregion

        #region Equipment Constnat Matter
        public uint Send_S6F11_EventReport(uint m_Ceid)
        {

            // Values are refreshed before the trigger check, so they are updated even when no
            // report is sent.
            UpdateSattusVariableMap();
            KXmlItem Root = new KXmlItem();
            // EventLayout.xml is re-read on every call, so a Trigger saved by S2F37 takes effect
            // on the next event without a restart.
            Root.LoadFromFile(Common.PATH_MODULE_CONFIGS + @"Id_table\EventLayout.xml");

            KXmlItem ceidRoot = Root.ItemsByName["CEIDs"];
            // GetItemsByLevelAttribute appends an empty element when the CEID is absent. That only
            // changes this in-memory tree, and its empty Trigger leads to a return of 0.
            KXmlItem ceidItem = GetItemsByLevelAttribute(ceidRoot, "ID", SysUtils.IntToStr(m_Ceid));

            string trigger = ceidItem.Attributes["Trigger"];
            // Only events whose Trigger is exactly "1" are reported. Any other value returns 0
            // without sending.
            if (trigger == "1")
            {
                KSecsMessage m = LoadMessage("S6F11");
                Dictionary<uint, EventData> dsEvents = new Dictionary<uint, EventData>();
                Dictionary<uint, ReportData> dsReports = new Dictionary<uint, ReportData>();
                LoadDefinedEventReporDataFormFile(dsReports, dsEvents);


                uint ceid = m_Ceid;
                // Body layout: DATAID fixed at 0, the CEID, then one entry per linked report.
                m.RootItem.ItemNumber = 3;
                m.RootItem.Items[0].AsU4 = 0;
                m.RootItem.Items[1].AsU4 = ceid;
                KSecsItem repItem = m.RootItem.Items[2];
                repItem.ItemNumber = 0;

                if (dsEvents.ContainsKey(ceid))
                {
                    EventData Ed = dsEvents[ceid];
                    repItem.ItemNumber = Ed.RpidList.Count;
                    int i = 0;
                    foreach (uint rpid in Ed.RpidList)
                    {
                        KSecsItem item = repItem.Items[i];
                        item.Items[0].AsU4 = rpid;
                        // Each report entry starts as an empty list, so an RPTID with no
                        // definition is sent with no values.
                        item.Items[1].ItemType = KSecsItemType.List;
                        item.Items[1].ItemNumber = 0;
                        if (dsReports.ContainsKey(rpid))
                        {
                            // The RPTID element filled above stays, and only the value list is
                            // replaced.
                            item.Items[1] = BuildSecsStatusVariableListItem(dsReports[rpid].SvidList);
                        }
                        i++;
                    }
                }
                return SendPrimary(m);
            }
            else
                return 0;
        }
        /// <summary>
        /// Builds the same DATAID, CEID and reports body as Send_S6F11_EventReport, but as a reply
        /// to the ticket and without checking the event's Trigger.
        /// </summary>
        public void Send_S6F16_EventReportData(uint m_Ticket, uint m_Ceid)
        {
            UpdateSattusVariableMap();

            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S6F16");

                Dictionary<uint, EventData> dsEvents = new Dictionary<uint, EventData>();
                Dictionary<uint, ReportData> dsReports = new Dictionary<uint, ReportData>();
                LoadDefinedEventReporDataFormFile(dsReports, dsEvents);

                uint ceid = m_Ceid;
                t.Secondary.RootItem.ItemNumber = 3;
                t.Secondary.RootItem.Items[0].AsU4 = 0;
                t.Secondary.RootItem.Items[1].AsU4 = ceid;
                KSecsItem repItem = t.Secondary.RootItem.Items[2];
                repItem.ItemNumber = 0;

                if (dsEvents.ContainsKey(ceid))
                {
                    EventData Ed = dsEvents[ceid];
                    repItem.ItemNumber = Ed.RpidList.Count;
                    int i = 0;
                    foreach (uint rpid in Ed.RpidList)
                    {
                        KSecsItem item = repItem.Items[i];
                        item.Items[0].AsU4 = rpid;
                        item.Items[1].ItemType = KSecsItemType.List;
                        item.Items[1].ItemNumber = 0;
                        if (dsReports.ContainsKey(rpid))
                        {
                            item.Items[1] = BuildSecsStatusVariableListItem(dsReports[rpid].SvidList);
                        }
                        i++;
                    }
                }
                SendReply(t);
            }
        }
        /// <summary>
        /// Replies with the value list of one report. When the RPTID is not defined, no list is
        /// attached before SendReply.
        /// </summary>
        public void Send_S6F20_IndividualReportData(uint m_Ticket, uint m_Rptid)
        {
            UpdateSattusVariableMap();

            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                KSecsMessage m = LoadMessage("S6F20");

                Dictionary<uint, EventData> dsEvents = new Dictionary<uint, EventData>();
                Dictionary<uint, ReportData> dsReports = new Dictionary<uint, ReportData>();
                LoadDefinedEventReporDataFormFile(dsReports, dsEvents);

                if (dsReports.ContainsKey(m_Rptid))
                {
                    t.Secondary.RootItem = BuildSecsStatusVariableListItem(dsReports[m_Rptid].SvidList);
                }
                SendReply(t);
            }
        }
        /// <summary>
        /// Single-byte acknowledgement for formatted process program handling.
        /// </summary>
        public void Send_S7F24_FormattedProcessProgramAck(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S7F24");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }

        /// <summary>
        /// Replies S7F26 with the PPID, model name, software revision and one entry per process
        /// command. Each entry holds CCODE as a U4 plus its parameters.
        /// </summary>
        public void Send_S7F26_FormattedProcessProgramData(uint m_Ticket, string m_Ppid, List<KEqKernel.FormatedRecipeParam> m_ProcessCmdList)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S7F26");

                t.Secondary.RootItem.ItemsByName["PPID"].AsString = m_Ppid;
                t.Secondary.RootItem.ItemsByName["MDLN"].AsString = MDLN;
                t.Secondary.RootItem.ItemsByName["SOFTREV"].AsString = SOFTREV;
                KSecsItem cmdListItem = t.Secondary.RootItem.ItemsByName["ProcessCommandList"];
                KSecsItem cmdItem = cmdListItem.ItemsByName["ProcessCommand"];
                cmdListItem.ItemNumber = m_ProcessCmdList.Count;
                int i = 0;
                foreach (KEqKernel.FormatedRecipeParam cmd in m_ProcessCmdList)
                {
                    KSecsItem item = cmdItem.Clone();
                    item.ItemsByName["CCODE"].AsU4 = SysUtils.StrToUInt(cmd.CCode);
                    int pntCnt = 0;
                    KSecsItem pntListItem = item.ItemsByName["ParamList"];
                    pntListItem.ItemNumber = cmd.ParamList.Count;
                    foreach (string p in cmd.ParamList)
                    {
                        // The first four parameters go out as text, and from the fifth on they go
                        // out as F4. For example, ["a","b","c","d","1.5"] gives four strings and
                        // then 1.5.
                        if (pntCnt >= 4)
                        {
                            pntListItem.Items[pntCnt].AsF4 = SysUtils.StrToDouble(p);
                        }
                        else
                        {
                            pntListItem.Items[pntCnt].AsString = p;
                        }

                        pntCnt++;
                    }

                    cmdListItem.Items[i] = item;
                    i++;
                }
                SendReply(t);
            }
        }
        #endregion

        #region Error handling
        /// <summary>
        /// Returns 0 without sending when the link is down. Recv_S2F33_DefineReport and
        /// Recv_S2F37_EnableEventReport send this for a body with too many elements.
        /// </summary>
        public uint Send_S9F7_IllegalData()
        {
            if (!cv_IsConnected)
            {
                return 0;
            }
            KSecsMessage m = LoadMessage("S9F7");
            return SendPrimary(m);
        }
        /// <summary>
        /// Returns 0 without sending when the link is down.
        /// </summary>
        public uint Send_S9F11_DataTooLong()
        {
            if (!cv_IsConnected)
            {
                return 0;
            }
            KSecsMessage m = LoadMessage("S9F11");
            return SendPrimary(m);
        }
        #endregion

        #region Terminal Service
        /// <summary>
        /// Sends a fixed terminal text with TID 0 and no connection check.
        /// </summary>
        public uint Send_S10F1_TerminalRequest()
        {
            KSecsMessage m = LoadMessage("S10F1");
            m.RootItem.ItemsByName["TID"].AsByte = 0;
            m.RootItem.ItemsByName["TEXT"].AsString = "S10F1 TEST";
            return SendPrimary(m);
        }
        /// <summary>
        /// Single-byte acknowledgement for a single-line terminal display.
        /// </summary>
        public void Send_S10F4_TerminalDisplaySingleAck(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S10F4");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }
        /// <summary>
        /// Single-byte acknowledgement for a multi-line terminal display.
        /// </summary>
        public void Send_S10F6_TerminalDisplayMultiAck(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S10F6");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }

        #endregion

        #region Trace Matter
        /// <summary>
        /// Replies with the S2F14 template as loaded, without filling in any values.
        /// </summary>
        private void Recv_S2F13_EquipmentConstantRequest(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            m_Transaction.Secondary = LoadMessage("S2F14");
            SendReply(m_Transaction);
        }
        /// <summary>
        /// Refreshes status values, then replies S2F14 with the values of the requested ECIDs. An
        /// empty list is filled in place with every ID registered in cv_ECIDStatusVariableMap,
        /// which holds the VIDs above 30000.
        /// </summary>
        public void Send_S2F14 (uint m_Ticket,List<uint> m_ECidList)
        {
            UpdateSattusVariableMap();
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                if (m_ECidList.Count == 0)
                {
                    cv_Cs.Enter();
                    try
                    {
                        foreach (KeyValuePair<uint, KSecsItem> kv in cv_ECIDStatusVariableMap)
                        {
                            m_ECidList.Add(kv.Key);
                        }
                    }
                    catch { }
                    cv_Cs.Leave();
                }

                t.Secondary = LoadMessage("S2F14");
                // The items come from cv_StatusVariableMap, which holds the same objects as the
                // ECID map, so ECIDs are resolved like any SVID.
                t.Secondary.RootItem = BuildSecsStatusVariableListItem(m_ECidList);
                SendReply(t);
            }
        }

        /// <summary>
        /// Single-byte acknowledgement for a new equipment constant send.
        /// </summary>
        public void Send_S2F16(uint m_Ticket, int m_Ack)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t != null)
            {
                t.Secondary = LoadMessage("S2F16");
                t.Secondary.RootItem.AsByte = (Byte)m_Ack;
                SendReply(t);
            }
        }
        /// <summary>
        /// Answers every new-equipment-constant request with ack byte 1 and applies none of the
        /// values.
        /// </summary>
        private void Recv_S2F15_NewEquipmentConstantRequest(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {            
            m_Transaction.Secondary = LoadMessage("S2F16");
            m_Transaction.Secondary.RootItem.AsByte = 1;
            SendReply(m_Transaction);
        }

        /// <summary>
        /// Replies S2F18 with the current local time as text, with '/', ':' and ' ' removed, in a
        /// TIME field with a fixed length of 14.
        /// </summary>
        private void Recv_S2F17_DateTimeReply(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            m_Transaction.Secondary = LoadMessage("S2F18");
            m_Transaction.Secondary.RootItem.ItemsByName["TIME"].FixedLength = 14;

            string dateTimeString;
            dateTimeString = SysUtils.Now().DateTimeString();
            dateTimeString = SysUtils.StringReplaceAll(dateTimeString, "/", "");
            dateTimeString = SysUtils.StringReplaceAll(dateTimeString, ":", "");
            dateTimeString = SysUtils.StringReplaceAll(dateTimeString, " ", "");
            m_Transaction.Secondary.RootItem.ItemsByName["TIME"].AsString = dateTimeString;

            SendReply(m_Transaction);
        }


        /// <summary>
        /// 參數青求 應用於traceData處理
        /// </summary>
        /// <param name="m_Transaction"></param>
        /// <param name="m_Message"></param>
        /// <param name="m_SmlTag"></param>
        private void Recv_S2F23_TraceInitializeSendRequest(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            // Reads TRID, DSPER, TOTSMP, REPGSZ and the SVID list from the request.
            // AddTraceCommand validates them and starts, updates or stops the trace, and its
            // result code goes back as the single S2F24 byte. cv_Initialized is set on every such
            // request.
            cv_Initialized = true;
            m_Transaction.Secondary = LoadMessage("S2F24");
            KSecsItem priRootItem = m_Transaction.Primary.RootItem;
            KSecsItem secRootItem = m_Transaction.Secondary.RootItem;
            int reply = 0;
            uint trace_id = 0;
            uint rpt_sample_cnt = 0;
            string sampPeriod = "";
            int totSample = 0;
            List<uint> pararmList = new List<uint>();

            // The loop body runs exactly once. It only scopes the parsing locals.
            for (int j = 0; j < 1; j++)
            {
                trace_id = priRootItem.ItemsByName["TRID"].AsU4;
                sampPeriod = priRootItem.ItemsByName["DSPER"].AsString;
                // TOTSMP arrives as a U4 and is turned into an int through its decimal text. A
                // value of 0 becomes a stop request in AddTraceCommand.
                totSample = SysUtils.StrToInt(priRootItem.ItemsByName["TOTSMP"].AsU4.ToString());
                rpt_sample_cnt = priRootItem.ItemsByName["REPGSZ"].AsU4;
                int k = 0;
                int l = 0;
                KSecsItem ks = priRootItem.ItemsByName["SVIDLIST"];
                l = ks.ItemNumber;
                for (k = 0; k < l; k++)
                {
                    pararmList.Add(ks.Items[k].AsU4);
                }
            }

            reply = AddTraceCommand(trace_id, sampPeriod, totSample, rpt_sample_cnt, pararmList);
            // Convert.ToByte throws for values outside 0 to 255. The codes AddTraceCommand returns
            // are 0, 2, 3, 115, 119 and 128, all within that range.
            secRootItem.AsByte = System.Convert.ToByte(reply);

            SendReply(m_Transaction);
            return;
        }
        /// <summary>
        /// Replies with the S2F30 template as loaded.
        /// </summary>
        private void Recv_S2F29_EquipmentConstantInfoRequest(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            m_Transaction.Secondary = LoadMessage("S2F30");
            SendReply(m_Transaction);
        }

        /// <summary>
        /// Replies S2F30 with equipment constant information from EqBase rows. Each row is ECID,
        /// name, minimum, maximum, default and units. An empty ECID list sends the template
        /// unchanged.
        /// </summary>
        public void Send_S2F30(uint m_Ticket,List<uint> m_ECidList)
        {
            KSecsTransaction t = GetOpenTransactionByTicket(m_Ticket);
            if (t == null)
            {
                return;
            }

            t.Secondary = LoadMessage("S2F30");

            if (m_ECidList.Count != 0)
            {
                KSecsItem dataItem = t.Secondary.RootItem.ItemsByName["DataList"];
                KSecsItem item = dataItem.ItemsByName["Data"];
                int i = 0;
                List<List<string>> dsEcidTable = new List<List<string>>();
                dsEcidTable = EqBase.g_EqBase.GetECIDBodyToList(m_ECidList);
                // DataList is sized to every returned row, while only rows with exactly six
                // columns are written into it, from index 0 upward.
                dataItem.ItemNumber = dsEcidTable.Count;

                foreach (List<string> ls in dsEcidTable)
                {
                    if (ls.Count == 6)
                    {
                        KSecsItem item2 = item.Clone();
                        item2.ItemsByName["ECID"].AsU4 = SysUtils.StrToUInt(ls[0]);
                        item2.ItemsByName["ECNAME"].AsString = ls[1];
                        item2.ItemsByName["ECMIN"].AsString = ls[2];
                        item2.ItemsByName["ECMAX"].AsString = ls[3];
                        item2.ItemsByName["ECDEF"].AsString = ls[4];
                        item2.ItemsByName["UNITS"].AsString = ls[5];
                        dataItem.Items[i] = item2;
                        i++;
                    }
                }
            }
            SendReply(t);
        }

        #endregion

        private void Recv_S2F31_DateTimeSet(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            // TIME must be 14 characters: four for the year, then two each for month, day, hour,
            // minute and second.
            string reqTime = m_Message.RootItem.ItemsByName["TIME"].AsString;
            if (reqTime.Length == 14)
            {
                // int.Parse throws a FormatException on non-digit text. That exception leaves the
                // handler before any S2F32 reply is sent.
                int iYear = int.Parse(reqTime.Substring(0, 4));
                int iMonth = int.Parse(reqTime.Substring(4, 2));
                int iDay = int.Parse(reqTime.Substring(6, 2));
                int iHour = int.Parse(reqTime.Substring(8, 2));
                int iMinute = int.Parse(reqTime.Substring(10, 2));
                int iSecond = int.Parse(reqTime.Substring(12, 2));
                SYSTEMTIME st;

                // wDayOfWeek and wMilliseconds are left at 0.
                st = new SYSTEMTIME();
                st.wYear = (ushort)iYear;
                st.wMonth = (ushort)iMonth;
                st.wDay = (ushort)iDay;
                st.wHour = (ushort)iHour;
                st.wMinute = (ushort)iMinute;
                st.wSecond = (ushort)iSecond;

                try
                {
                    // The status returned by SetLocalTime is ignored, so ack 0 is sent even if the
                    // clock was not changed.
                    SetLocalTime(ref st);
                }
                catch { }
                // Forwards the same 14-character time to the equipment side as a "@QTIME,<time>,"
                // message.
                EqBase.g_EqBase.SendMessage("@QTIME," + reqTime + ",");

                m_Transaction.Secondary = LoadMessage("S2F32");
                m_Transaction.Secondary.RootItem.AsByte = 0;
                SendReply(m_Transaction);

            }
            else
            {
                m_Transaction.Secondary = LoadMessage("S2F32");
                // Any length other than 14 is answered with ack 1, and nothing is changed.
                m_Transaction.Secondary.RootItem.AsByte = 1;
                SendReply(m_Transaction);
            }
        }
        private void Recv_S2F33_DefineReport(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            // A top-level LIST with more than two elements is answered only with S9F7. No S2F34 is
            // sent in that case.
            KSecsItem lstItem = m_Transaction.Primary.RootItem.ItemsByName["LIST"];
            int lstItemCount = lstItem.ItemNumber;
            if (lstItemCount > 2)
            {
                Send_S9F7_IllegalData();
            }
            else
            {
                KSecsItem rptItem = m_Transaction.Primary.RootItem.ItemsByName["RPTs"];
                int rptItemCount = rptItem.ItemNumber;
                Dictionary<uint, ReportData> dsReports = new Dictionary<uint, ReportData>();
                Dictionary<uint, EventData> dsEvents = new Dictionary<uint, EventData>();
                // Starts from the merged definitions. The whole set, including reports that came
                // from EventLayout.xml, is written back to HostReportDef.xml.
                LoadDefinedEventReporDataFormFile(dsReports, dsEvents);
                uint rptid;
                bool saveToFile = true;
                if (rptItemCount == 0)
                {
                    // An empty RPTs list deletes every report. After saving, the next load sees
                    // only the EventLayout.xml reports again.
                    dsReports.Clear();
                }
                else
                {
                    for (int i = 0; i < rptItemCount; i++)
                    {
                        KSecsItem ksItem = rptItem.Items[i];
                        rptid = ksItem.ItemsByName["RPTID"].AsU4;
                        // A new RPTID is added with its ID text as name. For an existing one, an
                        // empty Vs clears its VIDs and keeps the report, and a non-empty Vs
                        // replaces the whole definition.
                        if (!dsReports.ContainsKey(rptid))
                        {
                            KSecsItem svidItem = ksItem.ItemsByName["Vs"];
                            int svidCount = svidItem.ItemNumber;
                            ReportData rpData = new ReportData();
                            rpData.ReportId = rptid;
                            rpData.Name = SysUtils.ToString(rptid);

                            for (int k = 0; k < svidCount; k++)
                            {
                                rpData.SvidList.Add(svidItem.Items[k].AsU4);
                            }
                            dsReports.Add(rptid, rpData);
                        }
                        else
                        {
                            KSecsItem svidItem = ksItem.ItemsByName["Vs"];
                            int svidCount = svidItem.ItemNumber;
                            if (svidCount == 0)
                            {
                                // The report is kept with no VIDs. Saved this way, its host entry
                                // overrides the EventLayout.xml version on the next load.
                                dsReports[rptid].SvidList.Clear();
                            }
                            else
                            {
                                ReportData rpData = new ReportData();
                                rpData.ReportId = rptid;
                                rpData.Name = SysUtils.ToString(rptid);

                                for (int k = 0; k < svidCount; k++)
                                {
                                    rpData.SvidList.Add(svidItem.Items[k].AsU4);
                                }


                                if (dsReports.ContainsKey(rptid))
                                {
                                    dsReports[rptid] = rpData;
                                }
                                else
                                {
                                    dsReports.Add(rptid, rpData);
                                }
                            }
                        }
                    }
                }

                if (saveToFile)
                {
                    SaveReporDataToFile(dsReports);
                }

                m_Transaction.Secondary = LoadMessage("S2F34");
                // saveToFile is not changed after its initialisation, so every path that reaches
                // here acknowledges with 0.
                m_Transaction.Secondary.RootItem.AsByte = (Byte)(saveToFile ? 0 : 1);
                SendReply(m_Transaction);
            }
        }
        /// <summary>
        /// Replaces the report links of each listed CEID and saves all events to HostCeidDef.xml.
        /// If any CEID is not defined, processing stops, nothing is saved and the reply is ack 1.
        /// Links changed in memory before that point are discarded. RPTIDs are not checked against
        /// the defined reports.
        /// </summary>
        private void Recv_S2F35_LinkEventReport(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            KSecsItem eventItem = m_Transaction.Primary.RootItem.ItemsByName["CEIDs"];
            int evtCount = eventItem.ItemNumber;
            Dictionary<uint, ReportData> dsReports = new Dictionary<uint, ReportData>();
            Dictionary<uint, EventData> dsEvents = new Dictionary<uint, EventData>();
            LoadDefinedEventReporDataFormFile(dsReports, dsEvents);

            uint evtid;
            bool saveToFile = true;
            for (int i = 0; i < evtCount; i++)
            {
                KSecsItem ksEvt = eventItem.Items[i];
                evtid = ksEvt.ItemsByName["CEID"].AsU4;
                if (!dsEvents.ContainsKey(evtid))
                {
                    saveToFile = false;
                    break;
                }

                // Linking replaces the existing list. For example, if an event linked reports 1
                // and 2 and the request sends report 3, only 3 remains, and an empty RPTIDs
                // unlinks everything.
                dsEvents[evtid].RpidList.Clear();
                KSecsItem rpIdItem = ksEvt.ItemsByName["RPTIDs"];
                int rpIdCount = rpIdItem.ItemNumber;
                for (int j = 0; j < rpIdCount; j++)
                {
                    dsEvents[evtid].RpidList.Add(rpIdItem.Items[j].AsU4);
                }
            }

            if (saveToFile)
            {
                // Trigger is not part of the saved file. The loader restores it from
                // EventLayout.xml.
                SaveEventDataToFile(dsEvents);
            }

            m_Transaction.Secondary = LoadMessage("S2F36");
            m_Transaction.Secondary.RootItem.AsByte = (Byte)(saveToFile ? 0 : 1);
            SendReply(m_Transaction);
        }
        private void Recv_S2F37_EnableEventReport(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            KSecsItem lstItem = m_Transaction.Primary.RootItem.ItemsByName["LIST"];
            int lstItemCount = lstItem.ItemNumber;
            // More than two elements in the top-level list gets S9F7 and no S2F38.
            if (lstItemCount > 2)
            {
                Send_S9F7_IllegalData();
            }
            else
            {
                m_Transaction.Secondary = LoadMessage("S2F38");

                // Element 0 is the enable flag and element 1 the CEID list. The flag is stored in
                // EventLayout.xml as the Trigger text that Send_S6F11_EventReport compares with
                // "1".
                KSecsItem ceidList = m_Transaction.Primary.RootItem.Items[1];
                string trigger = m_Transaction.Primary.RootItem.Items[0].AsBoolean ? "1" : "0";


                KXmlItem XmlItem;
                KXmlItem Root = new KXmlItem();
                Root.LoadFromFile(Common.PATH_MODULE_CONFIGS + @"id_table\EventLayout.xml");
                XmlItem = Root.ItemsByName["CEIDs"];

                if (ceidList.ItemNumber != 0)
                {
                    for (int i2 = 0; i2 < ceidList.ItemNumber; i2++)
                    {
                        string ceid = SysUtils.IntToStr(ceidList.Items[i2].AsU4);
                        KXmlItem item = GetItemsByLevelAttribute(XmlItem, "ID", ceid);
                        // CEIDs not found in the file get a new element carrying just ID and
                        // Trigger, through GetItemsByLevelAttribute, and that element is saved
                        // below.
                        item.Attributes["Trigger"] = trigger;
                    }
                }
                else
                {
                    // An empty CEID list applies the flag to IDs 1 to 14. Any of those IDs missing
                    // from the file are created.
                    for (int cId = 1; cId <= 14; cId++)
                    {
                        KXmlItem item = GetItemsByLevelAttribute(XmlItem, "ID", cId.ToString());
                        item.Attributes["Trigger"] = trigger;
                    }
                }

                // The whole EventLayout.xml is rewritten. The S2F38 reply carries whatever ack the
                // template holds.
                Root.SaveToFile(Common.PATH_MODULE_CONFIGS + @"id_table\EventLayout.xml", false);

                SendReply(m_Transaction);
            }
        }
        /// <summary>
        /// Returns the first direct child whose attribute equals the value exactly. If none
        /// matches, it appends a new child that carries only that attribute and returns it, so a
        /// lookup can grow the tree. Forcing Parent first lets an empty element accept children.
        /// </summary>
        private KXmlItem GetItemsByLevelAttribute(KXmlItem m_XmlItem, string m_TagName, string m_Value)
        {
            m_XmlItem.ItemType = KXmlItemType.Parent;
            int i;
            int l = m_XmlItem.ItemNumber;
            for (i = 0; i < l; i++)
            {
                if (m_XmlItem.Items[i].AttributesMap.ContainsKey(m_TagName))
                {
                    if (m_XmlItem.Items[i].Attributes[m_TagName] == m_Value)
                    {
                        return m_XmlItem.Items[i];
                    }
                }
            }

            KXmlItem newItem = m_XmlItem.AddItem();
            newItem.Attributes[m_TagName] = m_Value;
            return newItem;

        }
        private void Recv_S7F1_ProcessProgramLoad(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            // Uses the Secondary already on the transaction and always answers 0.
            m_Transaction.Secondary.RootItem.AsByte = 0;
            SendReply(m_Transaction);
        }
        //accept process program
        private void Recv_S7F3_DownloadProcessProgram(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            //准备数据下载
            byte errPpid = 1;
            // Result codes sent as the single S7F4 byte. 0 means every recipe file was written.
            byte errData = 2;
            byte errUnsuported = 3;
            byte errNoSetup = 4;

            // The trimmed PPID names a subfolder under cv_RecipeFilePath.
            string ppid = SysUtils.Trim(m_Transaction.Primary.RootItem.ItemsByName["PPID"].AsString);

            KSecsItem recipeBodyItem = m_Transaction.Primary.RootItem.ItemsByName["PPBODY"];

            Byte sendCmdError = 0;
            // PPBODY is compressed data whose length is ItemNumber. If UnZip returns null, the
            // reply code is 1.
            byte[] content = SysUtils.UnZip(recipeBodyItem.GetRawData(), recipeBodyItem.ItemNumber);
            if (content != null)
            {
                KXmlItem XmlItem = null;
                int i = 0;
                XmlItem = SysUtils.LoadXmlItemFromMemoryBuffer(content);
                if (XmlItem != null)
                {
                    // The unpacked XML must contain RECIPE, PPID and PPBODY. Otherwise the reply
                    // code is 3.
                    if (XmlItem.IsItemExist("RECIPE") && XmlItem.IsItemExist("PPID") && XmlItem.IsItemExist("PPBODY"))
                    {
                        int j;
                        int k = XmlItem.ItemNumber;
                        string ppidChild;
                        string filePath = cv_RecipeFilePath + @"\" + ppid;
                        string writeFile;
                        KMemoryStream KMem = new KMemoryStream();
                        // A PPID that resolves outside the recipe root, such as one starting with
                        // "..\", gets code 1 and nothing is written.
                        if (IsPathInsideFolder(cv_RecipeFilePath, filePath))
                        {
                            SysUtils.ForceCreateDirectory(filePath);
                            for (j = 0; j < k; j++)
                            {
                                KXmlItem childItem = XmlItem.Items[j];
                                // Children without both PPID and PPBODY are skipped without
                                // changing the result code.
                                if (childItem.IsItemExist("PPID") && childItem.IsItemExist("PPBODY"))
                                {
                                    ppidChild = SysUtils.Trim(childItem.ItemsByName["PPID"].AsString);
                                    KXmlItem ppBodyItem = childItem.ItemsByName["PPBODY"];
                                    writeFile = filePath + "\\" + ppidChild;
                                    // A child file name that escapes the PPID folder sets code 1
                                    // and is skipped. The remaining children are still written.
                                    if (!IsPathInsideFolder(filePath, writeFile))
                                    {
                                        sendCmdError = errPpid;
                                        continue;
                                    }
                                    // One stream is reused for all children, so it is cleared
                                    // before each write to keep earlier bodies out of the file.
                                    KMem.Clear();
                                    KMem.Write(ppBodyItem.GetRawData(), ppBodyItem.ItemNumber);
                                    KMem.SaveToFile(writeFile);
                                }
                            }
                        }
                        else
                        {
                            sendCmdError = errPpid;
                        }
                    }
                    else
                    {
                        sendCmdError = errUnsuported;
                    }
                }
                else
                {
                    sendCmdError = errData;
                }
            }
            else
            {
                sendCmdError = errPpid;
            }

            m_Transaction.Secondary.RootItem.AsByte = sendCmdError;
            SendReply(m_Transaction);

        }

        //傳recipe 給 host端
        private void Recv_S7F5_UploadProcessProgram(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            // Replies S7F6 with every file in the PPID folder packed as RECIPE_LIST XML and then
            // zipped into PPBODY. A folder that is missing, outside the root or empty, or a zip
            // failure, sends a root with zero elements.
            m_Transaction.Secondary = LoadMessage("S7F6");
            string ppid = SysUtils.Trim(m_Transaction.Primary.RootItem.ItemsByName["PPID"].AsString);
            string filePath = cv_RecipeFilePath + "\\" + ppid;
            if (IsPathInsideFolder(cv_RecipeFilePath, filePath) && SysUtils.DirExists(filePath))
            {
                m_Transaction.Secondary.RootItem.ItemsByName["PPID"].FixedLength = 30;
                m_Transaction.Secondary.RootItem.ItemsByName["PPID"].AsString = ppid;

                string readFile;
                KMemoryStream KMem = new KMemoryStream();

                KXmlItem Root = new KXmlItem();
                // Supplies the RECIPE element, with a text PPID and a binary PPBODY, that is
                // cloned once per file.
                Root.Text = "<RECIPE_LIST><RECIPE><PPID KGS_TYPE=\"A\"></PPID><PPBODY KGS_TYPE=\"B\"></PPBODY></RECIPE></RECIPE_LIST>";

                KXmlItem recipeItem = Root.ItemsByName["RECIPE"];

                KXmlItem childRecipeItem;
                List<string> strFileList = SysUtils.GetFileNameList(filePath);
                int fileCount = strFileList.Count;
                if (fileCount > 0)
                {
                    // Root is sized to one RECIPE slot per file before filling. Each slot gets its
                    // own copy of the template item, with its PPID set to the file name and its
                    // PPBODY set to the raw file bytes.
                    Root.ItemNumber = fileCount;
                    int i = 0;

                    foreach (string fileName in strFileList)
                    {
                        readFile = filePath + "\\" + fileName;
                        KMem.Clear();
                        KMem.LoadFromFile(readFile);
                        childRecipeItem = recipeItem.Clone();
                        childRecipeItem.ItemsByName["PPID"].AsString = fileName;
                        childRecipeItem.ItemsByName["PPBODY"].SetRawData(KMem.GetBuffer(), KMem.Size);
                        Root.Items[i] = childRecipeItem;
                        i++;
                    }

                    KMem.Clear();
                    // The filled XML tree is serialised into the reused stream, replacing the last
                    // file read.
                    SysUtils.SaveXmlItemToMemoryStream(Root, KMem);

                    // If CreateZip returns null, the reply is emptied instead of sending
                    // uncompressed data.
                    byte[] zipData = SysUtils.CreateZip(KMem.GetBuffer(), KMem.Size);
                    if (zipData != null)
                    {
                        m_Transaction.Secondary.RootItem.ItemsByName["PPBODY"].SetRawData(zipData, zipData.Length);
                    }
                    else
                    {
                        m_Transaction.Secondary.RootItem.ItemNumber = 0;
                    }

                }
                else
                {
                    m_Transaction.Secondary.RootItem.ItemNumber = 0;
                }
            }
            else
            {
                m_Transaction.Secondary.RootItem.ItemNumber = 0;
            }

            SendReply(m_Transaction);
        }
        /// <summary>
        /// Resolves both paths with GetFullPath and ends each with exactly one separator, then
        /// compares them as a case-insensitive prefix. For example, c:\Recipes\A is inside
        /// c:\Recipes, c:\RecipesX\A is not because of the added separator, and the base itself
        /// counts as inside. A path that GetFullPath rejects returns false.
        /// </summary>
        private static bool IsPathInsideFolder(string m_BaseFolder, string m_Path)
        {
            try
            {
                char sep = System.IO.Path.DirectorySeparatorChar;
                char altSep = System.IO.Path.AltDirectorySeparatorChar;
                string baseFull = System.IO.Path.GetFullPath(m_BaseFolder + @"\").TrimEnd(sep, altSep) + sep;
                string full = System.IO.Path.GetFullPath(m_Path).TrimEnd(sep, altSep) + sep;
                return full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        private void Recv_S7F17_DeleteProcessProgram(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {

            KSecsItem ppidItem = m_Transaction.Primary.RootItem;
            int i, iMax;
            int iRel = 0;
            int iErrProc = 0;
            iMax = ppidItem.ItemNumber;
            for (i = 0; i < iMax; i++)
            {

                string ppid = SysUtils.Trim(m_Transaction.Primary.RootItem.Items[i].AsString);
                iRel = EqBase.g_EqBase.accdbdel(ppid);
                EqBase.g_EqBase.SendMessage("@QDBUP,");
                if (iRel != 0)
                {
                    iErrProc += 1;
                    EqBase.g_EqBase.SendS6F11_EventReport(63);
                }
            }

            if (iErrProc == 0)
            {
                m_Transaction.Secondary.RootItem.AsByte = 4;
            }
            else
            {
                m_Transaction.Secondary.RootItem.AsByte = 0;
            }

            SendReply(m_Transaction);
        }

        /// <summary>
        /// Fills the transaction's Secondary with one entry per PPID returned by accppidlist, in
        /// list order, each set as text.
        /// </summary>
        private void Recv_S7F19_PPIDDirectoryReport(KSecsTransaction m_Transaction, KSecsMessage m_Message, string m_SmlTag)
        {
            KSecsMessage m = LoadMessage("S7F20");
            List<string> strList = new List<string>();
            EqBase.g_EqBase.accppidlist(strList);
            int cnt = strList.Count;
            m_Transaction.Secondary.RootItem.ItemNumber = cnt;

            int i = 0;
            foreach (string str in strList)
            {
                m_Transaction.Secondary.RootItem.Items[i].AsString = str;
                i++;
            }

            SendReply(m_Transaction);
        }


        //===========================================================================================
        private int AddTraceCommand(uint m_TraceId, string m_Period, int m_NumberSample, uint m_ReportGroup, List<uint> m_SvidList)
        {
            // Validates a trace request in stages, and each stage runs only if the earlier ones
            // passed: period format, group size, SVIDs, then starting or stopping. Returns 0 on
            // success, 3 for a bad period or zero REPGSZ, 128 for an unknown SVID or an empty
            // list, 115 for a repeated SVID, 2 when ten traces already exist, and 119 when
            // stopping an unknown TRID.
            int iErrorType = 0;
            uint iSampleInterval = 0;
            long lSampleInterval = 0;
            List<uint> dsParam = new List<uint>();
            bool boolStart = false;
            // A TOTSMP of zero is a stop request. Any other value starts the trace or redefines
            // it.
            if (m_NumberSample != 0) boolStart = true;

            int iPeriodLength = m_Period.Length;
            if (iPeriodLength == 6)
            {
                int iHH = 0;
                int iMM = 0;
                int iSS = 0;
                int iNN = 0;
                string strHHMMSSNN = "";
                string strPeriod = "";
                strPeriod = m_Period;

                // DSPER is split into two-digit pairs: hours, minutes, seconds, then a fourth pair
                // multiplied by 10 and added as milliseconds. With a six-character period, the
                // fourth pair is read from what is left after the first three.
                strHHMMSSNN = SysUtils.TrimLeftByLength(strPeriod, 2);
                strPeriod = SysUtils.TrimLeft(strPeriod, 2);
                iHH = SysUtils.StrToInt(strHHMMSSNN);

                strHHMMSSNN = SysUtils.TrimLeftByLength(strPeriod, 2);
                strPeriod = SysUtils.TrimLeft(strPeriod, 2);
                iMM = SysUtils.StrToInt(strHHMMSSNN);

                strHHMMSSNN = SysUtils.TrimLeftByLength(strPeriod, 2);
                strPeriod = SysUtils.TrimLeft(strPeriod, 2);
                iSS = SysUtils.StrToInt(strHHMMSSNN);

                strHHMMSSNN = SysUtils.TrimLeftByLength(strPeriod, 2);
                strPeriod = SysUtils.TrimLeft(strPeriod, 2);
                iNN = SysUtils.StrToInt(strHHMMSSNN) * 10;

                // Each part must be within a clock range and the period cannot be zero. For
                // example, "250000" and "000000" both give 3.
                if (iHH >= 24 || iMM >= 60 || iSS >= 60)
                {
                    iErrorType = 3;
                }
                else if (iHH <= 0 && iMM <= 0 && iSS <= 0)
                {
                    iErrorType = 3;
                }

                //2nd STAGE
                if (iErrorType == 0)
                {
                    // Example: "010030" gives (3600*1 + 0 + 30) * 1000 = 3630000 ms, plus the
                    // fourth-pair milliseconds.
                    iSampleInterval = System.Convert.ToUInt32((3600 * iHH + 60 * iMM + iSS) * 1000 + iNN);

                    //2nd Stage-Collection Events No Provided
                    if (m_ReportGroup == 0)
                    {
                        iErrorType = 3;
                    }
                    else
                    {
                        lSampleInterval = iSampleInterval;
                    }
                }
            }
            else
            {
                iErrorType = 3;
            }

            //3rd Stage
            if (iErrorType == 0)
            {
                foreach (uint ui in m_SvidList)
                {
                    bool verifyPass = false;
                    // An SVID is accepted only if some ReportObj entry carries it. SVIDs defined
                    // only in EventLayout.xml do not count.
                    foreach (PlcObj objSv in EqBase.g_EqBase.ReportObj.Values)
                    {
                        if (objSv.Svid == ui)
                        {
                            verifyPass = true;
                            break;
                        }
                    }

                    if (verifyPass)
                    {
                        if (dsParam.Contains(ui) == false)
                        {
                            dsParam.Add(ui);
                        }
                        else
                        {
                            // The first repeated SVID ends validation. For example, [5, 7, 5]
                            // gives 115.
                            iErrorType = 115;
                            break;
                        }
                    }
                    else
                    {
                        iErrorType = 128;
                        break;
                    }
                }
            }

            if (iErrorType == 0)
            {
                if (boolStart)
                {
                    int cmdCnt = 0;
                    cv_Cs.Enter();
                    cmdCnt = cv_TraceCommandMap.Count;
                    cv_Cs.Leave();

                    // The limit is checked before looking for an existing TRID, so with ten traces
                    // stored even a redefinition of one of them gets 2.
                    if (cmdCnt >= 10)
                    {
                        iErrorType = 2;
                    }
                    else
                    {
                        if (dsParam.Count > 0)
                        {
                            cv_Cs.Enter();
                            try
                            {
                                if (cv_TraceCommandMap.ContainsKey(m_TraceId))
                                {
                                    cv_TraceCommandMap[m_TraceId].Period = iSampleInterval;
                                    cv_TraceCommandMap[m_TraceId].SampleCount = m_ReportGroup;

                                    // If the total is smaller than the group size, the group
                                    // shrinks to the total so one S6F1 carries every sample. For
                                    // example, TOTSMP 3 with REPGSZ 5 gives groups of 3.
                                    if (m_NumberSample != -1 && m_NumberSample < m_ReportGroup)
                                    {
                                        cv_TraceCommandMap[m_TraceId].ReportGroup = System.Convert.ToUInt16(m_NumberSample);
                                    }
                                    else
                                    {
                                        cv_TraceCommandMap[m_TraceId].ReportGroup = m_ReportGroup;
                                    }
                                    // The list of accepted SVIDs is the request list itself,
                                    // stored without copying.
                                    cv_TraceCommandMap[m_TraceId].SvidList = m_SvidList;
                                    cv_TraceCommandMap[m_TraceId].SampleInterval = lSampleInterval;
                                    // The timer starts now, so the first sample is taken one
                                    // interval after the request.
                                    cv_TraceCommandMap[m_TraceId].StartTime = SysUtils.Now();
                                    cv_TraceCommandMap[m_TraceId].Start = boolStart;
                                    cv_TraceCommandMap[m_TraceId].Totsmp = m_NumberSample;
                                    cv_TraceCommandMap[m_TraceId].TotsmpNow = m_NumberSample;
                                }
                                else
                                {
                                    TraceCommand tc = new TraceCommand();
                                    tc.TraceId = m_TraceId;
                                    tc.Period = iSampleInterval;
                                    tc.SampleCount = m_ReportGroup;

                                    if (m_NumberSample != -1 && m_NumberSample < m_ReportGroup)
                                    {
                                        tc.ReportGroup = System.Convert.ToUInt16(m_NumberSample);
                                    }
                                    else
                                    {
                                        tc.ReportGroup = m_ReportGroup;
                                    }
                                    tc.SvidList = m_SvidList;
                                    tc.SampleInterval = lSampleInterval;
                                    tc.StartTime = SysUtils.Now();
                                    tc.Start = boolStart;
                                    tc.Totsmp = m_NumberSample;
                                    tc.TotsmpNow = m_NumberSample;
                                    cv_TraceCommandMap.Add(m_TraceId, tc);
                                }
                            }
                            catch
                            { }
                            cv_Cs.Leave();
                        }
                        else
                        {
                            iErrorType = 128;
                        }
                    }
                }
                else
                {
                    // A stop request marks the trace stopped and removes it at once. No further
                    // S6F1 is sent for it, and buffered samples are dropped with it.
                    cv_Cs.Enter();

                    try
                    {
                        if (cv_TraceCommandMap.ContainsKey(m_TraceId))
                        {
                            TraceCommand tc = cv_TraceCommandMap[m_TraceId];
                            tc.Start = false;
                            tc.Totsmp = 0;
                            tc.TotsmpNow = 0;
                            cv_TraceCommandMap.Remove(m_TraceId);
                        }
                        else
                        {
                            iErrorType = 119;
                        }
                    }
                    catch
                    { }

                    cv_Cs.Leave();
                }
            }

            return iErrorType;
        }
        /// <summary>
        /// Active traces keyed by TRID. AddTraceCommand and DoTraceData both change it, always
        /// under cv_Cs.
        /// </summary>
        private Dictionary<uint, TraceCommand> cv_TraceCommandMap = new Dictionary<uint, TraceCommand>();
        /// <summary>
        /// ECID to status item. The items are the same objects held in cv_StatusVariableMap for the
        /// same IDs.
        /// </summary>
        protected Dictionary<uint, KSecsItem> cv_ECIDStatusVariableMap = new Dictionary<uint, KSecsItem>();
        /// <summary>
        /// One sampling pass under cv_Cs. For each running trace whose interval has passed, it
        /// reads every SVID into one sample and buffers it. When ReportGroup samples are buffered
        /// it sends S6F1, then reduces the remaining total. Example with TOTSMP 7 and REPGSZ 3:
        /// SMPLN 3, 6 and then 7 are sent with 3, 3 and 1 samples, after which the trace stops.
        /// </summary>
        private void DoTraceData()
        {
            long lDiff = 0;
            cv_Cs.Enter();
            try
            {
                if (cv_TraceCommandMap.Count == 0)
                {
                    // This early return skips the final Leave, so the lock is released here.
                    cv_Cs.Leave();
                    return;
                }

                // Enumerates a copy of the map, so traces can be removed from the real map during
                // the loop.
                foreach (KeyValuePair<uint, TraceCommand> kv in new Dictionary<uint, TraceCommand>(cv_TraceCommandMap))
                {
                    TraceCommand tc = kv.Value;
                    lDiff = tc.GetDiffTime();
                    if (tc.Start)
                    {
                        if (lDiff >= tc.SampleInterval)
                        {
                            List<KSecsItem> li = new List<KSecsItem>();
                            li.Clear();
                            foreach (uint ui in tc.SvidList)
                            {
                                KSecsItem item = new KSecsItem();
                                GetSecsItemFromSvid(ref item, ui);
                                li.Add(item);
                            }

                            tc.SvGroup.Add(li);
                            // SvGroup is cleared after each send, so its count runs from 1 up to
                            // the current ReportGroup.
                            if (Convert.ToUInt32(tc.SvGroup.Count) >= tc.ReportGroup)
                            {
                                if (tc.Start)
                                {
                                    // SampleCount is sent as SMPLN and then advanced by the group
                                    // just sent, so it carries the number of the last sample in
                                    // each group.
                                    SendS6F1_TraceDataSend(tc.TraceId, tc.SampleCount, tc.SvGroup);
                                }
                                tc.SvGroup.Clear();

                                //==========================================
                                if (tc.Totsmp != -1)
                                {
                                    // Remaining count minus the group just sent. When fewer than a
                                    // full group remain, the group shrinks to the remainder, and
                                    // the trace stops once the last group matches the remaining
                                    // count exactly. Totsmp -1 skips this and runs until stopped.
                                    if (tc.TotsmpNow > tc.ReportGroup)
                                    {
                                        tc.TotsmpNow = tc.TotsmpNow - Convert.ToInt32(tc.ReportGroup);
                                        if (tc.TotsmpNow < tc.ReportGroup)
                                        {
                                            tc.ReportGroup = Convert.ToUInt32(tc.TotsmpNow);
                                        }
                                    }
                                    else if (tc.TotsmpNow == tc.ReportGroup)
                                    {
                                        tc.Start = false;
                                    }
                                }

                                //==========================================

                                tc.SampleCount = tc.SampleCount + tc.ReportGroup;
                                tc.StartTime = SysUtils.Now();
                            }

                            // The timer restarts after every sample, so samples are spaced by at
                            // least SampleInterval plus the time until the next DoProcess call.
                            tc.StartTime = SysUtils.Now();
                        }
                    }
                    else
                    {
                        // Stopped traces are removed from the map; the pass goes on over its copy.
                        cv_TraceCommandMap.Remove(tc.TraceId);
                    }
                }
            }
            catch (Exception)
            {
            }
            // Reached after the catch as well, so the lock is released when sampling throws.
            cv_Cs.Leave();
        }
        /// <summary>
        /// Finds the first ReportObj entry with the SVID and sets the item's value by its Type. "D"
        /// gives I4, "F", "F1", "P", "S" and "L" give F4, "U" gives U4, and "A" or any other type
        /// gives text. Without a match, a newly constructed PlcObj decides the branch and supplies
        /// the value.
        /// </summary>
        private void GetSecsItemFromSvid(ref KSecsItem m_SecsItem, uint m_Svid)
        {
            PlcObj obj = new PlcObj();
            foreach (PlcObj objSv in EqBase.g_EqBase.ReportObj.Values)
            {
                if (objSv.Svid == m_Svid)
                {
                    obj = objSv;
                    break;
                }
            }

            if (obj.Type == "D")
            {
                m_SecsItem.AsI4 = SysUtils.StrToInt(obj.Value);
            }
            else if (obj.Type == "F")
            {
                m_SecsItem.AsF4 = SysUtils.StrToDouble(obj.Value);
            }
            else if (obj.Type == "F1")
            {
                m_SecsItem.AsF4 = SysUtils.StrToDouble(obj.Value);
            }
            else if (obj.Type == "P")
            {
                m_SecsItem.AsF4 = SysUtils.StrToDouble(obj.Value);
            }
            else if (obj.Type == "S")
            {
                m_SecsItem.AsF4 = SysUtils.StrToDouble(obj.Value);
            }
            else if (obj.Type == "L")
            {
                m_SecsItem.AsF4 = SysUtils.StrToDouble(obj.Value);
            }
            else if (obj.Type == "A")
            {
                m_SecsItem.AsString = obj.Value;
            }
            else if (obj.Type == "U")
            {
                m_SecsItem.AsU4 = SysUtils.StrToUInt(obj.Value);
            }
            else
            {
                m_SecsItem.AsString = obj.Value;
            }
        }

    }
    
}
