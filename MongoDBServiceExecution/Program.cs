/*
 * Sets up and starts a local MongoDB Windows service, proceeding only when the process passes an
 * admin check. When the check passes, it creates db and log folders under the 64-bit Program Files
 * MongoDB folder and writes an embedded mongod.cfg if none exists. It then extracts an embedded
 * mongo.bat into a fresh temp folder, runs it elevated with the Program Files path as its
 * argument, and waits for it to finish. Last, it starts a service named MongoDB if it exists and
 * is stopped or stopping.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Security;
using System.ServiceProcess;

namespace MongoDBServiceExecution
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            if (EnforceAdminPrivilegesWorkaround())
            {
                var serviceFound = false;
                // %ProgramW6432% is the 64-bit Program Files folder; ExpandEnvironmentVariables
                // leaves the text unchanged if the variable is undefined.
                var envProgramFilesPath = Environment.ExpandEnvironmentVariables("%ProgramW6432%");
                var mongoPath = envProgramFilesPath + "\\MongoDB";
                var serviceName = "MongoDB";

                // The db and log folders are created only when the MongoDB folder already exists;
                // CreateDirectory does nothing for folders already present.
                if (Directory.Exists(mongoPath))
                {
                    Directory.CreateDirectory(mongoPath + "\\db");
                    Directory.CreateDirectory(mongoPath + "\\log");
                }

                var assembly = Assembly.GetExecutingAssembly();
                var mongoConfigResource = "MongoDBServiceExecution.mongod.cfg";
                var mongoConfigPath = mongoPath + "\\Server\\3.4\\mongod.cfg";
                FileInfo mongoConfig = new System.IO.FileInfo(mongoConfigPath);

                // An existing mongod.cfg is never overwritten, so local edits survive later runs.
                if (mongoConfig.Exists == false)
                {
                    // The manifest name combines the project's default namespace with the file
                    // name; the call returns null when no such resource is embedded, and then no
                    // file is written.
                    using (Stream resource = assembly.GetManifestResourceStream(mongoConfigResource))
                    {
                        if (resource != null)
                        {
                            // The Server\3.4 folder may not exist yet.
                            Directory.CreateDirectory(mongoConfig.DirectoryName);
                            using (Stream file = File.Create(mongoConfigPath))
                            {
                                resource.Seek(0, SeekOrigin.Begin);
                                resource.CopyTo(file);
                            }
                        }
                    }
                }
                var mongoBatchResource = "MongoDBServiceExecution.mongo.bat";
                var tempPath = Path.GetTempPath();
                // A random subfolder gives each run its own empty folder, so FileMode.CreateNew
                // below does not fail on a mongo.bat left by an earlier run.
                var mongoBatchDirectory = Path.Combine(tempPath, Path.GetRandomFileName());
                Directory.CreateDirectory(mongoBatchDirectory);
                var mongoBatchPath = Path.Combine(mongoBatchDirectory, "mongo.bat");

                Stream batchFile = null;
                try
                {
                    using (Stream resource = assembly.GetManifestResourceStream(mongoBatchResource))
                    {
                        if (resource != null)
                        {
                            // FileShare.Read lets the batch process read the file while this
                            // stream stays open until the finally block.
                            batchFile = new FileStream(mongoBatchPath, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
                            resource.Seek(0, SeekOrigin.Begin);
                            resource.CopyTo(batchFile);
                            // The data is flushed so the whole script is on disk before the batch
                            // process starts.
                            batchFile.Flush();
                        }
                    }
                    var process = new Process();
                    process.StartInfo.Arguments = envProgramFilesPath;
                    process.StartInfo.FileName = mongoBatchPath;
                    // The runas verb asks Windows to start the batch elevated.
                    process.StartInfo.Verb = "runas";

                    process.Start();
                    // Waiting lets the service lookup below see any service the batch created or
                    // changed.
                    process.WaitForExit();
                }
                finally
                {
                    if (batchFile != null)
                    {
                        batchFile.Dispose();
                    }
                }

                // Every service is listed and matched by name because the service may not exist,
                // and querying the status of a missing service throws.
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (service.ServiceName == serviceName)
                    {
                        serviceFound = true;
                    }
                }

                // A service in any other state, such as Running or StartPending, is left as it is.
                if (serviceFound)
                {
                    ServiceController ctrl = new ServiceController(serviceName);

                    // A service in StopPending is waited on until it has stopped, then sent Start.
                    if (ctrl.Status.Equals(ServiceControllerStatus.Stopped) ||
                        ctrl.Status.Equals(ServiceControllerStatus.StopPending))
                    {
                        ctrl.WaitForStatus(ServiceControllerStatus.Stopped);
                        ctrl.Start();
                    }
                }
            }
            else
            {
                MessageBox.Show("Please run as administrator", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// Returns true when HKLM Winlogon opens for writing. On SecurityException it shows a
        /// message and exits the process with code 1. Any other exception shows its message and
        /// returns false, which makes Main show its own error.
        /// </summary>
        private static bool EnforceAdminPrivilegesWorkaround()
        {
            Microsoft.Win32.RegistryKey key;
            const string keyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\"; //requires admin privs
            try
            {
                // quick/Dirty OS bit detect:
                if (Environment.Is64BitOperatingSystem)
                    key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry64);
                else // 32 BIT
                    key = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine,
                        Microsoft.Win32.RegistryView.Registry32);
                // Opening HKLM Winlogon for writing throws SecurityException unless the process is
                // elevated, so reaching the next line is the admin check. The returned key is not
                // otherwise used, and both keys are closed.
                using (key)
                using (key.OpenSubKey(keyName, true))
                {
                    return true;
                }

            }
            catch (SecurityException)
            {
                MessageBox.Show("Please run as administrator");
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
            return false;
        }
    }
}
