/*
 * Acts as the application's entry point: it runs as a console command when arguments are given and
 * as a Windows Forms window when there are none. Both paths first require
 * EnforceAdminPrivilegesWorkaround to return true. Console mode parses "--option value" pairs into
 * a dictionary seeded with defaults, validates and converts the values, then calls
 * Form1.ExtMakerCore and turns the returned OperationResult into the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TFSExtensionMaker
{
    static class Program
    {
        /// <summary>
        /// Option names are lower case, and each argument is lower-cased before lookup, so "--Out"
        /// and "--out" are the same option.
        /// </summary>
        const string ARG_BASEURI = "--baseuri";
        const string ARG_OUTPUTPATH = "--out";
        const string ARG_OVERRIDE_EXISTING = "--override";
        const string ARG_PUBLISHER = "--publisher";
        const string ARG_VERSION = "--version";
        const string ARG_SCOPE = "--scope";
        const string ARG_EXT_TYPE = "--exttype";
        const string ARG_CUSTOM_ID = "--customid";
        const string ARG_SUB_TITLE = "--subtitle";
        const string ARG_LEGACY_CATEGORY = "--legacycat";

        /// <summary>
        /// Accepted --scope values, later rewritten to "true" or "false" so Boolean.Parse can read
        /// them.
        /// </summary>
        const string ARG_SCOPE_VAL_FULL = "full";
        const string ARG_SCOPE_VAL_LESS = "less";

        /// <summary>
        /// Accepted --exttype values; the switch below compares them case-sensitively, so "Project"
        /// is rejected.
        /// </summary>
        const string ARG_EXT_TYPE_VAL_DEFAULT = "default";
        const string ARG_EXT_TYPE_VAL_PROJECT = "project";
        const string ARG_EXT_TYPE_VAL_USER = "user";
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Any argument at all selects console mode; an empty argument list opens the GUI
            // instead.
            if (args.Length > 0)
            {
                try
                {
                    // The privilege check runs before help is handled, so printing usage also
                    // needs the registry access it tests.
                    if (EnforceAdminPrivilegesWorkaround())
                    {
                        // Help is recognised only as the sole argument, as "help" or "/?" in any
                        // letter case.
                        if (args.Length == 1)
                        {
                            if (string.Compare(args[0], "help", StringComparison.InvariantCultureIgnoreCase) == 0
                                || string.Compare(args[0], "/?", StringComparison.InvariantCultureIgnoreCase) == 0)
                            {
                                Console.WriteLine("Usage: " +
                                    "\r\n\r\nTFSExtensionMaker.exe --baseuri <Base URI> --out <VSIX Output Path> " +
                                    "[[--override] <true|false>] " +
                                    "[[--publisher] <Publisher Name>] " +
                                    "[[--version] <VSIX Version>] " +
                                    "[[--scope] <full|less>] " +
                                    "[[--exttype] <default|project|user>]");
                                Environment.ExitCode = 0;
                                return;
                            }
                        }

                        // Each accepted option must have a key here, and its value is the default
                        // when the option is absent; --baseuri and --out default to empty so the
                        // check below catches their omission.
                        var paramList = new Dictionary<string, string>
                        {
                            { ARG_BASEURI, string.Empty },
                            { ARG_OUTPUTPATH, string.Empty },
                            { ARG_OVERRIDE_EXISTING, "true" },
                            { ARG_PUBLISHER, Form1.PUBLISHER_DEFAULT },
                            { ARG_VERSION, Form1.EXT_VERSION_DEFAULT},
                            { ARG_SCOPE, ARG_SCOPE_VAL_FULL},
                            { ARG_EXT_TYPE, ARG_EXT_TYPE_VAL_DEFAULT},
                            { ARG_CUSTOM_ID, null},
                            { ARG_SUB_TITLE, null},
                            { ARG_LEGACY_CATEGORY, "true"}
                        };

                        // tokenKey holds the option still waiting for its value; an empty tokenKey
                        // means no value is expected.
                        string token = string.Empty;
                        string tokenKey = string.Empty;
                        var tokenProcessed = new List<string>();
                        for (int index = 0; index < args.Length; index++)
                        {
                            token = args[index];
                            // For "--out C:\x --override false", "--out" sets tokenKey, "C:\x" is
                            // stored under it, and the same happens for "--override"; an option
                            // followed directly by another option, or left last, keeps its
                            // default.
                            if (token.StartsWith("--"))
                            {
                                // Repeating an option, in any case, ends the run with exit code 1.
                                if (tokenProcessed.Contains(token.ToLower()))
                                {
                                    Console.WriteLine("Error: Duplicate tokens found " + token);
                                    Environment.ExitCode = 1;
                                    return;
                                }

                                if (paramList.ContainsKey(token.ToLower()))
                                {
                                    tokenProcessed.Add(token.ToLower());
                                    tokenKey = token.ToLower();
                                    continue;
                                }

                                Console.WriteLine("Error: Invalid argument " + token);
                                Environment.ExitCode = 1;
                                return;
                            }
                            else if (string.IsNullOrEmpty(tokenKey))
                            {
                                Console.WriteLine("Error: Invalid argument " + token);
                                Environment.ExitCode = 1;
                                return;
                            }
                            else
                            {
                                // Clearing tokenKey after storing makes each option take exactly
                                // one value.
                                paramList[tokenKey] = token;
                                tokenKey = string.Empty;
                            }
                        }

                        // Catches both an omitted option and one given without a value, since
                        // either leaves the empty default.
                        if (string.IsNullOrEmpty(paramList[ARG_BASEURI]) || string.IsNullOrEmpty(paramList[ARG_OUTPUTPATH]))
                        {
                            Console.WriteLine("Error: Argument(s) missing {0} or {1}", ARG_BASEURI, ARG_OUTPUTPATH);
                            Environment.ExitCode = 1;
                            return;
                        }

                        // Rewrites the command-line word to the enum member name so Enum.TryParse
                        // below can read it; an unknown word ends with exit code 1.
                        switch (paramList[ARG_EXT_TYPE])
                        {
                            case ARG_EXT_TYPE_VAL_DEFAULT:
                                paramList[ARG_EXT_TYPE] = ExtensionType.DefaultExtension.ToString(); break;
                            case ARG_EXT_TYPE_VAL_PROJECT:
                                paramList[ARG_EXT_TYPE] = ExtensionType.ProjectFeatExtension.ToString(); break;
                            case ARG_EXT_TYPE_VAL_USER:
                                paramList[ARG_EXT_TYPE] = ExtensionType.UserFeatExtension.ToString(); break;
                            default:
                                Console.WriteLine("Error: Invalid value {0} for argument {1}", paramList[ARG_EXT_TYPE], ARG_EXT_TYPE);
                                Environment.ExitCode = 1;
                                return;
                        }

                        // "full" becomes "true" (scoped) and "less" becomes "false".
                        switch (paramList[ARG_SCOPE])
                        {
                            case ARG_SCOPE_VAL_FULL: paramList[ARG_SCOPE] = "true"; break;
                            case ARG_SCOPE_VAL_LESS: paramList[ARG_SCOPE] = "false"; break;
                            default:
                                Console.WriteLine("Error: Invalid value {0} for argument {1}", paramList[ARG_SCOPE], ARG_SCOPE);
                                Environment.ExitCode = 1;
                                return;
                        }

                        string eleContribId = paramList[ARG_CUSTOM_ID];
                        string eleContribTitle = paramList[ARG_SUB_TITLE];
                        // A relative or malformed base URI makes the Uri constructor throw, which
                        // the outer catch turns into exit code 1.
                        Uri argBaseURI = new Uri(paramList[ARG_BASEURI]);
                        string argOutputPath = paramList[ARG_OUTPUTPATH];

                        // Resolves a relative output path against the current working directory.
                        argOutputPath = System.IO.Path.GetFullPath(argOutputPath);

                        // Boolean.Parse accepts only "true" or "false" in any case; other text
                        // throws and reaches the outer catch, as does a version such as "1" that
                        // has no minor part.
                        bool argOverwriteExisting = Boolean.Parse(paramList[ARG_OVERRIDE_EXISTING]);
                        string argPublisherName = paramList[ARG_PUBLISHER];
                        Version argVSIXVer = new Version(paramList[ARG_VERSION]);
                        bool argIsScoped = Boolean.Parse(paramList[ARG_SCOPE]);
                        ExtensionType extensionType = ExtensionType.DefaultExtension;

                        // The value always parses here because the switch above produced it from
                        // an ExtensionType member name.
                        Enum.TryParse<ExtensionType>(paramList[ARG_EXT_TYPE], out extensionType);
                        bool includeLegacyCategory = Boolean.Parse(paramList[ARG_LEGACY_CATEGORY]);

                        // Form1 is created only to reach ExtMakerCore; this path never runs it as
                        // a window.
                        Form1 extMaker = new Form1();
                        var result = extMaker.ExtMakerCore(argBaseURI.ToString(), argOutputPath, argOverwriteExisting, argPublisherName, argVSIXVer.ToString(), argIsScoped, extensionType, eleContribId, eleContribTitle, includeLegacyCategory);

                        // Every result other than Success, including ExtensionAlreadyExists,
                        // prints the message and exits with 1.
                        if (result.Result == ExtMakerResult.Success)
                        {
                            Environment.ExitCode = 0;
                        }
                        else
                        {
                            Console.WriteLine("Error occured: {0}", result.Message);
                            Environment.ExitCode = 1;
                        }
                    }
                    else
                    {
                        Console.WriteLine("Please run as administrator");
                        Environment.ExitCode = 1;
                    }
                }
                catch (Exception ex)
                {
                    // Parsing and conversion failures, and exceptions thrown out of ExtMakerCore,
                    // end here with exit code 1.
                    Console.WriteLine("Error occured: {0}", ex.Message);
                    Environment.ExitCode = 1;
                }
            }
            else
            {
                // Visual style settings have to be applied before the first window is created.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                
                if (EnforceAdminPrivilegesWorkaround())
                {
                    Application.Run(new Form1());
                }
                else
                {
                    MessageBox.Show("Please run as administrator", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Uses the ability to open the HKLM Winlogon key for writing as a test for administrator
        /// rights. Access denied terminates the process, so false is returned only after some other
        /// exception. If the subkey is absent, OpenSubKey returns null, which the using statement
        /// accepts, and the method still returns true.
        /// </summary>
        private static bool EnforceAdminPrivilegesWorkaround()
        {
            RegistryKey regKeyLM;
            const string keyName = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon\";

            try
            {
                // Opening the view that matches the OS bitness means a 32-bit process on 64-bit
                // Windows still checks the 64-bit registry.
                if (Environment.Is64BitOperatingSystem)
                {
                    regKeyLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                }
                else
                {
                    regKeyLM = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                }

                // Both keys are closed; only opening the subkey for writing matters.
                using (regKeyLM)
                using (regKeyLM.OpenSubKey(keyName, true))
                {
                    return true;
                }
            }
            catch (System.Security.SecurityException)
            {
                // Environment.Exit ends the process at once with code 1, so Main never resumes;
                // even in console mode this message appears as a dialog box.
                MessageBox.Show("Please run as administrator");
                Environment.Exit(1);
            }
            catch (Exception ex)
            {
                // Other failures show their message and fall through to false, which Main then
                // reports as a request to run as administrator.
                MessageBox.Show(ex.Message);

            }
            return false;
        }

    }
}
