/*
 * Runs the built MongoDBServiceExecution.exe through mono three times, each time with ProgramW6432
 * pointing at a fresh folder. The first run must create MongoDB\db and MongoDB\log and write the
 * exe's embedded mongod.cfg into Server\3.4. The second must leave a config that already exists
 * untouched. The third checks that the config is written even when no MongoDB folder existed. Exit
 * codes and output are ignored.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace Program.Tests
{
    public class MongoDBServiceExecutionTests
    {
        [Fact]
        public void PreparesTheFoldersAndTheConfigAndKeepsAnExistingConfig()
        {
            string programFiles = Built.NewFolder();
            string config = Path.Combine(programFiles, "MongoDB", "Server", "3.4", "mongod.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            string output;

            // Here the run ends where mongo.bat is started, which needs the Windows shell.
            Built.Run("MongoDBServiceExecution.exe", string.Empty, out output, "ProgramW6432", programFiles, "MONO_IOMAP", "all");
            Assert.True(Directory.Exists(Path.Combine(programFiles, "MongoDB", "db")));
            Assert.True(Directory.Exists(Path.Combine(programFiles, "MongoDB", "log")));
            // The expected text is read straight from the exe's own resource, so the file must
            // match it exactly.
            using (var embedded = new StreamReader(Assembly.LoadFrom(Built.Path("MongoDBServiceExecution.exe")).GetManifestResourceStream("MongoDBServiceExecution.mongod.cfg")))
            {
                Assert.Equal(embedded.ReadToEnd(), File.ReadAllText(config));
            }

            // A config with different content. The next run must not overwrite it.
            File.WriteAllText(config, "storage:\r\n    dbPath: D:\\data\r\n");
            Built.Run("MongoDBServiceExecution.exe", string.Empty, out output, "ProgramW6432", programFiles, "MONO_IOMAP", "all");
            Assert.Equal("storage:\r\n    dbPath: D:\\data\r\n", File.ReadAllText(config));

            // With no MongoDB folder yet, the config is still written to Server\3.4.
            string newProgramFiles = Built.NewFolder();
            Built.Run("MongoDBServiceExecution.exe", string.Empty, out output, "ProgramW6432", newProgramFiles, "MONO_IOMAP", "all");
            Assert.True(File.Exists(Path.Combine(newProgramFiles, "MongoDB", "Server", "3.4", "mongod.cfg")));
        }
    }
}
