// Stand-in for Windows Installer as the host of the custom actions: "msiexec <ActionName> [NAME=VALUE ...]"
// makes a Session holding those properties, calls the [CustomAction] method of that name in
// CustomActions and prints the ActionResult.
using System;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace msiexec
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            MethodInfo action = args.Length == 0 ? null : typeof(inteGREAT.Web.Installer.CustomActions.CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static);
            if (action == null || !action.IsDefined(typeof(CustomActionAttribute)))
            {
                Console.WriteLine("Usage: msiexec <CustomAction> [NAME=VALUE ...]");
                return 1;
            }
            var session = new Session();
            for (int index = 1; index < args.Length; index++)
            {
                string[] property = args[index].Split(new[] { '=' }, 2);
                session[property[0]] = property.Length > 1 ? property[1] : string.Empty;
            }
            var result = (ActionResult)action.Invoke(null, new object[] { session });
            Console.WriteLine("ActionResult: " + result);
            return 0;
        }
    }
}
