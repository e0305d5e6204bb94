// Stand-in for the maker's KgsCommon library (not served): a point in local time.
using System;
using System.Globalization;

namespace KgsCommon
{
    public class KDateTime
    {
        private readonly DateTime cv_Value;

        public KDateTime()
        {
            cv_Value = DateTime.Now;
        }

        internal DateTime Value
        {
            get { return cv_Value; }
        }

        public int MSec
        {
            get { return cv_Value.Millisecond; }
        }

        public string DateTimeString()
        {
            return cv_Value.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public string LongDateTimeString()
        {
            return cv_Value.ToString("yyyy/MM/dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }
    }
}
