/*
 * Runs a command-line OPOS scanner firmware update and returns its outcome as the process exit
 * code. Main parses the options, opens an appending log, deletes the scanner's PRF statistics file
 * and then calls BeginUpdateProcedure. That method snapshots the scanner's registry key, drives
 * UpdateController through connect, version check, update, reconnect and version comparison, and
 * then restores the key. Log and LogException share the static LogFile, so anything logged before
 * Main opens it reaches only the console.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using System.IO;
using System.Threading;
using System.Diagnostics;
using OposScanner_CCO;
using OPOSCONSTANTSLib;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using System.Reflection;

namespace ELDEVIK
{
  public enum UpdateStates
  {
    Disconnected,
    Connected,
    Updating,
    Error
  }

  class Program
  {
    /// <summary>
    /// Null until Main opens it after argument parsing, which is why both logging methods check it
    /// before writing.
    /// </summary>
    static StreamWriter LogFile;

    static void LogException(Exception e)
    {
      // Walks the InnerException chain, writing each message from the outermost exception inward.
      while (e != null)
      {
        if (LogFile != null)
          LogFile.WriteLine(e.Message);

        Console.WriteLine(e.Message);
        e = e.InnerException;
      }
    }

    static void Log(string s)
    {
      if (LogFile != null)
        LogFile.WriteLine(s);

      Console.WriteLine(s);
    }

    /// <summary>
    /// Reads the ServiceOPOS value, uses it as a second key path under LocalMachine, and appends
    /// the scanner name and ".PRF" to its StatsFile value with no separator added. For example,
    /// "C:\Stats\" and scanner "X" give "C:\Stats\X.PRF". Any failure, such as a missing key, is
    /// swallowed and the initial empty result is returned.
    /// </summary>
    private static string PRFFileName(Options options)
    {
      string valueResult = "";

      RegistryKey regKey = null;
      try
      {
        regKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\OLEforRetail\ServiceOPOS");
        string serviceOPOSDir = regKey.GetValue("ServiceOPOS").ToString();
        regKey.Close();
        regKey = null;

        regKey = Registry.LocalMachine.OpenSubKey(serviceOPOSDir);
        string prfPath = regKey.GetValue("StatsFile").ToString();
        regKey.Close();

        valueResult = prfPath + options.ScannerName + ".PRF";
      }
      catch(Exception)
      { }
      return valueResult;
    }

    private static int BeginUpdateProcedure(Options options)
    {
      int returnValue = Int32.MinValue;
      string scannerRegLocation = @"SOFTWARE\OLEForRetail\ServiceOPOS\SCANNER\" + options.ScannerName;

      // If we are leaving the scanner enabled, we need to back up the registry entry that disables the scanner on close and
      // release.
      SaveRestoreRegistry regSnapshot = new SaveRestoreRegistry(scannerRegLocation);
      // Taken before the optional write below, so the Restore at the end of the procedure puts
      // back the original DisableOnReleaseAndClose value.
      regSnapshot.Save();

      if (options.LeaveEnabled)
      {
        RegistryKey reg = Registry.LocalMachine.OpenSubKey(scannerRegLocation, true);
        reg.SetValue("DisableOnReleaseAndClose", "0");
        reg.Close();
      }

      UpdateController uc = new UpdateController(options);
      uc.Log += new UpdateModel.StatusMessage(uc_Message);

      // Connect to the scanner.
      if (uc.ConnectToScanner(options))
      {
        // Get the version numbers and dump to log.
        Dictionary<string, string> preVersions = uc.GetScannerDetails(options);
        PrintDict(preVersions);

        if (uc.IsCorrectScanner(options))
        {
          if (options.HasHostDownloadFile())
          {
            returnValue = uc.UpdateScanner(options);
            uc.DisconnectFromScanner(options);
            Log("Waiting for scanners to reset and come back online. (" + options.TimeoutDelay + " seconds)");
            // TimeoutDelay is in seconds, so 30 becomes a 30000 ms sleep before reconnecting.
            Thread.Sleep(options.TimeoutDelay * 1000);

            // Versions are compared only when the update reported 0 or OPOS_SUE_UF_COMPLETE and
            // the reconnect succeeds. If the update returns any other code, that code is the
            // result. A failed reconnect leaves the update's own code in place.
            if ((returnValue == 0 || returnValue == (int)OPOS_Constants.OPOS_SUE_UF_COMPLETE) && uc.ConnectToScanner(options))
            {
              Dictionary<string, string> postVersions = uc.GetScannerDetails(options);
              PrintDict(postVersions);
              if (!uc.AreScannerVersionsDifferent(preVersions, postVersions))
              {
                Log("SCANNER FIRMWARE EC LEVEL AND CONFIGURATION FILE NAME PRE AND POST ARE IDENTICAL.");
                returnValue = -2;
              }
              else
              {
                Log("SCANNER UPDATED SUCCESSFULLY.");
                returnValue = 0;
              }
            }
          }
          else
          {
            // With no download file, the run only logs the scanner details and counts as success.
            returnValue = 0;
          }
        }
        else
        {
          Log("Scanner Model Is Incorrect for Firmware Update.");
          returnValue = -3;
        }
      }
      else
      {
        returnValue = -4;
      }

      // With LeaveEnabled the connection is left open, so the scanner stays enabled after exit.
      if(!options.LeaveEnabled)
        uc.DisconnectFromScanner(options);

      regSnapshot.Restore();
      return returnValue;
    }

    private static void PrintDict(Dictionary<string, string> dict)
    {
      foreach(KeyValuePair<string, string> kvp in dict)
      {
        Log(kvp.Key + " : " + kvp.Value);
      }
    }

    static void uc_Message(string message)
    {
      Log(message);
    }

    static int Main(string[] args)
    {
      Options options = new Options();
      Parser parser; 
      bool retVal;
      ParserResult<Options> result = null;

      try
      {
        parser = new Parser();
        result = parser.ParseArguments(() => options, args);
        // Any result other than Parsed, or a request to list options, prints usage and exits with
        // -1.
        retVal = result.Tag == ParserResultType.Parsed;
        if (!retVal || options.ListOptions)
        {
          Log(options.GetUsage(result));
          return -1;
        }
      }
      catch (Exception e)
      {
        LogException(e);
        Log(options.GetUsage(result));
        return -1;
      }

      if (!options.HasLogFileName())
      {
        options.LogFileName = "ELDEVIK.log";
      }

      // Opens in append mode with ReadWrite sharing, so earlier runs are kept and other readers
      // can open the file. AutoFlush writes each line out at once.
      LogFile = new StreamWriter(File.Open(options.LogFileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
      LogFile.AutoFlush = true;
      Log("\r\n");
      Log(System.Reflection.Assembly.GetEntryAssembly().FullName);
      Log("Start: " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString()); 

      // The following fragment will delete the PRF for this scanner.  This needs to
      // be done to ensure that the scanner will update its firmware.
      string path = PRFFileName(options);
      if (File.Exists(path))
        File.Delete(path);

      int returnValue = BeginUpdateProcedure(options);

      Log("Finish: " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
      Log("\r\n");

      // Ends every running process with this name before the log is closed and the result code is
      // returned.
      foreach(Process proc in Process.GetProcessesByName("SingleCableSpliter"))
      {
        proc.Kill();
      }
      LogFile.Close();
      return returnValue;
    }
  }
}
