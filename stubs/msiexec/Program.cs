// Stand-in for Windows Installer's part in running custom actions:
//   msiexec.exe <Assembly.dll>!<ActionName> [<Assembly.dll>!<ActionName> ...] [NAME=VALUE ...]
// sets each NAME=VALUE on one session, then calls the actions in the given order on that session,
// as an install sequence does, stopping at the first that does not return Success.
using System;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace Msiexec
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var session = new Session();
            foreach (string property in args.Where(arg => arg.Contains("=")))
            {
                int equals = property.IndexOf('=');
                session[property.Substring(0, equals)] = property.Substring(equals + 1);
            }
            foreach (string action in args.Where(arg => !arg.Contains("=")))
            {
                string[] parts = action.Split('!');
                MethodInfo method = Assembly.LoadFrom(parts[0]).GetTypes()
                    .SelectMany(type => type.GetMethods(BindingFlags.Public | BindingFlags.Static))
                    .Single(m => m.Name == parts[1] && m.IsDefined(typeof(CustomActionAttribute)));
                var result = (ActionResult)method.Invoke(null, new object[] { session });
                Console.WriteLine(parts[1] + ": " + result);
                if (result != ActionResult.Success)
                {
                    return 1;
                }
            }
            return 0;
        }
    }
}
