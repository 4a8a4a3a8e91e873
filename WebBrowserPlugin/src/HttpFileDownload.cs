/*
 * Downloads an http or https URL to a local file and reports progress through an optional
 * callback. DownloadFile takes the file name from the URL path and writes the response body into a
 * temporary file, named by a new GUID in the target's folder. Only after the stream ends does it
 * replace the target with that file, and on failure the temporary file is deleted. Each failure is
 * reported with ERROR and returns false.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace WebBrowserPlugin
{
    class HttpFileDownload
    {
        /// <summary>
        /// State codes passed as the second argument of notify.
        /// </summary>
        public static int ERROR = -1;
        public static int DOWNLOADING = 1;
        public static int COMPLETE = 2;

        /// <summary>
        /// 删除不完整的部分文件
        /// </summary>
        private static void DeleteFile(string fname)
        {
            // Errors are swallowed so that cleanup never replaces the failure already reported;
            // deleting a file that doesn't exist doesn't throw.
            try {
                File.Delete(fname);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Callback receiving a message and one of ERROR, DOWNLOADING or COMPLETE.
        /// </summary>
        public delegate void notify(string msg, int state);
        /// <summary>
        /// strFileName is either an existing folder, to which the remote file name is appended, or
        /// a file path to create or overwrite. Returns true only after the temporary file has been
        /// moved into place.
        /// </summary>
        public static bool DownloadFile(string strFileName, string url, notify nt)
        {
            if (string.IsNullOrEmpty(strFileName)) {
                if (nt != null)
                    nt("local path is null or empty", ERROR);
                return false;
            }
            if (string.IsNullOrEmpty(url)) {
                if (nt != null)
                    nt("url is null or empty", ERROR);
                return false;
            }
            string remoteFileName = null;
            try {
                Uri uri = new Uri(url);
                if (uri.Scheme == "http" || uri.Scheme == "https") {
                    // The name is the last segment of the path alone, without query or fragment;
                    // the Uri has already turned backslashes into slashes and removed dot segments.
                    int i = uri.AbsolutePath.LastIndexOf('/');
                    if (i < 0) {
                        if (nt != null)
                            nt("url not valid", ERROR);
                        return false;
                    }
                    // A path of /dir/a.zip gives "a.zip"; a path ending in '/' gives an empty name
                    // and is rejected.
                    remoteFileName = uri.AbsolutePath.Substring(i + 1);
                    if (string.IsNullOrEmpty(remoteFileName)) {
                        if (nt != null)
                            nt("can not get file name", ERROR);
                        return false;
                    }
                }
                else {
                    if (nt != null)
                        nt("not support protocol " + uri.Scheme, ERROR);
                    return false;
                }
            }
            catch (Exception e) {
                if (nt != null)
                    nt(e.ToString(), ERROR);
                return false;
            }

            string strTempfile = "";
            if (Directory.Exists(strFileName)) {
                strFileName = strFileName + "\\" + remoteFileName;
                // The temporary file sits in the target's folder, so the later File.Move stays on
                // the same volume.
                strTempfile = Path.GetDirectoryName(strFileName) + "\\" + Guid.NewGuid().ToString();

            }
            else {
                // GetFullPath resolves a relative name against the current directory, so
                // GetDirectoryName yields a folder.
                strTempfile = Path.GetDirectoryName(Path.GetFullPath(strFileName)) + "\\" + Guid.NewGuid().ToString();
            }

            FileStream FStream = null;
            try {
                FStream = new FileStream(strTempfile, FileMode.Create);
            }
            catch (Exception e) {
                if (nt != null)
                    nt(e.ToString(), ERROR);
                DeleteFile(strTempfile);
                return false;
            }
            bool bRet = false;
            try {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                using (Stream FRead = req.GetResponse().GetResponseStream()) {
                    byte[] bufBytes = new byte[4096];
                    // Reads in chunks of up to 4096 bytes until Read returns 0; each chunk is
                    // reported as DOWNLOADING with its byte count before it is written.
                    int nSize = FRead.Read(bufBytes, 0, 4096);
                    while (nSize > 0) {
                        if (nt != null)
                            nt("writing " + nSize.ToString(), DOWNLOADING);
                        FStream.Write(bufBytes, 0, nSize);
                        FStream.Flush();
                        nSize = FRead.Read(bufBytes, 0, 4096);
                    }
                    FStream.Close();
                    FRead.Close();
                    // COMPLETE is sent before the move, so if the move then fails, the catch also
                    // reports ERROR.
                    if (nt != null)
                        nt("OK", COMPLETE);
                    // 移动成功
                    DeleteFile(strFileName);
                    File.Move(strTempfile, strFileName);
                    bRet = true;
                }
            }
            catch (Exception e) {
                FStream.Close();
                if (nt != null)
                    nt(e.ToString(), ERROR);
                DeleteFile(strTempfile);
                bRet = false;
            }
            return bRet;
        }

    }
}
