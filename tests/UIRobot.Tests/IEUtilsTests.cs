/*
 * Checks how IEUtils.GetAttributeValue answers attribute names: some are computed from the element
 * and its parent, others are read from the element's own attributes.
 */
using mshtml;
using UIRobotCore;
using Xunit;

namespace UIRobot.Tests
{
    public class IEUtilsTests
    {
        /// <summary>An HTML element as IE would hand it, holding only what the rules read.</summary>
        class Element : IHTMLElement
        {
            /// <summary>
            /// Every member is a settable property, so each test sets only what it needs and leaves
            /// the rest null or zero.
            /// </summary>
            public string tagName { get; set; }
            public string id { get; set; }
            public string className { get; set; }
            public string innerText { get; set; }
            public string outerHTML { get; set; }
            public IHTMLElement parentElement { get; set; }
            public IHTMLStyle style { get; set; }
            public int sourceIndex { get; set; }
            public dynamic children { get; set; }
            public object document { get; set; }
            public System.Collections.Generic.Dictionary<string, object> Attributes = new System.Collections.Generic.Dictionary<string, object>();
            /// <summary>
            /// Reads from the Attributes dictionary and returns null for any name never set.
            /// </summary>
            public dynamic getAttribute(string name, int flags = 0) => Attributes.TryGetValue(name, out var v) ? v : null;
            public void setAttribute(string name, object value, int flags = 1) => Attributes[name] = value;
        }

        [Fact]
        public void AttributeNamesAreComputedOrRead()
        {
            var form = new Element { tagName = "FORM", id = "login" };
            // Only the parent's id is set, which is all the parentId lookup needs.
            var input = new Element { tagName = "INPUT", parentElement = form, innerText = "a\r\nb" };
            input.Attributes["name"] = "user";
            input.Attributes["data-x"] = "7";

            Assert.Equal("INPUT", IEUtils.GetAttributeValue(input, "Tag"));
            // "parentId" returns the id of the parent element, here the form.
            Assert.Equal("login", IEUtils.GetAttributeValue(input, "parentId"));
            Assert.Equal("user", IEUtils.GetAttributeValue(input, "name"));
            // For this INPUT the role comes back as "element".
            Assert.Equal("element", IEUtils.GetAttributeValue(input, "role"));
            // Names that are not computed fall through to getAttribute.
            Assert.Equal("7", IEUtils.GetAttributeValue(input, "data-x"));
            // Without MSAA the accessible name falls back to the text, line breaks made spaces.
            Assert.Equal("a  b", IEUtils.GetAttributeValue(input, "aaname"));
        }
    }
}
