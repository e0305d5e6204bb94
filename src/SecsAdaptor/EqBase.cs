/*
 * Bridges a SECS/GEM host link, a text channel to the equipment on TCP port 3002, a PLC kernel and
 * a recipe database. Host messages arrive as bus events routed by ConfigEventHandlers and are
 * rebuilt from their binary body into a KSecsMessage. Each is then answered at once, forwarded to
 * the equipment as a fixed-width @Q frame whose answer comes back as a @P frame in Rev, or parked
 * in a ticket pool until the other side replies. DoProcess runs periodically: it ages out pooled
 * requests, goes offline on link loss, opens the SECS port after a start delay and debounces the
 * PLC local/remote input. Shared state lives in cv_ReportObj, whose values feed status and event
 * reports, in the control-state fields and in the static g_EqBase, and the constructor's load
 * order matters because later steps write into dictionaries filled by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using ZALBETOR;
using KgsCommon;
using System.Net.Sockets;
using System.Net;
using System.Media;
using SecsAdaptor;
using aWBTools;
using System.Data;
using System.Data.OleDb;
using SecsAdaptor.source;
using PlcObj = SecsAdaptor.source.KPlckernel.PlcObj;

namespace SecsAdaptor
{
    /// <summary>
    /// Derives from KCommonIF, which supplies DoProcess, the cv_Cs lock, cv_AppEventBus,
    /// AddEventHandler and WriteLog used throughout; g_EqBase points to the most recently
    /// constructed instance.
    /// </summary>
    class EqBase : ZALBETOR.KCommonIF
    {

        /// <summary>
        /// Assigned first in the constructor, so code reached during construction and other modules
        /// can already reach this instance through it; a later construction replaces it.
        /// </summary>
        public static EqBase g_EqBase = null;
        private KEqKernel cv_EqKernel = null;
        private KPlckernel cv_Plckernel = null;
        /// <summary>
        /// Serial counter given a random start in the constructor and advanced by GetSerial under
        /// cv_Cs.
        /// </summary>
        private  uint cv_Serial = 0;
        private int cv_LastLampTick = 0;
        public string cv_RecipeName = "";
        /// <summary>
        /// Keeps the ServerA accept loop running; close() clears it.
        /// </summary>
        public bool recon = true;
        private TcpListener myListener;
        private TcpClient newClient;
        /// <summary>
        /// Reader over the current client's stream; Rev creates a new one on every loop pass, so
        /// any other user sees whichever client read last.
        /// </summary>
        public BinaryReader br;
        private string cv_IDCount = "";
        private string FTP_PATH = Common.PATH_MODULE_CONFIGS + @"FTP\";
        private string cv_EqpName = "";
        /// <summary>
        /// Connected equipment clients, guarded by locking the list itself. ServerA keeps at most
        /// one entry, and a Rev loop stops as soon as its client is no longer in the list.
        /// </summary>
        List<TcpClient> Tcplist = new List<TcpClient>();
        /// <summary>
        /// Set once DelaySECSOpen has opened the SECS kernel, so Open is called a single time.
        /// </summary>
        private bool cv_SECSOpen = false;
        /// <summary>
        /// Report objects from the IOLIST section of PLCIO.xml, keyed by Name. Their Value strings
        /// are what status-variable and event replies carry, and handlers write to fixed names such
        /// as ControlState, LotID or AlarmID only when that name exists.
        /// </summary>
        public Dictionary<string, PlcObj> cv_ReportObj = new Dictionary<string, PlcObj>();
        /// <summary>
        /// Alarm definitions from Alarm.xml keyed by Name; Enable is 1 when the alarm is reported
        /// to the host and is written back to the file when the host changes it.
        /// </summary>
        private Dictionary<string, AlarmClass> cv_AlarmText = new Dictionary<string, AlarmClass>();
        /// <summary>
        /// Alarms currently set, keyed by Name, so a repeated set or clear from the PLC is reported
        /// only once.
        /// </summary>
        private Dictionary<string, AlarmClass> cv_AlarmList = new Dictionary<string, AlarmClass>();
        /// <summary>
        /// Recipe number to parameter list, replaced in the constructor by the PLC kernel's
        /// PPIDLIST; element 0 of each list carries the recipe name in its Value.
        /// </summary>
        private Dictionary<int, List<PlcObj>> cv_RecipeList = new Dictionary<int, List<PlcObj>>();
        private List<PlcObj> cv_JsonRecipeLise = new List<PlcObj>();
        /// <summary>
        /// Tick of the first DelaySECSOpen call; 0 means it has not been recorded yet.
        /// </summary>
        private int cv_SECSOpenTime = 0;
        private KSecsKernel cv_SecsKernel = null;
        private KFtpClient cv_FtpClient = new KFtpClient();
        private RootObject cv_RecipeObj = new RootObject();
        private RootObject cv_RecipeObj2 = new RootObject();
        public KMemoLog cv_GeneralLog = null;
        public KMemoLog cv_EqtoeqLog = null;
        public KMemoLog cv_EqLog = null;
        protected KMemoLog cv_SecsLog = null;
        public KMemoLog cv_PlcLog = null;
        public KMemoLog cv_MoveInLog = null;
        public KMemoLog cv_MoveOutLog = null;
        SoundPlayer cv_AlarmMusic = new SoundPlayer();
        private Dictionary<string, PlcObj> cv_OCRObjList = new Dictionary<string, PlcObj>();
        private Dictionary<string, PlcObj> cv_OCRObjList2 = new Dictionary<string, PlcObj>();
        /// <summary>
        /// Objects from the REAL section of PLCIO.xml; on esDEV equipment PLC value changes are
        /// mirrored into them by name, starting at index 1.
        /// </summary>
        public List<PlcObj> a_realrecipe = new List<PlcObj>();
        /// <summary>
        /// Remembers an incoming request while its answer is awaited from the other side. Message
        /// keeps the original Tick so the late reply can be sent under it, and StartTime lets
        /// DoProcess drop entries older than ten minutes.
        /// </summary>
        public class KMessageProcessEventData
        {
            public string ChannelId;
            public string MessageId;
            public KXmlItem Message;
            public KXmlItem Reserved = null;
            public long StartTime = 0;
        }
        private KControlState cv_ControlState = KControlState.csEquipmentOffLine;
        private KEQPStatus cv_EQPStatus = KEQPStatus.esNone;
        private KEQPStatus cv_PreviousEQPStatus = KEQPStatus.esNone;
        private KLampStatus cv_LampStatus = KLampStatus.lsNone;
        private KEQControlState cv_EQControlState = KEQControlState.ecLocal;
        public KEQControlState EQControlState
        {
            get { return cv_EQControlState; }
            set { cv_EQControlState = value; }
        }
        /// <summary>
        /// Current processing step; DoChangeEQControlState reads it to decide whether the PLC may
        /// be locked when switching to remote.
        /// </summary>
        private KEQProcess cv_EQProcess = KEQProcess.epWaitBarcodeRead;
        public KEQProcess EQProcess
        {
            get { return cv_EQProcess; }
            set { cv_EQProcess = value; }
        }
        private KPosStatus cv_PosStatus = KPosStatus.psWaitOn;
        private KErrorPosStatus cv_ErrorPosStatus = KErrorPosStatus.psWaitOn;
        private MainForm.KUILevel cv_UILevel = MainForm.KUILevel.klGuest;
        private KEQType cv_EQType = KEQType.etNone;
        private KPosIni cv_PosIni = KPosIni.piNone;
        /// <summary>
        /// Requests waiting for an equipment-side reply, keyed by equipment ticket plus a function
        /// suffix and guarded by cv_Cs.
        /// </summary>
        private Dictionary<string, KMessageProcessEventData> cv_WaitEqMessageProcessPool = new Dictionary<string, KMessageProcessEventData>();
        /// <summary>
        /// Requests waiting for a host reply, keyed by SECS ticket plus a function suffix and
        /// guarded by cv_Cs.
        /// </summary>
        private Dictionary<string, KMessageProcessEventData> cv_WaitSecsMessageProcessPool = new Dictionary<string, KMessageProcessEventData>();
        private int a_NGcount = 0;
        private DateTime cv_start = DateTime.Now;
        public int dev_ProcessCheck = 0;
        public int OCR_Docheck = 0;
        private int POScount = 0;
        public int OCR_STEP = 0;
        public List<string> continue_Lotid = new List<string>();
        public List<string> continue_count = new List<string>();
        public string SontsunRName = "";
        public int error_count = 0;
        public string First_2 = "";
        public int COUNT = 0;
        public string firstLotid = "";
        public string firstCount = "";
        public List<string> cv_account = new List<string>();
        public List<string> cv_password = new List<string>();
        public int SontsunMessage = 0;
        public List<string> AlarmLog = new List<string>();
        public List<string> AlarmLog_EQ = new List<string>();
        public int POSre = 0;
        public int cv_LockValue = 0;
        public int Lock_Value = 0;
        public int RMS_error = 0;
        /// <summary>
        /// Replaced in GetEQType by the [OPC] UpdateRate ini value, whose default is also 250.
        /// </summary>
        public int opcUpdateRate = 250;
        /// <summary>
        /// Assigning a log also hands it to whichever kernels already exist; a kernel created after
        /// the assignment does not receive it from here.
        /// </summary>
        public KMemoLog GeneralLog
        {
            get { return cv_GeneralLog; }
            set
            {
                cv_GeneralLog = value;
                if (cv_EqKernel != null)
                {
                    cv_EqKernel.Log = value;
                }
                if (cv_SecsKernel != null)
                {
                    cv_SecsKernel.Log = value;
                }
            }
        }
        /// <summary>
        /// Shares cv_EqKernel.MsgLog with EqLog, so whichever of the two is assigned last is the
        /// log the equipment kernel writes messages to.
        /// </summary>
        public KMemoLog EqtoeqLog
        {
            get { return cv_EqtoeqLog; }
            set
            {
                cv_EqtoeqLog = value;
                if (cv_EqKernel != null)
                {
                    cv_EqKernel.MsgLog = value;
                }
            }
        }
        public KMemoLog EqLog
        {
            get { return cv_EqLog; }
            set
            {
                cv_EqLog = value;
                if (cv_EqKernel != null)
                {
                    cv_EqKernel.MsgLog = value;
                }
            }
        }
        public KMemoLog SecsLog
        {
            get { return cv_SecsLog; }
            set
            {
                cv_SecsLog = value;
                if (cv_SecsKernel != null)
                {
                    cv_SecsKernel.MsgLog = value;
                }
            }
        }
        public KMemoLog PlcLog
        {
            get { return cv_PlcLog; }
            set
            {
                cv_PlcLog = value;
                if (cv_Plckernel != null)
                {
                    cv_Plckernel.MsgLog = value;
                }
            }
        }
        /// <summary>
        /// Besides storing the field, forwards the log to g_EqBase.MsgMoveInLog; MoveOutLog does
        /// the same for MsgMoveOutLog.
        /// </summary>
        public KMemoLog MoveInLog
        {
            get { return cv_MoveInLog; }
            set
            {
                cv_MoveInLog = value;
                if (g_EqBase != null)
                {
                    g_EqBase.MsgMoveInLog = value;
                }
            }
        }
        public KMemoLog MoveOutLog
        {
            get { return cv_MoveOutLog; }
            set
            {
                cv_MoveOutLog = value;
                if (g_EqBase != null)
                {
                    g_EqBase.MsgMoveOutLog = value;
                }
            }
        }
        public Dictionary<string, PlcObj> ReportObj
        {
            get { return cv_ReportObj; }
            set
            {
                cv_ReportObj = value;
            }
        }
        public Dictionary<string, PlcObj> OCRObjList
        {
            get { return cv_OCRObjList; }
            set
            {
                cv_OCRObjList = value;
            }
        }
        public Dictionary<string, PlcObj> OCRObjList2
        {
            get { return cv_OCRObjList2; }
            set
            {
                cv_OCRObjList2 = value;
            }
        }
        public Dictionary<int, List<PlcObj>> RecipeList
        {
            get { return cv_RecipeList; }
            set
            {
                cv_RecipeList = value;
            }
        }
        public KControlState ControlState
        {
            get { return cv_ControlState; }
            set { cv_ControlState = value; }
        }
        public KEQPStatus EQPStatus
        {
            get { return cv_EQPStatus; }
            set { cv_EQPStatus = value; }
        }
        public List<PlcObj> JsonRecipeLise
        {
            get { return cv_JsonRecipeLise; }
            set { cv_JsonRecipeLise = value; }
        }
        public string IDCount
        {
            get { return cv_IDCount; }
            set { cv_IDCount = value; }
        }
        public MainForm.KUILevel UILevel
        {
            get { return cv_UILevel; }
            set { cv_UILevel = value; }
        }

        public KEQType EQType
        {
            get { return cv_EQType; }
            set { cv_EQType = value; }
        }
        public KPosIni PosIni
        {
            get { return cv_PosIni; }
            set { cv_PosIni = value; }
        }
        public KPlckernel Plckernel
        {
            get { return cv_Plckernel; }
            set { cv_Plckernel = value; }
        }
        public string EqpName
        {
            get { return cv_EqpName; }
            set { cv_EqpName = value; }
        }
        /// <summary>
        /// Host-link control states. GetControlStateSTR turns them into the strings 1 to 5 stored
        /// in the ControlState report object, and csNone becomes an empty string.
        /// </summary>
        public enum KControlState
        {
            csNone = 0,
            csEquipmentOffLine,
            csAttemptOnLine,
            csHOSTOffLine,
            csOnLineLocal,
            csOnLineRemote,
        }
        /// <summary>
        /// GetEQPStatusSTR maps esINIT through esALARM onto the strings 0 to 7; esNone becomes an
        /// empty string.
        /// </summary>
        public enum KEQPStatus
        {
            esNone = 0,
            esINIT,
            esIDLE,
            esSETUP,
            esREADY,
            esEXECUTING,
            esPAUSE,
            esPM,
            esALARM,
        }
        public enum KLampStatus
        {
            lsNone = 0,
            lsGreen,
            lsYellow,
            lsRed,
            lsOFF,
            lsON,
            lsFlashing,
            lsGreenON,
            lsYellowON,
            lsYellowFlashing,
        }
        /// <summary>
        /// Operator-side local/remote switch, kept apart from KControlState: it decides which
        /// online substate is entered once the host link is up.
        /// </summary>
        public enum KEQControlState
        {
            ecLocal = 0,
            ecRemote,
        }
        public enum KEQProcess
        {
            epWaitBarcodeRead = 0,
            epWaitPPDownLoad,
            epWaitPPIDCheckComplete,
            epPPSelect,
            epWaitStart,
            epStartNG,
            epProcessing,
            epDEV4Processing,
            epContinueDEV4Processing,
            epOCAPProcessing,
            eqWaitEQ2RMS,
            epProcessingNG,
            eqFlatten2Ini,
            eqRollerTest,
            eqContinueProcessing,
        }

        public enum KPosStatus
        {
            psWaitOn = 0,
            psWaitOff,
        }
        public enum KErrorPosStatus
        {
            psWaitOn = 0,
            psWaitOff,
        }
        /// <summary>
        /// Selected by the [EQTYPE] MODE number in GetEQType. The ini numbers do not follow
        /// declaration order: for example 11 selects esThin1 and 12 selects esEtching1.
        /// </summary>
        public enum KEQType
        {
            etNone = 0,
            etFirst,
            etSecond,
            esATO,
            esFlatten2,
            esRoller1,
            esThin2,
            esVCP,
            esOCRnormal,
            esFirstOCRnormal,
            esALMEX,
            esEtching1,
            esThin1,
            esAlkalineOCR,
            esSontsun,
            esDEV,
            esfirst2,
        }
        public enum KPosIni
        {
            piNone = 0,
            piReportOK,
        }
        /// <summary>
        /// Order matters here. g_EqBase is published first, handlers are registered before any
        /// kernel can raise events, PLCIO.xml is loaded before GetEQType because GetEQType writes
        /// the reader names into ReportObj, and the PLC kernel must exist before its PPIDLIST and
        /// recipe name are copied. The SECS kernel is created here but opened only later by
        /// DelaySECSOpen.
        /// </summary>
        public EqBase()
            : base()
        {
            g_EqBase = this;
            cv_ChannelId = "SecsAdaptor";
            cv_LogModule = "SecsAdaptor";
            ConfigEventHandlers();
            GetPLCIOFormXML();
            GetEQType();
            // The equipment TCP server gets its own thread because AcceptTcpClient blocks.
            Thread thread1 = new Thread(new ThreadStart(ServerA));
            thread1.Start();
            cv_EqKernel = new KEqKernel(Common.PATHNAME_MODULE_INI, "SingleEventBus");
            cv_EqKernel.Open();
            cv_SecsKernel = new KSecsKernel(Common.PATHNAME_MODULE_INI, "SECS");
            cv_Plckernel = new KPlckernel();
            // Random.Next returns a non-negative int, so the serial starts somewhere below 2^31.
            Random ser = new Random();
            cv_Serial = (uint)ser.Next();
            GetREALPLCFormXML();
            GetAlarmMSGFromXML();
            GetOCRItemFormXML();
            GetOCRItem2FormXML();
            GetAdminLISTFromXML();
            // Set only after every configuration dictionary has been filled.
            cv_Initialized = true;
            cv_RecipeList = cv_Plckernel.PPIDLIST;
            cv_RecipeName = Plckernel.cv_RecipeName;
            cv_AlarmMusic.SoundLocation = Common.PATH_MODULE_CONFIGS + "Finish.wav";
        }


        /// <summary>
        /// Stopping the listener makes a pending AcceptTcpClient throw; ServerA catches that, sees
        /// recon is false and leaves its loop. A connected client and its Rev loop are not closed
        /// here.
        /// </summary>
        public void close()
        {
            recon = false;
            myListener.Stop();
        }
        /// <summary>
        /// Accepts equipment connections on port 3002 on every local interface. Only one client is
        /// kept: a new connection closes and removes the previous one, whose Rev loop then exits on
        /// its next pass. Rev is async void and returns at its first await, so this loop goes back
        /// to accepting right away.
        /// </summary>
        private void ServerA()
        {
            IPAddress ipAddress = IPAddress.Any;
            myListener = new TcpListener(ipAddress, 3002);
            myListener.Start();
            while (recon)
            {
                try
                {
                    // Blocks until a client connects; an exception, including the one caused by
                    // close(), skips to the next pass so recon is checked again.
                    newClient = myListener.AcceptTcpClient();
                }
                catch
                {
                    continue;
                }
                // Replacing the client under the list lock keeps Rev and SendMessage from seeing
                // the list mid-change.
                lock (Tcplist)
                {
                    if (Tcplist.Count > 0)
                    {
                        Tcplist[0].Close();
                        Tcplist.RemoveAt(0);
                    }
                    Tcplist.Add(newClient);
                }
                // Rev runs synchronously up to its first await, which includes posting EQCONNECT,
                // before control returns to this loop.
                Rev(newClient);
            }
        }
        /// <summary>
        /// Tells other modules on the application bus that an equipment client has connected, with
        /// MSG set to the string true.
        /// </summary>
        private void sendconnect()
        {
            KXmlItem xml = new KXmlItem();
            xml.Text = "<Message Name=\"EQCONNECT\">" +
                            "<Event>" +
                                "<MSG KGS_TYPE=\"A\"></MSG>" +
                            "</Event>" +
                          "</Message>";
            xml.ItemsByName["MSG"].AsString = "true";
            cv_AppEventBus.SendMessage("EQBASE", "EQCONNECT", xml);
        }
        public async void Rev(TcpClient NC)
        {
            NetworkStream nsteam = null;
            byte[] data;
            int messageLength;
            sendconnect();
            messageLength = 0;

            while (true)
            {
                // Each pass yields for 10 ms before reading; ServerA's thread has no
                // synchronization context, so the rest of the loop continues on thread-pool
                // threads.
                await Task.Delay(10);
                lock (Tcplist)
                {
                    // This exit is how a replaced or closed client ends its loop.
                    if (!Tcplist.Contains(NC))
                    {
                        break;
                    }
                }
                try
                {
                    nsteam = NC.GetStream();
                    br = new BinaryReader(nsteam);
                    // A new zeroed 20000-byte buffer per pass; Read returns as soon as any bytes
                    // arrive, so one pass handles whatever one read delivered, up to that size.
                    data = new byte[20000];

                    messageLength = br.Read(data, 0, data.Length);
                    if (messageLength != 0)
                    {
                        // The whole buffer is decoded, zero tail included; splitting on NUL with
                        // empty entries removed leaves the received text as element 0, and only
                        // that element is processed. Example: receiving @PCMD,0,1234, gives
                        // sArray1[0] = @PCMD,0,1234, with field 0 = @PCMD.
                        string redata = Encoding.Default.GetString(data);

                        char[] delimiterChars = { '\0' };
                        string[] sArray1 = redata.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);
                        cv_EqKernel.writellog(sArray1[0]);

                        // The first two characters of field 0 select the frame family, and
                        // Substring(2) is the command name within it.
                        if (sArray1[0].Split(',')[0].Substring(0, 2) == "@P")
                        {
                            if (sArray1[0].Split(',')[0].Substring(2) == "CMD")
                            {
                                // Answer to a START, STOP, PAUSE, RESUME or SELECT frame from the
                                // S2F41 handler: field 1 is the equipment result and field 2 is
                                // the host ticket that was embedded in the @QCMD frame. Example:
                                // @PCMD,0,1234, sends S2F42 ack 0 for ticket 1234, while
                                // @PCMD,5,1234, sends ack 3.
                                Dictionary<string, uint> lacklist = new Dictionary<string, uint>();
                                // Ticket 0 marks a command the host did not issue, such as the one
                                // dostop sends, so no S2F42 is produced for it.
                                if (SysUtils.StrToInt(sArray1[0].Split(',')[1]) == 0 && sArray1[0].Split(',')[2] != "0")
                                {
                                    cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(sArray1[0].Split(',')[2]), 0, lacklist);
                                    if (Plckernel.cv_CENCER.ContainsKey("PP-Select Completed"))
                                    {
                                        // The PP-select completed event is raised only after a
                                        // host PP-SELECT (which set select_time to 1) and only if
                                        // the PLC already shows the completed flag as 1; clearing
                                        // select_time keeps the event from being sent twice.
                                        if (Plckernel.cv_CENCER["PP-Select Completed"].Value == "1" && select_time == 1)
                                        {
                                            select_time = 0;
                                            SendS6F11_EventReport(Plckernel.cv_CENCER["PP-Select Completed"].Svid);
                                            Plckernel.setppselecton();
                                        }
                                    }
                                    else
                                    {
                                        // Without a PP-Select Completed entry no event can be
                                        // sent, so the pending select is dropped.
                                        select_time = 0;
                                    }


                                }
                                else if (sArray1[0].Split(',')[2] != "0")
                                {
                                    select_time = 0;
                                    cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(sArray1[0].Split(',')[2]), 3, lacklist);
                                }

                                lacklist = null;

                            }
                            else if (sArray1[0].Split(',')[0].Substring(2) == "ECID")
                            {
                                // Answer to an @QECID frame from the S2F15 handler: result 0 gives
                                // S2F16 ack 0 and any other result ack 3, both under the host
                                // ticket echoed in field 2.
                                if (SysUtils.StrToInt(sArray1[0].Split(',')[1]) == 0)
                                {

                                    cv_SecsKernel.Send_S2F16(SysUtils.StrToUInt(sArray1[0].Split(',')[2]), 0);
                                }
                                else
                                {
                                    cv_SecsKernel.Send_S2F16(SysUtils.StrToUInt(sArray1[0].Split(',')[2]), 3);
                                }
                            }
                            else if (sArray1[0].Split(',')[0].Substring(2) == "TIME")
                            {
                            }
                        }
                        else if (sArray1[0].Split(',')[0].Substring(0, 2) == "@R")
                        {
                            // ONL and OFL are only acknowledged; no control state changes here.
                            if (sArray1[0].Split(',')[0].Substring(2) == "ONL")
                            {
                                SendMessage("@YONL,");

                            }
                            else if (sArray1[0].Split(',')[0].Substring(2) == "OFL")
                            {
                                SendMessage("@YOFL,");
                            }
                            else if (sArray1[0].Split(',')[0].Substring(2) == "USER")
                            {
                                // Field 1, trimmed, is the user id; the reply is sent whether or
                                // not a UserID report object exists.
                                if (ReportObj.ContainsKey("UserID"))
                                {

                                    ReportObj["UserID"].Value = sArray1[0].Split(',')[1].Trim();
                                }
                                SendMessage("@YUSER,0,");
                            }
                            else if (sArray1[0].Split(',')[0].Substring(2) == "MOIN")
                            {
                                // Field 1 is fixed width: characters 0 to 19 are the lot id and 20
                                // to 22 the panel count. Padding to 23 first keeps both Substring
                                // calls in range for short input. Example: ABC123 gives LotID
                                // ABC123 and an empty Panel; ABC123 plus 14 spaces plus 025 gives
                                // LotID ABC123 and Panel 025.
                                if (ReportObj.ContainsKey("LotID"))
                                {
                                    ReportObj["LotID"].Value = sArray1[0].Split(',')[1].PadRight(23).Substring(0, 20).Trim();
                                }
                                if (ReportObj.ContainsKey("Panel"))
                                {
                                    ReportObj["Panel"].Value = sArray1[0].Split(',')[1].PadRight(23).Substring(20, 3).Trim();
                                }
                                SendMessage("@YMOIN,0,");
                            }
                            else if (sArray1[0].Split(',')[0].Substring(2) == "ALARM")
                            {
                                // In field 1 the first five characters, trimmed, are the key into
                                // cv_AlarmText and the rest is the text sent in S5F1. Example:
                                // A0001Overheat reports the ID stored under A0001 with text
                                // Overheat. Unlike the PLC alarm path, the Enable flag is not
                                // checked here.
                                SendMessage("@YALARM,0,");
                                cv_SecsKernel.Send_S5F1_AlarmReport(true, cv_AlarmText[(sArray1[0].Split(',')[1].Substring(0, 5)).Trim()].ID, (sArray1[0].Split(',')[1]).Substring(5).Trim());
                                SendS6F11_EventReport(50);
                            }
                        }
                        redata = null;
                        delimiterChars = null;
                        sArray1 = null;

                    }
                    else
                    {
                        // A zero-length read means the peer closed: the client is removed and
                        // closed, and the Contains check ends this loop on the next pass.
                        lock (Tcplist)
                        {
                            Tcplist.Remove(NC);
                        }
                        NC.Close();
                    }
                    nsteam = null;
                    data = null;
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Writes one frame to every connected client. The list is copied under the lock so network
        /// writes happen without holding it, and a client whose write fails is skipped. The
        /// StreamWriter uses its default UTF-8 encoding and flushes at once; it is not disposed,
        /// since disposing would also close the client's stream.
        /// </summary>
        public void SendMessage(string Message)
        {

            List<TcpClient> _clients;
            lock (Tcplist)
            {
                _clients = new List<TcpClient>(Tcplist);
            }
            for (int i = 0; i < _clients.Count; i++)
            {
                try
                {
                    System.IO.StreamWriter sw = new System.IO.StreamWriter(_clients[i].GetStream()) { AutoFlush = true };
                    sw.Write(Message);
                    // Every frame actually written is copied to the equipment log, once per
                    // client.
                    cv_EqKernel.writellog(Message);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Sends event report 230 with the current report values.
        /// </summary>
        public void EDC_report()
        {
            SendS6F11_EventReport(230);
        }
        /// <summary>
        /// Fills whichever of the UserID, LotID and Panel report objects exist, sends event 201 and
        /// shows a confirmation window; f_movein does the same with event 214.
        /// </summary>
        public void movein(string userid,string lotd,string qty)
        {
            if (ReportObj.ContainsKey("UserID"))
            {

                ReportObj["UserID"].Value = userid;
            }
            if (ReportObj.ContainsKey("LotID"))
            {
                ReportObj["LotID"].Value = lotd;
            }
            if (ReportObj.ContainsKey("Panel"))
            {
                ReportObj["Panel"].Value = qty;
            }

            // The report objects are filled before the event so the report carries the new values.
            SendS6F11_EventReport(201);
            HostMsgForm2 a_msgform = new HostMsgForm2("已下達MOVEIN");
            a_msgform.Show();
        }
        public void f_movein(string userid, string lotd, string qty)
        {
            if (ReportObj.ContainsKey("UserID"))
            {

                ReportObj["UserID"].Value = userid;
            }
            if (ReportObj.ContainsKey("LotID"))
            {
                ReportObj["LotID"].Value = lotd;
            }
            if (ReportObj.ContainsKey("Panel"))
            {
                ReportObj["Panel"].Value = qty;
            }

            SendS6F11_EventReport(214);
            HostMsgForm2 a_msgform = new HostMsgForm2("已下達初片MOVEIN");
            a_msgform.Show();
        }
        /// <summary>
        /// Maps bus message IDs to handlers. Request and reply of one exchange share a handler
        /// (EQ_ON_LINE_REQUEST with S1F2_Recv, DATE_TIME_REQUEST with S2F18, S7F23 with
        /// FORMATTED_PROCESS_PROGRAM_SEND_ACK); the handler branches on m_MessageId and pairs the
        /// two halves through a ticket pool.
        /// </summary>
        private void ConfigEventHandlers()
        {
            AddEventHandler("EQ_KERNEL_CONNECTED", Process_Initialize);
            AddEventHandler("EQ_ON_LINE_REQUEST", Process_EqOnlineRequest);
            AddEventHandler("S1F2_Recv", Process_EqOnlineRequest);
            AddEventHandler("EQ_EVENT_REPORT", Process_EqEventReport);
            AddEventHandler("PLC_ALARM_VALUE", Process_EqAlarmReport);
            AddEventHandler("DATE_TIME_REQUEST", Process_EqDateTimeRequest);
            AddEventHandler("S2F18", Process_EqDateTimeRequest);

            AddEventHandler("S1F15", Process_S1F15_HostRequestOffline);
            AddEventHandler("S1F17", Process_S1F17_HostRequestOnline);
            AddEventHandler("S1F3", Process_S1F3_HostStatusVariableRequest);
            AddEventHandler("S6F15", Process_S6F15_HostEventReportRequest);
            AddEventHandler("S6F19", Process_S6F19_IndividualReportRequest);
            AddEventHandler("S7F23", Process_S7F23_HostFormattedProcessProgramSend);
            AddEventHandler("FORMATTED_PROCESS_PROGRAM_SEND_ACK", Process_S7F23_HostFormattedProcessProgramSend);
            AddEventHandler("S7F25", Process_S7F25_HostFormattedProcessProgramRequest);
            AddEventHandler("S2F13", Process_S2F13_EquipmentConstantRequest);
            AddEventHandler("S2F15", Process_S2F15_NewEquipmentConstantRequest);
            AddEventHandler("S2F29", Process_S2F29_EquipmentConstantInfoRequest);
            AddEventHandler("S2F41", Process_S2F41_HostCommandSend);
            AddEventHandler("S10F3", Process_S10F3_F5_TerminalDisplay);
            AddEventHandler("S10F5", Process_S10F3_F5_TerminalDisplay);
            AddEventHandler("S5F3", Process_S5F3_HostEnableDisableAlarm);
            AddEventHandler("S5F5", Process_S5F5_HostListAlarmRequest);
            AddEventHandler("S5F7", Process_S5F7_HostListEnabledAlarmRequest);
            AddEventHandler("PLC_VALUE", Process_PLCValeChangeReport);
        }
        /// <summary>
        /// Parks a request until a host reply carrying the given SECS ticket arrives. The key is
        /// ticket_function, so two handlers using the same ticket number do not collide; an
        /// existing entry with the same key is overwritten after a warning is logged. The Tick
        /// logged as EQ is the parked request's own ticket.
        /// </summary>
        private void AddToWaitSecsMessageProcessPool(string m_SecsTicket, string m_FunctionName, KMessageProcessEventData m_Event)
        {
            m_SecsTicket = m_SecsTicket + "_" + m_FunctionName;
            string eqticket = "";
            if (m_Event.Message.IsItemExist("Tick"))
            {
                eqticket = m_Event.Message.ItemsByName["Tick"].AsString;
            }
            WriteLog("");
            WriteLog("[WaitSecsMessageProcessPool] Add " + m_Event.MessageId + ". SECS[" + m_SecsTicket + "][" + SysUtils.IntToHex(SysUtils.StrToUInt(m_SecsTicket), 8) + "]. EQ[" + eqticket + "].");
            // cv_Cs is released after the try/catch rather than in finally; the empty catch makes
            // sure Leave is still reached if the dictionary work throws.
            cv_Cs.Enter();
            try
            {
                if (cv_WaitSecsMessageProcessPool.ContainsKey(m_SecsTicket))
                {
                    WriteLog("[WaitSecsMessageProcessPool] Warning! Ticket [" + m_SecsTicket + "] Exist!");
                }
                cv_WaitSecsMessageProcessPool[m_SecsTicket] = m_Event;
            }
            catch
            {
            }
            cv_Cs.Leave();
        }
        /// <summary>
        /// Returns and removes the parked request for ticket_function, or null when none waits, for
        /// example after DoProcess aged it out or when the reply answers a request that was never
        /// parked.
        /// </summary>
        private KMessageProcessEventData RemoveFromWaitSecsMessageProcessPool(string m_SecsTicket, string m_FunctionName)
        {
            m_SecsTicket = m_SecsTicket + "_" + m_FunctionName;
            KMessageProcessEventData retObj = null;
            cv_Cs.Enter();
            try
            {
                if (cv_WaitSecsMessageProcessPool.ContainsKey(m_SecsTicket))
                {
                    retObj = cv_WaitSecsMessageProcessPool[m_SecsTicket];
                    cv_WaitSecsMessageProcessPool.Remove(m_SecsTicket);
                    string eqticket = "";
                    if (retObj.Message.IsItemExist("Tick"))
                    {
                        eqticket = retObj.Message.ItemsByName["Tick"].AsString;
                    }
                    WriteLog("");
                    WriteLog("[WaitSecsMessageProcessPool] Remove " + retObj.MessageId + ". SECS[" + m_SecsTicket + "][" + SysUtils.IntToHex(SysUtils.StrToUInt(m_SecsTicket), 8) + "]. EQ[" + eqticket + "].");
                }
            }
            catch
            {
            }
            cv_Cs.Leave();
            return retObj;
        }
        /// <summary>
        /// Same as the SECS pool but keyed by the equipment-side ticket; here the parked message's
        /// Tick is the host's SECS ticket, which the late reply to the host needs.
        /// </summary>
        private void AddToWaitEqMessageProcessPool(string m_EqTicket, string m_FunctionName, KMessageProcessEventData m_Event)
        {
            m_EqTicket = m_EqTicket + "_" + m_FunctionName;
            string secsticket = "";
            if (m_Event.Message.IsItemExist("Tick"))
            {
                secsticket = m_Event.Message.ItemsByName["Tick"].AsString;
            }
            WriteLog("");
            WriteLog("[WaitEqMessageProcessPool] Add " + m_Event.MessageId + ". SECS[" + secsticket + "][" + SysUtils.IntToHex(SysUtils.StrToUInt(secsticket), 8) + "]. EQ[" + m_EqTicket + "].");
            cv_Cs.Enter();
            try
            {
                if (cv_WaitEqMessageProcessPool.ContainsKey(m_EqTicket))
                {
                    WriteLog("[WaitEqMessageProcessPool] Warning! Ticket [" + m_EqTicket + "] Exist!");
                }
                cv_WaitEqMessageProcessPool[m_EqTicket] = m_Event;
            }
            catch
            {
            }
            cv_Cs.Leave();
        }
        /// <summary>
        /// Equipment-side counterpart of RemoveFromWaitSecsMessageProcessPool, with the same null
        /// result when nothing is parked under the key.
        /// </summary>
        private KMessageProcessEventData RemoveFromWaitEqMessageProcessPool(string m_EqTicket, string m_FunctionName)
        {
            m_EqTicket = m_EqTicket + "_" + m_FunctionName;
            KMessageProcessEventData retObj = null;
            cv_Cs.Enter();
            try
            {
                if (cv_WaitEqMessageProcessPool.ContainsKey(m_EqTicket))
                {
                    retObj = cv_WaitEqMessageProcessPool[m_EqTicket];
                    cv_WaitEqMessageProcessPool.Remove(m_EqTicket);
                    string secsticket = "";
                    if (retObj.Message.IsItemExist("Tick"))
                    {
                        secsticket = retObj.Message.ItemsByName["Tick"].AsString;
                    }
                    WriteLog("");
                    WriteLog("[WaitEqMessageProcessPool] Remove " + retObj.MessageId + ". SECS[" + secsticket + "][" + SysUtils.IntToHex(SysUtils.StrToUInt(secsticket), 8) + "]. EQ[" + m_EqTicket + "].");
                }
            }
            catch
            {
            }
            cv_Cs.Leave();
            return retObj;
        }
        /// <summary>
        /// Tick of the last pool sweep; it starts at 0 so an early DoProcess pass sweeps.
        /// </summary>
        long cv_PoolObjsCheckStartTime = 0;
        /// <summary>
        /// Periodic pass inherited from KCommonIF. At most once per 60000 ms it drops pooled
        /// requests older than ten minutes; then, on every pass, it checks for link loss, runs the
        /// process step, opens SECS after the start delay and debounces the PLC local/remote input.
        /// </summary>
        protected override void DoProcess()
        {
            base.DoProcess();
            long checkpointtime = GetTickCount();
            long timeelapsed = checkpointtime - cv_PoolObjsCheckStartTime;
            // A negative difference means the tick counter wrapped or restarted; resetting the
            // base to 0 makes the next pass measure from zero and sweep.
            if (timeelapsed < 0)
            {
                cv_PoolObjsCheckStartTime = 0;
            }
            if (timeelapsed >= 60000)
            {
                cv_PoolObjsCheckStartTime = checkpointtime;
                List<string> removekeyList = new List<string>();
                cv_Cs.Enter();
                try
                {
                    // Keys are collected first and removed afterwards because a Dictionary cannot
                    // be changed while it is enumerated. Example: an entry started at tick 1000 is
                    // removed on the first sweep at or after tick 601000.
                    foreach (KeyValuePair<string, KMessageProcessEventData> item in cv_WaitEqMessageProcessPool)
                    {
                        timeelapsed = checkpointtime - item.Value.StartTime;
                        // A start time later than now means the tick wrapped; the entry is
                        // re-based to 0 and measured against that on the next sweep.
                        if (timeelapsed < 0)
                        {
                            item.Value.StartTime = 0;
                            continue;
                        }
                        if (timeelapsed >= 10 * 60 * 1000)
                        {
                            removekeyList.Add(item.Key);
                        }
                    }
                    if (removekeyList.Count > 0)
                    {
                        foreach (string item in removekeyList)
                        {
                            cv_WaitEqMessageProcessPool.Remove(item);
                        }
                    }
                    removekeyList.Clear();
                    foreach (KeyValuePair<string, KMessageProcessEventData> item in cv_WaitSecsMessageProcessPool)
                    {
                        timeelapsed = checkpointtime - item.Value.StartTime;
                        if (timeelapsed < 0)
                        {
                            item.Value.StartTime = 0;
                            continue;
                        }
                        if (timeelapsed >= 10 * 60 * 1000)
                        {
                            removekeyList.Add(item.Key);
                        }
                    }
                    if (removekeyList.Count > 0)
                    {
                        foreach (string item in removekeyList)
                        {
                            cv_WaitSecsMessageProcessPool.Remove(item);
                        }
                    }
                }
                catch
                {
                }
                cv_Cs.Leave();
            }


            // These run on every pass, not only on sweep passes.
            DoDisconndChangeOffline();
            DoEQProcess();
            DelaySECSOpen();
            DoCheckStatus();
        }

        private void DoEQProcess()
        {
            if (cv_EQProcess == KEQProcess.epWaitBarcodeRead)
            {
            }
            else if (cv_EQProcess == KEQProcess.epWaitPPDownLoad)
            {
            }
            else if (cv_EQProcess == KEQProcess.epWaitPPIDCheckComplete)
            {
            }
            else if (cv_EQProcess == KEQProcess.epProcessing)
            {
            }
        }

        /// <summary>
        /// When the equipment kernel reports it is connected, asks it for status variables with an
        /// empty SVID list.
        /// </summary>
        private void Process_Initialize(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {

            if (m_MessageId == "EQ_KERNEL_CONNECTED")
            {
                List<uint> m_svidList = new List<uint>();
                cv_EqKernel.Send_HOST_REQUEST_STATUS_VARIABLE(m_svidList);
            }
        }


        /// <summary>
        /// Answers a host status-variable request. A list of U4 SVIDs is read from the body; an
        /// empty list is answered with every SVID in cv_ReportObj, in dictionary order. A body that
        /// is not a list gets no reply.
        /// </summary>
        private void Process_S1F3_HostStatusVariableRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S1F3")
                {

                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        // The Binary item carries the raw SECS body; its ItemNumber is passed as
                        // the number of bytes to write before the stream is parsed.
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        if (secsmsg.RootItem.ItemType == KSecsItemType.stLIST)
                        {
                            List<uint> m_svidList = new List<uint>();
                            for (int i = 0; i < secsmsg.RootItem.ItemNumber; i++)
                            {
                                m_svidList.Add(secsmsg.RootItem.Items[i].AsU4);
                            }
                            if (m_svidList.Count == 0)
                            {
                                foreach (KeyValuePair<string, PlcObj> item in cv_ReportObj)
                                {
                                    m_svidList.Add(item.Value.Svid);
                                }
                            }

                            SendS1F4_StatusVariableReply(SysUtils.StrToUInt(tick), m_svidList);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads a single U4 CEID from the body and answers with S6F16 data for that event under
        /// the host's ticket.
        /// </summary>
        private void Process_S6F15_HostEventReportRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S6F15")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(objEvent.Message.ItemsByName["Binary"].GetRawData(), objEvent.Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        uint ceid = secsmsg.RootItem.AsU4;
                        SendS6F16_EventReport(SysUtils.StrToUInt(tick), ceid);
                    }
                }
            }
        }

        /// <summary>
        /// Reads a single U4 report ID from the body and answers with S6F20 data for that report
        /// under the host's ticket.
        /// </summary>
        private void Process_S6F19_IndividualReportRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S6F19")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(objEvent.Message.ItemsByName["Binary"].GetRawData(), objEvent.Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        uint rptid = secsmsg.RootItem.AsU4;
                        SendS6F20_IndividualReportData(SysUtils.StrToUInt(tick), rptid);
                    }
                }
            }
        }
        private void Process_S7F23_HostFormattedProcessProgramSend(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S7F23")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        KSecsItem formattedProcessProgramDatas = secsmsg.RootItem.ItemsByName["LIST"];
                        int formattedProcessProgramDatalen = formattedProcessProgramDatas.ItemNumber;
                        // More than four entries in the LIST item gets S9F7, and nothing is stored
                        // or forwarded.
                        if (formattedProcessProgramDatalen > 4)//最大數量
                        {
                            cv_SecsKernel.Send_S9F7_IllegalData();
                            return;
                        }
                        if (secsmsg.RootItem.ItemType == KSecsItemType.stLIST)
                        {
                            string ppid = SysUtils.Trim(secsmsg.RootItem.ItemsByName["PPID"].AsString);
                            List<KEqKernel.FormatedRecipeParam> prcmds = new List<KEqKernel.FormatedRecipeParam>();
                            KSecsItem processcmds = secsmsg.RootItem.ItemsByName["ProcessCommandList"];
                            for (int cmdindex = 0; cmdindex < processcmds.ItemNumber; cmdindex++)
                            {
                                // Each process command becomes one FormatedRecipeParam: CCODE is
                                // its code and every parameter, trimmed, is appended in order.
                                // RecipeSET uses ParamList[0] as a column name and ParamList[3] as
                                // the value, so each command needs at least four parameters.
                                KEqKernel.FormatedRecipeParam procmd = new KEqKernel.FormatedRecipeParam();
                                KSecsItem processcmd = processcmds.Items[cmdindex];
                                KSecsItem paramList = processcmd.ItemsByName["ParamList"];
                                int paramListItemNumber = paramList.ItemNumber;
                                procmd.CCode = SysUtils.Trim(processcmd.ItemsByName["CCODE"].AsString);
                                for (int paramindex = 0; paramindex < paramListItemNumber; paramindex++)
                                {
                                    procmd.ParamList.Add(SysUtils.Trim(paramList.Items[paramindex].AsString));
                                }
                                prcmds.Add(procmd);

                            }
                            // The database store happens first; its result, 0 stored or 3 failed,
                            // is what the immediate S7F24 carries.
                            int Ack = RecipeSET(ppid, prcmds);
                            g_EqBase.SendMessage("@QDBUP,");
                            string RecipeStr = cv_EqKernel.Send_FORMATTED_PROCESS_PROGRAM_SEND(ppid, prcmds);
                            // Parked under the ticket string returned by the equipment kernel,
                            // which the acknowledgement branch below receives as its Tick.
                            AddToWaitEqMessageProcessPool(RecipeStr, Common.__FUNC__[1], objEvent);
                            cv_SecsKernel.Send_S7F24_FormattedProcessProgramAck(SysUtils.StrToUInt(tick), Ack);
                        }
                    }
                }
                else if (m_MessageId == "FORMATTED_PROCESS_PROGRAM_SEND_ACK")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = RemoveFromWaitEqMessageProcessPool(tick, Common.__FUNC__[1]);
                    if (objEvent != null)
                    {
                        // Ack comes from the equipment kernel's reply; OtickId is the host ticket
                        // saved with the parked S7F23.
                        int ACK = SysUtils.StrToInt(m_Message.ItemsByName["Ack"].AsString);
                        uint OtickId = SysUtils.StrToUInt(objEvent.Message.ItemsByName["Tick"].AsString);
                        cv_SecsKernel.Send_S7F24_FormattedProcessProgramAck(OtickId, ACK);
                    }

                }


            }
        }

        /// <summary>
        /// Answers a host recipe upload. The PPID is compared with the Serial_Number values in the
        /// database; a known PPID gets its body from GetPPIDBodyToList, while an unknown one is
        /// answered with the same message and an empty parameter list.
        /// </summary>
        private void Process_S7F25_HostFormattedProcessProgramRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S7F25")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        string PPID = SysUtils.Trim(secsmsg.RootItem.AsString);
                        List<KEqKernel.FormatedRecipeParam> ProcessPPids = new List<KEqKernel.FormatedRecipeParam>();
                        List<string> ppid_list = new List<string>();
                        accppidlist(ppid_list);
                        int i = 0;
                        foreach (string item in ppid_list)
                        {
                            if (item == PPID)
                            {
                                // 2 marks the PPID as found in the database list.
                                i = 2;
                                break;
                            }
                        }
                        if (i == 2)
                        {
                            ProcessPPids = GetPPIDBodyToList(PPID);
                            cv_SecsKernel.Send_S7F26_FormattedProcessProgramData(SysUtils.StrToUInt(tick), PPID, ProcessPPids);
                        }
                        else if (i == 1)
                        {
                            cv_SecsKernel.Send_S7F26_FormattedProcessProgramData(SysUtils.StrToUInt(tick), PPID, ProcessPPids);
                        }
                        else
                        {
                            cv_SecsKernel.Send_S7F26_FormattedProcessProgramData(SysUtils.StrToUInt(tick), PPID, ProcessPPids);
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Answers an ECID namelist request through S2F30; an empty request list means every ECID
        /// known to Plckernel.cv_ECID, in dictionary order.
        /// </summary>
        private void Process_S2F29_EquipmentConstantInfoRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S2F29")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        if (secsmsg.RootItem.ItemType == KSecsItemType.stLIST)
                        {
                            List<uint> m_ecidList = new List<uint>();
                            for (int i = 0; i < secsmsg.RootItem.ItemNumber; i++)
                            {
                                m_ecidList.Add(secsmsg.RootItem.Items[i].AsU4);
                            }

                            if (m_ecidList.Count == 0)
                            {
                                foreach (KeyValuePair<string, PlcObj> item in Plckernel.cv_ECID)
                                {
                                    m_ecidList.Add(item.Value.Svid);
                                }
                            }
                            cv_SecsKernel.Send_S2F30(SysUtils.StrToUInt(tick), m_ecidList);

                        }
                    }
                }


            }
        }

        private void Process_S2F15_NewEquipmentConstantRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S2F15")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        if (secsmsg.RootItem.ItemType == KSecsItemType.stLIST)
                        {
                            KSecsItem ecidValues = secsmsg.RootItem.ItemsByName["LISTs"];
                            int ecidValueCount = ecidValues.ItemNumber;
                            int count = 0;
                            string sendstr = "";
                            int ecidCount = 0;
                            for (int ecidindex = 0; ecidindex < ecidValueCount; ecidindex++)
                            {
                                // count rises for every ECID and falls back when it is found, so
                                // it ends at 0 only when all matched. Example: ECIDs 5 and 99 with
                                // only 5 known leave count at 1.
                                count++;
                                KSecsItem ecidValue = ecidValues.Items[ecidindex];
                                uint ecid = ecidValue.ItemsByName["ECID"].AsU4;
                                string ecv = SysUtils.Trim(ecidValue.ItemsByName["ECV"].AsString);
                                foreach (KeyValuePair<string, PlcObj> item in cv_Plckernel.cv_ECID)
                                {
                                    if (item.Value.Svid == ecid)
                                    {
                                        count--;
                                        ecidCount++;
                                        // Each entry is the PLC socket address padded to 5
                                        // characters and the value padded to 6; longer values are
                                        // not cut. Example: address D100 with value 12 adds D100
                                        // and one space, then 12 and four spaces.
                                        sendstr = sendstr + item.Value.Sokit_adress.PadRight(5, ' ') + ecv.PadRight(6, ' ');
                                        break;
                                    }
                                }
                            }
                            if (count == 0)
                            {
                                // The matched count, padded to 3, leads the frame. Example: two
                                // entries give @QECID,2 plus two spaces, then both entries, then
                                // the host ticket between commas.
                                sendstr = ecidCount.ToString().PadRight(3, ' ') + sendstr;
                                SendMessage("@QECID," + sendstr + "," + tick + ",");
                            }
                            else
                            {
                                cv_SecsKernel.Send_S2F16(SysUtils.StrToUInt(tick), 1);
                            }
                        }


                    }
                }
            }
        }

        /// <summary>
        /// Answers current values of the requested ECIDs through S2F14; an empty list means every
        /// ECID in Plckernel.cv_ECID.
        /// </summary>
        private void Process_S2F13_EquipmentConstantRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S2F13")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        if (secsmsg.RootItem.ItemType == KSecsItemType.stLIST)
                        {
                            List<uint> m_ecidList = new List<uint>();
                            for (int i = 0; i < secsmsg.RootItem.ItemNumber; i++)
                            {
                                m_ecidList.Add(secsmsg.RootItem.Items[i].AsU4);
                            }
                            if (m_ecidList.Count == 0)
                            {
                                foreach (KeyValuePair<string, PlcObj> item in Plckernel.cv_ECID)
                                {
                                    m_ecidList.Add(item.Value.Svid);
                                }
                            }
                            cv_SecsKernel.Send_S2F14(SysUtils.StrToUInt(tick), m_ecidList);

                        }
                    }
                }


            }
        }

        private void Process_S2F41_HostCommandSend(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {

            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S2F41")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        KSecsItem processParameters = secsmsg.RootItem.ItemsByName["LIST"];
                        int length2 = processParameters.ItemNumber;
                        // More than two entries in the LIST item gets S9F7 before the command is
                        // read.
                        if (length2 > 2)//最大數量
                        {
                            cv_SecsKernel.Send_S9F7_IllegalData();
                            return;
                        }
                        string rcmd = SysUtils.Trim(secsmsg.RootItem.ItemsByName["RCMD"].AsString);
                        Dictionary<string, string> paramList = new Dictionary<string, string>();
                        KSecsItem obj02 = secsmsg.RootItem.ItemsByName["ParamList"];
                        for (int i = 0; i < obj02.ItemNumber; i++)
                        {
                            KSecsItem obj03 = obj02.Items[i];
                            // Each parameter is a two-item list of name then value; a repeated
                            // name keeps its last value.
                            string name = SysUtils.Trim(obj03.Items[0].AsString);
                            string value = SysUtils.Trim(obj03.Items[1].AsString);
                            paramList[name] = value;
                        }
                        // Allowed commands mapped to the parameter names each must carry; a
                        // command with an empty set must carry no parameters. On etFirst and
                        // esFirstOCRnormal equipment PP-DOWNLOAD also requires PPID2.
                        Dictionary<string, Set<string>> RCMDs = new Dictionary<string, Set<string>>();
                        RCMDs["LOCAL"] = new Set<string>();
                        RCMDs["REMOTE"] = new Set<string>();
                        RCMDs["START-LAST"] = new Set<string>();
                        RCMDs["START"] = new Set<string>();
                        RCMDs["STOP"] = new Set<string>();
                        RCMDs["PAUSE"] = new Set<string>();
                        RCMDs["RESUME"] = new Set<string>();
                        RCMDs["PP-SELECT"] = new Set<string>();
                        RCMDs["PP-SELECT"].Add("PPID");
                        RCMDs["PP-SELECT"].Add("LOTID");
                        RCMDs["PP-SELECT"].Add("PANEL");
                        RCMDs["BATCH-START"] = new Set<string>();
                        if (cv_EQType == KEQType.etFirst || cv_EQType == KEQType.esFirstOCRnormal)
                        {
                            RCMDs["PP-DOWNLOAD"] = new Set<string>();
                            RCMDs["PP-DOWNLOAD"].Add("PPID");
                            RCMDs["PP-DOWNLOAD"].Add("PPID2");
                            RCMDs["LOT_INFO"] = new Set<string>();
                            RCMDs["LOT_INFO"].Add("PPID");
                            RCMDs["USER_INFO"] = new Set<string>();
                            RCMDs["USER_INFO"].Add("RESULT");
                            RCMDs["USER_INFO"].Add("GROUP");
                            RCMDs["boxFail"] = new Set<string>();
                        }
                        else
                        {
                            RCMDs["PP-DOWNLOAD"] = new Set<string>();
                            RCMDs["PP-DOWNLOAD"].Add("PPID");
                            RCMDs["LOT_INFO"] = new Set<string>();
                            RCMDs["LOT_INFO"].Add("PPID");
                            RCMDs["USER_INFO"] = new Set<string>();
                            RCMDs["USER_INFO"].Add("RESULT");
                            RCMDs["USER_INFO"].Add("GROUP");
                            RCMDs["boxFail"] = new Set<string>();
                        }
                        RCMDs["PP-DOWNLOAD-NG"] = new Set<string>();
                        RCMDs["PP-DOWNLOAD-NG"].Add("PPID");
                        RCMDs["PP-DOWNLOAD-NOPPCUI"] = new Set<string>();
                        RCMDs["PP-DOWNLOAD-NOPPCUI"].Add("PPID");
                        RCMDs["START-NG"] = new Set<string>();
                        RCMDs["BATCH-START-NG"] = new Set<string>();
                        RCMDs["DOWNLOAD-TRIGGER"] = new Set<string>();
                        RCMDs["DOWNLOAD-TRIGGER"].Add("Flag");
                        RCMDs["PASS"] = new Set<string>();
                        RCMDs["PASSNG"] = new Set<string>();
                        Dictionary<string, uint> lacklist = new Dictionary<string, uint>();
                        // Order of checks: an unknown RCMD gets ack 1; a required name that is
                        // absent gets ack 3 with that name flagged 1; otherwise any name outside
                        // the set gets ack 3 flagged 2. Example: PP-SELECT with only PPID and
                        // LOTID fails with PANEL flagged 1; all three plus FOO fails with FOO
                        // flagged 2.
                        if (RCMDs.ContainsKey(rcmd))
                        {
                            Set<string> paramList2 = RCMDs[rcmd];

                            // Set<string> enumerates as KeyValuePair<string, bool> and is probed
                            // with ContainsKey.
                            foreach (KeyValuePair<string, bool> item3 in paramList2)
                            {
                                if (!paramList.ContainsKey(item3.Key))
                                {
                                    lacklist[item3.Key] = 1;
                                }
                            }
                            if (lacklist.Count == 0)
                            {
                                foreach (KeyValuePair<string, string> item3 in paramList)
                                {
                                    if (!paramList2.ContainsKey(item3.Key))
                                    {
                                        lacklist[item3.Key] = 2;
                                    }
                                }
                                if (lacklist.Count > 0)
                                {
                                    cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 3, lacklist);
                                    return;
                                }
                            }
                            else
                            {
                                cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 3, lacklist);
                                return;
                            }
                        }
                        else
                        {
                            cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 1, lacklist);//unrecognized RCMD
                            return;
                        }
                        // LOCAL and REMOTE change the control state with m_Send true, so the
                        // online substate event is sent too, followed by ack 0.
                        if (rcmd == "LOCAL")
                        {
                            DoChangeEQControlState(KEQControlState.ecLocal, true);
                            cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 0, lacklist);
                                                  
                        }
                        else if (rcmd == "REMOTE")
                        {
                            DoChangeEQControlState(KEQControlState.ecRemote, true);
                            cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 0, lacklist);
                            
                        }
                        else if (rcmd == "START")
                        {
                            // Clearing select_time keeps a @PCMD reply to this command from
                            // raising the PP-select completed event. The frame is the keyword
                            // padded to six characters and 43 blanks, the same width as the PPID,
                            // lot and panel fields of SELECT (20 + 20 + 3), then the host ticket
                            // for the later S2F42.
                            select_time = 0;
                            SendMessage("@QCMD,START " + "".PadRight(43, ' ') + "," + tick + ",");

                        }
                        else if (rcmd == "STOP")
                        {
                            select_time = 0;
                            SendMessage("@QCMD,STOP  " + "".PadRight(43, ' ') + "," + tick + ",");
                        }
                        else if (rcmd == "PAUSE")
                        {
                            select_time = 0;
                            SendMessage("@QCMD,PAUSE " + "".PadRight(43, ' ') + "," + tick + ",");
                        }
                        else if (rcmd == "RESUME")
                        {
                            select_time = 0;
                            SendMessage("@QCMD,RESUME" + "".PadRight(43, ' ') + "," + tick + ",");
                        }
                        else if (rcmd == "PP-SELECT")
                        {
                            // The required-name check above guarantees LOTID and PANEL exist
                            // whenever PPID does.
                            if (paramList.ContainsKey("PPID"))
                            {
                                string ppidname = paramList["PPID"];
                                string lotid = paramList["LOTID"];
                                string panel = paramList["PANEL"];
                                List<string> ppid_list = new List<string>();
                                accppidlist(ppid_list);
                                int i = 0;
                                // SELECT goes to the equipment only when the PPID is a
                                // Serial_Number in the recipe database: keyword, PPID padded to
                                // 20, lot id padded to 20, panel padded to 3, then the ticket. An
                                // unknown PPID gets S2F42 ack 2 at once.
                                foreach (string item in ppid_list)
                                {
                                    if (item == ppidname)
                                    {
                                        SendMessage("@QCMD,SELECT" + ppidname.PadRight(20, ' ') + lotid.PadRight(20, ' ') + panel.PadRight(3, ' ') + "," + tick + ",");
                                        i++;
                                        break;
                                    }
                                }
                                if(i==0)
                                {
                                    cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 2, lacklist);
                                }
                                // Set even when the PPID was unknown; it stays 1 until a @PCMD
                                // reply with a nonzero ticket or another START, STOP, PAUSE or
                                // RESUME clears it.
                                select_time = 1;

                            }
                        }
                        else
                        {
                            // The remaining valid commands, such as PP-DOWNLOAD, LOT_INFO,
                            // USER_INFO or PASS, are only acknowledged with 0 here.
                            cv_SecsKernel.Send_S2F42_RemoteCommandReply(SysUtils.StrToUInt(tick), 0, lacklist);
                        }

                    }
                }
            }
        }

        /// <summary>
        /// Shows host terminal text. For S10F3 the ack and event 30 go out first, then text over
        /// 31000 characters gets S9F11, otherwise it is posted to the application bus as
        /// EQBASE_RECV_S10F3. For S10F5 more than two TEXTLIST entries gets S9F7 before any ack;
        /// otherwise the ack is sent and all lines are posted together as EQBASE_RECV_S10F5.
        /// </summary>
        private void Process_S10F3_F5_TerminalDisplay(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S10F3")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    cv_SecsKernel.Send_S10F4_TerminalDisplaySingleAck(SysUtils.StrToUInt(tick), 0);
                    SendS6F11_EventReport(30);

                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        List<string> m_texts = new List<string>();
                        uint TID = secsmsg.RootItem.ItemsByName["TID"].AsByte;
                        m_texts.Add(SysUtils.Trim(secsmsg.RootItem.ItemsByName["TEXT"].AsString));
                        string msgtext = SysUtils.Trim(secsmsg.RootItem.ItemsByName["TEXT"].AsString);
                        if (msgtext.Length > 31000)//最大數量
                        {
                            // S10F4 has already been sent at this point, so an oversized text
                            // receives both the ack and S9F11.
                            cv_SecsKernel.Send_S9F11_DataTooLong();

                            return;
                        }
                        KXmlItem msg = new KXmlItem();
                        msg.Text = "<Message Name=\"EQBASE_RECV_S10F3\">" +
                                        "<Event>" +
                                            "<MSG KGS_TYPE=\"A\"></MSG>" +
                                        "</Event>" +
                                      "</Message>";
                        msg.ItemsByName["MSG"].AsString = msgtext;
                        cv_AppEventBus.SendMessage("EQBASE", "EQBASE_RECV_S10F3", msg);//HOST SEND TO UI SHOW



                    }
                }
                else if (m_MessageId == "S10F5")
                {
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        KSecsItem TEXTList = secsmsg.RootItem.ItemsByName["TEXTLIST"];
                        int length = TEXTList.ItemNumber;
                        if (length > 2)//最大數量
                        {
                            cv_SecsKernel.Send_S9F7_IllegalData();
                            return;
                        }

                    }
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    cv_SecsKernel.Send_S10F6_TerminalDisplayMultiAck(SysUtils.StrToUInt(tick), 0);

                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        List<string> m_texts = new List<string>();
                        uint TID = secsmsg.RootItem.ItemsByName["TID"].AsByte;
                        KSecsItem TEXTList = secsmsg.RootItem.ItemsByName["TEXTs"];
                        int length = TEXTList.ItemNumber;
                        for (int i = 0; i < length; i++)
                        {
                            m_texts.Add(SysUtils.Trim(TEXTList.Items[i].AsString));
                        }

                        KXmlItem msg = new KXmlItem();
                        msg.Text = "<Message Name=\"EQBASE_RECV_S10F3\">" +
                                        "<Event>" +
                                            "<LIST>" +
                                                "<MSG KGS_TYPE=\"A\"></MSG>" +
                                            "</LIST>" +
                                        "</Event>" +
                                      "</Message>";
                        // The LIST node is resized to the line count and each slot renamed MSG
                        // before it is filled.
                        KXmlItem msg2 = msg.ItemsByName["LIST"];
                        msg2.ItemNumber = m_texts.Count;
                        int i2 = 0;
                        foreach (string item in m_texts)
                        {
                            msg2.Items[i2].Name = "MSG";
                            msg2.Items[i2].AsString = item;
                            i2++;
                        }
                        // The XML body still carries the name EQBASE_RECV_S10F3; the bus message
                        // ID EQBASE_RECV_S10F5 is what tells receivers this is the multi-line
                        // form.
                        cv_AppEventBus.SendMessage("EQBASE", "EQBASE_RECV_S10F5", msg);//HOST SEND TO UI SHOW



                    }
                }
            }
        }

        /// <summary>
        /// Enables or disables alarm reporting; ALED nonzero means enable. A U4 ALID with at least
        /// one value changes only the alarm with that ID, and anything else changes every alarm.
        /// Each change rewrites the Enable attributes in Alarm.xml. The S5F4 ack is 0 on success
        /// and 1 when no alarm has the given ID.
        /// </summary>
        private void Process_S5F3_HostEnableDisableAlarm(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S5F3")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        bool ALED = secsmsg.RootItem.ItemsByName["ALED"].AsByte != 0;
                        string AlarmActName = "";
                        int eAck = 0;
                        KSecsItem obj02 = secsmsg.RootItem.ItemsByName["ALID"];
                        if (obj02.ItemType == KSecsItemType.stU4 && obj02.ItemNumber > 0)
                        {
                            AlarmActName = SysUtils.ToString(obj02.AsU4);
                            foreach (KeyValuePair<string, AlarmClass> item in cv_AlarmText)
                            {
                                // eAck is raised at the top of each pass and cleared only on a
                                // match, so it stays 1 when no ID matches; with an empty
                                // cv_AlarmText the loop never runs and eAck stays 0. Example:
                                // alarms with IDs 10 and 20 and ALID 30 give ack 1.
                                eAck = 1;
                                if (item.Value.ID == SysUtils.StrToUInt(AlarmActName))
                                {
                                    if (ALED)
                                    {
                                        // cv_AlarmText is keyed by Name, as GetAlarmMSGFromXML
                                        // builds it, so this indexes the same entry as item.
                                        cv_AlarmText[item.Value.Name].Enable = 1;
                                    }
                                    else
                                    {
                                        cv_AlarmText[item.Value.Name].Enable = 0;
                                    }
                                    SaveAlarmMSGFromXML();
                                    eAck = 0;
                                    break;
                                }

                            }
                        }
                        else
                        {
                            if (ALED)
                            {
                                foreach (KeyValuePair<string, AlarmClass> item in cv_AlarmText)
                                {
                                    item.Value.Enable = 1;
                                }
                            }
                            else
                            {
                                foreach (KeyValuePair<string, AlarmClass> item in cv_AlarmText)
                                {
                                    item.Value.Enable = 0;
                                }
                            }
                            SaveAlarmMSGFromXML();
                            eAck = 0;
                        }
                        cv_SecsKernel.Send_S5F4_EnableDisableAlarmAck(SysUtils.StrToUInt(tick), eAck);
                    }
                }
            }
        }

        /// <summary>
        /// Lists alarms for the host. An empty ID list returns every alarm; otherwise each ID is
        /// looked up under the key ALARM followed by the number, so ID 12 finds the alarm named
        /// ALARM12, and IDs with no such entry are left out.
        /// </summary>
        private void Process_S5F5_HostListAlarmRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S5F5")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (m_Message.IsItemExist("Binary"))
                    {
                        KMemoryStream ms = new KMemoryStream();
                        ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                        KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                        KSecsItem obj = secsmsg.RootItem;
                        List<uint> alarmIdList = new List<uint>();
                        for (int i = 0; i < obj.ItemNumber; i++)
                        {
                            // AsU4s reads the root item's U4 values as an array, one per requested
                            // alarm ID.
                            alarmIdList.Add(obj.AsU4s[i]);
                        }
                        List<KSecsKernel.AlarmData> newAlarmIn = new List<KSecsKernel.AlarmData>();
                        if (alarmIdList.Count == 0)
                        {
                            foreach (KeyValuePair<string, AlarmClass> alarm in cv_AlarmText)
                            {
                                KSecsKernel.AlarmData item = new KSecsKernel.AlarmData();
                                item.Enabled = alarm.Value.Enable != 0;
                                item.AlarmId = alarm.Value.ID;
                                item.AlarmText = alarm.Value.Message;
                                newAlarmIn.Add(item);
                            }
                        }
                        else
                        {
                            foreach (uint item2 in alarmIdList)
                            {
                                string alarmName = "ALARM" + item2;
                                if (cv_AlarmText.ContainsKey(alarmName))
                                {
                                    KSecsKernel.AlarmData item = new KSecsKernel.AlarmData();
                                    item.Enabled = cv_AlarmText[alarmName].Enable != 0;
                                    item.AlarmId = cv_AlarmText[alarmName].ID;
                                    item.AlarmText = cv_AlarmText[alarmName].Message;
                                    newAlarmIn.Add(item);
                                }
                            }
                        }
                        cv_SecsKernel.Send_S5F6_ListAlarmData(SysUtils.StrToUInt(tick), newAlarmIn);
                    }
                }
            }
        }

        /// <summary>
        /// Lists enabled alarms; only Enable equal to 1 counts here, whereas S5F5 reports any
        /// nonzero Enable as enabled.
        /// </summary>
        private void Process_S5F7_HostListEnabledAlarmRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S5F7")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    List<KSecsKernel.AlarmData> newAlarmIn = new List<KSecsKernel.AlarmData>();
                    foreach (KeyValuePair<string, AlarmClass> alarm in cv_AlarmText)
                    {
                        if (alarm.Value.Enable == 1)
                        {
                            KSecsKernel.AlarmData item = new KSecsKernel.AlarmData();
                            item.Enabled = alarm.Value.Enable != 0;
                            item.AlarmId = alarm.Value.ID;
                            item.AlarmText = alarm.Value.Message;
                            newAlarmIn.Add(item);
                        }
                    }
                    cv_SecsKernel.Send_S5F8_ListEnabledAlarmData(SysUtils.StrToUInt(tick), newAlarmIn);
                }
            }
        }

        /// <summary>
        /// Turns an equipment online request into a host S1F1, and when S1F2 returns, moves to
        /// online local or online remote according to the local/remote switch. If the SECS link is
        /// down the equipment is answered at once with code 2 and nothing is parked.
        /// </summary>
        private void Process_EqOnlineRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "EQ_ON_LINE_REQUEST")
                {
                    string eqTicket = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    if (cv_SecsKernel.IsConnected == true)
                    {
                        uint S1F1Ticket = cv_SecsKernel.Send_S1F1_OnlineRequest();
                        // Parked under the S1F1 ticket, which is the Tick the S1F2_Recv branch
                        // receives.
                        AddToWaitSecsMessageProcessPool(SysUtils.ToString(S1F1Ticket), Common.__FUNC__[1], objEvent);
                    }
                    else
                    {
                        cv_EqKernel.Send_EQ_ON_LINE_REPLY(eqTicket, 2);
                    }
                }
                else if (m_MessageId == "S1F2_Recv")
                {
                    string secsTicket = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = RemoveFromWaitSecsMessageProcessPool(secsTicket, Common.__FUNC__[1]);
                    // Null means this S1F2 answers no parked S1F1, for example one that aged out;
                    // it is ignored.
                    if (objEvent != null)
                    {
                        string oTickId = objEvent.Message.ItemsByName["Tick"].AsString;
                        cv_SecsKernel.cv_HostOnLine = true;
                        if (cv_EQControlState == KEQControlState.ecLocal)
                        {
                            DoChangeControlState(KControlState.csOnLineLocal);
                            SendS6F11_EventReport(2);
                        }
                        else
                        {
                            DoChangeControlState(KControlState.csOnLineRemote);
                            SendS6F11_EventReport(3);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Relays an equipment time request to the host as S2F17 and returns the S2F18 time string
        /// to the equipment under its original ticket; an S2F18 without a body returns an empty
        /// time string.
        /// </summary>
        private void Process_EqDateTimeRequest(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "DATE_TIME_REQUEST")
                {
                    string eqTicket = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();

                    uint S2F17Ticket = cv_SecsKernel.Send_S2F17_DateTimeRequest();
                    AddToWaitSecsMessageProcessPool(SysUtils.ToString(S2F17Ticket), Common.__FUNC__[1], objEvent);
                }
                else if (m_MessageId == "S2F18")
                {
                    string secsTicket = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = RemoveFromWaitSecsMessageProcessPool(secsTicket, Common.__FUNC__[1]);
                    if (objEvent != null)
                    {
                        string strTime = "";
                        if (m_Message.IsItemExist("Binary"))
                        {
                            KMemoryStream ms = new KMemoryStream();
                            ms.Write(m_Message.ItemsByName["Binary"].GetRawData(), m_Message.ItemsByName["Binary"].ItemNumber);
                            KSecsMessage secsmsg = SysUtils.LoadSecsMessageFromMemoryStream(ms);
                            strTime = SysUtils.Trim(secsmsg.RootItem.AsString);
                        }
                        string oTickId = objEvent.Message.ItemsByName["Tick"].AsString;
                        cv_EqKernel.Send_DATE_TIME_REQUEST_REPLY(oTickId, strTime);
                    }
                }
            }
        }

        /// <summary>
        /// Relays an equipment event to the host as S6F11 for its CEID. CEIDs 6, 7, 12 and 13 are
        /// gated: SVIDs 2013 and 2014 must both be in the SVList and the 2014 value must pass
        /// aWBTools encryption; otherwise no event goes to the host and a warning is sent back
        /// through Send_HOST_MESSAGE_SEND.
        /// </summary>
        private void Process_EqEventReport(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "EQ_EVENT_REPORT")
            {
                string CEIDs = m_Message.ItemsByName["CEID"].AsString;
                uint ceid = SysUtils.StrToUInt(CEIDs);
                KXmlItem svList = m_Message.ItemsByName["SVList"];
                if (svList.ItemType == KXmlItemType.itList)
                {
                    Dictionary<uint, string> svid2value = new Dictionary<uint, string>();
                    int svIdx;
                    for (svIdx = 0; svIdx < svList.ItemNumber; svIdx++)
                    {
                        // A later entry with the same SVID overwrites an earlier one.
                        svid2value[SysUtils.StrToUInt(svList.Items[svIdx].ItemsByName["SVID"].AsString)] = svList.Items[svIdx].ItemsByName["Value"].AsString;
                    }
                    bool sendReport = true;
                    switch (ceid)
                    {
                        case 6:
                        case 7:
                        case 12:
                        case 13:
                            sendReport = false;
                            if (svid2value.ContainsKey(2013) && svid2value.ContainsKey(2014))
                            {
                                string password = svid2value[2014];
                                string encrypted = String.Empty;
                                aWBTools.aWBTools tools = new aWBTools.aWBTools();
                                if (tools.encryption(password, ref encrypted))
                                {
                                    svid2value[2014] = encrypted;
                                    sendReport = true;
                                }
                                else
                                {
                                    List<string> values = new List<string>();
                                    values.Add("Warning! Password length error!");
                                    KEqKernel.g_EqKernel.Send_HOST_MESSAGE_SEND(0, values);
                                }
                            }
                            else
                            {
                                List<string> values = new List<string>();
                                values.Add("Warning! User name or pass is empty!");
                                KEqKernel.g_EqKernel.Send_HOST_MESSAGE_SEND(0, values);
                            }
                            break;
                        default:
                            sendReport = true;
                            break;


                    }
                    if (sendReport)
                    {
                        SendS6F11_EventReport(ceid);
                    }


                }
            }
        }

        /// <summary>
        /// Turns PLC alarm bits into host alarm reports: value 1 sets and 0 clears. The
        /// cv_AlarmList check makes a repeated set or clear do nothing, and names not in Alarm.xml
        /// are ignored. AlarmID is updated even for a disabled alarm, but S5F1 and event 50 (set)
        /// or 51 (clear) go out only when Enable is 1.
        /// </summary>
        private void Process_EqAlarmReport(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "PLC_ALARM_VALUE")
            {
                string NAME = m_Message.ItemsByName["NAME"].AsString;
                string value = m_Message.ItemsByName["VALUE"].AsString;
                if (value == "1")
                {
                    if (cv_AlarmText.ContainsKey(NAME))
                    {
                        if (!cv_AlarmList.ContainsKey(NAME))
                        {
                            cv_AlarmList.Add(cv_AlarmText[NAME].Name, cv_AlarmText[NAME]);
                            // Requires an AlarmID object in cv_ReportObj; the indexer throws if
                            // PLCIO.xml does not define one.
                            cv_ReportObj["AlarmID"].Value = cv_AlarmText[NAME].ID.ToString();
                            if (cv_AlarmText[NAME].Enable == 1)
                            {
                                cv_SecsKernel.Send_S5F1_AlarmReport(true, cv_AlarmText[NAME].ID, cv_AlarmText[NAME].Message);
                                SendS6F11_EventReport(50);
                            }

                        }
                    }
                }
                else if (value == "0")
                {
                    if (cv_AlarmText.ContainsKey(NAME))
                    {
                        if (cv_AlarmList.ContainsKey(NAME))
                        {
                            cv_AlarmList.Remove(cv_AlarmText[NAME].Name);
                            cv_ReportObj["AlarmID"].Value = cv_AlarmText[NAME].ID.ToString();
                            if (cv_AlarmText[NAME].Enable == 1)
                            {
                                cv_SecsKernel.Send_S5F1_AlarmReport(false, cv_AlarmText[NAME].ID, cv_AlarmText[NAME].Message);
                                SendS6F11_EventReport(51);
                            }
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Always accepts a host offline request with ack 0, then goes host-offline, which also
        /// sends event 1.
        /// </summary>
        private void Process_S1F15_HostRequestOffline(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S1F15")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    int Ack = 0;
                    cv_SecsKernel.Send_S1F16_HostRequestOfflineAck(SysUtils.StrToUInt(tick), Ack);
                    if (Ack == 0)
                    {
                        EQChangeOffline("HOST");
                    }
                }
            }
        }

        /// <summary>
        /// Accepts a host online request, marks the host online and switches the local/remote state
        /// to remote without sending that method's own events.
        /// </summary>
        private void Process_S1F17_HostRequestOnline(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_Message.IsItemExist("Tick"))
            {
                if (m_MessageId == "S1F17")
                {
                    string tick = m_Message.ItemsByName["Tick"].AsString;
                    KMessageProcessEventData objEvent = new KMessageProcessEventData();
                    objEvent.ChannelId = m_ChannelId;
                    objEvent.MessageId = m_MessageId;
                    objEvent.Message = m_Message;
                    objEvent.StartTime = GetTickCount();
                    int Ack = 0;
                    cv_SecsKernel.Send_S1F18_HostRequestOnlineAck(SysUtils.StrToUInt(tick), Ack);
                    cv_SecsKernel.cv_HostOnLine = true;
                    DoChangeEQControlState(KEQControlState.ecRemote, false);
                    // DoChangeEQControlState has just set cv_EQControlState to ecRemote, so this
                    // test takes the remote branch and sends event 3.
                    if (cv_EQControlState == KEQControlState.ecLocal)
                    {
                        DoChangeControlState(KControlState.csOnLineLocal);
                        SendS6F11_EventReport(2);
                    }
                    else
                    {
                        DoChangeControlState(KControlState.csOnLineRemote);
                        SendS6F11_EventReport(3);
                    }
                }
            }
        }

        /// <summary>
        /// When the host sends S1F1 after an S1F13 exchange and is not yet marked online, asks the
        /// equipment kernel for online mode and marks the host online.
        /// </summary>
        private void Process_S1F1_HostRequestOnline(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "S1F1")
            {
                if (cv_EqKernel.IsConnected)
                {
                    if (cv_SecsKernel.cv_HostOnineS1F13)
                    {
                        if (!cv_SecsKernel.cv_HostOnLine)
                        {
                            string eqTicket = cv_EqKernel.Send_HOST_REQUEST_ON_LINE_MODE();
                            cv_SecsKernel.cv_HostOnLine = true;
                        }
                    }
                }
            }
        }
        //只check plc connect與secs connect
        private void DoDisconndChangeOffline()
        {
            // The SECS branch fires once per loss, because clearing cv_HostOnLine makes later
            // passes skip it until the host is online again. The PLC branch has no such latch and
            // calls EQChangeOffline, with its event 1, on every DoProcess pass while GetPLCConnect
            // is false.
            if (cv_SecsKernel.IsConnected == false)
            {
                if (cv_SecsKernel.cv_HostOnLine == true)
                {
                    cv_SecsKernel.cv_HostOnLine = false;
                    cv_SecsKernel.cv_HostOnineS1F13 = false;
                    EQChangeOffline("HOST");
                }
            }
            if (GetPLCConnect() == false)
            {
                EQChangeOffline("EQ");
            }
        }

        /// <summary>
        /// Copies a PLC value change into the report object of the same name, if any; on esDEV
        /// equipment it is also written to the first a_realrecipe entry with that name, searching
        /// from index 1.
        /// </summary>
        private void Process_PLCValeChangeReport(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "PLC_VALUE")
            {
                string name = m_Message.ItemsByName["NAME"].AsString;
                string value = m_Message.ItemsByName["VALUE"].AsString;
                if (cv_ReportObj.ContainsKey(name))
                {
                    cv_ReportObj[name].Value = value;
                }
                if (EQType == EqBase.KEQType.esDEV)
                {
                    for (int i = 1; i < a_realrecipe.Count; i++)
                    {
                        if (a_realrecipe[i].Name == name)
                        {
                            a_realrecipe[i].Value = value;
                            break;
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Updates value and limits of one parameter of one recipe number in cv_RecipeList; an
        /// unknown recipe number or name is ignored.
        /// </summary>
        private void Process_PPIDValeChangeReport(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "PLC_PPIDLIST_VALUE")
            {
                int ppid = SysUtils.StrToInt(m_Message.ItemsByName["RECIPENO"].AsString);
                string name = m_Message.ItemsByName["NAME"].AsString;
                string value = m_Message.ItemsByName["VALUE"].AsString;
                string upplimit = m_Message.ItemsByName["MAX_VALUE"].AsString;
                string lowlimit = m_Message.ItemsByName["MIN_VALUE"].AsString;
                if (cv_RecipeList.ContainsKey(ppid))
                {
                    foreach (PlcObj item in cv_RecipeList[ppid])
                    {
                        if (item.Name == name)
                        {
                            item.Value = value;
                            item.Max = upplimit;
                            item.Min = lowlimit;
                            break;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Encodes the tower lamp as two characters, 1 for lit followed by a level, stored in
        /// LampStatus. Red wins over yellow and yellow over green: red gives 14, yellow 12, green
        /// 11, and all three at 0 give 00. Any other combination, such as a value other than 0 or
        /// 1, leaves an empty string.
        /// </summary>
        private void Process_LampChangeReport(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "PLC_LAMP_VALUE")
            {
                string red, yellow, green;
                string LampcOLOR = "";
                string LampLStatus = "";
                red = m_Message.ItemsByName["RED"].AsString;
                yellow = m_Message.ItemsByName["YELLOW"].AsString;
                green = m_Message.ItemsByName["GREEN"].AsString;
                if (red == "0" && yellow == "0" && green == "0")
                {
                    LampcOLOR = "0";
                    LampLStatus = "0";
                }
                if (red == "1")
                {
                    LampLStatus = "4";
                    LampcOLOR = "1";
                }
                else if (yellow == "1")
                {
                    LampLStatus = "2";
                    LampcOLOR = "1";
                }
                else if (green == "1")
                {
                    LampLStatus = "1";
                    LampcOLOR = "1";
                }
                string statusValue = LampcOLOR + LampLStatus;
                if (cv_ReportObj.ContainsKey("LampStatus"))
                {
                    cv_ReportObj["LampStatus"].Value = statusValue;
                }
            }
        }

        /// <summary>
        /// Looks up the PLC's current recipe number in cv_RecipeList and stores the name held in
        /// element 0 as CurrentSelectRecipeNo; a number not in the list, or a list with a single
        /// entry, stores an empty name.
        /// </summary>
        private void Process_CurrentRecipeChangeReport(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "PLC_CURRENT_VALUE")
            {
                string name = "";
                int ppid = SysUtils.StrToInt(m_Message.ItemsByName["VALUE"].AsString);
                if (cv_RecipeList.ContainsKey(ppid))
                {
                    if (cv_RecipeList[ppid].Count > 1)
                    {
                        name = cv_RecipeList[ppid][0].Value;
                    }
                }
                if (cv_ReportObj.ContainsKey("CurrentSelectRecipeNo"))
                {
                    cv_ReportObj["CurrentSelectRecipeNo"].Value = name;
                }

            }
        }

        /// <summary>
        /// On etSecond equipment, EQ_PROCESS_INITIAL clears the equipment kernel's data.
        /// </summary>
        private void Process_EqProcessInitial(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            if (m_MessageId == "EQ_PROCESS_INITIAL")
            {
                if (EQType == KEQType.etSecond)
                {
                    cv_EqKernel.DoEqDataClear();
                }
            }
        }
        /// <summary>
        /// Loads the IOLIST section of PLCIO.xml, from the Config folder next to the working
        /// directory, into cv_ReportObj keyed by Name. A repeated Name makes Dictionary.Add throw,
        /// which ends construction.
        /// </summary>
        private void GetPLCIOFormXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (XML.IsItemExist("IOLIST"))
            {
                KXmlItem EventItem = XML.ItemsByName["IOLIST"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        PlcObj obj = new PlcObj();
                        obj.MIO_port = SysUtils.StrToInt(item.Attributes["Port"]);
                        obj.Plc_adress = SysUtils.StrToInt(item.Attributes["Adress"]);
                        obj.length = SysUtils.StrToInt(item.Attributes["Length"]);
                        obj.Unit = item.Attributes["Unit"];
                        obj.Type = item.Attributes["Type"];
                        obj.scale = SysUtils.StrToDouble(item.Attributes["Scale"]);
                        obj.Name = item.Attributes["Name"];
                        obj.Svid = SysUtils.StrToUInt(item.Attributes["SVID"]);
                        obj.Round = SysUtils.StrToInt(item.Attributes["Round"]);
                        obj.Description = item.Attributes["Description"];
                        obj.range = SysUtils.StrToInt(item.Attributes["Range"]);
                        cv_ReportObj.Add(obj.Name, obj);
                    }
                }

            }
        }
        /// <summary>
        /// Same attribute layout as IOLIST, but the objects go into the a_realrecipe list, so
        /// repeated names are kept in file order.
        /// </summary>
        private void GetREALPLCFormXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (XML.IsItemExist("REAL"))
            {
                KXmlItem EventItem = XML.ItemsByName["REAL"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        PlcObj obj = new PlcObj();
                        obj.MIO_port = SysUtils.StrToInt(item.Attributes["Port"]);
                        obj.Plc_adress = SysUtils.StrToInt(item.Attributes["Adress"]);
                        obj.length = SysUtils.StrToInt(item.Attributes["Length"]);
                        obj.Unit = item.Attributes["Unit"];
                        obj.Type = item.Attributes["Type"];
                        obj.scale = SysUtils.StrToDouble(item.Attributes["Scale"]);
                        obj.Name = item.Attributes["Name"];
                        obj.Svid = SysUtils.StrToUInt(item.Attributes["SVID"]);
                        obj.Round = SysUtils.StrToInt(item.Attributes["Round"]);
                        obj.Description = item.Attributes["Description"];
                        obj.range = SysUtils.StrToInt(item.Attributes["Range"]);
                        a_realrecipe.Add(obj);
                    }
                }

            }
        }
        /// <summary>
        /// Builds cv_AlarmText from Alarm.xml; Name is the key and must be unique, and Enable is
        /// parsed as an unsigned number.
        /// </summary>
        private void GetAlarmMSGFromXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\Alarm.xml");
            if (XML.IsItemExist("AlarmList"))
            {
                KXmlItem EventItem = XML.ItemsByName["AlarmList"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        AlarmClass obj = new AlarmClass();
                        obj.ID = SysUtils.StrToUInt(item.Attributes["ID"]);
                        obj.Type = item.Attributes["Type"];
                        obj.Message = item.Attributes["Message"];
                        obj.Name = item.Attributes["Name"];
                        obj.Enable = SysUtils.StrToUInt(item.Attributes["Enable"]);
                        cv_AlarmText.Add(obj.Name, obj);
                    }
                }

            }
        }
        /// <summary>
        /// Reloads Alarm.xml, rewrites only each item's Enable attribute from cv_AlarmText, leaving
        /// other attributes and unmatched items as they are, then saves over the same file.
        /// </summary>
        private void SaveAlarmMSGFromXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\Alarm.xml");
            if (XML.IsItemExist("AlarmList"))
            {
                KXmlItem EventItem = XML.ItemsByName["AlarmList"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        string name = item.Attributes["Name"];
                        if (cv_AlarmText.ContainsKey(name))
                        {
                            item.Attributes["Enable"] = cv_AlarmText[name].Enable.ToString();
                        }
                    }
                }

            }
            XML.SaveToFile(System.Environment.CurrentDirectory + "\\..\\Config\\Alarm.xml");
        }
        /// <summary>
        /// Loads the OCR section of PLCIO.xml into cv_OCRObjList keyed by Name, setting only name,
        /// SVID, OcrItem and SubStringLenght; GetOCRItem2FormXML does the same for OCR_Write into
        /// cv_OCRObjList2.
        /// </summary>
        private void GetOCRItemFormXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (XML.IsItemExist("OCR"))
            {
                KXmlItem EventItem = XML.ItemsByName["OCR"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        PlcObj obj = new PlcObj();
                        obj.Name = item.Attributes["Name"];
                        obj.Svid = SysUtils.StrToUInt(item.Attributes["SVID"]);
                        obj.OCRItem = SysUtils.StrToInt(item.Attributes["OcrItem"]);
                        obj.SubStringLenght = SysUtils.StrToInt(item.Attributes["SubStringLenght"]);
                        cv_OCRObjList.Add(obj.Name, obj);
                    }
                }

            }
        }
        private void GetOCRItem2FormXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\PLCIO.xml");
            if (XML.IsItemExist("OCR_Write"))
            {
                KXmlItem EventItem = XML.ItemsByName["OCR_Write"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        PlcObj obj = new PlcObj();
                        obj.Name = item.Attributes["Name"];
                        obj.Svid = SysUtils.StrToUInt(item.Attributes["SVID"]);
                        obj.OCRItem = SysUtils.StrToInt(item.Attributes["OcrItem"]);
                        obj.SubStringLenght = SysUtils.StrToInt(item.Attributes["SubStringLenght"]);
                        cv_OCRObjList2.Add(obj.Name, obj);
                    }
                }

            }
        }
        /// <summary>
        /// Hands the SECS settings to the SECS kernel for section SECS of the module ini;
        /// ReadSECSIniFile reads them back the same way.
        /// </summary>
        public void SetSECSIniFile(string m_Deviceid, string m_Mode, string m_Role, string m_IP, string m_Port, string m_MDLN, string m_SOFT)
        {
            cv_SecsKernel.DoUpdateSECSIni(Common.PATHNAME_MODULE_INI, "SECS", m_Deviceid, m_Mode, m_Role, m_IP, m_Port, m_MDLN, m_SOFT);
        }
        public void ReadSECSIniFile(out string m_Deviceid, out string m_Mode, out string m_Role, out string m_IP, out string m_Port, out string m_MDLN, out string m_SOFT)
        {
            cv_SecsKernel.DoSECSIniLoadDefaul(Common.PATHNAME_MODULE_INI, "SECS", out m_Deviceid, out m_Mode, out m_Role, out m_IP, out m_Port, out m_MDLN, out m_SOFT);
        }
        /// <summary>
        /// Reads IP and Port from section AE2TALK; absent keys give empty strings.
        /// </summary>
        public void ReadaE2talkIniFile(out string m_IP, out string m_Port)
        {
            KIniFile objIniFile = new KIniFile(Common.PATHNAME_MODULE_INI);
            m_IP = objIniFile.ReadString("AE2TALK", "IP", "");
            m_Port = objIniFile.ReadString("AE2TALK", "Port", "");
        }
        public void SetaE2talkIniFile(string m_IP, string m_Port)
        {
            KIniFile objIniFile = new KIniFile(Common.PATHNAME_MODULE_INI);
            objIniFile.WriteString("AE2TALK", "IP", m_IP);
            objIniFile.WriteString("AE2TALK", "Port", m_Port);
        }
        public void LoadDefinedEventReporDataFormFile(Dictionary<uint, KSecsKernel.ReportData> m_ReportDataList, Dictionary<uint, KSecsKernel.EventData> m_EventDataList)
        {
            cv_SecsKernel.LoadDefinedEventReporDataFormFile(m_ReportDataList, m_EventDataList);
        }
        /// <summary>
        /// Returns the current serial and then advances it, under cv_Cs so two callers never
        /// receive the same value; after uint.MaxValue it wraps to 0.
        /// </summary>
        public uint GetSerial()
        {
            uint ret = 0;
            cv_Cs.Enter();
            try
            {
                ret = cv_Serial++;
            }
            catch
            { }
            cv_Cs.Leave();
            return ret;
        }
        /// <summary>
        /// Records the local/remote switch. The online substate follows only when the equipment is
        /// not offline and the host is online, and m_Send decides whether event 2 or 3 and a
        /// move-in log line go out. Switching to remote also locks the PLC, and on esATO calls
        /// DoATORemote, whatever the online state, unless a processing step or the roller test is
        /// running.
        /// </summary>
        public void DoChangeEQControlState(KEQControlState m_State, bool m_Send)
        {
            cv_EQControlState = m_State;
            string status = "";
            if (cv_EQControlState == KEQControlState.ecLocal)
            {

                status = "LOCAL";
                if (cv_ControlState != KControlState.csEquipmentOffLine)
                {
                    if (cv_SecsKernel.cv_HostOnLine == true)
                    {
                        DoChangeControlState(KControlState.csOnLineLocal);
                        if (m_Send)
                        {
                            SendS6F11_EventReport(2);
                            g_EqBase.WriteMoveInLog("啟動手動模式");
                        }
                    }
                }
            }
            else if (cv_EQControlState == KEQControlState.ecRemote)
            {
                status = "REMOTE";

                if (cv_ControlState != KControlState.csEquipmentOffLine)
                {
                    if (cv_SecsKernel.cv_HostOnLine == true)
                    {
                        DoChangeControlState(KControlState.csOnLineRemote);
                        if (m_Send)
                        {
                            SendS6F11_EventReport(3);
                            g_EqBase.WriteMoveInLog("啟動自動連線模式");
                        }
                    }
                }
                // The lock is skipped during epProcessing, eqContinueProcessing, epDEV4Processing,
                // epContinueDEV4Processing, epOCAPProcessing and eqRollerTest.
                if (!(EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epProcessing || cv_EQProcess == KEQProcess.eqContinueProcessing || g_EqBase.EQProcess == EqBase.KEQProcess.epDEV4Processing || g_EqBase.EQProcess == EqBase.KEQProcess.epContinueDEV4Processing || EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.epOCAPProcessing) && !(EqBase.g_EqBase.EQProcess == EqBase.KEQProcess.eqRollerTest))
                {
                    SetPLCLock(true);
                    if (cv_EQType == KEQType.esATO)
                    {
                        cv_Plckernel.DoATORemote();
                    }

                }
            }
        }
        /// <summary>
        /// Changes cv_ControlState only when a ControlState report object exists; without it the
        /// state never moves. Online local and online remote are also written to the PLC.
        /// </summary>
        private void DoChangeControlState(KControlState m_State)
        {
            if (cv_ReportObj.ContainsKey("ControlState"))
            {
                cv_ControlState = m_State;
                cv_ReportObj["ControlState"].Value = GetControlStateSTR(cv_ControlState);
                if (m_State == KControlState.csOnLineLocal)
                {
                    Plckernel.dowritwplc_status("local");
                }
                else if (m_State == KControlState.csOnLineRemote)
                {
                    Plckernel.dowritwplc_status("remote");
                }
            }
        }
        /// <summary>
        /// Updates EQPStatus and, when a PreviousEQPStatus object exists, first shifts the old
        /// status into it.
        /// </summary>
        private void DoEQStatusChange(KEQPStatus m_State)
        {
            if (cv_ReportObj.ContainsKey("EQPStatus"))
            {
                if (cv_ReportObj.ContainsKey("PreviousEQPStatus"))
                {
                    cv_PreviousEQPStatus = cv_EQPStatus;
                    cv_ReportObj["PreviousEQPStatus"].Value = GetEQPStatusSTR(cv_PreviousEQPStatus);
                }
                cv_EQPStatus = m_State;
                cv_ReportObj["EQPStatus"].Value = GetEQPStatusSTR(cv_EQPStatus);
            }
        }
        private void DoChangeClock()
        {
            if (cv_ReportObj.ContainsKey("Clock"))
            {
                cv_ReportObj["Clock"].Value = GetTimeStr();
            }
        }
        /// <summary>
        /// HOST selects host-offline and any other source equipment-offline; both clear the host
        /// online flag and send event 1.
        /// </summary>
        public void EQChangeOffline(string m_From)
        {
            cv_SecsKernel.cv_HostOnLine = false;
            if (m_From == "HOST")
            {
                DoChangeControlState(KControlState.csHOSTOffLine);
            }
            else
            {
                DoChangeControlState(KControlState.csEquipmentOffLine);
            }
            SendS6F11_EventReport(1);
        }
        /// <summary>
        /// Example: csOnLineRemote gives 5, and csNone gives an empty string.
        /// </summary>
        private string GetControlStateSTR(KControlState m_state)
        {
            string ret = "";
            if (m_state == KControlState.csEquipmentOffLine)
            {
                ret = "1";
            }
            else if (m_state == KControlState.csAttemptOnLine)
            {
                ret = "2";
            }
            else if (m_state == KControlState.csHOSTOffLine)
            {
                ret = "3";
            }
            else if (m_state == KControlState.csOnLineLocal)
            {
                ret = "4";
            }
            else if (m_state == KControlState.csOnLineRemote)
            {
                ret = "5";
            }
            return ret;
        }
        private string GetEQPStatusSTR(KEQPStatus m_State)
        {
            string ret = "";
            if (m_State == KEQPStatus.esINIT)
            {
                ret = "0";
            }
            else if (m_State == KEQPStatus.esIDLE)
            {
                ret = "1";
            }
            else if (m_State == KEQPStatus.esSETUP)
            {
                ret = "2";
            }
            else if (m_State == KEQPStatus.esREADY)
            {
                ret = "3";
            }
            else if (m_State == KEQPStatus.esEXECUTING)
            {
                ret = "4";
            }
            else if (m_State == KEQPStatus.esPAUSE)
            {
                ret = "5";
            }
            else if (m_State == KEQPStatus.esPM)
            {
                ret = "6";
            }
            else if (m_State == KEQPStatus.esALARM)
            {
                ret = "7";
            }
            return ret;
        }
        /// <summary>
        /// Removes slashes, colons and spaces from SysUtils.Now().DateTimeString(), so a string
        /// built only of digits and those separators becomes digits alone.
        /// </summary>
        private string GetTimeStr()
        {
            string m_TimeStr = SysUtils.StringReplaceAll(SysUtils.Now().DateTimeString(), "/", "");
            m_TimeStr = SysUtils.StringReplaceAll(m_TimeStr, ":", "");
            m_TimeStr = SysUtils.StringReplaceAll(m_TimeStr, " ", "");
            return m_TimeStr;
        }
        public void DoInitReportObj()
        {
            cv_Plckernel.DoInitReportObj();
        }
        public string GetCurrentRecipeName()
        {
            string ret = "";
            if (cv_ReportObj.ContainsKey("CurrentSelectRecipeNo"))
            {
                ret = cv_ReportObj["CurrentSelectRecipeNo"].Value;
            }
            return ret;
        }
        /// <summary>
        /// Refreshes the Clock report object before the report so it carries the current time; the
        /// S6F16, S1F4 and S6F20 wrappers below do the same.
        /// </summary>
        public void SendS6F11_EventReport(uint m_Ceid)
        {
            DoChangeClock();
            cv_SecsKernel.Send_S6F11_EventReport(m_Ceid);
        }
        public void SendS6F16_EventReport(uint m_Ticket, uint m_Ceid)
        {
            DoChangeClock();
            cv_SecsKernel.Send_S6F16_EventReportData(m_Ticket, m_Ceid);
        }

        public void SendS1F4_StatusVariableReply(uint m_Ticket, List<uint> m_SvidList)
        {
            DoChangeClock();
            cv_SecsKernel.Send_S1F4_StatusVariableReply(m_Ticket, m_SvidList);
        }
        private void SendS6F20_IndividualReportData(uint m_Ticket, uint m_Rptid)
        {
            DoChangeClock();
            cv_SecsKernel.Send_S6F20_IndividualReportData(m_Ticket, m_Rptid);
        }
        public bool GetSECSConnect()
        {
            return cv_SecsKernel.IsConnected;
        }
        public bool GetPLCConnect()
        {
           return cv_Plckernel.GetPLCConnect();
        }

        //Test
        public void DoS10F1TEST()
        {
            cv_SecsKernel.Send_S10F1_TerminalRequest();
        }


        /// <summary>
        /// Builds one row per requested ECID: ID, name, minimum, maximum, current value and unit.
        /// The Min and Max of the cv_ECID entry are names of other report objects, whose values are
        /// read as the limits. Every ID must be above 30000: a single ID of 30000 or less makes the
        /// whole result empty. IDs above 30000 with no report object are skipped.
        /// </summary>
        public List<List<string>> GetECIDBodyToList(List<uint> ecid_list)
        {
            List<List<string>> ret = new List<List<string>>();

            int ecid_list_Num = 0;
            foreach (uint item in ecid_list)
            {
                if (item > 30000)
                {
                    List<string> ecid_contents = new List<string>();
                    foreach (KeyValuePair<string, PlcObj> item2 in cv_ReportObj)
                    {
                        if (item2.Value.Svid == item)
                        {
                            ecid_contents.Add(item.ToString());
                            ecid_contents.Add(item2.Key);
                            // The cv_ECID entry and the report objects named by its Min and Max
                            // must all exist, or the indexers throw.
                            ecid_contents.Add(cv_ReportObj[Plckernel.cv_ECID[item2.Key].Min].Value);
                            ecid_contents.Add(cv_ReportObj[Plckernel.cv_ECID[item2.Key].Max].Value);
                            ecid_contents.Add(item2.Value.Value);
                            ecid_contents.Add(item2.Value.Unit);
                            ret.Add(ecid_contents);
                            break;
                        }
                    }
                }
                else
                {
                    ecid_list_Num = 1;
                    break;
                }
            }

            if (ecid_list_Num > 0)
            {
                List<List<string>> ecid_contents = new List<List<string>>();
                return ecid_contents;
            }
            else
            {
                return ret;
            }
        }
        /// <summary>
        /// Builds a recipe body for S7F26. On etFirst and esFirstOCRnormal equipment it walks
        /// cv_RecipeList in dictionary order: the recipe whose element 0 Value equals the PPID adds
        /// its parameters with SVID below 20000 as five-field entries (TRUE, name, unit, type,
        /// value) and ends the walk, while every recipe passed before it adds its parameters with
        /// SVID above 20000 as seven-field entries. Other equipment lists template recipe 0,
        /// skipping RECIPE_NAME, with values read from the database by accdb.
        /// </summary>
        private List<KEqKernel.FormatedRecipeParam> GetPPIDBodyToList(string m_PPIDName)
        {
            List<KEqKernel.FormatedRecipeParam> ret = new List<KEqKernel.FormatedRecipeParam>();

            if (cv_EQType == KEQType.etFirst || cv_EQType == KEQType.esFirstOCRnormal)
            {
                foreach (KeyValuePair<int, List<PlcObj>> item in cv_RecipeList)
                {

                    if (item.Value.Count > 0)
                    {
                        if (item.Value[0].Value == m_PPIDName)
                        {
                            // Index 0 holds the recipe name, so parameters start at 1.
                            for (int i = 1; i < item.Value.Count; i++)
                            {

                                if (item.Value[i].Svid < 20000)
                                {

                                    KEqKernel.FormatedRecipeParam obj = new KEqKernel.FormatedRecipeParam();
                                    if ((item.Value[i].Min != "" && item.Value[i].Max != ""))
                                    {

                                        if (cv_JsonRecipeLise.Count > 0)
                                        {

                                            obj.CCode = item.Value[i].Svid.ToString();
                                            obj.ParamList.Add("TRUE");
                                            obj.ParamList.Add(item.Value[i].Name);
                                            obj.ParamList.Add(item.Value[i].Unit);
                                            obj.ParamList.Add(item.Value[i].Type);
                                            obj.ParamList.Add(item.Value[i].Value);
                                            ret.Add(obj);

                                        }
                                        else
                                        {
                                            obj.CCode = item.Value[i].Svid.ToString();
                                            obj.ParamList.Add("TRUE");
                                            obj.ParamList.Add(item.Value[i].Name);
                                            obj.ParamList.Add(item.Value[i].Unit);
                                            obj.ParamList.Add(item.Value[i].Type);
                                            obj.ParamList.Add(item.Value[i].Value);


                                            ret.Add(obj);
                                        }
                                    }
                                    else
                                    {
                                        obj.CCode = item.Value[i].Svid.ToString();
                                        obj.ParamList.Add("TRUE");
                                        obj.ParamList.Add(item.Value[i].Name);
                                        obj.ParamList.Add(item.Value[i].Unit);
                                        obj.ParamList.Add(item.Value[i].Type);
                                        obj.ParamList.Add(item.Value[i].Value);

                                        ret.Add(obj);
                                    }
                                }
                            }

                            break;

                        }
                        else
                        {
                            for (int i = 1; i < item.Value.Count; i++)
                            {
                                if (item.Value[i].Svid > 20000)
                                {
                                    KEqKernel.FormatedRecipeParam obj = new KEqKernel.FormatedRecipeParam();
                                    if ((item.Value[i].Min != "" && item.Value[i].Max != ""))
                                    {
                                        // Limits come from cv_JsonRecipeLise at the same index
                                        // when that list is long enough; otherwise the value is
                                        // repeated for both limits. Example: value 30 at i = 5
                                        // with a three-entry JSON list gives 30, 30, 30 for value,
                                        // minimum and maximum.
                                        if (cv_JsonRecipeLise.Count > i)
                                        {

                                            obj.CCode = item.Value[i].Svid.ToString();
                                            obj.ParamList.Add("TRUE");
                                            obj.ParamList.Add(item.Value[i].Name);
                                            obj.ParamList.Add(item.Value[i].Unit);
                                            obj.ParamList.Add(item.Value[i].Type);
                                            obj.ParamList.Add(item.Value[i].Value);
                                            obj.ParamList.Add(cv_JsonRecipeLise[i].Min);
                                            obj.ParamList.Add(cv_JsonRecipeLise[i].Max);
                                            ret.Add(obj);
                                        }
                                        else
                                        {
                                            obj.CCode = item.Value[i].Svid.ToString();
                                            obj.ParamList.Add("TRUE");
                                            obj.ParamList.Add(item.Value[i].Name);
                                            obj.ParamList.Add(item.Value[i].Unit);
                                            obj.ParamList.Add(item.Value[i].Type);
                                            obj.ParamList.Add(item.Value[i].Value);
                                            obj.ParamList.Add(item.Value[i].Value);
                                            obj.ParamList.Add(item.Value[i].Value);
                                            ret.Add(obj);
                                        }
                                    }
                                    else
                                    {
                                        obj.CCode = item.Value[i].Svid.ToString();
                                        obj.ParamList.Add("TRUE");
                                        obj.ParamList.Add(item.Value[i].Name);
                                        obj.ParamList.Add(item.Value[i].Unit);
                                        obj.ParamList.Add(item.Value[i].Type);
                                        obj.ParamList.Add(item.Value[i].Value);
                                        obj.ParamList.Add(item.Value[i].Value);
                                        obj.ParamList.Add(item.Value[i].Value);

                                        ret.Add(obj);
                                    }
                                }
                            }
                        }


                    }

                }
            }
            else
            {
                // Requires a recipe 0 entry in cv_RecipeList; each entry has four fields, with the
                // value read from the database and 0 when the row or column value is empty.
                foreach (PlcObj item in cv_RecipeList[0])
                {
                    if (item.Name != "RECIPE_NAME")
                    {
                        KEqKernel.FormatedRecipeParam obj = new KEqKernel.FormatedRecipeParam();
                        obj.CCode = item.Svid.ToString();
                        obj.ParamList.Add(item.Name);
                        obj.ParamList.Add(item.Unit);
                        obj.ParamList.Add(item.Type);
                        obj.ParamList.Add(accdb(m_PPIDName, item.Name));

                        ret.Add(obj);
                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Appends one timestamped line to Log\NewMoveInLog_ plus the four-digit year and two-digit
        /// month, relative to the working directory. The whole file is read and written back with
        /// the new line at the end, and a new month starts a new file; newoutlog does the same for
        /// NewMoveOutLog_.
        /// </summary>
        public void newlog(string m_log)
        {
            DateTime _now = DateTime.Now;
            string logFilePath = _now.ToString("yyyyMM");
            string testtime = _now.ToString();
            string[] allline = new string[1];
            List<string> alllist = new List<string>();
            if (File.Exists("Log\\NewMoveInLog_" + logFilePath + ".txt"))
            {
                allline = File.ReadAllLines("Log\\NewMoveInLog_" + logFilePath + ".txt");
                for (int i = 0; i < allline.Length; i++)
                {
                    alllist.Add(allline[i]);
                }
            }
            alllist.Add(testtime + "  " + m_log);
            File.WriteAllLines("Log\\NewMoveInLog_" + logFilePath + ".txt", alllist);
        }
        public void newoutlog(string m_log)
        {
            DateTime _now = DateTime.Now;
            string logFilePath = _now.ToString("yyyyMM");
            string testtime = _now.ToString();
            string[] allline = new string[1];
            List<string> alllist = new List<string>();
            if (File.Exists("Log\\NewMoveOutLog_" + logFilePath + ".txt"))
            {
                allline = File.ReadAllLines("Log\\NewMoveOutLog_" + logFilePath + ".txt");
                for (int i = 0; i < allline.Length; i++)
                {
                    alllist.Add(allline[i]);
                }
            }
            alllist.Add(testtime + "  " + m_log);
            File.WriteAllLines("Log\\NewMoveOutLog_" + logFilePath + ".txt", alllist);
        }
        public void SetPLCLock(bool m_check)
        {
            cv_Plckernel.SetPLCLock(m_check);

        }
        /// <summary>
        /// Reads the equipment type and other start-up settings from the module ini. MODE values 0
        /// to 15 map to KEQType, and any other value keeps etNone. It also reads the OPC update
        /// rate, database path and type, the role passwords, the EVENT CODE list, and the 2D reader
        /// names, addresses and retry count.
        /// </summary>
        private void GetEQType()
        {
            KIniFile objIniFile = new KIniFile(Common.PATHNAME_MODULE_INI);
            string EQType = objIniFile.ReadString("EQTYPE", "MODE", "0");
            if (EQType == "0")
            {
                cv_EQType = KEQType.etNone;
            }
            else if (EQType == "1")
            {
                cv_EQType = KEQType.etFirst;

            }
            else if (EQType == "2")
            {
                cv_EQType = KEQType.etSecond;

            }
            else if (EQType == "3")
            {
                cv_EQType = KEQType.esATO;
            }
            else if (EQType == "4")
            {
                cv_EQType = KEQType.esFlatten2;
            }
            else if (EQType == "5")
            {
                cv_EQType = KEQType.esRoller1;
            }
            else if (EQType == "6")
            {
                cv_EQType = KEQType.esThin2;
            }

            else if (EQType == "7")
            {
                cv_EQType = KEQType.esVCP;

            }
            else if (EQType == "8")
            {
                cv_EQType = KEQType.esOCRnormal;
            }
            else if (EQType == "9")
            {
                cv_EQType = KEQType.esFirstOCRnormal;
            }
            else if (EQType == "10")
            {
                cv_EQType = KEQType.esALMEX;
            }
            else if (EQType == "11")
            {
                cv_EQType = KEQType.esThin1;
            }
            else if (EQType == "12")
            {
                cv_EQType = KEQType.esEtching1;
            }
            else if (EQType == "13")
            {
                cv_EQType = KEQType.esAlkalineOCR;
            }
            else if (EQType == "14")
            {
                cv_EQType = KEQType.esDEV;
            }
            else if (EQType == "15")
            {
                cv_EQType = KEQType.esSontsun;
            }
            string OPC = objIniFile.ReadString("OPC", "Use", "0");
            string PT = objIniFile.ReadString("TEST", "StartPanel", "0");
            string EXP = objIniFile.ReadString("EXP", "Use", "0");

            string OPCTIME = objIniFile.ReadString("OPC", "UpdateRate", "250");

            // Parsed with SysUtils.StrToInt, so the stored default 250 applies only when the key
            // is absent.
            opcUpdateRate = SysUtils.StrToInt(OPCTIME);

            string DBPATH = objIniFile.ReadString("DATABASE", "PATH", "c:\\");
            cv_dbpath = DBPATH;

            string DBTYPE = objIniFile.ReadString("DATABASE", "TYPE", "1");
            cv_dbtype = DBTYPE;

            string ADMIN_PW = objIniFile.ReadString("ADMIN", "PW", "CHANGE_ME");
            cv_admin_password = ADMIN_PW;

            string PE_PW = objIniFile.ReadString("ADMIN", "PE", "CHANGE_ME");
            cv_PE_password = PE_PW;

            string EE_PW = objIniFile.ReadString("ADMIN", "EE", "CHANGE_ME");
            cv_EE_password = EE_PW;



            // Field initializers run before the constructor body, so localmes, declared further
            // down, already exists here. Example: CODE a,b,c adds three entries, and an absent key
            // adds the single entry UNKNOW.
            string MES_E = objIniFile.ReadString("EVENT", "CODE", "UNKNOW");
            string[] split = MES_E.Split(',');
            foreach (var s in split)
            {
                localmes.Add(s);
            }

            string loadername = objIniFile.ReadString("LOADER_2D", "NAME", "LOADER");
            LDNAME = loadername;
            // Relies on GetPLCIOFormXML having run first, as the constructor ensures; otherwise no
            // reader name is stored.
            if (ReportObj.ContainsKey("ReaderNo_In"))
            {
                ReportObj["ReaderNo_In"].Value = LDNAME;
            }
            string loaderip = objIniFile.ReadString("LOADER_2D", "IP", "127.0.0.1");
            LDIP = loaderip;

            string unloadername = objIniFile.ReadString("UNLOADER_2D", "NAME", "UNLOADER");
            ULDNAME = unloadername;

            if (ReportObj.ContainsKey("ReaderNo_Out"))
            {
                ReportObj["ReaderNo_Out"].Value = ULDNAME;
            }
            string unloaderip = objIniFile.ReadString("UNLOADER_2D", "IP", "127.0.0.1");
            ULDIP = unloaderip;

            string retry = objIniFile.ReadString("LOADER_2D", "RETRY", "10");
            // Convert.ToInt32 throws on a non-numeric RETRY value, which ends construction.
            retrytime = Convert.ToInt32(retry);
        }
        public void DolistToXML()
        {
            string csvpath = @"D:\TEST.csv";
            if (SysUtils.FileExists(csvpath))
            {
                List<string> a_allline = new List<string>();
                List<string> a_list1 = new List<string>();
                List<string> a_list2 = new List<string>();
                Dictionary<string, string> lamp_value = new Dictionary<string, string>();


                SysUtils.LoadFromFile(csvpath, a_allline);

                SysUtils.StringSplit(a_allline[0], ",", a_list1, true);
                SysUtils.StringSplit(a_allline[a_allline.Count - 1], ",", a_list2, true);
                for (int i = 0; i < a_list1.Count; i++)
                {
                    lamp_value.Add(a_list1[i], a_list2[i]);
                }

            }
            string testj = "";


            List<string> iolist = new List<string>();
            List<string> SVlist = new List<string>();
            KXmlItem XML = new KXmlItem();
            XML.Text = "<Message Name=\"PLC_LAMP_VALUE\">" +
                        "<Event>" +
                            "<Item KGS_TYPE=\"A\" SVID=\"\" Port=\"\" Adress=\"\" Length=\"1\" Unit=\"\" Type=\"\" Scale=\"1\" Name=''></Item>" +
                        "</Event>" +
                    "</Message>";
            KXmlItem EventItem = XML.ItemsByName["Event"];
            KXmlItem item = EventItem.ItemsByName["Item"];
            for (int i = 0; i < iolist.Count; i++)
            {
                item.Attributes["SVID"] = SVlist[i];
                item.Attributes["Name"] = iolist[i];
                testj = testj + item.Text + "\r\n";
            }

        }
        public void DoPPSELECT(string m_recipename)
        {
            cv_Plckernel.DoPPSelect(m_recipename);
        }
        public string GetPlcObjValue(KPlckernel.PlcObj m_obj)
        {
            return cv_Plckernel.GetPlcObjValue(m_obj);
        }
        public void PLCKernelWriteLog(string m_str)
        {
            cv_Plckernel.DoWriteMessageLog(m_str);
        }
        public void DoTXTTOXML()
        {
            string COUNTPATH = FTP_PATH + "SVID.txt";
            string LENPATH = FTP_PATH + "NAME.txt";
            List<string> a_LEN = new List<string>();
            List<string> a_SVID = new List<string>();
            SysUtils.LoadFromFile(LENPATH, a_LEN);
            SysUtils.LoadFromFile(COUNTPATH, a_SVID);

            string TEST = "";



            KXmlItem XML = new KXmlItem();
            XML.Text = "<Message Name=\"PLC_LAMP_VALUE\">" +
                        "<Event>" +
                            "<Item KGS_TYPE=\"A\" SVID=\"\" Port=\"\" Adress=\"\" Length=\"1\" Unit=\"\" Type=\"\" Scale=\"1\" Name=''></Item>" +
                        "</Event>" +
                    "</Message>";
            KXmlItem EventItem = XML.ItemsByName["Event"];
            KXmlItem item = EventItem.ItemsByName["Item"];
            for (int i = 0; i < a_LEN.Count; i++)
            {
                item.Attributes["SVID"] = a_SVID[i];
                item.Attributes["Name"] = a_LEN[i];
                TEST = TEST + item.Text + "\r\n";
            }

        }
        /// <summary>
        /// Copies values from cv_JsonRecipeLise into the PLC kernel's write table for Thin2 or
        /// Thin1 equipment, matching by name; names absent from the table are ignored.
        /// </summary>
        private void UpdataFormJsonValue()
        {
            if (EQType == KEQType.esThin2)
            {

                foreach (PlcObj a in cv_JsonRecipeLise)
                {
                    if (cv_Plckernel.cv_Thin2WritePLC.ContainsKey(a.Name))
                    {

                        cv_Plckernel.cv_Thin2WritePLC[a.Name].Value = a.Value;

                    }
                }
            }
            else if (EQType == KEQType.esThin1)
            {

                foreach (PlcObj a in cv_JsonRecipeLise)
                {
                    if (cv_Plckernel.cv_Thin1WritePLC.ContainsKey(a.Name))
                    {

                        cv_Plckernel.cv_Thin1WritePLC[a.Name].Value = a.Value;

                    }
                }
            }

        }
        /// <summary>
        /// Opens the SECS kernel once, on the first DoProcess pass more than 3000 ms after the
        /// first call. Example: a first call at tick 10000 is only recorded, and a call at 13001
        /// opens the port.
        /// </summary>
        private void DelaySECSOpen()
        {
            int checktime = SysUtils.GetTickCount();
            if (cv_SECSOpenTime == 0)
            {
                cv_SECSOpenTime = checktime;
            }
            else
            {
                int timeelapsed = checktime - cv_SECSOpenTime;
                if (timeelapsed > 3000)
                {
                    if (cv_SECSOpen == false)
                    {
                        cv_SecsKernel.Open();
                        cv_SECSOpen = true;
                    }
                }

            }

        }
        /// <summary>
        /// Fills cv_account and cv_password in step from Admin.xml, so index i of one list belongs
        /// to index i of the other.
        /// </summary>
        private void GetAdminLISTFromXML()
        {
            KXmlItem XML = new KXmlItem();
            XML.LoadFromFile(System.Environment.CurrentDirectory + "\\..\\Config\\Admin.xml");
            if (XML.IsItemExist("AdminLIST"))
            {
                KXmlItem EventItem = XML.ItemsByName["AdminLIST"];
                if (EventItem.ItemNumber > 0)
                {
                    for (int i = 0; i < EventItem.ItemNumber; i++)
                    {
                        KXmlItem item = EventItem.Items[i];
                        cv_account.Add(item.Attributes["Account"]);
                        cv_password.Add(item.Attributes["Password"]);
                    }
                }

            }
        }
        /// <summary>
        /// Appends a line to a monthly file under D:\loginfo, creating the file first if needed.
        /// The hh pattern gives a 12-hour hour with no AM/PM marker. Any error, such as an absent
        /// folder, is swallowed and the line is lost.
        /// </summary>
        public void LogInfo(string pMessage)
        {
            string logFilePath = "D:\\loginfo\\" + DateTime.Now.ToString("yyyyMM") + ".log";
            StreamWriter sw = null;
            try
            {
                if (!File.Exists(logFilePath))
                {
                    File.Create(logFilePath).Close();
                }



                sw = new StreamWriter(logFilePath, true, System.Text.Encoding.UTF8);
                sw.WriteLine(DateTime.Now.ToString("yyyy/MM/dd-hh:mm:ss") + " " + pMessage);
            }
            catch (Exception)
            { }
            finally
            {
                if (sw != null) sw.Close();
            }
        }
        /// <summary>
        /// Clears the reference when the form is disposed, so a new form can be created next time;
        /// hostmsgform_Disposed does the same for hostmsgform.
        /// </summary>
        public void hostmsgform2_Disposed(object sender, EventArgs e)
        {
            hostmsgform2 = null;
        }
        public void hostmsgform_Disposed(object sender, EventArgs e)
        {
            hostmsgform = null;
        }
        public bool EDC_OCRSEND = false;
        public bool OCRSEND = false;
        public bool showform = false;
        public int CZ2 = 0;
        public HostMsgForm2 hostmsgform2 = null;
        public HostMsgForm hostmsgform = null;
        public string cv_dbpath = "";
        public string cv_dbtype = "";
        public int select_time = 0;
        public string cv_admin_password = "";
        public string cv_PE_password = "";
        public string cv_EE_password = "";
        public List<string> localmes = new List<string>();
        public string LDNAME = "";
        public string LDIP = "";
        public string ULDNAME = "";
        public string ULDIP = "";
        public bool GGFF = false;
        public bool LDconnect = false;
        public bool ULDconnect = false;
        public int read_count = 590;
        public int retrytime = 10;
        /// <summary>
        /// Appends every Serial_Number from table Serial_Numbers in the database at cv_dbpath to
        /// ppid_list; these are the recipe names checked by PP-SELECT, S7F25, SpeedSet and
        /// RecipeSET.
        /// </summary>
        public void accppidlist(List<string> ppid_list)
        {
            string connectionString = "Provider = Microsoft.ACE.OLEDB.12.0;";
            connectionString += "Data Source = " + cv_dbpath;
            using (OleDbConnection conn = new OleDbConnection(connectionString))
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand("select Serial_Number from Serial_Numbers", conn);
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    int i = 0;
                    while (reader.Read())
                    {
                        string oString = reader.GetString(0);
                        i = i + 1;
                        ppid_list.Add(oString);

                    }
                }
            }


        }
        /// <summary>
        /// Wraps a column name in square brackets after removing any closing bracket, so the name
        /// cannot end the bracketed identifier early; null becomes []. Example: a]b becomes [ab].
        /// </summary>
        private static string QuoteColumn(string m_Name)
        {
            return "[" + (m_Name ?? "").Replace("]", "") + "]";
        }
        /// <summary>
        /// Writes two columns of one recipe row; speed holds column, value, column, value. Returns
        /// 3 when the PPID is not a Serial_Number or an update throws, 0 otherwise; the first
        /// update stays in place if the second fails.
        /// </summary>
        public int SpeedSet(string ppid, List<string> speed)
        {
            List<string> ppid_list = new List<string>();
            accppidlist(ppid_list);
            int eAck = 3;
            for (int i = 0; i < ppid_list.Count; i++)
            {
                if (ppid_list[i] == ppid)
                {
                    eAck = 0;
                    break;
                }
            }
            if (eAck == 0)
            {
                try
                {
                    string connectionString = "Provider = Microsoft.ACE.OLEDB.12.0;";
                    connectionString += "Data Source = " + cv_dbpath;
                    using (OleDbConnection conn = new OleDbConnection(connectionString))
                    {
                        conn.Open();
                        OleDbCommand cmd = new OleDbCommand("UPDATE Serial_Numbers SET " + QuoteColumn(speed[0]) + "= ? WHERE Serial_Number = ?", conn);
                        cmd.Parameters.AddWithValue("@value", speed[1] ?? "");
                        cmd.Parameters.AddWithValue("@ppid", ppid ?? "");
                        cmd.ExecuteNonQuery();
                    }
                    using (OleDbConnection conn = new OleDbConnection(connectionString))
                    {
                        conn.Open();
                        OleDbCommand cmd = new OleDbCommand("UPDATE Serial_Numbers SET " + QuoteColumn(speed[2]) + "= ? WHERE Serial_Number = ?", conn);
                        cmd.Parameters.AddWithValue("@value", speed[3] ?? "");
                        cmd.Parameters.AddWithValue("@ppid", ppid ?? "");
                        cmd.ExecuteNonQuery();
                    }
                }
                catch
                {
                    eAck = 3;
                }
            }
            return eAck;
        }
        /// <summary>
        /// Stores a host recipe in Serial_Numbers and reports event 62 for an update or 61 for an
        /// insert. An existing PPID updates one column per command, using ParamList[0] as column
        /// and ParamList[3] as value. A new PPID is inserted into a fixed column list chosen by
        /// cv_dbtype: 12 columns after Serial_Number normally, 25 for type 2. Returns 0 on success
        /// and 3 on any database error, in which case no event is sent.
        /// </summary>
        public int RecipeSET(string ppid, List<KEqKernel.FormatedRecipeParam> process_cmd)
        {
            List<string> ppid_list = new List<string>();
            accppidlist(ppid_list);
            int i = 0;
            string ins = "";
            string ds = "";
            int eAck = 0;
            if (cv_dbtype == "2")
            {
                // Type 2 selects the wider insert; a PPID already present overrides this with 1
                // below.
                i = 2;
            }
            for (int m = 0; m < ppid_list.Count; m++)
            {
                if (ppid_list[m] == ppid)
                {
                    i = 1;
                    break;
                }
            }
            try
            {
                string connectionString = "Provider = Microsoft.ACE.OLEDB.12.0;";
                connectionString += "Data Source = " + cv_dbpath;
                switch (i)
                {
                    case 1:
                        for (int j = 0; j < process_cmd.Count; j++)
                        {
                            using (OleDbConnection conn = new OleDbConnection(connectionString))
                            {
                                conn.Open();
                                OleDbCommand cmd = new OleDbCommand("UPDATE Serial_Numbers SET " + QuoteColumn(process_cmd[j].ParamList[0]) + "= ? WHERE Serial_Number = ?", conn);
                                cmd.Parameters.AddWithValue("@value", process_cmd[j].ParamList[3] ?? "");
                                cmd.Parameters.AddWithValue("@ppid", ppid ?? "");
                                cmd.ExecuteNonQuery();
                            }
                        }
                        eAck = 0;
                        SendS6F11_EventReport(62);
                        break;
                    case 0:
                        // One placeholder per command. OLE DB binds ? by position and ignores the
                        // @p names, so the commands must arrive in column order and their count
                        // must match the column list. Example: 12 commands give 13 placeholders,
                        // the PPID plus 12 values.
                        for (int j = 0; j < process_cmd.Count; j++)
                        {
                            if (j == 0)
                            {
                                ds = "?";
                            }
                            else
                            {
                                ds = ds + ",?";
                            }

                        }
                        using (OleDbConnection conn = new OleDbConnection(connectionString))
                        {

                            conn.Open();
                            string selectQuery = "INSERT INTO Serial_Numbers(Serial_Number,sLength,sWidth,transfer_speed,Degreasing_Pressure,Hydrochloric_Acid_Wash_Pressure,Blower_Frequency,DegreasingAddto_CumulativeArea,DegreasingAddto_AddTime,DegreasingAddto_EmissionTime,Hydrochloric_Acid_Wash_CumulativeArea,Hydrochloric_Acid_Wash_AddTime,Hydrochloric_Acid_Wash_EmissionTime) values(?," + ds + ")";

                            OleDbCommand cmd = new OleDbCommand(selectQuery, conn);
                            cmd.Parameters.AddWithValue("@ppid", ppid ?? "");
                            for (int j = 0; j < process_cmd.Count; j++)
                            {
                                cmd.Parameters.AddWithValue("@p" + j, process_cmd[j].ParamList[3] ?? "");
                            }
                            cmd.ExecuteNonQuery();
                            eAck = 0;
                        }
                        SendS6F11_EventReport(61);
                        break;
                    case 2:
                        for (int j = 0; j < process_cmd.Count; j++)
                        {
                            if (j == 0)
                            {
                                ds = "?";
                            }
                            else
                            {
                                ds = ds + ",?";
                            }

                        }
                        using (OleDbConnection conn = new OleDbConnection(connectionString))
                        {

                            conn.Open();
                            string selectQuery = "INSERT INTO Serial_Numbers(Serial_Number,ParameterName,sLength,sWidth,Degreasing_Speed,Degreasing_Pressure,SuperCoarse_Up_Pressure,Blower_Frequency,DegreasingAddto_CumulativeArea,DegreasingAddto_AddTime,DegreasingAddto_EmissionTime,SuperCoarse_AddTo_CumulativeArea,SuperCoarse_AddTo_AddTime,SuperCoarse_AddTo_EmissionTime,Hydrochloric_Acid_Wash_Speed,Dry_Speed,SuperCoarse_Down_Pressure,Hydrochloric_Acid_Wash_Pressure,Anti_oxidation_Pressure,Hydrochloric_Acid_Wash_CumulativeArea,Hydrochloric_Acid_Wash_AddTime,Hydrochloric_Acid_Wash_EmissionTime,Anti_Oxidation_AddTo_CumulativeArea,Anti_Oxidation_AddTo_AddTime,Anti_Oxidation_AddTo_EmissionTime,Rinse789Start) values(?," + ds + ")";

                            OleDbCommand cmd = new OleDbCommand(selectQuery, conn);
                            cmd.Parameters.AddWithValue("@ppid", ppid ?? "");
                            for (int j = 0; j < process_cmd.Count; j++)
                            {
                                cmd.Parameters.AddWithValue("@p" + j, process_cmd[j].ParamList[3] ?? "");
                            }
                            cmd.ExecuteNonQuery();
                            eAck = 0;
                        }
                        SendS6F11_EventReport(61);
                        break;

                }
            }
            catch
            {
                eAck = 3;
            }
            return eAck;
        }

        /// <summary>
        /// Deletes the row whose Serial_Number equals ppid and returns the number of rows deleted,
        /// 0 when none matched.
        /// </summary>
        public int accdbdel(string ppid)
        {
            string connectionString = "Provider = Microsoft.ACE.OLEDB.12.0;Data Source= " + cv_dbpath;
            using (OleDbConnection conn = new OleDbConnection(connectionString))
            {
                conn.Open();
                OleDbDataAdapter adp = new OleDbDataAdapter("SELECT *FROM Serial_Numbers", conn);
                DataSet objSet = new DataSet();
                adp.Fill(objSet);

                string strSQL = "DELETE FROM Serial_Numbers WHERE Serial_Number = ?";
                OleDbCommand objCommand = new OleDbCommand(strSQL, conn);
                objCommand.Parameters.AddWithValue("@ppid", ppid ?? "");

                int intRecord = objCommand.ExecuteNonQuery();
                conn.Close();
                return intRecord;
            }
        }
        /// <summary>
        /// Returns one column of a recipe row as a string; an absent row or an empty value gives 0.
        /// The column must exist, or the reader indexer throws.
        /// </summary>
        public string accdb(string ppid, string name)
        {
            string connectionString = "Provider = Microsoft.ACE.OLEDB.12.0;";
            connectionString += "Data Source = " + cv_dbpath;
            string i = "";
            string SL = "";
            string SM = "";
            string RS = "";
            string ES = "";
            string MS = "";
            double SC = 0;
            double SA = 0;
            string DS = "";
            using (OleDbConnection conn = new OleDbConnection(connectionString))
            {
                conn.Open();
                OleDbCommand cmd = new OleDbCommand("select * from Serial_Numbers where Serial_Number=?", conn);
                cmd.Parameters.AddWithValue("@ppid", ppid ?? "");
                using (OleDbDataReader reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        i = reader[name].ToString();
                        if (i != null && i != "")
                        {
                            return i;
                        }
                        else
                        {
                            return "0";
                        }
                    }
                    else
                    {
                        return "0";
                    }
                }
            }
        }
        /// <summary>
        /// Posts change_local on the application bus for other modules to act on; doremote posts
        /// change_remote the same way.
        /// </summary>
        public void dolocal()
        {
            KXmlItem XML = new KXmlItem();
            XML.Text = "<Message Name=\"change_local\">" +
                        "<Event>" +
                        "</Event>" +
                    "</Message>";
            cv_AppEventBus.SendMessage("EqBase", "change_local", XML);
        }

        public void doremote()
        {
            KXmlItem XML = new KXmlItem();
            XML.Text = "<Message Name=\"change_remote\">" +
                        "<Event>" +
                        "</Event>" +
                    "</Message>";
            cv_AppEventBus.SendMessage("EqBase", "change_remote", XML);
        }

        /// <summary>
        /// Sends event 215, clears select_time and sends STOP to the equipment with ticket 0, which
        /// Rev treats as needing no host reply.
        /// </summary>
        public void dostop()
        {
            SendS6F11_EventReport(215);
            select_time = 0;
            SendMessage("@QCMD,STOP  " + "".PadRight(43, ' ') + ",0,");
        }
        public int recount = 0;
        private int changre = 0;
        private int changlo = 0;
        /// <summary>
        /// Debounces the PLC's local/remote input: status 1 while online local, or 0 while online
        /// remote, must be counted on more than five passes before the control state is switched,
        /// with events sent. Example: six passes reading 1 while online local switch to remote on
        /// the sixth.
        /// </summary>
        private void DoCheckStatus()
        {
            if (Plckernel.docheckstatus() == 1)
            {


                if (cv_ControlState == KControlState.csOnLineLocal)
                {
                    // changre is cleared only when it fires or on a counted status-0 pass while
                    // online remote, so counted passes need not be back to back; changlo behaves
                    // the same way in reverse.
                    changre++;
                    changlo = 0;
                    if (changre > 5)
                    {
                        changlo = 0;
                        changre = 0;
                        DoChangeEQControlState(KEQControlState.ecRemote, true);
                    }
                }
            }
            else if(Plckernel.docheckstatus() == 0)
            {
                if (cv_ControlState == KControlState.csOnLineRemote)
                {
                    changlo++;
                    changre = 0;
                    if (changlo > 5)
                    {
                        changlo = 0;
                        changre = 0;
                        DoChangeEQControlState(KEQControlState.ecLocal, true);
                    }
                }
            }
        }
        public string sendCommandToAllReaders(string ip)
        {
            return "";
        }
        public string sendCommandToAllReadersoff(string ip)
        {
            return "";
        }
        public void w_eqtoeqlog(string msg)
        {
            cv_EqKernel.writellog(msg);
        }

        /// <summary>
        /// One alarm from Alarm.xml; Enable is 1 when the alarm is reported to the host.
        /// </summary>
        public class AlarmClass
        {
            public uint ID;
            public uint Enable;
            public string Message;
            public string Type;
            public string Name;
        }
        public class Item
        {
            public string Id;
            public string Name;
            public string ParameterName;
            public string Value;
            public string Unit;
            public string CheckPoint;
            public string LinkType;
            public string Status;
            public string LinkData;
            public string DataType;
            public string StepName;
            public string NumberMax;
            public string NumberMin;
            public string RMSClass;
            public string ChiDesc;
            public string MaxValue;
            public string MinValue;
            public string Remark;
            public string Location;
            public string LocationType;
            public string Separatestring;
            public string LocationIndex;
            public string PreFix;
            public string PostFix;
            public string TCL;
            public string UCL;
            public string LCL;
            public string ChamberName;
        }
        /// <summary>
        /// Holds a recipe record with its parameters as Item entries; cv_RecipeObj and
        /// cv_RecipeObj2 are of this type.
        /// </summary>
        public class RootObject
        {
            public string Eqp_Name;
            public string RMSName;
            public object StepId;
            public object StepName;
            public bool ResultFlag;
            public string ResultMessage;
            public string RecipeName;
            public string Version;
            public object Machine_Descript;
            public List<Item> Items;
            public object RecipeNames;
            public bool IsMultiRecipe;
            public string TypeStatus;
            public string RecipeStatus;
        }
    }
}
