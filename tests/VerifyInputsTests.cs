using System.IO;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;
using static Tests.AgentFilesServerFixture;

namespace Tests
{
    public class VerifyInputsTests : IClassFixture<AgentFilesServerFixture>
    {
        private static Session NewSession(string sourceDir, string token)
        {
            var session = new Session();
            session["SourceDir"] = sourceDir;
            session["CUSTOMTOKEN"] = token;
            // This is set to "1" so that token cases get past the .NET Framework check. The last
            // theory case clears it to reach that check's message.
            session["WIX_IS_NETFRAMEWORK_451_OR_LATER_INSTALLED"] = "1";
            return session;
        }

        [Fact]
        public void LocalChoiceNeedsAllFourFiles()
        {
            using (var source = new TempDir())
            {
                foreach (string name in ConfigFiles)
                {
                    source.Write(name, name);
                }
                Session session = NewSession(source.Path, "");
                session["CONFIGCHOICE"] = "LOCAL";
                session["UI_INSTALL"] = "1";
                // A stale message is seeded here so the next assertion shows that success clears
                // it to "". The same session is then reused after one file is deleted.
                session["VERIFYINPUTRESULT"] = "earlier error";

                Assert.Equal(ActionResult.Success, VerifyInputs.CustomActions.VerifyInputsAction(session));
                Assert.Equal("", session["VERIFYINPUTRESULT"]);

                File.Delete(source.Path + "client.key");
                Assert.Equal(ActionResult.Failure, VerifyInputs.CustomActions.VerifyInputsAction(session));
                Assert.StartsWith("One or more of the following files were not found", session["VERIFYINPUTRESULT"]);
            }
        }

        [Fact]
        public void PresentFilesNeedNoToken()
        {
            using (var source = new TempDir())
            {
                foreach (string name in ConfigFiles)
                {
                    source.Write(name, name);
                }
                // With no CONFIGCHOICE and an empty token, the four files in the source folder are
                // enough for Success.
                Assert.Equal(ActionResult.Success, VerifyInputs.CustomActions.VerifyInputsAction(NewSession(source.Path, "")));
            }
        }

        [Fact]
        public void KnownTokenWritesTheServedFilesIntoSourceDir()
        {
            using (var source = new TempDir())
            {
                // The server knows this token, so the action fetches the four files and writes
                // them into SourceDir with the server's text.
                Session session = NewSession(source.Path, KnownToken);

                Assert.Equal(ActionResult.Success, VerifyInputs.CustomActions.VerifyInputsAction(session));
                foreach (string name in ConfigFiles)
                {
                    Assert.Equal("served " + name, File.ReadAllText(source.Path + name));
                }
            }
        }

        [Fact]
        public void UnknownTokenReportsTheServersAnswer()
        {
            using (var source = new TempDir())
            {
                // This token has the same 34 characters of length as KnownToken. The server has no
                // folder for it and answers 401 Unauthorized, which is the end of the expected
                // message.
                Session session = NewSession(source.Path, "us:" + new string('z', 31));

                Assert.Equal(ActionResult.Failure, VerifyInputs.CustomActions.VerifyInputsAction(session));
                Assert.EndsWith("Error: 401 Unauthorized", session["VERIFYINPUTRESULT"]);
            }
        }

        /// <summary>
        /// Each case stops at a different check. The empty token and the 13-character token fail
        /// the first checks. The next two have KnownToken's 34 characters: one has no colon, and
        /// the other has nothing before its colon. The last case is the known token with the .NET
        /// Framework flag cleared.
        /// </summary>
        [Theory]
        [InlineData("", "1", "Please enter a token in order to proceed.")]
        [InlineData("us:abcdefghij", "1", "The provided token is too short.")]
        [InlineData("usabcdefghij0123456789abcdefghij01", "1", "The provided token is not properly formatted.")]
        [InlineData(":abcdefghij0123456789abcdefghij012", "1", "The provided token region is unknown.")]
        [InlineData(KnownToken, "", "The token feature requires .NET Framework 4.5.1 or later. Please install the .NET Framework then run this installer again to use a token.")]
        public void TokenChecksGiveTheirOwnMessages(string token, string netFramework, string message)
        {
            using (var source = new TempDir())
            {
                Session session = NewSession(source.Path, token);
                session["WIX_IS_NETFRAMEWORK_451_OR_LATER_INSTALLED"] = netFramework;

                Assert.Equal(ActionResult.Failure, VerifyInputs.CustomActions.VerifyInputsAction(session));
                Assert.Equal(message, session["VERIFYINPUTRESULT"]);
            }
        }

        [Fact]
        public void MissingSourceDirSendsTheFilesToTheTempFolder()
        {
            using (var root = new TempDir())
            {
                // SourceDir names a folder that is never created. The action then falls back to
                // the system temp folder, reports it in CUSTOMCONFIGPATH and writes the files
                // there.
                Session session = NewSession(root.Path + "missing/", KnownToken);
                try
                {
                    Assert.Equal(ActionResult.Success, VerifyInputs.CustomActions.VerifyInputsAction(session));
                    Assert.Equal(Path.GetTempPath(), session["CUSTOMCONFIGPATH"]);
                    foreach (string name in ConfigFiles)
                    {
                        Assert.Equal("served " + name, File.ReadAllText(Path.GetTempPath() + name));
                    }
                }
                finally
                {
                    // These files land outside root, which Dispose removes, so they are deleted
                    // here even when an assertion fails.
                    foreach (string name in ConfigFiles)
                    {
                        File.Delete(Path.GetTempPath() + name);
                    }
                }
            }
        }
    }
}
