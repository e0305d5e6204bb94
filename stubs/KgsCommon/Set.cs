// Stand-in for the maker's KgsCommon library (not served): a set kept as dictionary keys.
using System.Collections.Generic;

namespace KgsCommon
{
    public class Set<T> : Dictionary<T, bool>
    {
        public void Add(T m_Item)
        {
            this[m_Item] = true;
        }
    }
}
