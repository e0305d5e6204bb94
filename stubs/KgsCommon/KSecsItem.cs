// Stand-in for the maker's KgsCommon library (not served): a SECS-II item (value kept as the big-endian raw bytes of its format, or a child list).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace KgsCommon
{
    public sealed class KSecsItemCollection
    {
        private readonly KSecsItem cv_Owner;

        internal KSecsItemCollection(KSecsItem m_Owner)
        {
            cv_Owner = m_Owner;
        }

        public KSecsItem this[int m_Index]
        {
            get { return cv_Owner.ChildAt(m_Index); }
            set { cv_Owner.SetChildAt(m_Index, value); }
        }
    }

    public sealed class KSecsItemNameCollection
    {
        private readonly KSecsItem cv_Owner;

        internal KSecsItemNameCollection(KSecsItem m_Owner)
        {
            cv_Owner = m_Owner;
        }

        public KSecsItem this[string m_Name]
        {
            get { return cv_Owner.FindByName(m_Name) ?? new KSecsItem(); }
            set
            {
                KSecsItem found = cv_Owner.FindByName(m_Name);
                if (found != null && value != null)
                    found.CopyBodyFrom(value);
            }
        }
    }

    public class KSecsItem
    {
        private static readonly CultureInfo cv_Inv = CultureInfo.InvariantCulture;
        private static readonly KSecsItemType[] cv_Types =
        {
            KSecsItemType.List, KSecsItemType.Binary, KSecsItemType.Boolean, KSecsItemType.Ascii,
            KSecsItemType.Integer1, KSecsItemType.Integer2, KSecsItemType.Integer4, KSecsItemType.Integer8,
            KSecsItemType.UInteger1, KSecsItemType.UInteger2, KSecsItemType.UInteger4, KSecsItemType.UInteger8,
            KSecsItemType.Float4, KSecsItemType.Float8,
        };
        private static readonly byte[] cv_Codes = { 0x00, 0x20, 0x24, 0x40, 0x64, 0x68, 0x70, 0x60, 0xA4, 0xA8, 0xB0, 0xA0, 0x90, 0x80 };
        private static readonly string[] cv_Sml = { "L", "B", "BOOLEAN", "A", "I1", "I2", "I4", "I8", "U1", "U2", "U4", "U8", "F4", "F8" };

        private string cv_Name = "";
        private KSecsItemType cv_Type = KSecsItemType.List;
        private byte[] cv_Data = new byte[0];
        private List<KSecsItem> cv_Children = new List<KSecsItem>();
        private bool cv_HasBody;
        private int cv_FixedLength;
        private KSecsItemCollection cv_Items;
        private KSecsItemNameCollection cv_ItemsByName;

        public KSecsItem()
        {
        }

        public KSecsItem(KSecsItem m_Source)
        {
            if (m_Source == null)
                return;
            cv_Name = m_Source.cv_Name;
            cv_FixedLength = m_Source.cv_FixedLength;
            CopyBodyFrom(m_Source);
            cv_HasBody = m_Source.cv_HasBody;
        }

        public KSecsItem Clone()
        {
            return new KSecsItem(this);
        }

        internal bool HasBody
        {
            get { return cv_HasBody; }
            set { cv_HasBody = value; }
        }

        internal List<KSecsItem> Children
        {
            get { return cv_Children; }
        }

        public string Name
        {
            get { return cv_Name; }
            set { cv_Name = value ?? ""; }
        }

        public KSecsItemType ItemType
        {
            get { return cv_Type; }
            set
            {
                if (value != cv_Type)
                {
                    cv_Type = value;
                    cv_Data = new byte[0];
                    cv_Children = new List<KSecsItem>();
                }
                cv_HasBody = true;
            }
        }

        internal static int ElementSize(KSecsItemType m_Type)
        {
            switch (m_Type)
            {
                case KSecsItemType.List: return 0;
                case KSecsItemType.Integer2:
                case KSecsItemType.UInteger2: return 2;
                case KSecsItemType.Integer4:
                case KSecsItemType.UInteger4:
                case KSecsItemType.Float4: return 4;
                case KSecsItemType.Integer8:
                case KSecsItemType.UInteger8:
                case KSecsItemType.Float8: return 8;
                default: return 1;
            }
        }

        public int ItemNumber
        {
            get { return cv_Type == KSecsItemType.List ? cv_Children.Count : cv_Data.Length / ElementSize(cv_Type); }
            set
            {
                int n = Math.Max(0, value);
                cv_HasBody = true;
                if (cv_Type == KSecsItemType.List)
                {
                    while (cv_Children.Count < n)
                        cv_Children.Add(new KSecsItem());
                    if (cv_Children.Count > n)
                        cv_Children.RemoveRange(n, cv_Children.Count - n);
                    return;
                }
                int oldLength = cv_Data.Length;
                Array.Resize(ref cv_Data, n * ElementSize(cv_Type));
                if (cv_Type == KSecsItemType.Ascii)
                {
                    for (int i = oldLength; i < cv_Data.Length; i++)
                        cv_Data[i] = (byte)' ';
                }
            }
        }

        public KSecsItemCollection Items
        {
            get
            {
                if (cv_Type != KSecsItemType.List)
                    ItemType = KSecsItemType.List;
                return cv_Items ?? (cv_Items = new KSecsItemCollection(this));
            }
        }

        public KSecsItemNameCollection ItemsByName
        {
            get { return cv_ItemsByName ?? (cv_ItemsByName = new KSecsItemNameCollection(this)); }
        }

        internal KSecsItem ChildAt(int m_Index)
        {
            if (m_Index < 0)
                throw new ArgumentOutOfRangeException("m_Index");
            if (cv_Type != KSecsItemType.List)
                ItemType = KSecsItemType.List;
            cv_HasBody = true;
            while (cv_Children.Count <= m_Index)
                cv_Children.Add(new KSecsItem());
            return cv_Children[m_Index];
        }

        internal void SetChildAt(int m_Index, KSecsItem m_Item)
        {
            ChildAt(m_Index);
            cv_Children[m_Index] = m_Item == null ? new KSecsItem() : new KSecsItem(m_Item);
        }

        internal KSecsItem FindByName(string m_Name)
        {
            if (cv_Name == m_Name)
                return this;
            foreach (KSecsItem child in cv_Children)
            {
                KSecsItem found = child.FindByName(m_Name);
                if (found != null)
                    return found;
            }
            return null;
        }

        // Takes format, value and (copies of the) children of m_Source; the name stays.
        internal void CopyBodyFrom(KSecsItem m_Source)
        {
            cv_Type = m_Source.cv_Type;
            cv_Data = (byte[])m_Source.cv_Data.Clone();
            List<KSecsItem> children = new List<KSecsItem>();
            foreach (KSecsItem child in m_Source.cv_Children)
                children.Add(new KSecsItem(child));
            cv_Children = children;
            cv_HasBody = true;
        }

        public int FixedLength
        {
            get { return cv_FixedLength; }
            set
            {
                cv_FixedLength = Math.Max(0, value);
                if (cv_FixedLength > 0 && cv_Type == KSecsItemType.Ascii)
                    ItemNumber = cv_FixedLength;
            }
        }

        private static byte[] ToLatin1(string m_Text)
        {
            byte[] data = new byte[m_Text.Length];
            for (int i = 0; i < m_Text.Length; i++)
                data[i] = m_Text[i] > 255 ? (byte)'?' : (byte)m_Text[i];
            return data;
        }

        private static string FromLatin1(byte[] m_Data)
        {
            StringBuilder sb = new StringBuilder(m_Data.Length);
            foreach (byte b in m_Data)
                sb.Append((char)b);
            return sb.ToString();
        }

        private object ValueAt(int m_Index)
        {
            int size = ElementSize(cv_Type);
            ulong v = ReadBE(cv_Data, m_Index * size, size);
            switch (cv_Type)
            {
                case KSecsItemType.Boolean: return v != 0;
                case KSecsItemType.Integer1: return unchecked((sbyte)v);
                case KSecsItemType.Integer2: return unchecked((short)v);
                case KSecsItemType.Integer4: return unchecked((int)v);
                case KSecsItemType.Integer8: return unchecked((long)v);
                case KSecsItemType.UInteger2: return (ushort)v;
                case KSecsItemType.UInteger4: return (uint)v;
                case KSecsItemType.UInteger8: return v;
                case KSecsItemType.Float4: return BitConverter.ToSingle(BitConverter.GetBytes((uint)v), 0);
                case KSecsItemType.Float8: return BitConverter.Int64BitsToDouble(unchecked((long)v));
                default: return (byte)v;
            }
        }

        private static object ParseNumber(string m_Text)
        {
            long l;
            ulong u;
            double d;
            string t = m_Text.Trim();
            if (long.TryParse(t, NumberStyles.Integer, cv_Inv, out l))
                return l;
            if (ulong.TryParse(t, NumberStyles.Integer, cv_Inv, out u))
                return u;
            if (double.TryParse(t, NumberStyles.Float, cv_Inv, out d))
                return d;
            return 0L;
        }

        private List<object> Values()
        {
            List<object> values = new List<object>();
            if (cv_Type == KSecsItemType.Ascii)
            {
                foreach (string token in AsString.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                    values.Add(ParseNumber(token));
            }
            else if (cv_Type != KSecsItemType.List)
            {
                for (int i = 0; i < ItemNumber; i++)
                    values.Add(ValueAt(i));
            }
            return values;
        }

        private object First()
        {
            if (cv_Type == KSecsItemType.Ascii)
                return ParseNumber(AsString);
            return cv_Type == KSecsItemType.List || ItemNumber == 0 ? (object)0L : ValueAt(0);
        }

        private static long ToInt64(object m_Value)
        {
            if (m_Value is ulong)
                return unchecked((long)(ulong)m_Value);
            if (m_Value is float || m_Value is double)
                return (long)Convert.ToDouble(m_Value);
            return Convert.ToInt64(m_Value);
        }

        private static ulong ToUInt64(object m_Value)
        {
            if (m_Value is ulong)
                return (ulong)m_Value;
            if (m_Value is float || m_Value is double)
            {
                double d = Convert.ToDouble(m_Value);
                return d < 0 ? unchecked((ulong)(long)d) : (ulong)d;
            }
            return unchecked((ulong)Convert.ToInt64(m_Value));
        }

        private void SetScalar(KSecsItemType m_Type, ulong m_Bits)
        {
            ItemType = m_Type;
            cv_Children.Clear();
            cv_Data = WriteBE(m_Bits, ElementSize(m_Type));
        }

        internal static ulong ReadBE(byte[] m_Data, int m_Offset, int m_Size)
        {
            ulong v = 0;
            for (int i = 0; i < m_Size; i++)
                v = (v << 8) | m_Data[m_Offset + i];
            return v;
        }

        internal static byte[] WriteBE(ulong m_Value, int m_Size)
        {
            byte[] data = new byte[m_Size];
            for (int i = m_Size - 1; i >= 0; i--)
            {
                data[i] = (byte)m_Value;
                m_Value >>= 8;
            }
            return data;
        }

        private static ulong FloatBits(double m_Value)
        {
            return BitConverter.ToUInt32(BitConverter.GetBytes((float)m_Value), 0);
        }

        public string AsString
        {
            get
            {
                if (cv_Type == KSecsItemType.Ascii)
                    return FromLatin1(cv_Data);
                List<string> parts = new List<string>();
                foreach (object value in Values())
                {
                    if (value is bool)
                        parts.Add((bool)value ? "1" : "0");
                    else if (value is float)
                        parts.Add(((float)value).ToString("R", cv_Inv));
                    else if (value is double)
                        parts.Add(((double)value).ToString("R", cv_Inv));
                    else
                        parts.Add(Convert.ToString(value, cv_Inv));
                }
                return string.Join(" ", parts);
            }
            set
            {
                ItemType = KSecsItemType.Ascii;
                cv_Data = ToLatin1(value ?? "");
                if (cv_FixedLength > 0)
                    ItemNumber = cv_FixedLength;
            }
        }

        public byte AsByte
        {
            get { return unchecked((byte)ToUInt64(First())); }
            set { SetScalar(KSecsItemType.Binary, value); }
        }

        public bool AsBoolean
        {
            get { return Convert.ToDouble(First()) != 0; }
            set { SetScalar(KSecsItemType.Boolean, value ? 1UL : 0UL); }
        }

        public int AsI1
        {
            get { return unchecked((sbyte)ToInt64(First())); }
            set { SetScalar(KSecsItemType.Integer1, unchecked((ulong)value)); }
        }

        public int AsI2
        {
            get { return unchecked((short)ToInt64(First())); }
            set { SetScalar(KSecsItemType.Integer2, unchecked((ulong)value)); }
        }

        public int AsI4
        {
            get { return unchecked((int)ToInt64(First())); }
            set { SetScalar(KSecsItemType.Integer4, unchecked((ulong)value)); }
        }

        public long AsI8
        {
            get { return ToInt64(First()); }
            set { SetScalar(KSecsItemType.Integer8, unchecked((ulong)value)); }
        }

        public uint AsU1
        {
            get { return unchecked((byte)ToUInt64(First())); }
            set { SetScalar(KSecsItemType.UInteger1, value); }
        }

        public uint AsU2
        {
            get { return unchecked((ushort)ToUInt64(First())); }
            set { SetScalar(KSecsItemType.UInteger2, value); }
        }

        public uint AsU4
        {
            get { return unchecked((uint)ToUInt64(First())); }
            set { SetScalar(KSecsItemType.UInteger4, value); }
        }

        public ulong AsU8
        {
            get { return ToUInt64(First()); }
            set { SetScalar(KSecsItemType.UInteger8, value); }
        }

        public double AsF4
        {
            get { return Convert.ToDouble(First()); }
            set { SetScalar(KSecsItemType.Float4, FloatBits(value)); }
        }

        public double AsF8
        {
            get { return Convert.ToDouble(First()); }
            set { SetScalar(KSecsItemType.Float8, unchecked((ulong)BitConverter.DoubleToInt64Bits(value))); }
        }

        public uint[] AsU4s
        {
            get
            {
                List<object> values = Values();
                uint[] result = new uint[values.Count];
                for (int i = 0; i < values.Count; i++)
                    result[i] = unchecked((uint)ToUInt64(values[i]));
                return result;
            }
        }

        public void SetRawData(byte[] m_Data, int m_Count)
        {
            if (cv_Type == KSecsItemType.List)
                cv_Type = KSecsItemType.Binary;
            cv_Children.Clear();
            int count = Math.Max(0, Math.Min(m_Count, m_Data == null ? 0 : m_Data.Length));
            count -= count % ElementSize(cv_Type);
            cv_Data = new byte[count];
            if (count > 0)
                Array.Copy(m_Data, cv_Data, count);
            cv_HasBody = true;
        }

        public byte[] GetRawData()
        {
            return (byte[])cv_Data.Clone();
        }

        internal byte[] RawData
        {
            get { return cv_Data; }
            set { cv_Data = value ?? new byte[0]; }
        }

        internal void SetType(KSecsItemType m_Type)
        {
            cv_Type = m_Type;
        }

        public void Clear()
        {
            cv_Data = new byte[0];
            cv_Children.Clear();
        }

        internal static string SmlName(KSecsItemType m_Type)
        {
            return cv_Sml[Array.IndexOf(cv_Types, m_Type)];
        }

        internal static bool TryParseSmlName(string m_Text, out KSecsItemType m_Type)
        {
            int i = Array.IndexOf(cv_Sml, (m_Text ?? "").Trim().ToUpperInvariant());
            m_Type = i < 0 ? KSecsItemType.List : cv_Types[i];
            return i >= 0;
        }

        // Sets the value from definition-file text: Ascii takes the text, others space-separated values.
        internal void SetValuesFromText(string m_Text)
        {
            cv_HasBody = true;
            if (cv_Type == KSecsItemType.List)
                return;
            if (cv_Type == KSecsItemType.Ascii)
            {
                cv_Data = ToLatin1(m_Text ?? "");
                return;
            }
            int size = ElementSize(cv_Type);
            MemoryStream ms = new MemoryStream();
            foreach (string token in (m_Text ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                ulong bits;
                string t = token.ToLowerInvariant();
                if (cv_Type == KSecsItemType.Float4 || cv_Type == KSecsItemType.Float8)
                {
                    double d;
                    double.TryParse(t, NumberStyles.Float, cv_Inv, out d);
                    bits = cv_Type == KSecsItemType.Float4 ? FloatBits(d) : unchecked((ulong)BitConverter.DoubleToInt64Bits(d));
                }
                else if (cv_Type == KSecsItemType.Boolean && (t == "true" || t == "false"))
                {
                    bits = t == "true" ? 1UL : 0UL;
                }
                else if (t.StartsWith("0x"))
                {
                    ulong.TryParse(t.Substring(2), NumberStyles.HexNumber, cv_Inv, out bits);
                }
                else
                {
                    bits = ToUInt64(ParseNumber(t));
                }
                if (cv_Type == KSecsItemType.Boolean)
                    bits = bits != 0 ? 1UL : 0UL;
                ms.Write(WriteBE(bits, size), 0, size);
            }
            cv_Data = ms.ToArray();
        }

        public List<string> TextByStrings
        {
            get
            {
                List<string> lines = new List<string>();
                AddText(lines, "");
                return lines;
            }
        }

        private void AddText(List<string> m_Lines, string m_Indent)
        {
            string name = cv_Name.Length > 0 ? " " + cv_Name : "";
            if (cv_Type == KSecsItemType.List)
            {
                m_Lines.Add(m_Indent + "<L[" + cv_Children.Count + "]" + name);
                foreach (KSecsItem child in cv_Children)
                    child.AddText(m_Lines, m_Indent + "  ");
                m_Lines.Add(m_Indent + ">");
                return;
            }
            string value;
            if (cv_Type == KSecsItemType.Ascii)
            {
                value = " \"" + AsString + "\"";
            }
            else if (cv_Type == KSecsItemType.Binary)
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in cv_Data)
                    sb.Append(" 0x").Append(b.ToString("X2"));
                value = sb.ToString();
            }
            else
            {
                value = ItemNumber > 0 ? " " + AsString : "";
            }
            m_Lines.Add(m_Indent + "<" + SmlName(cv_Type) + name + value + ">");
        }

        // SECS-II encoding: format byte (code | number of length bytes), big-endian length, value.
        internal void Encode(Stream m_Output)
        {
            int length = cv_Type == KSecsItemType.List ? cv_Children.Count : cv_Data.Length;
            int lengthBytes = length > 0xFFFF ? 3 : length > 0xFF ? 2 : 1;
            if (length > 0xFFFFFF)
                throw new InvalidOperationException("SECS item too long: " + length);
            m_Output.WriteByte((byte)(cv_Codes[Array.IndexOf(cv_Types, cv_Type)] | lengthBytes));
            m_Output.Write(WriteBE((ulong)length, lengthBytes), 0, lengthBytes);
            if (cv_Type == KSecsItemType.List)
            {
                foreach (KSecsItem child in cv_Children)
                    child.Encode(m_Output);
            }
            else
            {
                m_Output.Write(cv_Data, 0, cv_Data.Length);
            }
        }

        internal static KSecsItem Decode(byte[] m_Data, ref int m_Position, int m_End)
        {
            if (m_Position >= m_End)
                throw new FormatException("SECS item truncated");
            byte format = m_Data[m_Position++];
            int lengthBytes = format & 0x03;
            int typeIndex = Array.IndexOf(cv_Codes, (byte)(format & 0xFC));
            if (lengthBytes == 0 || typeIndex < 0 || m_Position + lengthBytes > m_End)
                throw new FormatException("bad SECS item format byte 0x" + format.ToString("X2"));
            int length = (int)ReadBE(m_Data, m_Position, lengthBytes);
            m_Position += lengthBytes;
            KSecsItem item = new KSecsItem();
            item.cv_Type = cv_Types[typeIndex];
            item.cv_HasBody = true;
            if (item.cv_Type == KSecsItemType.List)
            {
                for (int i = 0; i < length; i++)
                    item.cv_Children.Add(Decode(m_Data, ref m_Position, m_End));
                return item;
            }
            if (m_Position + length > m_End || length % ElementSize(item.cv_Type) != 0)
                throw new FormatException("bad SECS item length " + length);
            item.cv_Data = new byte[length];
            Array.Copy(m_Data, m_Position, item.cv_Data, 0, length);
            m_Position += length;
            return item;
        }
    }
}
