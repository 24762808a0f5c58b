/*
 * Command-line tool that reads options, opens a text log file named from the account number and
 * current time, connects to the agent service through a SOAP singleton, and writes the version,
 * the account and recent log entries of each type into that file. The static fields carry state
 * between steps, so GetArgs must run before CreateLogFile, and the file must be open before
 * OpenSoapApi, which reports failures into it. Every planned exit goes through AppExit, which
 * closes the file and releases the SOAP instance.
 */
using System;
using IxnoLia.UI.Source;
using IxnoLia.UI.Source.AgentLogs;
using IxnoLia.UI.Source.Utils;
using System.IO;
using System.Net.Sockets;


namespace IxnoLia.GetLogs
{
    class GetLogs
    {
        private const int DefaultNumberOfEvents = 10;
        /// <summary>
        /// Replaced by the -n value; non-numeric text makes Convert.ToInt32 throw while arguments
        /// are parsed, before any log file exists.
        /// </summary>
        private static int _numberOfEvents = DefaultNumberOfEvents;
        /// <summary>
        /// Empty means the name is built by DefaultFileName; a value ending in a slash is treated
        /// as a folder.
        /// </summary>
        private static string _logFileName = "";
        private static StreamWriter _logFile = null;

        private static IAgentServiceApi _api = null;

        /// <summary>
        /// Flushing before Environment.Exit keeps buffered lines from being lost, since the process
        /// ends without unwinding back to Main.
        /// </summary>
        private static void AppExit(int errorCode)
        {
            if (_logFile != null)
            {
                _logFile.Flush();
                _logFile.Close();
                _logFile = null;
            }
            if (_api != null)
            {
                SoapAgentServiceApi.DestroyInstance();
                _api = null;
            }
            Environment.Exit(errorCode);
        }


        private static void OpenSoapApi()
        {
            try
            {
                try
                {
                    // A SocketException on the first attempt gets exactly one retry.
                    _api = SoapAgentServiceApi.GetInstance();
                }
                catch (SocketException)
                {
                    // If the retry also throws, the exception leaves this catch, but the finally
                    // block still runs and exits with code 1 because _api is still null.
                    _api = SoapAgentServiceApi.GetInstance();
                }
                catch (Exception e)
                {
                    _logFile.WriteLine("*** Exception opening SOAP API: " + e.ToString());
                }
            }
            finally
            {
                if (_api == null)
                {
                    _logFile.WriteLine("*** Couldn't access SOAP API. Exiting.");
                    AppExit(1);
                }
            }
        }


        private static void GetArgs(string[] args)
        {
            for (int index = 0; index < args.Length; index++)
            {
                // Lower-casing and turning slashes into dashes lets "/N" and "-n" match alike;
                // option values are read raw from args, so paths keep their slashes.
                string thisArg = args[index].ToLower().Replace("/", "-");
                // The length check means an option given last with no value is ignored rather than
                // failing.
                if ((thisArg == "-dp") && ((index + 1) < args.Length))
                {
                    // This is here only so GetLogs will quietly ignore the option if provided
                    index++;
                }
                else if ((thisArg == "-n") && ((index + 1) < args.Length))
                {
                    index++;
                    _numberOfEvents = Convert.ToInt32(args[index]);
                }
                else if ((thisArg == "-l") && ((index + 1) < args.Length))
                {
                    index++;
                    _logFileName = args[index];
                }
                else if ((thisArg == "-h") || (thisArg == "-?") || (thisArg == "-help") || (thisArg == "--help"))
                {
                    Console.WriteLine("");
                    Console.WriteLine("Usage:");
                    Console.WriteLine("    GetLogs [-n number] [-dp path] [-l logfile]");
                    Console.WriteLine("");
                    Console.WriteLine("Examples:");
                    Console.WriteLine("   GetLogs");
                    Console.WriteLine("       Dump the last " + DefaultNumberOfEvents + " entries of each log type from the database at " + ApplicationInfo.ApplicationDataPath);
                    Console.WriteLine("");
                    Console.WriteLine("   GetLogs -dp c:\\dumps\\acct103 -n 5");
                    Console.WriteLine("       Dump the last 5 entries of each log type from the database at c:\\dumps\\acct103");
                    Console.WriteLine("");
                    Console.WriteLine("Options:");
                    Console.WriteLine("    -n      number is the number of results of each type of event to print");
                    Console.WriteLine("            The default value is " + DefaultNumberOfEvents);
                    Console.WriteLine("    -dp     path is the path where the database and xml files reside");
                    Console.WriteLine("            The default value is " + ApplicationInfo.ApplicationDataPath);
                    Console.WriteLine("    -l      logfile is the file where the log will be written.");
                    Console.WriteLine("            The default value is based on the account number and date: Agent_#####-#####_MM-DD-YYYY_HH-MM.txt");
                    Console.WriteLine("            If logfile ends in a / or \\, the default name is appended.");
                    Console.WriteLine("");
                    Console.WriteLine("GetLogs uses UserPrefs.xml to find the agent version and ConnectionInfo.xml");
                    Console.WriteLine("to find the account number. If these files are not available, the version");
                    Console.WriteLine("will be 'unknown' and the account number will be '00000-00000'.");

                    // Help exits with 0 before any log file is created, so AppExit finds nothing
                    // to close.
                    AppExit(0);
                }
            }
        }

        private static string DefaultFileName(string accountNumber)
        {
            string fileNamePart = LogUtil.FormatDateForFileName(DateTime.Now);

            return "Agent_" + accountNumber + "_" + fileNamePart + ".txt";
        }

        private static StreamWriter CreateLogFile(string accountNumber)
        {
            StreamWriter logFile = null;

            // For example, "-l C:\logs\" with account 12345-67890 becomes
            // "C:\logs\Agent_12345-67890_" plus the formatted time plus ".txt".
            if (_logFileName == "")
            {
                _logFileName = DefaultFileName(accountNumber);
            }
            else if (_logFileName.EndsWith("/") || _logFileName.EndsWith("\\"))
            {
                _logFileName += DefaultFileName(accountNumber);
            }

            try
            {
                logFile = new StreamWriter(_logFileName);
            }
            catch (Exception e)
            {
                Console.WriteLine("*** Unable to open log file " + _logFileName + ": " + e);
                // AppExit ends the process, so a null writer is never returned to Main.
                AppExit(1);
            }

            return logFile;
        }

        static void Main(string[] args)
        {
            GetArgs(args);

            string accountNumber = XmlSettingsUtil.GetAccountNumber();

            _logFile = CreateLogFile(accountNumber);
            // Must follow CreateLogFile because OpenSoapApi writes its errors to _logFile.
            OpenSoapApi();


            // The same writer is shared by LogEvents and LogWriter, so their output is interleaved
            // in call order in one file.
            LogEvents appEvents = new LogEvents(_logFile);
            int exitCode = 0;

            try
            {
                appEvents.ShowVersion();
                appEvents.ShowAccount(accountNumber);
                LogWriter.WriteLogEntries(_api, _logFile, _numberOfEvents);
            }
            catch (Exception e)
            {
                // Any failure while writing turns into exit code 1, and the message goes into the
                // log file instead of the console.
                exitCode = 1;
                _logFile.WriteLine("*** Exception writing the logs: " + e.ToString());
            }
            finally
            {
                // Main always ends the process here, so cleanup runs whether the writing succeeded
                // or not.
                AppExit(exitCode);
            }
        }
    }
}
