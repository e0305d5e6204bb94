// Stand-in for the maker's KgsCommon library (not served): the item formats that KXmlItem and
// KSecsItem share. The callers assign one to the other, so both names stand for this one enum.
namespace KgsCommon
{
    public enum KSecsItemType
    {
        List,
        Binary,
        Boolean,
        Ascii,
        Integer1,
        Integer2,
        Integer4,
        Integer8,
        UInteger1,
        UInteger2,
        UInteger4,
        UInteger8,
        Float4,
        Float8,
        stLIST = List,
        stU4 = UInteger4,
    }

    public static class KXmlItemType
    {
        public const KSecsItemType Parent = KSecsItemType.List;
        public const KSecsItemType itList = KSecsItemType.List;
        public const KSecsItemType xitList = KSecsItemType.List;
        public const KSecsItemType Binary = KSecsItemType.Binary;
    }
}
