/*
 * Checks a server for a newer installer and, if one is found, downloads it and runs it silently
 * into the install folder. Main takes the target executable path and base URL from the arguments,
 * sends a HEAD request for the installer's Last-Modified time and compares it with a local version
 * time. That local time is the target's last write time plus three minutes, or the stamp in
 * version.txt plus ten seconds when that is later. Every failure is caught and passed to
 * TryLogging.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;

namespace AutoUpdater
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                string targetExePath = "";
                string urlPath = "";
                string versionTextPath = "";
                // With two arguments they are the executable path and the URL. With any other
                // count, args[0] is the URL and the default executable is used, so with no
                // arguments the outer catch logs the error.
                if (args.Count() == 2)
                {
                    targetExePath = args[0];
                    urlPath = args[1];
                    versionTextPath = Path.GetDirectoryName(targetExePath);
                }
                else
                {
                    targetExePath = "IxraviaWebDocManager.exe";
                    urlPath = args[0];
                    versionTextPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                }

                string url = urlPath + "/agiroffice/IXRAVIA_OFFICE_UPDATE.exe";

                // HEAD request
                var request = WebRequest.Create(url);
                request.Method = "HEAD";
                var response = (HttpWebResponse)request.GetResponse();
                DateTime lastUpdated = response.LastModified;
                response.Close();

                // Because of the three-minute margin, a server stamp at most three minutes newer
                // than the local file does not count as an update.
                DateTime versionDateTime = File.GetLastWriteTime(targetExePath).AddMinutes(3);
                try
                {
                    if (File.Exists(versionTextPath + "\\version.txt"))
                    {
                        var versionLog = File.ReadAllText(versionTextPath + "\\version.txt");

                        // If version.txt is missing or can't be parsed, the empty catch keeps the
                        // file-time value.
                        var tempDate = DateTime.ParseExact(versionLog, "yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture).AddSeconds(10);

                        if (tempDate > versionDateTime)
                        {
                            versionDateTime = tempDate;
                        }
                    }
                }
                catch
                {
                }


                if (lastUpdated > versionDateTime)
                {
                    // The temp file is named by the server stamp, so each release downloads to its
                    // own file.
                    string tempFilePath = Path.GetTempPath() + "IxraviaOfficeUpdate_" + lastUpdated.ToString("yyyy_MM_dd_HH_mm_ss") + ".exe";
                    using (var client = new WebClient())
                    {
                        client.DownloadFile(url, tempFilePath);
                    }

                    try
                    {
                        // The server stamp is written before the installer starts, so the next run
                        // already counts this release as installed. A failed write is logged and
                        // the install still proceeds.
                        File.WriteAllText(versionTextPath + "\\version.txt", lastUpdated.ToString("yyyy_MM_dd_HH_mm_ss", CultureInfo.InvariantCulture));
                    }
                    catch (Exception ex)
                    {
                        TryLogging(ex.Message);
                    }

                    var p = new Process();
                    p.StartInfo.FileName = tempFilePath;
                    p.StartInfo.Arguments = @"/VERYSILENT /SP- /NORESTART /SUPPRESSMSGBOXES /NOCANCEL /FORCECLOSEAPPLICATIONS /NOICONS /DIR=""" + versionTextPath + @"""";
                    // The installer starts without being awaited, so Main returns while it runs.
                    p.Start();
                }
            }
            catch (Exception ex)
            {
                TryLogging(ex.Message);
            }
        }

        /// <summary>
        /// Writes to the log beside this assembly, falls back to the temp folder, and drops the
        /// message if both fail. Messages are appended with no separator.
        /// </summary>
        private static void TryLogging(string error)
        {
            try
            {
                File.AppendAllText(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\BraleRexLog.txt", error);
            }
            catch
            {
                try
                {
                    File.AppendAllText(Path.GetTempPath() + "BraleRexLog.txt", error);

                }
                catch
                {

                }

            }
        }
    }
}
