// Stand-in for the maker's KgsCommon library (not served): an XML element tree with typed values.
// The value type is kept in the attribute KGS_TYPE (L, B, BOOLEAN, A, I1 .. U8, F4, F8).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace KgsCommon
{
    public class KXmlItem
    {
        private const string TypeAttribute = "KGS_TYPE";

        private static readonly string[] cv_TypeCodes =
        {
            "L", "B", "BOOLEAN", "A", "I1", "I2", "I4", "I8", "U1", "U2", "U4", "U8", "F4", "F8"
        };

        private string cv_Name = "";
        private string cv_Value = "";
        private readonly Dictionary<string, string> cv_Attributes = new Dictionary<string, string>();
        private List<KXmlItem> cv_Children = new List<KXmlItem>();
        private readonly ItemList cv_Items;
        private readonly ItemByNameList cv_ItemsByName;
        private readonly AttributeList cv_AttributeList;

        public KXmlItem()
        {
            cv_Items = new ItemList(this);
            cv_ItemsByName = new ItemByNameList(this);
            cv_AttributeList = new AttributeList(this);
        }

        public KXmlItem(KXmlItem m_Source) : this()
        {
            if (m_Source != null)
            {
                cv_Name = m_Source.cv_Name;
                CopyContentFrom(m_Source);
            }
        }

        public KXmlItem Clone()
        {
            return new KXmlItem(this);
        }

        // Takes a deep copy of the source's value, attributes and children; the name stays.
        private void CopyContentFrom(KXmlItem m_Source)
        {
            string value = m_Source.cv_Value;
            Dictionary<string, string> attributes = new Dictionary<string, string>(m_Source.cv_Attributes);
            List<KXmlItem> children = new List<KXmlItem>();
            foreach (KXmlItem child in m_Source.cv_Children)
                children.Add(new KXmlItem(child));
            cv_Value = value;
            cv_Attributes.Clear();
            foreach (KeyValuePair<string, string> kv in attributes)
                cv_Attributes.Add(kv.Key, kv.Value);
            cv_Children = children;
        }

        private void MakeEmpty()
        {
            cv_Name = "";
            cv_Value = "";
            cv_Attributes.Clear();
            cv_Children = new List<KXmlItem>();
        }

        public string Name
        {
            get { return cv_Name; }
            set { cv_Name = value ?? ""; }
        }

        public ItemList Items
        {
            get { return cv_Items; }
        }

        public ItemByNameList ItemsByName
        {
            get { return cv_ItemsByName; }
        }

        public AttributeList Attributes
        {
            get { return cv_AttributeList; }
        }

        public Dictionary<string, string> AttributesMap
        {
            get { return cv_Attributes; }
        }

        public KSecsItemType ItemType
        {
            get
            {
                if (cv_Children.Count > 0)
                    return KSecsItemType.List;
                string code;
                if (!cv_Attributes.TryGetValue(TypeAttribute, out code))
                    return KSecsItemType.Ascii;
                int index = Array.IndexOf(cv_TypeCodes, (code ?? "").Trim().ToUpperInvariant());
                return index < 0 ? KSecsItemType.Ascii : (KSecsItemType)index;
            }
            set
            {
                int index = (int)value;
                cv_Attributes[TypeAttribute] = index >= 0 && index < cv_TypeCodes.Length ? cv_TypeCodes[index] : "A";
            }
        }

        public string AsString
        {
            get { return cv_Value; }
            set { cv_Value = value ?? ""; }
        }

        public uint AsU4
        {
            get
            {
                uint result;
                return uint.TryParse(cv_Value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
            }
        }

        public int ItemNumber
        {
            get
            {
                KSecsItemType type = ItemType;
                if (type == KSecsItemType.List)
                    return cv_Children.Count;
                if (type == KSecsItemType.Binary)
                    return SysUtils.HexToBinary(cv_Value).Length;
                return cv_Value.Length == 0 ? 0 : 1;
            }
            set
            {
                int count = Math.Max(0, value);
                while (cv_Children.Count < count)
                    cv_Children.Add(new KXmlItem());
                if (cv_Children.Count > count)
                    cv_Children.RemoveRange(count, cv_Children.Count - count);
                ItemType = KSecsItemType.List;
            }
        }

        public KXmlItem AddItem()
        {
            KXmlItem item = new KXmlItem();
            cv_Children.Add(item);
            return item;
        }

        public bool IsItemExist(string m_Name)
        {
            return FindByName(m_Name) != null;
        }

        // The item itself when it has the name, else the first descendant with it (pre-order).
        private KXmlItem FindByName(string m_Name)
        {
            if (cv_Name == m_Name)
                return this;
            foreach (KXmlItem child in cv_Children)
            {
                KXmlItem found = child.FindByName(m_Name);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void SetRawData(byte[] m_Data, int m_Count)
        {
            int count = m_Data == null ? 0 : Math.Max(0, Math.Min(m_Count, m_Data.Length));
            StringBuilder sb = new StringBuilder(count * 2);
            for (int i = 0; i < count; i++)
                sb.Append(m_Data[i].ToString("X2"));
            cv_Children = new List<KXmlItem>();
            cv_Value = sb.ToString();
            ItemType = KSecsItemType.Binary;
        }

        public byte[] GetRawData()
        {
            if (ItemType == KSecsItemType.Binary)
                return SysUtils.HexToBinary(cv_Value);
            return Encoding.UTF8.GetBytes(cv_Value);
        }

        // ---- XML text ----

        public string Text
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                WriteXml(sb, null, 0);
                return sb.ToString();
            }
            set
            {
                ParseText(value ?? "");
            }
        }

        public List<string> XmlByStrings
        {
            get
            {
                List<string> lines = new List<string>();
                WriteXml(null, lines, 0);
                return lines;
            }
        }

        public void LoadFromFile(string m_PathName)
        {
            try
            {
                using (FileStream fs = new FileStream(m_PathName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    LoadFromStream(fs);
                }
            }
            catch (Exception)
            {
                MakeEmpty();
            }
        }

        // Parses the stream; false (and an empty item) when it is not XML.
        internal bool LoadFromStream(Stream m_Stream)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(m_Stream, ReaderSettings()))
                {
                    LoadFromReader(reader);
                    return true;
                }
            }
            catch (Exception)
            {
                MakeEmpty();
                return false;
            }
        }

        public void SaveToFile(string m_PathName)
        {
            SaveToFile(m_PathName, true);
        }

        public void SaveToFile(string m_PathName, bool m_WithHeader)
        {
            File.WriteAllText(m_PathName, ToDocument(m_WithHeader), new UTF8Encoding(false));
        }

        // The indented XML as a document text, optionally with an XML declaration.
        internal string ToDocument(bool m_WithHeader)
        {
            StringBuilder sb = new StringBuilder();
            if (m_WithHeader)
                sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>").Append(Environment.NewLine);
            foreach (string line in XmlByStrings)
                sb.Append(line).Append(Environment.NewLine);
            return sb.ToString();
        }

        private static XmlReaderSettings ReaderSettings()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.DtdProcessing = DtdProcessing.Ignore;
            settings.XmlResolver = null;
            settings.IgnoreComments = true;
            settings.IgnoreProcessingInstructions = true;
            settings.CheckCharacters = false;
            return settings;
        }

        // Parses the XML text; false (and an empty item) when it is not XML.
        internal bool ParseText(string m_Text)
        {
            try
            {
                using (XmlReader reader = XmlReader.Create(new StringReader(m_Text), ReaderSettings()))
                {
                    LoadFromReader(reader);
                    return true;
                }
            }
            catch (Exception)
            {
                MakeEmpty();
                return false;
            }
        }

        private void LoadFromReader(XmlReader m_Reader)
        {
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            doc.XmlResolver = null;
            doc.Load(m_Reader);
            KXmlItem root = FromElement(doc.DocumentElement);
            cv_Name = root.cv_Name;
            CopyContentFrom(root);
        }

        private static KXmlItem FromElement(XmlElement m_Element)
        {
            KXmlItem item = new KXmlItem();
            item.cv_Name = m_Element.Name;
            foreach (XmlAttribute attribute in m_Element.Attributes)
                item.cv_Attributes[attribute.Name] = attribute.Value;
            bool hasElements = false;
            foreach (XmlNode node in m_Element.ChildNodes)
            {
                if (node is XmlElement)
                {
                    hasElements = true;
                    item.cv_Children.Add(FromElement((XmlElement)node));
                }
            }
            StringBuilder text = new StringBuilder();
            foreach (XmlNode node in m_Element.ChildNodes)
            {
                bool isText = node.NodeType == XmlNodeType.Text || node.NodeType == XmlNodeType.CDATA;
                bool isSpace = node.NodeType == XmlNodeType.Whitespace || node.NodeType == XmlNodeType.SignificantWhitespace;
                if (isText || (isSpace && !hasElements))
                    text.Append(node.Value);
            }
            item.cv_Value = hasElements ? text.ToString().Trim() : text.ToString();
            return item;
        }

        // Writes the element compact into m_Builder, or indented one line per element into m_Lines.
        private void WriteXml(StringBuilder m_Builder, List<string> m_Lines, int m_Level)
        {
            string name = cv_Name.Length > 0 ? cv_Name : "Item";
            StringBuilder sb = m_Builder ?? new StringBuilder();
            if (m_Lines != null)
                sb.Append(' ', m_Level * 2);
            sb.Append('<').Append(name);
            foreach (KeyValuePair<string, string> kv in cv_Attributes)
                sb.Append(' ').Append(kv.Key).Append("=\"").Append(Escape(kv.Value, true)).Append('"');
            if (cv_Children.Count == 0)
            {
                if (cv_Value.Length == 0)
                    sb.Append(" />");
                else
                    sb.Append('>').Append(Escape(cv_Value, false)).Append("</").Append(name).Append('>');
                if (m_Lines != null)
                    m_Lines.Add(sb.ToString());
                return;
            }
            sb.Append('>').Append(Escape(cv_Value, false));
            if (m_Lines != null)
                m_Lines.Add(sb.ToString());
            foreach (KXmlItem child in cv_Children)
                child.WriteXml(m_Builder, m_Lines, m_Level + 1);
            if (m_Lines != null)
                m_Lines.Add(new string(' ', m_Level * 2) + "</" + name + ">");
            else
                sb.Append("</").Append(name).Append('>');
        }

        private static string Escape(string m_Text, bool m_InAttribute)
        {
            StringBuilder sb = new StringBuilder(m_Text.Length);
            foreach (char c in m_Text)
            {
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    case '"': sb.Append(m_InAttribute ? "&quot;" : "\""); break;
                    default:
                        if (c < 0x20 && (c != '\t' || m_InAttribute))
                            sb.Append("&#x").Append(((int)c).ToString("X")).Append(';');
                        else
                            sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        // ---- indexer objects ----

        public class ItemList
        {
            private readonly KXmlItem cv_Owner;

            internal ItemList(KXmlItem m_Owner)
            {
                cv_Owner = m_Owner;
            }

            public KXmlItem this[int m_Index]
            {
                get
                {
                    Grow(m_Index);
                    return cv_Owner.cv_Children[m_Index];
                }
                set
                {
                    KXmlItem copy = value == null ? new KXmlItem() : new KXmlItem(value);
                    Grow(m_Index);
                    cv_Owner.cv_Children[m_Index] = copy;
                }
            }

            private void Grow(int m_Index)
            {
                if (m_Index < 0)
                    throw new ArgumentOutOfRangeException("m_Index");
                while (cv_Owner.cv_Children.Count <= m_Index)
                    cv_Owner.cv_Children.Add(new KXmlItem());
            }
        }

        public class ItemByNameList
        {
            private readonly KXmlItem cv_Owner;

            internal ItemByNameList(KXmlItem m_Owner)
            {
                cv_Owner = m_Owner;
            }

            public KXmlItem this[string m_Name]
            {
                get
                {
                    KXmlItem found = cv_Owner.FindByName(m_Name);
                    if (found != null)
                        return found;
                    KXmlItem detached = new KXmlItem();
                    detached.Name = m_Name;
                    return detached;
                }
                set
                {
                    KXmlItem found = cv_Owner.FindByName(m_Name);
                    if (found != null)
                        found.CopyContentFrom(value ?? new KXmlItem());
                }
            }
        }

        public class AttributeList
        {
            private readonly KXmlItem cv_Owner;

            internal AttributeList(KXmlItem m_Owner)
            {
                cv_Owner = m_Owner;
            }

            public string this[string m_Name]
            {
                get
                {
                    string value;
                    return cv_Owner.cv_Attributes.TryGetValue(m_Name, out value) ? value ?? "" : "";
                }
                set
                {
                    cv_Owner.cv_Attributes[m_Name] = value ?? "";
                }
            }
        }
    }
}
