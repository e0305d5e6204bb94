/*
 * Lets any number of KCommonIF instances exchange XML app events through one static bus.
 * AddEventHandler records a handler and subscribes the instance to that message id. AddEvent and
 * SendAppEvnetMessage then put a copy of each published event on the queue of every subscribed
 * instance. Each instance's worker drains its own queue in arrival order, runs the handlers and
 * then calls DoProcess. A subclass has to set cv_Initialized at the end of its own constructor,
 * because until then its worker neither delivers nor processes; events only wait in the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using KgsCommon;

namespace ZALBETOR
{
    /// <summary>
    /// The base of every kernel: a lock, the logs, and the one process-wide app event bus. Each
    /// instance has its own background worker that, once cv_Initialized is set, delivers the app
    /// events it subscribed to and then calls DoProcess, every few tens of milliseconds.
    /// </summary>
    public class KCommonIF
    {
        /// <summary>
        /// m_ChannelId is the publisher's cv_ChannelId, or the id passed to AddEvent.
        /// </summary>
        public delegate void AppEventHandler(string m_ChannelId, string m_MessageId, KXmlItem m_Message);

        /// <summary>
        /// Monitor locks are reentrant, so the same thread may Enter again. Each Enter must be
        /// matched by a Leave on the same thread, otherwise Monitor.Exit throws
        /// SynchronizationLockException.
        /// </summary>
        public class KCriticalSection
        {
            public void Enter()
            {
                Monitor.Enter(this);
            }

            public void Leave()
            {
                Monitor.Exit(this);
            }
        }

        /// <summary>
        /// Whatever any instance publishes reaches every handler registered for that message id,
        /// each on its own instance's worker.
        /// </summary>
        public class KAppEventBus
        {
            /// <summary>
            /// Maps a message id to its receivers. Subscribe keeps each receiver at most once per
            /// id.
            /// </summary>
            private readonly Dictionary<string, List<KCommonIF>> cv_Subscribers = new Dictionary<string, List<KCommonIF>>();

            /// <summary>
            /// A receiver already listed is not added again. One instance therefore gets a single
            /// copy of each event, however many handlers it registered for that id, and DoWork runs
            /// all of them from that copy.
            /// </summary>
            public void Subscribe(string m_MessageId, KCommonIF m_Receiver)
            {
                lock (cv_Subscribers)
                {
                    if (!cv_Subscribers.ContainsKey(m_MessageId))
                    {
                        cv_Subscribers[m_MessageId] = new List<KCommonIF>();
                    }
                    if (!cv_Subscribers[m_MessageId].Contains(m_Receiver))
                    {
                        cv_Subscribers[m_MessageId].Add(m_Receiver);
                    }
                }
            }

            /// <summary>
            /// The receiver list is copied under the lock and the events are queued outside it, so
            /// Subscribe from other threads never waits on delivery. An id with no subscribers is
            /// dropped silently. The publisher never waits for handlers, and it gets its own event
            /// back when it is subscribed to that id.
            /// </summary>
            public void SendMessage(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
            {
                List<KCommonIF> receivers;
                lock (cv_Subscribers)
                {
                    if (!cv_Subscribers.ContainsKey(m_MessageId))
                    {
                        return;
                    }
                    // The same KXmlItem object goes to every receiver, not a copy of it.
                    receivers = new List<KCommonIF>(cv_Subscribers[m_MessageId]);
                }
                foreach (KCommonIF receiver in receivers)
                {
                    receiver.Enqueue(m_ChannelId, m_MessageId, m_Message);
                }
            }
        }

        private class KAppEvent
        {
            public string ChannelId;
            public string MessageId;
            public KXmlItem Message;
        }

        /// <summary>
        /// Static, so every instance in the process shares this one bus.
        /// </summary>
        private static readonly KAppEventBus g_AppEventBus = new KAppEventBus();
        /// <summary>
        /// The longest wait, in milliseconds, between two cycles of DoWork. DoProcess runs about
        /// every 20 ms plus the time its work takes, and sooner when an event arrives.
        /// </summary>
        private const int PROCESS_INTERVAL = 20;

        /// <summary>
        /// Defaults to the shared bus. An instance given another bus would only exchange events
        /// with instances on that same bus.
        /// </summary>
        protected KAppEventBus cv_AppEventBus = g_AppEventBus;
        protected KCriticalSection cv_Cs = new KCriticalSection();
        protected string cv_ChannelId = "";
        protected string cv_LogModule = "";
        protected bool cv_IsConnected = false;
        /// <summary>
        /// Until this is true the worker only loops. Events keep piling up in cv_EventQueue and are
        /// delivered in order once it is set.
        /// </summary>
        protected bool cv_Initialized = false;
        public bool cv_HostOnLine = false;
        public bool cv_HostOnineS1F13 = false;

        private readonly Dictionary<string, List<AppEventHandler>> cv_EventHandlers = new Dictionary<string, List<AppEventHandler>>();
        private readonly Queue<KAppEvent> cv_EventQueue = new Queue<KAppEvent>();
        /// <summary>
        /// An AutoResetEvent, so several Set calls before the worker wakes collapse into one
        /// wake-up. No event is lost by this, because each wake-up drains the whole queue.
        /// </summary>
        private readonly AutoResetEvent cv_EventSignal = new AutoResetEvent(false);

        public KMemoLog Log { get; set; }
        public KMemoLog MsgLog { get; set; }
        public KMemoLog MsgMoveInLog { get; set; }
        public KMemoLog MsgMoveOutLog { get; set; }

        public bool IsConnected
        {
            get { return cv_IsConnected; }
        }

        /// <summary>
        /// The worker starts here, before any derived constructor has run, which is why DoWork
        /// checks cv_Initialized on every cycle. It is a background thread, so it does not keep the
        /// process alive, and its loop never ends.
        /// </summary>
        public KCommonIF()
        {
            Thread worker = new Thread(DoWork);
            worker.IsBackground = true;
            worker.Start();
        }

        /// <summary>
        /// The handler entry is stored before the instance subscribes. Any event that reaches this
        /// instance's queue therefore finds a handler list in DoWork. The same handler added twice
        /// runs twice per event, while the bus still delivers a single copy.
        /// </summary>
        public void AddEventHandler(string m_MessageId, AppEventHandler m_Handler)
        {
            lock (cv_EventHandlers)
            {
                if (!cv_EventHandlers.ContainsKey(m_MessageId))
                {
                    cv_EventHandlers[m_MessageId] = new List<AppEventHandler>();
                }
                cv_EventHandlers[m_MessageId].Add(m_Handler);
            }
            cv_AppEventBus.Subscribe(m_MessageId, this);
        }

        /// <summary>
        /// Publishes under any channel id the caller names, unlike SendAppEvnetMessage, which
        /// always uses this instance's cv_ChannelId.
        /// </summary>
        public void AddEvent(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            cv_AppEventBus.SendMessage(m_ChannelId, m_MessageId, m_Message);
        }

        public void SendAppEvnetMessage(string m_MessageId, KXmlItem m_Message)
        {
            cv_AppEventBus.SendMessage(cv_ChannelId, m_MessageId, m_Message);
        }

        /// <summary>
        /// Called by the bus on the publisher's thread. The event is queued under the lock and the
        /// worker is then signalled, so it wakes at once instead of waiting out PROCESS_INTERVAL.
        /// </summary>
        private void Enqueue(string m_ChannelId, string m_MessageId, KXmlItem m_Message)
        {
            KAppEvent appEvent = new KAppEvent();
            appEvent.ChannelId = m_ChannelId;
            appEvent.MessageId = m_MessageId;
            appEvent.Message = m_Message;
            lock (cv_EventQueue)
            {
                cv_EventQueue.Enqueue(appEvent);
            }
            cv_EventSignal.Set();
        }

        /// <summary>
        /// Each cycle waits, skips everything until cv_Initialized, drains every queued event in
        /// FIFO order and then calls DoProcess once. An exception from one handler is logged and
        /// the remaining handlers and events still run. An exception from DoProcess is logged and
        /// the loop goes on.
        /// </summary>
        private void DoWork()
        {
            while (true)
            {
                cv_EventSignal.WaitOne(PROCESS_INTERVAL);
                if (!cv_Initialized)
                {
                    continue;
                }
                while (true)
                {
                    KAppEvent appEvent;
                    lock (cv_EventQueue)
                    {
                        if (cv_EventQueue.Count == 0)
                        {
                            break;
                        }
                        appEvent = cv_EventQueue.Dequeue();
                    }
                    List<AppEventHandler> handlers;
                    lock (cv_EventHandlers)
                    {
                        // The handler list is copied, so handlers run without the lock held and
                        // other threads can add handlers in the meantime.
                        handlers = new List<AppEventHandler>(cv_EventHandlers[appEvent.MessageId]);
                    }
                    foreach (AppEventHandler handler in handlers)
                    {
                        try
                        {
                            handler(appEvent.ChannelId, appEvent.MessageId, appEvent.Message);
                        }
                        catch (Exception e)
                        {
                            WriteLog("[" + appEvent.MessageId + "] " + e.ToString());
                        }
                    }
                }
                try
                {
                    DoProcess();
                }
                catch (Exception e)
                {
                    WriteLog("[DoProcess] " + e.ToString());
                }
            }
        }

        /// <summary>
        /// A subclass overrides this for its periodic work. It runs on the worker after that
        /// cycle's events and never runs at the same time as this instance's handlers.
        /// </summary>
        protected virtual void DoProcess()
        {
        }

        public int GetTickCount()
        {
            return SysUtils.GetTickCount();
        }

        /// <summary>
        /// A null log swallows the text. Otherwise it is prefixed with the module name, for example
        /// "[MainForm] text".
        /// </summary>
        private void WriteTo(KMemoLog m_Log, string m_Text)
        {
            if (m_Log != null)
            {
                m_Log.WriteLog("[" + cv_LogModule + "] " + m_Text);
            }
        }

        public void WriteLog(string m_Text)
        {
            WriteTo(Log, m_Text);
        }

        /// <summary>
        /// Function and line are joined without a separator. For example, ("Run", "12", "x") with
        /// module "Eq" gives "[Eq] Run12 x".
        /// </summary>
        public void WriteLog(string m_Function, string m_Line, string m_Text)
        {
            WriteTo(Log, m_Function + m_Line + " " + m_Text);
        }

        public void WriteMessageLog(string m_Text)
        {
            WriteTo(MsgLog, m_Text);
        }

        public void WriteTxLog(string m_Text)
        {
            WriteTo(MsgLog, m_Text);
        }

        public void WriteMoveInLog(string m_Text)
        {
            WriteTo(MsgMoveInLog, m_Text);
        }
    }
}
