/*
 * Converts between non-negative integers and base-62 digit strings using the digits 0-9, A-Z, a-z
 * in that order, so each character's value is its index in the alphabet. Encoding builds digits
 * from least significant up, and decoding walks a range right to left, accumulating powers of 62,
 * from either a string or a ByteBuffer.
 */
using System;

namespace NodeNet
{
    public class Base62
    {
        private static string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
        private static int basis = alphabet.Length; // 62;

        public static void Test()
        {
            Assert.AreEqual("000z", ToString(61, 4));
            Assert.AreEqual("00G8", ToString(1000, 4));
            Assert.AreEqual("1RvS", ToString(345678));
            Assert.AreEqual("l17", ToString(180737));

            Assert.AreEqual(61, ToInt("000z"));
            Assert.AreEqual(1000, ToInt("00G8"));
            Assert.AreEqual(345678, ToInt("1RvS"));
            Assert.AreEqual(61, ToInt(" 000z ", 1, 4));
        }

        /// <summary>
        /// Repeated division by 62 prepends one digit per step; e.g. 1000 gives remainder 8 and
        /// then quotient 16, producing "G8". An input of zero or below yields an empty string.
        /// </summary>
        public static string ToString(int n)
        {
            string s = "";

            while (n > 0)
            {
                int remainder = n % basis;
                s = alphabet[remainder] + s;

                n /= basis;
            }

            return s;
        }

        /// <summary>
        /// Left-pads with '0' to exactly length characters and fails through Assert when the digits
        /// need more.
        /// </summary>
        public static string ToString(int n, int length)
        {
            string s = ToString(n);

            while (s.Length < length)
                s = "0" + s;

            if (s.Length > length)
                Assert.Fail("String '" + s + "' is longer than " + length);

            return s;
        }

        public static int ToInt(string s)
        {
            return ToInt(s, 0, s.Length);
        }

        public static int ToInt(string s, int offset, int length)
        {
            int n = 0;
            int factor = 1;

            for (int i = offset + length - 1; i >= offset; i--)
            {
                n = n + Decode(s[i]) * factor;
                factor *= basis;
            }

            return n;
        }

        /// <summary>
        /// Returns int.MaxValue instead of decoding when the requested range runs past the end of
        /// the buffer.
        /// </summary>
        public static int ToInt(ByteBuffer b, int offset, int length)
        {
            // If the buffer is too small, we can\'t decode the string.
            if (offset + length > b.Length)
                return int.MaxValue;

            int n = 0;
            int factor = 1;

            for (int i = length - 1; i >= 0; i--)
            {
                char c = (char)b.GetByte(offset + i);

                n = n + Decode(c) * factor;
                factor *= basis;
            }

            return n;
        }

        /// <summary>
        /// Characters outside the alphabet, such as spaces, decode as 0.
        /// </summary>
        private static int Decode(char c)
        {
            for (int i = 0; i < alphabet.Length; i++)
            {
                if (alphabet[i] == c)
                    return i;
            }

            return 0;
        }
    }
}
