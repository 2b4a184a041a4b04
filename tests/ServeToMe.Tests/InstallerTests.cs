/*
 * Runs the service installer's Commit with a throwaway event log and checks what it logs when the
 * firewall and service-start steps fail, including how the target folder is joined to the
 * executable name.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using ServeToMe_Server;
using ServeToMe_Service;
using Xunit;

namespace ServeToMe.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Mono has no COM and no service control manager, so Commit takes its logged failure paths.
        /// Mono's InstallContext lower-cases the parameters' values.
        /// </summary>
        [Fact]
        public void CommitLogsTheServiceExecutableUnderTargetdirWithOneTrailingBackslash()
        {
            string eventLog = Path.Combine(Path.GetTempPath(), "ServeToMe.Tests.EventLog." + Guid.NewGuid());
            // With MONO_EVENTLOG_TYPE set to local: and a folder, Mono's event log writes its
            // entries as files under that folder, which the test reads back after Commit.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + eventLog);
            // The doubled trailing backslash checks that exactly one separator comes before the
            // file name: c:\servetome\\ becomes c:\servetome\ServeToMe-Service.exe.
            var installer = new ServeToMeServiceInstaller { Context = new InstallContext(null, new[] { @"targetdir=c:\servetome\\" }) };

            installer.Commit(new Hashtable());

            string logged = string.Concat(Directory.GetFiles(eventLog, "*", SearchOption.AllDirectories).Select(File.ReadAllText));
            Assert.Contains(@"Failed to add c:\servetome\ServeToMe-Service.exe as an exception to the Firewall", logged);
            Assert.Contains("Failed to start " + ServerController.ServeToMeServiceName, logged);
            Directory.Delete(eventLog, true);
        }
    }
}
