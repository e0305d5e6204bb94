// Stand-in for the maker's KgsCommon library (not served): saving a SECS message to a memory stream and back.
using System.IO;
using System.Text;

namespace KgsCommon
{
    public static partial class SysUtils
    {
        public static void SaveSecsMessageToMemoryStream(KSecsMessage m_Message, KMemoryStream m_Stream)
        {
            using (BinaryWriter writer = new BinaryWriter(m_Stream, Encoding.UTF8, true))
            {
                writer.Write(m_Message.Stream);
                writer.Write(m_Message.Function);
                writer.Write(m_Message.WBit);
                WriteSecsItem(writer, m_Message.RootItem);
            }
        }

        public static KSecsMessage LoadSecsMessageFromMemoryStream(KMemoryStream m_Stream)
        {
            m_Stream.Position = 0;
            using (BinaryReader reader = new BinaryReader(m_Stream, Encoding.UTF8, true))
            {
                KSecsMessage message = new KSecsMessage();
                message.Stream = reader.ReadInt32();
                message.Function = reader.ReadInt32();
                message.WBit = reader.ReadBoolean();
                message.RootItem = ReadSecsItem(reader);
                return message;
            }
        }

        private static void WriteSecsItem(BinaryWriter m_Writer, KSecsItem m_Item)
        {
            m_Writer.Write(m_Item.HasBody);
            m_Writer.Write(m_Item.Name);
            m_Writer.Write((byte)m_Item.ItemType);
            m_Writer.Write(m_Item.FixedLength);
            if (m_Item.ItemType == KSecsItemType.List)
            {
                m_Writer.Write(m_Item.Children.Count);
                foreach (KSecsItem child in m_Item.Children)
                    WriteSecsItem(m_Writer, child);
            }
            else
            {
                m_Writer.Write(m_Item.RawData.Length);
                m_Writer.Write(m_Item.RawData);
            }
        }

        private static KSecsItem ReadSecsItem(BinaryReader m_Reader)
        {
            KSecsItem item = new KSecsItem();
            bool hasBody = m_Reader.ReadBoolean();
            item.Name = m_Reader.ReadString();
            item.SetType((KSecsItemType)m_Reader.ReadByte());
            item.FixedLength = m_Reader.ReadInt32();
            int count = m_Reader.ReadInt32();
            if (item.ItemType == KSecsItemType.List)
            {
                for (int i = 0; i < count; i++)
                    item.Children.Add(ReadSecsItem(m_Reader));
            }
            else
            {
                item.RawData = m_Reader.ReadBytes(count);
            }
            item.HasBody = hasBody;
            return item;
        }
    }
}
