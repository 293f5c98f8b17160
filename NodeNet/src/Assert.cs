using System;

namespace NodeNet
{
    /// <summary>
    /// Every check here reports failure by throwing a plain System.Exception, so callers catch
    /// Exception rather than a dedicated assertion type.
    /// </summary>
    public class Assert
    {
        #region Failures

        /// <summary>
        /// Throws an assert exception
        /// </summary>
        public static void Fail(string sText, params object[] args)
        {
            // A null text gives an empty message and the args are then ignored; formatting only
            // runs when args are supplied, so text with stray braces is safe to pass without args.
            if (sText == null)
                sText = "";
            else if (args != null && args.Length > 0)
                sText = string.Format(sText, args);

            // The exception carries only the message text; no inner exception or extra data is
            // attached.
            throw new Exception(sText);
        }

        /// <summary>
        /// Throws an assert exception
        /// </summary>
        public static void Fail(string sText)
        {
            // The explicit cast passes a null array rather than an array holding one null, so the
            // format step is skipped.
            Assert.Fail(sText, (object[])null);
        }

        /// <summary>
        /// Throws an assert exception
        /// </summary>
        public static void Fail()
        {
            Assert.Fail("", (object[])null);
        }

        #endregion

        #region IsNotNull

        /// <summary>
        /// Throws an exception if the object is null.
        /// </summary>
        public static void IsNotNull(object anObject, string message, params object[] args)
        {
            // With a null message the thrown exception has an empty message, because Fail replaces
            // null with an empty string.
            IsTrue(anObject != null, message, args);
        }

        /// <summary>
        /// Throws an exception if the object is null.
        /// </summary>
        public static void IsNotNull(object anObject, string message)
        {
            IsNotNull(anObject, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the object is null.
        /// </summary>
        public static void IsNotNull(object anObject)
        {
            // This overload supplies its own message instead of delegating, so a failure still
            // says why when no message is given.
            if (anObject == null)
                Assert.Fail("Object is null");
        }
        #endregion

        #region IsNull

        /// <summary>
        /// Throws an exception if the object is not null.
        /// </summary>
        public static void IsNull(object anObject, string message, params object[] args)
        {
            IsTrue(anObject == null, message, args);
        }

        /// <summary>
        /// Throws an exception if the object is not null.
        /// </summary>
        public static void IsNull(object anObject, string message)
        {
            IsNull(anObject, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the object is not null.
        /// </summary>
        public static void IsNull(object anObject)
        {
            if (anObject != null)
                Assert.Fail("Object is not null");
        }

        #endregion

        #region IsTrue

        /// <summary>
        /// Throws an exception if the condition is false (not true).
        /// </summary>
        public static void IsTrue(bool condition, string message, params object[] args)
        {
            // The message and args go straight to Fail, so a format string with no args is used
            // verbatim.
            if (!condition)
                Assert.Fail(message, args);
        }

        /// <summary>
        /// Throws an exception if the condition is false (not true).
        /// </summary>
        public static void IsTrue(bool condition, string message)
        {
            IsTrue(condition, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the condition is false (not true).
        /// </summary>
        public static void IsTrue(bool condition)
        {
            IsTrue(condition, "", (object[])null);
        }

        #endregion

        #region IsFalse

        /// <summary>
        /// Throws an exception if the condition is true.
        /// </summary>
        public static void IsFalse(bool condition, string message, params object[] args)
        {
            if (condition)
                Assert.Fail(message, args);
        }

        /// <summary>
        /// Throws an exception if the condition is true.
        /// </summary>
        public static void IsFalse(bool condition, string message)
        {
            IsFalse(condition, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the condition is true.
        /// </summary>
        public static void IsFalse(bool condition)
        {
            IsFalse(condition, "", (object[])null);
        }

        #endregion

        #region AreEqual

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// Special processing for comparing floating point values
        /// is used in this case.
        /// </summary>
        public static void AreEqual(double expected, double actual, double delta, string message, params object[] args)
        {
            // The tolerance test applies only when expected is finite and neither value is NaN;
            // otherwise exact equality decides, so an infinite expected value ignores delta.
            if (!double.IsInfinity(expected) && !double.IsNaN(expected) && !double.IsNaN(actual))
            {
                // Written as a negated less-or-equal so that a NaN difference, or a NaN delta,
                // counts as a failure rather than a pass.
                if (!(Math.Abs(expected - actual) <= delta))
                    FailNotEquals(expected, actual, message, args);
            }
            else if (expected != actual)
            {
                // Reached when expected is infinite or either value is NaN; since NaN never equals
                // itself, any NaN on either side always fails.
                FailNotEquals(expected, actual, message, args);
            }
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// Special processing for comparing floating point values
        /// is used in this case.
        /// </summary>
        public static void AreEqual(double expected, double actual, double delta, string message)
        {
            AreEqual(expected, actual, delta, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// Special processing for comparing floating point values
        /// is used in this case.
        /// </summary>
        public static void AreEqual(double expected, double actual, double delta)
        {
            AreEqual(expected, actual, delta, "", (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// Special processing for comparing floating point values
        /// is used in this case.
        /// </summary>
        public static void AreEqual(float expected, float actual, float delta, string message, params object[] args)
        {
            // Same rules as the double overload: finite, non-NaN expected and non-NaN actual use
            // delta, everything else compares exactly.
            if (!float.IsInfinity(expected) && !float.IsNaN(expected) && !float.IsNaN(actual))
            {
                // Math.Abs on a float difference stays in float, so the comparison uses single
                // precision; for example 1.0f against 1.1f with delta 0.1f may fail by rounding.
                if (!(Math.Abs(expected - actual) <= delta))
                    FailNotEquals(expected, actual, message, args);
            }
            else if (expected != actual)
            {
                FailNotEquals(expected, actual, message, args);
            }
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// Special processing for comparing floating point values
        /// is used in this case.
        /// </summary>
        public static void AreEqual(float expected, float actual, float delta, string message)
        {
            AreEqual(expected, actual, delta, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// Special processing for comparing floating point values
        /// is used in this case.
        /// </summary>
        public static void AreEqual(float expected, float actual, float delta)
        {
            AreEqual(expected, actual, delta, "", (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(decimal expected, decimal actual, string message, params object[] args)
        {
            if (expected != actual)
                FailNotEquals(expected, actual, message, args);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(decimal expected, decimal actual, string message)
        {
            AreEqual(expected, actual, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(decimal expected, decimal actual)
        {
            AreEqual(expected, actual, "", (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(int expected, int actual, string message, params object[] args)
        {
            if (expected != actual)
                FailNotEquals(expected, actual, message, args);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(int expected, int actual, string message)
        {
            AreEqual(expected, actual, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(int expected, int actual)
        {
            AreEqual(expected, actual, "", (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(bool expected, bool actual, string message, params object[] args)
        {
            // Bool overloads compare directly and only build a failure message when the values
            // differ.
            if (actual == expected)
                return;

            FailNotEquals(expected, actual, message, args);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(bool expected, bool actual, string message)
        {
            if (actual == expected)
                return;

            Assert.FailNotEquals(expected, actual, message, null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(bool expected, bool actual)
        {
            if (actual == expected)
                return;

            Assert.FailNotEquals(expected, actual, "", null);
        }

        /// <summary>
        /// Throws an exception if two arrays are not equivalent.
        /// </summary>
        public static void AreEqual(Array expected, Array actual, string message, params object[] args)
        {
            // Two null arrays count as equal.
            if (expected == null && actual == null)
                return;

            // FailNotEquals always throws, so the rank checks below are never reached with a null
            // array.
            if (expected == null || actual == null)
                Assert.FailNotEquals(expected, actual, message, args);

            if (expected.Rank != actual.Rank)
                Assert.FailNotEquals(expected, actual, message, args);

            // Only single-dimension arrays are compared; GetValue(i) below takes a single index.
            if (expected.Rank != 1)
                Assert.Fail("Multi-dimension array comparison is not supported");

            // Elements are compared up to the shorter length first so the first differing index is
            // reported; a pure length mismatch is then reported at minLen, e.g. lengths 3 and 5
            // with equal prefixes fail at index 3.
            int minLen = Math.Min(expected.Length, actual.Length);
            for (int i = 0; i < minLen; ++i)
            {
                // Element comparison uses the same numeric-as-text rule as scalar objects, so an
                // int 1 and a long 1 in matching slots are equal.
                if (!ObjectsEqual(expected.GetValue(i), actual.GetValue(i)))
                {
                    FailArraysNotEqual(i, expected, actual, message, args);
                }
            }

            if (expected.Length != actual.Length)
                FailArraysNotEqual(minLen, expected, actual, message, args);
        }

        /// <summary>
        /// Throws an exception if two arrays are not equivalent.
        /// </summary>
        public static void AreEqual(Array expected, Array actual, string message)
        {
            AreEqual(expected, actual, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if two arrays are not equivalent.
        /// </summary>
        public static void AreEqual(Array expected, Array actual)
        {
            AreEqual(expected, actual, "", (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(object expected, object actual, string message, params object[] args)
        {
            if (expected == null && actual == null)
                return;

            if (expected == null || actual == null)
                FailNotEquals(expected, actual, message, args);

            // Arrays are compared element by element only when both sides are arrays; an array
            // against a non-array falls through to ObjectsEqual.
            if (expected.GetType().IsArray && actual.GetType().IsArray)
                AreEqual((Array)expected, (Array)actual, message, args);
            else if (!ObjectsEqual(expected, actual))
                FailNotEquals(expected, actual, message, args);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(object expected, object actual, string message)
        {
            AreEqual(expected, actual, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are not equal.
        /// </summary>
        public static void AreEqual(object expected, object actual)
        {
            AreEqual(expected, actual, "", (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are equal.
        /// </summary>
        public static void AreNotEqual(object expected, object actual, string message, params object[] args)
        {
            // Uses ObjectsEqual, so two nulls are equal and fail here, and numerics of different
            // types with the same text form are also treated as equal.
            if (ObjectsEqual(expected, actual))
                Fail(message, args);
        }

        #endregion

        public static void IsBlank(string value, string message, params object[] args)
        {
            // Only the exact empty string passes; null and whitespace-only strings fail.
            if (value == "")
                return;

            Fail(message, args);
        }

        public static void IsBlank(string value, string message)
        {
            IsBlank(value, message, (object[])null);
        }

        public static void IsBlank(string value)
        {
            // A null message leads Fail to throw with an empty message.
            IsBlank(value, null, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are equal.
        /// </summary>
        public static void AreNotEqual(object expected, object actual, string message)
        {
            AreNotEqual(expected, actual, message, (object[])null);
        }

        /// <summary>
        /// Throws an exception if the two objects are equal.
        /// </summary>
        public static void AreNotEqual(object expected, object actual)
        {
            AreNotEqual(expected, actual, "", (object[])null);
        }

        #region Helper Methods

        /// <summary>Called when an assertion does not produce the expected result.</summary>
        protected static void FailNotEquals(object expected, object actual, string message, params object[] args)
        {
            // The message is built elsewhere and then passed as text with no args, so braces in it
            // are not reformatted by Fail.
            Fail(AssertionFailureMessage.FormatMessageForFailNotEquals(expected, actual, message, args));
        }

        /// <summary>
        /// Called when two arrays differ at the given index.
        /// </summary>
        protected static void FailArraysNotEqual(int index, Array expected, Array actual, string message, params object[] args)
        {
            Fail(AssertionFailureMessage.FormatMessageForFailArraysNotEqual(index, expected, actual, message, args));
        }

        /// <summary>Called when an assertion does not produce the expected result.</summary>
        protected static void FailNotSame(object expected, object actual, string message, params object[] args)
        {
            // The user message, when given, is formatted and followed by a space before the fixed
            // suffix; a null message leaves just the suffix.
            string sMessage = "";
            if (message != null)
            {
                if (args != null && args.Length > 0)
                    sMessage = string.Format(message + " ", args);
                else
                    sMessage = message + " ";
            }

            Assert.Fail(sMessage + "expected same");
        }

        /// <summary>
        /// Checks to see if the object is a numeric type
        /// (i.e. its type is an integer, float, double, or sbyte)
        /// </summary>
        protected static bool IsNumericType(object obj)
        {
            // Null is never numeric, so ObjectsEqual handles null before relying on this check.
            if (obj != null)
            {
                if (obj is Byte) return true;
                if (obj is SByte) return true;
                if (obj is Decimal) return true;
                if (obj is Double) return true;
                if (obj is Single) return true;
                if (obj is Int32) return true;
                if (obj is UInt32) return true;
                if (obj is Int64) return true;
                if (obj is Int16) return true;
                if (obj is UInt16) return true;

                // The C# keywords are aliases of the System types above, so these checks repeat
                // the earlier ones; ulong appears only in this second group.
                if (obj is byte) return true;
                if (obj is sbyte) return true;
                if (obj is decimal) return true;
                if (obj is double) return true;
                if (obj is float) return true;
                if (obj is int) return true;
                if (obj is uint) return true;
                if (obj is long) return true;
                if (obj is ulong) return true;
                if (obj is short) return true;
                if (obj is ushort) return true;
            }

            return false;
        }

        /// <summary>
        /// Compares two objects to see if they are equal
        /// This objects uses Object.Equals(), unless the objects are
        /// numeric (in which case it converts to strings)
        /// </summary>
        protected static bool ObjectsEqual(object expected, object actual)
        {
            if (expected == null && actual == null)
                return true;

            if (expected == null || actual == null)
                return false;

            // Two numeric values are compared by their default string forms, so 1 (int) and 1L
            // (long) are equal, while 1 and 1.0 (double) are equal only if both print the same
            // text.
            if (IsNumericType(expected) && IsNumericType(actual))
            {
                string exp = expected.ToString();
                string act = actual.ToString();
                // Text comparison uses the current culture's number formatting, which can change
                // results for decimal and floating values.
                return exp.Equals(act);
            }

            // Non-numeric values rely on the type's Equals override, so reference types without
            // one compare by reference.
            return expected.Equals(actual);
        }

        #endregion
    }
}
