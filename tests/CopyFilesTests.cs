/*
 * Runs the copy-files custom action against a session whose directory properties point into a temp
 * folder. The tests check where each file lands and that a destination file that already exists
 * keeps its text. They also check what attributes.json holds when the custom attributes are
 * accepted and when they are rejected.
 */
using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace Tests
{
    public class CopyFilesTests
    {
        private static readonly string[] SourceFiles = { "config.json", "cafile.pem", "client.crt", "client.key", "proxy.config" };

        /// <summary>
        /// Each directory property ends with a separator, as the installer's do. Only the source
        /// folder is created here, so the tests expect the action to create the agent, ssl and
        /// bootstrap folders itself.
        /// </summary>
        private static Session NewSession(TempDir root, string attributes)
        {
            var session = new Session();
            session["SourceDir"] = root.Path + "src/";
            session["AGENT_COMMON_DIR"] = root.Path + "agent/";
            session["SSL_DIR"] = root.Path + "ssl/";
            session["BOOTSTRAP_COMMON_DIR"] = root.Path + "bootstrap/";
            session["CUSTOMATTRIBUTES"] = attributes;
            Directory.CreateDirectory(root.Path + "src");
            return session;
        }

        [Fact]
        public void CopiesFilesKeepsExistingDestinationsAndWritesAttributes()
        {
            using (var root = new TempDir())
            {
                Session session = NewSession(root, "env=prod,team-a_1");
                foreach (string name in SourceFiles)
                {
                    root.Write("src/" + name, "new " + name);
                }
                // Writing client.key into ssl/ beforehand tests that the action leaves an existing
                // destination file as it is, which the check on "edited" below expects.
                Directory.CreateDirectory(root.Path + "ssl");
                root.Write("ssl/client.key", "edited");

                Assert.Equal(ActionResult.Success, CopyFiles.CustomActions.CopyFilesAction(session));

                Assert.Equal("new config.json", File.ReadAllText(root.Path + "agent/config.json"));
                Assert.Equal("new cafile.pem", File.ReadAllText(root.Path + "ssl/cafile.pem"));
                Assert.Equal("new client.crt", File.ReadAllText(root.Path + "ssl/client.crt"));
                Assert.Equal("edited", File.ReadAllText(root.Path + "ssl/client.key"));
                Assert.Equal("new proxy.config", File.ReadAllText(root.Path + "bootstrap/proxy.config"));
                Assert.Equal("{ \"attributes\": \"env=prod,team-a_1\", \"version\": \"1.0.0\"}", File.ReadAllText(root.Path + "agent/attributes.json"));
            }
        }

        [Fact]
        public void SkipsMissingSourcesAndEmptiesRejectedAttributes()
        {
            using (var root = new TempDir())
            {
                // The quotes in this value get it rejected. The action sets CUSTOMATTRIBUTES to ""
                // and writes an empty attributes value, yet still returns Success.
                Session session = NewSession(root, "env=\"prod\"");
                // Only config.json exists in the source. The four missing files are skipped
                // without failing the action.
                root.Write("src/config.json", "config");

                Assert.Equal(ActionResult.Success, CopyFiles.CustomActions.CopyFilesAction(session));

                Assert.True(File.Exists(root.Path + "agent/config.json"));
                Assert.False(File.Exists(root.Path + "ssl/cafile.pem"));
                Assert.False(File.Exists(root.Path + "bootstrap/proxy.config"));
                Assert.Equal("", session["CUSTOMATTRIBUTES"]);
                Assert.Equal("{ \"attributes\": \"\", \"version\": \"1.0.0\"}", File.ReadAllText(root.Path + "agent/attributes.json"));
            }
        }
    }
}
