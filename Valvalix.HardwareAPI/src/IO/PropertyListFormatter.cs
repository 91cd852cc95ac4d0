using System;
using System.Linq;

namespace Valvalix.IO.Formatting
{
    public static class PropertyListFormatter
    {
        /// <summary>
        /// Each pair reads "Key: Value" unless the formatter gives its text; the pairs are joined by
        /// the separator and put between prefix and suffix.
        /// </summary>
        public static string Format(string separator, Func<(string Key, object Value), string> formatter, string prefix, string suffix, params (string Key, object Value)[] properties)
            => prefix + string.Join(separator, properties.Select(p => formatter != null ? formatter(p) : $"{p.Key}: {p.Value}")) + suffix;

        public static string Format(params (string Key, object Value)[] properties)
            => Format(", ", null, "", "", properties);
    }
}
