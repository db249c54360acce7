/*
 * Byte array helpers that turn bytes into an image, decode UTF-8 text and compare two arrays by
 * content. None of them throws on null input: a null array gives a null image or an empty string,
 * and two arrays count as equal when both are null.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;

namespace pelterel
{
    public static class XByte
    {
        public static Image ToImage(byte[] sender) {
            Image result = null;
            if (sender != null) {
                // The stream is not closed here, because Image.FromStream needs its stream to stay
                // open for as long as the image is used.
                MemoryStream stream = new MemoryStream(sender);
                result = Image.FromStream(stream);
            }

            return result;
        }

        public static string ToUTF8String(byte[] sender) {
            string result = string.Empty;
            if (sender != null && sender.Length > 0) {
                System.Text.UTF8Encoding enc = new System.Text.UTF8Encoding();
                result = enc.GetString(sender);
            }

            return result;
        }

        public static bool Compare(byte[] a, byte[] b) {
            bool result = false;
            if (a == null && b == null) {
                result = true;
            }
            else {

                if (a != null && b != null) {
                    // Array Equals compares references only, so this is a shortcut for when both
                    // arguments are the same instance.
                    if (a.Equals(b)) {
                        result = true;
                    }
                    else {
                        // Arrays of different lengths stay unequal; arrays of the same length are
                        // compared byte by byte until the first difference.
                        if (a.Length == b.Length) {
                            result = true;

                            for (int i = 0; i < a.Length; ++i) {
                                if (!a[i].Equals(b[i])) {
                                    result = false;
                                    break;
                                }
                            }
                        }

                    }

                }

            }

            return result;
        }

    }
}
