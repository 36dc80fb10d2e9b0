/*
 * Runs TFSExtensionMaker.exe through mono and also opens its window in this process. The build
 * test reads entries from the package it produced, then reruns with --override false against that
 * package and with a dotted id. The theory checks the exit code and the first output for help and
 * for each kind of bad argument.
 */
using System;
using System.IO;
using System.IO.Compression;
using TFSExtensionMaker;
using Xunit;

namespace Program.Tests
{
    public class TFSExtensionMakerTests
    {
        /// <summary>
        /// GetEntry returns null for a missing entry, so an absent file fails here with an
        /// exception.
        /// </summary>
        private static string Read(ZipArchive package, string entry)
        {
            using (var reader = new StreamReader(package.GetEntry(entry).Open()))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void CommandLineBuildsThePackageWithTheGivenValuesAndKeepsAnExistingOne()
        {
            string folder = Built.NewFolder();
            // Every option is given, so each one can be checked in the package.
            string arguments = "--baseuri http://localhost:8028/ --out " + folder + " --scope less --exttype project --customid abc --subtitle Beta --legacycat false";
            string output;

            Assert.Equal(0, Built.Run("TFSExtensionMaker.exe", arguments, out output));
            // The file name joins the publisher, an id carrying FeatureProject for --exttype
            // project and the custom id abc, and version 0.1.0.
            using (ZipArchive package = ZipFile.OpenRead(Path.Combine(folder, "fenretor-mr.iGVSO-OnPremFeatureProject-abc-0.1.0.vsix")))
            {
                string manifest = Read(package, "extension.vsomanifest");
                Assert.Contains("\"baseUri\": \"http://localhost:8028/\"", manifest);
                // With --scope less, vso.work is requested and vso.code is not.
                Assert.Contains("\"vso.work\"", manifest);
                Assert.DoesNotContain("\"vso.code\"", manifest);
                Assert.Contains("\"hostScopes\"", manifest);
                string metadata = Read(package, "extension.vsixmanifest");
                Assert.Contains("Id=\"iGVSO-OnPremFeatureProject-abc\" Version=\"0.1.0\" Publisher=\"fenretor-mr\"", metadata);
                // The --subtitle value is appended in parentheses to the display name.
                Assert.Contains("<DisplayName>Northwind Specs4DevOps(Beta)</DisplayName>", metadata);
                // --legacycat false selects this category.
                Assert.Contains("<Categories>Azure Boards</Categories>", metadata);
            }

            // The package from the first run is still there, so refusing to override gives exit
            // code 1.
            Assert.Equal(1, Built.Run("TFSExtensionMaker.exe", arguments + " --override false", out output));
            Assert.Contains("Output file with same name already exists fenretor-mr.iGVSO-OnPremFeatureProject-abc-0.1.0.vsix", output);

            // tfx refuses an id with a dot and writes no package, so the build fails.
            Assert.Equal(1, Built.Run("TFSExtensionMaker.exe", "--baseuri http://localhost:8028/ --out " + folder + " --customid x.y", out output));
            Assert.Contains("Error occured: ", output);
        }

        /// <summary>
        /// The second row shows that a missing --out is reported. The third and fourth rows lack
        /// --baseuri but report the bad or duplicate token, so those checks come before the check
        /// for missing arguments.
        /// </summary>
        [Theory]
        [InlineData("help", 0, "Usage:")]
        [InlineData("--baseuri http://localhost:8028/", 1, "Error: Argument(s) missing --baseuri or --out")]
        [InlineData("--out x --target y", 1, "Error: Invalid argument --target")]
        [InlineData("--out x --out y", 1, "Error: Duplicate tokens found --out")]
        [InlineData("--baseuri http://localhost:8028/ --out x --scope some", 1, "Error: Invalid value some for argument --scope")]
        [InlineData("--baseuri http://localhost:8028/ --out x --exttype team", 1, "Error: Invalid value team for argument --exttype")]
        public void CommandLinePrintsItsMessageForHelpAndBadInput(string arguments, int exitCode, string message)
        {
            string output;
            Assert.Equal(exitCode, Built.Run("TFSExtensionMaker.exe", arguments, out output));
            // StartsWith means the message must be the first thing printed.
            Assert.StartsWith(message, output);
        }

        [Fact]
        public void WindowShowsTheVersionAndTheDesktopAsOutputFolder()
        {
            using (var window = new Form1())
            {
                // The values are read after Show, so anything set when the form first appears is
                // included.
                window.Show();
                Assert.StartsWith("TFS Extension Maker v1.0.0", window.Text);
                // searchAllChildren is true, so the text box is found even when it sits inside a
                // container.
                Assert.Equal(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), window.Controls.Find("txtOutputFolder", true)[0].Text);
            }
        }
    }
}
