/*
 * Stops two named background processes, sets or removes HTTP URL reservations for three local
 * service endpoints, posts install and uninstall reports to a web endpoint, and moves or deletes
 * per-user data folders. The Install and Uninstall overrides do their own steps first and then
 * call the base methods, which raise the Before and After events wired in the constructor, so
 * KillZoomService runs several times per operation. After install, the handler reads TARGETDIR,
 * CBREADME and CBRUNZOOM from the installer context. It moves the old config into place before
 * loading it, because the config's DataPath locates the image and database folders that move next.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Configuration.Install;
using System.Collections;
using System.IO;
using System.Reflection;
using LogicNP.CryptoLicensing;
using ZOOM.Configuration;
using ZOOM.Common;
using System.Net;
using Microsoft.VisualBasic.FileIO;
using System.Security.Principal;


namespace FinishDialogExtention
{
    /// <summary>
    /// RunInstaller(true) lets the setup's installer host find and run this class as a custom
    /// action.
    /// </summary>
    [RunInstaller(true)]
    public class ZInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// The four handlers fire from inside base.Install and base.Uninstall, so they run after
        /// the overrides' own steps below.
        /// </summary>
        public ZInstaller()
        {
            this.BeforeInstall += new InstallEventHandler(this.ZInstaller_BeforeInstall);
            this.AfterInstall += new InstallEventHandler(this.ZInstaller_AfterInstall);
            this.AfterUninstall += new InstallEventHandler(this.ZInstaller_AfterUninstall);
            this.BeforeUninstall += new InstallEventHandler(this.ZInstaller_BeforeUninstall);
        }

        /// <summary>
        /// Runs from base.Uninstall after processes were already stopped in Uninstall. It sends a
        /// Status=0 report and opens a web page. Every exception is swallowed so a network or
        /// browser failure cannot stop the uninstall.
        /// </summary>
        void ZInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                KillZoomService();

                OperatingSystemVersion osVer = OperatingSystemVersion.Current;
                // Get the machine ID for this computer.
                CryptoLicense lic = new CryptoLicense();              
                string licId = lic.GetLocalMachineCodeAsString();
                string user_name = System.Environment.UserName;
                // Reorders and recases the first four characters of the user name. For example,
                // "abcdef" gives "a" + "C" + "b" + "D" = "aCbD". Names shorter than four
                // characters are sent unchanged, which also keeps Substring(3, 1) from throwing.
                string desired_user = (user_name.Length >= 4) ? user_name.Substring(0, 1).ToLower() + user_name.Substring(2, 1).ToUpper() + user_name.Substring(1, 1).ToLower() + user_name.Substring(3, 1).ToUpper() : user_name;
                // Each value is URL-encoded so that characters such as '&' or '=' in the machine
                // code or OS string cannot split the form fields.
                string zpostparam = "MIC=" + WebUtility.UrlEncode(licId) + "&UID=" + WebUtility.UrlEncode(desired_user) + "&Status=0&OS=" + WebUtility.UrlEncode(osVer.ToString());
                
                string ZoomPostUrl = "http://www.installer-vendor.example/modules/zoominstall.php";

                // Post license info to Zoom 
                HTTPPost(ZoomPostUrl, zpostparam);

                BrowseToURL("http://www.installer-vendor.example/uninstall-survey/");
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Deletes the per-user folder under roaming AppData and the folder under the configured
        /// DataPath. Any exception before or during the deletions is swallowed and skips whatever
        /// remains.
        /// </summary>
        void ZInstaller_AfterUninstall(object sender, InstallEventArgs e)
        {
            try
            { 
                KillZoomService();

                string szZConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/ZoomPpt/Data/ZConfig.xml";
                IndexConfig config = IndexConfig.Load(szZConfigFile);
                // Backslashes become forward slashes so that appending "/ZoomPpt" gives one
                // consistent separator style. Windows accepts either.
                config.DataPath = config.DataPath.Replace("\\", "/");
                if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/ZoomPpt"))
                {
                    FileSystem.DeleteDirectory(Environment.GetFolderPath(
                                  Environment.SpecialFolder.ApplicationData) + @"/ZoomPpt",
                                  UIOption.OnlyErrorDialogs,
                                  RecycleOption.DeletePermanently);
                }
                if (Directory.Exists(config.DataPath + @"/ZoomPpt"))
                {
                    FileSystem.DeleteDirectory(config.DataPath + @"/ZoomPpt",
                                UIOption.OnlyErrorDialogs,
                                RecycleOption.DeletePermanently);
                }
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Starts three netsh processes without waiting, so the method returns before the
        /// reservations exist and their exit codes are not read.
        /// </summary>
        public void ModifyHttpSettingsForWin7Vista()
        {
            // S-1-1-0 is the well-known Everyone SID. Translating it yields the localized account
            // name, so the reservation works on non-English systems.
            string szUsername = new System.Security.Principal.SecurityIdentifier("S-1-1-0").Translate(typeof(System.Security.Principal.NTAccount)).ToString();

            // Any double quotes are stripped from the account name before it is wrapped in quotes,
            // so the user= argument stays one quoted token.
            string szEntryName1 = @"http add urlacl url=http://+:8000/ServiceModelCB/service/ user=""\" + szUsername.Replace("\"", string.Empty) + "\"";
            string szEntryName2 = @"http add urlacl url=http://+:8001/ServiceModelServer/service/ user=""\" + szUsername.Replace("\"", string.Empty) + "\"";
            string szEntryName3 = @"http add urlacl url=http://+:8002/MonitorFileCB/service/ user=""\" + szUsername.Replace("\"", string.Empty) + "\"";

            ProcessStartInfo processInfo = new ProcessStartInfo("netsh", szEntryName1);
            processInfo.Verb = "runas";
            processInfo.RedirectStandardOutput = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            System.Diagnostics.Process.Start(processInfo);

            processInfo = new ProcessStartInfo("netsh", szEntryName2);
            processInfo.Verb = "runas";
            processInfo.RedirectStandardOutput = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            System.Diagnostics.Process.Start(processInfo);

            processInfo = new ProcessStartInfo("netsh", szEntryName3);
            processInfo.Verb = "runas";
            processInfo.RedirectStandardOutput = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            System.Diagnostics.Process.Start(processInfo);
        }

        /// <summary>
        /// Removes the same three reservations that ModifyHttpSettingsForWin7Vista adds. Like that
        /// method, it does not wait for netsh to finish.
        /// </summary>
        public void ClearHttpSettingsForWin7Vista()
        {
            string szEntryName1 = @"http delete urlacl url=http://+:8000/ServiceModelCB/service/";
            string szEntryName2 = @"http delete urlacl url=http://+:8001/ServiceModelServer/service/";
            string szEntryName3 = @"http delete urlacl url=http://+:8002/MonitorFileCB/service/";

            ProcessStartInfo processInfo = new ProcessStartInfo("netsh", szEntryName1);
            processInfo.Verb = "runas";
            processInfo.RedirectStandardOutput = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            System.Diagnostics.Process.Start(processInfo);

            processInfo = new ProcessStartInfo("netsh", szEntryName2);
            processInfo.Verb = "runas";
            processInfo.RedirectStandardOutput = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            System.Diagnostics.Process.Start(processInfo);

            processInfo = new ProcessStartInfo("netsh", szEntryName3);
            processInfo.Verb = "runas";
            processInfo.RedirectStandardOutput = false;
            processInfo.CreateNoWindow = true;
            processInfo.WindowStyle = ProcessWindowStyle.Hidden;
            processInfo.UseShellExecute = false;
            System.Diagnostics.Process.Start(processInfo);
        }

        /// <summary>
        /// Runs inside base.Install, right after the Install override has already called
        /// KillZoomService. It has no try/catch, but KillZoomService handles its own exceptions.
        /// </summary>
        void ZInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            KillZoomService();
        }

        void ZInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                // Get the Windows Version for this computer.
                OperatingSystemVersion osVer = OperatingSystemVersion.Current;

                //// modify local machine config to allow Zoom HTTP connection
                try
                {
                    // Major version 6 and above uses netsh. Older systems go through
                    // WCFConfigHTTP.ModifyReservation with the current Windows user name instead
                    // of the Everyone account.
                    if (osVer.OSMajorVersion >= 6) //Vista and higher
                    {
                        ModifyHttpSettingsForWin7Vista();
                    }
                    else
                    {
                        FinishDialogExtension.WCFConfigHTTP.ModifyReservation(@"http://+:8000/ServiceModelCB/service/", WindowsIdentity.GetCurrent().Name, false);
                        FinishDialogExtension.WCFConfigHTTP.ModifyReservation(@"http://+:8001/ServiceModelServer/service/", WindowsIdentity.GetCurrent().Name, false);
                        FinishDialogExtension.WCFConfigHTTP.ModifyReservation(@"http://+:8002/MonitorFileCB/service/", WindowsIdentity.GetCurrent().Name, false);
                    }
                }
                catch (System.Exception ex)
                {
                    // A reservation failure is only reported, so the readme, report, migration and
                    // launch steps still run.
                    MessageBox.Show(@"Installer could not set WCF settings. Please report this error to Zoom team." + ex.Message, "Zoom Setup", System.Windows.Forms.MessageBoxButtons.OK);
                }

                //// Display Readme.pdf
                System.IO.Directory.SetCurrentDirectory(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

                // Get parameters
                if (!Context.Parameters.ContainsKey("TARGETDIR"))
                {
                    // A missing parameter throws to the outer catch, which shows the message and
                    // skips every later step, including migration and launch.
                    throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "TARGETDIR", GetType()));
                }
 
                string targetdir = Context.Parameters["TARGETDIR"];

                if (!Context.Parameters.ContainsKey("CBREADME"))
                {
                    throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "CBREADME", GetType()));
                }

                // Any non-empty value counts as checked, so "1" gives true and "" gives false.
                bool ShowReadMe = (Context.Parameters["CBREADME"] != string.Empty);

                string FileName;
                if (ShowReadMe)
                {
                    // TARGETDIR is joined with no separator, so the value must already end with a
                    // path separator, for example "C:\App\" + "Zoom ReadMe.pdf".
                    FileName = targetdir + @"Zoom ReadMe.pdf";
                    if (System.IO.File.Exists(FileName))
                    {
                        Process.Start(FileName);
                    }
                }

                //// Run Zoom.
                if (!Context.Parameters.ContainsKey("CBRUNZOOM"))
                {
                    // This check comes after the readme may already have been opened, so a missing
                    // CBRUNZOOM still lets the readme show.
                    throw new Exception(string.Format("The {0} parameter has not been provided for the {1} class.", "CBRUNZOOM", GetType()));
                }

                bool RunZoom = (Context.Parameters["CBRUNZOOM"] != string.Empty);

                // Which of these executables exists decides the edition reported (HM or BS) and
                // which one is launched.
                string homeExe = targetdir + @"ZoomHome.exe";
                string businessExe = targetdir + @"ZoomBusiness.exe";

                //// Post a notification to zoom
                try
                {
                    CryptoLicense lic = new CryptoLicense();
                    string licId = lic.GetLocalMachineCodeAsString();
                    string Zoompostparam = "";
                    string user_name = System.Environment.UserName;
                    // Same four-character reordering as in the uninstall handler, so both reports
                    // carry the same UID for a given user.
                    string desired_user = (user_name.Length >= 4) ? user_name.Substring(0, 1).ToLower() + user_name.Substring(2, 1).ToUpper() + user_name.Substring(1, 1).ToLower() + user_name.Substring(3, 1).ToUpper() : user_name;
                    // The home executable is checked first here. If neither executable exists,
                    // Zoompostparam stays empty and an empty form body is posted.
                    if (System.IO.File.Exists(homeExe))
                        Zoompostparam = "MIC=" + WebUtility.UrlEncode(licId) + "&UID=" + WebUtility.UrlEncode(desired_user) + "&Status=1&OS=" + WebUtility.UrlEncode(osVer.ToString() + " Office: " + PowerPointHelper.InitializeOffice()) + "&Edition=HM";
                    else if (System.IO.File.Exists(businessExe))
                        Zoompostparam = "MIC=" + WebUtility.UrlEncode(licId) + "&UID=" + WebUtility.UrlEncode(desired_user) + "&Status=1&OS=" + WebUtility.UrlEncode(osVer.ToString() + " Office: " + PowerPointHelper.InitializeOffice())  + "&Edition=BS";

                    string ZoomPostUrl = "http://www.installer-vendor.example/modules/zoominstall.php";

                     //Post license info to Zoom 
                    HTTPPost(ZoomPostUrl, Zoompostparam);
                    // Sits in the same try as the post, so an exception while building the report
                    // or posting skips this page without a message.
                    BrowseToURL("http://www.installer-vendor.example/installation-complete/"); 
               }
                catch (System.Exception)
                { }

                // Migrate user config settings from old installer
                string OldLoggingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/ZOOM/Logging";
                // The old and new locations differ only in the folder name under roaming AppData.
                string OldZConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/ZOOM/Data/ZConfig.xml";
                string szZConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/ZoomPpt/Data/ZConfig.xml";
                string szZLoggingFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"/ZoomPpt/Logging";

                // ZConfig
                if (File.Exists(OldZConfigFile))
                {
                    // An existing destination file is deleted first and a missing destination
                    // folder is created, because File.Move throws in either case.
                    if (File.Exists(szZConfigFile))
                        FileSystem.DeleteFile(szZConfigFile,
                            UIOption.OnlyErrorDialogs,
                            RecycleOption.DeletePermanently);
                    Directory.CreateDirectory(Path.GetDirectoryName(szZConfigFile));
                    File.Move(OldZConfigFile, szZConfigFile); 
                }

                // Logging
                if (Directory.Exists(OldLoggingFolder))
                {
                    // The same applies to the Logging folder, since Directory.Move fails if the
                    // destination exists or its parent does not.
                    if (Directory.Exists(szZLoggingFolder))
                        FileSystem.DeleteDirectory(szZLoggingFolder,
                            UIOption.OnlyErrorDialogs,
                            RecycleOption.DeletePermanently);
                    // Only the parent of the Logging folder is created, because Directory.Move
                    // requires that the destination itself does not yet exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(szZLoggingFolder));
                    Directory.Move(OldLoggingFolder, szZLoggingFolder);
                }

                // Load ZConfig.xml
                IndexConfig config = IndexConfig.Load(szZConfigFile);
                // DataPath is normalized to forward slashes before the old and new paths are built
                // from it.
                config.DataPath = config.DataPath.Replace("\\", "/");                
                string OldImageFolder = config.DataPath + @"/ZOOM/Images";
                string OldMDBFileName = config.DataPath + @"/ZOOM/Data/ZSlideMgr.mdb";
               
                string NewZoomPath = config.DataPath + @"/ZoomPpt";
                string NewZoomDataPath = config.DataPath + @"/ZoomPpt/Data";
                string NewImageFolder = config.DataPath + @"/ZoomPpt/Images";
                string NewMDBFileName = config.DataPath + @"/ZoomPpt/Data/ZSlideMgr.mdb";

                //// Move Images
                if (Directory.Exists(OldImageFolder))
                {
                    // if new exists, then delete it, and then move the old one
                    if (Directory.Exists(NewImageFolder))
                    {
                        FileSystem.DeleteDirectory(NewImageFolder,
                                        UIOption.OnlyErrorDialogs,
                                        RecycleOption.DeletePermanently);
                    }
                    // Only the parent ZoomPpt folder is created, because Directory.Move needs the
                    // parent present and the Images target absent.
                    if (!Directory.Exists(NewZoomPath))
                    {
                        Directory.CreateDirectory(NewZoomPath);
                    }
                    Directory.Move(OldImageFolder, NewImageFolder);                    
                }

                //// Move database
                if (File.Exists(OldMDBFileName))
                {
                    if (File.Exists(NewMDBFileName))
                    {
                        FileSystem.DeleteFile(NewMDBFileName,
                                      UIOption.OnlyErrorDialogs,
                                      RecycleOption.DeletePermanently);                        
                    }
                    // The Data folder is created if missing, since File.Move does not create the
                    // destination folder.
                    if (!Directory.Exists(NewZoomDataPath))
                    {
                        Directory.CreateDirectory(NewZoomDataPath);
                    }
                    File.Move(OldMDBFileName, NewMDBFileName);
                }



                //// Start Zoom 
                if (RunZoom)
                {
                    // The business executable is preferred here, the reverse of the order used to
                    // pick the reported edition.
                    if (System.IO.File.Exists(businessExe))
                    {
                        Process.Start(businessExe);
                    }
                    else if (System.IO.File.Exists(homeExe))
                    {
                        Process.Start(homeExe);
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any unhandled failure in the steps above is shown to the user and not rethrown,
                // so the install is not rolled back.
                MessageBox.Show(ex.Message);
            }
        }
 

        /// <summary>
        /// Kills only the first process found for each name and waits up to 3000 ms for each to
        /// exit. If anything throws, the message is shown and the second process is not handled.
        /// </summary>
        public void KillZoomService()
        {
            try
            {
                Process[] processlist = Process.GetProcessesByName("ZoomService");
                if (processlist.Length > 0)
                {
                    processlist[0].Kill();
                    processlist[0].WaitForExit(3000);
                }
                processlist = Process.GetProcessesByName("ZoomIdx");
                if (processlist.Length > 0)
                {
                    processlist[0].Kill();
                    processlist[0].WaitForExit(3000);
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        /// <summary>
        /// Stops the processes before base.Install runs the install steps and raises BeforeInstall
        /// and AfterInstall.
        /// </summary>
        public override void Install(IDictionary savedState)
        {
            KillZoomService();
            base.Install(savedState);
        }

        public override void Commit(IDictionary savedState)
        {
            base.Commit(savedState);
        }

        public override void Rollback(IDictionary savedState)
        {
            base.Rollback(savedState);
        }

        /// <summary>
        /// Order: stop processes, remove URL reservations on major version 6 and above, then
        /// base.Uninstall, which raises BeforeUninstall (report) and AfterUninstall (folder
        /// deletion). Reservation errors are swallowed so base.Uninstall always runs.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            KillZoomService();
            try
            {
                // Get the Windows Version for this computer.
                OperatingSystemVersion osVer = OperatingSystemVersion.Current;

                if (osVer.OSMajorVersion >= 6) //Vista and higher
                {
                   ClearHttpSettingsForWin7Vista();
                }
            }
            catch (System.Exception)
            { }
            base.Uninstall(savedState);
        }

        //
        // Goto a specific url
        // 
        public static void BrowseToURL(string target)
        {
            try
            {
                // The target is a URL rather than an executable, so Process.Start hands it to the
                // shell, which opens the default handler for the scheme.
                Process.Start(target);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Returns the trimmed response body, or "ERROR " plus the exception message. Any failure
        /// in creating, sending or reading the request is caught, so the method does not throw.
        /// Callers here ignore the result.
        /// </summary>
        public static string HTTPPost(string url, string data)
        {
            // Prepare web request...
            string szResult = null;
            try
            {
                // ASCII is enough because every caller builds the body from URL-encoded values.
                byte[] bytes = Encoding.ASCII.GetBytes(data);
                // The 'as' cast gives null for a non-HTTP URL, and the next line's
                // NullReferenceException is caught below.
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.ContentLength = bytes.Length;
                request.UseDefaultCredentials = true;

                // Uses the current user's credentials for an authenticating proxy. If no proxy
                // object is set, the resulting exception turns into the "ERROR" return.
                request.Proxy.Credentials = CredentialCache.DefaultCredentials;

                using (Stream outputStream = request.GetRequestStream())
                {
                    outputStream.Write(bytes, 0, bytes.Length);
                }

                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    Console.WriteLine(response.StatusCode);
                    Console.WriteLine(response.Server);

                    Stream inputStream = response.GetResponseStream();
                    using (StreamReader sr = new StreamReader(inputStream))
                    {
                        szResult = sr.ReadToEnd();
                    }
                }
            }
            catch (System.Exception ex)
            {
                return "ERROR " + ex.Message;
            }

            // szResult is always set when this line is reached, because ReadToEnd returns a string
            // (possibly empty) and every failure returns early.
            return szResult.Trim();
        }
    }


    /// <summary>
    /// Supplies the version text that the install report appends after " Office: ".
    /// </summary>
    public class PowerPointHelper
    {
        public static string InitializeOffice()
        {
            try
            {
                // Returns the version-specific ProgID registered for the resolved COM class, such as
                // "PowerPoint.Application.16". If the ProgID is not registered the type is null,
                // and the resulting exception leads to "unknown".
                Type ppType = Type.GetTypeFromProgID("PowerPoint.Application");
                // ToString("B") formats the CLSID in braces, matching the subkey names under
                // HKEY_CLASSES_ROOT\CLSID. The ProgID's default value is read with the empty name
                // "".
                return Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + ppType.GUID.ToString("B") + @"\ProgID").GetValue("").ToString();
            }
            catch (System.Exception)
            { }

            // Reached only when the lookup throws, such as when the ProgID is not registered, the
            // key is missing, or the value is absent.
            return "unknown";
        }
    }
}
