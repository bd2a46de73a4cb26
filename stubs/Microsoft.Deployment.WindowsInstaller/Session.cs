// Stand-in for Windows Installer's session, the host's side of a managed custom action: only what
// the custom actions call. Windows Installer itself does not run here.
using System;
using System.Collections.Generic;

namespace Microsoft.Deployment.WindowsInstaller
{
    public class Session
    {
        private readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        /// <summary>
        /// The session's property table; a property never set reads as "", as in Windows Installer.
        /// </summary>
        public string this[string property]
        {
            get
            {
                string value;
                return properties.TryGetValue(property, out value) ? value : "";
            }
            set { properties[property] = value; }
        }

        /// <summary>
        /// Writes the line to standard output, which stands for the install log.
        /// </summary>
        public void Log(string msg)
        {
            Console.WriteLine(msg);
        }
    }

    public enum ActionResult
    {
        Success,
        Failure
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class CustomActionAttribute : Attribute
    {
    }
}
