/*
 * Appends timestamped lines to a file whose name can be set at construction or later. An empty
 * name makes both logging and deletion do nothing. File errors are caught and only reported on the
 * console.
 */
namespace Evritor.WESU;

using System;
using System.IO;

// A simple logfile object.
internal class WESULogging
{
    private string _sLogFileName = "";
    public WESULogging(string sLogFileName = "") { _sLogFileName = sLogFileName; }
    public void SetLogfile(string sLogFileName) { _sLogFileName = sLogFileName; }
    public void Log(string sMessage)
    {
        try
        {
            if (_sLogFileName.Length > 0)
            {
                DateTime dt = DateTime.Now;
                string sTimeStamp = dt.ToString("yyyy/MM/dd HH:mm:ss");
                // remove all line feeds from messages
                sMessage= sMessage.Replace("\n", "");
                string sLogLine = sTimeStamp + " " + sMessage;
                File.AppendAllText(_sLogFileName, sLogLine + "\n");
            }
        }
        catch { Console.WriteLine("Exception in WESULogging::Log"); }

    }

    public void DeleteLogFile()
    {
        try
        {
            if (_sLogFileName.Length > 0) { File.Delete(_sLogFileName); }
        }
        catch { Console.WriteLine("Exception in WESULogging::DeleteLogFile"); }
    }
}
