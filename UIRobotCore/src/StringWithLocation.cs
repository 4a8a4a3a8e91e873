using System.Drawing;

namespace UIRobotCore
{
    /// <summary>
    /// One word of captured screen text and the rectangle it covers, in screen coordinates.
    /// </summary>
    public class StringWithLocation
    {
        public string Text { get; }
        public Rectangle Location { get; }

        public StringWithLocation(string text, Rectangle location)
        {
            Text = text;
            Location = location;
        }
    }
}
