/*
 * Defines the plain data shapes that a network protection tool saves and passes around: user
 * settings, DNS provider lists, backups of DNS, firewall and registry values, interface and health
 * reports, an export bundle and captured process output. Only GuardianState has logic.
 * CreateDefault builds a settings object with every field set, and MergeWithDefaults repairs a
 * loaded one by filling null or blank fields and applying the dependencies between protection
 * flags.
 */
using System.Collections.Generic;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// Holds one DNS provider as a name, a DoH template string and its server addresses, with no
    /// validation.
    /// </summary>
    internal sealed class DnsProviderConfig
    {
        public string Name { get; set; }
        public string DohTemplate { get; set; }
        public List<string> Servers { get; set; }
    }

    /// <summary>
    /// Saved settings plus records of the last DNS scan, cleanup and action.
    /// </summary>
    internal sealed class GuardianState
    {
        public bool ProtectionEnabled { get; set; }
        public bool AutoEnableOnStartup { get; set; }
        public bool StartGuiWithWindows { get; set; }
        public bool EnableSecureDnsBootstrap { get; set; }
        public bool RequireDohBootstrap { get; set; }
        public bool EnableParanoidMode { get; set; }
        public bool EnableLanCutMode { get; set; }
        public bool EnableStrictTunnelValidation { get; set; }
        public bool RequireWireGuardTunnel { get; set; }
        public bool EnablePrivacyGuard { get; set; }
        public bool BlockNtpOutsideVpn { get; set; }
        public bool BlockStunOutsideVpn { get; set; }
        /// <summary>
        /// Nullable so a missing value can be told apart from false, which lets MergeWithDefaults
        /// fill it in as true.
        /// </summary>
        public bool? DisableWindowsConnectivityChecks { get; set; }
        public bool CleanupFailed { get; set; }
        public bool GuiStartMinimized { get; set; }
        public bool ShowAdvancedView { get; set; }
        public bool SetupCompleted { get; set; }
        public string SelectedVpnProviderId { get; set; }
        public string LanguageCode { get; set; }
        public List<string> ActiveSecureDnsProviders { get; set; }
        public List<string> ActiveSecureDnsServers { get; set; }
        /// <summary>
        /// UTC timestamps kept as strings; null means no such event has been recorded yet.
        /// </summary>
        public string LastDnsHealthScanUtc { get; set; }
        public string LastDnsHealthSummary { get; set; }
        public string LastCleanupError { get; set; }
        public string LastActionUtc { get; set; }

        /// <summary>
        /// Each call returns a new instance with its own empty lists, so callers never share list
        /// objects. The language is taken from the system rather than fixed.
        /// </summary>
        public static GuardianState CreateDefault()
        {
            return new GuardianState
            {
                ProtectionEnabled = true,
                AutoEnableOnStartup = true,
                StartGuiWithWindows = true,
                EnableSecureDnsBootstrap = true,
                RequireDohBootstrap = false,
                EnableParanoidMode = false,
                EnableLanCutMode = false,
                EnableStrictTunnelValidation = false,
                RequireWireGuardTunnel = false,
                EnablePrivacyGuard = true,
                BlockNtpOutsideVpn = true,
                BlockStunOutsideVpn = true,
                DisableWindowsConnectivityChecks = true,
                CleanupFailed = false,
                GuiStartMinimized = false,
                ShowAdvancedView = true,
                SetupCompleted = false,
                SelectedVpnProviderId = "surfshark",
                LanguageCode = GuardianLocalization.DetectSystemLanguageCode(),
                ActiveSecureDnsProviders = new List<string>(),
                ActiveSecureDnsServers = new List<string>(),
                LastDnsHealthScanUtc = null,
                LastDnsHealthSummary = string.Empty,
                LastCleanupError = string.Empty,
                LastActionUtc = null
            };
        }

        /// <summary>
        /// Changes and returns the same object it is given, and a null input yields fresh defaults.
        /// Only nullable or string fields can be detected as missing. Plain bools keep whatever was
        /// loaded, apart from the dependency rules at the end.
        /// </summary>
        public static GuardianState MergeWithDefaults(GuardianState state)
        {
            GuardianState defaults = CreateDefault();
            if (state == null)
            {
                return defaults;
            }

            if (state.ActiveSecureDnsProviders == null)
            {
                state.ActiveSecureDnsProviders = defaults.ActiveSecureDnsProviders;
            }

            if (state.ActiveSecureDnsServers == null)
            {
                state.ActiveSecureDnsServers = defaults.ActiveSecureDnsServers;
            }

            if (state.LastDnsHealthSummary == null)
            {
                state.LastDnsHealthSummary = string.Empty;
            }

            if (state.LastCleanupError == null)
            {
                state.LastCleanupError = string.Empty;
            }

            // A whitespace-only id counts as missing, so "  " becomes "surfshark".
            if (string.IsNullOrWhiteSpace(state.SelectedVpnProviderId))
            {
                state.SelectedVpnProviderId = defaults.SelectedVpnProviderId;
            }

            if (string.IsNullOrWhiteSpace(state.LanguageCode))
            {
                state.LanguageCode = GuardianLocalization.DetectSystemLanguageCode();
            }
            else
            {
                // A stored code is passed through normalization, so a saved value may differ from
                // the code actually used.
                state.LanguageCode = GuardianLocalization.NormalizeLanguageCode(state.LanguageCode);
            }

            if (!state.DisableWindowsConnectivityChecks.HasValue)
            {
                state.DisableWindowsConnectivityChecks = defaults.DisableWindowsConnectivityChecks;
            }

            // Requiring WireGuard implies strict validation. For example, true with false becomes
            // true with true. The reverse is not enforced.
            if (state.RequireWireGuardTunnel && !state.EnableStrictTunnelValidation)
            {
                state.EnableStrictTunnelValidation = true;
            }

            // Requiring DoH forces the secure DNS bootstrap on, because the requirement would mean
            // nothing without it.
            if (state.RequireDohBootstrap && !state.EnableSecureDnsBootstrap)
            {
                state.EnableSecureDnsBootstrap = true;
            }

            // With the privacy guard off, both leak blocks are cleared. Turning the guard back on
            // later leaves them false until they are set again.
            if (!state.EnablePrivacyGuard)
            {
                state.BlockNtpOutsideVpn = false;
                state.BlockStunOutsideVpn = false;
            }

            return state;
        }
    }

    /// <summary>
    /// One interface's DNS setup, recorded as alias, mode and server list.
    /// </summary>
    internal sealed class DnsBackupEntry
    {
        public string InterfaceAlias { get; set; }
        public string Mode { get; set; }
        public List<string> Servers { get; set; }
    }

    /// <summary>
    /// A firewall profile's default actions and flags, kept as text and bools.
    /// </summary>
    internal sealed class FirewallProfileBackup
    {
        public string Name { get; set; }
        public string DefaultInboundAction { get; set; }
        public string DefaultOutboundAction { get; set; }
        public bool Enabled { get; set; }
        public bool NotifyOnListen { get; set; }
    }

    /// <summary>
    /// HasValue separates a missing registry value from one stored as 0.
    /// </summary>
    internal sealed class RegistryDwordBackup
    {
        public bool HasValue { get; set; }
        public int Value { get; set; }
    }

    /// <summary>
    /// HasValue separates a missing string value from an empty or null one.
    /// </summary>
    internal sealed class RegistryStringBackup
    {
        public bool HasValue { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Interface fields are kept as raw strings with no parsing.
    /// </summary>
    internal sealed class NetInterfaceInfo
    {
        public string AdminState { get; set; }
        public string State { get; set; }
        public string Type { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// The result of probing one provider's server, with its latency in milliseconds and an error
    /// text.
    /// </summary>
    internal sealed class DnsHealthResult
    {
        public string ProviderName { get; set; }
        public string Server { get; set; }
        public bool Healthy { get; set; }
        public int LatencyMs { get; set; }
        public string Error { get; set; }
    }

    /// <summary>
    /// The chosen servers, their provider names and a readable summary.
    /// </summary>
    internal sealed class DnsSelection
    {
        public List<string> Servers { get; set; }
        public List<string> ProviderNames { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// Per-feature health flags plus the tunnel mode and a summary. DefaultRouteOnVpn is nullable,
    /// so it can report a state besides true or false.
    /// </summary>
    internal sealed class GuardianHealthSnapshot
    {
        public bool FirewallHealthy { get; set; }
        public bool DnsHealthy { get; set; }
        public bool DohBootstrapHealthy { get; set; }
        public bool MonitorHealthy { get; set; }
        public bool? DefaultRouteOnVpn { get; set; }
        public bool NcsiPrivacyActive { get; set; }
        public bool ParanoidModeHealthy { get; set; }
        public bool LanCutModeHealthy { get; set; }
        public bool StrictTunnelHealthy { get; set; }
        public bool PrivacyGuardHealthy { get; set; }
        public string ActiveTunnelMode { get; set; }
        public string Summary { get; set; }
    }

    /// <summary>
    /// Bundles settings and config with a schema version and an export timestamp string.
    /// </summary>
    internal sealed class GuardianExportPackage
    {
        public int SchemaVersion { get; set; }
        public string ExportedUtc { get; set; }
        public GuardianState Settings { get; set; }
        public GuardianConfig Config { get; set; }
    }

    /// <summary>
    /// A finished process's exit code and captured output streams.
    /// </summary>
    internal sealed class ProcessResult
    {
        public int ExitCode { get; set; }
        public string StandardOutput { get; set; }
        public string StandardError { get; set; }
    }
}
