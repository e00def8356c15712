/*
 * Runs the installer extension through the example host in a child process and checks what each
 * install and uninstall step leaves behind. Each test gets its own roaming, data and target
 * folders, and a local listener that catches the extension's HTTP notices. Setup starts the host
 * with an environment that redirects the config folder, command lookup and HTTP proxy into that
 * sandbox. Helpers build an old folder layout and fake edition programs before the host runs. The
 * tests then read reservation files, notice requests, marker files and migrated folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FinishDialogExtention;
using Xunit;

namespace ZOOM.Tests
{
    /// <summary>
    /// The installer extension as the example host runs it, with a roaming folder, a data folder
    /// and a target folder of each test's own, and its notices caught by a local proxy.
    /// </summary>
    public class SetupHostTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so each test gets a fresh folder and no
        /// state carries over between tests.
        /// </summary>
        private readonly string dir = Host.NewFolder();
        /// <summary>
        /// Every request the extension sends through the proxy gets the reply "OK", and the
        /// listener records it so that Find and Requests can inspect it later.
        /// </summary>
        private readonly FormListener notices = new FormListener("OK");
        private readonly string roaming, data, target;

        public SetupHostTests()
        {
            roaming = Path.Combine(dir, "roaming");
            data = Path.Combine(dir, "data");
            // The trailing slash matters: the other helpers build paths as target + name, and the
            // same string is passed as the /TARGETDIR value.
            target = Path.Combine(dir, "target") + "/";
            Directory.CreateDirectory(target);
        }

        public void Dispose()
        {
            notices.Dispose();
        }

        /// <summary>
        /// The default user "abcd" is expected to show up in notices as UID=aCbD.
        /// </summary>
        private string Setup(string arguments, string user = "abcd")
        {
            // XDG_CONFIG_HOME is where Mono resolves the application data folder, so roaming
            // stands in for it. Host.Stubs is placed ahead of PATH so its commands are found
            // before the system ones. http_proxy sends the notices to the local listener.
            Dictionary<string, string> environment = new Dictionary<string, string>
            {
                { "XDG_CONFIG_HOME", roaming },
                { "PATH", Host.Stubs + ":" + Environment.GetEnvironmentVariable("PATH") },
                { "http_proxy", "http://127.0.0.1:" + notices.Port },
                { "USER", user },
            };
            // The extension DLL path is quoted and placed after the setup arguments.
            return Host.Mono("SetupExample.exe", arguments + " \"" + Path.Combine(Host.Bin, "FinishDialogExtention.dll") + "\"", environment);
        }

        private string Install(string parameters = "/CBREADME=1 /CBRUNZOOM=1")
        {
            return Setup("/TARGETDIR=" + target + " " + parameters);
        }

        /// <summary>
        /// The file that the reservation command in the stubs path is expected to write, one URL
        /// reservation per line.
        /// </summary>
        private string Reservations
        {
            get { return Path.Combine(roaming, "netsh-urlacl.txt"); }
        }

        /// <summary>
        /// Writes the old layout: a config under roaming whose DataPath points at data, a log, an
        /// image and a database. The migration tests expect all of these under the new folder name
        /// afterwards.
        /// </summary>
        private void OldLayout()
        {
            Host.Write(Path.Combine(roaming, "ZOOM/Data/ZConfig.xml"), "<IndexConfig><DataPath>" + data + "</DataPath></IndexConfig>");
            Host.Write(Path.Combine(roaming, "ZOOM/Logging/log.txt"), "old log");
            Host.Write(Path.Combine(data, "ZOOM/Images/1.Png"), "old image");
            Host.Write(Path.Combine(data, "ZOOM/Data/ZSlideMgr.mdb"), "old database");
        }

        private void Edition(string name)
        {
            // A shell script that touches "<own path>.started", so a marker file shows that the
            // edition was launched.
            Host.MakeExecutable(target + name, "#!/bin/sh\ntouch \"$0.started\"\n");
        }

        [Fact]
        public void InstallEndsTheServiceAndIndexerProcesses()
        {
            Process service = Host.StartNamed(dir, "ZoomService");
            Process indexer = Host.StartNamed(dir, "ZoomIdx");

            Install();

            Assert.True(service.WaitForExit(3000));
            Assert.True(indexer.WaitForExit(3000));
        }

        [Fact]
        public void AfterInstallReservesReportsMigratesAndStartsTheEdition()
        {
            OldLayout();
            Edition("ZoomBusiness.exe");

            Assert.Contains("installed", Install());

            // After install there must be exactly three reservation lines, one for each service
            // URL checked below.
            Assert.True(Host.Until(() => File.Exists(Reservations) && File.ReadAllLines(Reservations).Length == 3));
            foreach (string url in new[] { "http://+:8000/ServiceModelCB/service/", "http://+:8001/ServiceModelServer/service/", "http://+:8002/MonitorFileCB/service/" })
                Assert.Contains(url + " user=\\Everyone", File.ReadAllText(Reservations));
            // Status=1 marks an install notice. A Business edition in the target folder is
            // reported as BS.
            Assert.Contains("&UID=aCbD&Status=1&OS=", notices.Find("zoominstall.php"));
            Assert.EndsWith("&Edition=BS", notices.Find("zoominstall.php"));
            Assert.Equal("old log", File.ReadAllText(Path.Combine(roaming, "ZoomPpt/Logging/log.txt")));
            Assert.Contains(data, File.ReadAllText(Path.Combine(roaming, "ZoomPpt/Data/ZConfig.xml")));
            Assert.Equal("old image", File.ReadAllText(Path.Combine(data, "ZoomPpt/Images/1.Png")));
            Assert.Equal("old database", File.ReadAllText(Path.Combine(data, "ZoomPpt/Data/ZSlideMgr.mdb")));
            // The images are moved, not copied, so the old images folder must be gone.
            Assert.False(Directory.Exists(Path.Combine(data, "ZOOM/Images")));
            Assert.True(Host.Until(() => File.Exists(target + "ZoomBusiness.exe.started")));
        }

        [Fact]
        public void AfterInstallReplacesANewLayoutThatIsAlreadyThere()
        {
            OldLayout();
            Host.Write(Path.Combine(roaming, "ZoomPpt/Data/ZConfig.xml"), "<IndexConfig><DataPath>/nowhere</DataPath></IndexConfig>");
            Host.Write(Path.Combine(roaming, "ZoomPpt/Logging/stale.txt"), "new log");
            Host.Write(Path.Combine(data, "ZoomPpt/Images/9.Png"), "new image");
            Host.Write(Path.Combine(data, "ZoomPpt/Data/ZSlideMgr.mdb"), "new database");

            Install();

            Assert.Contains(data, File.ReadAllText(Path.Combine(roaming, "ZoomPpt/Data/ZConfig.xml")));
            // Stale files that were already in the new layout are dropped rather than merged. Only
            // the migrated log and image remain, and the old database replaces the new one.
            Assert.Equal(new[] { "log.txt" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(roaming, "ZoomPpt/Logging")), Path.GetFileName));
            Assert.Equal(new[] { "1.Png" }, Array.ConvertAll(Directory.GetFiles(Path.Combine(data, "ZoomPpt/Images")), Path.GetFileName));
            Assert.Equal("old database", File.ReadAllText(Path.Combine(data, "ZoomPpt/Data/ZSlideMgr.mdb")));
        }

        [Theory]
        [InlineData("/CBREADME=1 /CBRUNZOOM=1", true)]
        [InlineData("/TARGETDIR=x/ /CBRUNZOOM=1", false)]
        [InlineData("/TARGETDIR=x/ /CBREADME=1", false)]
        public void AfterInstallStopsWhereTheSetupLeavesOutAParameter(string parameters, bool noTargetDir)
        {
            OldLayout();
            Edition("ZoomBusiness.exe");

            // When noTargetDir is true the parameters have no TARGETDIR at all. Otherwise "x/"
            // becomes the real target and one of the two checkboxes is missing instead.
            Setup(noTargetDir ? parameters : parameters.Replace("x/", target));

            // Reservations are still written, but with a parameter missing there is no notice, no
            // migration and no launch.
            Assert.True(Host.Until(() => File.Exists(Reservations)));
            Assert.Empty(notices.Requests);
            Assert.True(File.Exists(Path.Combine(roaming, "ZOOM/Data/ZConfig.xml")));
            Assert.False(Directory.Exists(Path.Combine(roaming, "ZoomPpt")));
            Assert.False(File.Exists(target + "ZoomBusiness.exe.started"));
        }

        [Fact]
        public void BusinessStartsBeforeHomeAndHomeIsReportedFirst()
        {
            Edition("ZoomHome.exe");
            Edition("ZoomBusiness.exe");

            Install();

            // With both editions present only Business is launched, yet the install notice names
            // HM.
            Assert.True(Host.Until(() => File.Exists(target + "ZoomBusiness.exe.started")));
            Assert.False(File.Exists(target + "ZoomHome.exe.started"));
            Assert.EndsWith("&Edition=HM", notices.Find("Status=1"));
        }

        [Fact]
        public void NothingIsStartedWithoutTheRunCheckbox()
        {
            Edition("ZoomBusiness.exe");

            // Empty checkbox values count as unchecked. The install is still reported, but no
            // edition starts.
            Install("/CBREADME= /CBRUNZOOM=");

            Assert.Contains("Edition=BS", notices.Find("Status=1"));
            Assert.False(File.Exists(target + "ZoomBusiness.exe.started"));
        }

        [Fact]
        public void BeforeUninstallEndsTheProcessesAndReports()
        {
            Process service = Host.StartNamed(dir, "ZoomService");

            Setup("/u");

            Assert.True(service.WaitForExit(3000));
            string notice = notices.Find("Status=0");
            Assert.StartsWith("POST http://www.installer-vendor.example/modules/zoominstall.php", notice);
            // Status=0 marks an uninstall notice. MIC must be 40 uppercase hex characters,
            // followed by the UID and the OS.
            Assert.Matches("\nMIC=[0-9A-F]{40}&UID=aCbD&Status=0&OS=.+", notice);
        }

        [Fact]
        public void AUserNameUnderFourCharactersIsSentAsItIs()
        {
            Setup("/u", "ab");

            Assert.Contains("&UID=ab&Status=0", notices.Find("Status=0"));
        }

        [Fact]
        public void UninstallDeletesTheThreeReservations()
        {
            // Three lines are the extension's reservations and the fourth is unrelated. Only the
            // unrelated one must survive.
            Host.Write(Reservations, "http://+:8000/ServiceModelCB/service/ user=\\Everyone\nhttp://+:8001/ServiceModelServer/service/ user=\\Everyone\nhttp://+:8002/MonitorFileCB/service/ user=\\Everyone\nhttp://+:9000/other/ user=\\Everyone\n");

            Setup("/u");

            Assert.True(Host.Until(() => File.ReadAllLines(Reservations).Length == 1));
            Assert.Equal("http://+:9000/other/ user=\\Everyone", File.ReadAllText(Reservations).Trim());
        }

        [Fact]
        public void AfterUninstallDeletesTheRoamingAndTheConfiguredDataFolders()
        {
            // The data folder to delete is taken from DataPath in the roaming config, and other
            // files in that folder are kept.
            Host.Write(Path.Combine(roaming, "ZoomPpt/Data/ZConfig.xml"), "<IndexConfig><DataPath>" + data + "</DataPath></IndexConfig>");
            Host.Write(Path.Combine(data, "ZoomPpt/Images/1.Png"), "image");
            Host.Write(Path.Combine(data, "other.txt"), "kept");

            Assert.Contains("uninstalled", Setup("/u"));

            Assert.False(Directory.Exists(Path.Combine(roaming, "ZoomPpt")));
            Assert.False(Directory.Exists(Path.Combine(data, "ZoomPpt")));
            Assert.True(File.Exists(Path.Combine(data, "other.txt")));
        }

        [Fact]
        public void HTTPPostReturnsTheTrimmedReplyOrAnError()
        {
            using (FormListener server = new FormListener("  thanks \r\n"))
            {
                // Whitespace and the CRLF around the reply are trimmed. The listener records the
                // request line and the form body separated by a newline.
                Assert.Equal("thanks", ZInstaller.HTTPPost("http://127.0.0.1:" + server.Port + "/form", "a=1&b=2"));
                Assert.Equal("POST /form HTTP/1.1\na=1&b=2", server.Find("a=1"));
            }

            // Binding port 0 gets a free port, and stopping the listener leaves nothing on it, so
            // the POST fails and an "ERROR " string is returned instead of an exception.
            TcpListener unused = new TcpListener(IPAddress.Loopback, 0);
            unused.Start();
            int port = ((IPEndPoint)unused.LocalEndpoint).Port;
            unused.Stop();
            Assert.StartsWith("ERROR ", ZInstaller.HTTPPost("http://127.0.0.1:" + port + "/form", "a=1"));
        }
    }
}
