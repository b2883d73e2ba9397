using System;
using System.IO;
using System.Reflection;

namespace BRINOFEN
{
  /// <summary>
  /// Debug log: each call appends one timestamped line to debug.log beside the add-in assembly.
  /// </summary>
  public class mxLogger
  {
    static String logFilepath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "debug.log");

    public static void Info( String message )
    {
      write("INFO", message);
    }

    public static void Error( String message )
    {
      write("ERROR", message);
    }

    static void write( String level, String message )
    {
      File.AppendAllText(logFilepath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + level + "] " + message + Environment.NewLine);
    }
  }
}
