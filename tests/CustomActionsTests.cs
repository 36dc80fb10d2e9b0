/*
 * Runs each custom action in this process and checks what it leaves on disk. CreateVsix should put
 * a package on the Desktop only in embedded mode, InstallCustomId should hand the cache settings
 * to the agent's properties file, UnInstallCustomId should leave no agent copy in temp, and
 * ExecuteMongoDbService should create the db folder and the config. Every action goes through Log,
 * which captures its output and checks that it succeeded. The tests change process-wide state
 * (Console.Out, environment variables), which only works because the tests run one at a time.
 */
using System;
using System.IO;
using System.IO.Compression;
using inteGREAT.Web.Installer.CustomActions;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Calls each action as Windows Installer does, with a Session holding the install's properties.
    /// </summary>
    public class CustomActionsTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so this variable is set before every action
        /// below.
        /// </summary>
        public CustomActionsTests()
        {
            // The agent gets APPDIR with a backslash before MR-Agent; the programs the actions start
            // inherit this.
            Environment.SetEnvironmentVariable("MONO_IOMAP", "all");
        }

        /// <summary>
        /// Session.Log writes to standard output, so pointing Console.Out at a StringWriter makes
        /// the returned text the action's whole log.
        /// </summary>
        private static string Log(Func<Session, ActionResult> action, Session session)
        {
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Equal(ActionResult.Success, action(session));
            }
            finally
            {
                // Restored in finally so that a failing action does not leave later tests writing
                // into this dropped writer.
                Console.SetOut(console);
            }
            // TrimEnd drops the newline from the last WriteLine, so this checks that the last
            // logged line is the action's end marker.
            Assert.EndsWith(" : End", log.ToString().TrimEnd());
            return log.ToString();
        }

        [Fact]
        public void CreateVsixLeavesTheFullScopePackageOnTheDesktopOnlyInEmbeddedMode()
        {
            // The name carries ProductVersion 1.2.3. Deleting it first keeps a package left by an
            // earlier run from passing the check below.
            string package = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "fenretor-mr.iGVSO-OnPrem-1.2.3.vsix");
            File.Delete(package);
            var session = new Session();
            session["CONFIGURATIONSTATEFIELDS"] = "Standard";
            session["ComputerName"] = "localhost";
            session["ProductVersion"] = "1.2.3";

            // "Standard" has no Embed in it, so the action logs that embedded mode is off and
            // writes nothing.
            Assert.Contains("Embedded mode is false.", Log(CustomActions.CreateVsix, session));
            Assert.False(File.Exists(package));

            // With Embed in the semicolon-separated list, the same session now yields the package.
            session["CONFIGURATIONSTATEFIELDS"] = "Embed;OAuth";
            Log(CustomActions.CreateVsix, session);
            try
            {
                using (ZipArchive vsix = ZipFile.OpenRead(package))
                using (var manifest = new StreamReader(vsix.GetEntry("extension.vsomanifest").Open()))
                {
                    string text = manifest.ReadToEnd();
                    // The host part of baseUri comes from ComputerName.
                    Assert.Contains("\"baseUri\": \"http://localhost:8028/\"", text);
                    // vso.code shows that the package has the full scope.
                    Assert.Contains("\"vso.code\"", text);
                }
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "TFSExtensionMaker.exe")));
            }
            finally
            {
                File.Delete(package);
            }
        }

        [Fact]
        public void InstallCustomIdPassesTheCacheSettingsAndLeavesOutAnEmptyPassword()
        {
            // A fresh folder keeps a properties file from an earlier run from being read.
            string appDir = Built.NewFolder();
            var session = new Session();
            session["REDISLOCATION"] = "cache";
            session["REDISPORT"] = "6379";
            session["REDISSSL"] = "false";
            session["APPDIR"] = appDir;
            // The action passes APPDIR with "\MR-Agent" added. MONO_IOMAP turns that into a
            // subfolder, so the agent writes its file here.
            string properties = Path.Combine(appDir, "MR-Agent", "MR-Agent.properties");

            Log(CustomActions.InstallCustomId, session);
            // Equal compares the lines in order. REDISPASSWORD was never set and reads as empty,
            // so it is left out, while MRSERVICESWEBSITE=false is added without being set.
            Assert.Equal(new[] { "REDISLOCATION=cache", "REDISPORT=6379", "REDISSSL=false", "APPDIR=" + appDir + "\\MR-Agent", "MRSERVICESWEBSITE=false" }, File.ReadAllLines(properties));

            // Once the password is set, the second run rewrites the file with it.
            session["REDISPASSWORD"] = "secret";
            Log(CustomActions.InstallCustomId, session);
            Assert.Contains("REDISPASSWORD=secret", File.ReadAllLines(properties));
        }

        [Fact]
        public void UnInstallCustomIdRunsTheAgentAndRemovesIt()
        {
            string log = Log(CustomActions.UnInstallCustomId, new Session());
            Assert.Contains("Exe Process ended", log);
            Assert.DoesNotContain("Error", log);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "MR-Agent.exe")));
        }

        [Fact]
        public void ExecuteMongoDbServiceRunsTheServiceSetup()
        {
            string programFiles = Built.NewFolder();
            Directory.CreateDirectory(Path.Combine(programFiles, "MongoDB", "Server", "3.4"));
            // This is process-wide, so it is cleared in finally before other tests run.
            Environment.SetEnvironmentVariable("ProgramW6432", programFiles);
            try
            {
                Log(CustomActions.ExecuteMongoDbService, new Session());
            }
            finally
            {
                Environment.SetEnvironmentVariable("ProgramW6432", null);
            }
            Assert.True(Directory.Exists(Path.Combine(programFiles, "MongoDB", "db")));
            Assert.True(File.Exists(Path.Combine(programFiles, "MongoDB", "Server", "3.4", "mongod.cfg")));
        }
    }
}
