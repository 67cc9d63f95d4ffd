// Stand-in for the QuestPDF library, written from its callers in this project.
using System;
using System.Globalization;

namespace QuestPDF.Infrastructure
{
    /// <summary>
    /// An sRGB colour. Strings "#RRGGBB" (or "#AARRGGBB") convert to it implicitly, so every method
    /// that takes a Color also takes such a string.
    /// </summary>
    public readonly struct Color
    {
        internal byte A { get; }
        internal byte R { get; }
        internal byte G { get; }
        internal byte B { get; }

        internal Color(byte a, byte r, byte g, byte b)
        {
            A = a; R = r; G = g; B = b;
        }

        public static implicit operator Color(string hex) => Parse(hex);

        private static Color Parse(string hex)
        {
            if (hex == null) throw new ArgumentNullException(nameof(hex));
            var digits = hex.Trim().TrimStart('#');
            if ((digits.Length != 6 && digits.Length != 8)
                || !uint.TryParse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value))
                throw new ArgumentException($"Colour '{hex}' is not in the form #RRGGBB or #AARRGGBB.", nameof(hex));
            if (digits.Length == 6) value |= 0xFF000000;
            return new Color((byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value);
        }
    }
}
