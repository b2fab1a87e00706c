// What net48 lacks and the Polyfill package cannot add; compiled for net48 only.
#if NETFRAMEWORK
using System.Globalization;
using System.IO.Compression;

namespace System
{
    /// <summary>A calendar day, with only what this code calls.</summary>
    public readonly struct DateOnly(DateTime date)
    {
        private readonly DateTime _date = date.Date;

        public static bool TryParseExact(string? text, string format, IFormatProvider provider, DateTimeStyles style, out DateOnly day)
        {
            var parsed = DateTime.TryParseExact(text, format, provider, style, out var date);
            day = new DateOnly(date);
            return parsed;
        }

        public string ToString(string format, IFormatProvider provider) => _date.ToString(format, provider);
    }
}

namespace BriveTor
{
    public static class Compat
    {
        extension(CompressionLevel)
        {
            /// <summary>net48's best compression.</summary>
            public static CompressionLevel SmallestSize => CompressionLevel.Optimal;
        }

        extension(string)
        {
            /// <summary>The text formatted with the given culture.</summary>
            public static string Create(IFormatProvider provider, FormattableString text) => text.ToString(provider);
        }
    }
}
#endif
