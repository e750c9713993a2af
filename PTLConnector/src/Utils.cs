using System;
using System.Linq;

namespace PTLUtils
{
    public static class Utils
    {
        /// <summary>
        /// A label id, hex text of 1 to 8 digits, as its 4-byte address, big-endian and padded on
        /// the left: "01" gives 00 00 00 01. Throws for text that is no address.
        /// </summary>
        public static byte[] StringToByteArray(string hex)
        {
            if (string.IsNullOrEmpty(hex) || hex.Length > 8)
            {
                throw new FormatException($"label id '{hex}' is not 1 to 8 hex digits");
            }
            return Convert.FromHexString(hex.PadLeft(8, '0'));
        }

        /// <summary>
        /// The inverse of StringToByteArray: 00 00 00 01 gives "00000001".
        /// </summary>
        public static string ByteToString_Order(byte[] data)
        {
            return Convert.ToHexString(data);
        }

        /// <summary>
        /// Log text of bytes: two upper-case hex digits a byte, spaces between.
        /// </summary>
        public static string ByteToString(byte[] data)
        {
            return string.Join(" ", data.Select(b => ByteToString(b)));
        }

        public static string ByteToString(byte data)
        {
            return data.ToString("X2");
        }

        /// <summary>
        /// One element per character, as the display digits take them: "A1-5" gives "A","1","-","5".
        /// </summary>
        public static string[] StringToString(string text)
        {
            return text.Select(c => c.ToString()).ToArray();
        }
    }
}
