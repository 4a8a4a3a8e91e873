using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace WebBrowserPlugin
{
    /// <summary>
    /// Wraps the COM service-provider query so callers get a plain object back, or null when there
    /// is no object or the query fails.
    /// </summary>
    public class ServiceProvider
    {
        public static object QueryService(object obj, ref Guid riid)
        {
            try
            {
                object service = null;
                if (obj == null) return service;

                // A target that does not implement IServiceProvider makes this cast throw; the
                // catch below turns that into a null result.
                IServiceProvider sp = (IServiceProvider)obj;

                // The interface id serves as the service id too, as a window is asked for its
                // IHTMLWindow2.
                Guid serviceGuid = riid;
                sp.QueryService(ref serviceGuid, ref riid, out service);

                return service;
            }
            catch (Exception e)
            {
                // Any failure, including a failed QueryService, is printed to the console and
                // reported as null rather than rethrown.
                Console.WriteLine(e.ToString());
                return null;
            }
        }
    }

    /// <summary>
    /// Holds three pairs of DPI values (logical, system, device), each defaulting to 96, and
    /// rescales x/y coordinates between those spaces; a pair left at 96 on both sides makes that
    /// conversion an identity.
    /// </summary>
    class CoordinateAdapter
    {
        public CoordinateAdapter(mshtml.IHTMLScreen screen)
        {
            mshtml.IHTMLScreen2 screen2 = screen as mshtml.IHTMLScreen2;
            // Without IHTMLScreen2, the logical and device DPI keep their 96 defaults.
            if (null != screen2)
            {
                logicalXDpi = screen2.logicalXDPI;
                logicalYDpi = screen2.logicalYDPI;
                deviceXDpi = screen2.deviceXDPI;
                deviceYDpi = screen2.deviceYDPI;
            }
            // System DPI is read only on Windows NT with a major version of 6 or higher; elsewhere
            // it stays at 96.
            if ((System.Environment.OSVersion.Platform == System.PlatformID.Win32NT) &&
                (System.Environment.OSVersion.Version.Major >= 6) && (System.Environment.OSVersion.Version.Minor >= 0))
            {
                // systemXDPI and systemYDPI properties are available on IE8
                IHTMLScreen3 screen3 = screen as IHTMLScreen3;
                if (null != screen3)
                {
                    // The properties are read by late-bound reflection; if either read throws, the
                    // exception is swallowed and that value keeps its default.
                    Type screenType = screen3.GetType();
                    try
                    {
                        systemXDpi = (int)screenType.InvokeMember("systemXDPI",
                            System.Reflection.BindingFlags.GetProperty, null, screen3, null, null);
                        systemYDpi = (int)screenType.InvokeMember("systemYDPI",
                            System.Reflection.BindingFlags.GetProperty, null, screen3, null, null);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        public void LogicalToSystemL(ref int x, ref int y)
        {
            // The L variants truncate the ratio to whole percent, then round half up; with system
            // 120 and logical 96 the rate is 125, so x = 10 gives 12.5 + 0.5, which becomes 13.
            double xRate = (int)(((double)systemXDpi / (double)logicalXDpi) * 100);
            x = (int)((x * xRate) / 100.0 + 0.5);

            double yRate = (int)(((double)systemYDpi / (double)logicalYDpi) * 100);
            y = (int)((y * yRate) / 100.0 + 0.5);
        }

        public void LogicalToSystemH(ref double x, ref double y)
        {
            // The H variants use the exact ratio with no rounding, so 10.0 at 120/96 becomes 12.5.
            double xRate = ((double)systemXDpi / (double)logicalXDpi);
            x = (x * xRate);

            double yRate = ((double)systemYDpi / (double)logicalYDpi);
            y = (y * yRate);
        }

        public void SystemToLogicalL(ref int x, ref int y)
        {
            // This is the inverse of LogicalToSystemL, but both directions truncate and round, so
            // a round trip can drift by a unit.
            double xRate = (int)(((double)logicalXDpi / (double)systemXDpi) * 100);
            x = (int)((x * xRate) / 100.0 + 0.5);

            double yRate = (int)(((double)logicalYDpi / (double)systemYDpi) * 100);
            y = (int)((y * yRate) / 100.0 + 0.5);
        }

        public void SystemToLogicalH(ref double x, ref double y)
        {
            double xRate = ((double)logicalXDpi / (double)systemXDpi);
            x = (x * xRate);

            double yRate = ((double)logicalYDpi / (double)systemYDpi);
            y = (y * yRate);
        }

        /// <summary>
        /// This scales by device over logical DPI, so a view with device DPI equal to logical DPI
        /// passes through unchanged.
        /// </summary>
        public void HtmlViewToSystemL(ref int x, ref int y)
        {
            double xRate = (int)(((double)deviceXDpi / (double)logicalXDpi) * 100);
            x = (int)((x * xRate) / 100.0 + 0.5);

            double yRate = (int)(((double)deviceYDpi / (double)logicalYDpi) * 100);
            y = (int)((y * yRate) / 100.0 + 0.5);
        }

        public void HtmlViewToSystemH(ref double x, ref double y)
        {
            double xRate = ((double)deviceXDpi / (double)logicalXDpi);
            x = (x * xRate);

            double yRate = ((double)deviceYDpi / (double)logicalYDpi);
            y = (y * yRate);
        }

        public void HtmlViewToLogicalL(ref int x, ref int y)
        {
            // This scales by device over system DPI; with both at 96 the rate is 100 and x is
            // unchanged.
            double xRate = (int)(((double)deviceXDpi / (double)systemXDpi) * 100);
            x = (int)((x * xRate) / 100.0 + 0.5);

            double yRate = (int)(((double)deviceYDpi / (double)systemYDpi) * 100);
            y = (int)((y * yRate) / 100.0 + 0.5);
        }

        int logicalXDpi = 96;
        int logicalYDpi = 96;
        int systemXDpi = 96;
        int systemYDpi = 96;
        int deviceXDpi = 96;
        int deviceYDpi = 96;

        static private Guid IID_IHTMLScreen3 =
            new Guid("305104A1-98B5-11CF-BB82-00AA00BDCE0B");
    }
}
