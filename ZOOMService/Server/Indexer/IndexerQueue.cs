/*
 * Runs one background worker thread that drains a queue of file and folder paths and keeps the
 * presentation database and connected clients in step with the disk. Callers queue paths with Add,
 * either at the head or the tail. Run peeks at the head with next, sends folders to AddDirectory,
 * existing files to updateDocument and vanished paths to deleteAll, and only then removes the
 * entry. AddDirectory feeds a folder's files back into the queue through RecursiveFileSearch. Init
 * must run while the worker is stopped, and shutdown calls Stop and then WaitUntilStopped.
 */
using System;
using System.IO;

namespace ZOOMService.Server.Indexer
{
  using semaphore;
  using System.Collections;
  using System.Threading;
  using ZOOMService.Database;
  
  using ZOOMService.Server.SlideImaging;

  public class IndexerQueue
  {
    public static int GetIndexerThreadID()
    {
      // Valid only after Start has created the worker thread.
      return indexerThread.ManagedThreadId;
    }

    /// <summary>
    /// Created in Run before any item is processed; updateDocument takes it around its database
    /// reads and writes for one file and releases it in a finally block.
    /// </summary>
    private static ZOOMService.semaphore.Semaphore coordinatorSemaphore;

    private static Thread indexerThread;
    
    /// <summary>
    /// RecursiveFileSearch also throttles on this limiter before listing each directory, so folder
    /// walks and file indexing pace through the same object.
    /// </summary>
    public static CPULimiter cpulimiter = new CPULimiter(10);
    
    /// <summary>
    /// Pending paths, with the head at index 0. The synchronized wrapper makes only single calls
    /// atomic, so check-then-insert, peek and remove all lock SyncRoot as well. Add never inserts a
    /// path that is already present, so each path is queued at most once.
    /// </summary>
    private static ArrayList items = ArrayList.Synchronized(new ArrayList());
    
    /// <summary>
    /// Only Run sets and clears this, so it reflects the worker loop itself and not just whether
    /// Start was called.
    /// </summary>
    private static bool isRunning = false;
    
    private static object runningLock = new object();

    /// <summary>
    /// Makes Run perform its startup cleanup of stale records only the first time the queue
    /// empties.
    /// </summary>
    private static bool firstTime = true;
    
    /// <summary>
    /// Set whenever something changed: a file was handled, a folder was expanded or a record was
    /// deleted. When the queue empties, Run uses it to send one completion notice and log the pass
    /// time, then clears it.
    /// </summary>
    private static bool dirty = false;
    
    /// <summary>
    /// Run reads this once per loop iteration, so the current item always finishes before the loop
    /// exits.
    /// </summary>
    private static bool shouldStop = false;

    private static PPTDatabaseAccess dbAccess = new PPTDatabaseAccess();

    private static ZOOMService.Server.SlideImaging.PPTImager pptImager = new ZOOMService.Server.SlideImaging.PPTImager();

    /// <summary>
    /// With bTop, a path that is already queued further back is moved to the head. Without bTop, a
    /// queued path keeps its place. Example: from [a, b], Add(b, true) gives [b, a], while Add(b,
    /// false) leaves [a, b].
    /// </summary>
    public static void Add(string path, bool bTop)
    {
      lock (items.SyncRoot)
      {
        if (bTop) // Should this item be placed at the start of the queue?
        {
          // Then remove it if its already in the queue
          if (items.Contains(path))
          {
            // Removing it first lets the check below insert it again at index 0.
            items.Remove(path);
          }
        }

        if (!items.Contains(path)) // If the item is not already in the queue
        {
          if (bTop)
          {
            items.Insert(0, path);
          }
          else
          {
            items.Add(path);
          }
        }
      }
    }

    /// <summary>
    /// Only requests a stop and does not wait for it; callers pair this with WaitUntilStopped.
    /// </summary>
    public static void Stop()
    {
      shouldStop = true;
      indexerThread.Priority = ThreadPriority.BelowNormal;
    }

    /// <summary>
    /// Polls every 500 ms with no timeout. It returns only after Run has released the imager and
    /// cleared isRunning.
    /// </summary>
    public static void WaitUntilStopped()
    {
      while (isRunning) Thread.Sleep(500);
    }

    /// <summary>
    /// Removes only an exact matching entry. Files from inside the folder that are already queued
    /// stay in the queue.
    /// </summary>
    public static void RemoveFolder(string path)
    {
      lock (items.SyncRoot)
      {
        if (items.Contains(path)) items.Remove(path);
      }
    }

    /// <summary>
    /// A second call while the worker runs does nothing. Run repeats the same check under the lock,
    /// so two racing callers still produce only one loop. A CPUSpeed of 0 gives the worker raised
    /// priority; any other value gives normal priority.
    /// </summary>
    public static void Start()
    {
      Logging.Log.Echo("indexer queue starting");
      lock(runningLock)
      {
        if (!isRunning)
        {
          indexerThread = new Thread(new ThreadStart(Run));
          indexerThread.Name = "Indexer";
          if (ZOOMService.Server.Go.IndexConfiguration.CPUSpeed == 0)
            indexerThread.Priority = ThreadPriority.AboveNormal;
          else
            indexerThread.Priority = ThreadPriority.Normal;
          

          // The apartment state has to be set before Start, because SetApartmentState throws once
          // the thread is running.
          indexerThread.SetApartmentState(ApartmentState.MTA);
          indexerThread.Start();
      }
      }
    }

    public static bool IsRunning
    {
      get
      {
        return isRunning;
      }
    }

    private static void CleanUpItems()
    {
      // The check runs before every queued item. When the working set is above 100,000,000 bytes,
      // it forces a collection, runs pending finalizers, then collects again to reclaim what the
      // finalizers released.
      if (System.Diagnostics.Process.GetCurrentProcess().WorkingSet64 > 100000000)
      {
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
      }
    }

    public static void Run()
    {
      lock (runningLock)
      {
        // Testing and setting isRunning under runningLock means a second concurrent Run returns
        // immediately.
        if (isRunning) return;
        isRunning = true;
      }
      Logging.Log.Echo("indexer queue started");
      ZOOMService.Server.Go.stateOfService = 7;
      try
      {
        coordinatorSemaphore = new ZOOMService.semaphore.Semaphore("sem_LorvaLin_DBRefersh", 1);
      }
      catch (Exception)
      {
      }

      

      DateTime dtTime = DateTime.Now;
      bool bIndexTimingOn = true;
      // Initialize
      dirty = true;      
      string file = next();
      //File names of the PPTGallery files deleted while the service is not running must be cleaned up here,
      //orelse the icons for those files would remain stale.
      //At first run PPT files must be scanned for change from last shutdown.
      while (!shouldStop)
      {
        if(null != file)
        {
          // Performance measure: If this is the first file at this indexing go then start a timer
          if (bIndexTimingOn)
          {
            // The timer starts at the first item after an idle period and is re-armed when a pass
            // completes below.
            dtTime = DateTime.Now;
            bIndexTimingOn = false;
          }

          CleanUpItems();

          try
          {
            // The path is handled according to what it is on disk now: a folder is expanded, an
            // existing file is indexed or refreshed, and a missing path is passed to deleteAll.
            if (Directory.Exists(file))
            {
              AddDirectory(file, true);
            }
            else if (File.Exists(file))
            {
              updateDocument(file);
            }
            else
            {
              Logging.Log.Echo("DeleteAll " + file + "\n");
              deleteAll(file);
            }
          }
          catch (Exception e)
          {
            // The item is still removed below after a failure, so a file that keeps failing is not
            // retried endlessly. The "FAIL" prefix makes Log.Echo store the message as
            // Go.svcError.
            Logging.Log.Echo("FAIL " + file + "\n" + e.ToString());
          }
          lock (items.SyncRoot)
          {
            // Removal is by value, not by index 0, because Add with bTop may have put other paths
            // at the head while this one was being processed.
            items.Remove(file);
          }
          cpulimiter.Throttle(1);
        }
        else
        {
          // Runs once, when the queue first drains. Init set the dirty flag on every record and
          // updateDocument clears it for each file it finds, so the dirty records listed here are
          // passed to deleteAll.
          if(firstTime)
          {
            //Let us clean up stale Dirty flgas and leftover stale virtual PPTs from last shutdown.
            Logging.Log.Echo("indexer cleanup after first run");
            dbAccess.UpdateAllVirtualPPTDirty(false);
            
            firstTime = false;

            System.Collections.ArrayList pptList = dbAccess.GetDirtyPPTList();
            if (pptList != null)
            {
              foreach (ZOOMService.Database.PPTInfo pptInfo in pptList)
              {
                Logging.Log.Echo("DeleteAll cleanup " + file + "\n");
                deleteAll(pptInfo.PPTPath);
              }
            }
            dbAccess.UpdateAllPPTDirty(false);
          }

          // One empty notice per completed pass. A client failure aborts the proxy and is
          // otherwise ignored, so the loop keeps running.
          if (dirty)
          {
            // Let the other clients know about it
            SeekAFileCBClient proxy = new SeekAFileCBClient();
            try
            {
              proxy.AddTVPPTItemViewModel("",0,0);
              proxy.Close();
            }
            catch (Exception e1)
            {
              proxy.Abort();
            }
            ZOOMService.Server.Go.stateOfService = 8;

            Logging.Log.Echo("INDEXING took (" + (System.DateTime.Now - dtTime) + ")\n");
            // Allways request/require a performance measurement at next index
            bIndexTimingOn = true;
            dirty = false;
          }
          else
            cpulimiter.Throttle(100);
        }

        // Peeks again instead of dequeuing; the entry is removed only after it has been processed.
        file = next();
      }

      // The imager is uninitialised before isRunning is cleared, so WaitUntilStopped cannot return
      // while the imager is still in use.
      pptImager.UnInit();
      isRunning = false;
    }
      
          
    /// <summary>
    /// Handles only files that Watcher.ValidFile accepts. A changed write time re-images an
    /// existing record. An equal time but a different path, compared ignoring case, is treated as a
    /// rename. Otherwise only the dirty flag is cleared. A file with no record is added with id 0.
    /// dirty is set for every accepted file, changed or not.
    /// </summary>
    private static void updateDocument(String path)
    {
      FileInfo fi = new FileInfo(path);
      if (ZOOMService.Server.Watching.Watcher.ValidFile(fi.FullName))
      {

        coordinatorSemaphore.take();
        try
        { 

          ZOOMService.Database.PPTInfo pptInfo = dbAccess.GetPPTFromID(fi.FullName);
          if (pptInfo != null)
          {
            DateTime d1 = fi.LastWriteTimeUtc;
            // Both times are compared as DateTime.ToString text, so they match at that string's
            // precision rather than by ticks.
            if(d1.ToString() !=  pptInfo.LastModified.ToString())
            {
              Logging.Log.Echo("Rdo: <file>" + fi.Extension);

              // Re-imaging keeps the existing id, and the record is then marked clean.
              addDocument(fi, pptInfo.PPTId);
              dbAccess.UpdatePPTDirty(false, pptInfo.PPTId);
            }
            else
            {
              if (string.Compare(pptInfo.PPTPath, fi.FullName, true) != 0)
              {
                //fileName changed
                string[] oldpathparts = pptInfo.PPTPath.Split('\\');
                string[] newpathparts = fi.FullName.Split('\\');

                string oldpath = "";
                string newpath = "";
                int i = 0;
                //Determine the folder names that changed.
                for (; i < oldpathparts.Length - 1; i++)
                {
                    oldpath += oldpathparts[i];
                    newpath += newpathparts[i];

                    if (String.Compare(oldpathparts[i], newpathparts[i], true) != 0)
                    {
                        RenameDir(oldpath, newpath);
                    }
                    oldpath += '\\';
                    newpath += '\\';                    
                }

                // After the loop, i points at the last part, the file name, so RenameFile runs
                // only when the name itself differs.
                if (String.Compare(oldpathparts[i], newpathparts[i], true) != 0)
                { 
                    RenameFile(pptInfo.PPTPath, fi.FullName, pptInfo.PPTId);
                }

                Logging.Log.Echo("Upd: <file>" + fi.Extension);
                dbAccess.UpdatePPTDirty(false, pptInfo.PPTId);
                
            }
              else
                dbAccess.UpdatePPTDirty(false, pptInfo.PPTId);

            }
          }
          else
          {
            // Add document
            Logging.Log.Echo("New: <file>" + fi.Extension);

            addDocument(fi,0);
          }
          
        }
        finally
        { 
          coordinatorSemaphore.release();
        }
        
        dirty = true;
      }
    }

    /// <summary>
    /// Updates the record's stored path, then notifies clients of the old and new names. Every
    /// exception, including database errors, is swallowed.
    /// </summary>
    private static void RenameFile(string oldname, string newname, int PPTId)
    {
        try
        {
            dbAccess.UpdatePPTName(PPTId, newname);
            SeekAFileCBClient proxy = new SeekAFileCBClient();
            try
            {
                proxy.RenameTVPPTItemViewModel(oldname, newname);
                proxy.Close();
            }
            catch (Exception e1)
            {
                proxy.Abort();
            }
        }
        catch { }
    }
        
    /// <summary>
    /// Rewrites the stored paths under the old folder prefix, then notifies clients. Unlike
    /// RenameFile, a database exception here reaches the caller.
    /// </summary>
    private static void RenameDir(string oldname, string newname)
    {
        dbAccess.UpdatePPTNames(oldname, newname);
        try
        {
            SeekAFileCBClient proxy = new SeekAFileCBClient();
            try
            {
                proxy.RenameTVPPTItemViewModel(oldname, newname);
                proxy.Close();
            }
            catch (Exception e1)
            {
                proxy.Abort();
            }
        }
        catch { }
    }

    /// <summary>
    /// Zero-length files return before any notice is sent. While the imager reports the application
    /// as active, a "PowerpointActive" notice is sent every 3 seconds, with no limit on how long
    /// this waits. Clients then receive the path before imaging. On success they get the path, id
    /// and slide count; on failure they get an empty notice and Go.filesFailed is incremented.
    /// </summary>
    private static void addDocument(FileInfo fi, int pptId)
    {
        if (fi.Length == 0) return;

      DateTime d = DateTime.Now;
      
      while(PPTImager.IsPowerpointActive())
      {
          try
          {
              // Let the other clients know about it
              SeekAFileCBClient proxy = new SeekAFileCBClient();
              try
              {
                  proxy.AddTVPPTItemViewModel("PowerpointActive",0,0);
                  proxy.Close();
              }
              catch (Exception e1)
              {
                  proxy.Abort();
              }
          }
          catch { }
            System.Threading.Thread.Sleep(3000);
      }
      try
      {
          // Let the other clients know about it
          SeekAFileCBClient proxy = new SeekAFileCBClient();
          try
          {
              proxy.AddTVPPTItemViewModel(fi.FullName,0,0);
              proxy.Close();
          }
          catch (Exception e1)
          {
              proxy.Abort();
          }
      }
      catch { }
      try
      {
          // An exception from imaging is swallowed by the outer catch without counting a failure;
          // only a null result is counted.
          PPTInfo pptInfo = pptImager.pptThumbnail(fi, pptId);
        if (pptInfo != null)
        {
            try
            {
              Logging.Log.Echo("Imaging <file>." + fi.Extension + " took (" + (DateTime.Now - d) + ")\n");
              // Let the other clients know about it
              SeekAFileCBClient proxy = new SeekAFileCBClient();
              try
              {
                  proxy.AddTVPPTItemViewModel(pptInfo.PPTPath, pptInfo.PPTId, pptInfo.SlideCount);
                  proxy.Close();
              }
              catch (Exception e1)
              {
                  proxy.Abort();
              }
            }
            catch { }
      }
      else
      {
        ZOOMService.Server.Go.filesFailed++;
        Logging.Log.Echo("FAIL to PPTImage Thumbnail <file>." + fi.Extension);
          try
          {
              // Let the other clients know about it
              SeekAFileCBClient proxy = new SeekAFileCBClient();
              try
              {
                  proxy.AddTVPPTItemViewModel("",0,0);
                  proxy.Close();
              }
              catch (Exception e1)
              {
                  proxy.Abort();
              }
          }
          catch { }
      }
    }
    catch
    {
    }
  }

    public static void UpdatePPTDirty(bool dirty, string directoryName)
    {    
        dbAccess.UpdatePPTDirty(dirty, directoryName);
    }


    /// <summary>
    /// The folder's files are only queued here, with the same btop value; Run processes them later
    /// as separate items.
    /// </summary>
    public static void AddDirectory(string directoryName, bool btop)
    {
      dirty = true;
      try
      {
          // Let the other clients know about it
          SeekAFileCBClient proxy = new SeekAFileCBClient();
          try
          {
              proxy.AddTVPPTItemViewModel(directoryName,0,0);
              proxy.Close();
          }
          catch (Exception e1)
          {
              proxy.Abort();
          }
      }
      catch { }

      RecursiveFileSearch.WalkDirectoryTree(directoryName, btop);
    }

    private static string next()
    {
      // Returns null when the queue is empty; the entry is never removed here.
      string path = null;
      lock (items.SyncRoot)
      {
        if (items.Count > 0)
        {
          path = (string)items[0];
        }
      }
      return path;
    }

    /// <summary>
    /// Marking every record dirty is what lets Run's first-drain cleanup find records whose files
    /// were not seen on disk.
    /// </summary>
    public static void Init()
    {
      if (IsRunning)
      {
        throw new ApplicationException("The IndexerQueue cannot be initialized when it is running.");
      }
      pptImager.Init();
      //Mark all PPTS dirty
      dbAccess.UpdateAllPPTDirty(true);
    }

    /// <summary>
    /// dirty is set only when the imager reports a deletion; exceptions are swallowed.
    /// </summary>
    private static void deleteAll(string fullName)
    {
        try
        {
            if (pptImager.DeleteFromPPTDB(fullName))
                dirty = true;
        }
        catch { }
    }

    /// <summary>
    /// A new name that is an existing folder renames the stored folder prefix. Names that are equal
    /// ignoring case mean only the letter case changed, and the record found under the old name
    /// gets the new path. Any other rename queues both names at the head, so the new path is
    /// indexed first and the old path then goes to deleteAll.
    /// </summary>
    public static void Rename(string oldname, string newname)
    {
        if (Directory.Exists(newname))
        {
            RenameDir(oldname, newname);
        }
        else
        {
            if (String.Compare(oldname, newname, true) == 0)
            {
                //fileName must have changed
                int PPTID = dbAccess.PPTExists(oldname);
                if (PPTID > 0)
                    RenameFile(oldname, newname, PPTID);
            }
            else
            {
                if(ZOOMService.Server.Watching.Watcher.ValidFile(oldname))
                    Add(oldname, true);
                if (ZOOMService.Server.Watching.Watcher.ValidFile(newname))
                    Add(newname, true);
            }
        }
    }
  }
}
