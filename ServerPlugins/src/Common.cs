using System.Drawing.Imaging;
using System.Text;

namespace ServerPlugins
{
    static class Common
    {
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        /// <summary>The primary screen's size in pixels.</summary>
        public static User32.SIZE ScreenSize
        {
            get
            {
                return new User32.SIZE { cx = User32.GetSystemMetrics(SM_CXSCREEN), cy = User32.GetSystemMetrics(SM_CYSCREEN) };
            }
        }

        public static ImageFormat GuessImageFormat(string filename)
        {
            return ImageFiles.FormatOf(filename);
        }

        /// <summary>
        /// A name as a selector keeps it: control characters become the wildcard '?', so the
        /// selector stays on one line and still matches the name it came from.
        /// </summary>
        public static string Encode(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
                sb.Append(char.IsControl(c) ? '?' : c);
            return sb.ToString();
        }
    }
}
