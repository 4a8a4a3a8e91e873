/*
 * Finds HTML elements in an MSHTML document tree and builds attribute-based descriptions that can
 * find the same element again. querySelector resolves a CSS-style selector through the page's
 * script engine and falls back to a hand-written parser when that fails. GetSelectorAttributeList
 * describes an element as an attribute map plus an index. It adds candidate attributes one by one
 * and keeps only those that narrow the same-tag elements in the root document and every frame
 * document. GetHtmlElemByIdInfo rebuilds the same candidate list and returns the index-th element
 * whose attributes wildcard-match the map. All attribute reads go through GetAttributeValue, which
 * also computes pseudo-attributes such as parent, accessibility and table-position values;
 * HTMLCacheNode caches them per element during repeated scans.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using mshtml;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;

namespace UIRobotCore
{
    internal class IEUtils
    {
        /// <summary>
        /// Attribute values longer than 64 characters are cut to 64 and given a trailing "*" by
        /// TruncateStringUsingWildcard, so the stored pattern still wildcard-matches the full
        /// value; css-selector values are exempt from this.
        /// </summary>
        const int MAX_ATTR_LEN = 64;

        /// <summary>
        /// Asks the page's own script engine to run document.querySelector first; if that throws or
        /// yields null, the hand-written parser querySelector1 is tried instead.
        /// </summary>
        internal static IHTMLElement querySelector(mshtml.IHTMLDocument2 doc, string selector)
        {
            try
            {
                // The selector is wrapped in a one-element JSON array and indexed with [0], so it
                // reaches the script as an escaped string literal; for the selector div>a the
                // script text becomes document.querySelector(["div>a"][0]).
                JArray ar = new JArray();
                ar.Add(selector);
                StringBuilder str = new StringBuilder("document.querySelector(");
                str.Append(JsonConvert.SerializeObject(ar));
                str.Append("[0])");
                // doc.Script is the window's script object, and eval is called on it by late-bound
                // reflection because it is a COM dispatch object with no static eval member.
                object window = doc.Script;
                object result = window.GetType().InvokeMember("eval", System.Reflection.BindingFlags.InvokeMethod, null, window, new object[] { str.ToString() });
                // A null result means no match or nothing returned, and it falls through to the
                // parser below, as does any exception caught here.
                if (result != null)
                {
                    return (IHTMLElement)result;
                }
            }
            catch (Exception e)
            {
            }

            return querySelector1(doc, selector);
        }

        /// <summary>
        /// Walks the selector split on '&gt;' one step at a time, starting at body, and narrows the
        /// current element each step. It handles tag#id, tag.class, tag[name="..."],
        /// tag[type="..."], :first-child and :nth-of-type(n) steps, plus bare tag steps in the else
        /// branch. It returns null as soon as a step finds nothing or anything throws.
        /// </summary>
        private static IHTMLElement querySelector1(mshtml.IHTMLDocument2 doc, string selector)
        {
            try
            {
                IHTMLElement element = doc.body;
                // Group 1 takes the tag, which is the text before the first '#', '.' or '['. Group
                // 2 takes the rest, starting at one of #.[: ; for example "div.a.b" splits into
                // "div" and ".a.b".
                Regex regEx = new Regex(@"([^#\.\[]+)([#\.\[:]{1}.*)");
               
                foreach(var selectorName in selector.Split('>'))
                {
                    Match match = regEx.Match(selectorName, 0);
                    if (match.Groups.Count == 3)
                    {
                        var tag = match.Groups[1].Value.Trim();
                        var idclasspp = match.Groups[2].Value.Trim();
                        var prefix = idclasspp.Substring(0, 1);

                        // An id step looks up the id in the whole document, so the tag and the
                        // element reached so far are ignored for this step.
                        if(prefix == "#")
                        {
                            var id = idclasspp.Substring(1);
                            element = ((IHTMLDocument3)doc).getElementById(id);
                            continue;
                        }
                        else if(prefix == "." || prefix == "[")
                        {
                            List<string> searchClasses = new List<string>();
                            string searchName = string.Empty;
                            string searchType = string.Empty;

                            // Collects each token that starts with '.' or '[': for .a.b[name="x"]
                            // the tokens are ".a", ".b" and "[name=\"x\"".
                            foreach(Match classOrAttrName in Regex.Matches(idclasspp, @"[\.\[][\w-_=\""]+"))
                            {
                                if(classOrAttrName.Value.Length > 0)
                                {
                                    if(classOrAttrName.Value.IndexOf(".") != -1)
                                    {
                                        searchClasses.Add(classOrAttrName.Value.Substring(1));
                                    }
                                    else if(classOrAttrName.Value.IndexOf("[name=\"") != -1)
                                    {
                                        // Substring(6) drops the six characters [name= and the
                                        // quotes are then removed, so [name="x" yields x; the type
                                        // branch below works the same way with [type=.
                                        searchName = classOrAttrName.Value.Substring(6).Replace("\"", "");
                                    }
                                    else if(classOrAttrName.Value.IndexOf("[type=\"") != -1)
                                    {
                                        searchType = classOrAttrName.Value.Substring(6).Replace("\"", "");
                                    }
                                }
                            }

                            IHTMLElement foundElement = null;
                            // Only direct children with the step's tag are scanned, and the first
                            // child that passes every active test becomes the next element.
                            foreach(IHTMLElement e in element.children.tags(tag))
                            {
                                bool foundClass = true;
                                bool foundName  = true;
                                bool foundType = true;

                                if(searchClasses.Count > 0)
                                {
                                    if(e.className != null && e.className.Length > 0)
                                    {
                                        // The element's class attribute is split on whitespace and
                                        // empty pieces are dropped before comparing.
                                        char[] separator = new char[] {' ', '\t', '\r', '\n'};
                                        var cls = e.className.Split(separator);
                                        List<string> classes = new List<string>();
                                        foreach(var c in cls)
                                        {
                                            if(c.Trim().Length > 0)
                                            {
                                                classes.Add(c.Trim());
                                            }
                                        }

                                        // The element must carry exactly the listed classes in the
                                        // same order, compared case-insensitively: .a.b matches
                                        // class="a b" but not "b a" or "a b c". A count mismatch
                                        // skips the element outright.
                                        if(classes.Count != searchClasses.Count)
                                        {
                                            continue;
                                        }
                                        for(int i=0; i<classes.Count; i++)
                                        {
                                            if(!String.Equals(searchClasses[i], classes[i], StringComparison.CurrentCultureIgnoreCase))
                                            {
                                                foundClass = false;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        foundClass = false;
                                    }
                                }

                                if(searchName != string.Empty)
                                {
                                    // The name filter is only checked on input, select and
                                    // textarea; on other tags a [name=...] part is ignored.
                                    if(tag == "input" || tag == "select" || tag == "textarea")
                                    {
                                        string iName = e.getAttribute("name", 1);
                                        if(!string.Equals(searchName, iName, StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            foundName = false;
                                        }
                                    }
                                }

                                // The type filter is only checked when the step's tag is input.
                                if(searchType != string.Empty && tag == "input")
                                {
                                    string iType = e.getAttribute("type", 1);
                                    if(!string.Equals(searchType, iType, StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        foundType = false;
                                    }
                                }

                                if(foundClass && foundName && foundType)
                                {
                                    foundElement = e;
                                    break;
                                }
                            }

                            if(foundElement == null)
                            {
                                return null;
                            }
                            else
                            {
                                element = foundElement;
                                continue;
                            }
                        }
                        else if(prefix == ":")
                        {
                            // The number of '+' characters picks the child, counting from zero,
                            // among all children whatever their tag: "li:first-child+li+li" has
                            // two '+', so the third child of the current element is taken.
                            if(idclasspp.IndexOf(":first-child") != -1)
                            {
                                int crntPlusIdx = Regex.Matches(idclasspp, @"\+").Count;
                                IHTMLElement foundElement = null;
                                IHTMLElementCollection childrenCollc = element.children;
                                int currCount = 0;

                                foreach(IHTMLElement e in childrenCollc)
                                {
                                    if(currCount == crntPlusIdx)
                                    {
                                        foundElement = e;
                                        break;
                                    }
                                    currCount += 1;
                                }

                                if(foundElement == null)
                                {
                                    return null;
                                }
                                else
                                {
                                    element = foundElement;
                                    continue;
                                }
                            }
                            else if(idclasspp.IndexOf(":nth-of-type") != -1)
                            {
                                // Skips the 13 characters of ":nth-of-type(" and reads the number
                                // up to ")", then converts it to zero-based: ":nth-of-type(3)"
                                // gives 2, the third direct child with the step's tag. A
                                // non-numeric value throws and ends in a null result.
                                int occurance = int.Parse(idclasspp.Substring(13, idclasspp.IndexOf(")") - 13)) - 1;
                                IHTMLElement foundElement = null;
                                IHTMLElementCollection collections = element.children.tags(tag);
                                int currCount = 0;
                                foreach(IHTMLElement element1 in collections)
                                {
                                    if(currCount == occurance)
                                    {
                                        foundElement = element1;
                                        break;
                                    }
                                    currCount += 1;
                                }

                                if(foundElement == null)
                                {
                                    return null;
                                }
                                else
                                {
                                    element = foundElement;
                                    continue;
                                }
                            }
                            else
                            {
                                // Any other pseudo-class is unsupported and ends the search with
                                // null.
                                Console.WriteLine("Css error.");
                                return null;
                            }
                        }
                    }
                    else
                    {
                        // A body step is skipped because the walk already starts at body; any
                        // other tag moves to the first direct child with that tag.
                        if(selectorName.Trim().ToLower() != "body")
                        {
                            IHTMLElement foundElement = null;
                            foreach(IHTMLElement e in element.children.tags(selectorName.Trim()))
                            {
                                foundElement = e;
                                break;
                            }

                            if(foundElement == null)
                            {
                                return null;
                            }
                            else
                            {
                                element = foundElement;
                            }
                        }
                    }
                }

                return element;
            }
            catch(Exception e)
            {
            }

            return null;
        }

        /// <summary>
        /// Two elements count as the same when they belong to the same document and their
        /// sourceIndex, their position in document order, is equal; a frame's document counts its
        /// own source indexes.
        /// </summary>
        internal static bool CompareHtmlElement(IHTMLElement obj1, IHTMLElement obj2)
        {
            return (obj1.sourceIndex == obj2.sourceIndex && obj1.document == obj2.document);
        }

        /// <summary>
        /// Collects documents depth-first and in pre-order: first the given document, then,
        /// recursively, the document of each of its frames. If frame enumeration throws, the
        /// remaining frames of that document are skipped, but the documents already gathered stay
        /// in the list.
        /// </summary>
        static void GetDocumentListSafe(IHTMLDocument2 pDocument, List<IHTMLDocument2> docs)
        {
            docs.Add(pDocument);
            try
            {
                IHTMLFramesCollection2 frames = (IHTMLFramesCollection2)pDocument.frames;
                for (int i = 0; i < frames.length; i++)
                {
                    object frameIndex = i;
                    // frames.item takes its index as a by-reference object, so the loop counter is
                    // boxed into frameIndex first.
                    GetDocumentListSafe(SystemAccessibleObject.GetDocumentFromWindow((IHTMLWindow2)frames.item(ref frameIndex)), docs);
                }
            }
            catch (Exception e)
            {
            }
        }

        /// <summary>
        /// The resulting order (root first, then frames depth-first) fixes the order in which
        /// candidates are counted, so both encoding and decoding depend on it staying the same.
        /// </summary>
        static List<IHTMLDocument2> GetDocumentList(IHTMLDocument2 rootDocument)
        {
            List<IHTMLDocument2> ret = new List<IHTMLDocument2>();
            GetDocumentListSafe(rootDocument, ret);
            return ret;
        }
        
        /// <summary>
        /// Builds a tag-only path by climbing parents until body or html (included) or a parentless
        /// element, then reverses it: a span inside a div inside body gives "body&gt;div&gt;span",
        /// and body itself gives "body".
        /// </summary>
        static string SimpleCssSelector(IHTMLElement pElement)
        {
            List<string> reverseResult = new List<string>();
            IHTMLElement crntElement = pElement;
            while(true)
            {
                string tagName = crntElement.tagName.ToLower();
                reverseResult.Add(tagName);
                if(tagName == "body" || tagName == "html")
                {
                    break;
                }

                IHTMLElement parentElement = crntElement.parentElement;
                if(parentElement == null)
                {
                    break;
                }
                crntElement = parentElement;
            }

            reverseResult.Reverse();
            return string.Join(">", reverseResult);
        }

        /// <summary>
        /// Resolves a tag-only path such as the one from SimpleCssSelector, starting under
        /// parentElement, and returns every element reached by matching each step against direct
        /// children.
        /// </summary>
        static List<IHTMLElement> SimpleQuerySelectorAll(IHTMLElement parentElement, string cssSelector)
        {
            int crntIndex = 0;
            string[] stmts = cssSelector.Split(new char[] { '>' });
            IHTMLElement[] currNodes = new IHTMLElement[] { parentElement };

            // An absolute path (starting with body or html) must begin with parentElement's own
            // path, and that shared prefix is skipped; if they differ the result is empty. With
            // the html element as parent its path "html" is skipped, and "body>div>span" is then
            // matched from html's children.
            if(cssSelector.StartsWith("body") || cssSelector.StartsWith("html"))
            {
                if(stmts[crntIndex] == "html")
                {
                    crntIndex++;
                }
                
                int pos = 0;
                string[] parentStmts = SimpleCssSelector(parentElement).Split(new char[] { '>' });
                if(parentStmts[pos] == "html")
                {
                    pos++;
                }

                while(pos < parentStmts.Length)
                {
                    if(stmts[crntIndex] == parentStmts[pos])
                    {
                        crntIndex++;
                    }
                    else
                    {
                        return new List<IHTMLElement>();
                    }
                    pos++;
                }
            }

            // Each level collects the matching children of all current nodes, so every branch with
            // the same tag sequence survives; an empty level ends the search with an empty list.
            while(crntIndex < stmts.Length)
            {
                List<IHTMLElement> currResult = new List<IHTMLElement>();
                foreach(IHTMLElement e in currNodes)
                {
                    foreach(IHTMLElement subE in ((e.children as IHTMLElementCollection).tags(stmts[crntIndex]) as IHTMLElementCollection))
                    {
                        currResult.Add(subE);
                    }
                }

                if(currResult.Count == 0)
                {
                    return new List<IHTMLElement>();
                }
                currNodes = currResult.ToArray();
                crntIndex++;
            }

            return currNodes.ToList<IHTMLElement>();
        }

        /// <summary>
        /// Pairs an element with a lazily filled attribute cache, so repeated scans of the same
        /// candidate list read each attribute from the DOM once. It is a struct, but _attrs is a
        /// reference, so a copy taken from the list shares and fills the same cache.
        /// </summary>
        struct HTMLCacheNode
        {
            IHTMLElement _element;
            Hashtable _attrs;

            public HTMLCacheNode(IHTMLElement ele)
            {
                _element = ele;
                _attrs = new Hashtable();
            }

            public IHTMLElement Element
            {
                get
                {
                    return _element;
                }
            }

            /// <summary>
            /// The first lookup of a name stores whatever GetAttributeValue returns, including
            /// null, since Hashtable accepts null values; later lookups return the stored value
            /// without touching the element. Keys are case-sensitive as given.
            /// </summary>
            public string GetAttr(string attrName)
            {
                if(!_attrs.ContainsKey(attrName))
                {
                    _attrs.Add(attrName, GetAttributeValue(_element, attrName));
                }
                return _attrs[attrName] as string;
            }
        };
        

        /// <summary>
        /// Without a CSS path, returns every descendant with the tag (any tag when the tag is null
        /// or empty, via "*"). With a path, the tag is ignored and the elements reached by
        /// SimpleQuerySelectorAll are used.
        /// </summary>
        private static List<HTMLCacheNode> GetHtmlCollectionForParentElement(IHTMLElement parentElement, string tagName = null, string cssSelector = null)
        {
            List<HTMLCacheNode> ret = new List<HTMLCacheNode>();
            if(string.IsNullOrEmpty(tagName))
            {
                tagName = "*";
            }

            if(string.IsNullOrEmpty(cssSelector))
            {
                IHTMLElementCollection collections = (parentElement as IHTMLElement2).getElementsByTagName(tagName);
                foreach (object element in collections)
                {
                    ret.Add(new HTMLCacheNode(element as IHTMLElement));
                }
            }
            else
            {
                foreach(IHTMLElement element in SimpleQuerySelectorAll(parentElement, cssSelector))
                {
                    ret.Add(new HTMLCacheNode(element));
                }
            }
            
            return ret;
        }

        /// <summary>
        /// With a parent element only its subtree is searched; otherwise the candidates of the root
        /// document and of each frame document are appended in GetDocumentList order, each taken
        /// from that document's root element.
        /// </summary>
        private static List<HTMLCacheNode> GetHtmlCollectionForParentId(IHTMLDocument2 rootDocument, IHTMLElement parentElement, string tagName, string cssSelector = null)
        {
            List<HTMLCacheNode> elements = new List<HTMLCacheNode>();
            List<IHTMLDocument2> docs = GetDocumentList(rootDocument);
            if (parentElement != null)
            {
                elements.AddRange(GetHtmlCollectionForParentElement(parentElement, tagName, cssSelector));
            }
            else
            {
                foreach (IHTMLDocument2 doc in docs)
                {
                    elements.AddRange(GetHtmlCollectionForParentElement(((doc as IHTMLDocument3).documentElement), tagName, cssSelector));
                }
            }        

            return elements;
        }

        /// <summary>
        /// Decides whether the accessible name is a useful identifying attribute. It does so for
        /// labelled or interactive tags, for div or span whose innerText is non-empty and at most
        /// 32 characters long, and for any element that has an a, label, button, select or th
        /// ancestor.
        /// </summary>
        private static bool shouldAddAAName(IHTMLElement pElement)
        {
            string tagName = pElement.tagName.ToLower();
            if (new string[] { "a", "label", "img", "input", "button", "textarea", "area", "select", "table", "th" }.Contains(tagName))
            {
                return true;
            }

            if(tagName == "div" || tagName == "span")
            {
                if(!string.IsNullOrEmpty(pElement.innerText) && pElement.innerText.Length <= 32)
                {
                    return true;
                }
            }

            string[] ll = new string[] { "a", "label", "button", "select", "th" };
            IHTMLElement crntElement = pElement;
            while(true)
            {
                IHTMLElement parentElement = crntElement.parentElement;
                if(parentElement == null)
                {
                    break;
                }
                tagName = parentElement.tagName.ToLower();
                if(ll.Contains(tagName))
                {
                    return true;
                }
                crntElement = parentElement;
            }

            return false;
        }

        internal static bool isLeafElement(IHTMLElement pElement)
        {
            // Leaf means no child elements; text content does not count.
            return (pElement.children as IHTMLElementCollection).length == 0;
        }

        /// <summary>
        /// Prefers the accessibility name of the element. If the conversion throws, it uses
        /// innerText with line breaks turned into spaces; the accessibility object is disposed
        /// after its name is read.
        /// </summary>
        internal static string htmlAccName(IHTMLElement pElement)
        {
            try
            {
                using (var accElement = SystemAccessibleObject.FromHtmlElement(pElement))
                {
                    return accElement.Name;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Html conv acc failed.");
            }

            return DeleteForbiddenCharacters(pElement.innerText);
        }

        /// <summary>
        /// Null becomes "" and short text is returned unchanged; a 70-character value becomes its
        /// first 64 characters plus "*", which StringWildcardMatch then treats as "starts with
        /// these 64 characters".
        /// </summary>
        static string TruncateStringUsingWildcard(string text, int maxLen)
        {
            if (text == null)
            {
                return "";
            }
            if(text.Length <= maxLen)
            {
                return text;
            }

            return text.Substring(0, maxLen) + "*";
        }

        /// <summary>
        /// Only the pattern character c1 can be a wildcard: '?' matches any single text character.
        /// </summary>
        static bool MatchChars(char c1, char c2)
        {
            return (c1 == '?' || (c1 == c2));
        }

        /// <summary>
        /// Matches text s2 against pattern s1, where '*' matches any run of characters and '?'
        /// matches one character. A null or empty string on either side gives false. Both strings
        /// are copied into arrays one element longer, so each ends with a '\0' sentinel, and a
        /// match means both arrays, sentinels included, were used up.
        /// </summary>
        static bool StringWildcardMatch(string s1, string s2)
        {
            int si1 = 0;
            int si2 = 0;
            int ss1, ss2;
            int star = -1;
            int starText = 0;
            bool mark = false;
            bool res = true;
            if (string.IsNullOrEmpty(s1) || string.IsNullOrEmpty(s2))
            {
                return false;
            }

            char[] unwild = new char[s1.Length + 1];
            char[] strval = new char[s2.Length + 1];
            Array.Copy(s1.ToCharArray(), unwild, s1.Length);
            Array.Copy(s2.ToCharArray(), strval, s2.Length);

            ss1 = unwild.Length;
            ss2 = strval.Length;

            while (res && (si1 < ss1) && (si2 < ss2))
            {
                if (unwild[si1] == '*')
                {
                    while(unwild[++si1] == '*');
                    star = si1;
                    starText = si2;
                    mark = true;
                }
                if (mark)
                {
                    // Example "ab*" against "abc": a and b match, and the star leaves si1 on the
                    // sentinel with starText 2. The sentinel fails against 'c', so the text moves
                    // to 3; there the two sentinels match, and both indexes reach their lengths,
                    // giving true.
                    if (!MatchChars(unwild[si1], strval[si2]))
                    {
                        // On a mismatch after a star, the pattern goes back to just after the
                        // star, and the text to one past where that attempt began.
                        si1 = star;
                        si2 = ++starText;
                    }
                    else
                    {
                        si1++;
                        si2++;
                    }
                }
                else
                {
                    // Without a preceding star, one mismatch ends the loop, and the final position
                    // check then fails because a mismatch can never happen on the last pair, where
                    // both strings hold their sentinel.
                    if (!MatchChars(unwild[si1], strval[si2]))
                    {
                        res = false;
                    }
                    si1++;
                    si2++;
                }
            }

            return (si1 >= ss1) && (si2 >= ss2);
        }

        /// <summary>
        /// Null or empty text gives ""; each CR and each LF becomes a space, so CRLF turns into two
        /// spaces.
        /// </summary>
        static string DeleteForbiddenCharacters(string text)
        {
            if(string.IsNullOrEmpty(text))
            {
                return "";
            }
            return text.Replace('\r', ' ').Replace('\n', ' ');
        }

        /// <summary>
        /// Returns the nearest ancestor whose lowercased tag equals tagName, starting at the parent
        /// rather than the element itself, or null if there is none; tagName must be given in lower
        /// case to match.
        /// </summary>
        static IHTMLElement GetParentByTag(IHTMLElement pElement, string tagName)
        {
            IHTMLElement parent = pElement.parentElement;
            while(parent != null)
            {
                if(parent.tagName.ToLower()== tagName)
                {
                    break;
                }

                parent = parent.parentElement;
            }

            return parent;
        }

        /// <summary>
        /// The index is zero-based over all descendants with the tag in document order, not only
        /// direct children; an index past the end gives "".
        /// </summary>
        static string GetFirstChildText(IHTMLElement parentElem, string tag, int index)
        {
            IHTMLElementCollection children = (parentElem as IHTMLElement2).getElementsByTagName(tag);

            if (children == null)
            {
                return "";
            }

            if (index > children.length - 1)
            {
                return "";
            }

            return DeleteForbiddenCharacters((children.item(index) as IHTMLElement).innerText);
        }

        /// <summary>
        /// Returns the 1-based position of the element among all of the parent's descendants with
        /// the same tag in document order, or -1 if it is not among them; the third td of a row
        /// gives 3.
        /// </summary>
        static int ComputeIndexInParent(IHTMLElement pElement, IHTMLElement parent)
        {
            int index = -1;

            int currentIndex = 0;
            IHTMLElementCollection siblings = (parent as IHTMLElement2).getElementsByTagName(pElement.tagName);
            foreach (IHTMLElement element in siblings)
            {
                if (CompareHtmlElement(element, pElement))
                {
                    index = currentIndex + 1;
                    break;
                }

                currentIndex++;
            }

            return index;
        }

        /// <summary>
        /// Counts every tr descendant of the table, so rows of nested tables are included; a
        /// non-table element gives "".
        /// </summary>
        static string GetTableRowCount(IHTMLElement pElement)
        {
            if (pElement.tagName.ToLower() != "table")
            {
                return "";
            }

            IHTMLElementCollection table1 = (pElement as IHTMLElement2).getElementsByTagName("tr");
            if (table1 != null)
            {
                return table1.length.ToString();
            }

            return "";
        }

        /// <summary>
        /// The column count comes from the first tr only: the number of its td cells, or of its th
        /// cells if it has no td; "" when neither exists.
        /// </summary>
        static string GetTableColCount(IHTMLElement pElement)
        {
            if (pElement.tagName.ToLower() != "table")
            {
                return "";
            }

            IHTMLElementCollection table2 = (pElement as IHTMLElement2).getElementsByTagName("tr");
            if (table2 != null && table2.length > 0)
            {
                IHTMLElementCollection table3 = (table2.item(0) as IHTMLElement2).getElementsByTagName("td");
                if (table3 != null && table3.length > 0)
                {
                    return table3.length.ToString();
                }

                IHTMLElementCollection table4 = (table2.item(0) as IHTMLElement2).getElementsByTagName("th");
                if (table4 != null && table4.length > 0)
                {
                    return table4.length.ToString();
                }
            }

            return "";
        }

        /// <summary>
        /// The row's name is the text of the first th in the enclosing tr, or of its first td when
        /// there is no th text.
        /// </summary>
        static string GetTableRowName(IHTMLElement pElement)
        {
            IHTMLElement rowElement = GetParentByTag(pElement, "tr");
            if(rowElement == null)
            {
                return "";
            }

            string rowName = GetFirstChildText(rowElement, "th", 0);
            if (rowName == "")
            {
                rowName = GetFirstChildText(rowElement, "td", 0);
            }

            return rowName;
        }

        /// <summary>
        /// The column number of the cell picks the col-th th found anywhere in the enclosing table,
        /// falling back to the col-th td; a cell in column 2 is named by the table's second th.
        /// </summary>
        static string GetTableColName(IHTMLElement pElement)
        {
            IHTMLElement tableElement = GetParentByTag(pElement, "table");
            if (tableElement == null)
            {
                return "";
            }
            
            int tmpRow = -1;
            int col = -1;
            GetTableRowAndCol(pElement, ref tmpRow, ref col);
            if(col < 1)
            {
                return "";
            }

            string colName = GetFirstChildText(tableElement, "th", col - 1);
            if (colName == "")
            {
                colName = GetFirstChildText(tableElement, "td", col - 1);
            }

            return colName;
        }

        /// <summary>
        /// A non-cell element is first moved to its nearest td ancestor, or to its nearest th
        /// ancestor if it has no td ancestor. col is the cell's 1-based position among the row's
        /// descendants with the same tag, so td and th are counted separately, and row is the row's
        /// 1-based position among the table's tr descendants. If there is no table, col stays set
        /// while row stays -1 and false is returned.
        /// </summary>
        static bool GetTableRowAndCol(IHTMLElement cellElem, ref int row, ref int col)
        {
            row = col = -1;

            string tag = cellElem.tagName.ToLower();
            if (tag != "td" && tag != "th")
            {
                IHTMLElement parent = GetParentByTag(cellElem, "td");
                if (parent == null)
                {
                    parent = GetParentByTag(cellElem, "th");
                }

                if (parent == null)
                {
                    return false;
                }

                cellElem = parent;
            }

            IHTMLElement tr = GetParentByTag(cellElem, "tr");
            if (tr == null)
            {
                return false;
            }

            col = ComputeIndexInParent(cellElem, tr);

            IHTMLElement table = GetParentByTag(tr, "table");
            if (table == null)
            {
                return false;
            }

            row = ComputeIndexInParent(tr, table);
            return true;
        }

        /// <summary>
        /// Pseudo-attribute names are matched case-insensitively, so "tableRow" and "tablerow" mean
        /// the same thing. Any other name goes to getAttribute with its original casing, and a
        /// non-string result comes back as null because of the as cast.
        /// </summary>
        internal static string GetAttributeValue(IHTMLElement pElement, string attrName)
        {
            string attrNameCase = attrName.ToLower();

            switch (attrNameCase)
            {
                case "tag":
                    return pElement.tagName;

                case "id":
                    return pElement.id;

                case "name":
                    return pElement.getAttribute("name", 1) as string;

                case "type":
                    return pElement.getAttribute("type", 1) as string;

                case "parentid":
                    return GetParentAttributeValue(pElement, "id");

                case "parentname":
                    return GetParentAttributeValue(pElement, "name");

                case "parentclass":
                    return GetParentAttributeValue(pElement, "class");

                case "aaname":
                    return htmlAccName(pElement);

                case "isleaf":
                    return isLeafElement(pElement) ? "1" : "0";

                case "css-selector":
                    return SimpleCssSelector(pElement);

                case "tablerow":
                    {
                        int row, col;
                        row = col = -1;
                        GetTableRowAndCol(pElement, ref row, ref col);
                        return (row < 0) ? "" : row.ToString();
                    }

                case "tablecol":
                    {
                        int row, col;
                        row = col = -1;
                        GetTableRowAndCol(pElement, ref row, ref col);
                        return (col < 0) ? "" : col.ToString();
                    }

                case "rowname":
                    return GetTableRowName(pElement);

                case "colname":
                    return GetTableColName(pElement);

                case "rowcount":
                    return GetTableRowCount(pElement);

                case "columncount":
                    return GetTableColCount(pElement);

                case "role":
                    // role is a fixed value, so it is identical for every HTML element.
                    return "element";

                case "style":
                    return pElement.style.cssText;
            }
            
            try
            {
                string attrValue;
                attrValue = pElement.getAttribute(attrName, 1) as string;
                return attrValue;
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }

            return "";
        }

        /// <summary>
        /// style replaces the element's whole inline cssText; other names go through setAttribute,
        /// and any exception is printed rather than passed on.
        /// </summary>
        internal static void SetAttributeValue(IHTMLElement pElement, string attrName, string attrValue)
        {
            string attrNameCase = attrName.ToLower();

            if(attrNameCase == "style")
            {
                pElement.style.cssText = attrValue;
                return;
            }

            try
            {
                pElement.setAttribute(attrName, attrValue, 1);
            }
            catch(Exception e)
            {
                Console.WriteLine(e);
            }
        }

        /// <summary>
        /// Climbs the ancestors and returns the first non-empty value; with no ancestor it returns
        /// "", otherwise the last value read, which may be empty or null.
        /// </summary>
        static string GetParentAttributeValue(IHTMLElement pElement, string attrName)
        {
            string parentAttrValue = "";
            IHTMLElement parent = pElement.parentElement;
            while(parent != null)
            {
                parentAttrValue = GetAttributeValue(parent, attrName);
                if (!string.IsNullOrEmpty(parentAttrValue))
                {
                    break;
                }
                parent = parent.parentElement;
            }
            return parentAttrValue;
        }

        /// <summary>
        /// Empty or missing values come back as null so the caller can skip them; css-selector is
        /// kept whole because it is used as a tag path, not as a wildcard pattern.
        /// </summary>
        static string GetTruncatedAttributeValue(IHTMLElement pElement, string attrName)
        {
            string attrValue = null;
            string val = GetAttributeValue(pElement, attrName);
            if (string.IsNullOrEmpty(val))
            {
                return attrValue;
            }

            if(attrName == "css-selector")
            {
                attrValue = val;
            }
            else
            {
                attrValue = TruncateStringUsingWildcard(val, MAX_ATTR_LEN);
            }

            return attrValue;
        }

        /// <summary>
        /// Every key except css-selector must match: the map's value is the wildcard pattern and
        /// the element's cached value is the text. Because empty strings never match, an element
        /// lacking the attribute fails, while an empty map accepts any non-null element.
        /// </summary>
        static bool ElementHasAttributeValues(HTMLCacheNode pNode, JObject attrMap)
        {
            if(pNode.Element == null)
            {
                return false;
            }

            bool foundElement = true;
            foreach (KeyValuePair<string, JToken> pair in attrMap)
            {
                if(pair.Key == "css-selector")
                {
                    continue;
                }

                string val = pNode.GetAttr(pair.Key);
                string match = (string)pair.Value;
                if(StringWildcardMatch(match, val))
                {
                    continue;
                }

                foundElement = false;
                break;
            }
            return foundElement;
        }

        /// <summary>
        /// index is 1-based among matching nodes in list order, so an index of zero or less never
        /// hits and null is returned.
        /// </summary>
        static IHTMLElement FindElementUsingAttributes(List<HTMLCacheNode> htmlCollection, int index, JObject attrMap)                             
        {
            IHTMLElement retVal = null;
            if (htmlCollection == null)
            {
                return retVal;
            }

            int count = 0;
            for (int i = 0; i < htmlCollection.Count; i++)
            {
                HTMLCacheNode node = htmlCollection[i];                
                if (ElementHasAttributeValues(node, attrMap))
                {
                    count++;
                    if (count == index)
                    {
                        retVal = node.Element;
                        break;
                    }
                }
            }

            return retVal;
        }

        /// <summary>
        /// Collects matching elements in list order and stops once maxElems of them have been
        /// gathered.
        /// </summary>
        List<IHTMLElement> FindElementCollectionUsingAttributes(List<HTMLCacheNode> htmlCollection, JObject attrMap, int maxElems)
        {
            List<IHTMLElement> ret = new List<IHTMLElement>();
            if (htmlCollection == null)
            {
                return ret;
            }

            for(int i = 0; i < htmlCollection.Count; i++)
            {
                HTMLCacheNode node = htmlCollection[i];
                
                if (ElementHasAttributeValues(node, attrMap))
                {
                    ret.Add(node.Element);
                    if(ret.Count >= maxElems)
                    {
                        break;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns -1 when pElement is not in the list and 0 when it is the only element matching
        /// attrMap. Otherwise it returns its 1-based position among matches, with the target always
        /// counted itself. Scanning stops at the first match after the target, or as soon as the
        /// target is reached with matches before it. Example: [match, target] gives 2, [target,
        /// match] gives 1, and [target, non-match] gives 0.
        /// </summary>
        static int GetIndexForAttributeList(List<HTMLCacheNode> htmlCollection, IHTMLElement pElement, JObject attrMap)
        {
            int ret = 0;
            bool found = false;
            bool unique = true;
            
            int count = 0;
            for (int i = 0; i < htmlCollection.Count; i++)
            {
                HTMLCacheNode node = htmlCollection[i];
                if (!found && CompareHtmlElement(node.Element, pElement))
                {
                    found = true;
                    ret++;
                    if(ret > 1)
                    {
                        unique = false;
                        break;
                    }
                    continue;
                }

                if (ElementHasAttributeValues(node, attrMap))
                {
                    if (found)
                    {
                        unique = false;
                        break;
                    }

                    ret++;
                }
            }

            if(!found)
            {
                ret = -1;
            }
            else if(unique && ret == 1)
            {
                ret = 0;
            }

            return ret;
        }

        /// <summary>
        /// Greedily builds the smallest identifying attribute set, taking candidate attributes in
        /// the fixed order below. An attribute stays only if it lowers the target's index among
        /// same-tag candidates from the root and frame documents. The result is {attrMap, index},
        /// where index 0 means unique; null is returned when the target cannot be located.
        /// </summary>
        internal static JObject GetSelectorAttributeList(IHTMLDocument2 rootDocument, IHTMLElement pElement)
        {
            string tagName = pElement.tagName;
            List<HTMLCacheNode> collection = GetHtmlCollectionForParentId(rootDocument, null, tagName);
            List<string> attrNames = new List<string>
            {
                "tag",
                "id",
                "name",
                "type",
                "parentid",
                "parentname"
            };

            if (shouldAddAAName(pElement))
            {
                attrNames.Add("aaname");
            }

            if (isLeafElement(pElement))
            {
                attrNames.Add("isleaf");
            }

            attrNames.Add("css-selector");
            attrNames.Add("tabindex");
            // These names are lowercased by GetAttributeValue, so they reach the tablerow and
            // tablecol cases.
            attrNames.Add("tableRow");
            attrNames.Add("tableCol");
            attrNames.Add("href");
            attrNames.Add("src");

            // With cssSelectorInfo fixed at 1, finalIndex starts at 1000000 as "nothing chosen
            // yet", so the first non-empty attribute always lowers it and is kept.
            int cssSelectorInfo = 1;
            int finalIndex = 1000000;
            if(cssSelectorInfo == 0)
            {
                finalIndex = 0;
            }

            JObject ret = new JObject();
            JObject attrMap = new JObject();
            for (int i = 0; i < attrNames.Count; i++)
            {
                string attrName = attrNames[i];
                string attrValue = GetTruncatedAttributeValue(pElement, attrName);
                if (!string.IsNullOrEmpty(attrValue))
                {
                    
                    // The tag path is skipped once the index is already 1 or less. Otherwise it
                    // replaces the candidate list with the elements at that path, and every later
                    // attribute is then scored against this narrower list.
                    if (attrName == "css-selector" && cssSelectorInfo > 0)
                    {
                        if (finalIndex <= 1)
                        {
                            continue;
                        }

                        string css = attrValue;
                        collection = GetHtmlCollectionForParentId(rootDocument, null, tagName, css);
                        if (collection.Count == 0)
                        {
                            Console.WriteLine("OnGetHtmlIdInfo: GetHtmlCollectionForParentId('') failed");
                            return null;
                        }
                    }

                    // The attribute is added tentatively and is scored against the current
                    // candidate list below.
                    attrMap[attrName] = attrValue;
                    Console.WriteLine(attrMap.ToString());

                    if (cssSelectorInfo > 0)
                    {
                        int crntIndex = GetIndexForAttributeList(collection, pElement, attrMap);
                        Console.WriteLine("crntIndex = " + crntIndex);

                        if (crntIndex == -1)
                        {
                            Console.WriteLine("GetSelectorAttributeList: index == -1, return error");
                            return null;
                        }

                        // Only a strict improvement keeps the attribute: if tag alone gives index
                        // 5 and adding id gives 0, id is kept and the loop ends; an attribute that
                        // does not lower the index is removed again.
                        if (crntIndex < finalIndex)
                        {
                            finalIndex = crntIndex;
                            Console.WriteLine("best=> " + finalIndex);
                        }
                        else
                        {
                            attrMap.Remove(attrName);
                        }

                        // Index 0 means the map now singles out the target, so the remaining
                        // attributes are not added.
                        if (finalIndex == 0)
                        {
                            Console.WriteLine("GetSelectorAttributeList: index == 0, return success");
                            ret["attrMap"] = attrMap;
                            ret["index"] = 0;
                            return ret;
                        }
                    }
                }
            }
            // When no unique map was found, index holds the lowest position reached and must be
            // passed to GetHtmlElemByIdInfo with the map.
            ret["attrMap"] = attrMap;
            ret["index"] = finalIndex;

            return ret;
        }


        /// <summary>
        /// Reverses GetSelectorAttributeList: it rebuilds the candidate list, using the tag path if
        /// the map carries one, and returns the index-th element matching the remaining attributes.
        /// </summary>
        internal static IHTMLElement GetHtmlElemByIdInfo(IHTMLDocument2 rootDocument, string tagName, JObject attrMap, int index)
        {
            string cssSelector = (string)attrMap["css-selector"];
            List<HTMLCacheNode> collection = GetHtmlCollectionForParentId(rootDocument, null, tagName, cssSelector);            
            if (!string.IsNullOrEmpty(cssSelector))
            {
                // The css-selector entry is removed from the caller's own JObject after it has
                // been used to build the candidate list.
                attrMap.Remove("css-selector");
            }
            // Index 0 means unique, so it is turned into 1 to take the first and only match.
            if(index == 0)
            {
                index = 1;
            }

            return FindElementUsingAttributes(collection, index, attrMap);
        }
    }
}
