/*
 * Turns a captured input event into a JSON record inside msg.result: each Build method checks
 * msg.command, fills "Selector", "Ext" and "Action", and returns whether it handled the event.
 * Subclasses supply the element data through the abstract properties, which the builders read when
 * they run. The click builder can also save a screenshot through ScreenShot and store the image's
 * full path. GetProcessFilePath turns a kernel device path into a drive-letter path, using the
 * drive roots listed by LogicDriverList.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using Newtonsoft.Json.Linq;
using System.Runtime.InteropServices;


namespace ServerPlugins
{
    abstract class RecordObject
    {
        [DllImport("kernel32")]
        static extern uint GetLogicalDriveStrings(uint nBufferLength, [Out] Char[] lpBuffer);

        [DllImport("kernel32", SetLastError = true)]
        static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, int ucchMax);

        /// <summary>
        /// Yields the image path in kernel device form, such as \Device\HarddiskVolume3\..., rather
        /// than with a drive letter; GetProcessFilePath maps it back.
        /// </summary>
        [DllImport("Psapi")]
        static extern uint GetProcessImageFileName(IntPtr hProcess, [Out] StringBuilder lpImageFileName, int nSize);
    
        #region PrefixAttribute
        /// <summary>
        /// JSON pieces copied into msg.result; WindowSelector is used for button-down, print and
        /// select-text records, and Selector for all other records.
        /// </summary>
        protected abstract JObject WindowSelector
        {
            get;
        }

        protected abstract JObject Selector {
            get;
        }

        protected abstract JArray Items
        {
            get;
        }

        protected abstract JObject Point
        {
            get;
        }

        protected abstract JObject Rect {
            get;
        }

        protected abstract string Content
        {
            get;
        }
        #endregion // PrefixAttribute

        public abstract string ApplicationPath
        {
            get;
        }

        /// <summary>
        /// WindowRegion, SelectedRegion and BoundingRectangleOfScreen are screen coordinates; a
        /// SelectedRegion equal to Rect.Empty means no selection.
        /// </summary>
        public abstract Rect WindowRegion
        {
            get;
        }

        public abstract IntPtr WindowHandle {
            get;
        }

        /// <summary>
        /// A value of -1 in X or Y makes the builders skip every screenshot.
        /// </summary>
        public abstract int X { 
            get;
        }

        public abstract int Y {
            get;
        }

        public abstract Rect SelectedRegion {
            get;
        }

        public abstract Rect BoundingRectangleOfScreen {
            get;
        }

        /// <summary>
        /// Always returns true; the command picks one of three record shapes, and any screenshot is
        /// written to msg.capSavePath only when that path is non-null.
        /// </summary>
        public virtual bool BuildClickRecord(ref RecordMessage msg)
        {
            int command = msg.command;
            string capturePath = msg.capSavePath;

            if (command == (int)RecordCommands.LBUTTONDOWN || command == (int)RecordCommands.RBUTTONDOWN)
            {
                msg.result["Selector"] = WindowSelector;
                JObject capExt = new JObject();
                if (capturePath != null)
                {
                    Console.WriteLine("window capture");
                    // img_path is set only when the capture succeeded, so a failed save leaves Ext
                    // without it.
                    if (X != -1 && Y != -1 && ScreenShot(capturePath, WindowRegion))
                        capExt["img_path"] = Path.GetFullPath(capturePath);
                }
                Console.WriteLine("capture OK");
                capExt["app_path"] = ApplicationPath;
                msg.result["Ext"] = capExt;
                msg.result["Action"] = "click";
                Console.WriteLine("window OK");
                return true;
            }

            // For these commands Ext.rect is stored relative to the window's top-left corner, not
            // the screen.
            if (command == (int)RecordCommands.PRINT_IMAGE || command == (int)RecordCommands.PRINT_RECT || command == (int)RecordCommands.SELECT_TEXT)
            {
                msg.result["Selector"] = WindowSelector;
                JObject capExt = new JObject();
                if (capturePath != null)
                {
                    Console.WriteLine("rect capture");
                    // A text selection is cropped from the cached screen image (bUseCache) rather
                    // than taken from the live screen.
                    if (command == (int)RecordCommands.SELECT_TEXT && !SelectedRegion.Equals(System.Windows.Rect.Empty))
                    {
                        if (X != -1 && Y != -1 && ScreenShot(capturePath, SelectedRegion, true))
                            capExt["img_path"] = Path.GetFullPath(capturePath);
                    }
                    else
                    {
                        if (X != -1 && Y != -1 && ScreenShot(capturePath, WindowRegion))
                            capExt["img_path"] = Path.GetFullPath(capturePath);
                    }
                }

                capExt["point"] = Point;
                JObject rectOfExt = new JObject();
                Rect selected = SelectedRegion; // ScreenCoordinate
                Rect wnd = WindowRegion; // ScreenCoordinate
                // With no selection the rect covers the whole window: origin 0,0 and the window's
                // own size.
                if (selected.Equals(System.Windows.Rect.Empty))
                {
                    rectOfExt["x"] = 0;
                    rectOfExt["y"] = 0;
                    rectOfExt["width"] = wnd.Width;
                    rectOfExt["height"] = wnd.Height;
                }
                else
                {
                    // Example: a selection at left 150, top 220 in a window at left 100, top 200
                    // gives x 50, y 20.
                    rectOfExt["x"] = selected.Left - wnd.Left;
                    rectOfExt["y"] = selected.Top - wnd.Top;
                    rectOfExt["width"] = selected.Width;
                    rectOfExt["height"] = selected.Height;
                }
                capExt["rect"] = rectOfExt;
                msg.result["Ext"] = capExt;
                msg.result["Action"] = "click";
                return true;
            }

            // Remaining commands describe the element itself, so Selector is used instead of
            // WindowSelector.
            JObject ext = new JObject();
            if (command == (int)RecordCommands.ITEM_SELECTEDCHANGED)
            {
                // list_items is omitted when Items returns null.
                JArray tmpItems = Items;
                if (tmpItems != null)
                    ext["list_items"] = tmpItems;
            }
            ext["point"] = Point;
            if (capturePath != null)
            {
                Console.WriteLine("capture");
                Console.WriteLine(SelectedRegion);
                // Apart from a selection, this capture covers the element's screen bounds instead
                // of the whole window.
                if (command == (int)RecordCommands.SELECT_TEXT && !SelectedRegion.Equals(System.Windows.Rect.Empty))
                {
                    if (X != -1 && Y != -1 && ScreenShot(capturePath, SelectedRegion, true))
                        ext["img_path"] = Path.GetFullPath(capturePath);
                } else if (X != -1 && Y != -1 && ScreenShot(capturePath, BoundingRectangleOfScreen))
					ext["img_path"] = Path.GetFullPath(capturePath);
            }

            // Rect and Content are read only for the commands that put them into the record.
            if (command == (int)RecordCommands.PRINT_IMAGE || command == (int)RecordCommands.PRINT_TEXT || command == (int)RecordCommands.SELECT_TEXT)
                ext["rect"] = Rect;
            if (command == (int)RecordCommands.PRINT_TEXT)
                ext["text"] = Content;

            msg.result["Selector"] = Selector;
            msg.result["Ext"] = ext;
            msg.result["Action"] = "click";
            return true;
        }

        /// <summary>
        /// Handles only CONTEXTMENUOPENING; any other command returns false and leaves msg.result
        /// untouched.
        /// </summary>
        public virtual bool BuildRightClickRecord(ref RecordMessage msg)
        {
            if (msg.command == (int)RecordCommands.CONTEXTMENUOPENING)
            {
                JObject ext = new JObject();
				ext["point"] = Point;
				msg.result["Selector"] = Selector;
				msg.result["Ext"] = ext;
				msg.result["Action"] = "right_click";
				return true;
            }
			return false;
		}

        /// <summary>
        /// Modifiers are sampled at call time, so calling this after the keys are released records
        /// none.
        /// </summary>
        public virtual bool BuildKeyRecord(ref RecordMessage msg, int keyCode)
        {
            if (msg.command == (int)RecordCommands.KEYDOWN) {
                JObject ext = new JObject();
                ext["key_code"] = keyCode;
                ext["key_modifiers"] = GetKeyModifiers();
                msg.result["Selector"] = Selector;
                msg.result["Ext"] = ext;
                msg.result["Action"] = "key_down";
                return true;
            }
            return false;
        }

		/// <summary>
		/// GetKeyState returns a negative value while a key is down; 16, 17 and 18 are Shift,
		/// Control and Alt, and 91 and 92 are the left and right Windows keys, either adding one
		/// Win entry. Example: Ctrl and Shift held gives ["Shift","Ctrl"], always in this order.
		/// </summary>
		public JArray GetKeyModifiers()
		{
			JArray modifiers = new JArray();
			if (User32.GetKeyState(16) < 0) {
				modifiers.Add("Shift");
			}
			if (User32.GetKeyState(17) < 0) {
				modifiers.Add("Ctrl");
			}
			if (User32.GetKeyState(18) < 0) {
				modifiers.Add("Alt");
			}
			if (User32.GetKeyState(91) < 0 || User32.GetKeyState(92) < 0) {
				modifiers.Add("Win");
			}
			return modifiers;
		}

        /// <summary>
        /// Returns false on any exception, for instance a region under one pixel wide or high,
        /// since the size is truncated to int and Bitmap rejects zero.
        /// </summary>
        public bool ScreenShot(string imagePath, Rect regionRect, bool bUseCache = false)
        {
            try
            {
				// create directory if not exists
				string dir = Path.GetDirectoryName(imagePath);
				if (dir.Length > 0 && !Directory.Exists(dir)) {
					Directory.CreateDirectory(dir);
				}

				string filename = Path.GetFileName(imagePath);
				// A path ending in a separator still saves, as 0.png in that directory.
				if (filename == null || filename.Length == 0) {
					filename = "0.png";
				}

                int width = (int)regionRect.Width;
                int height = (int)regionRect.Height;
                using Bitmap bitMap = new Bitmap(width, height);
                using Graphics gh = Graphics.FromImage(bitMap);
			    gh.CompositingQuality = CompositingQuality.HighQuality;

				// regionRect's X and Y are used directly as pixel offsets into the cache image; if
				// the cache file is absent the live screen is captured instead.
				if (bUseCache && File.Exists(@".\ScreenCache.png")) {
					// use cache as source of capture.
					using (Bitmap cache = (Bitmap)Bitmap.FromFile(@".\ScreenCache.png")) {
						gh.DrawImage(cache, 0, 0, new Rectangle((int)regionRect.X, (int)regionRect.Y, (int)regionRect.Width, (int)regionRect.Height), GraphicsUnit.Pixel);
						cache.Dispose();
					}
				} else {
                	// Copies the screen area starting at the region's top-left corner into the
                	// bitmap's origin.
                	gh.CopyFromScreen(
						(int)regionRect.Left,
						(int)regionRect.Top,
						0,
						0,
						new System.Drawing.Size(width, height)
					);
				}
                // Saves into dir, so the 0.png fallback lands in the requested directory.
                bitMap.Save(Path.Combine(dir, filename), Common.GuessImageFormat(filename));
            }
            catch (Exception) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The API writes each root as a null-terminated string, e.g. "C:\", null, "D:\", null, and
        /// returns the count before the final null (8 here); splitting at each null yields "C:\"
        /// and "D:\". A return of 0 gives an empty array.
        /// </summary>
        static string[] LogicDriverList()
        {
            List<string> driverList = new List<string>();

            Char[] buffer = new Char[512];
            UInt32 result = GetLogicalDriveStrings(512, buffer);

            if (result > 0) {
                int start = 0;
                for (int i = 0; i < result; i++) {
                    if (buffer[i] == '\0') {
                        string temp = new string(buffer, start, i - start);
                        driverList.Add(temp);
                        start = i + 1;
                    }
                }
            }

            return driverList.ToArray();
        }

        /// <summary>
        /// Example: \Device\HarddiskVolume3\App\a.exe with C: mapped to \Device\HarddiskVolume3
        /// appends C:\App\a.exe. Returns true in every case; if no drive matches, nothing is
        /// appended, and sbPath is never cleared first.
        /// </summary>
        public bool GetProcessFilePath(IntPtr hProcess, StringBuilder sbPath)
        {
            StringBuilder sbDosPath = new StringBuilder(256);
            GetProcessImageFileName(hProcess, sbDosPath, sbDosPath.Capacity);
            string strDosPath = sbDosPath.ToString();
            foreach (string driver in LogicDriverList()) {
                StringBuilder sb = new StringBuilder(256);
                // QueryDosDevice takes the drive name without its trailing backslash, hence the
                // first two characters.
                QueryDosDevice(driver.Substring(0, 2), sb, sb.Capacity);
                // The device must be followed by a backslash, so volume 1 does not take volume 10's
                // paths.
                if (sb.Length > 0 && strDosPath.StartsWith(sb.ToString() + "\\")) {
                    sbPath.Append(driver.Substring(0, 2) + strDosPath.Substring(sb.Length));
                    break;
                }
            }
            return true;
        }

    }
}
