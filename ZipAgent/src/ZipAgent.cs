#region Using directives

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

#endregion

namespace ZipAgent
{
    class ZipAgent
    {
        #region CONSTANTS

        private const string AgentService = "AgentService.exe";
        private const string GetLogs = "GetLogs.exe";
        private const string Zip = "zip.exe";

        //The Microsoft configuration information application exe.
        static readonly string MsInfo = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            @"Microsoft Shared\MsInfo\MsInfo32.exe");

        //The Windows Application Data path, where logs reside.
        static readonly string AppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

        //The Windows Desktop path, where the zip file will be copied.
        static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);

        #endregion

        #region Private Variables

        //Folder where the zip file is created.
        private static string _destinationFolder;

        private static bool _agentServiceRunning;

        #endregion

        #region Private Functions

        //Create a new temporary folder using random names.  Returns the path to the new folder.
        private static string CreateTemporaryFolder()
        {
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            while (Directory.Exists(path))
            {
                path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            }
            Directory.CreateDirectory(path);
            return path;
        }

        private static void RemoveTemporaryFolder()
        {
            try
            {
                Directory.Delete(_destinationFolder, true);
            }
            catch (DirectoryNotFoundException)
            {
                // Don't inspect further; it's apparently already removed.
            }
            finally
            {
                _destinationFolder = null;
            }
        }

        //Check whether the Agent service is running
        private static Process CheckAgentServiceRunning()
        {
            Console.WriteLine("Verifying if agent service is running...");
            if (Process.GetProcesses().Any(p => p.ProcessName == "AgentService"))
            {
                Console.WriteLine("Agent service is running...");
                _agentServiceRunning = true;
            }
            return null;
        }

        private static void StopAgentService(ref Process agentServiceProcess)
        {
            if (agentServiceProcess != null)
            {
                Console.WriteLine("Stopping interactive agent service...");
                try
                {
                    agentServiceProcess.Kill();
                    agentServiceProcess = null;
                }
                catch (InvalidOperationException)
                {
                    /* this can happen if the process already exited by itself */
                }
                catch (Exception e)
                {
                    Console.WriteLine("Exception caught shutting down agent service: " + e);
                }
            }
        }
        /// <summary>
        /// Execute a command and wait for it to complete.
        /// </summary>
        /// <param name="command">The command to execute.</param>
        /// <param name="args">Command line arguments.</param>
        private static void ExecCommand(string command, string args)
        {
            var info = new ProcessStartInfo
            {
                FileName = command,
                Arguments = args,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            var process = Process.Start(info);
            process.WaitForExit();
            process.Close();
        }

        private static void ExecDosCommand(string command)
        {
            ExecCommand("cmd.exe", "/c " + command);
        }

        //Launch the configuration information application and produce a txt file
        //Also, create a text file containing a directory listing
        private static void GatherConfigurationInfo()
        {
            Console.WriteLine("Gathering system configuration information."
                            + "  (This may take a few minutes)...");

            try
            {
                //Create the system info file which will take a while
                ExecCommand(MsInfo, @"/report """ + Path.Combine(_destinationFolder, @"SystemInfo.txt") + @"""");
            }
            catch
            {
                Console.WriteLine("System configuration information is unavailable.");
            }

            //Create a directory listing of all folders and files in the current directory
            //Most importantly for the agent directory, to get dates for local resources
            ExecDosCommand("dir /s >\"" + Path.Combine(_destinationFolder, @"DirListing.txt") + "\"");

            //Create a directory listing of the agent data folder into the temporary folder
            ExecDosCommand("dir /s \"" + Path.Combine(AppData, @"Autonomy\Connected Backup") + "\" "
                         + ">\"" + Path.Combine(_destinationFolder, @"DataDirListing.txt") + "\"");
        }

        //Create a file with detailed version information for each file in the current directory
        private static void GatherVersionInfo()
        {
            Console.WriteLine("Gathering version information...");

            string versionInfoFile = Path.Combine(_destinationFolder, @"VersionInfo.txt");
            string currentFolder = Directory.GetCurrentDirectory();
            using (var writer = new StreamWriter(versionInfoFile))
            {
                string header = string.Format("{0,-52}  {1,-41}  {2,9}  {3,-22}  {4}",
                                              "File Name",
                                              "File Version",
                                              "File Size",
                                              "Date Created",
                                              "Date Modified");
                string separator = new string('-', header.Length);

                //Write a description of each file to the version info file
                writer.WriteLine("Version information from " + currentFolder);
                writer.WriteLine(separator);
                writer.WriteLine(header);
                writer.WriteLine(separator);

                foreach (string filename in Directory.EnumerateFiles(currentFolder))
                {
                    var fi = new FileInfo(filename);

                    if ((fi.Extension == ".exe") || (fi.Extension == ".dll"))
                    {
                        FileVersionInfo vi = FileVersionInfo.GetVersionInfo(filename);

                        //When no version info is known, leave blank
                        string fileVersion = "";
                        if (vi.FileVersion != null)
                        {
                            fileVersion = vi.FileVersion;
                        }

                        writer.WriteLine(string.Format("{0,-52}  {1,-41}  {2,9}  {3,-22}  {4}",
                                                       fi.Name,
                                                       fileVersion,
                                                       fi.Length,
                                                       fi.CreationTime,
                                                       fi.LastWriteTime));
                    }
                }
            }
        }

        //Launch the GetLogs.exe utility to get local logs
        private static void GatherAgentHistory()
        {
            if (_agentServiceRunning)
            {
                ExecCommand(GetLogs, "-l " + _destinationFolder + Path.DirectorySeparatorChar);
            }
        }

        /// <summary>
        /// Generate a zipfile containing data from all of the different sources.
        /// </summary>
        /// <returns>The zipfile name.</returns>
        private static string GenerateZipFileName()
        {
            string zipName = Path.Combine(_destinationFolder, "AgentZip.zip");

            string[] agentLogFiles = Directory.GetFiles(_destinationFolder, "Agent_*.txt");
            if (agentLogFiles.Length > 0)
            {
                zipName = agentLogFiles[0].Substring(0, agentLogFiles[0].Length - ".txt".Length) + ".zip";
            }
            return zipName;
        }

        /// <summary>
        /// Generate a compressed zipfile containing data from all of the different sources:
        /// the destination folder, and the current folder.
        /// </summary>
        private static void GenerateZipFile(string zipName)
        {
            Console.WriteLine("Compressing agent files...");

            string quotedZipName = "\"" + zipName + "\"";

            //Zip the agent exe's without recursing directories
            string exeZipArgs = "-S9r " + quotedZipName + " * -x *.exe *.dll help\\* *.sys *.msi";
            ExecCommand(Zip, exeZipArgs);

            //Zip the agent data directories with recursion (everything under AppData)
            //Filter out logs if the service is running using GetLogs
            string dataZipArgs;
            if (_agentServiceRunning)
            {
                dataZipArgs = "-S9r " + quotedZipName + " \"" + AppData + @"\Autonomy\Connected Backup\*"
                    + "\" -x *\\sqlite*.*";
            }
            else
            {
                dataZipArgs = "-S9r " + quotedZipName + " \"" + AppData + @"\Autonomy\Connected Backup\*" + "\"";
            }
            ExecCommand(Zip, dataZipArgs);

            //Zip the destination temporary folder containing the logs data
            var tempZipArgs = "-S9rj " + quotedZipName + " \"" + _destinationFolder + "\\*\"";
            ExecCommand(Zip, tempZipArgs);

            //Move the zip file to the desktop
            ExecDosCommand("move /y " + quotedZipName + " \"" + Desktop + "\"");
        }

        #endregion

        #region Main

        static void Main()
        {
            Process agentServiceProcess = null;

            try
            {
                _destinationFolder = CreateTemporaryFolder();

                //Check whether the agent service is running
                agentServiceProcess = CheckAgentServiceRunning();

                //Create the system configuration information file and directory listing
                GatherConfigurationInfo();

                //Create the version information file
                GatherVersionInfo();

                //Get the agent's logs information
                GatherAgentHistory();

                //Shut down the agent service if we started it
                StopAgentService(ref agentServiceProcess);

                //Generate the zipped archive file
                string zipName = GenerateZipFileName();

                GenerateZipFile(zipName);

                //Remove the temporary folder containing the history files
                RemoveTemporaryFolder();
            }
            catch (Exception e)
            {
                Console.WriteLine("*** ZipAgent cannot continue... exception " + e);
            }
            finally
            {
                // If, for some reason we couldn't stop this process, try one more time.
                StopAgentService(ref agentServiceProcess);
                if (_destinationFolder != null)
                {
                    RemoveTemporaryFolder();
                }
            }
        }

        #endregion
    }
}
