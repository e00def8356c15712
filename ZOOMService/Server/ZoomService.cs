/*
 * Hosts the indexing process from the command line. /I and /U add or remove a per-user Run
 * registry entry that launches the executable with /r. /S and /R call Go.OnStart, which trims the
 * log, finds the installed PowerPoint version, loads licences, opens the service host for
 * ServerService, launches ZoomIdx if it is not running and starts the watcher. ServerService
 * handles client requests by editing the folder list and forwarding work to IndexerQueue, the
 * watcher and the database. Go's static fields hold the counters and status text that GetStatus
 * reports.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using ZOOMService.Server;
using ZOOMService.Server.Indexer;
using ZOOMService.Server.Logging;
using ZOOMService.Server.Watching;
using ZOOMService.Server.SlideImaging;
using ZOOMService.Server.Configuration;
using Microsoft.Win32;
using System.ServiceModel;
using ZOOMService.Database;
using LogicNP.CryptoLicensing;

namespace ZOOMService.Server
{
  /// <summary>
  /// The service host creates instances of this class, and all state lives in statics. GoInstance
  /// is assigned only after the host opens, and Add, Remove, Suspend and Resume reach the watcher
  /// through it.
  /// </summary>
  public class ServerService : ISeekAFileServer
  {
    private static PPTDatabaseAccess dbAccess = new PPTDatabaseAccess();
    public static Go GoInstance;

    public ServerService()
    {
    }

    /// <summary>
    /// The folder is recorded in the configuration even when it does not exist. An existing folder
    /// is queued at the head and watched. For a missing one, only the dirty flag is cleared for
    /// records under the path with a single trailing backslash.
    /// </summary>
    public void Add(string folder)
    {
      Log.Echo("Adding in zoom service.." + folder);
      try
      {
        Go.IndexConfiguration.Items.Add(folder);
        if (System.IO.Directory.Exists(folder))
        {
          IndexerQueue.Add(folder, true);
          GoInstance.watcher.startWatcher(folder);
        }
        else
        {
          dbAccess.UpdatePPTDirty(false, folder.TrimEnd('\\') + '\\');
        }
      }
      catch (Exception ex)
      {
        Log.Echo("FAIL to Add Folder\n" + ex.ToString());
      }
    }
    /// <summary>
    /// Files from the folder that are already queued remain queued; only the exact folder entry is
    /// removed.
    /// </summary>
    public void Remove(string folder)
    {
      Log.Echo("Removing in zoom service.." + folder);
      try
      {
        Go.IndexConfiguration.Items.Remove(folder);
        GoInstance.watcher.stopWatcher(folder);
        IndexerQueue.RemoveFolder(folder);
        // The path is made to end in exactly one backslash, which keeps a sibling such as "C:\Deck2"
        // from matching when "C:\Deck" is removed.
        System.Collections.ArrayList pptNames = dbAccess.GetPPTNamesLike(folder.TrimEnd('\\') + @"\");
        if (pptNames != null)
        {
          foreach (ZOOMService.Database.PPTInfo pptName in pptNames)
          {
            dbAccess.DeletePPTAndSlides(pptName.PPTId);
          }
        }
      }
      catch (Exception ex)
      {
        Log.Echo("FAIL to Remove Folder\n" + ex.ToString());
      }
    }
    /// <summary>
    /// Joins the fields with underscores in this order: state, configured folder count, files
    /// scanned, files failed, last error, last message. Log.Echo fills the last two, routing any
    /// message that starts with "FAIL" to the error field. Any exception gives the fixed text
    /// instead.
    /// </summary>
    public string GetStatus()
    {
      try
      {
        return Go.stateOfService + "_" + Go.IndexConfiguration.Items.Count + "_" + Go.filesScanned + "_" + Go.filesFailed + "_" + Go.svcError + "_" + Go.svcLastMessage;
      }
      catch (Exception)
      {
        return "Service Exception";
      }
    }
    /// <summary>
    /// Only the stored path of the record with this id changes; no client is notified and nothing
    /// is queued.
    /// </summary>
    public void Rename(int oldFile, string newFile)
    {
      try
      {
        dbAccess.UpdatePPTName(oldFile, newFile);
      }
      catch (Exception ex)
      {
        Log.Echo("FAIL to rename " + oldFile + " to " + newFile + "\n" + ex.ToString());
      }
    }
    public void Reindex(string folder)
    {
      Log.Echo("Reindexing a folder in zoom service..");
      try
      {
        // The stored time is reset before an existing path is queued at the head. Paths that are
        // neither a folder nor a file are not queued.
        dbAccess.ResetPPTTime(folder);
        if (System.IO.Directory.Exists(folder))
        {
          IndexerQueue.Add(folder, true);
        }
        else if (System.IO.File.Exists(folder))
        {
          IndexerQueue.Add(folder, true);
        }
      }
      catch(Exception ex)
      {
        Log.Echo("FAIL to reindex into SE" + folder + "\n" + ex.ToString());
      }
    }
    public void Suspend()
    {
      try
      {
        // Only the watchers stop; IndexerQueue keeps draining whatever is already queued.
        GoInstance.watcher.stopWatchers();
      }
      catch (Exception ex)
      {
        Log.Echo("FAIL to suspend service\n" + ex.ToString());
      }
      Log.Echo("Suspend reached in zoom service..");
    }
    public void Resume()
    {
      try
      {
        GoInstance.watcher.resumeWatchers();
      }
      catch (Exception ex)
      {
        Log.Echo("FAIL to resume service\n" + ex.ToString());
      }
      
      Log.Echo("Resume reached in zoom service..");
    }
  }

  public class Go
  {
    private const string validationKeyBizTrial = @"<license-validation-key>";
    private System.ServiceModel.ServiceHost serviceHost = null;
    /// <summary>
    /// GetStatus reports this first; OnStart and IndexerQueue.Run assign it numbered values as
    /// startup and indexing progress.
    /// </summary>
    public static int stateOfService = 0;
    public static int filesScanned = 0;
    public static int filesFailed = 0;
    public static string svcError = "";
    public static string svcLastMessage = "";
    private LogicNP.CryptoLicensing.CryptoLicense appLicense = new LogicNP.CryptoLicensing.CryptoLicense(LogicNP.CryptoLicensing.LicenseStorageMode
        .ToFile, validationKeyBizTrial);
    public static ZOOMService.Server.Configuration.IndexConfig IndexConfiguration = ZOOMService.Server.Configuration.IndexConfig.Load(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ZOOMPPT" + 
        (ZOOMService.Properties.Settings.Default.ConfigLocation == null ? "" : ZOOMService.Properties.Settings.Default.ConfigLocation));

    public static string _currentDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ZOOMPPT";
    /// <summary>
    /// Static fields initialise in textual order, so this line must stay below IndexConfiguration,
    /// which it reads.
    /// </summary>
    public static string _currentDir = Go.IndexConfiguration.DataPath + @"\ZOOMPPT";
    public static string ImagePathTemp = _currentDataDir + Go.IndexConfiguration.TempPath + @"\temp.png";

    public static string g_strOfficeVersion = "";
    public ZOOMService.Server.Watching.Watcher watcher = new ZOOMService.Server.Watching.Watcher();
    public static bool IsEnterprise = false;
    public static string _strMIC = "";
    public static string _strUN = System.Environment.UserName;
    public Go()
    {
    }
    /// <summary>
    /// Any failure, including no registered class, returns the exception message in place of a
    /// version. OnStart's catch is therefore not reached, and that message is logged as the
    /// version.
    /// </summary>
    static public string InitializeOffice()
    {

      try
      {
        Type officeType = Type.GetTypeFromProgID("PowerPoint.Application.15");
        if (officeType == null) officeType = Type.GetTypeFromProgID("PowerPoint.Application.14");
        if (officeType == null) officeType = Type.GetTypeFromProgID("PowerPoint.Application.12");
        if (officeType == null) officeType = Type.GetTypeFromProgID("PowerPoint.Application.11");
        if (officeType == null) officeType = Type.GetTypeFromProgID("PowerPoint.Application");
        // The ProgID registered for the class names the version, such as "PowerPoint.Application.15".
        return Registry.ClassesRoot.OpenSubKey(@"CLSID\" + officeType.GUID.ToString("B") + @"\ProgID").GetValue("").ToString();
      }
      catch (Exception e)
      {
        return e.Message;
      }

    }
    /// <summary>
    /// Keeps only the last 50,000 characters of the echo log before writing a session marker.
    /// Example: a 120,000-character log keeps characters from index 70,000 onward. A missing or
    /// unreadable log is ignored.
    /// </summary>
    private void OnStart(string[] args)
    {
      try
      {
        System.IO.TextReader tr = new StreamReader(Log.EchoPath);
        {
          string dataAll = "";
          int seekPos = 0;
          string dataPart = "";
          dataAll = tr.ReadToEnd();
          tr.Close();

          seekPos = dataAll.Length - 50000;
          if (seekPos < 0) seekPos = 0;
          dataPart = dataAll.Remove(0, seekPos);
          using (System.IO.StreamWriter sw = new System.IO.StreamWriter(Log.EchoPath, false))
          {
            sw.Write(dataPart);
            sw.WriteLine(DateTime.Now + " New log session");
            stateOfService = 1;
          }
        }
      }
      catch (Exception)
      { }
      Log.Echo("Starting Indexer..");
      stateOfService = 2;
      
      try
      {
        g_strOfficeVersion = InitializeOffice();
       
      }
      catch (Exception e)
      {
        Log.Echo("Office Version : Reason - " + e.Message);
        Log.Echo(" " + (e.InnerException != null?e.InnerException.Message:""));
        return;
      }
      Log.Echo("Microsoft Office version:  " + g_strOfficeVersion);

        // The licences load outside any try block, so a failure here ends OnStart and is logged by
        // Main's catch.
        Aspose.Slides.License license = new Aspose.Slides.License();
        license.SetLicense("Zas.lic");

        appLicense.Load();
        if (appLicense.IsFeaturePresentEx(3) || appLicense.HasMaxUsageDays)
          
        {
        Log.Echo("Running Enterprise Version");
          _strMIC = appLicense.GetLocalMachineCodeAsString();
          IsEnterprise = true;
        }

        serviceHost = new ServiceHost(typeof(ServerService));

        try
        {
          // Waits up to 10 seconds for the host to open. On failure the error is logged and
          // startup continues, but GoInstance stays unassigned.
          serviceHost.Open(new TimeSpan(0, 0, 10));
          Log.Echo("Service server is open...");
          stateOfService = 3;
          ServerService.GoInstance = this;
        }
        catch (Exception e)
        {
          String retVal = "WCF Error: ";
          retVal += e.Message;
          retVal += e.StackTrace;
          retVal += e.InnerException != null ? e.InnerException.Message : "";
           Log.Echo(retVal);
        }

        try
        {
          // ZoomIdx is started from this assembly's folder with /S only when no process of that
          // name is running.
          System.Diagnostics.Process[] zoomIdxProcesses = System.Diagnostics.Process.GetProcessesByName("ZoomIdx");
          if (zoomIdxProcesses.Length == 0)
            System.Diagnostics.Process.Start(System.IO.Directory.GetParent(Assembly.GetExecutingAssembly().Location) + @"\ZoomIdx", "/S");
        }
        catch (Exception e)
        {
          Log.Echo("ZoomIdx Error: " + e.Message);
        }
        watcher.GoAndWatch();
    }
    

    /// <summary>
    /// The host closes first, with a 5-second limit. The indexer is then told to stop and waited on
    /// without a timeout.
    /// </summary>
    private void OnStop()
    {
      try
      {
        serviceHost.Close(new TimeSpan(0, 0, 5));
      }
      catch (Exception e)
      {
        string retVal = "WCF Error: ";
        retVal += e.Message;
        retVal += e.StackTrace;
        retVal += e.InnerException != null ? e.InnerException.Message : "";
        Log.Echo(retVal);
      }
      IndexerQueue.Stop();
      IndexerQueue.WaitUntilStopped();
      Log.Echo("Indexer Stopped...");
    }

 
    public static void Main(string[] args)
    {

      // Exactly one argument is recognised, matched case-insensitively. /?, /H, unknown switches
      // and any other argument count all fall through to help.
      if (args.Length == 1)
      {
        switch (args[0].ToUpper())
        {
          case "/?":
          case "/H":
            break;
          case "/I":
          {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            // The stored command line ends in /r, which the /R case handles at the next sign-in.
            rk.SetValue("ZoomService", Directory.GetParent(Assembly.GetExecutingAssembly().Location) + @"\ZoomService.exe /r");
            Console.WriteLine("Zoom Indexer installed.");
            return;
          }
          case "/U":
          {
            RegistryKey rk = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            rk.DeleteValue("ZoomService", false);
            Console.WriteLine("Zoom Indexer uninstalled.");
            return;
          }
          case "/S":
          {
            // Logging follows the saved setting. Log.Echo still updates the status strings when
            // file logging is off.
            ZOOMService.Server.Logging.Log.EchoEnabled = ZOOMService.Properties.Settings.Default.Logging;
            try
            {
              new Go().OnStart(null);
            }
            catch(Exception e)
            {
              Log.Echo("Exception: Go: " + e.Message);
              Log.Echo(" " + (e.InnerException != null ? e.InnerException.Message : ""));
            }
            return;
          }
          case "/R":
          {
            // Returns without starting when the configuration limits indexing to the app. Unlike
            // /S, its catch does not log the inner exception.
            if (IndexConfiguration.IndexOnlyWithZoomApp) return;
            ZOOMService.Server.Logging.Log.EchoEnabled = ZOOMService.Properties.Settings.Default.Logging;
            try
            {
              new Go().OnStart(null);
            }
            catch (Exception e)
            {
              Log.Echo("Exception: Go: " + e.Message);
            }
            return;
          }
        }
      }

      help();
    }

    private static void help()
    {
      Console.WriteLine("Command line parameters:");
      Console.WriteLine("\t/i\tInstalls the service");
      Console.WriteLine("\t/u\tUnInstalls the service");
      Console.WriteLine("\t/r\tRun Service");
    }
  }
}
