/*
 * Maps a file name's extension to the System.Drawing image format to save it as, falling back to
 * PNG.
 */
using System.Drawing.Imaging;
using System.IO;

namespace UIRobotCore
{
    public static class ImageFiles
    {
        /// <summary>The image format that the file's extension names; PNG when it names none.</summary>
        public static ImageFormat FormatOf(string filename)
        {
            // The extension is lowercased first, so photo.JPG gives Jpeg. A name with no
            // extension, or an unknown one such as .webp, reaches the default.
            switch (Path.GetExtension(filename).ToLowerInvariant())
            {
                case ".jpg":
                case ".jpeg":
                    return ImageFormat.Jpeg;
                case ".bmp":
                    return ImageFormat.Bmp;
                case ".gif":
                    return ImageFormat.Gif;
                case ".tif":
                case ".tiff":
                    return ImageFormat.Tiff;
                default:
                    return ImageFormat.Png;
            }
        }
    }
}
