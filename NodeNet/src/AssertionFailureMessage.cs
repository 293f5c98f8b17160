using System;

namespace NodeNet
{
    /// <summary>
    /// Builds the texts of Assert's equality failures: the caller's message (formatted with its
    /// args when there are any) followed by what was expected and what was found.
    /// </summary>
    public static class AssertionFailureMessage
    {
        static string Prefix(string message, object[] args)
        {
            if (string.IsNullOrEmpty(message))
                return "";
            if (args != null && args.Length > 0)
                message = string.Format(message, args);
            return message + " ";
        }

        static string Show(object o)
        {
            return o == null ? "<null>" : "<" + o.ToString() + ">";
        }

        public static string FormatMessageForFailNotEquals(object expected, object actual, string message, object[] args)
        {
            return Prefix(message, args) + "Expected: " + Show(expected) + " But was: " + Show(actual);
        }

        public static string FormatMessageForFailArraysNotEqual(int index, Array expected, Array actual, string message, object[] args)
        {
            object e = expected != null && index < expected.Length ? expected.GetValue(index) : null;
            object a = actual != null && index < actual.Length ? actual.GetValue(index) : null;
            return Prefix(message, args) + "Arrays differ at index " + index + ". Expected: " + Show(e) + " But was: " + Show(a);
        }
    }
}
