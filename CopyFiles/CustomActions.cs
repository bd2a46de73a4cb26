/*
 * Runs as a Windows Installer custom action that stages configuration files for an agent and its
 * bootstrap component, then writes an attributes file. CopyFilesAction gets the source folder from
 * getSourceDir and the destination folders from installer properties. It creates any missing
 * folders and copies each file that exists at the source but not yet at the destination. It then
 * checks the CUSTOMATTRIBUTES property and writes it, or an empty value, into attributes.json. Any
 * exception ends the action with Failure.
 */
using System;
using Microsoft.Deployment.WindowsInstaller;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace CopyFiles
{
    public class CustomActions
    {
        /// <summary>
        /// The returned ActionResult is how this action reports success or failure back to the
        /// installer.
        /// </summary>
        [CustomAction]
        public static ActionResult CopyFilesAction(Session session)
        {
            try
            {
                // session.Log will write to the installer log file, specified with /l (very lower case L) when msiexec.exe is launched
                session.Log("Begin CopyFilesAction");

                string configFileName = "config.json";
                string sslCaFileName = "cafile.pem";
                string sslCertFileName = "client.crt";
                string sslKeyFileName = "client.key";
                string proxyFileName = "proxy.config";
                // Resolved first because every copy job below is built from this folder; the call
                // may also set CUSTOMCONFIGPATH.
                string sourceDir = getSourceDir(session);
                string projectDir = session["PROJECTLOCATION"];
                string agentCommonDir = session["AGENT_COMMON_DIR"];
                string bootstrapSslDir = session["SSL_DIR"];
                string bootstrapCommonDir = session["BOOTSTRAP_COMMON_DIR"];

                // Maps each source path to its destination path; Add throws on a repeated key,
                // which does not occur here because the five file names differ.
                var jobs = new Dictionary<string, string>();

                // Add config.json file to Agent's config directory
                jobs.Add(Path.Combine(sourceDir, configFileName), Path.Combine(agentCommonDir, configFileName));

                // Add SSL files to Bootstrap SSL directory
                jobs.Add(Path.Combine(sourceDir, sslCaFileName), Path.Combine(bootstrapSslDir, sslCaFileName));
                jobs.Add(Path.Combine(sourceDir, sslCertFileName), Path.Combine(bootstrapSslDir, sslCertFileName));
                jobs.Add(Path.Combine(sourceDir, sslKeyFileName), Path.Combine(bootstrapSslDir, sslKeyFileName));
                // Add Proxy file to Bootstrap config directory
                jobs.Add(Path.Combine(sourceDir, proxyFileName), Path.Combine(bootstrapCommonDir, proxyFileName));

                session.Log("Source files path: " + sourceDir);
                session.Log("Project path: " + projectDir);
                session.Log("Agent common path: " + agentCommonDir);
                session.Log("Bootstrap common path: " + bootstrapCommonDir);
                session.Log("Bootstrap common SSL path: " + bootstrapSslDir);

                // Create directories if they don't exist (for example, in cases when the user is overriding the location)
                if (!Directory.Exists(agentCommonDir))
                {
                    session.Log("Creating " + agentCommonDir + " since it doesn't exist...");
                    // Folders are created before the copy loop because File.Copy does not create a
                    // missing destination folder; CreateDirectory also creates missing parent
                    // folders.
                    Directory.CreateDirectory(agentCommonDir);
                }
                if (!Directory.Exists(bootstrapCommonDir))
                {
                    session.Log("Creating " + bootstrapCommonDir + " since it doesn't exist...");
                    Directory.CreateDirectory(bootstrapCommonDir);
                }
                if (!Directory.Exists(bootstrapSslDir))
                {
                    session.Log("Creating " + bootstrapSslDir + " since it doesn't exist...");
                    Directory.CreateDirectory(bootstrapSslDir);
                }

                // Copy each file from source to destination
                foreach (KeyValuePair<string, string> job in jobs)
                {
                    // A file is copied only when its source exists and its destination does not,
                    // so existing files are kept. A missing source file is logged and skipped
                    // rather than failing the action.
                    if (File.Exists(job.Key) && !File.Exists(job.Value))
                    {
                        session.Log("Attempting to copy " + job.Key + " to " + job.Value);
                        File.Copy(job.Key, job.Value, false);
                    }
                    else
                    {
                        session.Log("Unable to copy " + job.Key + ", file does not exist or destination file already exists");
                    }
                }
                session.Log("Begin CustomAttributesAction handling");
                string customAttributes = session["CUSTOMATTRIBUTES"];
                // Anchored at both ends, so the whole value must consist of letters, digits,
                // commas, dashes, underscores, equals signs or spaces; for example
                // "env=prod,team-a" matches while "env;prod" does not.
                string customAttributesRegexPattern = "(^[a-zA-Z0-9,\\-_\\= ]+$)";
                string customAttributesErrorMessage = "The attributes field can only contain upper and lower case letters (A-Z, a-z), numbers (0-9), underscores (_), dashes (-), equal signs (=), and commas (,).";

                session.Log("CustomAttributes field found: " + customAttributes);
                var customAttributesRegEx = new Regex(customAttributesRegexPattern);
                // An invalid value does not fail the action: both the property and the local copy
                // are cleared, so the empty attributes file is written instead.
                if (!String.IsNullOrEmpty(customAttributes) && !customAttributesRegEx.IsMatch(customAttributes))
                {
                    session.Log("Failure: " + customAttributesErrorMessage);
                    session["CUSTOMATTRIBUTES"] = "";
                    customAttributes = "";
                }
                // Built by plain concatenation, so the path depends on agentCommonDir already
                // ending with a separator.
                string pathToCustomAttributesFile = agentCommonDir + "attributes.json";
                string customAttributesSchemaVersion = "1.0.0";
                string attributesFileContents = "";
                if (String.IsNullOrEmpty(customAttributes))
                {
                    session.Log("Creating empty attributes.json file since no attributes were specified.");
                    attributesFileContents = "{ \"attributes\": \"\", \"version\": \"" + customAttributesSchemaVersion + "\"}";
                }
                else
                {
                    session.Log("Writing user specified attributes to attributes.json file: " + customAttributes);
                    attributesFileContents = "{ \"attributes\": \"" + customAttributes + "\", \"version\": \"" + customAttributesSchemaVersion + "\"}";
                }
                // WriteAllText creates or replaces the file, so a rerun replaces earlier
                // attributes, unlike the copy jobs above.
                File.WriteAllText(pathToCustomAttributesFile,attributesFileContents);
                session.Log("End CustomAttributesAction handling");
                session.Log("End CopyFilesAction");
            }
            catch (Exception e)
            {
                // Exceptions from folder creation, copying or writing all end up here; files
                // copied before the exception stay in place.
                session.Log("Failure: " + e.Message);
                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }
        
        /// <summary>
        /// Returns CUSTOMCONFIGPATH when it is set; otherwise it falls back to SourceDir and stores
        /// that in CUSTOMCONFIGPATH, so later reads of the property see the folder actually used.
        /// </summary>
        private static string getSourceDir(Session sess) 
        {
            if (String.IsNullOrEmpty(sess["CUSTOMCONFIGPATH"]))
            {
                sess["CUSTOMCONFIGPATH"] = sess["SourceDir"];
                return sess["SourceDir"];
            }
            return sess["CUSTOMCONFIGPATH"];
        }
    }
}
