using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class ProtectionTests
    {
        private const string Ncsi = @"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet";
        private const string NetBios = @"SYSTEM\CurrentControlSet\Services\NetBT\Parameters";
        private const string Teredo = @"SOFTWARE\Policies\Microsoft\Windows\TCPIP\v6Transition";

        [Fact]
        public void EnableClosesTheFirewallAndWaitsForTheVpn()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();

                Assert.Equal(new[] { "Block", "Block", "Block" }, host.Outbound());
                Dictionary<string, bool> rules = host.Rules();
                foreach (string name in new[] { "AllowVpnInterfaces", "AllowProgram1", "AllowDnsUdp", "AllowDnsTcp", "AllowDhcp", "AllowLocalSubnet", "BlockNtp", "BlockStunUdp", "BlockStunTcp" })
                {
                    Assert.True(rules.ContainsKey("VPNGuardian-" + name), name);
                }

                Dictionary<string, object> ethernet = host.Adapter("Ethernet");
                Assert.Equal("static", ethernet["dnsMode"]);
                Assert.Equal(new object[] { "127.0.0.2" }, (object[])ethernet["staticDns"]);
                Dictionary<string, object> doh = host.Items("dohEntries").Single();
                Assert.Equal("127.0.0.2", doh["server"]);
                Assert.Equal("yes", doh["udpfallback"]);
                Assert.Equal(0, TestHost.RegistryValue(Ncsi, "EnableActiveProbing"));

                GuardianStatus waiting = host.Manager.GetStatus();
                Assert.Matches(@"^Local dnsmasq 127\.0\.0\.2 \d+ ms$", waiting.LastDnsHealthSummary);
                Assert.Equal("Fail-closed is active. Waiting for an active Surfshark tunnel.", waiting.HealthSummary);

                host.VpnUp();
                Assert.Equal("Protection integrity confirmed. Tunnel, firewall and DNS look correct.", host.Manager.GetStatus().HealthSummary);
            }
        }

        [Fact]
        public void DisableGivesTheHostBackAsItWasAndDeletesTheBackups()
        {
            using (TestHost host = new TestHost())
            {
                TestHost.WriteRegistry(NetBios, "NodeType", 8);
                host.Manager.DisableProtection();
                host.Manager.SetOption("EnableParanoidMode", true);
                host.Manager.SetOption("RequireDohBootstrap", true);
                string[] outboundBefore = host.Outbound();
                host.Manager.EnableProtection();
                Assert.Equal("Disabled", TestHost.RegistryValue(Teredo, "Teredo_State"));
                Assert.Equal(2, TestHost.RegistryValue(NetBios, "NodeType"));
                Assert.True(host.Manager.GetStatus().DohBootstrapHealthy);

                host.Manager.DisableProtection();
                Assert.Equal(outboundBefore, host.Outbound());
                Assert.Empty(host.Rules());
                Assert.Equal("dhcp", host.Adapter("Ethernet")["dnsMode"]);
                Assert.Empty(host.Items("dohEntries"));
                Assert.Equal(8, TestHost.RegistryValue(NetBios, "NodeType"));
                Assert.Null(TestHost.RegistryValue(Teredo, "Teredo_State"));
                Assert.Null(TestHost.RegistryValue(Ncsi, "EnableActiveProbing"));
                Assert.Equal(new[] { "guardian-state.json", "operation.lock" }, Directory.GetFiles(host.App.Paths.StateDirectory).Select(Path.GetFileName).OrderBy(name => name).ToArray());
                Assert.False(host.Manager.GetStatus().CleanupFailed);
            }
        }

        [Fact]
        public void AFailedRestoreKeepsItsBackupAndMarksCleanupUntilARepairSucceeds()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                string backup = File.ReadAllText(host.App.Paths.DnsBackupPath);
                File.WriteAllText(host.App.Paths.DnsBackupPath, backup.TrimEnd(']') + ",{\"InterfaceAlias\":\"Gone\",\"Mode\":\"dhcp\",\"Servers\":[]}]");

                Assert.Throws<System.InvalidOperationException>(() => host.Manager.DisableProtection());
                GuardianStatus failed = host.Manager.GetStatus();
                Assert.True(failed.CleanupFailed);
                Assert.Contains("Gone", failed.LastCleanupError);
                Assert.StartsWith("Protection is off, but cleanup did not finish completely", failed.HealthSummary);
                Assert.Equal(new[] { "Allow", "Allow", "Allow" }, host.Outbound());
                Assert.True(File.Exists(host.App.Paths.DnsBackupPath));

                File.WriteAllText(host.App.Paths.DnsBackupPath, backup);
                GuardianStatus repaired = host.Manager.RepairProtection();
                Assert.False(repaired.CleanupFailed);
                Assert.False(File.Exists(host.App.Paths.DnsBackupPath));
            }
        }

        [Fact]
        public void BackupsAreTakenOnceSoTheyKeepTheStateBeforeTheGuard()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                host.Manager.EnableProtection();
                Assert.Contains("\"DefaultOutboundAction\":\"Allow\"", File.ReadAllText(host.App.Paths.FirewallBackupPath));
                Assert.Contains("\"Mode\":\"dhcp\"", File.ReadAllText(host.App.Paths.DnsBackupPath));
                Assert.Contains("EnableActiveProbing\":{\"HasValue\":false", File.ReadAllText(host.App.Paths.NcsiBackupPath));
            }
        }

        [Fact]
        public void StrictModeAllowsTheVpnInterfacesOnlyWhileTheTunnelValidates()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.SetOption("EnableStrictTunnelValidation", true);
                Assert.False(host.Rules()["VPNGuardian-AllowVpnInterfaces"]);

                host.VpnUp();
                GuardianStatus status = host.Manager.RepairProtection();
                Assert.True(host.Rules()["VPNGuardian-AllowVpnInterfaces"]);
                Assert.True(status.StrictTunnelHealthy);
                Assert.Equal("Protection integrity confirmed. Strict tunnel: OK, active mode: WireGuard.", status.HealthSummary);
            }
        }

        [Fact]
        public void RepairPutsBackWhatWasRemoved()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                host.Tool("sc.exe", "stop SurfsharkGuardianMonitor");
                host.Tool("powershell.exe", "-Command \"Remove-NetFirewallRule -Group 'VPN Guardian'; Set-NetFirewallProfile -Profile Public -DefaultOutboundAction Allow\"");
                Assert.False(host.Manager.GetStatus().FirewallHealthy);

                GuardianStatus repaired = host.Manager.RepairProtection();
                Assert.True(repaired.FirewallHealthy);
                Assert.True(repaired.MonitorHealthy);
                Assert.Equal(new[] { "Block", "Block", "Block" }, host.Outbound());
            }
        }

        [Fact]
        public void TurningAnOptionOffTakesItsEffectAway()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                host.Manager.SetOption("EnableSecureDnsBootstrap", false);
                host.Manager.SetOption("DisableWindowsConnectivityChecks", false);
                Assert.Equal("dhcp", host.Adapter("Ethernet")["dnsMode"]);
                Assert.Empty(host.Items("dohEntries"));
                Assert.False(host.Rules().ContainsKey("VPNGuardian-AllowDnsUdp"));
                Assert.Null(TestHost.RegistryValue(Ncsi, "EnableActiveProbing"));
                Assert.Empty(host.Manager.GetStatus().ActiveSecureDnsServers);
            }
        }

        [Fact]
        public void RestoreInternetOpensTheHostEvenWithoutBackups()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                File.Delete(host.App.Paths.FirewallBackupPath);
                File.Delete(host.App.Paths.DnsBackupPath);

                GuardianStatus status = host.Manager.RestoreInternetEmergency();
                Assert.Equal(new[] { "Allow", "Allow", "Allow" }, host.Outbound());
                Assert.Equal("dhcp", host.Adapter("Ethernet")["dnsMode"]);
                Assert.Empty(host.Items("dohEntries"));
                Assert.False(status.ProtectionEnabled);
                Assert.False(status.AutoEnableOnStartup);
                Assert.Contains("[WARNING] Emergency internet restore", host.Log);
            }
        }

        [Fact]
        public void NoVpnProfileLeavesOutboundOpenAndKeepsItsBlocks()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.EnableProtection();
                host.Manager.SetVpnProvider("no-vpn");

                Assert.Equal(new[] { "Allow", "Allow", "Allow" }, host.Outbound());
                Assert.Equal(new[] { "VPNGuardian-BlockLocalSubnet", "VPNGuardian-BlockNtp", "VPNGuardian-BlockStunTcp", "VPNGuardian-BlockStunUdp" }, host.Rules().Keys.OrderBy(name => name).ToArray());
                Assert.Equal("static", host.Adapter("Ethernet")["dnsMode"]);
                Assert.Equal(2, TestHost.RegistryValue(NetBios, "NodeType"));
                Assert.Equal(GuardianLocalization.T("en", "HealthNoVpnOk"), host.Manager.GetStatus().HealthSummary);
            }
        }
    }
}
