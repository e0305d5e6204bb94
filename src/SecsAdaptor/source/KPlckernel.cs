/*
 * Connects a PLC's memory-mapped I/O ports to the equipment host layer. At construction it starts
 * the local memory-IO server if it is not running, opens a KMemoryIOClient to it, and builds
 * PlcObj descriptors from sections of Config\PLCIO.xml. GetPlcObjValue is the one decoder that
 * turns port words into text according to each descriptor's Type. Each check method compares a
 * fresh reading with the cached PlcObj.Value, stores it, and publishes an XML message on the event
 * bus only when it differs. Writers push recipe selection, the lock, a heartbeat, Modbus mirrors
 * and thin-write values back to ports, and several of them block on sleeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KgsCommon;
using ZALBETOR;
using System.Diagnostics;
using System.IO;

namespace SecsAdaptor.source
{
    /// <summary>
    /// Holds the descriptor tables, the shared memory-IO client and the cached readings. Every
    /// check stores the new reading in PlcObj.Value before it reports. Two methods that read the
    /// same descriptor therefore share one cache: whichever runs first sees the change, and the
    /// other then finds nothing new.
    /// </summary>
    class KPlckernel : KCommonIF
    {
        private string fn;
        private StringBuilder sb;
        private DirectoryInfo dirInfo;
        /// <summary>
        /// Describes one PLC signal as read from a PLCIO.xml child. MIO_port is the first 16-bit
        /// port, length is the number of consecutive words, and Type selects the decoding branch in
        /// GetPlcObjValue. Value caches the last decoded text that the checks compare against.
        /// </summary>
        public class PlcObj
        {
            public uint Svid;
            /// <summary>
            /// Parsed from the Adress attribute by most loaders; the ECID loader keeps that
            /// attribute as text in Sokit_adress instead.
            /// </summary>
            public int Plc_adress;
            public int MIO_port;
            /// <summary>
            /// Number of 16-bit words to combine. GetPlcObjValue rewrites 0 to 1 on the object
            /// itself, so a missing Length attribute behaves as one word.
            /// </summary>
            public int length;
            /// <summary>
            /// Last raw 32-bit counter for Type L. 0 means no earlier reading, so the first delta
            /// is reported as 0.
            /// </summary>
            public int long_buffer;
            /// <summary>
            /// Decimal places passed to Math.Round. GetPlcObjValue turns 0 into 1.
            /// DoSetFlowToModBus and DoSetShowModBus use Round as the power of ten applied before
            /// writing to Modbus.
            /// </summary>
            public int Round;
            /// <summary>
            /// Target port that the Modbus mirror methods write the scaled or changed value to.
            /// </summary>
            public int ModbusPort;
            public int OCRItem;
            public int SubStringLenght;
            /// <summary>
            /// Subtracted from 65535 to form the SPE divisor. It is parsed only by the IOLIST,
            /// EVENT, ECID, PPIDBODY and MODBUS loaders.
            /// </summary>
            public int range;
            public int flow_count;
            public int SP_count;
            public string Name;
            public string Unit;
            public string Type;
            /// <summary>
            /// Last decoded text. Loaders that take no initial reading leave it null, so the first
            /// check of such an entry always differs and reports.
            /// </summary>
            public string Value;
            public string Description;
            public string Min;
            public string Max;
            /// <summary>
            /// Filled only by GetECIDFormXML, from the Adress attribute, as unparsed text.
            /// </summary>
            public string Sokit_adress;
            /// <summary>
            /// Multiplier. F, F1 and L treat 0 as 1. MD, S, IS, M, SPE and Exposure use it as is:
            /// with a missing Scale, MD, S, IS and SPE yield 0, and M and Exposure yield -100.
            /// </summary>
            public double scale;
            public double count;
            public List<string> flow_value = new List<string>();
            public DateTime Last_time = DateTime.Now;
            public List<string> Json_value = new List<string>();
            public List<List<string>> Lot_Pos = new List<List<string>>();
            public List<string> Speed_value = new List<string>();
        }
        /// <summary>
        /// Pairs a file's full path with its last write time so GetLatestFileTimeInfo can sort
        /// files and pick the newest.
        /// </summary>
        public class FileTimeInfo
        {
            public string FileName;
            public DateTime FileWriteTime;
        }
        /***********************
        Start PLC
         * ***********************/
        Dictionary<string, PlcObj> cv_SVID = new Dictionary<string, PlcObj>();
        /// <summary>
        /// EVENT entries, keyed by Name like the IOLIST table declared just above.
        /// DoCheckCENCERValue turns a change to "1" into an S6F11 event report, passing the entry's
        /// Svid.
        /// </summary>
        public Dictionary<string, PlcObj> cv_CENCER = new Dictionary<string, PlcObj>();
        /// <summary>
        /// IOLIST entries whose SVID exceeds 30000, keyed by Name. These entries also appear in the
        /// IOLIST table, because both loaders read the same section.
        /// </summary>
        public Dictionary<string, PlcObj> cv_ECID = new Dictionary<string, PlcObj>();
        /// <summary>
        /// ALARMLIST entries. They are loaded with Dictionary.Add, so two children with the same
        /// Name throw ArgumentException during construction.
        /// </summary>
        Dictionary<string, PlcObj> cv_Alarm = new Dictionary<string, PlcObj>();
        /// <summary>
        /// Maps each recipe index to that recipe's own copy of the PPIDBODY descriptors, with ports
        /// shifted by index times OffSet.
        /// </summary>
        Dictionary<int, List<PlcObj>> cv_PPIDLIST = new Dictionary<int, List<PlcObj>>();
        /// <summary>
        /// LAMP entries. Only the names RED, YELLOW and GREEN make it into the lamp message; other
        /// names are read and cached but not sent.
        /// </summary>
        Dictionary<string, PlcObj> cv_Lamp = new Dictionary<string, PlcObj>();
        /// <summary>
        /// PANELPOS entries, with their Description sent as DES in PLC_POS_VALUE messages.
        /// </summary>
        Dictionary<string, PlcObj> cv_POS = new Dictionary<string, PlcObj>();
        /// <summary>
        /// PPSELECT entries. DoPPSelect looks up Recipe_ShowUI, Recipe_Number, Recipe_Write and
        /// Recipe_Screen by those exact names.
        /// </summary>
        Dictionary<string, PlcObj> cv_PPSelect = new Dictionary<string, PlcObj>();
        Dictionary<string, PlcObj> cv_PPSelectON = new Dictionary<string, PlcObj>();
        /// <summary>
        /// ATO entries. DoCheckATOEventValue and the ATO remote methods index it by EVENT, DATAOK,
        /// DATANG and LOCALREMOTE.
        /// </summary>
        Dictionary<string, PlcObj> cv_ATO = new Dictionary<string, PlcObj>();

        /// <summary>
        /// Type L descriptors per recipe index, plus key 99999 holding every child of the FLOW
        /// section.
        /// </summary>
        Dictionary<int, List<PlcObj>> cv_FlowList = new Dictionary<int, List<PlcObj>>();
        /// <summary>
        /// Type SP descriptors per recipe index, plus key 99999 holding every child of the SPEED
        /// section.
        /// </summary>
        Dictionary<int, List<PlcObj>> cv_SpeedList = new Dictionary<int, List<PlcObj>>();

        /// <summary>
        /// First COUNTPOS child. Its cached Value is shared by DoCheckPLCCountValue and
        /// DoCheckPLC_ErrorCountValue, so each continues from the other's last reading.
        /// </summary>
        PlcObj cv_CountPOS = new PlcObj();
        /// <summary>
        /// Last COUNTPOS child after the first; the counting methods read it only when CV_POS is
        /// "1".
        /// </summary>
        PlcObj cv_CountPOS2 = new PlcObj();
        /// <summary>
        /// CURRENTRECIPE descriptor. It is refreshed and reported by DoCheckPLCCurrentRecipeNoValue
        /// and DoInitReportObj, and exposed through CurrentRecipeNo.
        /// </summary>
        PlcObj cv_CurrentRecipeNo = new PlcObj();
        /// <summary>
        /// LOCK descriptor. SetPLCLock writes its port; DoCheckPLCLockValue and CheckPLCLockValue
        /// read and report it.
        /// </summary>
        PlcObj cv_PLCLock = new PlcObj();
        PlcObj cv_CHECKLock = new PlcObj();
        PlcObj cv_Flatten2Status = new PlcObj();
        /// <summary>
        /// Heartbeat port that DoAliveWritePLC increments on each call.
        /// </summary>
        PlcObj cv_Alive = new PlcObj();
        /// <summary>
        /// DEV4 descriptor watched by DoCheckPLCDEV4 to move the process state into the DEV4
        /// variants.
        /// </summary>
        PlcObj cv_Dev4 = new PlcObj();
        /// <summary>
        /// First ROLLER child. Its Value keeps the last reported pressure, not the last value read,
        /// because the cache is only updated when a report goes out.
        /// </summary>
        PlcObj cv_ScraperPressure = new PlcObj();
        /// <summary>
        /// ROLLER children at index 1 and 2, summed by DoCheckRoller1Value as InkWeightSum.
        /// </summary>
        List<PlcObj> cv_InkWeight = new List<PlcObj>();
        /// <summary>
        /// MODBUS descriptors in file order, mirrored to their ModbusPort by
        /// DoCheckWriteModbusValue and DoSetShowModBus.
        /// </summary>
        List<PlcObj> cv_ShowModbus = new List<PlcObj>();

        /// <summary>
        /// THIN2 descriptors keyed by Name. Callers set each raw Value before DoThin2WritePLC
        /// scales and writes it.
        /// </summary>
        public Dictionary<string, PlcObj> cv_Thin2WritePLC = new Dictionary<string, PlcObj>();
        /// <summary>
        /// THIN1 descriptors keyed by Name, written by DoThin1WritePLC in the same way as the THIN2
        /// table.
        /// </summary>
        public Dictionary<string, PlcObj> cv_Thin1WritePLC = new Dictionary<string, PlcObj>();

        /// <summary>
        /// RecipeName attribute of the first PPIDLIST child.
        /// </summary>
        public string cv_RecipeName = "";
        /// <summary>
        /// Static, so all instances share one client and each constructor replaces it. Every port
        /// read and write in this class goes through it.
        /// </summary>
        static KMemoryIOClient cv_IoDevice = null; //獲取PLC資訊
        int cv_LastAlvinTick = 0;
        DateTime cv_start = DateTime.Now;
        double cv_value = 0;
        double cv_SEC =0;
        double cv_SEC2 = 0;
        double cv_TotalSEC = 0;
        /// <summary>
        /// Counting mode from [COUNTPOS] POS in the module INI. "1" reports both counters and "0"
        /// reports one counter according to EqBase First_2; any other value makes the counting
        /// methods send nothing.
        /// </summary>
        string CV_POS = "";
        /// <summary>
        /// Counts the unconditional lock reports made by CheckPLCLockValue; reporting stops once it
        /// reaches 4.
        /// </summary>
        int LOCK_count = 0;
        int Speedon = 0;
        int SPstep = 0;
        /// <summary>
        /// These seven speed strings come from the SPEED section of the module INI. Their defaults
        /// are 1.5, 1.7, 1.9, 2, 2.1, 2.2 and 2.4.
        /// </summary>
        string sp15 = "";
        string sp17 = "";
        string sp19 = "";
        string sp20 = "";
        string sp21 = "";
        string sp22 = "";
        string sp24 = "";
        /// <summary>
        /// Loaded from, and saved back to, the First2_log section of logs.ini at the end of
        /// construction.
        /// </summary>
        public KMemoLog First2_log = new KMemoLog();
        /// <summary>
        /// Read from [First2] ON/OFF in the module INI by Dotestcheck; defaults to "0".
        /// </summary>
        public string CV_First2 = "";
        /// <summary>
        /// Read from [First2] POS in the module INI by Dotestcheck and parsed to an integer;
        /// defaults to 0.
        /// </summary>
        int cv_First2Pos = 0;
        int  cv_temp = 0;
        int check = 0;
        string exptime = "";
        string expst = string.Empty;
        string expst2 = string.Empty;
        /***********************
        //Start PLC
        * ***********************/
        #region "構造"
        public KPlckernel()
        {
            //判斷是否開啟PLCMemoryIO

            OpenMemoryIOServer();
            // Waits three seconds after OpenMemoryIOServer so that a server started just now can
            // come up before the client connects. The wait also happens when the server was
            // already running.
            KgsCommon.SysUtils.Sleep(3000);
            //創立鍵獎機客戶端物件實體
            //設定此物件的通信對象: IoDevice.ServerName="****"
            //啟動鍵獎機客戶端連接: IoDevice.Open()
            cv_IoDevice = new KMemoryIOClient();
            // The client must be opened before any loader runs, because several loaders call
            // GetPlcObjValue through cv_IoDevice to seed Value.
            cv_IoDevice.ServerName = "KGSMEMORYIODEMO";
            cv_IoDevice.Open();

            //讀取PLC IO控制xml
            cv_ChannelId = "Plckernel";
            // Set together with the channel id before loading, so every message sent later carries
            // the Plckernel channel and log module.
            cv_LogModule = "Plckernel";
            // Each loader opens Config\PLCIO.xml again, one directory above the current directory,
            // and reads one section. Order matters where two loaders fill the same table: the
            // PPIDLIST loader must run before the FLOW and SPEED loaders add key 99999.
            GetPLCIOFormXML();
            GetECIDFormXML();
            GetPLCCENCERFormXML();
            GetPLCAlarmFromXML();
            GetPLCPPIDLISTFromXML();
            GetPLCLampFromXML();
            GetPLCPanelPOSFromXML();
            GetPLCCurrentRecipeNoFromXML();
            GetPLCLockFromXML();
            GetPLCCountPOSFromXML();
            GetPLCPPSESECTFromXML(); 
            GetPLCPPSELECTONFromXML();
            GetPLCFlatten2StatusFromXML();
            GetATOFromXML();
            GetPLCAliveFromXML();
            GetPLCScraperPressureFromXML();
            GetPLCInkWeightFromXML();
            // Must run only once per object and after the PPIDLIST loader, since Dictionary.Add
            // throws if key 99999 is already present.
            GetPLCFLOWFromXML();
            GetPLCSPEEDFromXML();
            GetModbusFromXML();
            GetThin2WritePLCFromXML();
            GetPLCDEV4FromXML();
            GetCheckLockFromXML();
            // Loads CV_POS and the First2 settings that the counting methods branch on.
            Dotestcheck();
            DoFlow();
            DoSpeed();
            string fn = Common.PATH_MODULE_CONFIGS + "logs.ini";
            // Loaded and then saved under the same section name, so logs.ini ends up holding the
            // First2_log section as loaded.
            First2_log.LoadFromIni(fn, "First2_log");
            First2_log.SaveToIni(fn, "First2_log");
            // Set last, once every table is filled and the client is open.
            cv_Initialized = true;
        }
        
        #endregion
        #region"屬性"
        /// <summary>
        /// The setter replaces the whole table. The flow and speed lists keep the descriptor
        /// objects they shared with the replaced recipe lists.
        /// </summary>
        public Dictionary<int, List<PlcObj>> PPIDLIST
        {
            get { return cv_PPIDLIST; }
            set { cv_PPIDLIST = value; }
        }
        /// <summary>
        /// Replacing this object changes which port the current-recipe check and DoInitReportObj
        /// read.
        /// </summary>
        public PlcObj CurrentRecipeNo
        {
            get { return cv_CurrentRecipeNo; }
            set { cv_CurrentRecipeNo = value; }
        }
        /// <summary>
        /// Exposes the ATO table that DoCheckATOEventValue keeps up to date; replacing it must keep
        /// the four fixed keys.
        /// </summary>
        public Dictionary<string, PlcObj> ATO
        {
            get { return cv_ATO; }
            set { cv_ATO = value; }
        }

        /// <summary>
        /// Exposes the flow lists whose cached values DoSetFlowToModBus writes out.
        /// </summary>
        public Dictionary<int, List<PlcObj>> FlowList
        {
            get { return cv_FlowList; }
            set { cv_FlowList = value; }
        }

        public Dictionary<int, List<PlcObj>> SpeedList
        {
            get { return cv_SpeedList; }
            set { cv_SpeedList = value; }
        }
        #endregion
        //檢查PLC相關訊號
        protected override void DoProcess()
        {
            // Runs the SVID value check, the alarm check and the EVENT check on each call, in that
            // order. The other check methods are not called from here.
            DoCheckPLCValue();
            DoCheckPLCAlarmValue();
            DoCheckCENCERValue();
        }
        #region "Initial Form XML"
        /// <summary>
        /// Reads every IOLIST child into the IOLIST table and seeds Value with a first reading, so
        /// the first DoCheckPLCValue reports only later changes. A repeated Name keeps the first
        /// entry and drops the rest.
        /// </summary>
        private void GetPLCIOFormXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem io_xml = new KXmlItem();
            io_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (io_xml.IsItemExist("IOLIST"))
            {
                KXmlItem io_items = io_xml.ItemsByName["IOLIST"];
                if (io_items.ItemNumber > 0)
                {
                    for (int i = 0; i < io_items.ItemNumber; i++)
                    {
                        KXmlItem io_child = io_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(io_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(io_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(io_child.Attributes["Length"]);
                        m_obj.Unit = io_child.Attributes["Unit"];
                        m_obj.Type = io_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(io_child.Attributes["Scale"]);
                        
                        m_obj.Name = io_child.Attributes["Name"];
                        // The SVID attribute is parsed as unsigned. The ECID loader reads the same
                        // attribute to decide which children also count as equipment constants.
                        m_obj.Svid = SysUtils.StrToUInt(io_child.Attributes["SVID"]);
                        m_obj.Round = SysUtils.StrToInt(io_child.Attributes["Round"]);
                        m_obj.range = SysUtils.StrToInt(io_child.Attributes["Range"]);
                        
                        // Seeding here also advances long_buffer for Type L entries, although the
                        // value checks skip that type.
                        string value = GetPlcObjValue(m_obj);
                        m_obj.Value = value;
                        if (!cv_SVID.ContainsKey(m_obj.Name))
                        {
                            cv_SVID.Add(m_obj.Name, m_obj);
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Parses the EVENT section the same way into cv_CENCER. Because Value is seeded, an event
        /// already at "1" at startup is not reported until it drops and rises again.
        /// </summary>
        private void GetPLCCENCERFormXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem io_xml = new KXmlItem();
            io_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (io_xml.IsItemExist("EVENT"))
            {
                KXmlItem io_items = io_xml.ItemsByName["EVENT"];
                if (io_items.ItemNumber > 0)
                {
                    for (int i = 0; i < io_items.ItemNumber; i++)
                    {
                        KXmlItem io_child = io_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(io_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(io_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(io_child.Attributes["Length"]);
                        m_obj.Unit = io_child.Attributes["Unit"];
                        m_obj.Type = io_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(io_child.Attributes["Scale"]);

                        m_obj.Name = io_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(io_child.Attributes["SVID"]);
                        m_obj.Round = SysUtils.StrToInt(io_child.Attributes["Round"]);
                        m_obj.range = SysUtils.StrToInt(io_child.Attributes["Range"]);

                        string value = GetPlcObjValue(m_obj);
                        m_obj.Value = value;
                        if (!cv_CENCER.ContainsKey(m_obj.Name))
                        {
                            cv_CENCER.Add(m_obj.Name, m_obj);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Makes a second pass over IOLIST and keeps only children with SVID above 30000: 30001 is
        /// kept and 30000 is not. These keep Adress as text, also read Max and Min, and are seeded
        /// with a reading.
        /// </summary>
        private void GetECIDFormXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem io_xml = new KXmlItem();
            io_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (io_xml.IsItemExist("IOLIST"))
            {
                KXmlItem io_items = io_xml.ItemsByName["IOLIST"];
                if (io_items.ItemNumber > 0)
                {
                    for (int i = 0; i < io_items.ItemNumber; i++)
                    {
                        KXmlItem io_child = io_items.Items[i];
                        if (SysUtils.StrToUInt(io_child.Attributes["SVID"]) > 30000)
                        {
                            m_obj = new KPlckernel.PlcObj();
                            m_obj.MIO_port = SysUtils.StrToInt(io_child.Attributes["Port"]);
                            m_obj.Sokit_adress = (io_child.Attributes["Adress"]);
                            m_obj.length = SysUtils.StrToInt(io_child.Attributes["Length"]);
                            m_obj.Unit = io_child.Attributes["Unit"];
                            m_obj.Type = io_child.Attributes["Type"];
                            m_obj.scale = SysUtils.StrToDouble(io_child.Attributes["Scale"]);

                            m_obj.Name = io_child.Attributes["Name"];
                            m_obj.Svid = SysUtils.StrToUInt(io_child.Attributes["SVID"]);
                            m_obj.Round = SysUtils.StrToInt(io_child.Attributes["Round"]);
                            m_obj.range = SysUtils.StrToInt(io_child.Attributes["Range"]);
                            m_obj.Max = (io_child.Attributes["Max"]);
                            m_obj.Min = (io_child.Attributes["Min"]);

                            string value = GetPlcObjValue(m_obj);
                            m_obj.Value = value;
                            if (!cv_ECID.ContainsKey(m_obj.Name))
                            {
                                cv_ECID.Add(m_obj.Name, m_obj);
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Loads ALARMLIST into cv_Alarm with a first reading. Range is not parsed here, so range
        /// stays 0.
        /// </summary>
        private void GetPLCAlarmFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem alarm_xml = new KXmlItem();
            alarm_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (alarm_xml.IsItemExist("ALARMLIST"))
            {
                KXmlItem alarm_items = alarm_xml.ItemsByName["ALARMLIST"];
                if (alarm_items.ItemNumber > 0)
                {
                    for (int i = 0; i < alarm_items.ItemNumber; i++)
                    {
                        KXmlItem alarm_child = alarm_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(alarm_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(alarm_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(alarm_child.Attributes["Length"]);
                        m_obj.Unit = alarm_child.Attributes["Unit"];
                        m_obj.Type = alarm_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(alarm_child.Attributes["Scale"]);
                        m_obj.Name = alarm_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(alarm_child.Attributes["SVID"]);
                        m_obj.Round = SysUtils.StrToInt(alarm_child.Attributes["Round"]); 

                        string value = GetPlcObjValue(m_obj);
                        m_obj.Value = value;
                        cv_Alarm.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }
        /// <summary>
        /// Reads only the first PPIDLIST child: RecipeCount says how many recipe copies to build
        /// and OffSet how far each copy's ports move. For recipe dd, each PPIDBODY port becomes
        /// port plus dd times OffSet: OffSet 100 and body port 5000 give 5000, 5100 and 5200 for
        /// recipes 0 to 2. Type L and SP descriptors also go, as the same objects, into the flow
        /// and speed lists under the same index.
        /// </summary>
        private void GetPLCPPIDLISTFromXML()
        {
            KXmlItem ppidlist_xml = new KXmlItem();
            ppidlist_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (ppidlist_xml.IsItemExist("PPIDLIST"))
            {
                KXmlItem ppidlist_items = ppidlist_xml.ItemsByName["PPIDLIST"];
                if (ppidlist_items.ItemNumber > 0)
                {
                    KXmlItem ppidlist_child = ppidlist_items.Items[0];
                    int recipeCount = SysUtils.StrToInt(ppidlist_child.Attributes["RecipeCount"]);
                    int offSet = SysUtils.StrToInt(ppidlist_child.Attributes["OffSet"]);
                    cv_RecipeName = ppidlist_child.Attributes["RecipeName"];
                    int totalOffSet = 0;
                    for (int dd = 0; dd < recipeCount; dd++)
                    {
                        List<PlcObj> recipeObjs_list = new List<PlcObj>();
                        List<PlcObj> TempFlowList = new List<PlcObj>();
                        List<PlcObj> TempSpeedList = new List<PlcObj>();
                        // Calling the body loader once per recipe gives each recipe its own PlcObj
                        // instances. Reusing one list would shift the same objects again for every
                        // recipe.
                        recipeObjs_list = GetPLCPPIDBODYFromXML();

                        for (int ddd = 0; ddd < recipeObjs_list.Count; ddd++)
                        {
                            // Seeding an L entry sets its long_buffer, so later flow deltas are
                            // measured from this startup reading.
                            recipeObjs_list[ddd].MIO_port = recipeObjs_list[ddd].MIO_port + totalOffSet;
                            recipeObjs_list[ddd].Value = GetPlcObjValue(recipeObjs_list[ddd]);
                            if (recipeObjs_list[ddd].Type == "L")
                            {
                                TempFlowList.Add(recipeObjs_list[ddd]);
                            }
                            else if (recipeObjs_list[ddd].Type == "SP")
                            {
                                TempSpeedList.Add(recipeObjs_list[ddd]);
                            }
                        }
                        // The offset grows only after a recipe is built, so recipe 0 keeps the
                        // body ports unchanged.
                        totalOffSet = totalOffSet + offSet;
                        cv_PPIDLIST.Add(dd, recipeObjs_list);
                        cv_FlowList.Add(dd, TempFlowList);
                        cv_SpeedList.Add(dd, TempSpeedList);
                    }
                }
            }
        }
        /// <summary>
        /// Loads LAMP children without a first reading. Value stays null, so the first
        /// DoCheckPLCLampValue treats every lamp as changed and sends a message.
        /// </summary>
        private void GetPLCLampFromXML()
        {
           KPlckernel.PlcObj m_obj;
            KXmlItem alarm_xml = new KXmlItem();
            alarm_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (alarm_xml.IsItemExist("LAMP"))
            {
                KXmlItem alarm_items = alarm_xml.ItemsByName["LAMP"];
                if (alarm_items.ItemNumber > 0)
                {
                    for (int i = 0; i < alarm_items.ItemNumber; i++)
                    {
                        KXmlItem alarm_child = alarm_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(alarm_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(alarm_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(alarm_child.Attributes["Length"]);
                        m_obj.Unit = alarm_child.Attributes["Unit"];
                        m_obj.Type = alarm_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(alarm_child.Attributes["Scale"]);
                        m_obj.Name = alarm_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(alarm_child.Attributes["SVID"]);
                        m_obj.Round = SysUtils.StrToInt(alarm_child.Attributes["Round"]);
                        cv_Lamp.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }

        /// <summary>
        /// Loads PANELPOS children by Name without a reading. A DoInitReportObj call made before
        /// the first position check sends null values.
        /// </summary>
        private void GetPLCPanelPOSFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem pos_xml = new KXmlItem();
            pos_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (pos_xml.IsItemExist("PANELPOS"))
            {
                KXmlItem alarm_items = pos_xml.ItemsByName["PANELPOS"];
                if (alarm_items.ItemNumber > 0)
                {
                    for (int i = 0; i < alarm_items.ItemNumber; i++)
                    {
                        KXmlItem alarm_child = alarm_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(alarm_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(alarm_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(alarm_child.Attributes["Length"]);
                        m_obj.Unit = alarm_child.Attributes["Unit"];
                        m_obj.Type = alarm_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(alarm_child.Attributes["Scale"]);
                        m_obj.Name = alarm_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(alarm_child.Attributes["SVID"]);
                        m_obj.Description = alarm_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(alarm_child.Attributes["Round"]);

                        cv_POS.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }

        /// <summary>
        /// Loads PPSELECT children by Name. A repeated Name throws ArgumentException during
        /// construction.
        /// </summary>
        private void GetPLCPPSESECTFromXML()
        {
           KPlckernel.PlcObj m_obj;
            KXmlItem pos_xml = new KXmlItem();
            pos_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (pos_xml.IsItemExist("PPSELECT"))
            {
                KXmlItem pos_items = pos_xml.ItemsByName["PPSELECT"];
                if (pos_items.ItemNumber > 0)
                {
                    for (int i = 0; i < pos_items.ItemNumber; i++)
                    {
                        KXmlItem pos_child = pos_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(pos_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(pos_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(pos_child.Attributes["Length"]);
                        m_obj.Unit = pos_child.Attributes["Unit"];
                        m_obj.Type = pos_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(pos_child.Attributes["Scale"]);
                        m_obj.Name = pos_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(pos_child.Attributes["SVID"]);
                        m_obj.Description = pos_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(pos_child.Attributes["Round"]);

                        cv_PPSelect.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }

        //先撈出PP-SELECT_ON的MIO port
        private void GetPLCPPSELECTONFromXML()
        {
            // Stores every PP child by Name; setppselecton uses only the one named PP-SELECT_ON.
            KPlckernel.PlcObj m_obj;
            KXmlItem pos_xml = new KXmlItem();
            pos_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (pos_xml.IsItemExist("PP"))
            {
                KXmlItem pos_items = pos_xml.ItemsByName["PP"];
                if (pos_items.ItemNumber > 0)
                {
                    for (int i = 0; i < pos_items.ItemNumber; i++)
                    {
                        KXmlItem pos_child = pos_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(pos_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(pos_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(pos_child.Attributes["Length"]);
                        m_obj.Unit = pos_child.Attributes["Unit"];
                        m_obj.Type = pos_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(pos_child.Attributes["Scale"]);
                        m_obj.Name = pos_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(pos_child.Attributes["SVID"]);
                        m_obj.Description = pos_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(pos_child.Attributes["Round"]);

                        cv_PPSelectON.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }
        /// <summary>
        /// The first COUNTPOS child goes to cv_CountPOS and each later child overwrites
        /// cv_CountPOS2, so with three children the third wins. A missing section leaves both as
        /// empty descriptors with port 0.
        /// </summary>
        private void GetPLCCountPOSFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem pos_xml = new KXmlItem();
            pos_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (pos_xml.IsItemExist("COUNTPOS"))
            {
                KXmlItem pos_items = pos_xml.ItemsByName["COUNTPOS"];
                if (pos_items.ItemNumber > 0)
                {
                    for (int i = 0; i < pos_items.ItemNumber; i++)
                    {
                        KXmlItem pos_child = pos_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(pos_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(pos_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(pos_child.Attributes["Length"]);
                        m_obj.Unit = pos_child.Attributes["Unit"];
                        m_obj.Type = pos_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(pos_child.Attributes["Scale"]);
                        m_obj.Name = pos_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(pos_child.Attributes["SVID"]);
                        m_obj.Description = pos_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(pos_child.Attributes["Round"]);
                        if (i == 0)
                        {
                            cv_CountPOS = m_obj; 
                        }
                        else
                        {
                            cv_CountPOS2 = m_obj; 
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Takes only the first CURRENTRECIPE child; the break ends the loop after one pass.
        /// </summary>
        private void GetPLCCurrentRecipeNoFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("CURRENTRECIPE"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["CURRENTRECIPE"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_CurrentRecipeNo = m_obj;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Takes only the first DEV4 child, in the same single-pass way.
        /// </summary>
        private void GetPLCDEV4FromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("DEV4"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["DEV4"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_Dev4 = m_obj;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Takes only the first LOCK child. Its port is the one SetPLCLock writes and the lock
        /// checks read.
        /// </summary>
        private void GetPLCLockFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("LOCK"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["LOCK"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_PLCLock = m_obj;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Takes only the first CHECKLOCK child into cv_CHECKLock.
        /// </summary>
        private void GetCheckLockFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("CHECKLOCK"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["CHECKLOCK"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_CHECKLock = m_obj;
                        break;
                    }
                }
            }
        }
        /// <summary>
        /// Takes only the first ALIVE child as the heartbeat port.
        /// </summary>
        private void GetPLCAliveFromXML()
        {
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("ALIVE"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["ALIVE"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_Alive = m_obj;
                        break;
                    }
                }
            }
        }

        //FLATTEN2
        private void GetPLCFlatten2StatusFromXML()
        {
            // Takes only the first FLATTEN2 child. It is read for the first time by
            // DoInitReportObj or DoCheckFlatten2Value.
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("FLATTEN2"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["FLATTEN2"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_Flatten2Status = m_obj;
                        break;
                    }
                }
            }
        }

        //ATO
        private void GetATOFromXML()
        {
            // Stores all ATO children by Name. The ATO methods index the table with fixed keys,
            // and a missing key throws KeyNotFoundException when those methods run.
            KPlckernel.PlcObj m_obj;
            KXmlItem recipe_xml = new KXmlItem();
            recipe_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipe_xml.IsItemExist("ATO"))
            {
                KXmlItem recipe_items = recipe_xml.ItemsByName["ATO"];
                if (recipe_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipe_items.ItemNumber; i++)
                    {
                        KXmlItem recipe_child = recipe_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipe_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipe_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipe_child.Attributes["Length"]);
                        m_obj.Unit = recipe_child.Attributes["Unit"];
                        m_obj.Type = recipe_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipe_child.Attributes["Scale"]);
                        m_obj.Name = recipe_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipe_child.Attributes["SVID"]);
                        m_obj.Description = recipe_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipe_child.Attributes["Round"]);
                        cv_ATO.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new list of PPIDBODY descriptors with ModbusPort, Description and Range, or an
        /// empty list when the section is missing or empty. No reading is taken; the caller shifts
        /// ports and seeds values.
        /// </summary>
        private List<PlcObj> GetPLCPPIDBODYFromXML()
        {
            List<PlcObj> m_list = new List<PlcObj>();
            KPlckernel.PlcObj m_obj;
            KXmlItem recipebody_xml = new KXmlItem();
            recipebody_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipebody_xml.IsItemExist("PPIDBODY"))
            {
                KXmlItem recipebody_items = recipebody_xml.ItemsByName["PPIDBODY"];
                if (recipebody_items.ItemNumber > 0)
                {
                    for (int i = 0; i < recipebody_items.ItemNumber; i++)
                    {
                        KXmlItem recipebody_child = recipebody_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipebody_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipebody_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipebody_child.Attributes["Length"]);
                        m_obj.Unit = recipebody_child.Attributes["Unit"];
                        m_obj.Type = recipebody_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipebody_child.Attributes["Scale"]);
                        m_obj.Name = recipebody_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipebody_child.Attributes["SVID"]);
                        m_obj.Round = SysUtils.StrToInt(recipebody_child.Attributes["Round"]);
                        m_obj.ModbusPort = SysUtils.StrToInt(recipebody_child.Attributes["ModbusPort"]);
                        m_obj.Description = recipebody_child.Attributes["Description"];
                        m_obj.range = SysUtils.StrToInt(recipebody_child.Attributes["Range"]);
                        m_list.Add(m_obj);
                    }
                }
            }
            return m_list;
        }
        //Scraper pressure
        private void GetPLCScraperPressureFromXML()
        {
            // Uses only the first ROLLER child as the scraper pressure signal.
            KPlckernel.PlcObj m_obj;
            KXmlItem alarm_xml = new KXmlItem();
            alarm_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (alarm_xml.IsItemExist("ROLLER"))
            {
                KXmlItem alarm_items = alarm_xml.ItemsByName["ROLLER"];
                if (alarm_items.ItemNumber > 0)
                {
                    for (int i = 0; i < alarm_items.ItemNumber; i++)
                    {
                        KXmlItem alarm_child = alarm_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(alarm_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(alarm_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(alarm_child.Attributes["Length"]);
                        m_obj.Unit = alarm_child.Attributes["Unit"];
                        m_obj.Type = alarm_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(alarm_child.Attributes["Scale"]);
                        m_obj.Name = alarm_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(alarm_child.Attributes["SVID"]);
                        m_obj.Description = alarm_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(alarm_child.Attributes["Round"]);

                        cv_ScraperPressure = m_obj;
                        break;
                    }
                }
            }
        }
        //InnerkWeight
        private void GetPLCInkWeightFromXML()
        {
            // Reads ROLLER children at index 1 and 2 whenever the section has any child, so the
            // section must hold at least three children. Index 0 is the scraper pressure loaded
            // above.
            KPlckernel.PlcObj m_obj;
            KXmlItem alarm_xml = new KXmlItem();
            alarm_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (alarm_xml.IsItemExist("ROLLER"))
            {
                KXmlItem alarm_items = alarm_xml.ItemsByName["ROLLER"];
                if (alarm_items.ItemNumber > 0)
                {
                    for (int i = 1; i < 3; i++)
                    {
                        KXmlItem alarm_child = alarm_items.Items[i];
                        m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(alarm_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(alarm_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(alarm_child.Attributes["Length"]);
                        m_obj.Unit = alarm_child.Attributes["Unit"];
                        m_obj.Type = alarm_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(alarm_child.Attributes["Scale"]);
                        m_obj.Name = alarm_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(alarm_child.Attributes["SVID"]);
                        m_obj.Description = alarm_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(alarm_child.Attributes["Round"]);
                        cv_InkWeight.Add(m_obj);
                    }
                }
            }
        }

        //Flow
        private void GetPLCFLOWFromXML()
        {
            // Puts all FLOW children into one list under key 99999 of cv_FlowList. These
            // descriptors get no initial reading, so Value starts null and Round stays as
            // configured.
            KXmlItem recipebody_xml = new KXmlItem();
            recipebody_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipebody_xml.IsItemExist("FLOW"))
            {
                KXmlItem recipebody_items = recipebody_xml.ItemsByName["FLOW"];
                if (recipebody_items.ItemNumber > 0)
                {
                    List<PlcObj> recipeObjs_list = new List<PlcObj>();
                    for (int i = 0; i < recipebody_items.ItemNumber; i++)
                    {
                        KXmlItem recipebody_child = recipebody_items.Items[i];
                        PlcObj m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipebody_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipebody_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipebody_child.Attributes["Length"]);
                        m_obj.Unit = recipebody_child.Attributes["Unit"];
                        m_obj.Type = recipebody_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipebody_child.Attributes["Scale"]);
                        m_obj.Name = recipebody_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipebody_child.Attributes["SVID"]);
                        m_obj.Description = recipebody_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipebody_child.Attributes["Round"]);
                        m_obj.ModbusPort = SysUtils.StrToInt(recipebody_child.Attributes["ModbusPort"]);
                        recipeObjs_list.Add(m_obj);
                    }
                    cv_FlowList.Add(99999, recipeObjs_list);
 
                }
            }
        }
        //Speed
        private void GetPLCSPEEDFromXML()
        {
            // Puts all SPEED children into one list under key 99999 of cv_SpeedList, without an
            // initial reading.
            KXmlItem recipebody_xml = new KXmlItem();
            recipebody_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipebody_xml.IsItemExist("SPEED"))
            {
                KXmlItem recipebody_items = recipebody_xml.ItemsByName["SPEED"];
                if (recipebody_items.ItemNumber > 0)
                {
                    List<PlcObj> recipeObjs_list = new List<PlcObj>();
                    for (int i = 0; i < recipebody_items.ItemNumber; i++)
                    {
                        KXmlItem recipebody_child = recipebody_items.Items[i];
                        PlcObj m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipebody_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipebody_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipebody_child.Attributes["Length"]);
                        m_obj.Unit = recipebody_child.Attributes["Unit"];
                        m_obj.Type = recipebody_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipebody_child.Attributes["Scale"]);
                        m_obj.Name = recipebody_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipebody_child.Attributes["SVID"]);
                        m_obj.Description = recipebody_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipebody_child.Attributes["Round"]);
                        m_obj.ModbusPort = SysUtils.StrToInt(recipebody_child.Attributes["ModbusPort"]);
                        recipeObjs_list.Add(m_obj);
                    }
                    cv_SpeedList.Add(99999, recipeObjs_list);

                }
            }
            // The speed strings are read even when the SPEED section is missing; ReadString falls
            // back to the given default text.
            KIniFile alarm_Settings = new KIniFile(Common.PATHNAME_MODULE_INI);
            sp15 = alarm_Settings.ReadString("SPEED", "SP15", "1.5");
            sp17 = alarm_Settings.ReadString("SPEED", "SP17", "1.7");
            sp19 = alarm_Settings.ReadString("SPEED", "SP19", "1.9");
            sp20 = alarm_Settings.ReadString("SPEED", "SP20", "2");
            sp21 = alarm_Settings.ReadString("SPEED", "SP21", "2.1");
            sp22 = alarm_Settings.ReadString("SPEED", "SP22", "2.2");
            sp24 = alarm_Settings.ReadString("SPEED", "SP24", "2.4");
        }


        //Modbus
        private void GetModbusFromXML()
        {
            // Adds MODBUS children to cv_ShowModbus in file order. Repeated names are allowed
            // because the target is a list.
            KXmlItem recipebody_xml = new KXmlItem();
            recipebody_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipebody_xml.IsItemExist("MODBUS"))
            {
                KXmlItem recipebody_items = recipebody_xml.ItemsByName["MODBUS"];
                if (recipebody_items.ItemNumber > 0)
                {
                    List<PlcObj> recipeObjs_list = new List<PlcObj>();
                    for (int i = 0; i < recipebody_items.ItemNumber; i++)
                    {
                        KXmlItem recipebody_child = recipebody_items.Items[i];
                        PlcObj m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipebody_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipebody_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipebody_child.Attributes["Length"]);
                        m_obj.Unit = recipebody_child.Attributes["Unit"];
                        m_obj.Type = recipebody_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipebody_child.Attributes["Scale"]);
                        m_obj.Name = recipebody_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipebody_child.Attributes["SVID"]);
                        m_obj.Description = recipebody_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipebody_child.Attributes["Round"]);
                        m_obj.range = SysUtils.StrToInt(recipebody_child.Attributes["Range"]);
                        m_obj.ModbusPort = SysUtils.StrToInt(recipebody_child.Attributes["ModbusPort"]);
                         cv_ShowModbus.Add(m_obj);
                    }
                }
            }
        }

        /// <summary>
        /// Loads THIN2 children by Name together with ModbusPort. Value stays null until a caller
        /// such as DoCountSpeed sets it.
        /// </summary>
        private void GetThin2WritePLCFromXML()
        {
            KXmlItem recipebody_xml = new KXmlItem();
            recipebody_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipebody_xml.IsItemExist("THIN2"))
            {
                KXmlItem recipebody_items = recipebody_xml.ItemsByName["THIN2"];
                if (recipebody_items.ItemNumber > 0)
                {
                    List<PlcObj> recipeObjs_list = new List<PlcObj>();
                    for (int i = 0; i < recipebody_items.ItemNumber; i++)
                    {
                        KXmlItem recipebody_child = recipebody_items.Items[i];
                        PlcObj m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipebody_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipebody_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipebody_child.Attributes["Length"]);
                        m_obj.Unit = recipebody_child.Attributes["Unit"];
                        m_obj.Type = recipebody_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipebody_child.Attributes["Scale"]);
                        m_obj.Name = recipebody_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipebody_child.Attributes["SVID"]);
                        m_obj.Description = recipebody_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipebody_child.Attributes["Round"]);
                        m_obj.ModbusPort = SysUtils.StrToInt(recipebody_child.Attributes["ModbusPort"]);
                        cv_Thin2WritePLC.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }
        /// <summary>
        /// Loads THIN1 children by Name in the same way; Value stays null until a caller sets it.
        /// </summary>
        private void GetThin1WritePLCFromXML()
        {
            KXmlItem recipebody_xml = new KXmlItem();
            recipebody_xml.LoadFromFile(Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (recipebody_xml.IsItemExist("THIN1"))
            {
                KXmlItem recipebody_items = recipebody_xml.ItemsByName["THIN1"];
                if (recipebody_items.ItemNumber > 0)
                {
                    List<PlcObj> recipeObjs_list = new List<PlcObj>();
                    for (int i = 0; i < recipebody_items.ItemNumber; i++)
                    {
                        KXmlItem recipebody_child = recipebody_items.Items[i];
                        PlcObj m_obj = new KPlckernel.PlcObj();
                        m_obj.MIO_port = SysUtils.StrToInt(recipebody_child.Attributes["Port"]);
                        m_obj.Plc_adress = SysUtils.StrToInt(recipebody_child.Attributes["Adress"]);
                        m_obj.length = SysUtils.StrToInt(recipebody_child.Attributes["Length"]);
                        m_obj.Unit = recipebody_child.Attributes["Unit"];
                        m_obj.Type = recipebody_child.Attributes["Type"];
                        m_obj.scale = SysUtils.StrToDouble(recipebody_child.Attributes["Scale"]);
                        m_obj.Name = recipebody_child.Attributes["Name"];
                        m_obj.Svid = SysUtils.StrToUInt(recipebody_child.Attributes["SVID"]);
                        m_obj.Description = recipebody_child.Attributes["Description"];
                        m_obj.Round = SysUtils.StrToInt(recipebody_child.Attributes["Round"]);
                        m_obj.ModbusPort = SysUtils.StrToInt(recipebody_child.Attributes["ModbusPort"]);
                        cv_Thin1WritePLC.Add(m_obj.Name, m_obj);
                    }
                }
            }
        }

        #endregion
        #region "PLC判讀輸出"
        //Check PLC, CheckValue
        private void DoCheckCENCERValue()
        {
            // For each EVENT entry with a port, a changed reading is cached first, and a change to
            // "1" sends an S6F11 report with the entry's Svid. PP-Select Completed reports only
            // while EqBase select_time is 1. Any change of that entry while select_time is 1
            // resets it to 0, so one select yields at most one report, and a drop to "0" also
            // clears the flag.
            foreach (KeyValuePair<string, PlcObj> pair in cv_CENCER)
            {
                // Port 0 marks an entry without a port; it is skipped and never read.
                if (pair.Value.MIO_port != 0)
                {
                    string value = GetPlcObjValue(pair.Value);
                    if (pair.Value.Value != value)
                    {
                        pair.Value.Value = value;
                        //向EQBASE送出Nssl event report
                        if (value == "1")
                        {
                            if (pair.Key != "PP-Select Completed")
                            {
                                EqBase.g_EqBase.SendS6F11_EventReport(pair.Value.Svid);
                            }
                            else if (pair.Key == "PP-Select Completed" && EqBase.g_EqBase.select_time == 1)
                            {
                                EqBase.g_EqBase.SendS6F11_EventReport(pair.Value.Svid);
                            }
                        }
                        // Runs after the send, so the report above still sees select_time 1.
                        if (pair.Key == "PP-Select Completed" && EqBase.g_EqBase.select_time == 1)
                        {
                            EqBase.g_EqBase.select_time = 0;
                        }
                    }
                }
            }
        }
        private void DoCheckPLCValue()
        {
            // Publishes PLC_VALUE for each IOLIST entry whose reading changed. Entries with port 0
            // or 99999 and types L and SP are skipped. Reading an L entry would advance its
            // long_buffer, and SP is not a type GetPlcObjValue decodes, so it would read as empty
            // text.
            foreach (KeyValuePair<string, PlcObj> pair in cv_SVID)
            {
                if (pair.Value.MIO_port != 0)
                {
                    if (pair.Value.MIO_port != 99999)
                    {
                        if (pair.Value.Type != "L")
                        {
                            if (pair.Value.Type != "SP")
                            {
                                string value = GetPlcObjValue(pair.Value);
                                // Values are compared as text, so the same number printed
                                // differently, such as 5 and 5.0, counts as a change.
                                if (pair.Value.Value != value)
                                {
                                    pair.Value.Value = value;
                                    KXmlItem m_message = new KXmlItem();
                                    m_message.Text = @"<Message Name=""PLC_VALUE"">
                                    <Event>
                                        <NAME KGS_TYPE=""A""></NAME>
                                        <VALUE KGS_TYPE=""A""></VALUE>                           
                                    </Event>
                                    </Message>";
                                    m_message.ItemsByName["NAME"].AsString = pair.Value.Name;
                                    m_message.ItemsByName["VALUE"].AsString = pair.Value.Value;
                                   
                                    //寫入LOG
                                    cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_VALUE", m_message);
                                    // The XML text is logged after it has been handed to the event
                                    // bus.
                                    WriteMessageLog(m_message.Text);
                                }
                            }
                        }
                    }
                }
            }
        }
  
        private void DoCheckPLCAlarmValue()
        {
            // Reads every alarm entry, including those with port 0, and sends PLC_ALARM_VALUE with
            // the name and new value on any change.
            foreach (KeyValuePair<string, PlcObj> pair in cv_Alarm)
            {
                string value = GetPlcObjValue(pair.Value);
                if (pair.Value.Value != value)
                {
                    pair.Value.Value = value;
                    KXmlItem m_message = new KXmlItem();
                    m_message.Text = @"<Message Name=""PLC_ALARM_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                    m_message.ItemsByName["NAME"].AsString = pair.Value.Name;
                    m_message.ItemsByName["VALUE"].AsString = pair.Value.Value;
                    cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_ALARM_VALUE", m_message);
                    WriteMessageLog(m_message.Text);
                }
            }
        }

        public void DoCheckPLCLampValue()
        {
            // Builds one PLC_LAMP_VALUE message for the three lamps. The changed flag is set if
            // any lamp changed, and each colour takes its current value either way, so the message
            // always carries all three. Example: RED unchanged at "1" and GREEN changed to "0"
            // send RED 1, GREEN 0 and YELLOW from its cache.
            bool isPLCLampValueWrtie = false;
            string LAMPRED="";
            string LAMPYELLOW="";
            string LAMPGREEN="";
            KXmlItem m_message;
            foreach (KeyValuePair<string, PlcObj> pair in cv_Lamp)
            {
                string value = GetPlcObjValue(pair.Value);
                if (pair.Value.Value != value)
                {
                    isPLCLampValueWrtie = true;
                    pair.Value.Value = value;
                    if (pair.Value.Name == "RED")
                    {
                        LAMPRED = pair.Value.Value;
                    }
                    else if (pair.Value.Name == "YELLOW")
                    {
                        LAMPYELLOW = pair.Value.Value;
                    }
                    else if (pair.Value.Name == "GREEN")
                    {
                        LAMPGREEN = pair.Value.Value;
                    }
                }
                else 
                {
                    // Unchanged lamps still fill their slot from the cache, so a message caused by
                    // one lamp is complete.
                    if (pair.Value.Name == "RED")
                    {
                        LAMPRED = pair.Value.Value;
                    }
                    else if (pair.Value.Name == "YELLOW")
                    {
                        LAMPYELLOW = pair.Value.Value;
                    }
                    else if (pair.Value.Name == "GREEN")
                    {
                        LAMPGREEN = pair.Value.Value;
                    }
                }
            }
            if (isPLCLampValueWrtie)
            {
                m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_LAMP_VALUE"">
                        <Event>
                            <RED KGS_TYPE=""A""></RED>
                            <YELLOW KGS_TYPE=""A""></YELLOW>
                            <GREEN KGS_TYPE=""A""></GREEN>
                        </Event>
                    </Message>";
                m_message.ItemsByName["RED"].AsString = LAMPRED;
                m_message.ItemsByName["YELLOW"].AsString = LAMPYELLOW;
                m_message.ItemsByName["GREEN"].AsString = LAMPGREEN;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_LAMP_VALUE", m_message);
                WriteMessageLog(m_message.Text);
            }
        }

        public void DoCheckPLCPanelPOSValue()
        {
            // Reports each PANELPOS change with its Description in DES. Entries with port 0 are
            // read like the others.
            foreach (KeyValuePair<string, PlcObj> pair in cv_POS)
            {
                string value = GetPlcObjValue(pair.Value);
                if (pair.Value.Value != value)
                {
                    pair.Value.Value = value;
                    KXmlItem m_message = new KXmlItem();
                    m_message.Text = @"<Message Name=""PLC_POS_VALUE"">
                       <Event>
                           <NAME KGS_TYPE=""A""></NAME>
                           <VALUE KGS_TYPE=""A""></VALUE>
                           <DES KGS_TYPE=""A""></DES>
                       </Event>
                   </Message>";
                    m_message.ItemsByName["NAME"].AsString = pair.Value.Name;
                    m_message.ItemsByName["VALUE"].AsString = pair.Value.Value;
                    m_message.ItemsByName["DES"].AsString = pair.Value.Description;
                    cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_POS_VALUE", m_message);
                    WriteMessageLog(m_message.Text);
                }
            }
        }


        /// <summary>
        /// Reports the piece counter only while EQProcess is one of the seven listed processing or
        /// roller-test states. In all other states DoCheckPLC_ErrorCountValue applies the same
        /// logic under an Error_ message name. CV_POS selects the mode; the cached counter values
        /// and EqBase POSre and CZ2 are shared by both methods.
        /// </summary>
        public void DoCheckPLCCountValue()
        {
            //自動生產中 auto green pos counting start
            if (EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqContinueProcessing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epDEV4Processing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epOCAPProcessing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqRollerTest || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epContinueDEV4Processing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessingNG)
            {
                // In two-counter mode both counters are read on each call. The two branches below
                // cache both values and send the same message, so a change in either counter sends
                // one message carrying both.
                if (CV_POS == "1")
                {
                    string value = GetPlcObjValue(cv_CountPOS);
                    string value2 = GetPlcObjValue(cv_CountPOS2);
                    if (cv_CountPOS.Value != value && cv_CountPOS2.Value != value2)
                    {
                        cv_CountPOS.Value = value;
                        cv_CountPOS2.Value = value2;
                        KXmlItem m_message = new KXmlItem();
                        m_message.Text = @"<Message Name=""PLC_COUNT_POS_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                            <NAME2 KGS_TYPE=""A""></NAME2>
                            <VALUE2 KGS_TYPE=""A""></VALUE2>
                            <DES2 KGS_TYPE=""A""></DES2>
                        </Event>
                    </Message>";
                        m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_CountPOS.Value;
                        m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                        m_message.ItemsByName["NAME2"].AsString = cv_CountPOS2.Name;
                        m_message.ItemsByName["VALUE2"].AsString = cv_CountPOS2.Value;
                        m_message.ItemsByName["DES2"].AsString = cv_CountPOS2.Description;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_COUNT_POS_VALUE", m_message);
                        WriteMessageLog(m_message.Text);
                    }
                    else if (cv_CountPOS.Value != value || cv_CountPOS2.Value != value2)
                    {
                        cv_CountPOS.Value = value;
                        cv_CountPOS2.Value = value2;
                        KXmlItem m_message = new KXmlItem();
                        m_message.Text = @"<Message Name=""PLC_COUNT_POS_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                            <NAME2 KGS_TYPE=""A""></NAME2>
                            <VALUE2 KGS_TYPE=""A""></VALUE2>
                            <DES2 KGS_TYPE=""A""></DES2>
                        </Event>
                    </Message>";
                        m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_CountPOS.Value;
                        m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                        m_message.ItemsByName["NAME2"].AsString = cv_CountPOS2.Name;
                        m_message.ItemsByName["VALUE2"].AsString = cv_CountPOS2.Value;
                        m_message.ItemsByName["DES2"].AsString = cv_CountPOS2.Description;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_COUNT_POS_VALUE", m_message);
                        WriteMessageLog(m_message.Text);
                    }
                }
                else if (CV_POS == "0")
                {
                    if (EqBase.g_EqBase.First_2 == "1")//綠片位置
                    {
                        // In delta mode, the first reading while CZ2 is 0 only stores a baseline
                        // in POSre and sets CZ2 to 1. After that, a change to "0" re-baselines
                        // without a message. Any other change sends the difference from POSre and
                        // moves POSre to the new reading: POSre 120 and reading 125 send 5, and
                        // POSre becomes 125.
                        string value = GetPlcObjValue(cv_CountPOS);
                        int value_cal = SysUtils.StrToInt(value);
                        if (EqBase.g_EqBase.CZ2 == 0)
                        {
                            EqBase.g_EqBase.POSre = value_cal;
                            cv_CountPOS.Value = value;
                            EqBase.g_EqBase.CZ2 = 1;
                        }
                        else if (cv_CountPOS.Value != value)
                        {
                            if (value == "0")
                            {
                                EqBase.g_EqBase.POSre = value_cal;
                                cv_CountPOS.Value = value;
                            }
                            else
                            {
                                cv_CountPOS.Value = value;
                                value_cal = value_cal - EqBase.g_EqBase.POSre;
                                EqBase.g_EqBase.POSre = SysUtils.StrToInt(cv_CountPOS.Value);
                                KXmlItem m_message = new KXmlItem();
                                m_message.Text = @"<Message Name=""PLC_COUNT_POS_VALUE"">
                                <Event>
                                    <NAME KGS_TYPE=""A""></NAME>
                                    <VALUE KGS_TYPE=""A""></VALUE>
                                    <DES KGS_TYPE=""A""></DES>
                                </Event>
                            </Message>";
                                m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                                m_message.ItemsByName["VALUE"].AsString = SysUtils.IntToStr(value_cal);
                                m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_COUNT_POS_VALUE", m_message);
                                WriteMessageLog(m_message.Text);
                            }
                        }
                    }
                    else if (EqBase.g_EqBase.First_2 == "0")//綠片片數
                    {
                        // In raw mode the counter text itself is sent on every change.
                        string value = GetPlcObjValue(cv_CountPOS);
                        if (cv_CountPOS.Value != value)
                        {
                            cv_CountPOS.Value = value;
                            KXmlItem m_message = new KXmlItem();
                            m_message.Text = @"<Message Name=""PLC_COUNT_POS_VALUE"">
                            <Event>
                                <NAME KGS_TYPE=""A""></NAME>
                                <VALUE KGS_TYPE=""A""></VALUE>
                                <DES KGS_TYPE=""A""></DES>
                            </Event>
                        </Message>";
                            m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                            m_message.ItemsByName["VALUE"].AsString = cv_CountPOS.Value;
                            m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                            cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_COUNT_POS_VALUE", m_message);
                            WriteMessageLog(m_message.Text);
                        }
                    }
                }
            }
        } 
        //ERROR POS
        public void DoCheckPLC_ErrorCountValue()
        {
            // Returns in exactly the seven states DoCheckPLCCountValue handles, so only one of the
            // two methods reports in any given process state.
            if (EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqContinueProcessing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epDEV4Processing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epOCAPProcessing
            || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqRollerTest || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epContinueDEV4Processing 
                || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessingNG)
            {
                return;
            }
            if (CV_POS == "1")
            {
                string value = GetPlcObjValue(cv_CountPOS);
                string value2 = GetPlcObjValue(cv_CountPOS2);
                if (cv_CountPOS.Value != value && cv_CountPOS2.Value != value2)
                {
                    cv_CountPOS.Value = value;
                    cv_CountPOS2.Value = value2;
                    KXmlItem m_message = new KXmlItem();
                    m_message.Text = @"<Message Name=""Error_PLC_COUNT_POS_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                            <NAME2 KGS_TYPE=""A""></NAME2>
                            <VALUE2 KGS_TYPE=""A""></VALUE2>
                            <DES2 KGS_TYPE=""A""></DES2>
                        </Event>
                    </Message>";
                    m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                    m_message.ItemsByName["VALUE"].AsString = cv_CountPOS.Value;
                    m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                    m_message.ItemsByName["NAME2"].AsString = cv_CountPOS2.Name;
                    m_message.ItemsByName["VALUE2"].AsString = cv_CountPOS2.Value;
                    m_message.ItemsByName["DES2"].AsString = cv_CountPOS2.Description;
                    cv_AppEventBus.SendMessage(cv_ChannelId, "Error_PLC_COUNT_POS_VALUE", m_message);
                    WriteMessageLog(m_message.Text);
                }
                else if (cv_CountPOS.Value != value || cv_CountPOS2.Value != value2)
                {
                    cv_CountPOS.Value = value;
                    cv_CountPOS2.Value = value2;
                    KXmlItem m_message = new KXmlItem();
                    m_message.Text = @"<Message Name=""Error_PLC_COUNT_POS_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                            <NAME2 KGS_TYPE=""A""></NAME2>
                            <VALUE2 KGS_TYPE=""A""></VALUE2>
                            <DES2 KGS_TYPE=""A""></DES2>
                        </Event>
                    </Message>";
                    m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                    m_message.ItemsByName["VALUE"].AsString = cv_CountPOS.Value;
                    m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                    m_message.ItemsByName["NAME2"].AsString = cv_CountPOS2.Name;
                    m_message.ItemsByName["VALUE2"].AsString = cv_CountPOS2.Value;
                    m_message.ItemsByName["DES2"].AsString = cv_CountPOS2.Description;
                    cv_AppEventBus.SendMessage(cv_ChannelId, "Error_PLC_COUNT_POS_VALUE", m_message);
                    WriteMessageLog(m_message.Text);
                }
            }
            else if (CV_POS == "0")
            {
                // Delta mode as in DoCheckPLCCountValue, continuing from the same POSre and CZ2,
                // so a change of process state does not restart the difference.
                if (EqBase.g_EqBase.First_2 == "1")
                {
                    string value = GetPlcObjValue(cv_CountPOS);
                    int value_cal = SysUtils.StrToInt(value);
                    if (EqBase.g_EqBase.CZ2 == 0)
                    {
                        EqBase.g_EqBase.POSre = value_cal;
                        cv_CountPOS.Value = value;
                        EqBase.g_EqBase.CZ2 = 1;
                    }
                    else if (cv_CountPOS.Value != value)
                    {
                        if (value == "0")
                        {
                            EqBase.g_EqBase.POSre = value_cal;
                            cv_CountPOS.Value = value;
                        }
                        else
                        {
                            cv_CountPOS.Value = value;
                            value_cal = value_cal - EqBase.g_EqBase.POSre;
                            EqBase.g_EqBase.POSre = SysUtils.StrToInt(cv_CountPOS.Value);
                            KXmlItem m_message = new KXmlItem();
                            m_message.Text = @"<Message Name=""PLC_COUNT_POS_VALUE"">
                            <Event>
                                <NAME KGS_TYPE=""A""></NAME>
                                <VALUE KGS_TYPE=""A""></VALUE>
                                <DES KGS_TYPE=""A""></DES>
                            </Event>
                            </Message>";
                            m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                            m_message.ItemsByName["VALUE"].AsString = SysUtils.IntToStr(value_cal);
                            m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                            cv_AppEventBus.SendMessage(cv_ChannelId, "Error_PLC_COUNT_POS_VALUE", m_message);
                            WriteMessageLog(m_message.Text);
                        }
                    }
                }
                else if (EqBase.g_EqBase.First_2 == "0")
                {
                    string value = GetPlcObjValue(cv_CountPOS);
                    if (cv_CountPOS.Value != value)
                    {
                        cv_CountPOS.Value = value;
                        KXmlItem m_message = new KXmlItem();
                        m_message.Text = @"<Message Name=""Error_PLC_COUNT_POS_VALUE"">
                            <Event>
                                <NAME KGS_TYPE=""A""></NAME>
                                <VALUE KGS_TYPE=""A""></VALUE>
                                <DES KGS_TYPE=""A""></DES>
                            </Event>
                        </Message>";
                        m_message.ItemsByName["NAME"].AsString = cv_CountPOS.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_CountPOS.Value;
                        m_message.ItemsByName["DES"].AsString = cv_CountPOS.Description;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "Error_PLC_COUNT_POS_VALUE", m_message);
                        WriteMessageLog(m_message.Text);
                    }
                }
            }
        } 
        //Flatten2
        private void DoCheckFlatten2Value()
        {
            // Publishes PLC_FLATTEN2_STATUS, including Description as DES, when the FLATTEN2
            // reading changes.
            string value = GetPlcObjValue(cv_Flatten2Status); 
            if (cv_Flatten2Status.Value != value)
            {
                cv_Flatten2Status.Value = value;
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_FLATTEN2_STATUS"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = cv_Flatten2Status.Name;
                m_message.ItemsByName["VALUE"].AsString = cv_Flatten2Status.Value;
                m_message.ItemsByName["DES"].AsString = cv_Flatten2Status.Description;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_FLATTEN2_STATUS", m_message);
                WriteMessageLog(m_message.Text);
            }
        } 
        //ATO
        private void DoCheckATOEventValue()
        {
            // Does nothing unless EqBase EQType is esATO.
            if (EqBase.g_EqBase.EQType != EqBase.KEQType.esATO)
            {
                return;
            }
            // Only EVENT changes are published. DATAOK, DATANG and LOCALREMOTE are refreshed
            // silently below, so readers of the ATO table see current values.
            string value = GetPlcObjValue(cv_ATO["EVENT"]);                       
            if (cv_ATO["EVENT"].Value != value)
            {
                cv_ATO["EVENT"].Value = value;
                
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_ATO_EVENT"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = cv_ATO["EVENT"].Name;
                m_message.ItemsByName["VALUE"].AsString = cv_ATO["EVENT"].Value;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_ATO_EVENT", m_message);
                WriteMessageLog(m_message.Text);
            }

            cv_ATO["DATAOK"].Value = GetPlcObjValue(cv_ATO["DATAOK"]);
            cv_ATO["DATANG"].Value = GetPlcObjValue(cv_ATO["DATANG"]);
            cv_ATO["LOCALREMOTE"].Value = GetPlcObjValue(cv_ATO["LOCALREMOTE"]);

             
        } 
        //Check current recipe no (Plc).
        private void DoCheckPLCCurrentRecipeNoValue()
        {
            // Publishes PLC_CURRENT_VALUE when the current recipe number changes; DoInitReportObj
            // sends the same message once without checking for a change.
            string value = GetPlcObjValue(cv_CurrentRecipeNo); 
            if (cv_CurrentRecipeNo.Value != value)
            {
                cv_CurrentRecipeNo.Value = value;
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_CURRENT_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = cv_CurrentRecipeNo.Name;
                m_message.ItemsByName["VALUE"].AsString = cv_CurrentRecipeNo.Value;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_CURRENT_VALUE", m_message);
                WriteMessageLog(m_message.Text);
            }
        }

        private void DoCheckPLCPPIDLISTValue()
        {
            // Applies the same filters as DoCheckPLCValue to every recipe copy. The message
            // carries the recipe index as RECIPENO, so equal names in different recipes stay
            // distinct.
            foreach (KeyValuePair<int, List<PlcObj>> pair in cv_PPIDLIST)
            {
                foreach(PlcObj m_obj in pair.Value)
                {
                    if (m_obj.MIO_port != 0)
                    {
                        if (m_obj.MIO_port != 99999)
                        {
                            if (m_obj.Type != "L")
                            {
                                if (m_obj.Type != "SP")
                                {
                                    string value = GetPlcObjValue(m_obj);
                                    if (m_obj.Value != value)
                                    {
                                        m_obj.Value = value;
                                        KXmlItem m_message = new KXmlItem();
                                        m_message.Text = @"<Message Name=""PLC_PPIDLIST_VALUE"">
                                        <Event>
                                            <RECIPENO KGS_TYPE=""A""></RECIPENO>
                                            <NAME KGS_TYPE=""A""></NAME>
                                            <VALUE KGS_TYPE=""A""></VALUE>
                                        </Event>
                                      </Message>";
                                        m_message.ItemsByName["RECIPENO"].AsString = pair.Key.ToString();
                                        m_message.ItemsByName["NAME"].AsString = m_obj.Name;
                                        m_message.ItemsByName["VALUE"].AsString = m_obj.Value;
                                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_PPIDLIST_VALUE", m_message);
                                        WriteMessageLog(m_message.Text);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        //SS Roller1 Value
        private void DoCheckRoller1Value()
        {
            // Only runs for EQType esRoller1.
            if (EqBase.g_EqBase.EQType != EqBase.KEQType.esRoller1)
            {
                return;
            }

            // In processing, OCAP processing or continued processing, a changed scraper pressure
            // is reported only when it is above 1. In other states it is reported only when it is
            // higher than the cached value. The cache follows only reported values: cached 3.2
            // with a reading of 2.8 sends nothing and keeps 3.2, while a reading of 3.5 sends and
            // caches 3.5.
            if ((EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epOCAPProcessing
                || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqContinueProcessing))
            {
                string value = GetPlcObjValue(cv_ScraperPressure);
                double valueoringinal = SysUtils.StrToDouble(cv_ScraperPressure.Value);
                double valuenew = SysUtils.StrToDouble(value);
                if (cv_ScraperPressure.Value != value)
                {
                    if (valuenew > 1)
                    {
                        cv_ScraperPressure.Value = value;
                        KXmlItem m_message = new KXmlItem();
                        m_message.Text = @"<Message Name=""PLC_PPIDLIST_VALUE"">
                        <Event>
                            <RECIPENO KGS_TYPE=""A""></RECIPENO>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                        </Event>
                    </Message>";
                        m_message.ItemsByName["RECIPENO"].AsString = "0";
                        m_message.ItemsByName["NAME"].AsString = cv_ScraperPressure.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_ScraperPressure.Value;
                        m_message.ItemsByName["DES"].AsString = cv_ScraperPressure.Description;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_PPIDLIST_VALUE", m_message);
                        WriteMessageLog(m_message.Text);

                        // The same KXmlItem is reused with the PLC_VALUE template. The pressure
                        // therefore goes out both as a recipe-list value with RECIPENO 0 and as a
                        // plain PLC value.
                        m_message.Text = @"<Message Name=""PLC_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>                           
                        </Event>
                    </Message>";
                        m_message.ItemsByName["NAME"].AsString = cv_ScraperPressure.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_ScraperPressure.Value;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_VALUE", m_message);
                        WriteMessageLog(m_message.Text);
                    }

                }
            }
            else
            {
                string value = GetPlcObjValue(cv_ScraperPressure);
                double valueoringinal = SysUtils.StrToDouble(cv_ScraperPressure.Value);
                double valuenew = SysUtils.StrToDouble(value);
                if (cv_ScraperPressure.Value != value)
                {
                    if (valuenew > valueoringinal)
                    {
                        cv_ScraperPressure.Value = value;
                        KXmlItem m_message = new KXmlItem();
                        m_message.Text = @"<Message Name=""PLC_PPIDLIST_VALUE"">
                        <Event>
                            <RECIPENO KGS_TYPE=""A""></RECIPENO>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                        </Event>
                    </Message>";
                        m_message.ItemsByName["RECIPENO"].AsString = "0";
                        m_message.ItemsByName["NAME"].AsString = cv_ScraperPressure.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_ScraperPressure.Value;
                        m_message.ItemsByName["DES"].AsString = cv_ScraperPressure.Description;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_PPIDLIST_VALUE", m_message);
                        WriteMessageLog(m_message.Text);

                        m_message.Text = @"<Message Name=""PLC_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>                           
                        </Event>
                    </Message>";
                        m_message.ItemsByName["NAME"].AsString = cv_ScraperPressure.Name;
                        m_message.ItemsByName["VALUE"].AsString = cv_ScraperPressure.Value;
                        cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_VALUE", m_message);
                        WriteMessageLog(m_message.Text);
                    }
                }
            }

            // Compares the sum of cached ink weights with the sum of fresh readings and sends
            // InkWeightSum when they differ. Example: cached 1.2 and 3.4 give 4.6, readings 1.2
            // and 3.5 give 4.7, so 4.7 is sent in both messages.
            double sum = 0;
            double sum2 = 0;
            foreach (PlcObj cv_Obj in cv_InkWeight)
            {
                sum += SysUtils.StrToDouble(cv_Obj.Value);
                sum2 += SysUtils.StrToDouble(GetPlcObjValue(cv_Obj));
                // The cache takes a separate second read of the port, not the value already added
                // to sum2.
                string value = GetPlcObjValue(cv_Obj);
                cv_Obj.Value = value;
            }
            if (sum != sum2)
            {
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = "InkWeightSum";
                m_message.ItemsByName["VALUE"].AsString = sum2.ToString();
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_VALUE", m_message);
                WriteMessageLog(m_message.Text);

                m_message.Text = @"<Message Name=""PLC_PPIDLIST_VALUE"">
                        <Event>
                            <RECIPENO KGS_TYPE=""A""></RECIPENO>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                m_message.ItemsByName["RECIPENO"].AsString = "0";
                m_message.ItemsByName["NAME"].AsString = "InkWeightSum";
                m_message.ItemsByName["VALUE"].AsString = sum2.ToString();
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_PPIDLIST_VALUE", m_message);
                WriteMessageLog(m_message.Text);
           }
        }
        //Modbus
        private void DoCheckWriteModbusValue()
        {
            // Copies each changed MODBUS reading to its ModbusPort as an integer parsed from the
            // reading's text. Entries with port 0 are skipped.
            foreach (PlcObj cv_Obj in cv_ShowModbus)
            {
                if (cv_Obj.MIO_port != 0)
                {
                    string value = GetPlcObjValue(cv_Obj);
                    if (cv_Obj.Value != value)
                    {
                        cv_Obj.Value = value;
                        cv_IoDevice.SetPortValue(cv_Obj.ModbusPort, SysUtils.StrToInt(cv_Obj.Value));
                    }
                }
            }
        }
        //InitReportObj.
        public void DoInitReportObj()
        {
            // Sends the cached values of every SVID, alarm and panel-position entry without
            // reading the ports. It then reads and sends the current recipe number and the
            // Flatten2 status.
            foreach (KeyValuePair<string, PlcObj> pair in cv_SVID)
            {
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = pair.Value.Name;
                m_message.ItemsByName["VALUE"].AsString = pair.Value.Value;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_VALUE", m_message);
                WriteMessageLog(m_message.Text);
            }
            
            foreach (KeyValuePair<string, PlcObj> pair in cv_Alarm)
            {
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_ALARM_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = pair.Value.Name;
                m_message.ItemsByName["VALUE"].AsString = pair.Value.Value;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_ALARM_VALUE", m_message);
                WriteMessageLog(m_message.Text);
            }
            foreach (KeyValuePair<string, PlcObj> pair in cv_POS)
            {
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_POS_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                        </Event>
                    </Message>";
                m_message.ItemsByName["NAME"].AsString = pair.Value.Name;
                m_message.ItemsByName["VALUE"].AsString = pair.Value.Value;
                m_message.ItemsByName["DES"].AsString = pair.Value.Description;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_POS_VALUE", m_message);
                WriteMessageLog(m_message.Text);
            }
            // These two are read fresh and their cache updated, so the next change check compares
            // against this reading.
            string value = GetPlcObjValue(cv_CurrentRecipeNo);
            cv_CurrentRecipeNo.Value = value;
            KXmlItem current_message = new KXmlItem();
            current_message.Text = @"<Message Name=""PLC_CURRENT_VALUE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
            current_message.ItemsByName["NAME"].AsString = cv_CurrentRecipeNo.Name;
            current_message.ItemsByName["VALUE"].AsString = cv_CurrentRecipeNo.Value;
            cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_CURRENT_VALUE", current_message);
            WriteMessageLog(current_message.Text);
            
            string value2 = GetPlcObjValue(cv_Flatten2Status);
            cv_Flatten2Status.Value = value2;
            KXmlItem flatten2_message = new KXmlItem();
            flatten2_message.Text = @"<Message Name=""PLC_FLATTEN2_STATUS"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
            flatten2_message.ItemsByName["NAME"].AsString = cv_Flatten2Status.Name;
            flatten2_message.ItemsByName["VALUE"].AsString = cv_Flatten2Status.Value;
            cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_FLATTEN2_STATUS", flatten2_message);
            WriteMessageLog(flatten2_message.Text);
        }

        //DEV4 CHECK
        public void DoCheckPLCDEV4()
        {
            // Switches EQProcess only when the reading changes to "2": epProcessing becomes
            // epDEV4Processing and eqContinueProcessing becomes epContinueDEV4Processing. A "2"
            // seen in any other state is only cached, so a later move into processing has no
            // effect until the value changes again.
            string value2 = GetPlcObjValue(cv_Dev4);
            if (cv_Dev4.Value != value2)
            {
                cv_Dev4.Value = value2;
                if (value2 == "2" && EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessing)
                {
                    EqBase.g_EqBase.EQProcess = EqBase.KEQProcess.epDEV4Processing;
                }
                else if (value2 == "2" && EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqContinueProcessing)
                {
                    EqBase.g_EqBase.EQProcess = EqBase.KEQProcess.epContinueDEV4Processing;
                }
            }
        }
        //CheckPLCLock
        public void DoCheckPLCLockValue()
        {
            // Reports lock changes, then enforces the lock from this same reading on every call.
            string value = GetPlcObjValue(cv_PLCLock);
            if (cv_PLCLock.Value != value)
            {
                cv_PLCLock.Value = value;
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_LOCK_VALUE"">
                        <Event>
                            <VALUE KGS_TYPE=""A""></VALUE>
                        </Event>
                    </Message>";
                m_message.ItemsByName["VALUE"].AsString = cv_PLCLock.Value;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_LOCK_VALUE", m_message);
                WriteMessageLog(m_message.Text);
            }


            //刷新狀態
            if (EqBase.g_EqBase.EQControlState == EqBase.KEQControlState.ecLocal)
            {
                // Under Local control the lock is cleared whenever the port reads anything other
                // than "0".
                if (value != "0")
                {
                    SetPLCLock(false);
                }
            }
            if (EqBase.g_EqBase.EQControlState == EqBase.KEQControlState.ecRemote)
            {
                // Under Remote control the six listed running states require lock 0, and every
                // other state, epProcessingNG included, requires 1. A write happens only when the
                // reading differs, and it repeats on each call until the port follows.
                if (EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessing
                    || 
                    EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqContinueProcessing
                    ||
                    EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epDEV4Processing
                    ||
                    EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epContinueDEV4Processing
                    ||
                    EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epOCAPProcessing
                    ||
                    EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqRollerTest
                    )
                {
                    if (value != "0")
                    {
                        SetPLCLock(false);
                    }
                }
                else
                {
                    if (value != "1")
                    {
                        SetPLCLock(true);
                    }
                }
            }
        }

    #endregion

        #region"取得數值"
        /// <summary>
        /// Decodes one descriptor into text according to Type and returns it trimmed; an unknown
        /// Type, SP included, returns empty text. Most types combine length words from MIO_port
        /// onward, low word first, shifting word i left by 16 times i: words 4 and 1 give 4 + 65536
        /// = 65540. Length and Round of 0 are written back as 1, so Round can never mean zero
        /// decimals.
        /// </summary>
        public string GetPlcObjValue(KPlckernel.PlcObj m_obj)
        {
            string value = "";
            if (m_obj.length == 0)
            {
                m_obj.length = 1;  
            }
            if (m_obj.Round == 0)
            {
                m_obj.Round = 1;
            }
            //取得 IO port的回覆值
            if (m_obj.Type == "A")
            {
                    // Type A takes its text directly from the client's binary data for length
                    // words.
                    value = cv_IoDevice.GetBinaryLengthData(m_obj.MIO_port, m_obj.length);
            }
            else if (m_obj.Type == "MD")
            {
                // MD scales the combined integer and rounds it to Round decimals: 1234 with scale
                // 0.1 and Round 1 gives 123.4.
                int len = m_obj.length;
                double sum_value = 0;
                int address = 0;
                double m_scale = m_obj.scale;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }

                sum_value = sum_value * m_scale;
                sum_value = Math.Round(sum_value, m_obj.Round);
                
                    
                value = sum_value.ToString();
            }
            else if (m_obj.Type == "D")
            {
                // D returns the combined integer unscaled and unrounded.
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                value = sum_value.ToString();
            }
            else if (m_obj.Type == "F")
            {
                // F multiplies by scale, treating 0 as 1, and does not round: 250 with scale 0.01
                // gives 2.5.
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                bool m_check;
                m_check = false;
                double m_scale = m_obj.scale;
                if (m_scale == 0)
                {
                    m_scale = 1;
                }
                if (m_check)
                {
                    value = "-" + (sum_value * m_scale).ToString();  
                }
                else
                {
                    value = (sum_value * m_scale).ToString(); 
                }
            }
            else if (m_obj.Type == "Chr")
            {
                // Chr turns each nonzero word into two byte codes, high byte first, through its
                // hex text, and a three-digit hex gets a leading zero first. Example: 0x4142 gives
                // "65 66 ", which Chr turns into "AB". A word of two hex digits or fewer adds one
                // code, unless it is "0", and ends the loop; an empty result returns "0".
                int len = m_obj.length;
                double m_scale = m_obj.scale;
                int address = 0;
                string barcode_value = "";
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    if (return_value != 0)
                    {
                        string hex_value = SysUtils.IntToHex(return_value);
                        if (hex_value.Length < 4)
                        {
                            if (hex_value.Length == 3)
                            {
                                hex_value = "0" + hex_value;
                            }
                        }
                        if (hex_value.Length > 2)
                        {
                            barcode_value = barcode_value + SysUtils.HexToInt("00" + hex_value.Substring(0, 2)) + " " + SysUtils.HexToInt("00" + hex_value.Substring(2, 2)) + " ";
                        }
                        else if (hex_value.Length < 3)
                        {
                            if (hex_value != "0")
                            {
                                barcode_value = barcode_value + SysUtils.HexToInt("00" + hex_value) + " ";
                            }
                            break;
                        }
                        // The address advances only after a nonzero word, so after a zero word the
                        // next pass reads the same port again.
                        address = address + 1; 
                    }
                }
                if (barcode_value != "")
                {
                    value = Chr(barcode_value);
                }
                else
                {
                    value = "0";
                }
                
            }
            else if (m_obj.Type == "F1")
            {
                // F1 rounds the combined integer before multiplying by scale (0 treated as 1), so
                // the scaled result itself is not rounded: 1234 with scale 0.1 gives about 123.4.
                int len = m_obj.length;
                double sum_value = 0;
                int address = 0;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                double m_scale = m_obj.scale;
                if (m_scale == 0)
                {
                    m_scale = 1;
                }
                sum_value = Math.Round(sum_value, m_obj.Round);
                value = (sum_value * m_scale).ToString();
            }
            else if(m_obj.Type == "L")
            {
                // L treats two ports as a 32-bit counter, with the high word at MIO_port and the
                // low word at MIO_port + 1, the reverse of the other types. It returns the
                // increase since the previous call, kept in long_buffer: previous 100 and now 160
                // give 60.
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                int return_value2 = 0;
                double delta_value = 0;
                int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port);
                int return_value3 = cv_IoDevice.GetPortValue(m_obj.MIO_port + 1);
                sum_value = return_value3 + (return_value << 16);
                // long_buffer 0 means no earlier reading, so the first call returns 0.
                if (m_obj.long_buffer == 0)
                {
                    delta_value = 0;
                }
                else
                {
                    delta_value = sum_value - m_obj.long_buffer;
                }
                // A negative difference becomes 4294967295 minus the previous value plus the
                // current one. Any result above 10000 is then reported as 0, so a counter that
                // falls from 100 to 40 gives 4294967235, reports 0 and restarts from 40.
                if (delta_value < 0)
                {
                    delta_value = 4294967295 - m_obj.long_buffer + sum_value;
                }
                if (delta_value > 10000)
                {
                    delta_value = 0;
                }
                double m_scale = m_obj.scale;
                if (m_scale == 0)
                {
                    m_scale = 1;
                }
                delta_value = Math.Round(delta_value, m_obj.Round);
                // Stored after the delta is taken, so the next call measures from this reading
                // even when the delta was zeroed.
                m_obj.long_buffer = sum_value;

               
                value = delta_value.ToString();
            }
            else if (m_obj.Type == "P")
            {
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                // P scales the 16-bit range onto 0 to 10 with one decimal: 32768 gives 327680 /
                // 65535 ≈ 5.00008, shown as "5".
                double temp_value = sum_value*10;
                temp_value = temp_value / 65535;
                temp_value = Math.Round(temp_value, 1);
                value = temp_value.ToString();
                
                
            }
            else if (m_obj.Type == "S")
            {
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                double m_scale = m_obj.scale; //m_obj.Scale 要再除以65535
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                // S maps the 16-bit range onto 0 to scale: 65535 with scale 100 gives 100, and
                // 32768 with scale 100 and Round 1 gives 50.
                double temp_value = sum_value * m_scale;
                temp_value = temp_value / 65535;
                temp_value = Math.Round(temp_value, m_obj.Round);
                value = temp_value.ToString();
            }
            else if (m_obj.Type == "IS")
            {
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                double m_scale = m_obj.scale; //m_obj.Scale 要再除以65535
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                // IS is the S formula rounded to a whole number, whatever Round holds.
                double temp_value = sum_value * m_scale;
                temp_value = temp_value / 65535;
                temp_value = Math.Round(temp_value, 0);
                value = temp_value.ToString();
            }
            else if (m_obj.Type == "32F")
            {
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                // 32F reinterprets the combined 32 bits as an IEEE single float. Low word 0 and
                // high word 0x3F80 give 0x3F800000, which is 1; the result is always rounded to 2
                // decimals.
                float temp_value2 = BitConverter.ToSingle(BitConverter.GetBytes(sum_value), 0);
                double temp_value = Convert.ToDouble(temp_value2);
                temp_value = Math.Round(temp_value, 2);
                value = temp_value.ToString();
            }
            else if (m_obj.Type == "M")
            {
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                double m_scale = m_obj.scale; //m_obj.Scale 要再除以65535
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                // M maps the 16-bit range times scale onto -100 to +100. With scale 1, 0 gives
                // -100, 65535 gives 100, and 32768 gives about 0.0015, shown as 0 with Round 1.
                double temp_value = sum_value * m_scale * 200;
                temp_value = (temp_value / 65535) - 100;
                temp_value = Math.Round(temp_value, m_obj.Round);
                value = temp_value.ToString();
            }
            else if (m_obj.Type == "SPE")
            {
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                int m_range = m_obj.range;
                double m_scale = m_obj.scale;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                // SPE divides by 65535 minus range and rounds to a whole number: 32500 with scale
                // 100 and range 535 gives 3250000 / 65000 = 50.
                double temp_value = sum_value * m_scale;
                temp_value = temp_value / (65535 - m_range);
                temp_value = Math.Round(temp_value, 0);
                value = temp_value.ToString();
                
            }
            else if (m_obj.Type == "Exposure")
            {
                // Exposure uses the same formula as M, with scale and Round taken from the
                // descriptor.
                double m_scale = m_obj.scale;
                int len = m_obj.length;
                int sum_value = 0;
                int address = 0;
                for (int i = 0; i < len; i++)
                {
                    int return_value = cv_IoDevice.GetPortValue(m_obj.MIO_port + address);
                    sum_value = sum_value + (return_value << (16 * i));
                    address = address + 1;
                }
                double temp_value = sum_value * m_scale * 200;
                temp_value = (temp_value / 65535) - 100;
                temp_value = Math.Round(temp_value, m_obj.Round);
                value = temp_value.ToString();
            }
            // Every branch returns through this trim, so the empty text of an unknown Type stays
            // empty.
            return SysUtils.Trim(value);
        }
        //SetLock
        public void SetPLCLock(bool m_check)
        {
            // Writes 1 for true and 0 for false to the LOCK port, logging the port's previous and
            // new values first. It writes even when the port already holds that value.
            int lockValue = 0;
            if (m_check)
            {
                lockValue = 1;
            }
            else
            {
                lockValue = 0;
            }
            int valueplc = cv_IoDevice.GetPortValue(cv_PLCLock.MIO_port);
            WriteMessageLog("鎖機訊號:" + valueplc + " > " + lockValue);
            cv_IoDevice.SetPortValue(cv_PLCLock.MIO_port, lockValue);
        }
        //確認連線狀況
        public bool GetPLCConnect()
        {
            // Reports the client's own connection flag; GetMemoryIoConnect checks device error
            // codes instead.
            return cv_IoDevice.Connected;
        }
 
        #endregion
        #region"PRIVATE FUNCTION"
        //開啟KGSMEMMORYIOSERVER
        private void OpenMemoryIOServer()
        {
            // Looks for a running process named KGSMemoryIOServer and starts the executable,
            // without a window, only when none is found. The path is relative to the working
            // directory. A start failure is caught and ignored, so construction goes on to open
            // the client anyway; disposing the Process object releases only the handle, and the
            // server keeps running.
            bool m_check = false;
            foreach (Process processList in Process.GetProcesses())
            {
                if (processList.ProcessName == "KGSMemoryIOServer")
                {
                    m_check = true;
                    break;
                }
            }
            if (!m_check)
            {
                Process my_process = new Process();
                try
                {
                    my_process.StartInfo.FileName =  "..\\..\\KGSMemoryIOServer\\bin\\KGSMemoryIOServer.exe";
                    my_process.StartInfo.CreateNoWindow = true;
                    my_process.Start();
                }
                catch (Exception)
                {

                }
                finally
                {
                    my_process.Dispose();
                    my_process = null;
                }
            }


        }

        //Number 2 Asc
        public static string Chr(string asciiCode)
        {

            // Converts space-separated decimal byte codes to text. The count comes from the
            // trimmed string, so the trailing space left by the Chr branch adds no empty token.
            // Codes outside 0 to 255 are skipped, a non-numeric token makes Convert.ToInt32 throw,
            // and ASCIIEncoding decodes bytes above 127 as '?'.
            int codeCount = asciiCode.Trim().Split(' ').Length;

            string str = "";
            for (int i = 0; i < codeCount; i++)
            {
                if (System.Convert.ToInt32(asciiCode.Split(' ')[i]) >= 0 && System.Convert.ToInt32(asciiCode.Split(' ')[i]) <= 255)
                {
                    System.Text.ASCIIEncoding asciiEncoding = new System.Text.ASCIIEncoding();
                    byte[] byteArray = new byte[] { (byte)System.Convert.ToInt32(asciiCode.Split(' ')[i]) };
                    str = str + asciiEncoding.GetString(byteArray);
                }
            }
            return str;
        }
        #endregion"PRIVATE FUNCTION"

        //PPSELECT
        public bool DoPPSelect(string m_RecipeName)
        {
            // Proceeds only when the Recipe_ShowUI port holds 202. Otherwise it sends
            // EQBASE_RECV_S10F3 with a failure text to the EQBASE channel, not this class's
            // channel, and returns false.
            int show_ui = cv_IoDevice.GetPortValue(cv_PPSelect["Recipe_ShowUI"].MIO_port);
            if (show_ui != 202)
            {
                //EQBASE 通知call QC FALSE
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""EQBASE_RECV_S10F3"">
                            <Event>
                                <MSG KGS_TYPE=""A""></MSG>
                            </Event>
                          </Message>";
                m_message.ItemsByName["MSG"].AsString = "PPID Select Fail !!";
                cv_AppEventBus.SendMessage("EQBASE", "EQBASE_RECV_S10F3", m_message);
                return false;
            }
            int RecipeNo = 0;
            bool m_check = false;
            // Finds the recipe in EqBase.RecipeList whose first descriptor's Value equals the
            // requested name. Empty recipes are skipped and the first match wins.
            foreach (KeyValuePair<int, List<PlcObj>> pair in EqBase.g_EqBase.RecipeList)
            {
                if (pair.Value.Count > 0)
                {
                    if (pair.Value[0].Value == m_RecipeName)
                    {
                        RecipeNo = pair.Key;
                        m_check = true;
                        break;
                    }
                }
            }
            // On a match, writes the recipe number, pulses Recipe_Write to 1 and back to 0, then
            // writes 202 and 210 to Recipe_Screen, waiting one second after each of the first four
            // writes; the call blocks about four seconds. Without a match, nothing is written and
            // false is returned.
            if (m_check)
            {
                //write recipe no
                cv_IoDevice.SetPortValue(cv_PPSelect["Recipe_Number"].MIO_port, RecipeNo);
                SysUtils.Sleep(1000);
                //write web write
                cv_IoDevice.SetPortValue(cv_PPSelect["Recipe_Write"].MIO_port, 1);
                SysUtils.Sleep(1000);
                cv_IoDevice.SetPortValue(cv_PPSelect["Recipe_Write"].MIO_port, 0);
                SysUtils.Sleep(1000);
                cv_IoDevice.SetPortValue(cv_PPSelect["Recipe_Screen"].MIO_port, 202);
                SysUtils.Sleep(1000);
                cv_IoDevice.SetPortValue(cv_PPSelect["Recipe_Screen"].MIO_port, 210);
            }
            return m_check;

        }

        //ATO REMOTE
        public void DoATORemote()
        {
            // Announces LOCALREMOTE 1 on the bus, holds the port at 1 for two seconds, drops it to
            // 0, then announces 0. The caller's thread blocks for those two seconds.
            DoATOREMOT("1");
            cv_IoDevice.SetPortValue(cv_ATO["LOCALREMOTE"].MIO_port, 1); 
            SysUtils.Sleep(2000);
            cv_IoDevice.SetPortValue(cv_ATO["LOCALREMOTE"].MIO_port, 0);
            DoATOREMOT("0");
        }
        private void DoATOREMOT(string m_tr)
        {
            // Sends PLC_ATO_REMOTE with the given text rather than a port reading; the DES element
            // stays empty.
            KXmlItem m_message = new KXmlItem();
            m_message.Text = @"<Message Name=""PLC_ATO_REMOTE"">
                        <Event>
                            <NAME KGS_TYPE=""A""></NAME>
                            <VALUE KGS_TYPE=""A""></VALUE>
                            <DES KGS_TYPE=""A""></DES>
                        </Event>
                    </Message>";
            m_message.ItemsByName["NAME"].AsString = cv_ATO["LOCALREMOTE"].Name;
            m_message.ItemsByName["VALUE"].AsString = m_tr;
            cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_ATO_REMOTE", m_message);
            WriteMessageLog(m_message.Text);
        }
        //Alive
        private void DoAliveWritePLC()
        {
            // Heartbeat: reads the alive port and writes it back plus one, wrapping when the
            // reading exceeds 30000. A reading of 30000 becomes 30001, and 30001 is written back
            // as 1.
            int value = cv_IoDevice.GetPortValue(cv_Alive.MIO_port);
            if (value > 30000)
            {
                value = 0;
            }
            cv_IoDevice.SetPortValue(cv_Alive.MIO_port, value + 1);
        }
        //FLOW
        public bool DoFlow()
        {
            // Returns true when any flow list, per recipe or under key 99999, holds at least one
            // descriptor; an empty dictionary gives false.
            bool isFlow = false;
            foreach (KeyValuePair<int, List<PlcObj>> pair in cv_FlowList)
            {
                if (pair.Value.Count > 0)
                {
                    isFlow = true;
                }
            }
            return isFlow;
        }
        public bool DoSpeed()
        {
            // Same test over the speed lists: true as soon as any of them is non-empty.
            bool isSpeed = false;
            foreach (KeyValuePair<int, List<PlcObj>> pair in cv_SpeedList)
            {
                if (pair.Value.Count > 0)
                {
                    isSpeed = true;
                }
            }
            return isSpeed;
        }
        private int GetMIODoubleWord(int m_Port1, int m_port2)
        {
            // Joins two ports into one 32-bit integer, with m_Port1 as the low word: 5 and 1 give
            // 5 + 65536 = 65541.
            int value = 0;
            int value1 = cv_IoDevice.GetPortValue(m_Port1);
            int value2 = cv_IoDevice.GetPortValue(m_port2);
            value = value1 + (value2 << 16);
            return value;
         }

        //ClearRoller1Value
        public void DoClearRoller1()
        {
            // Empties the cached scraper pressure so that the next reading differs and can be
            // reported again. It also blanks the matching EqBase report object when one exists.
            cv_ScraperPressure.Value = "";
            if (EqBase.g_EqBase.ReportObj.ContainsKey("PlugViaHoleScraperPressureSV"))
            {
                EqBase.g_EqBase.ReportObj["PlugViaHoleScraperPressureSV"].Value = "";
            }
        }
        //SetModbus
        private void DoSetFlowToModBus()
        {
            // Writes each flow descriptor's cached value to its ModbusPort as an integer scaled by
            // 10 to the power of Round. refValue is "1" followed by Round zeros, so Round 2 and
            // value 12.34 give 1234, and Round 0 leaves the factor at 1.
            foreach (KeyValuePair<int, List<PlcObj>> pair in cv_FlowList)
            {
                foreach (PlcObj m_obj in pair.Value)
                {
                    string refValue = "1";
                    for (int i = 0; i < m_obj.Round; i++)
                    {
                        refValue = refValue + "0";
                    }
                    double orginalValue = SysUtils.StrToDouble(m_obj.Value);
                    double newvalue = orginalValue * SysUtils.StrToInt(refValue);
                    string newvalue2 = newvalue.ToString();
                    int ensureInt = SysUtils.StrToInt(newvalue2);
                    cv_IoDevice.SetPortValue(m_obj.ModbusPort, ensureInt);
                }
            }
        }
        /// <summary>
        /// Applies the same power-of-ten scaling to every MODBUS descriptor and writes the result
        /// to its ModbusPort, changed or not.
        /// </summary>
        private void DoSetShowModBus()
        {
            foreach (PlcObj m_obj in cv_ShowModbus)
            {
                string refValue = "1";
                for (int i = 0; i < m_obj.Round; i++)
                {
                    refValue = refValue + "0";
                }
                double orginalValue = SysUtils.StrToDouble(m_obj.Value);
                double newvalue = orginalValue * SysUtils.StrToInt(refValue);
                string newvalue2 = newvalue.ToString();
                int ensureInt = SysUtils.StrToInt(newvalue2);
                cv_IoDevice.SetPortValue(m_obj.ModbusPort, ensureInt);
            }
        }
        public void DoWriteMessageLog(string m_str)
        {
            // Public entry to the logging used by the message methods, for callers outside this
            // class.
            WriteMessageLog(m_str);
        }
        public void DoThin2WritePLC()
        {
            // Scales each THIN2 value by its scale and writes it. Value is replaced by the scaled
            // text, so a caller must store a fresh raw Value before each call, as DoCountSpeed
            // does for Speed.
            foreach (KeyValuePair<string, PlcObj> pair in cv_Thin2WritePLC)
            {
                double value = SysUtils.StrToDouble(pair.Value.Value);
                double value2 = value * pair.Value.scale;

                pair.Value.Value = value2.ToString();
                // Two-word entries get the low 16 bits at MIO_port and the high 16 bits at
                // MIO_port + 1: 70000 gives 4464 and 1. Values up to 65535 are written as is, and
                // the high word is cleared.
                if (pair.Value.length == 2)
                {
                    if (SysUtils.StrToInt(pair.Value.Value) > 65535)
                    {

                        int address = (SysUtils.StrToInt(pair.Value.Value) >> 16) & 0xffff;
                        int address2 = SysUtils.StrToInt(pair.Value.Value) & 0xffff;
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port, address2);
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port + 1, address);

                    }
                    else
                    {
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port, SysUtils.StrToInt(pair.Value.Value));
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port + 1, 0);
                    }
                }
                else
                {
                    // Single-word entries pause half a second after each write, so n such entries
                    // block for n times 500 ms.
                    cv_IoDevice.SetPortValue(pair.Value.MIO_port, SysUtils.StrToInt(pair.Value.Value));
                    SysUtils.Sleep(500);
                }
            }
        }

        public void DoThin1WritePLC()
        {
            // Same scaling and word split as DoThin2WritePLC, applied to the THIN1 table and
            // without the pause after single-word writes.
            foreach (KeyValuePair<string, PlcObj> pair in cv_Thin1WritePLC)
            {
                double value = SysUtils.StrToDouble(pair.Value.Value);
                double value2 = value * pair.Value.scale;
                pair.Value.Value = value2.ToString();
                
                if (pair.Value.length == 2)
                {
                    if (SysUtils.StrToInt(pair.Value.Value) > 65535)
                    {

                        int address = (SysUtils.StrToInt(pair.Value.Value) >> 16) & 0xffff;
                        int address2 = SysUtils.StrToInt(pair.Value.Value) & 0xffff;
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port, address2);
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port + 1, address);
                    }
                    else
                    {
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port, SysUtils.StrToInt(pair.Value.Value));
                        cv_IoDevice.SetPortValue(pair.Value.MIO_port + 1, 0);
                    }
                }
                else
                {
                    cv_IoDevice.SetPortValue(pair.Value.MIO_port, SysUtils.StrToInt(pair.Value.Value));
                }
            }
        }

        public void DoCountSpeed(double m_value)
        {
            // Stores the raw speed for DoThin2WritePLC. Throws KeyNotFoundException if THIN2 has
            // no entry named Speed.
            cv_Thin2WritePLC["Speed"].Value = m_value.ToString();
 
        }

        #region "Test check"
        private void Dotestcheck()
        {
            // Reads CV_POS, CV_First2 and cv_First2Pos from the module INI, each defaulting to
            // "0".
            KIniFile testcheck = new KIniFile(Common.PATHNAME_MODULE_INI);
            CV_POS = testcheck.ReadString("COUNTPOS", "POS", "0");
            CV_First2 = testcheck.ReadString("First2", "ON/OFF", "0");
            cv_First2Pos = SysUtils.StrToInt(testcheck.ReadString("First2", "POS", "0"));
        }
        public void CheckPLCLockValue() 
        {
            // Sends the current lock reading whether or not it changed, at most four times over
            // the object's life; the fifth and later calls do nothing.
            if (LOCK_count < 4)
            {
                string value = GetPlcObjValue(cv_PLCLock);
                cv_PLCLock.Value = value;
                KXmlItem m_message = new KXmlItem();
                m_message.Text = @"<Message Name=""PLC_LOCK_VALUE"">
                            <Event>
                                <VALUE KGS_TYPE=""A""></VALUE>
                            </Event>
                        </Message>";
                m_message.ItemsByName["VALUE"].AsString = cv_PLCLock.Value;
                cv_AppEventBus.SendMessage(cv_ChannelId, "PLC_LOCK_VALUE", m_message);
                WriteMessageLog(m_message.Text);
                LOCK_count++;
            }
           
        }
#endregion

        private static FileTimeInfo GetLatestFileTimeInfo(string dir, string ext)
        {
            // Lists the files directly in dir, sorts them by last write time and returns the
            // newest, or null when there are none. OrderBy is stable, so among equal times the
            // file listed last wins.
            List<FileTimeInfo> files = new List<FileTimeInfo>();
            var minfo = new DirectoryInfo(dir);
            foreach (var m_info in minfo.GetFiles())
            {
                files.Add(new FileTimeInfo
                {
                    FileName = m_info.FullName,
                    FileWriteTime = m_info.LastWriteTime
                });
            }
            var mfile = files.OrderBy(x => x.FileWriteTime);
            return mfile.LastOrDefault();
        }

        FileSystemWatcher _watch = new FileSystemWatcher();
        FileSystemWatcher _watch2 = new FileSystemWatcher();

        /// <summary>
        /// Index of the first device with a nonzero error code found by the latest failing
        /// GetMemoryIoConnect call.
        /// </summary>
        public int errorDevice = 0;
        /// <summary>
        /// Consecutive GetMemoryIoConnect calls that found an error, held at 11 once the limit is
        /// passed.
        /// </summary>
        public int falsecount = 0;
        public bool GetMemoryIoConnect()
        {
            // Checks device error codes 0 to 9 and stops at the first nonzero one. It still
            // returns true for the first ten such calls in a row, and false from the eleventh on;
            // one call with all ten codes at 0 resets the count.
            for(int i=0;i<10;i++)
            {
                int errorCode = cv_IoDevice.GetDeviceErrorCode(i);
                if(errorCode!=0)
                {
                    errorDevice = i;
                    falsecount++;
                    if(falsecount>10)
                    {
                        falsecount = 11;
                        return false;
                    }
                    return true;
                }
            }
            falsecount = 0;
            return true;
        }
        public void RestartMemoryIo()
        {
             // Starts the server process only if none is running; the existing client is neither
             // reopened nor replaced.
             OpenMemoryIOServer() ;
        }

        public void dowritwplc_status(string x)
        {
            // Writes 1 for "remote" and 0 for "local" to port 12100, which docheckstatus reads
            // back; any other text writes nothing.
            if(x=="remote")
            {
                cv_IoDevice.SetPortValue(12100,1);
            }
            else if(x=="local")
            {
                cv_IoDevice.SetPortValue(12100, 0);
            }
        }

        public int docheckstatus()
        {
            return cv_IoDevice.GetPortValue(12100);
        }

        //setppselecton
        public void setppselecton()
        {
            // Writes 1 to the PP-SELECT_ON port when that entry was loaded, and otherwise does
            // nothing.
            if (cv_PPSelectON.ContainsKey("PP-SELECT_ON"))
            {
                cv_IoDevice.SetPortValue(cv_PPSelectON["PP-SELECT_ON"].MIO_port, 1);
            }
        }
    }
}
