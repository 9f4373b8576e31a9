/*
 * Exercises the agent side: the service starting the Library listener, the hooks of both
 * installers, device identity persistence, .env loading and the IP string helpers. Nested
 * subclasses expose protected service and installer methods so the tests can call them directly.
 * Results are checked through the dated service log, the UDP replies fetched by udp_pipe, files
 * next to the assemblies and environment variables.
 */
using detect_agent.libs;
using detect_agent_auto_update_service.libs;
using detect_agent_library;
using detect_agent_library.libs;
using detect_agent_library.model;
using detect_agent_service;
using detect_agent_service.libs;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// The services share one UDP port, the base directory's files and Configuration's statics.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace detect_agent.Tests
{
    public class AgentTests
    {
        class Service : DetectAgentService
        {
            public void RunOnStart() { OnStart(null); }
            public void RunOnStop() { OnStop(); }
        }

        class AutoUpdateInstaller : detect_agent_auto_update_service.ProjectInstaller
        {
            public void RunAfterUninstall() { OnAfterUninstall(new Hashtable()); }
        }

        class AgentInstaller : detect_agent_service.ProjectInstaller
        {
            public void RunBeforeUninstall() { OnBeforeUninstall(new Hashtable()); }
        }

        /// <summary>
        /// The log file is named by today's date, and each test deletes it first so that it sees
        /// only its own entries.
        /// </summary>
        static string ServiceLog => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.ToString("yyyy_MM_dd") + ".txt");

        static string ReadLog() => File.Exists(ServiceLog) ? File.ReadAllText(ServiceLog) : "";

        /// <summary>udp_pipe blocks until a reply comes, so the tests bound the wait.</summary>
        static void WaitFor(Task task, string what)
        {
            Assert.True(task.Wait(10000), "no reply to " + what);
        }

        static string Ask(string message)
        {
            // Runs on a pool thread so that WaitFor can fail the test instead of hanging when no
            // reply comes.
            Task<string> reply = Task.Run(() => new udp_pipe().sendToService(message));
            WaitFor(reply, message);
            return reply.Result;
        }

        [Fact]
        public void ServiceRunsTheAgentThatAnswersTheAutoUpdateService()
        {
            File.Delete(ServiceLog);
            Service service = new Service();
            service.RunOnStart();
            try
            {
                // Polls the log for up to ten seconds until the listener reports that it is bound,
                // and shows the log if it never does.
                Assert.True(SpinWait.SpinUntil(() => ReadLog().Contains("Listening on UDP"), 10000), ReadLog());
                Assert.Equal(typeof(Library).Assembly.GetName().Version.ToString(), Ask("GET_CURRENT_VERSION"));
                // GET_NEW_VERSION falls to OnUDPReceive's default branch, so the reply comes back
                // as null.
                Assert.Null(Ask("GET_NEW_VERSION"));
            }
            finally
            {
                service.RunOnStop();
            }
            // (?s) lets .* span lines; the pattern fixes the order Service Start, Service OnStart,
            // Library OnStart, a device id made of the machine name and an underscore, then
            // Service OnStop.
            Assert.Matches("(?s)Service Start.*Service OnStart.*Library OnStart.*DeviceId: " + Environment.MachineName + "_.*Service OnStop", ReadLog());
        }

        [Fact]
        public void AutoUpdateUninstallNotifiesTheRunningAgent()
        {
            File.Delete(ServiceLog);
            Library library = new Library();
            library.OnStart();
            try
            {
                // The auto-update installer's after-uninstall step must reach the listener started
                // above; the ten-second bound keeps a lost message from hanging the test.
                WaitFor(Task.Run(() => new AutoUpdateInstaller().RunAfterUninstall()), "the installer");
            }
            finally
            {
                library.OnStop();
            }
            // Library logs "Received " plus the message, so this line proves the datagram arrived
            // and matched the uninstall case.
            Assert.Contains("Received UNINSTALL_AUTO_UPDATE_SERVICE", ReadLog());
        }

        [Fact]
        public void AgentUninstallEndsTheDesktopApp()
        {
            // Any program started under the desktop app's name stands for it.
            string app = Path.Combine(Path.GetTempPath(), "detect_agent_interact_desktop");
            // Relies on /bin/sleep, so this test runs only where that file exists.
            File.Copy("/bin/sleep", app, true);
            // The program sleeps 60 seconds, so an exit within the ten-second wait means the
            // uninstall hook ended it.
            using (Process desktop = Process.Start(app, "60"))
            {
                new AgentInstaller().RunBeforeUninstall();
                Assert.True(desktop.WaitForExit(10000));
            }
        }

        [Fact]
        public void DeviceIdentityKeepsRefreshesOrRegeneratesTheSuffix()
        {
            // uuid.ini sits next to the library assembly; deleting it forces the first identity to
            // create a new suffix.
            string path = Path.Combine(Path.GetDirectoryName(typeof(Library).Assembly.Location), "uuid.ini");
            File.Delete(path);
            libs_app app = new libs_app();

            device_identity created = new device_identity(app, new List<string> { "00:11", "00:22" });
            // The file's first line is the suffix, and its second is macs= followed by the
            // addresses joined with semicolons.
            Assert.Equal(new[] { created.Suffix, "macs=00:11;00:22" }, File.ReadAllLines(path));

            // No MACs read: the stored suffix is kept unchecked.
            Assert.Equal(created.Suffix, new device_identity(app, new List<string>()).Suffix);
            Assert.Equal("macs=00:11;00:22", File.ReadAllLines(path)[1]);

            // One MAC still shared: the suffix stays and the list is refreshed.
            Assert.Equal(created.Suffix, new device_identity(app, new List<string> { "00:22", "00:33" }).Suffix);
            Assert.Equal("macs=00:22;00:33", File.ReadAllLines(path)[1]);

            // No MAC in common: the file came from another machine.
            device_identity cloned = new device_identity(app, new List<string> { "00:44" });
            Assert.NotEqual(created.Suffix, cloned.Suffix);
            // The old device id, the machine name plus an underscore plus the old suffix, is kept
            // on a third prev= line.
            Assert.Equal(Environment.MachineName + "_" + created.Suffix, cloned.PrevDeviceId);
            Assert.Equal(new[] { cloned.Suffix, "macs=00:44", "prev=" + cloned.PrevDeviceId }, File.ReadAllLines(path));
        }

        [Fact]
        public void DotEnvSetsPairsAndSkipsOtherLines()
        {
            string file = Path.GetTempFileName();
            // Expected results: A is set; B loses its leading space and the # note; C is a
            // comment; D is rejected because its value holds another =; E has no =; the blank line
            // is ignored.
            File.WriteAllLines(file, new[] { "DOTENV_A=1", " DOTENV_B=two # note", "# DOTENV_C=3", "DOTENV_D=x=y", "DOTENV_E", "" });
            DotEnv.Load(file);
            File.Delete(file);
            Assert.Equal("1", Environment.GetEnvironmentVariable("DOTENV_A"));
            Assert.Equal("two", Environment.GetEnvironmentVariable("DOTENV_B"));
            Assert.Null(Environment.GetEnvironmentVariable("DOTENV_C"));
            Assert.Null(Environment.GetEnvironmentVariable("DOTENV_D"));
            Assert.Null(Environment.GetEnvironmentVariable("DOTENV_E"));
        }

        [Fact]
        public void IpHelpersConvertBothWays()
        {
            // Octets are packed most significant first: 192<<24 | 168<<16 | 0<<8 | 1 = 0xC0A80001.
            Assert.Equal(0xC0A80001u, "192.168.0.1".ParseIp());
            Assert.Equal("192.168.0.1", 0xC0A80001u.ToIpString());
            Assert.Equal("255.0.0.7", "255.0.0.7".ParseIp().ToIpString());
            // With only three parts, the parser reaches for a missing fourth, which surfaces as
            // IndexOutOfRangeException.
            Assert.Throws<IndexOutOfRangeException>(() => "10.0.1".ParseIp());
        }
    }
}
