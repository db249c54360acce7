/*
 * String helpers for placeholder substitution, UTF-8 encoding and changing the case of the first
 * character.
 */
using System;

namespace pelterel
{
    public static class XString
    {
        public static string Values(this string sender, params object[] values) {
            // Replaces {0}, {1} and so on in turn with plain text replacement rather than
            // string.Format, so other braces are left alone, and null values become NULL. For
            // example, "Item {0} in {1}" with ("A", null) gives "Item A in NULL".
            string result = sender;
            if (values != null) {
                string val = string.Empty;
                for (int i = 0; i < values.Length; ++i) {
                    val = (values[i] ?? "NULL").ToString();
                    result = result.Replace("{" + i.ToString() + "}", val);
                }
            }

            return result;
        }


        public static byte[] ToUTF8Array(string sender) {
            byte[] result;

            // Null and empty input give an empty array rather than null.
            if (sender == null || sender == string.Empty) {
                result = new byte[0];
            }
            else {
                System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
                result = enc.GetBytes(sender); 
            }

            return result;
        }

        public static string Left(string sender, int count) {
            // The caller must keep count within the string's length, or Substring throws.
            return (sender.Substring(0, count));
        }

        public static string Right(string sender, int count) {
            return ( sender.Substring(sender.Length - count, count) );
        }

        public static string FirstToLower(this string sender) {
            if (!string.IsNullOrEmpty(sender)) {
                // Lowers the first character and keeps the rest; for example, "Name" becomes "n" +
                // "ame". Null or empty input gives an empty string.
                return Left(sender, 1).ToLower() + Right(sender, sender.Length - 1);
            }
            else return string.Empty;
        }

        public static string FirstToUpper(this string sender) {
            if (!string.IsNullOrEmpty(sender)) {
                // The mirror of FirstToLower, raising the first character instead.
                return Left(sender, 1).ToUpper() + Right(sender, sender.Length - 1);
            }
            else return "";
        }
    }
}
