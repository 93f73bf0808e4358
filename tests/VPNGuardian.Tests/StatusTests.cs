/*
 * Checks how GuardianManager turns host state into a GuardianStatus. GetStatus runs the full
 * checks, reading interfaces, services and routes from the host. GetFastStatus reuses the health
 * results of the last full status but refreshes connection state and option-driven results. Two
 * tests call static helpers directly: BuildHealthSummary, whose branches are walked in order by
 * changing one input at a time, and SelectDnsServers, which ranks probe results by latency.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class StatusTests
    {
        [Fact]
        public void StatusReadsTheHostAndSeesTheTunnelComeUp()
        {
            using (TestHost host = new TestHost())
            {
                // Before VpnUp the tunnel adapter is already listed, but nothing reports
                // connected, there is no active tunnel mode or VPN route, and no rules or
                // scheduled tasks exist yet.
                GuardianStatus fresh = host.Manager.GetStatus();
                Assert.Equal(new[] { "SurfsharkWireGuard" }, fresh.VpnInterfaces);
                Assert.Equal(new[] { "Ethernet" }, fresh.PhysicalInterfaces);
                Assert.False(fresh.SurfsharkConnected);
                Assert.Equal(string.Empty, fresh.ActiveTunnelMode);
                Assert.False(fresh.DefaultRouteOnVpn);
                Assert.False(fresh.RulesPresent);
                Assert.False(fresh.MonitorTaskPresent);
                Assert.False(fresh.GuiTaskPresent);
                Assert.False(string.IsNullOrWhiteSpace(fresh.HealthSummary));

                // Enabling the tunnel adapter and starting its service is enough for the next full
                // status to report connected, WireGuard mode and the default route on the VPN.
                host.VpnUp();
                GuardianStatus up = host.Manager.GetStatus();
                Assert.True(up.SurfsharkConnected);
                Assert.Equal("WireGuard", up.ActiveTunnelMode);
                Assert.True(up.DefaultRouteOnVpn);
            }
        }

        [Fact]
        public void WildcardServiceNamesMatchByPrefixAndTheServiceDecidesTheConnection()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.DisableProtection();
                // The custom provider recognises tunnel services by a name prefix, so the
                // WireGuardTunnel$home service created below counts as one of its services.
                host.Manager.SetVpnProvider("custom");
                Assert.Equal(0, host.Tool("netsh.exe", "interface set interface name=\"SurfsharkWireGuard\" admin=enabled").ExitCode);
                Assert.Equal(0, host.Tool("sc.exe", "create WireGuardTunnel$home binPath= \"C:\\Program Files\\WireGuard\\wireguard.exe\" start= demand").ExitCode);
                // An enabled adapter and a created service are not enough; the service must be
                // running before the status reports connected.
                Assert.False(host.Manager.GetStatus().SurfsharkConnected);

                Assert.Equal(0, host.Tool("sc.exe", "start WireGuardTunnel$home").ExitCode);
                GuardianStatus status = host.Manager.GetStatus();
                Assert.True(status.SurfsharkConnected);
                Assert.Equal("WireGuard", status.ActiveTunnelMode);
            }
        }

        [Fact]
        public void FastStatusCopiesTheChecksOfTheLastFullStatus()
        {
            using (TestHost host = new TestHost())
            {
                // Before any full status has run there is no check result to copy, so
                // FirewallHealthy is null.
                Assert.Null(host.Manager.GetFastStatus().FirewallHealthy);
                GuardianStatus full = host.Manager.GetStatus();
                host.VpnUp();
                // After the VPN comes up, fast status keeps the earlier full status's firewall
                // result and summary but reports the new connection state.
                GuardianStatus fast = host.Manager.GetFastStatus();
                Assert.Equal(full.FirewallHealthy, fast.FirewallHealthy);
                Assert.Equal(full.HealthSummary, fast.HealthSummary);
                Assert.True(fast.SurfsharkConnected);

                // Fast status reports paranoid mode healthy right after the option is set, without
                // a new full status.
                host.Manager.SetOption("EnableParanoidMode", true);
                Assert.True(host.Manager.GetFastStatus().ParanoidModeHealthy);
            }
        }

        [Fact]
        public void HealthSummaryFollowsItsOrderOfBranches()
        {
            VpnProviderProfile surfshark = new VpnProviderProfile { Name = "Surfshark" };
            VpnProviderProfile noVpn = new VpnProviderProfile { Name = "No VPN", DoesNotRequireVpn = true };
            // Every check starts healthy; each later step changes one input so the summary falls
            // through to the next branch.
            GuardianHealthSnapshot green = new GuardianHealthSnapshot
            {
                FirewallHealthy = true, DnsHealthy = true, DohBootstrapHealthy = true, MonitorHealthy = true, NcsiPrivacyActive = true,
                ParanoidModeHealthy = true, LanCutModeHealthy = true, StrictTunnelHealthy = true, PrivacyGuardHealthy = true,
                DefaultRouteOnVpn = true, ActiveTunnelMode = "OpenVPN"
            };
            GuardianState state = GuardianState.CreateDefault();
            state.LanguageCode = "en";

            // With protection off, a failed cleanup takes precedence over the plain protection-off
            // message and appends LastCleanupError.
            state.ProtectionEnabled = false;
            state.CleanupFailed = true;
            state.LastCleanupError = "DNS Gone";
            Assert.Equal("Protection is off, but cleanup did not finish completely: DNS Gone", GuardianManager.BuildHealthSummary(state, surfshark, green, false));
            state.CleanupFailed = false;
            Assert.Equal(GuardianLocalization.T("en", "HealthProtectionOff"), GuardianManager.BuildHealthSummary(state, surfshark, green, false));

            // DoH bootstrap, paranoid mode and monitor all fail here, yet only Monitor is listed,
            // so with these settings the first two are not counted.
            state.ProtectionEnabled = true;
            state.RequireDohBootstrap = false;
            green.DohBootstrapHealthy = false;
            green.ParanoidModeHealthy = false;
            green.MonitorHealthy = false;
            Assert.Equal("Needs repair: Monitor.", GuardianManager.BuildHealthSummary(state, surfshark, green, true));
            green.MonitorHealthy = true;
            // With the last argument false, a no-VPN profile still gets its OK message, while a
            // VPN profile gets the fail-closed message with its provider name inserted.
            Assert.Equal(GuardianLocalization.T("en", "HealthNoVpnOk"), GuardianManager.BuildHealthSummary(state, noVpn, green, false));
            Assert.Equal("Fail-closed is active. Waiting for an active Surfshark tunnel.", GuardianManager.BuildHealthSummary(state, surfshark, green, false));
            // With the last argument true, an unknown default route and a route not yet on the VPN
            // each give their own message before the plain OK.
            green.DefaultRouteOnVpn = null;
            Assert.Equal(GuardianLocalization.T("en", "HealthRouteUnknown"), GuardianManager.BuildHealthSummary(state, surfshark, green, true));
            green.DefaultRouteOnVpn = false;
            Assert.Equal(GuardianLocalization.T("en", "HealthRoutePending"), GuardianManager.BuildHealthSummary(state, surfshark, green, true));
            green.DefaultRouteOnVpn = true;
            Assert.Equal(GuardianLocalization.T("en", "HealthOk"), GuardianManager.BuildHealthSummary(state, surfshark, green, true));
            // Strict validation turns the OK into a message naming the active tunnel mode;
            // additionally requiring WireGuard switches to a message of its own.
            state.EnableStrictTunnelValidation = true;
            Assert.Equal("Protection integrity confirmed. Strict tunnel: OK, active mode: OpenVPN.", GuardianManager.BuildHealthSummary(state, surfshark, green, true));
            state.RequireWireGuardTunnel = true;
            Assert.Equal(GuardianLocalization.T("en", "HealthStrictWireGuardOk"), GuardianManager.BuildHealthSummary(state, surfshark, green, true));
            // A failed strict check is listed under the short name "Strict", and the summary text
            // follows LanguageCode.
            green.StrictTunnelHealthy = false;
            state.LanguageCode = "de";
            Assert.Equal("Reparatur erforderlich: Strict.", GuardianManager.BuildHealthSummary(state, surfshark, green, true));
        }

        [Fact]
        public void DnsSelectionTakesTheFastestHealthyServersOrFallsBackInConfigOrder()
        {
            // Two servers are wanted out of three configured across two providers, and
            // MergeWithDefaults fills in any other settings.
            GuardianConfig config = GuardianConfig.MergeWithDefaults(new GuardianConfig
            {
                DesiredBootstrapDnsServerCount = 2,
                BootstrapDnsProviders = new List<DnsProviderConfig>
                {
                    new DnsProviderConfig { Name = "A", Servers = new List<string> { "127.0.0.2", "127.0.0.4" } },
                    new DnsProviderConfig { Name = "B", Servers = new List<string> { "127.0.0.5" } }
                }
            });
            List<DnsHealthResult> results = new List<DnsHealthResult>
            {
                new DnsHealthResult { ProviderName = "A", Server = "127.0.0.2", Healthy = true, LatencyMs = 40 },
                new DnsHealthResult { ProviderName = "A", Server = "127.0.0.4", Healthy = false, Error = "timed out" },
                new DnsHealthResult { ProviderName = "B", Server = "127.0.0.5", Healthy = true, LatencyMs = 7 }
            };

            // Healthy servers are sorted by latency and the unhealthy one is dropped: B at 7 ms
            // comes before A's first server at 40 ms, and the summary gives provider, server and
            // latency for each.
            DnsSelection fastest = GuardianManager.SelectDnsServers(config, results);
            Assert.Equal(new[] { "127.0.0.5", "127.0.0.2" }, fastest.Servers);
            Assert.Equal(new[] { "B", "A" }, fastest.ProviderNames);
            Assert.Equal("B 127.0.0.5 7 ms, A 127.0.0.2 40 ms", fastest.Summary);

            // When no probe is healthy, selection falls back to config order and takes the first
            // two servers, both from A, with a summary starting "auto-fallback".
            DnsSelection fallback = GuardianManager.SelectDnsServers(config, results.Select(result => new DnsHealthResult { ProviderName = result.ProviderName, Server = result.Server, Error = "timed out" }).ToList());
            Assert.Equal(new[] { "127.0.0.2", "127.0.0.4" }, fallback.Servers);
            Assert.Equal(new[] { "A" }, fallback.ProviderNames);
            Assert.StartsWith("auto-fallback", fallback.Summary);
        }
    }
}
