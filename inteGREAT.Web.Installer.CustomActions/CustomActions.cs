/*
 * Installer custom actions that each take an executable embedded in this assembly, write it to the
 * temp folder, run it and wait for it to exit. CreateVsix runs one of two extension maker builds,
 * chosen from the configuration fields. InstallCustomId runs the embedded agent with install
 * arguments, UnInstallCustomId runs it with removal arguments, and ExecuteMongoDbService runs a
 * MongoDB service helper. All but the last delete the temp copy afterwards. Inside each action's
 * try block, errors are logged and swallowed, and the action still reports success. The private
 * helpers run a command whose exit handler removes two Mongo files from InstalledLocation, and
 * they escape quotes in installer property values.
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace inteGREAT.Web.Installer.CustomActions
{
    public class CustomActions
    {
        #region Private Constants

        /// <summary>
        /// Batch and config file names that Process_Exited joins to InstalledLocation and deletes
        /// once a command exits with code 0.
        /// </summary>
        private const string CONST_MONGO_BATCH_FILE_NAME = "cfg.bat";

        private const string CONST_MONGO_CONFIG_FILE_NAME = "mongod.cfg";

        private const string CONST_PROGRAM_FILES = "[Program Files]";

        private const string CONST_MR_AGENT_EXE = "MR-Agent.exe";

        private const string CONST_MR_AGENT_DIR_PATH = "\\MR-Agent";

        /// <summary>
        /// Values passed to the extension maker's --scope switch. Full is chosen when the
        /// configuration fields mention an access token or OAuth, and less is chosen otherwise.
        /// </summary>
        private const string CONST_FULL_SCOPE = "full";

        private const string CONST_LESS_SCOPE = "less";

        /// <summary>
        /// Manifest resource names of the two embedded extension maker builds. CreateVsix picks one
        /// with the same flag it uses for the scope, so the scope argument and the binary it runs
        /// always agree.
        /// </summary>
        private const string CONST_FULL_SCOPE_EXTENSION_MAKER = "inteGREAT.Web.Installer.CustomActions.ExtensionMaker.FullScopes.TFSExtensionMaker.exe";

        private const string CONST_LESS_SCOPE_EXTENSION_MAKER = "inteGREAT.Web.Installer.CustomActions.ExtensionMaker.LessScopes.TFSExtensionMaker.exe";
            #endregion Private Constants

        #region Public Static Variables

        /// <summary>
        /// Defines the Installed Location
        /// </summary>
        public static string InstalledLocation { get; set; }

        #endregion Public Static Variables

        #region Public Static Methods

        /// <summary>
        /// Method to Create Vsix File
        /// </summary>
        [CustomAction]
        public static ActionResult CreateVsix(Session session)
        {
            session.Log("CustomActions.CreateVsix : Start");

            string configurationFields = session["CONFIGURATIONSTATEFIELDS"];
            // Lower-casing makes the keyword checks below case-insensitive, so Embed, EMBED and
            // embed all turn the build on.
            configurationFields = configurationFields.ToLower();
            if (!string.IsNullOrEmpty(configurationFields) && configurationFields.Contains("embed"))
            {
                // Full scopes need embed, checked above, plus accesstoken or oauth anywhere in the
                // text. Matching is by substring, so embed;oauth gives full and embed;basic gives
                // less.
                bool isFullScopes = (!string.IsNullOrEmpty(configurationFields)
                                     && (configurationFields.Contains("accesstoken")
                                         || configurationFields.Contains("oauth")));
                try
                {
                    string build_path = "http://" + session["ComputerName"] + ":8028/";
                    // Both scope builds are written under this one fixed temp name, so only one
                    // can be on disk at a time.
                    string exe_path = Path.Combine(Path.GetTempPath(), "TFSExtensionMaker.exe");
                    // The extension maker is told to write its output to the Desktop folder of the
                    // account this action runs under.
                    string desktop_path = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                    string scope = isFullScopes ? CONST_FULL_SCOPE : CONST_LESS_SCOPE;
                    string product_version = session["ProductVersion"];

                    session.Log("exe File Path: " + exe_path);

                    // A leftover copy from an earlier run is removed first. If the file is locked,
                    // the delete throws and the catch below ends the action without building
                    // anything.
                    if (System.IO.File.Exists(exe_path))
                    {
                        session.Log("Exe file exists.");
                        System.IO.File.Delete(exe_path);
                        session.Log("Exe file deleted.");
                    }
                    var _assembly = Assembly.GetExecutingAssembly();
                    string Resource_Name = isFullScopes ? CONST_FULL_SCOPE_EXTENSION_MAKER : CONST_LESS_SCOPE_EXTENSION_MAKER;

                    // If the resource name matches nothing, the stream is null and no file is
                    // written. Process.Start below then has no file to run, and the exception it
                    // throws is logged by the catch.
                    using (var _imageStream = _assembly.GetManifestResourceStream(Resource_Name))
                    {
                        session.Log("Resource Found.");
                        if (_imageStream != null)
                        {
                            session.Log("Embedded resource is not null");
                            using (var _fileStream = System.IO.File.Create(exe_path))
                            {
                                session.Log("Copy starting.");
                                // Rewinding makes sure the copy starts from the first byte of the
                                // resource.
                                _imageStream.Seek(0, SeekOrigin.Begin);
                                _imageStream.CopyTo(_fileStream);
                                session.Log("Copy success");
                            }
                        }
                    }

                    session.Log("Exe Process starting");
                    ProcessStartInfo start = new ProcessStartInfo(exe_path);
                    string parameters = "--baseuri " + build_path + " --out \"" + desktop_path + "\" --version " + product_version + " --scope " + scope;
                    start.Arguments = parameters;

                    session.Log("build path is: " + build_path);
                    session.Log("desktop path is: " + desktop_path);
                    session.Log("product version is: " + product_version);
                    session.Log("scope for extension is: " + scope);
                    Process process = Process.Start(start);
                    session.Log("Exe Process started");
                    if (process != null)
                    {
                        // Blocking until the extension maker exits keeps the temp copy from being
                        // deleted while it runs. The exit code is not read, so a failed build
                        // still ends in success.
                        process.WaitForExit();
                    }
                    session.Log("Exe Process ended");

                    if (System.IO.File.Exists(exe_path))
                    {
                        session.Log("Exe file exists after process.");
                        System.IO.File.Delete(exe_path);
                        session.Log("Exe file deleted after process.");
                    }
                }
                catch (Exception exception)
                {
                    session.Log("CustomActions.CreateVsix : Error");
                    session.Log(exception.Message);
                }
            }
            else
                session.Log("Embedded mode is false.");
            session.Log("CustomActions.CreateVsix : End");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult InstallCustomId(Session session)
        {
            session.Log("CustomActions.InstallCustomId : Start");
            try
            {

                // Redis settings are read from installer properties and forwarded to the agent.
                // The only change is the quote escaping applied when the arguments are built.
                string RedisLocation = session["REDISLOCATION"];
                string RedisPort = session["REDISPORT"];
                string RedisPassword = session["REDISPASSWORD"];
                string RedisSSL = session["REDISSSL"];
                string exe_path = Path.Combine(Path.GetTempPath(), CONST_MR_AGENT_EXE);
                // Plain concatenation places the agent under APPDIR. For example, APPDIR C:\App
                // gives C:\App\MR-Agent.
                string location = session["APPDIR"] + CONST_MR_AGENT_DIR_PATH;

                session.Log("exe File Path: " + exe_path);

                if (System.IO.File.Exists(exe_path))
                {
                    session.Log("Exe file exists.");
                    System.IO.File.Delete(exe_path);
                    session.Log("Exe file deleted.");
                }

                var _assembly = Assembly.GetExecutingAssembly();
                // Both InstallCustomId and UnInstallCustomId unpack this same embedded agent to
                // the same temp path.
                string Resource_Name = "inteGREAT.Web.Installer.CustomActions.MR-Agent.exe";

                using (var _imageStream = _assembly.GetManifestResourceStream(Resource_Name))
                {
                    session.Log("Resource Found.");
                    if (_imageStream != null)
                    {
                        session.Log("Embedded resource is not null");
                        using (var _fileStream = System.IO.File.Create(exe_path))
                        {
                            session.Log("Copy starting.");
                            _imageStream.Seek(0, SeekOrigin.Begin);
                            _imageStream.CopyTo(_fileStream);
                            session.Log("Copy success");
                        }
                    }
                }

                session.Log("Exe Process starting");
                ProcessStartInfo start = new ProcessStartInfo(exe_path);

                // When the password is empty, REDISPASSWORD is left off the command line entirely
                // instead of being passed as an empty quoted value. Apart from that, the two
                // argument strings are identical, so an edit to one belongs in both.
                if (String.IsNullOrEmpty(RedisPassword))
                {
                    // Each value is wrapped in double quotes after EscapeMsiValue doubles any
                    // quotes inside it. For example, a location host"x becomes
                    // REDISLOCATION="host""x". MRSERVICESWEBSITE is always passed as false.
                    start.Arguments = "/exenoui /i // /qn REDISLOCATION=\""
                                      + EscapeMsiValue(RedisLocation)
                                      + "\" "
                                      + "REDISPORT=\""
                                      + EscapeMsiValue(RedisPort)
                                      + "\" "
                                      + "REDISSSL=\""
                                      + EscapeMsiValue(RedisSSL)
                                      + "\" "
                                      + "APPDIR=\""
                                      + EscapeMsiValue(location)
                                      + "\" "
                                      + "MRSERVICESWEBSITE=\"false\" ";
                }
                else
                {
                    start.Arguments = "/exenoui /i // /qn REDISLOCATION=\""
                                      + EscapeMsiValue(RedisLocation)
                                      + "\" "
                                      + "REDISPORT=\""
                                      + EscapeMsiValue(RedisPort)
                                      + "\" "
                                      + "REDISPASSWORD=\""
                                      + EscapeMsiValue(RedisPassword)
                                      + "\" "
                                      + "REDISSSL=\""
                                      + EscapeMsiValue(RedisSSL)
                                      + "\" "
                                      + "APPDIR=\""
                                      + EscapeMsiValue(location)
                                      + "\" "
                                      + "MRSERVICESWEBSITE=\"false\" ";
                }
                // The action waits for the agent so the temp copy can be deleted afterwards. The
                // agent's exit code is not read, so a failed agent install still lets this action
                // succeed.
                Process process = Process.Start(start);
                session.Log("Exe Process started");
                if (process != null)
                {
                    process.WaitForExit();
                }
                session.Log("Exe Process ended");

                if (System.IO.File.Exists(exe_path))
                {
                    session.Log("Exe file exists after process.");
                    System.IO.File.Delete(exe_path);
                    session.Log("Exe file deleted after process.");
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomActions.InstallCustomId : Error");
                session.Log(exception.Message);
            }
            session.Log("CustomActions.InstallCustomId : End");
            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult UnInstallCustomId(Session session)
        {
            session.Log("CustomActions.UnInstallCustomId : Start");
            try
            {
                string temp_path = Path.GetTempPath();
                // Removal needs the agent binary again, so it is unpacked once more under the same
                // temp name that InstallCustomId uses.
                string exe_path = Path.Combine(temp_path, CONST_MR_AGENT_EXE);
                session.Log("exe File Path: " + exe_path);

                if (System.IO.File.Exists(exe_path))
                {
                    session.Log("Exe file exists.");
                    System.IO.File.Delete(exe_path);
                    session.Log("Exe file deleted.");
                }

                var _assembly = Assembly.GetExecutingAssembly();
                string Resource_Name = "inteGREAT.Web.Installer.CustomActions.MR-Agent.exe";

                using (var _imageStream = _assembly.GetManifestResourceStream(Resource_Name))
                {
                    session.Log("Resource Found.");
                    if (_imageStream != null)
                    {
                        session.Log("Embedded resource is not null");
                        using (var _fileStream = System.IO.File.Create(exe_path))
                        {
                            session.Log("Copy starting.");
                            _imageStream.Seek(0, SeekOrigin.Begin);
                            _imageStream.CopyTo(_fileStream);
                            session.Log("Copy success");
                        }
                    }
                }

                session.Log("Exe Process starting");
                // The agent runs with /x in place of /i and without properties, from the temp
                // folder. The runas verb asks the shell to start it elevated.
                var startinfo = new ProcessStartInfo(exe_path) { WorkingDirectory = temp_path, Arguments = "/exenoui /x // /qn", Verb = "runas" };
                Process process = Process.Start(startinfo);
                session.Log("Exe Process started");
                if (process != null)
                {
                    process.WaitForExit();
                }
                session.Log("Exe Process ended");

                if (System.IO.File.Exists(exe_path))
                {
                    session.Log("Exe file exists after process.");
                    System.IO.File.Delete(exe_path);
                    session.Log("Exe file deleted after process.");
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomActions.UnInstallCustomId : Error");
                session.Log(exception.Message);
            }
            session.Log("CustomActions.UnInstallCustomId : End");
            return ActionResult.Success;
        }

        /// <summary>
        /// Execute MongoDbService
        /// </summary>
        [CustomAction]
        public static ActionResult ExecuteMongoDbService(Session session)
        {
            session.Log("CustomActions.ExecuteMongoDbService : Start");
            try
            {
                if (session != null)
                {
                    // Unlike the other actions, this one leaves its copy in the temp folder after
                    // the run. The next call deletes it before unpacking again.
                    string exe_path = Path.Combine(Path.GetTempPath(), "MongoDBServiceExecution.exe");
                    session.Log("exe File Path: " + exe_path);

                    if (System.IO.File.Exists(exe_path))
                    {
                        session.Log("Exe file exists.");
                        System.IO.File.Delete(exe_path);
                        session.Log("Exe file deleted.");
                    }

                    var _assembly = Assembly.GetExecutingAssembly();
                    string Resource_Name = "inteGREAT.Web.Installer.CustomActions.MongoDBServiceExecution.exe";
                    session.Log(Resource_Name);
                    using (var _imageStream = _assembly.GetManifestResourceStream(Resource_Name))
                    {
                        session.Log("Resource Found.");
                        if (_imageStream != null)
                        {
                            session.Log("Embedded resource is not null");
                            using (var _fileStream = System.IO.File.Create(exe_path))
                            {
                                session.Log("Copy starting.");
                                _imageStream.Seek(0, SeekOrigin.Begin);
                                _imageStream.CopyTo(_fileStream);
                                session.Log("Copy success");
                            }
                        }
                    }

                    session.Log("Exe Process starting");
                    ProcessStartInfo start = new ProcessStartInfo(exe_path);
                    // The helper is started with no arguments, and the action waits for it to exit
                    // before returning.
                    Process process = Process.Start(start);
                    session.Log("Exe Process started");
                    if (process != null)
                    {
                        process.WaitForExit();
                    }
                    session.Log("Exe Process ended");
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomActions.ExecuteMongoDbService : Error");
                session.Log(exception.Message);
            }
            session.Log("CustomActions.ExecuteMongoDbService : End");
            return ActionResult.Success;
        }
        #endregion Public Static Methods

        #region Private Static Methods

        /// <summary>
        /// Method to Execute Command
        /// </summary>
        private static void ExecuteCommand(string command, Session session)
        {
            session.Log("CustomActions.ExecuteCommand : Start");
            session.Log("CustomActions.ExecuteCommand Command: " + command);
            try
            {
                // The whole command string is treated as the file to run and not as a shell line,
                // because UseShellExecute is false and no Arguments are set. CreateNoWindow hides
                // its console window.
                ProcessStartInfo start = new ProcessStartInfo(command);
                start.CreateNoWindow = true;
                start.UseShellExecute = false;
                session.Log("Exe Process Before start");
                Process mongoDBInstallProcess = new Process();
                mongoDBInstallProcess.StartInfo = start;
                // Process_Exited is attached before Start, so the handler is in place for the
                // whole life of the process.
                mongoDBInstallProcess.Exited += Process_Exited;
                mongoDBInstallProcess.Start();
                session.Log("Exe Process After start");
                if (mongoDBInstallProcess != null)
                {
                    mongoDBInstallProcess.WaitForExit();
                    // ExitCode is read only after WaitForExit returns. Close then releases the
                    // process resources, so ExitCode cannot be read after this point.
                    int exitCode = mongoDBInstallProcess.ExitCode;
                    session.Log("ExitCode: " + exitCode.ToString(), new object[] { "ExecuteCommand" });
                    mongoDBInstallProcess.Close();
                    session.Log("Exe Process After End");
                }
            }
            catch (Exception exception)
            {
                session.Log("CustomActions.ExecuteCommand : Error");
                session.Log(exception.Message);
            }
            session.Log("CustomActions.ExecuteCommand : End");
        }

        /// <summary>
        /// Method to Process Exited
        /// </summary>
        private static void Process_Exited(object sender, EventArgs e)
        {
            // Only senders that are a Process are handled. The Mongo files are deleted only after
            // an exit with code 0 and only when InstalledLocation is non-empty, so an unset
            // location deletes nothing.
            if (sender is Process)
            {
                Process mongoDBInstallProcess = sender as Process;
                if (mongoDBInstallProcess.HasExited && mongoDBInstallProcess.ExitCode == 0
                    && !String.IsNullOrEmpty(InstalledLocation))
                {
                    // Example: InstalledLocation D:\Mongo gives D:\Mongo\cfg.bat and
                    // D:\Mongo\mongod.cfg. File.Delete does nothing when the file is absent but
                    // throws if the folder itself is missing.
                    string configFilePath = Path.Combine(InstalledLocation, CONST_MONGO_BATCH_FILE_NAME);
                    string mongoCfgFilePath = Path.Combine(InstalledLocation, CONST_MONGO_CONFIG_FILE_NAME);
                    File.Delete(configFilePath);
                    File.Delete(mongoCfgFilePath);
                }
            }
        }

        /// <summary>
        /// Method to escape a value placed inside a quoted installer property
        /// </summary>
        private static string EscapeMsiValue(string value)
        {
            // Null is returned unchanged. The callers append it with +, which treats null as an
            // empty string, so an unset property becomes an empty quoted value such as
            // REDISPORT="".
            if (value == null)
            {
                return value;
            }
            // Doubling each double quote keeps it inside the surrounding quoted value. For
            // example, a"b becomes a""b, which is then written as "a""b".
            return value.Replace("\"", "\"\"");
        }

        #endregion Private Static Methods
    }
}
