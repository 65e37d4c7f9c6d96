/*
 * Turns loosely typed column values, as read from a ReaderItem, into typed values without throwing
 * on null or on a value of another type. Each type has two methods. One converts a value; the
 * other first looks the value up by property name in an item and returns the same fallback when
 * the item itself is null. The fallbacks are false, DateTime.MinValue, Guid.Empty, int.MinValue,
 * NaN, long.MinValue and an empty string, so callers compare against these to spot missing data.
 * Only the Guid and DateTime conversions can throw, when they parse a string.
 */
using System;
using System.Globalization;

namespace CareTour.Data
{
    public static class nz
    {
        public static bool Bool(this object value)
        {
            if (value is bool)
                return (bool)value;

            // Integers count as true when nonzero, so 2 gives true and 0 gives false; strings,
            // including "1", and null give false.
            switch (value)
            {
            case int intValue:
                    return Convert.ToBoolean(intValue);
            case long longValue:
                    return Convert.ToBoolean(longValue);
            }

            return false;
        }

        public static bool Bool(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return false;

            return nz.Bool(item[propertyName]);
        }

        public static DateTime DateTime(this object value)
        {
            if (value is System.DateTime)
                return (System.DateTime) value;

            switch (value)
            {
            // A long is read as a tick count, not as seconds.
            case long longDate:
                    return new System.DateTime(longDate);

            case string str:
                    System.DateTime date;
                    // The exact form needs three fraction digits and no zone. Anything else falls
                    // back to DateTime.Parse with the current culture, which throws on text it
                    // cannot read.
                    if (!System.DateTime.TryParseExact(str,
                            "yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff", 
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.None, 
                            out date))
                    {
                        date = System.DateTime.Parse(str);
                    }
                    return date;
            }

            return System.DateTime.MinValue;
        }

        public static DateTime DateTime(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return System.DateTime.MinValue;

            return nz.DateTime(item[propertyName]);
        }

        public static Guid Guid(this object value)
        {
            if (value is System.Guid)
                return (System.Guid) value;

            if (value is string)
            {
                string str = value as string;
                if (!string.IsNullOrEmpty(str))
                {
                    // A non-empty string that is not a valid Guid throws instead of falling back
                    // to Guid.Empty.
                    return System.Guid.Parse(str);
                }
            }

            return System.Guid.Empty;
        }

        public static Guid Guid(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return System.Guid.Empty;

            return nz.Guid(item[propertyName]);
        }

        public static int Int(this object value)
        {
            // Only a boxed int matches; a boxed long or a numeric string yields int.MinValue.
            if (value is int)
                return (int) value;

            return int.MinValue;
        }

        public static int Int(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return int.MinValue;

            return nz.Int(item[propertyName]);
        }

        public static double Double(this object value)
        {
            if (value is double)
                return (double)value;

            switch (value)
            {
            // Parsing uses the current culture, so the decimal separator expected depends on the
            // device settings.
            case string str when double.TryParse(str, out double result):
               return result;

            }

            return double.NaN;
        }

        public static double Double(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return double.NaN;

            return nz.Double(item[propertyName]);
        }

        public static long Long(this object value)
        {
            if (value is long)
                return (long) value;

            return long.MinValue;
        }

        public static long Long(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return long.MinValue;

            return nz.Long(item[propertyName]);
        }

        public static string String(this object value)
        {
            if (value is string)
                return (string)value;

            return string.Empty;
        }

        public static string String(this ReaderItem item, string propertyName)
        {
            if (item == null)
                return string.Empty;

            return nz.String(item[propertyName]);
        }
    }
}
