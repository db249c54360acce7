/*
 * Image helpers that encode an image as PNG into a stream or a byte array, and compare two images.
 * A null image gives null from both converters.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;

namespace pelterel
{
    public static class XImage
    {
        public static MemoryStream ToStream(Image sender) {
            MemoryStream result = null;
            
            if (sender != null) {
                result = new MemoryStream();
                sender.Save(result, ImageFormat.Png);
                // The stream is rewound so the caller can read the PNG data from the start.
                result.Seek(0, SeekOrigin.Begin);
            }
            
            return result;
        }

        public static byte[] ToBinary(Image sender) {
            byte[] result = null;
            MemoryStream stream = ToStream(sender);
            if (stream != null) {
                result = stream.ToArray();
            }

            return result;
        }

        public static bool Compare(Image a, Image b) {
            bool result = false;
            if (a == null && b == null) {
                result = true;
            }
            else {
                if (a != null && b != null) {
                    if (a.Equals(b)) {
                        result = true;
                    }
                    else {
                        // Images of different sizes are unequal at once. Same-size images are
                        // compared by their PNG bytes, so two separate instances with identical
                        // PNG output are equal, while a single null gives false.
                        if (a.Width == b.Width && a.Height == b.Height) {
                            byte[] aArr = ToBinary(a);
                            byte[] bArr = ToBinary(b);
                            result  = XByte.Compare(aArr, bArr);
                        }
                    }
                }

            }

            return result;
        }

    }
}
