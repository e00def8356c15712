/*
 * Expands a folder tree into indexer work. Each directory's files matching "*.pp*" go to
 * IndexerQueue.Add, and then its subdirectories are walked recursively. A listing error is logged
 * and skips only that one listing, so the subfolders of a folder whose files could not be listed
 * are still walked. Each directory visit first throttles on the queue's shared limiter.
 */
using System;
using System.IO;

namespace ZOOMService.Server.Indexer
{
  using Database;
  public class RecursiveFileSearch
  {
    public static void WalkDirectoryTree(System.String root, Boolean bTop)
    {
      System.String[] files = null;
      System.String[] subDirs = null;

      IndexerQueue.cpulimiter.Throttle(1);

      try
      {
        files = System.IO.Directory.GetFiles(root, "*.pp*");
        if (files != null)
        {
          // Descending order matters when bTop is set, because each file is inserted at the queue
          // head. Example: a, b and c are added as c, b, a and end up queued as [a, b, c].
          // Subfolders walked later land further ahead, so earlier-named subfolders are processed
          // first and a folder's own files come after its subfolders' files.
          Array.Sort(files);
          Array.Reverse(files);
          foreach (string file in files)
          {
            IndexerQueue.Add(file, bTop);
          }
        }
      }
      catch (UnauthorizedAccessException e)
      {
        Logging.Log.Echo(e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : ""));
      }
      catch (System.IO.DirectoryNotFoundException e)
      {
        Logging.Log.Echo(e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : ""));
      }
      catch (Exception e)
      {
        Logging.Log.Echo(e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : ""));
      }
      try
      {
        subDirs = System.IO.Directory.GetDirectories(root);
        if (subDirs != null)
        {
          Array.Sort(subDirs);
          Array.Reverse(subDirs);
        }
      }
      catch (UnauthorizedAccessException e)
      {
        Logging.Log.Echo(e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : ""));
      }
      catch (System.IO.DirectoryNotFoundException e)
      {
        Logging.Log.Echo(e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : ""));
      }
      catch (Exception e)
      {
        Logging.Log.Echo(e.Message + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : ""));
      }
      if (subDirs != null)
      {
        foreach (string subDir in subDirs)
        {
          WalkDirectoryTree(subDir, bTop);
        }
      }
    }
  }
}
