/*
 * Image helpers: a temp-folder path with a fresh GUID .png name, a lookup of the installed GDI+
 * encoder for a MIME type, and a pass-through to NativeMethods.CreateImage for a screen rectangle.
 */
using System;
using System.Drawing.Imaging;
using System.IO;

namespace WebBrowserPlugin
{
    class ImageHelper
    {
        public static string GenerateUuidPngName()
        {
            Guid guid = Guid.NewGuid();
            string uuidString;
            uuidString = guid.ToString();
            uuidString += ".png";
            // GetTempPath ends with a directory separator, so plain concatenation yields the temp
            // folder path followed by the GUID .png name.
            return Path.GetTempPath() + uuidString;
        }

        public static ImageCodecInfo GetEncoderInfo(string mimeType)
        {
            int j;
            ImageCodecInfo[] encoders;
            encoders = ImageCodecInfo.GetImageEncoders();
            for (j = 0; j < encoders.Length; ++j) {
                // MIME types are compared exactly, as in image/png; null means no installed
                // encoder matches.
                if (encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        public static int CreateImg(string filename, int iLeft, int iTop, int iRight, int iBottom)
        {
            return NativeMethods.CreateImage(filename, iLeft, iTop, iRight, iBottom);
        }
    }
}
