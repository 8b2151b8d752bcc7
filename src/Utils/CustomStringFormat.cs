/*
 * Upper- or lower-cases an argument's ToString text by format code, e.g.
 * string.Format(CustomStringFormat.Instance, "{0:U}", "ab") yields "AB"; GetFormat returns this
 * instance only for ICustomFormatter.
 */
using System;

namespace Utils
{
    public class CustomStringFormat : IFormatProvider, ICustomFormatter
    {
        public static CustomStringFormat Instance { get { return LazyInstance.Value; } }
        private static Lazy<CustomStringFormat> LazyInstance = new Lazy<CustomStringFormat>(System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        public object GetFormat(Type formatType)
        {
            if (formatType == typeof(ICustomFormatter))
            {
                return this;
            }
            return null;
        }

        public string Format(string format, object arg, IFormatProvider formatProvider)
        {
            string str = (arg == null) ? string.Empty : arg.ToString();
            // Codes match case-insensitively; a null argument gives an empty string, and any other
            // code returns the text unchanged.
            switch ((format ?? string.Empty).ToUpper())
            {
                case "U":
                    return str.ToUpper();
                case "L":
                    return str.ToLower();
                default:
                    return str;
            }
        }
    }
}
