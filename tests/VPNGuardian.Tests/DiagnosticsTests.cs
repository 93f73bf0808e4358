using System.IO;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void DiagnosisNamesTheMissingVpnInTheStatesLanguage()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                Assert.Equal(string.Join(System.Environment.NewLine,
                    "Internet diagnosis result:",
                    string.Format(GuardianLocalization.T("en", "InternetDiagnosisVpnMissing"), "Surfshark"),
                    GuardianLocalization.T("en", "InternetDiagnosisSuggestVpn")), host.Manager.DiagnoseInternetProblem());

                host.Manager.SetLanguage("pl");
                Assert.StartsWith(GuardianLocalization.T("pl", "InternetDiagnosisHeader"), host.Manager.DiagnoseInternetProblem());
            }
        }

        [Fact]
        public void DiagnosisBranches()
        {
            GuardianStatus status = new GuardianStatus
            {
                LanguageCode = "en", ProtectionEnabled = true, SurfsharkConnected = true, SelectedVpnProviderName = "Surfshark",
                DefaultRouteOnVpn = false, FirewallHealthy = false, EnableSecureDnsBootstrap = true, DnsHealthy = false, MonitorHealthy = false
            };
            Assert.Equal(new[] { "InternetDiagnosisRouteProblem", "InternetDiagnosisFirewallProblem", "InternetDiagnosisDnsProblem", "InternetDiagnosisMonitorProblem", "InternetDiagnosisSuggestRepair" }, Keys(status, false));

            status.DefaultRouteOnVpn = true;
            status.FirewallHealthy = true;
            status.MonitorHealthy = true;
            status.EnableSecureDnsBootstrap = false;
            Assert.Equal(new[] { "InternetDiagnosisGuardianLooksOk" }, Keys(status, false));
            status.SurfsharkConnected = false;
            Assert.Equal(new[] { "InternetDiagnosisNoVpnDnsDisabled" }, Keys(status, true));

            status.ProtectionEnabled = false;
            status.CleanupFailed = true;
            status.LastCleanupError = "DNS Gone";
            status.RulesPresent = true;
            status.MonitorHealthy = false;
            Assert.Equal(new[] { "InternetDiagnosisCleanupFailed", "InternetDiagnosisDisabledFirewallProblem", "InternetDiagnosisDisabledMonitorProblem", "InternetDiagnosisSuggestRestore" }, Keys(status, false));
            status.CleanupFailed = false;
            status.RulesPresent = false;
            status.MonitorHealthy = true;
            Assert.Equal(new[] { "InternetDiagnosisGuardianOffLooksOk" }, Keys(status, false));
        }

        [Fact]
        public void ReportHoldsEverySectionWithThisMachinesValues()
        {
            using (TestHost host = new TestHost())
            {
                string path = Path.Combine(host.Folder, "report.txt");
                Assert.Equal(path, host.Manager.GenerateDiagnosticReport(path));
                string report = File.ReadAllText(path);
                foreach (string section in new[] { "VPN Guardian 2.0", "Executable: " + host.ExePath, "== Status ==", "== Config ==", "Public: enabled True, inbound Block, outbound Allow",
                    "== Firewall rules", "Enabled        Connected      Dedicated        Ethernet", "Ethernet: dhcp 192.0.2.53", "== DoH entries ==",
                    "Surfshark WireGuard: Surfshark WireGuard STOPPED", "Local dnsmasq 127.0.0.2: healthy, ", "Silent 127.0.0.3: not healthy, ", "== Recent log ==" })
                {
                    Assert.Contains(section, report);
                }

                Assert.Equal(host.App.Paths.LogDirectory, Path.GetDirectoryName(host.Manager.GenerateDiagnosticReport(null)));
            }
        }

        private static string[] Keys(GuardianStatus status, bool doesNotRequireVpn)
        {
            string[] lines = GuardianManager.BuildInternetDiagnosis(status, doesNotRequireVpn).Split(new[] { System.Environment.NewLine }, System.StringSplitOptions.None);
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Skip(lines, 1), line => KeyOf(line)));
        }

        private static string KeyOf(string line)
        {
            foreach (string key in new[] { "CleanupFailed", "VpnMissing", "SuggestVpn", "RouteProblem", "FirewallProblem", "DnsProblem", "MonitorProblem", "SuggestRepair", "NoVpnDnsDisabled",
                "DisabledFirewallProblem", "DisabledMonitorProblem", "SuggestRestore", "GuardianLooksOk", "GuardianOffLooksOk" })
            {
                if (line == string.Format(GuardianLocalization.T("en", "InternetDiagnosis" + key), "DNS Gone"))
                {
                    return "InternetDiagnosis" + key;
                }
            }

            return line;
        }
    }
}
