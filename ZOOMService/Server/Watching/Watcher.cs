/*
 * Keeps the indexing queue fed from the configured folders. GoAndWatch sets the process priority,
 * initializes the queue, queues each existing folder and starts a recursive FileSystemWatcher on
 * it, and only then starts the queue, stepping Go.stateOfService through 4, 5 and 6. Create,
 * change, delete and rename events all become IndexerQueue calls. Watchers live in one static
 * list, so every Watcher instance stops, resumes and removes the same set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ZOOMService.Server.Logging;
using ZOOMService.Server.Indexer;
using ZOOMService.SlideImaging;
using ZOOM.Common;

namespace ZOOMService.Server.Watching
{
    public class Watcher
    {
        /// <summary>
        /// Static, so every Watcher instance sees and controls the same watchers.
        /// </summary>
        public static List<FileSystemWatcher> watcherList = new List<FileSystemWatcher>();

        public void GoAndWatch()
        {
            // A CPUSpeed of 0 raises the service to above-normal priority; any other value keeps
            // normal.
            if (Go.IndexConfiguration.CPUSpeed == 0)
                System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.AboveNormal;
            else 
                System.Diagnostics.Process.GetCurrentProcess().PriorityClass = System.Diagnostics.ProcessPriorityClass.Normal;
        
            IndexerQueue.Init();

            Go.stateOfService = 4;

            startWatchers();
           
            Go.stateOfService = 5;

            IndexerQueue.Start();
            Go.stateOfService = 6;
        }

        /// <summary>
        /// Only switches events off; watchers and handlers stay so resumeWatchers can turn them
        /// back on.
        /// </summary>
        public void stopWatchers()
        {
            Log.Echo("Stopping watcher");
            foreach (FileSystemWatcher watcher1 in watcherList)
            {
                watcher1.EnableRaisingEvents = false;
            }
        }

        public void resumeWatchers()
        {
            Log.Echo("Stopping watcher");
            foreach (FileSystemWatcher watcher1 in watcherList)
            {
                watcher1.EnableRaisingEvents = true;
            }
        }

        /// <summary>
        /// Path must equal folder exactly, case included, and only the first match is removed.
        /// Handlers come off by delegate equality, which matches only when this same instance
        /// attached them; the watcher is disposed either way.
        /// </summary>
        public void stopWatcher(string folder)
        {
            FileSystemWatcher watcher1 = null;
            foreach (FileSystemWatcher watcher2 in watcherList)
            {
                if (watcher2.Path == folder)
                {
                    watcher1 = watcher2;
                    break;
                }
            }
            if (watcher1 != null)
            {
                watcher1.EnableRaisingEvents = false;
                watcher1.Changed -= new FileSystemEventHandler(OnChanged);
                watcher1.Created -= new FileSystemEventHandler(OnChanged);
                watcher1.Deleted -= new FileSystemEventHandler(OnDeleted);
                watcher1.Renamed -= new RenamedEventHandler(OnRenamed);
                watcher1.Dispose();
                watcherList.Remove(watcher1);
            }
        }

        public void startWatchers()
        {
            Log.Echo("Starting watchers..." + Go.IndexConfiguration.Items.Count);

            // A copy is walked, since a client may add or remove a folder through the open host meanwhile.
            foreach (String item in Go.IndexConfiguration.Items.ToArray())
            {
                // Errors are logged per folder, so one bad folder does not stop the rest.
                try
                {
                    if (Directory.Exists(item))
                    {
                        IndexerQueue.AddDirectory(item, false);
                        startWatcher(item);
                    }
                    else
                    {
                        // Missing folders are passed on with exactly one trailing backslash:
                        // D:\Decks and D:\Decks\\ both become D:\Decks\.
                        IndexerQueue.UpdatePPTDirty(false, item.TrimEnd(new char[] { '\\' }) + "\\");
                    }
                }
                catch (Exception e)
                {
                    Log.Echo("Error occured during init update dir recursively.. : " + e.Message + "\n" + e.StackTrace + "\n" +
                    ((e.InnerException != null) ? e.InnerException.Message : ""));
                }
            }
        }
        public void startWatcher(string directory)
        {
            FileSystemWatcher watcher1 = new FileSystemWatcher();
            // Added to the shared list before configuration, so the stop and resume methods reach
            // it at once.
            watcherList.Add(watcher1);
            watcher1.Path = directory;
            watcher1.NotifyFilter = NotifyFilters.FileName |
                NotifyFilters.DirectoryName |
                NotifyFilters.LastWrite;
            watcher1.IncludeSubdirectories = true;
            // An empty filter watches every file, not only decks; OnChanged narrows them with
            // ValidFile.
            watcher1.Filter = "";
            watcher1.Changed += new FileSystemEventHandler(OnChanged);
            // Created and Changed share one handler.
            watcher1.Created += new FileSystemEventHandler(OnChanged);
            watcher1.Deleted += new FileSystemEventHandler(OnDeleted);
            watcher1.Renamed += new RenamedEventHandler(OnRenamed);
            watcher1.EnableRaisingEvents = true;
        }

        // Define the event handlers.
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // Changed on a directory is ignored, while a created directory is queued whole below.
            if ((Directory.Exists(e.FullPath) == true) &&
                (e.ChangeType == WatcherChangeTypes.Changed))
            {
                return;
            }

            // A path that is neither a folder nor a valid file leaves the loop without being
            // queued.
            while (true)
            {
                try
                {
                    if (Directory.Exists(e.FullPath))
                    {
                        IndexerQueue.Add(e.FullPath, true);
                        break;
                    }
                    else if (ValidFile(e.FullPath))
                    {
                        // Opening for read tests whether the writer still holds the file; until it
                        // opens, the catch waits two seconds and tries again, unless the file has
                        // the System attribute.
                        System.IO.FileStream fs = System.IO.File.OpenRead(e.FullPath);
                        fs.Close();
                        IndexerQueue.Add(e.FullPath, true);
                        break;
                    }
                }
                catch
                {
                    FileInfo fi = new FileInfo(e.FullPath);
                    if ((fi.Attributes & FileAttributes.System) != FileAttributes.System)
                    {
                        System.Threading.Thread.Sleep(2000);
                    }
                    else
                    {
                        break;
                    }
                    continue; // give the watcher time to let go of the file
                }
                break;
            }
        }


        // Define the event handlers.
        private void OnDeleted(object source, FileSystemEventArgs e)
        {
            // No ValidFile check: a deleted path can no longer be told apart as file or folder, so
            // every deletion except *.tmp is queued.
            if (e.FullPath.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)) // don't care on add/delete
                return;

            IndexerQueue.Add(e.FullPath, true); // assume dirs need updating too or else they have to enumerates filesystem
            // to know they need deleting
        }

        private void OnRenamed(object source, RenamedEventArgs e)
        {
            // Keep in mind that we could be renaming a directory here
            // in which case the OnChanged event will be triggered later...
            IndexerQueue.Rename(e.OldFullPath, e.FullPath);
        }

        public static bool ValidFile(string FullPath)
        {
            // Extensions match case-insensitively. Paths containing \~$, Office's temporary owner
            // files, are refused, and so is any file with a sibling named after it plus .zoom,
            // e.g. D:\a.pptx when D:\a.pptx.zoom exists.
            if (FullPath.EndsWith(".ppt", StringComparison.OrdinalIgnoreCase) ||
                FullPath.EndsWith(".pps", StringComparison.OrdinalIgnoreCase) ||
                FullPath.EndsWith(".pptx", StringComparison.OrdinalIgnoreCase) ||
                FullPath.EndsWith(".ppsx", StringComparison.OrdinalIgnoreCase))
            {
                if (!FullPath.Contains(@"\~$")) 
                {
                    if (File.Exists(FullPath + ".zoom") == false)
                        return true;
                    else
                        return false;
                }
            }
            return false;
        }
    }
}
