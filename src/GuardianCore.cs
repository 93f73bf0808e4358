/*
 * Derives every file and folder location the tool uses from a single executable path, and defines
 * a flat record for reporting status. The paths class computes all locations once in its
 * constructor, rooted at the executable's directory. State and backup files go under a "state"
 * subfolder and the log goes under "logs". Private setters keep the values fixed after
 * construction. The status class is a plain set of settable properties with no logic, and its
 * nullable members can express "not determined" apart from false or zero.
 */
using System;
using System.IO;

namespace SurfsharkGuardianNative
{
    internal sealed class GuardianPaths
    {
        public GuardianPaths(string exePath)
        {
            // When the argument is null, empty or whitespace, a default executable name under the
            // app domain's base directory is used instead, so later Path.Combine calls never start
            // from an empty root; for example, "" becomes the base directory plus
            // "VPNGuardian.exe".
            exePath = string.IsNullOrWhiteSpace(exePath)
                ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VPNGuardian.exe")
                : exePath;
            // Path.GetDirectoryName returns null for a root such as "C:\", so the fallback keeps
            // BaseDirectory non-null; for "C:\Tools\VPNGuardian.exe" it yields "C:\Tools".
            BaseDirectory = Path.GetDirectoryName(exePath) ?? AppDomain.CurrentDomain.BaseDirectory;
            // Stores the substituted path, which is not necessarily the caller's argument.
            ExePath = exePath;
            ConfigPath = Path.Combine(BaseDirectory, "vpn-guardian.config.json");
            // A second config file name in the same directory as ConfigPath; nothing in this class
            // chooses between the two.
            LegacyConfigPath = Path.Combine(BaseDirectory, "surfshark-guardian.config.json");
            // These are only path strings; the constructor creates no directories, so any code
            // writing here must make sure they exist.
            StateDirectory = Path.Combine(BaseDirectory, "state");
            LogDirectory = Path.Combine(BaseDirectory, "logs");
            // Every state-related file hangs off StateDirectory, so changing that one path moves
            // the state file, the lock and all four backups together; with base "C:\Tools" this is
            // "C:\Tools\state\guardian-state.json".
            StatePath = Path.Combine(StateDirectory, "guardian-state.json");
            OperationLockPath = Path.Combine(StateDirectory, "operation.lock");
            FirewallBackupPath = Path.Combine(StateDirectory, "firewall-profiles.json");
            DnsBackupPath = Path.Combine(StateDirectory, "dns-backup.json");
            NcsiBackupPath = Path.Combine(StateDirectory, "ncsi-backup.json");
            ParanoidBackupPath = Path.Combine(StateDirectory, "paranoid-backup.json");
            LogPath = Path.Combine(LogDirectory, "guardian.log");
        }

        public string BaseDirectory { get; private set; }
        public string ExePath { get; private set; }
        public string ConfigPath { get; private set; }
        public string LegacyConfigPath { get; private set; }
        public string StateDirectory { get; private set; }
        public string LogDirectory { get; private set; }
        public string StatePath { get; private set; }
        public string OperationLockPath { get; private set; }
        public string FirewallBackupPath { get; private set; }
        public string DnsBackupPath { get; private set; }
        public string NcsiBackupPath { get; private set; }
        public string ParanoidBackupPath { get; private set; }
        public string LogPath { get; private set; }
    }

    /// <summary>
    /// There is no constructor or validation, so array and string members start as null and readers
    /// must allow for that.
    /// </summary>
    internal sealed class GuardianStatus
    {
        public bool IsAdministrator { get; set; }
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
        public bool DisableWindowsConnectivityChecks { get; set; }
        public bool CleanupFailed { get; set; }
        public bool GuiStartMinimized { get; set; }
        public bool ShowAdvancedView { get; set; }
        public bool SetupCompleted { get; set; }
        public bool SurfsharkConnected { get; set; }
        /// <summary>
        /// Nullable bool and int let a check report "unknown" as null, separate from a definite
        /// false or a count of zero.
        /// </summary>
        public bool? RulesPresent { get; set; }
        public int? FirewallRuleCount { get; set; }
        public bool? MonitorTaskPresent { get; set; }
        public bool? GuiTaskPresent { get; set; }
        public string[] VpnInterfaces { get; set; }
        public string[] PhysicalInterfaces { get; set; }
        public string[] BootstrapDnsProviderNames { get; set; }
        public string[] BootstrapDnsServers { get; set; }
        public string[] ActiveSecureDnsProviders { get; set; }
        public string[] ActiveSecureDnsServers { get; set; }
        public string ActiveTunnelMode { get; set; }
        /// <summary>
        /// Timestamps are held as strings, so their format is set by whatever code fills them, not
        /// by this type.
        /// </summary>
        public string LastDnsHealthScanUtc { get; set; }
        public string LastDnsHealthSummary { get; set; }
        public string LastCleanupError { get; set; }
        public string LastLogLine { get; set; }
        public string[] RecentLogLines { get; set; }
        public string LastActionUtc { get; set; }
        public string SelectedVpnProviderId { get; set; }
        public string SelectedVpnProviderName { get; set; }
        public string SelectedVpnProviderNote { get; set; }
        public string[] AvailableVpnProviderIds { get; set; }
        public string[] AvailableVpnProviderNames { get; set; }
        public string LanguageCode { get; set; }
        public string[] AvailableLanguageCodes { get; set; }
        public string[] AvailableLanguageNames { get; set; }
        /// <summary>
        /// The health flags are nullable for the same reason: null means not evaluated, which is
        /// different from a failed check.
        /// </summary>
        public bool? FirewallHealthy { get; set; }
        public bool? DnsHealthy { get; set; }
        public bool? DohBootstrapHealthy { get; set; }
        public bool? MonitorHealthy { get; set; }
        public bool? DefaultRouteOnVpn { get; set; }
        public bool? NcsiPrivacyActive { get; set; }
        public bool? ParanoidModeHealthy { get; set; }
        public bool? LanCutModeHealthy { get; set; }
        public bool? StrictTunnelHealthy { get; set; }
        public bool? PrivacyGuardHealthy { get; set; }
        public string HealthSummary { get; set; }
    }
}
