/*
 * xUnit tests that run the FTPS custom actions by full type name through Build.Run against a
 * server whose home folder is Servers.Home. Each test then checks the returned flag, the files in
 * that folder, and the log and validation lines the run recorded. The constructor fills the global
 * FTPS options with the server's port, credentials, client certificate and TLS flags, and a test
 * that needs other settings changes _options before its run. Each test object gets its own
 * temporary local folder, removed in Dispose, and a random name that keeps its files apart in the
 * shared server home.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RentaRel.CustomActionApi;
using RentaRel.FTPS.Utilities;
using Xunit;

namespace RentaRel.Tests
{
    public class FtpsTests : IDisposable
    {
        /// <summary>
        /// Joined to an action class name to form the full type name that Build.Run is given.
        /// </summary>
        private const string Actions = "RentaRel.FTPS.Actions.";
        private readonly Build _build = new Build();
        private readonly PropertyBag _options;
        private readonly string _local = Directory.CreateTempSubdirectory("ftps-test").FullName;
        /// <summary>
        /// A t followed by the first eight hex digits of a Guid, such as t3f9a1c2b, so each test
        /// object names its server files and folders uniquely.
        /// </summary>
        private readonly string _name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public FtpsTests()
        {
            Servers.EnsureStarted();
            // Later writes to this bag must reach the actions:
            // AWrongPasswordOrAProxyFailsTheConnection changes it after construction and expects
            // its runs to see the new values.
            _options = _build.Host.GetOptions("Internet", "FTPS Options");
            _options["GlobalServer"] = "localhost";
            _options["GlobalPort"] = Servers.FtpsPort;
            _options["GlobalUsername"] = Servers.User;
            _options["GlobalToken"] = Servers.Password;
            _options["GlobalCertFile"] = Path.Combine(Servers.Folder, "client.pem");
            _options["GlobalEncryptDataChannel"] = true;
            _options["GlobalPassiveMode"] = true;
            _options["GlobalAllowSelfSigned"] = true;
            _options["GlobalAllowTLS12"] = true;
        }

        public void Dispose() => Directory.Delete(_local, true);

        /// <summary>
        /// Parent folders are made first so a relative path with subfolders works, and the full
        /// path is returned for use in a file list.
        /// </summary>
        private string LocalFile(string relative, string text)
        {
            var path = Path.Combine(_local, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Uploads an explicit FileList with no file set. FailIfNoUploads is on, so a run that
        /// uploads nothing returns false even when failures are ignored.
        /// </summary>
        private bool UploadList(bool ignoreFailures, params string[] files)
            => _build.Run(Actions + "FTPSUploadFilesAction", ("UploadFiles", true), ("FileList", files), ("FileSet", ""),
                ("IgnoreFailures", ignoreFailures), ("FailIfNoUploads", true));

        [Fact]
        public void UploadFileListWarnsOfMissingFiles()
        {
            var file = LocalFile(_name + ".txt", "hello");
            Assert.True(UploadList(false, file, Path.Combine(_local, "missing.txt")));
            Assert.Equal("hello", File.ReadAllText(Path.Combine(Servers.Home, _name + ".txt")));
            Assert.True(_build.Logged("warning", "missing.txt' does not exist."));
            // The total of 5.00 B is the five bytes of "hello"; the missing file only warns, so
            // the run above still succeeds.
            Assert.True(_build.Logged("progress", "0% Upload Speed : 0.00 B/s - 0.00 B / 5.00 B Transfered"));
            Assert.True(_build.Logged("success", "Upload files completed successfully"));
        }

        [Fact]
        public void RefusedUploadsFailUnlessIgnored()
        {
            Directory.CreateDirectory(Path.Combine(Servers.Home, _name));
            // The local file has the same name as the folder just made in the server home, so the
            // server refuses it with a 553 reply.
            var blocked = LocalFile(_name, "cannot replace a folder");

            Assert.False(UploadList(false, blocked));
            Assert.True(_build.Logged("error", "Failed to upload file '" + blocked + "'. 553"));

            // With failures ignored the refusal is only a warning, but nothing was uploaded, so
            // the run still fails.
            Assert.False(UploadList(true, blocked));
            Assert.True(_build.Logged("warning", "Failed to upload file '" + blocked + "'. 553"));
            Assert.True(_build.Logged("error", "No files were uploaded"));

            // A file set goes on past a refused file too.
            LocalFile(_name + ".txt", "after the refused one");
            _build.Host.FileSets["Set"] = new FileSet(_local, _name, _name + ".txt");
            // The refused file is only warned about and the .txt still uploads, so one upload
            // satisfies FailIfNoUploads.
            Assert.True(_build.Run(Actions + "FTPSUploadFilesAction", ("UploadFiles", false), ("FileSet", "Set"), ("IgnoreFailures", true), ("FailIfNoUploads", true)));
            Assert.Equal("after the refused one", File.ReadAllText(Path.Combine(Servers.Home, _name + ".txt")));
        }

        [Fact]
        public void UploadFileSetMakesItsFoldersOnTheServer()
        {
            LocalFile(Path.Combine(_name, "index.html"), "<html/>");
            LocalFile(Path.Combine(_name, "css", "deep", "site.css"), "body{}");
            // The ** pattern takes every file under the test folder, nested ones included; the
            // asserts check that css/deep was created on the server.
            _build.Host.FileSets["Site"] = new FileSet(_local, _name + "/**");
            Assert.True(_build.Run(Actions + "FTPSUploadFilesAction", ("UploadFiles", false), ("FileSet", "Site"), ("IgnoreFailures", false), ("FailIfNoUploads", true)));
            Assert.Equal("body{}", File.ReadAllText(Path.Combine(Servers.Home, _name, "css", "deep", "site.css")));
            Assert.Equal("<html/>", File.ReadAllText(Path.Combine(Servers.Home, _name, "index.html")));
        }

        [Fact]
        public void ChangeDirectoryAndUp()
        {
            Directory.CreateDirectory(Path.Combine(Servers.Home, _name));
            Assert.True(_build.Run(Actions + "FTPSChangeDirectoryAction", ("Directory", _name)));
            Assert.True(_build.Logged("success", "Changed directory successfully."));
            Assert.False(_build.Run(Actions + "FTPSChangeDirectoryAction", ("Directory", _name + "/none")));
            Assert.True(_build.Logged("error", "Directory change failed. 550 "));

            // The expected info line is the parent of Servers.Home, so this run starts from the
            // home folder, not from the folder the first run changed into.
            Assert.True(_build.Run(Actions + "FTPSChangeUpDirectoryAction", ("LogAfterChange", true)));
            Assert.Contains(new KeyValuePair<string, string>("info", Path.GetDirectoryName(Servers.Home)), _build.Host.Log);
            Assert.True(_build.Logged("success", "Changed up directory successfully"));
        }

        [Fact]
        public void AWrongPasswordOrAProxyFailsTheConnection()
        {
            _options["GlobalToken"] = "wrong";
            Assert.False(_build.Run(Actions + "FTPSChangeUpDirectoryAction", ("LogAfterChange", false)));
            Assert.True(_build.Logged("error", "FTPS Change Up Directory: could not connect to FTPS server 'localhost'."));

            _options["GlobalToken"] = Servers.Password;
            // Proxy type 3 makes validation require a proxy host, username and password, and it
            // reports all three as missing.
            _options["GlobalProxyType"] = 3;
            Assert.False(_build.Run(Actions + "FTPSChangeUpDirectoryAction", ("LogAfterChange", false)));
            Assert.Equal(new[] { "Options: No Proxy Host provided", "Options: No Proxy Username provided", "Options: No Proxy Password provided" }, _build.Host.ValidationErrors);

            _options["GlobalProxyHost"] = "proxy.local";
            _options["GlobalProxyUsername"] = "p";
            _options["GlobalProxyToken"] = "p";
            // With the proxy fields filled in, validation passes, and the failure is the proxy
            // error logged by the connection attempt.
            Assert.False(_build.Run(Actions + "FTPSChangeUpDirectoryAction", ("LogAfterChange", false)));
            Assert.True(_build.Logged("error", "The SecureBlackbox stand-in has no FTP proxy support."));
        }

        [Fact]
        public void ValidateReportsEmptyOptionsAndSettings()
        {
            // Clearing the options and asking for the FTPS bag again leaves the server, username,
            // password and certificate unset.
            _build.Host.Options.Clear();
            _build.Host.GetOptions("Internet", "FTPS Options");
            Assert.False(_build.Run(Actions + "FTPSUploadFilesAction", ("UploadFiles", true), ("FileList", new string[0]), ("FileSet", "")));
            Assert.False(_build.Run(Actions + "FTPSChangeDirectoryAction", ("Directory", "")));
            // Validation errors pile up across both runs: four option errors, then the action's
            // own setting error, once per run.
            Assert.Equal(new[]
            {
                "Options: No FTPS Server provided", "Options: No Username provided", "Options: No Password provided", "Options: No Certificate File provided",
                "Upload Files: No files specified to upload.",
                "Options: No FTPS Server provided", "Options: No Username provided", "Options: No Password provided", "Options: No Certificate File provided",
                "Directory: You must specify a directory to change to."
            }, _build.Host.ValidationErrors);
        }

        [Fact]
        public void LocalRelativeToRemoteUsesForwardSlashes()
        {
            // With true, backslashes become forward slashes and the doubled slash where /home/a/
            // meets \b is merged, giving /home/a/b/c.txt. With false, the same conversion keeps
            // both slashes, giving //b/c.txt.
            Assert.Equal("/home/a/b/c.txt", FTPSCommon.LocalRelativeToRemote("/home/a/" + @"\b\c.txt", true));
            Assert.Equal("//b/c.txt", FTPSCommon.LocalRelativeToRemote(@"/\b\c.txt", false));
        }
    }
}
