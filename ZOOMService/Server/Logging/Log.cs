using System;
using System.IO;
namespace ZOOMService.Server.Logging
{
  public class Log
  {
    /// <summary>
    /// Forward slashes in the path are accepted by Windows file APIs.
    /// </summary>
    public static string EchoPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/ZOOMPPT/logging/log.txt";
    public static string DebugPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData) + "/ZOOMPPT/logging/debug.txt";
    public static bool EchoEnabled = false;
    public static bool DebugEnabled = false;
    /// <summary>
    /// The logging folder is created before the first write.
    /// </summary>
    static Log()
    {
      Directory.CreateDirectory(Path.GetDirectoryName(EchoPath));
    }
    public Log()
    {
    }

    /// <summary>
    /// Synchronized makes calls on the static method lock the type, so writers from any thread
    /// never interleave in the file.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static void Echo(object obj)
    {
      // If the passed param is null return from this method
      if(obj == null) return;
		
      if(EchoPath == null) return;

      String s = obj.ToString();

      // The "FAIL" prefix routes a message to the error field of GetStatus; any other message
      // becomes the last message.
      if (s.StartsWith("FAIL"))
        Go.svcError = s;
      else
        Go.svcLastMessage = s;

      if (EchoEnabled)
      {
          // Write failures are ignored, so logging can never break the indexer.
          try
          {
              using (System.IO.StreamWriter sw = new System.IO.StreamWriter(EchoPath, true))
              {
                  sw.WriteLine(DateTime.Now + " " + s);
              }
          }
          catch (Exception)
          {

          }
      }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public static void Debug(object obj)
    {
      // If the logging is off return from this method
      if(!DebugEnabled)return;
		
      // If the passed param is null return from this method
      if(obj == null) return;
      String s = obj.ToString();
		
      if(DebugPath == null) return;

      // Unlike Echo, a write failure here throws to the caller.
      using (System.IO.StreamWriter sw = new System.IO.StreamWriter(DebugPath, true))
      {
        sw.WriteLine(DateTime.Now + " " + s);
      }
    }
  }
}
