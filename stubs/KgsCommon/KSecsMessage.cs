// Stand-in for the maker's KgsCommon library (not served): a SECS-II message and a primary/reply transaction.
using System;
using System.Collections.Generic;

namespace KgsCommon
{
    public class KSecsMessage
    {
        private KSecsItem cv_RootItem = new KSecsItem();

        public KSecsMessage()
        {
        }

        public int Stream { get; set; }

        public int Function { get; set; }

        public bool WBit { get; set; }

        public KSecsItem RootItem
        {
            get { return cv_RootItem; }
            set { cv_RootItem = value ?? new KSecsItem(); }
        }

        // The definition tag the message was loaded under (null when none).
        internal string Tag { get; set; }

        internal KSecsMessage CloneMessage()
        {
            KSecsMessage copy = new KSecsMessage();
            copy.Stream = Stream;
            copy.Function = Function;
            copy.WBit = WBit;
            copy.Tag = Tag;
            copy.cv_RootItem = new KSecsItem(cv_RootItem);
            return copy;
        }

        public List<string> TextByStrings
        {
            get
            {
                List<string> lines = new List<string>();
                lines.Add("S" + Stream + "F" + Function + (WBit ? " W" : ""));
                if (cv_RootItem.HasBody)
                    lines.AddRange(cv_RootItem.TextByStrings);
                lines.Add(".");
                return lines;
            }
        }
    }

    public class KSecsTransaction
    {
        internal KSecsTransaction(uint m_Ticket, uint m_SystemBytes, KSecsMessage m_Primary)
        {
            Ticket = m_Ticket;
            SystemBytes = m_SystemBytes;
            Primary = m_Primary;
        }

        public uint Ticket { get; private set; }

        public KSecsMessage Primary { get; private set; }

        public KSecsMessage Secondary { get; set; }

        internal uint SystemBytes { get; private set; }

        // For a sent primary waiting for its reply: when T3 runs out, and its tag for the error event.
        internal DateTime T3Deadline { get; set; }

        internal string Tag { get; set; }

        internal bool IsDefined { get; set; }
    }
}
