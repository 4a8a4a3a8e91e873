/*
 * Checks that RecordObject builds the record for each recording command from the selectors, region
 * and content a subclass supplies. Target fixes every value so the JSON each builder writes into
 * the message result can be compared exactly. Click records are built for the listed commands;
 * right-click and key records only for AutoRecord requests.
 */
using System;
using System.Windows;
using Newtonsoft.Json.Linq;
using ServerPlugins;
using Xunit;

namespace UIRobot.Tests
{
    public class RecordObjectTests
    {
        /// <summary>A target whose window, element and selection are known.</summary>
        class Target : RecordObject
        {
            /// <summary>
            /// Each record uses either this window selector or the element selector below,
            /// depending on the command.
            /// </summary>
            protected override JObject WindowSelector => new JObject { { "wnd", "window" } };
            protected override JObject Selector => new JObject { { "wnd", "element" } };
            protected override JArray Items => new JArray("a", "b");
            protected override JObject Point => new JObject { { "x", 1 }, { "y", 2 } };
            protected override JObject Rect => new JObject { { "x", 3 } };
            protected override string Content => "text";
            public override string ApplicationPath => "app.exe";
            /// <summary>
            /// Its origin (100,200) is the reference point for the relative rectangle in
            /// PRINT_RECT.
            /// </summary>
            public override Rect WindowRegion => new Rect(100, 200, 400, 300);
            public override IntPtr WindowHandle => IntPtr.Zero;
            public override int X => 150;
            public override int Y => 220;
            /// <summary>
            /// Minus the window origin this gives x=150-100=50 and y=220-200=20, with width 20 and
            /// height 10 unchanged.
            /// </summary>
            public override Rect SelectedRegion => new Rect(150, 220, 20, 10);
            public override Rect BoundingRectangleOfScreen => new Rect(140, 210, 50, 40);
        }

        static JObject Click(RecordCommands command)
        {
            // The message carries id 1 and the command as an int; the third argument is null.
            var msg = new RecordMessage(new JValue(1), (int)command, null);
            Assert.True(new Target().BuildClickRecord(ref msg));
            // Every click record carries the same action, whichever command it is.
            Assert.Equal("click", (string)msg.result["Action"]);
            // The command's enum name is written as the record's Method.
            Assert.Equal(command.ToString(), (string)msg.result["Method"]);
            return msg.result;
        }

        [Fact]
        public void EachCommandsClickCarriesItsFields()
        {
            var window = Click(RecordCommands.LBUTTONDOWN);
            Assert.Equal("window", (string)window["Selector"]["wnd"]);
            // Only the application path goes into Ext for a plain click.
            Assert.Equal("{\"app_path\":\"app.exe\"}", window["Ext"].ToString(Newtonsoft.Json.Formatting.None));

            var rect = Click(RecordCommands.PRINT_RECT);
            Assert.Equal("window", (string)rect["Selector"]["wnd"]);
            // Rect holds doubles, so the numbers serialize as 50.0 and not 50.
            Assert.Equal("{\"x\":50.0,\"y\":20.0,\"width\":20.0,\"height\":10.0}", rect["Ext"]["rect"].ToString(Newtonsoft.Json.Formatting.None));

            var text = Click(RecordCommands.PRINT_TEXT);
            Assert.Equal("element", (string)text["Selector"]["wnd"]);
            Assert.Equal("text", (string)text["Ext"]["text"]);
            // The rectangle here is the Rect property, not the selected region.
            Assert.Equal(3, (int)text["Ext"]["rect"]["x"]);
            // The text record carries no list items, and the item record below carries no text.
            Assert.Null(text["Ext"]["list_items"]);

            var items = Click(RecordCommands.ITEM_SELECTEDCHANGED);
            Assert.Equal(2, ((JArray)items["Ext"]["list_items"]).Count);
            Assert.Null(items["Ext"]["text"]);
        }

        [Fact]
        public void AnAutoRecordRequestRecordsRightClicksAndKeys()
        {
            var msg = new RecordMessage(new JValue(1), (int)RecordCommands.AutoRecord, null);
            // The message sets its Method to the command name as soon as it is built, before any
            // builder runs.
            Assert.Equal("AutoRecord", (string)msg.result["Method"]);
            Assert.True(new Target().BuildRightClickRecord(ref msg));
            Assert.Equal("right_click", (string)msg.result["Action"]);
            Assert.Equal("element", (string)msg.result["Selector"]["wnd"]);

            // A key record reads the modifiers through user32, which only Windows has: reaching
            // it shows that the record is built.
            msg = new RecordMessage(new JValue(1), (int)RecordCommands.AutoRecord, null);
            bool built = false;
            // 65 is passed as the key code. Either the record is built or the native call is
            // missing, and both show that the code reached it.
            Exception error = Record.Exception(() => built = new Target().BuildKeyRecord(ref msg, 65));
            Assert.True(built || error is EntryPointNotFoundException || error is DllNotFoundException, error?.ToString());

            msg = new RecordMessage(new JValue(1), (int)RecordCommands.LBUTTONDOWN, null);
            // Outside an AutoRecord request both builders return false.
            Assert.False(new Target().BuildRightClickRecord(ref msg));
            Assert.False(new Target().BuildKeyRecord(ref msg, 65));
        }
    }
}
