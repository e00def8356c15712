/*
 * Runs ZoomService.exe as a separate mono process, with HOME and XDG_CONFIG_HOME pointing into a
 * new folder for each test. It checks the console output, Mono's file for the registry Run key and
 * the log under the roaming folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace ZOOM.Tests
{
    /// <summary>
    /// ZoomService.exe started as the README starts it, from its folder, with a home and a roaming
    /// folder of each test's own.
    /// </summary>
    public class ServiceProgramTests
    {
        private readonly string home = Host.NewFolder();

        private string Roaming
        {
            // Matches the XDG_CONFIG_HOME given to the program, so the log path below is where the
            // program writes.
            get { return Path.Combine(home, ".config"); }
        }

        private string Log
        {
            get { return Path.Combine(Roaming, "ZOOMPPT/logging/log.txt"); }
        }

        private string Service(string switches)
        {
            return Host.Mono("ZoomService.exe", switches, new Dictionary<string, string> { { "HOME", home }, { "XDG_CONFIG_HOME", Roaming } });
        }

        [Fact]
        public void InstallAndUninstallAddAndRemoveTheRunEntry()
        {
            // Mono keeps a key as a folder under the home; Windows always has this one.
            string run = Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/run");
            // Only the key's folder is made here; the install is expected to write values.xml
            // inside it.
            Directory.CreateDirectory(run);

            Assert.Contains("Zoom Indexer installed.", Service("/i"));
            Assert.Contains("<value name=\"ZoomService\"", File.ReadAllText(Path.Combine(run, "values.xml")));
            Assert.Contains("ZoomService.exe /r</value>", File.ReadAllText(Path.Combine(run, "values.xml")));

            Assert.Contains("Zoom Indexer uninstalled.", Service("/u"));
            Assert.DoesNotContain("ZoomService", File.ReadAllText(Path.Combine(run, "values.xml")));
        }

        [Theory]
        [InlineData("/?")]
        [InlineData("")]
        [InlineData("/x")]
        public void AnyOtherSwitchPrintsTheHelp(string switches)
        {
            // The help must match exactly, tabs and "\n" line ends included, for no switch, /? or
            // an unknown one.
            Assert.Equal("Command line parameters:\n\t/i\tInstalls the service\n\t/u\tUnInstalls the service\n\t/r\tRun Service\n", Service(switches));
        }

        [Theory]
        [InlineData("/s")]
        [InlineData("/r")]
        public void StartRunsUpToTheSlideLibrarysLicence(string switches)
        {
            // Both switches are expected to log the start and the Office version line, then an
            // exception from Go, before the server opens.
            Service(switches);

            string log = File.ReadAllText(Log);
            Assert.Contains(" Starting Indexer..", log);
            Assert.Contains(" Microsoft Office version:  ", log);
            Assert.Contains(" Exception: Go: ", log);
            Assert.DoesNotContain("Service server is open", log);
        }

        [Fact]
        public void RunDoesNothingWhenIndexingOnlyWithTheApp()
        {
            // With IndexOnlyWithZoomApp set, /r is expected to end before anything is logged, so
            // no log file is made.
            Host.Write(Path.Combine(Roaming, "ZOOMPPT/Data/ZConfig.xml"), "<IndexConfig><IndexOnlyWithZoomApp>true</IndexOnlyWithZoomApp></IndexConfig>");

            Service("/r");

            Assert.False(File.Exists(Log));
        }

        [Fact]
        public void TheStartTrimsTheLogToItsLast50000CharactersAndLogsOn()
        {
            // 60000 characters in all: the 10000 a's should be cut and the 50000 b's kept, with
            // the new session's entries following directly, starting with today's short date.
            Host.Write(Log, new string('a', 10000) + new string('b', 50000));

            Service("/s");

            string log = File.ReadAllText(Log);
            Assert.StartsWith(new string('b', 50000) + DateTime.Now.ToShortDateString(), log);
            Assert.Contains(" New log session\n", log);
            Assert.Contains(" Exception: Go: ", log);
        }
    }
}
