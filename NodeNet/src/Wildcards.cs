/*
 * Matches text against a pattern in which '?' stands for exactly one character, '*' for a run of
 * characters and every other character must match literally and case-sensitively, plus a self-test
 * of expected results.
 */
namespace NodeNet
{
    public class Wildcards
    {
        /// <summary>
        /// Walks the mask with one cursor into the text; each '*' is resolved by recursing on the
        /// rest of the mask.
        /// </summary>
        public static bool Match(string mask, string text)
        {
            int charPosSrc = 0;

            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i] == '?')
                {
                    charPosSrc++;
                    if (charPosSrc > text.Length) return false;
                }
                else if (mask[i] == '*')
                {
                    // A trailing '*' accepts whatever text is left.
                    if (i + 1 == mask.Length) return true;

                    // Tries the rest of the mask against each remaining suffix, skipping nothing
                    // first; e.g. "*43" on "xxx4xxx43" fails until the suffix "43".
                    while (charPosSrc != text.Length)
                    {
                        if (Match(mask.Substring(i + 1, mask.Length - i - 1), text.Substring(charPosSrc, text.Length - charPosSrc))) return true;
                        charPosSrc++;
                    }
                    return false;
                }
                else
                {
                    if (charPosSrc >= text.Length) return false;
                    if (text[charPosSrc] != mask[i]) return false;
                    charPosSrc++;
                }
            }

            // All text must be used up: "??43" on "xx430" leaves one character over and fails.
            if (charPosSrc == text.Length) return true;

            return false;
        }

        public static void TestWildcard(string mask, string text, bool expectedResult)
        {
            Assert.AreEqual(expectedResult, Match(mask, text), "Wildcards.Match('" + mask + "', '" + text + "') should have been " + expectedResult);
        }

        /// <summary>
        /// Asserts each listed case in turn, so the first wrong result fails the test.
        /// </summary>
        public static void Test()
        {
            TestWildcard("??43*", "xx43xxx", true);
            TestWildcard("??43", "xx43", true);
            TestWildcard("??43", "xx430", false);
            TestWildcard("??43", "xxx43", false);
            TestWildcard("*", "xxxxxxx", true);
            TestWildcard("*43", "xxxxxx43", true);
            TestWildcard("*43", "xxx4xxx43", true);
            TestWildcard("*43?", "xxxxxxx43x", true);

            TestWildcard("abc?", "abcd", true);
            TestWildcard("abc?", "abc", false);
            TestWildcard("abc?", "abcde", false);
            TestWildcard("abc", "abc", true);
            TestWildcard("abc", "ab", false);
        }
    }
}
