/*
 * Gives each test its own copy of the application and its own host state. The static constructor
 * runs once: it puts stubs/bin first on PATH, sets the registry location, starts dnsmasq and
 * arranges for it to be killed at process exit. Each instance copies the application assembly to a
 * temporary folder, points WINDOWS_HOST_STATE at its host subfolder, clears the known registry
 * keys, optionally writes a config, then builds GuardianApplication. The environment variables and
 * registry are shared by the whole process, so test parallelisation is disabled for the assembly.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SurfsharkGuardianNative.Tests
{
    /// <summary>
    /// One test's machine: a copy of VPNGuardian.exe in a temporary folder, wired as Program wires
    /// it (GuardianApplication), with its own Windows host stand-in state. stubs/bin goes first on
    /// PATH, the registry is Mono's own under MONO_REGISTRY_PATH, and dnsmasq answers on
    /// 127.0.0.2 while nothing answers on 127.0.0.3.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        /// <summary>
        /// Every new TestHost deletes these keys under LocalMachine, so values written during one
        /// test are gone before the next.
        /// </summary>
        public static readonly string[] RegistryKeys =
        {
            @"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet",
            @"SOFTWARE\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator",
            @"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters",
            @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters",
            @"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient",
            @"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters",
            @"SOFTWARE\Policies\Microsoft\Windows\TCPIP\v6Transition"
        };

        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        static TestHost()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test output directory until it reaches the folder that holds
            // stubs/bin.
            while (!Directory.Exists(Path.Combine(folder, "stubs", "bin")))
            {
                folder = Path.GetDirectoryName(folder);
            }

            Environment.SetEnvironmentVariable("PATH", Path.Combine(folder, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // An existing MONO_REGISTRY_PATH is kept; otherwise one fixed folder under the temp
            // directory is used for every run.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH")))
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "vpnguardian-test-registry"));
            }

            // dnsmasq stays in the foreground (-k) with no config file, resolver list or hosts
            // file, and answers only example.com with a fixed address.
            Process dnsmasq = Process.Start(new ProcessStartInfo
            {
                FileName = "dnsmasq",
                Arguments = "-k --conf-file=/dev/null --listen-address=127.0.0.2 --bind-interfaces --port=53 --no-resolv --no-hosts --address=/example.com/192.0.2.10 --pid-file=",
                UseShellExecute = false,
                RedirectStandardError = true
            });
            // The process is killed when the test process exits, and any error from Kill, such as
            // dnsmasq having already exited, is swallowed.
            AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
            {
                try
                {
                    dnsmasq.Kill();
                }
                catch
                {
                }
            };
            // A short pause so dnsmasq can bind before the first test probes it.
            Thread.Sleep(300);
        }

        public TestHost(bool writeConfig = true)
        {
            // Eight hex characters from a new GUID keep each test's folder apart.
            Folder = Path.Combine(Path.GetTempPath(), "vpnguardian-test-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Folder);
            ExePath = Path.Combine(Folder, "VPNGuardian.exe");
            // The application assembly is copied under the name VPNGuardian.exe, so signing, the
            // .old file and relaunching all act on this test's own copy.
            File.Copy(typeof(GuardianManager).Assembly.Location, ExePath);
            // The variable is process-wide, so each new host redirects host state for everything
            // that reads it afterwards, including spawned tools.
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", Path.Combine(Folder, "host"));
            foreach (string key in RegistryKeys)
            {
                // Passing false means a key that does not exist is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(key, false);
            }

            if (writeConfig)
            {
                // One-second monitor interval and two DNS providers, one answered by dnsmasq and
                // one with no answer, so probes see both a healthy and a failing server.
                File.WriteAllText(Path.Combine(Folder, "vpn-guardian.config.json"),
                    "{\"MonitorIntervalSeconds\":1,\"DnsProbeHost\":\"example.com\",\"BootstrapDnsProviders\":["
                    + "{\"Name\":\"Local dnsmasq\",\"DohTemplate\":\"https://dns.example.test/dns-query\",\"Servers\":[\"127.0.0.2\"]},"
                    + "{\"Name\":\"Silent\",\"DohTemplate\":\"https://silent.example.test/dns-query\",\"Servers\":[\"127.0.0.3\"]}]}");
            }

            App = new GuardianApplication(ExePath);
            // Running a tool in the constructor fails the test early if PATH does not resolve the
            // tools.
            Assert.Equal(0, Tool("netsh.exe", "interface show interface").ExitCode);
        }

        public string Folder { get; private set; }
        public string ExePath { get; private set; }
        public GuardianApplication App { get; private set; }
        public GuardianManager Manager { get { return App.Manager; } }

        public string Log
        {
            // Returns empty text when nothing has been logged yet.
            get { return File.Exists(App.Paths.LogPath) ? File.ReadAllText(App.Paths.LogPath) : string.Empty; }
        }

        public ProcessResult Tool(string fileName, string arguments)
        {
            // Uses the application's own ShellHelper, so tests run tools the same way the manager
            // does.
            return ShellHelper.Run(fileName, arguments);
        }

        public void VpnUp()
        {
            Assert.Equal(0, Tool("netsh.exe", "interface set interface name=\"SurfsharkWireGuard\" admin=enabled").ExitCode);
            Assert.Equal(0, Tool("sc.exe", "start \"Surfshark WireGuard\"").ExitCode);
        }

        /// <summary>
        /// The stand-in's whole state, as the JSON it keeps.
        /// </summary>
        public Dictionary<string, object> Host()
        {
            string path = Path.Combine(Folder, "host", "windows-host-state.json");
            return (Dictionary<string, object>)Json.DeserializeObject(File.ReadAllText(path));
        }

        public List<Dictionary<string, object>> Items(string name)
        {
            // Casts the named top-level array to a list of objects; a missing name throws
            // KeyNotFoundException.
            return ((object[])Host()[name]).Cast<Dictionary<string, object>>().ToList();
        }

        public string[] Outbound()
        {
            return Items("firewallProfiles").Select(profile => (string)profile["DefaultOutboundAction"]).ToArray();
        }

        public Dictionary<string, bool> Rules()
        {
            // ToDictionary throws if two rules share a name.
            return Items("firewallRules").ToDictionary(rule => (string)rule["Name"], rule => (bool)rule["Enabled"]);
        }

        public Dictionary<string, object> Adapter(string name)
        {
            // Single throws unless exactly one adapter has the name; Service below returns null
            // when no service matches.
            return Items("adapters").Single(adapter => (string)adapter["name"] == name);
        }

        public Dictionary<string, object> Service(string name)
        {
            return Items("services").SingleOrDefault(service => (string)service["name"] == name);
        }

        public static object RegistryValue(string key, string name)
        {
            using (RegistryKey opened = Registry.LocalMachine.OpenSubKey(key))
            {
                // Returns null when the key does not exist, as well as when the value is absent.
                return opened == null ? null : opened.GetValue(name);
            }
        }

        public static void WriteRegistry(string key, string name, int value)
        {
            using (RegistryKey created = Registry.LocalMachine.CreateSubKey(key))
            {
                created.SetValue(name, value, RegistryValueKind.DWord);
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 200 ms and checks the condition before each sleep, so a condition
            // already true returns at once and one still false past the deadline fails the test.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "timed out waiting");
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            try
            {
                // Stops the monitor service a test may have started, then deletes the folder;
                // failures in either step are ignored so cleanup does not fail a test.
                Tool("sc.exe", "stop SurfsharkGuardianMonitor");
            }
            catch
            {
            }

            try
            {
                Directory.Delete(Folder, true);
            }
            catch
            {
            }
        }
    }
}
