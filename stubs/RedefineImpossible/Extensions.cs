// Stand-in for the RedefineImpossible data-access library (not served): its conversion and logging extension methods.
using System;
using System.Globalization;
using System.Net;
using System.Text;

namespace RedefineImpossible
{
    /// <summary>
    /// Lenient conversions. Numbers are read invariantly; a value that does not convert gives the
    /// target type's MinValue (false for bool, "" for text). Doubles are rounded half away from zero.
    /// </summary>
    public static class Extensions
    {
        public static int ToInt(this object value)
        {
            long result = ToLong(value);
            if (result < int.MinValue || result > int.MaxValue)
                return int.MinValue;
            return (int)result;
        }

        public static long ToLong(this object value)
        {
            try
            {
                if (value == null)
                    return long.MinValue;
                if (value is Enum)
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (value is double || value is float || value is decimal)
                    return Convert.ToInt64(Math.Round(Convert.ToDecimal(value, CultureInfo.InvariantCulture), MidpointRounding.AwayFromZero));
                if (value is string)
                {
                    long parsed;
                    return long.TryParse(((string)value).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : long.MinValue;
                }
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return long.MinValue;
            }
        }

        public static uint ToUInt(this object value)
        {
            long result = ToLong(value);
            if (result < uint.MinValue || result > uint.MaxValue)
                return uint.MinValue;
            return (uint)result;
        }

        public static ushort ToUInt16(this object value)
        {
            long result = ToLong(value);
            if (result < ushort.MinValue || result > ushort.MaxValue)
                return ushort.MinValue;
            return (ushort)result;
        }

        public static double ToDouble(this object value)
        {
            try
            {
                if (value == null)
                    return double.MinValue;
                if (value is Enum)
                    return Convert.ToInt64(value, CultureInfo.InvariantCulture);
                if (value is string)
                {
                    double parsed;
                    return double.TryParse(((string)value).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed) ? parsed : double.MinValue;
                }
                return Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return double.MinValue;
            }
        }

        /// <summary>
        /// "True"/"true"/"1" and non-zero numbers are true; anything else is false.
        /// </summary>
        public static bool ToBool(this object value)
        {
            if (value == null)
                return false;
            if (value is bool)
                return (bool)value;
            if (value is string)
            {
                string text = ((string)value).Trim();
                bool parsed;
                if (bool.TryParse(text, out parsed))
                    return parsed;
                double number;
                return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number) && number != 0;
            }
            double converted = ToDouble(value);
            return converted != double.MinValue && converted != 0;
        }

        public static DateTime ToDateTime(this object value)
        {
            if (value == null)
                return DateTime.MinValue;
            if (value is DateTime)
                return (DateTime)value;
            DateTime parsed;
            string text = value.ToString().Trim();
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
                return parsed;
            if (DateTime.TryParse(text, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed))
                return parsed;
            return DateTime.MinValue;
        }

        /// <summary>
        /// ToString(), or "" for null.
        /// </summary>
        public static string ToStringSafe(this object value)
        {
            return value == null ? string.Empty : value.ToString();
        }

        /// <summary>
        /// A dotted IPv4 address with four parts, or an IPv6 address.
        /// </summary>
        public static bool IsIPAddress(this string value)
        {
            IPAddress address;
            if (string.IsNullOrWhiteSpace(value) || !IPAddress.TryParse(value.Trim(), out address))
                return false;
            return value.Contains(":") || value.Split('.').Length == 4;
        }

        /// <summary>
        /// Hex text (two digits a byte, e.g. 64 digits for 32 bytes) to bytes.
        /// </summary>
        public static byte[] StringToByteArray(this string value)
        {
            return ParseHex(value);
        }

        /// <summary>
        /// Hex text as written by FormatBytesToStringArray; spaces, '-', ':' and ',' between the
        /// bytes are allowed. Text that is not hex gives an empty array.
        /// </summary>
        public static byte[] FormatStringToByteArray(this string value)
        {
            return ParseHex(value);
        }

        /// <summary>
        /// Bytes as upper-case hex, two digits a byte without separators; "" for null.
        /// </summary>
        public static string FormatBytesToStringArray(this byte[] value)
        {
            return value == null ? string.Empty : Convert.ToHexString(value);
        }

        private static byte[] ParseHex(string value)
        {
            if (string.IsNullOrEmpty(value))
                return new byte[0];
            var digits = new StringBuilder();
            foreach (char c in value)
            {
                if (!char.IsWhiteSpace(c) && c != '-' && c != ':' && c != ',')
                    digits.Append(c);
            }
            try
            {
                return Convert.FromHexString(digits.ToString());
            }
            catch (FormatException)
            {
                return new byte[0];
            }
        }

        /// <summary>
        /// Writes the exception, with where it was caught, to standard error.
        /// </summary>
        public static void Log(this Exception ex, string where = null)
        {
            string place = string.IsNullOrEmpty(where) ? string.Empty : where + ": ";
            Console.Error.WriteLine("[{0:yyyy-MM-dd HH:mm:ss}] {1}{2}", DateTime.UtcNow, place, ex);
        }
    }
}
