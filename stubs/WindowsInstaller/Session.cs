// Stand-in for WiX DTF's Microsoft.Deployment.WindowsInstaller, whose Session calls msi.dll of Windows
// Installer, which these machines lack. It holds the install's properties in memory and writes the
// log to standard output; only the members that the custom actions use are here.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public enum ActionResult
    {
        Success
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CustomActionAttribute : Attribute
    {
    }

    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// A property that was never set reads as the empty string, as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : string.Empty;
            }
            set
            {
                properties[property] = value;
            }
        }

        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }

        public void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
