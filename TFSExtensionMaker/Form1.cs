/*
 * Builds an extension package (.vsix) from a base URI the user enters and an output folder they
 * choose. Clicking generate checks both inputs, locks them and shows a marquee bar, then runs
 * ExtMakerCore on a background task. If the package already exists, the user is asked whether to
 * overwrite, and on yes ExtMakerCore runs again with overwrite set. ExtMakerCore extracts embedded
 * resources (a zipped node folder, a manifest template and a scope list) into a fresh temp folder,
 * fills the template's placeholders, runs tfx.cmd there to pack the extension and copies the
 * result to the output folder. A continuation attached to the task unlocks the inputs and restores
 * the cursor when the task finishes.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TFSExtensionMaker
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Names of embedded resources, each read from the assembly under the
        /// "TFSExtensionMaker.manifests." prefix by ExtractAndGetManifestFile; the three json names
        /// are manifest templates, one per ExtensionType.
        /// </summary>
        private const string EF_FULL_SCOPE = "full_scope.txt";
        private const string EF_LESS_SCOPE = "less_scope.txt";
        private const string EF_NODE_ZIP = "node.zip";
        private const string EF_EXT_FEAT_PROJECT = "vss-extension-feature-project.json";
        private const string EF_EXT_FEAT_USER = "vss-extension-feature-user.json";
        private const string EF_EXT = "vss-extension.json";
        /// <summary>
        /// Placeholders in the manifest template, filled by plain string replacement; TAG_SCOPES is
        /// matched together with its surrounding quotes.
        /// </summary>
        private const string TAG_VERSION = "%VERSION%";
        private const string TAG_PUBLISHER = "%PUBLISHER%";
        private const string TAG_BASEURI = "%BASEURI%";
        private const string TAG_SCOPES = "%SCOPES%";
        private const string TAG_TITLE = "%TITLE%";
        private const string TAG_ID = "%ID%";
        private const string TAG_CATEGORIES = "%CATEGORIES%";
        /// <summary>
        /// Defaults for ExtMakerCore's optional publisher and version parameters; they also go into
        /// the output file name.
        /// </summary>
        public const string PUBLISHER_DEFAULT = "fenretor-mr";
        public const string EXT_VERSION_DEFAULT = "0.1.0";
        private const string DIR_NODE_NAME = "node";
        /// <summary>
        /// Base extension ids chosen by ExtensionType; a custom id is appended to these after a
        /// hyphen.
        /// </summary>
        private const string EXT_ID_DEFAULTEXTENSION = "iGVSO-OnPrem";
        private const string EXT_ID_PROJECTFEATEXTENSION = "iGVSO-OnPremFeatureProject";
        private const string EXT_ID_USERFEATEXTENSION = "iGVSO-OnPremFeatureUser";
        /// <summary>
        /// Value written for %CATEGORIES%, chosen by ExtMakerCore's useLegacyCategory flag.
        /// </summary>
        private const string CATEGORIES_VAL_LEGACY = "Collaborate";
        private const string CATEGORIES_VAL_LATEST = "Azure Boards";
        /// <summary>
        /// Publisher, extension id and version, for example "fenretor-mr.iGVSO-OnPrem-0.1.0.vsix"
        /// with the defaults.
        /// </summary>
        private const string VSIX_OUTPUT_FILENAME = "{0}.{1}-{2}.vsix";
        /// <summary>
        /// Base title for %TITLE%; a subtitle is appended to it in parentheses.
        /// </summary>
        private const string EXTENSION_TITLE = "Northwind Specs4DevOps";
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults the output folder to the desktop and puts the executable's product version in
        /// the title bar, replacing the designer's title.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            this.txtOutputFolder.Text = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            var version = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductVersion;
            this.Text = string.Format("TFS Extension Maker v{0} - Northwind Specs", version);
        }

        /// <summary>
        /// Only an OK result replaces the output folder; cancelling keeps the current text.
        /// </summary>
        private void btnBrowse_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                dialog.ShowNewFolderButton = true;
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    this.txtOutputFolder.Text = dialog.SelectedPath;
                }
            }
        }

        private void btnGenerate_Click(object sender, EventArgs e)
        {
            // This value only survives when the text is blank, where the method returns anyway;
            // otherwise TryCreate overwrites it with the parsed absolute URI.
            Uri uri = new Uri("http://fenretor.example");

            if (this.txtBaseUri.Text.Trim().Equals(string.Empty) ||
                !(Uri.TryCreate(this.txtBaseUri.Text, UriKind.Absolute, out uri)) ||
                !(uri.Scheme.ToLower().Equals("http") || uri.Scheme.ToLower().Equals("https")))
            {
                MessageBox.Show(this, "Invalid or Empty URI location!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.txtBaseUri.Focus();
                return;
            }

            // The folder must already exist here, so ExtMakerCore's own create-directory step
            // never has to run when called from this form.
            if (this.txtOutputFolder.Text.Trim().Equals(string.Empty) || !Directory.Exists(this.txtOutputFolder.Text))
            {
                MessageBox.Show(this, "Invalid or Empty output folder!", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                this.txtOutputFolder.Focus();
                return;
            }
            // The task reads the parsed URI and this folder rather than the text boxes, which belong
            // to the UI thread.
            string outputFolder = this.txtOutputFolder.Text;
            // Created but not started until the inputs are locked and the continuation is attached
            // below.
            var t = new Task(() =>
            {
                try
                {
                    // The first call never overwrites: an existing package comes back as
                    // ExtensionAlreadyExists before any files are written.
                    OperationResult result = this.ExtMakerCore(uri.ToString(),
                                                               outputFolder);
                    if (result.Result == ExtMakerResult.ExtensionAlreadyExists)
                    {
                        // The task is started from the click handler on the default scheduler, so
                        // this is normally true and the prompt is marshalled to the UI thread;
                        // Invoke blocks until the user answers, which is why cancelled can be read
                        // right after it.
                        if (InvokeRequired)
                        {
                            bool cancelled = false;
                            this.Invoke((MethodInvoker)delegate //Interact with UI from thread
                            {
                                if (MessageBox.Show(this, "VSIX extension already exists in output folder. Do you want to overwrite?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                                {
                                    this.progressBar1.Visible = false;
                                    this.txtOutputFolder.Focus();
                                    cancelled = true;
                                }
                            });
                            if (cancelled)
                            {
                                // Leaves the task early; the continuation still unlocks the inputs
                                // and restores the cursor.
                                return;
                            }
                        }
                        else
                        {

                            if (MessageBox.Show(this, "VSIX extension already exists in output folder. Do you want to overwrite?", "Warning", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                            {
                                this.progressBar1.Visible = false;
                                this.txtOutputFolder.Focus();
                                return;
                            }
                        }
                        // Second attempt with overrideFile set, which deletes the existing package
                        // and rebuilds it; its result falls through to the success and failure
                        // checks below.
                        result = this.ExtMakerCore(uri.ToString(),
                                            outputFolder,
                                            true);
                    }
                    if (result.Result == ExtMakerResult.Success)
                    {
                        if (InvokeRequired)
                        {
                            this.Invoke((MethodInvoker)delegate //Interact with UI from thread
                            {
                                this.progressBar1.Visible = false;
                                MessageBox.Show(this, "Extension VSIX created successfully!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            });
                        }
                        else
                        {
                            this.progressBar1.Visible = false;
                            MessageBox.Show(this, "Extension VSIX created successfully!", "Info", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        // On Success, Tag holds the output path from ExtMakerCore, and explorer
                        // opens with that file selected; this runs only after the message box
                        // closes, since Invoke waits for it.
                        string vsixFilePath = result.Tag.ToString();
                        Process.Start("explorer.exe", string.Format("/select,{0}", vsixFilePath));
                    }
                    else
                    {
                        // Any result other than Success, including Failed from a copy error,
                        // resets the form here and shows the result's message; the continuation
                        // then repeats the unlock.
                        if (InvokeRequired)
                        {
                            this.Invoke((MethodInvoker)delegate //Interact with UI from thread
                            {
                                this.progressBar1.Visible = false;
                                this.Cursor = Cursors.Default;
                                this.txtBaseUri.ReadOnly = false;
                                this.txtOutputFolder.ReadOnly = false;
                                this.btnBrowse.Enabled = true;
                                this.btnGenerate.Enabled = true;
                                MessageBox.Show(this, "Error occured: " + result.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            });
                        }
                        else
                        {
                            this.progressBar1.Visible = false;
                            this.Cursor = Cursors.Default;
                            this.txtBaseUri.ReadOnly = false;
                            this.txtOutputFolder.ReadOnly = false;
                            this.btnBrowse.Enabled = true;
                            this.btnGenerate.Enabled = true;
                            MessageBox.Show(this, "Error occured: " + result.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                    }

                }
                catch (Exception err)
                {
                    // Exceptions thrown by ExtMakerCore, such as extraction or process start
                    // errors, are shown the same way rather than left to fault the task.
                    if (InvokeRequired)
                    {
                        this.Invoke((MethodInvoker)delegate //Interact with UI from thread
                        {
                            this.progressBar1.Visible = false;
                            this.Cursor = Cursors.Default;
                            this.txtBaseUri.ReadOnly = false;
                            this.txtOutputFolder.ReadOnly = false;
                            this.btnBrowse.Enabled = true;
                            this.btnGenerate.Enabled = true;
                            MessageBox.Show(this, "Error occured: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        });
                    }
                    else
                    {
                        this.progressBar1.Visible = false;
                        this.Cursor = Cursors.Default;
                        this.txtBaseUri.ReadOnly = false;
                        this.txtOutputFolder.ReadOnly = false;
                        this.btnBrowse.Enabled = true;
                        this.btnGenerate.Enabled = true;
                        MessageBox.Show(this, "Error occured: " + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            });
            this.txtBaseUri.Text = uri.ToString();
            this.progressBar1.Visible = true;
            this.Cursor = Cursors.WaitCursor;
            this.txtBaseUri.ReadOnly = true;
            this.txtOutputFolder.ReadOnly = true;
            this.btnBrowse.Enabled = false;
            this.btnGenerate.Enabled = false;
            // Attached before Start and run when the task finishes, whether it succeeded, returned
            // early after the user declined to overwrite, or reported an error, so the inputs are
            // unlocked in each of these cases.
            t.ContinueWith((Task task1) =>
            {
                if (InvokeRequired)
                {
                    this.Invoke((MethodInvoker)delegate //Interact with UI from thread
                    {
                        this.txtBaseUri.ReadOnly = false;
                        this.txtOutputFolder.ReadOnly = false;
                        this.btnBrowse.Enabled = true;
                        this.btnGenerate.Enabled = true;
                        this.Cursor = Cursors.Default;
                        return;
                    });
                }
                else
                {
                    this.txtBaseUri.ReadOnly = false;
                    this.txtOutputFolder.ReadOnly = false;
                    this.btnBrowse.Enabled = true;
                    this.btnGenerate.Enabled = true;
                    this.Cursor = Cursors.Default;
                    return;
                }

            });
            t.Start();
        }

        /// <summary>
        /// Copies the embedded resource TFSExtensionMaker.manifests.&lt;fileName&gt; into tempPath
        /// under the same name and returns that path. FileMode.CreateNew throws if the file already
        /// exists, so each name can be extracted only once per temp folder.
        /// </summary>
        private string ExtractAndGetManifestFile(string fileName,
                                                               string tempPath)
        {
            string retVal = Path.Combine(tempPath, fileName);
            // Extract the file to the temporary folder.
            using (var file = new FileStream(retVal, FileMode.CreateNew))
            {
                using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(string.Format("TFSExtensionMaker.manifests.{0}", fileName)))
                {
                    stream.CopyTo(file);
                    file.Flush();
                    file.Close();
                    stream.Close();
                }
            }
            return retVal;
        }

        /// <summary>
        /// Creates a fresh working folder named after the current tick count under the user's temp
        /// path and returns its full path.
        /// </summary>
        private string SetupTempDirectory()
        {
            string tempFolder = Path.GetFullPath(Path.GetTempPath());
            tempFolder = Path.Combine(tempFolder, DateTime.Now.Ticks.ToString());
            // When the temp-based path is longer than 100 characters, a short folder under c:\temp
            // is used instead; CreateDirectory also creates c:\temp if it is missing.
            if (tempFolder.Length > 100)
            {
                tempFolder = @"c:\temp\" + DateTime.Now.Ticks.ToString();
            }
            Directory.CreateDirectory(tempFolder);

            return tempFolder;
        }

        /// <summary>
        /// Returns ExtensionAlreadyExists without touching disk when the package exists and
        /// overrideFile is false; otherwise builds it in a temp folder and returns Success with the
        /// output path in Tag, or Failed with the reason when the package cannot be copied there.
        /// </summary>
        public OperationResult ExtMakerCore(string baseUri,
                                                          string outputPath,
                                                          bool overrideFile = false,
                                                          string publisherName = PUBLISHER_DEFAULT,
                                                          string version = EXT_VERSION_DEFAULT,
                                                          bool useFullScope = true,
                                                          ExtensionType extensionType = ExtensionType.DefaultExtension,
                                                          string customExtId = null,
                                                          string extSubTitle = null,
                                                          bool useLegacyCategory = true)
        {
            string outputFilePath = string.Empty;
            string extManifestFilePath = string.Empty;
            string extManifestFileName = string.Empty;
            string extId = string.Empty;
            string extTitle = EXTENSION_TITLE;
            string category = string.Empty;

            // Picks the manifest template and the base id together; a value not listed here leaves
            // both empty.
            switch (extensionType)
            {
                case ExtensionType.DefaultExtension:
                    extManifestFileName = EF_EXT;
                    extId = EXT_ID_DEFAULTEXTENSION;
                    break;
                case ExtensionType.ProjectFeatExtension:
                    extManifestFileName = EF_EXT_FEAT_PROJECT;
                    extId = EXT_ID_PROJECTFEATEXTENSION;
                    break;
                case ExtensionType.UserFeatExtension:
                    extManifestFileName = EF_EXT_FEAT_USER;
                    extId = EXT_ID_USERFEATEXTENSION;
                    break;
                default:
                    break;
            }

            // For example, customExtId " team1 " turns the default id into "iGVSO-OnPrem-team1",
            // which also changes the output file name.
            if (!string.IsNullOrEmpty(customExtId))
            {
                extId = extId + "-" + customExtId.Trim();
            }

            // For example, subtitle "Beta" appends "(Beta)" directly to the base title, with no
            // space before it.
            if (!string.IsNullOrWhiteSpace(extSubTitle))
            {
                extTitle = extTitle + "(" + extSubTitle.Trim() + ")";
            }

            string outputFilename = string.Format(VSIX_OUTPUT_FILENAME, publisherName, extId, version);
            outputFilePath = Path.Combine(outputPath, outputFilename);

            // Checked before any temp work, so a declined overwrite leaves both the output folder
            // and the temp path untouched.
            if (File.Exists(outputFilePath))
            {
                if (overrideFile)
                {
                    File.Delete(outputFilePath);
                }
                else
                {
                    return new OperationResult(ExtMakerResult.ExtensionAlreadyExists)
                    {
                        Message = "Output file with same name already exists " + outputFilename
                    };
                }
            }

            string tempFolder = this.SetupTempDirectory();
            // node.zip is first copied out to the temp root and then unpacked there; the code
            // expects it to contain a node folder holding tfx.cmd.
            string nodeZip = this.ExtractAndGetManifestFile(EF_NODE_ZIP, tempFolder);

            if (!Directory.Exists(outputPath))
            {
                Directory.CreateDirectory(outputPath);
            }
            ZipFile.ExtractToDirectory(nodeZip, tempFolder);

            string nodePath = Path.Combine(tempFolder, DIR_NODE_NAME);

            // The template is extracted to the temp root, then copied into the node folder, and
            // only that copy is edited and handed to tfx.
            extManifestFilePath = this.ExtractAndGetManifestFile(extManifestFileName, tempFolder);
            string extDest = Path.Combine(nodePath, extManifestFileName);

            File.Copy(extManifestFilePath, extDest);
            extManifestFilePath = extDest;
            string scopeJson = string.Empty;
            string scopeFile = string.Empty;
            // The chosen scope file is read as is and later inserted raw into the manifest.
            if (useFullScope)
            {
                scopeFile = this.ExtractAndGetManifestFile(EF_FULL_SCOPE, tempFolder);
            }
            else
            {
                scopeFile = this.ExtractAndGetManifestFile(EF_LESS_SCOPE, tempFolder);
            }

            using (StreamReader sr = new StreamReader(scopeFile))
            {
                scopeJson = sr.ReadToEnd();

                sr.DiscardBufferedData();
                sr.Close();
            }
            if (useLegacyCategory)
            {
                category = CATEGORIES_VAL_LEGACY;
            }
            else
            {
                category = CATEGORIES_VAL_LATEST;
            }
            // Each Replace swaps every occurrence in the whole text. The scopes placeholder is
            // matched with its quotes, so the scope file's text becomes a JSON value of its own;
            // for example, "%SCOPES%" in quotes replaced by an array's text leaves an unquoted
            // array.
            string newJson = string.Empty;
            using (StreamReader sr = new StreamReader(extManifestFilePath))
            {
                newJson = sr.ReadToEnd();
                newJson = newJson.Replace(TAG_ID, extId);
                newJson = newJson.Replace(TAG_TITLE, extTitle);
                newJson = newJson.Replace(TAG_VERSION, version);
                newJson = newJson.Replace(TAG_PUBLISHER, publisherName);
                newJson = newJson.Replace(TAG_BASEURI, baseUri);
                newJson = newJson.Replace("\"" + TAG_SCOPES + "\"", scopeJson);
                newJson = newJson.Replace(TAG_CATEGORIES, category);

                sr.DiscardBufferedData();
                sr.Close();
            }
            // The copy is deleted and rewritten with the filled text under the same name, which is
            // the name --manifest-globs then matches inside the working directory.
            File.Delete(extManifestFilePath);
            using (StreamWriter sw = new StreamWriter(extManifestFilePath))
            {
                sw.Write(newJson);
                sw.Flush();
                sw.Close();
            }
            // Runs tfx.cmd from the node folder with no window and waits for it to exit; its exit
            // code is not read here, so the next sign of how packing went is whether the expected
            // package exists for the copy below.
            Process process = Process.Start(new ProcessStartInfo(Path.Combine(nodePath, "tfx.cmd"), string.Format("extension create --manifest-globs {0}", extManifestFileName))
            {
                CreateNoWindow = true,
                WorkingDirectory = nodePath
            });
            process.WaitForExit();
            process.Close();
            // Expects tfx to write the package into the node folder under the same
            // publisher.id-version name built above, since those same values were substituted into
            // the manifest.
            string vsixFilePath = Path.Combine(nodePath, outputFilename);
            OperationResult result = new OperationResult(ExtMakerResult.Success, outputFilePath);
            // A copy failure replaces the Success result with Failed carrying the exception
            // message and sets the process exit code to 1; otherwise the Success result holds the
            // output path in Tag.
            try
            {
                File.Copy(vsixFilePath, outputFilePath, true);
            }
            catch (Exception err)
            {
                Console.WriteLine(err.Message);
                Environment.ExitCode = 1;
                result = new OperationResult(ExtMakerResult.Failed) { Message = err.Message };
            }
            // Cleanup errors are ignored so they cannot change the result already decided.
            try
            {
                Directory.Delete(tempFolder, true);
            }
            catch
            {
            }
            return result;
        }
    }
}
