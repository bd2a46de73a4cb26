/*
 * Windows Installer custom action that checks the installer's configuration inputs and, when the
 * agent's config files are not already in the source directory, downloads them using a
 * user-supplied token. VerifyInputsAction reads session properties, chooses between the
 * local-files branch and the token branch, and calls small validators that report problems through
 * errorHandler, which records the message and throws. The outer catch turns any thrown exception
 * into a Failure result. As a result, VERIFYINPUTRESULT ends up empty on success and holds the
 * error message on failure.
 */
using System;
using System.IO;
using System.Net;
using Microsoft.Deployment.WindowsInstaller;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace VerifyInputs
{
    public class CustomActions
    {
        /// <summary>
        /// Entry point run by the installer; every validation failure surfaces as an exception
        /// caught at the bottom, so callers only see Success or Failure plus VERIFYINPUTRESULT.
        /// </summary>
        [CustomAction]
        public static ActionResult VerifyInputsAction(Session session)
        {
            try
            {
                string PROTOCOL_PREFIX = "https://";
                string PROTOCOL_POSTFIX = ".deployment.endpoint.ingress.evrolor.example/api/v1/get_agent_files";
                string[] LOCAL_ASSETS_ARRAY = { "config.json", "cafile.pem", "client.crt", "client.key" };
                // Besides returning the directory, this fills CUSTOMCONFIGPATH with SourceDir when
                // it is empty, so later steps read the same location.
                string SOURCE_DIR = getSourceDir(session);

                string tokenVal = session["CUSTOMTOKEN"];
                string configType = session["CONFIGCHOICE"];
                string configUiInstall = session["UI_INSTALL"];

                // make sure the necessary local config files are present before performing token actions
                if (configType == "LOCAL" && !string.IsNullOrEmpty(configUiInstall) || configType == "LOCAL" && string.IsNullOrEmpty(configUiInstall) && string.IsNullOrEmpty(tokenVal))
                {
                    // Since && binds tighter than ||, this branch runs for LOCAL when UI_INSTALL
                    // is set, or for LOCAL when both UI_INSTALL and the token are empty; a LOCAL
                    // choice with a token and no UI_INSTALL falls through to the token checks.
                    if (!localFilesExist(SOURCE_DIR, LOCAL_ASSETS_ARRAY, session))
                    {
                        errorHandler("One or more of the following files were not found: " + string.Join(", ", LOCAL_ASSETS_ARRAY) + ". Make sure you locate these files in the same directory as the installer.", session);
                        return ActionResult.Failure;
                    }

                    session["VERIFYINPUTRESULT"] = "";
                    session.Log("End VerifyInputsAction");
                    return ActionResult.Success;
                }
                else if (!localFilesExist(SOURCE_DIR, LOCAL_ASSETS_ARRAY, session)) // token flow
                {
                    // errorHandler throws, so an absent framework stops the action here before any
                    // request is built.
                    if (session["WIX_IS_NETFRAMEWORK_451_OR_LATER_INSTALLED"] != "1")
                    {
                        errorHandler("The token feature requires .NET Framework 4.5.1 or later. Please install the .NET Framework then run this installer again to use a token.", session);
                    }

                    // Order matters: the empty check runs before the length check reads
                    // token.Length, and the colon check guarantees Split below yields at least two
                    // parts.
                    verifyTokenSpecified(tokenVal, session);
                    verifyTokenLength(tokenVal, session);
                    verifyTokenFormat(tokenVal, session);

                    // For "us:abc...", region is "us" and the value is "abc..."; only the text
                    // between the first and second colon becomes the value.
                    string[] tokenArray = tokenVal.Split(':');
                    string tokenRegion = tokenArray[0].ToLower();
                    string tokenValue = tokenArray[1].ToLower();

                    string ENDPOINT = getEndpoint(PROTOCOL_PREFIX, PROTOCOL_POSTFIX, tokenRegion, session);

                    var request = (HttpWebRequest)WebRequest.Create(ENDPOINT);

                    request.Method = "GET";
                    // The token value travels as a custom header rather than in the URL.
                    request.Headers["token_id"] = tokenValue.Trim();
                    request.Headers["Cache-Control"] = "no-cache";
                    request.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                    String responseString = string.Empty;

                    try
                    {
                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            using (Stream stream = response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    responseString = reader.ReadToEnd();
                                }
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        // An HTTP error status still carries a response, so its code and
                        // description go into the message; network failures without one report
                        // only the exception text.
                        if (ex.Response != null)
                        {
                            using (var errorDetails = ex.Response)
                            {
                                var httpResponse = (HttpWebResponse)errorDetails;
                                errorHandler("There was a problem pairing the agent to the Insight platform.  Please verify that your token is correct. Error: " + (int)httpResponse.StatusCode + " " + httpResponse.StatusDescription, session);
                            }
                        } 
                        else 
                        {
                            errorHandler(ex.Message, session);
                        }
                    }
                    catch (Exception ex)
                    {
                        errorHandler(ex.Message, session);
                    }

                    // Reached when the request returned an empty body; any caught exception above
                    // has already thrown.
                    if (String.IsNullOrEmpty(responseString))
                    {
                        errorHandler("Unable to request configuration files from the server.", session);
                    }

                    // The body is expected to be a JSON object whose keys are file names and whose
                    // values are the file contents.
                    var resultsToWrite = JsonConvert.DeserializeObject<Dictionary<string, object>>(responseString);
                    foreach (KeyValuePair<string, object> kvp in resultsToWrite)
                    {
                        try
                        {
                            // pathInside rejects names that resolve outside the directory; its
                            // ArgumentException lands in the fallback below, where the same name
                            // is checked again against the temp directory.
                            File.WriteAllText(pathInside(SOURCE_DIR, kvp.Key), kvp.Value.ToString());
                        }
                        catch (Exception ex)
                        {
                            // For these file errors every entry, the ones already written included,
                            // is written to the temp directory instead. CUSTOMCONFIGPATH is
                            // repointed so later steps read the whole set from there.
                            if (ex is ArgumentException || ex is ArgumentNullException || ex is PathTooLongException || ex is DirectoryNotFoundException || ex is IOException || ex is UnauthorizedAccessException || ex is NotSupportedException || ex is System.Security.SecurityException)
                            {
                                string tempDir = Path.GetTempPath();
                                foreach (KeyValuePair<string, object> entry in resultsToWrite)
                                {
                                    File.WriteAllText(pathInside(tempDir, entry.Key), entry.Value.ToString());
                                }
                                session["CUSTOMCONFIGPATH"] = tempDir;
                                break;
                            }
                        }
                    }

                   }
                else
                {
                    // The config files were already present, so the earlier download result is
                    // reused.
                    session.Log("Skipping token processing as files have already been downloaded.");
                }

                session["VERIFYINPUTRESULT"] = "";
                return ActionResult.Success;
            }
            catch (Exception e)
            {
                // Overwrites VERIFYINPUTRESULT with the exception text; for errorHandler failures
                // this is the same message it already set.
                session["VERIFYINPUTRESULT"] = e.Message;
                session.Log("Failure: " + e.Message);
                return ActionResult.Failure;
            }
        }
            
        /// <summary>
        /// Returns CUSTOMCONFIGPATH when set, otherwise SourceDir.
        /// </summary>
        private static string getSourceDir(Session sess)
        {
            // assigns a custom SRC path for parameters
            if (String.IsNullOrEmpty(sess["CUSTOMCONFIGPATH"]))
            {
                sess["CUSTOMCONFIGPATH"] = sess["SourceDir"];
                return sess["SourceDir"];
            }
            return sess["CUSTOMCONFIGPATH"];
        }

        /// <summary>
        /// Resolves name under baseDir and refuses escapes; with base "C:\src" and name "..\x", the
        /// full path "C:\x" does not start with "C:\src\" and the call throws. An empty baseDir
        /// means the current directory.
        /// </summary>
        private static string pathInside(string baseDir, string name)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
            // The trailing separator keeps a sibling such as "C:\src2" from passing the prefix
            // test.
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(basePath, name));
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Invalid configuration file name: " + name);
            }
            return fullPath;
        }

        /// <summary>
        /// Records the message for the installer UI and the log, then throws so the caller's
        /// remaining steps are skipped.
        /// </summary>
        private static void errorHandler(string errorMsg, Session sess)
        {
            sess["VERIFYINPUTRESULT"] = errorMsg;
            sess.Log(errorMsg);
            throw new Exception(errorMsg);
        }

        /// <summary>
        /// Returns true only if every listed file exists; paths are built by plain concatenation,
        /// so sourceDir must already end with a separator.
        /// </summary>
        private static Boolean localFilesExist(string sourceDir, string[] files, Session sess)
        {
            foreach (string file in files)
            {
                if (!File.Exists(sourceDir + file))
                {
                    return false;
                }
            }
            return true;
        }

        private static void verifyTokenSpecified(string token, Session sess)
        {
            if (string.IsNullOrEmpty(token))
            {
                errorHandler("Please enter a token in order to proceed.", sess);
            }
        }

        private static string getEndpoint(string prefix, string postfix, string region, Session sess)
        {
            if (string.IsNullOrEmpty(region))
            {
                errorHandler("The provided token region is unknown.", sess);
            }
            return prefix + region.Trim() + postfix;
        }

        private static void verifyTokenLength(string token, Session sess)
        {
            // Tokens shorter than 34 characters, region and colon included, are rejected.
            if (token.Length < 34)
            {
                errorHandler("The provided token is too short.", sess);
            }
        }

        private static void verifyTokenFormat(string token, Session sess)
        {
            // Split count minus one is the number of colons, so this requires at least one colon.
            if ((token.Split(':').Length - 1) < 1)
            {
                errorHandler("The provided token is not properly formatted.", sess);
            }
        }
    }
}
