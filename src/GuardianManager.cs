/*
 * Keeps a Windows network guard's settings and state in JSON files and brings the firewall, DNS
 * client, registry, monitor service and logon task in line with them. The setting and protection
 * commands run inside RunLocked. Each one loads config and state fresh from disk, changes and
 * saves the state, and then calls EnableCore or DisableCore, which apply or undo every effect and
 * keep once-only backups to undo from. GetStatus reads the host back, compares it with what
 * BuildFirewallRules and the state call for, and stores the result in lastStatus for GetFastStatus
 * to reuse. StartMonitorLoop repeats the firewall step, the strict tunnel toggle and the DNS
 * rescan every interval, and the diagnostics and local self-signing code use the same helpers.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// The engine behind every command and control: settings and state, the operation lock, the
    /// log, and every change to Windows' firewall, DNS client, registry, services and scheduled
    /// tasks. Windows is driven only through powershell.exe, netsh.exe, sc.exe and schtasks.exe
    /// (ShellHelper) and Microsoft.Win32.Registry; decisions stay in this class.
    /// </summary>
    internal sealed class GuardianManager
    {
        /// <summary>
        /// The service is created, configured, started, stopped and deleted under this name through
        /// sc.exe, and its presence and state are looked up under it in ReadServices' result.
        /// </summary>
        private const string MonitorServiceName = "SurfsharkGuardianMonitor";
        /// <summary>
        /// ApplyGuiTask creates and deletes the logon task under this name, and QueryGuiTask checks
        /// whether it exists.
        /// </summary>
        private const string GuiTaskName = "SurfsharkGuardianGui";
        /// <summary>
        /// Every rule is named this prefix plus its purpose through RuleName, and BuildHealth and
        /// the monitor look up the expected rules by that name. A rule created under another prefix
        /// counts as missing until ApplyFirewall replaces the group.
        /// </summary>
        private const string RulePrefix = "VPNGuardian-";
        /// <summary>
        /// Every stored UTC time uses this exact pattern. RunMonitorRound parses
        /// LastDnsHealthScanUtc back with it, and a value that does not match counts as a scan that
        /// is due.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss'Z'";
        /// <summary>
        /// Both the wait for other threads in RunLocked and the lock-file retry loop use this limit
        /// one after the other, so a caller can wait about twice this long before the
        /// TimeoutException.
        /// </summary>
        private const int OperationLockTimeoutMilliseconds = 30000;
        /// <summary>
        /// The receive timeout of each DNS probe socket. A server that does not answer within it is
        /// unhealthy, and the socket's exception message becomes its Error.
        /// </summary>
        private const int DnsProbeTimeoutMilliseconds = 2000;

        /// <summary>
        /// These are the names SetOption accepts. Each must name a settable GuardianState property
        /// that takes a bool, because SetOption writes it by reflection. Matching ignores case and
        /// surrounding spaces, and this list's spelling is what reflection gets.
        /// </summary>
        private static readonly string[] OptionNames =
        {
            "StartGuiWithWindows",
            "AutoEnableOnStartup",
            "EnableSecureDnsBootstrap",
            "RequireDohBootstrap",
            "EnableParanoidMode",
            "EnableLanCutMode",
            "EnableStrictTunnelValidation",
            "RequireWireGuardTunnel",
            "EnablePrivacyGuard",
            "BlockNtpOutsideVpn",
            "BlockStunOutsideVpn",
            "DisableWindowsConnectivityChecks",
            "GuiStartMinimized",
            "ShowAdvancedView"
        };

        /// <summary>
        /// Options that do not change what the protection enforces, so setting them never runs the
        /// repair path.
        /// </summary>
        private static readonly string[] ProtectionNeutralOptions =
        {
            "StartGuiWithWindows",
            "AutoEnableOnStartup",
            "GuiStartMinimized",
            "ShowAdvancedView"
        };

        /// <summary>
        /// Turning a parent off turns these off too, as the window greys the dependent boxes out.
        /// </summary>
        private static readonly Dictionary<string, string[]> OptionDependents = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "EnableSecureDnsBootstrap", new[] { "RequireDohBootstrap" } },
            { "EnableParanoidMode", new[] { "EnableLanCutMode" } },
            { "EnableStrictTunnelValidation", new[] { "RequireWireGuardTunnel" } },
            { "EnablePrivacyGuard", new[] { "BlockNtpOutsideVpn", "BlockStunOutsideVpn" } }
        };

        /// <summary>
        /// ApplyRegistry writes these while DisableWindowsConnectivityChecks is on, and
        /// RegistryMatches compares them for NcsiPrivacyActive. Each value is backed up under its
        /// key path plus value name.
        /// </summary>
        private static readonly RegistrySetting[] NcsiSettings =
        {
            new RegistrySetting(@"SYSTEM\CurrentControlSet\Services\NlaSvc\Parameters\Internet", "EnableActiveProbing", 0),
            new RegistrySetting(@"SOFTWARE\Policies\Microsoft\Windows\NetworkConnectivityStatusIndicator", "NoActiveProbe", 1)
        };

        /// <summary>
        /// These follow the same pattern for paranoid mode. The int entries go to the DWORD backup
        /// and are written as REG_DWORD, and the string entry goes to the string backup and is
        /// written as REG_SZ.
        /// </summary>
        private static readonly RegistrySetting[] ParanoidSettings =
        {
            new RegistrySetting(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters", "DisabledComponents", 0xFF),
            new RegistrySetting(@"SYSTEM\CurrentControlSet\Services\NetBT\Parameters", "NodeType", 2),
            new RegistrySetting(@"SOFTWARE\Policies\Microsoft\Windows NT\DNSClient", "EnableMulticast", 0),
            new RegistrySetting(@"SYSTEM\CurrentControlSet\Services\Dnscache\Parameters", "EnableMDNS", 0),
            new RegistrySetting(@"SOFTWARE\Policies\Microsoft\Windows\TCPIP\v6Transition", "Teredo_State", "Disabled")
        };

        /// <summary>
        /// Matches one row of netsh's interface table: admin state, state, type, then everything
        /// else as the name, so interface names that contain spaces survive. Header and separator
        /// rows do not start with Enabled or Disabled, so they do not match and are skipped.
        /// </summary>
        private static readonly Regex InterfaceLine = new Regex(@"^\s*(Enabled|Disabled)\s+(\S+)\s+(\S+)\s+(.+?)\s*$", RegexOptions.IgnoreCase);

        private readonly GuardianPaths paths;
        /// <summary>
        /// The same serializer handles config, state, backups and exports, and it also parses
        /// PowerShell's ConvertTo-Json output in RunPowerShellJson.
        /// </summary>
        private readonly JavaScriptSerializer serializer;
        /// <summary>
        /// Serialises log writes among this process's threads. Other processes append to the same
        /// file through its FileShare.ReadWrite open.
        /// </summary>
        private readonly object logSync = new object();
        /// <summary>
        /// The monitor object RunLocked waits on. Because Monitor is re-entrant, a thread that
        /// already holds it can nest RunLocked calls, which operationDepth counts.
        /// </summary>
        private readonly object operationSync = new object();
        /// <summary>
        /// The open lock-file stream while operationDepth is above zero, and null otherwise. Only
        /// the outermost RunLocked opens and disposes it.
        /// </summary>
        private FileStream operationLock;
        /// <summary>
        /// The RunLocked nesting depth. It is only read and written while operationSync is held.
        /// </summary>
        private int operationDepth;
        /// <summary>
        /// The last full GetStatus result, or null before the first. GetFastStatus reads it once
        /// into a local so that a concurrent GetStatus cannot swap it halfway through the copy.
        /// </summary>
        private GuardianStatus lastStatus;

        public GuardianManager(GuardianPaths paths, JavaScriptSerializer serializer)
        {
            this.paths = paths;
            this.serializer = serializer;
        }

        // ------------------------------------------------------------------ settings and state

        public void SetOption(string name, bool value)
        {
            // A null name becomes empty and so matches nothing. A match returns the OptionNames
            // spelling, which GetProperty needs because it compares names with case.
            string option = OptionNames.FirstOrDefault(candidate => string.Equals(candidate, (name ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
            if (option == null)
            {
                // This is thrown before the lock is taken. Text reads the saved language for the
                // message.
                throw new ArgumentException(string.Format(Text("ErrorUnknownOption"), name));
            }

            // The delegate sets this flag and it is read after RunLocked returns, so the full
            // status refresh runs outside the lock.
            bool repaired = false;
            RunLocked(delegate
            {
                GuardianState state = LoadState();
                typeof(GuardianState).GetProperty(option).SetValue(state, value);
                string[] dependents;
                // Only turning a parent off cascades, and turning it on leaves the dependents as
                // they were. For example, EnablePrivacyGuard false also clears BlockNtpOutsideVpn
                // and BlockStunOutsideVpn.
                if (!value && OptionDependents.TryGetValue(option, out dependents))
                {
                    foreach (string dependent in dependents)
                    {
                        typeof(GuardianState).GetProperty(dependent).SetValue(state, false);
                    }
                }

                state = GuardianState.MergeWithDefaults(state);
                // The option is saved before any Windows change. If the service, task or repair
                // step below throws, the new value stays stored and the exception reaches the
                // caller.
                SaveState(state);
                WriteLog("INFO", "Option " + option + " set to " + value + ".");

                // This option only creates or deletes the logon task; protection is not touched.
                if (string.Equals(option, "StartGuiWithWindows", StringComparison.OrdinalIgnoreCase))
                {
                    ApplyGuiTask(value);
                }
                else if (string.Equals(option, "AutoEnableOnStartup", StringComparison.OrdinalIgnoreCase))
                {
                    // This option changes only the monitor's start type. Without an installed
                    // service nothing runs here, and SetupGuardian later installs it with the
                    // saved value.
                    Dictionary<string, string> services = ReadServices();
                    if (services.ContainsKey(MonitorServiceName))
                    {
                        // The start type is "auto" while protection or auto-enable is on, and
                        // "demand" only when both are off.
                        RunChecked("sc.exe", "config " + MonitorServiceName + " start= " + MonitorStartType(state.ProtectionEnabled, state.AutoEnableOnStartup));
                    }
                }
                else if (state.ProtectionEnabled && !ProtectionNeutralOptions.Any(neutral => string.Equals(neutral, option, StringComparison.OrdinalIgnoreCase)))
                {
                    // Passing false means this is not the monitor, so EnableCore also starts the
                    // service if it is not running.
                    EnableCore(false);
                    repaired = true;
                }
            });
            // Runs after the lock is released, so the status read does not hold up other
            // processes.
            RefreshChecksAfterRepair(repaired);
        }

        /// <summary>
        /// The repair path ends, as RepairProtection does, with a full status, so that the checks
        /// GetFastStatus copies describe the protection just applied.
        /// </summary>
        private void RefreshChecksAfterRepair(bool repaired)
        {
            if (repaired)
            {
                // GetStatus is called to store a fresh lastStatus; its return value is not needed
                // here.
                GetStatus();
            }
        }

        public void SetVpnProvider(string providerId)
        {
            // This follows the same pattern as SetOption: the delegate records whether it
            // re-applied protection, and the status refresh happens after the lock.
            bool repaired = false;
            RunLocked(delegate
            {
                GuardianConfig config = LoadConfig();
                GuardianState state = LoadState();
                // The id is trimmed and matched ignoring case. The stored value at the next step
                // is the profile's own spelling.
                VpnProviderProfile profile = config.VpnProviderProfiles.FirstOrDefault(candidate => string.Equals(candidate.Id, (providerId ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase));
                if (profile == null)
                {
                    // The message lists every configured id, joined by ", ", so the caller can see
                    // the valid choices.
                    throw new ArgumentException(string.Format(
                        GuardianLocalization.T(state.LanguageCode, "ErrorUnknownVpnProvider"),
                        providerId,
                        string.Join(", ", config.VpnProviderProfiles.Select(candidate => candidate.Id).ToArray())));
                }

                state.SelectedVpnProviderId = profile.Id;
                // A profile that needs no tunnel turns on what its Note promises.
                if (profile.DoesNotRequireVpn)
                {
                    // These options are only ever turned on here. Switching to a profile that
                    // needs a tunnel afterwards leaves them on until they are changed.
                    state.EnableSecureDnsBootstrap = true;
                    state.EnablePrivacyGuard = true;
                    state.BlockNtpOutsideVpn = true;
                    state.BlockStunOutsideVpn = true;
                    state.EnableParanoidMode = true;
                    state.EnableLanCutMode = true;
                    state.DisableWindowsConnectivityChecks = true;
                }

                state = GuardianState.MergeWithDefaults(state);
                SaveState(state);
                WriteLog("INFO", "VPN provider set to " + profile.Id + " (" + profile.Name + ").");
                // With protection off the new profile is only saved. EnableCore applies it at the
                // next enable, including the firewall profile backup or restore that depends on
                // DoesNotRequireVpn.
                if (state.ProtectionEnabled)
                {
                    EnableCore(false);
                    repaired = true;
                }
            });
            RefreshChecksAfterRepair(repaired);
        }

        public void SetLanguage(string languageCode)
        {
            RunLocked(delegate
            {
                GuardianState state = LoadState();
                // The code is normalised by GuardianLocalization. No Windows setting depends on
                // the language, so there is no repair.
                state.LanguageCode = GuardianLocalization.NormalizeLanguageCode(languageCode);
                SaveState(state);
                WriteLog("INFO", "Language set to " + state.LanguageCode + ".");
            });
        }

        public string ExportSettings(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // The default name carries the local time to the second. Two exports within one
                // second share the name, and WriteJson's replace keeps only the second.
                path = Path.Combine(paths.BaseDirectory, "surfshark-guardian-export-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".json");
            }

            // The full path is returned and logged, so a relative argument still tells the caller
            // where the file went.
            path = Path.GetFullPath(path);
            // The export is not locked. It holds the state as saved, including ProtectionEnabled
            // and SetupCompleted, plus the merged config; LoadConfig may create the config file
            // first.
            GuardianExportPackage package = new GuardianExportPackage
            {
                SchemaVersion = 1,
                ExportedUtc = UtcNow(),
                Settings = LoadState(),
                Config = LoadConfig()
            };
            WriteJson(path, package);
            WriteLog("INFO", "Settings exported to " + path + ".");
            return path;
        }

        /// <summary>
        /// Replaces settings and config with an export's, keeping this machine's SetupCompleted, and
        /// brings protection to the imported ProtectionEnabled.
        /// </summary>
        public GuardianStatus ImportSettings(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                throw new FileNotFoundException(string.Format(Text("ErrorImportFileMissing"), path), path);
            }

            GuardianExportPackage package;
            // Any read or parse failure is handled below exactly like a package that has neither
            // part.
            try
            {
                package = serializer.Deserialize<GuardianExportPackage>(File.ReadAllText(path));
            }
            catch (Exception)
            {
                package = null;
            }

            // A package needs at least one of Settings and Config. A part that is missing keeps
            // this machine's current value.
            if (package == null || (package.Settings == null && package.Config == null))
            {
                throw new InvalidDataException(Text("ErrorImportInvalid"));
            }

            RunLocked(delegate
            {
                // The current state is read under the lock, so its ProtectionEnabled decides below
                // whether a disable is needed.
                GuardianState current = LoadState();
                GuardianState imported = package.Settings == null ? current : GuardianState.MergeWithDefaults(package.Settings);
                // SetupCompleted describes whether this machine has the service and task, so the
                // imported value is ignored.
                imported.SetupCompleted = current.SetupCompleted;
                GuardianConfig config = package.Config == null ? LoadConfig() : GuardianConfig.MergeWithDefaults(package.Config);
                // The config is written directly. The state goes through SaveState, which stamps
                // LastActionUtc.
                WriteJson(paths.ConfigPath, config);
                SaveState(imported);
                WriteLog("INFO", "Settings imported from " + Path.GetFullPath(path) + ".");

                // Protection ends where the imported state says. If imported is on, enable
                // re-applies everything. If imported is off and protection was on, disable runs
                // and its errors are only kept in the state, unlike DisableProtection. If both are
                // off, nothing runs.
                if (imported.ProtectionEnabled)
                {
                    EnableCore(false);
                }
                else if (current.ProtectionEnabled)
                {
                    DisableCore();
                }
            });
            // The full status is taken after the lock and also refreshes lastStatus.
            return GetStatus();
        }

        public GuardianStatus GetStatus()
        {
            // Nothing here takes the lock. The files are read as they are, and LoadConfig may
            // write a default or migrated config.
            GuardianConfig config = LoadConfig();
            GuardianState state = LoadState();
            VpnProviderProfile profile = GetSelectedProfile(config, state);
            GuardianStatus status = CreateStatus(state, config, profile);
            // Passing true reads the default route, which strict tunnel validation and the route
            // health need.
            ConnectionInfo connection = ReadConnection(state, profile, true);
            FillConnection(status, connection);

            // TryRead turns any failed read into null. A null becomes an unknown (null) status
            // field and a failing check, instead of an exception.
            Dictionary<string, bool> rules = TryRead(ReadGuardianRules);
            List<FirewallProfileBackup> profiles = TryRead(ReadFirewallProfiles);
            status.RulesPresent = rules == null ? (bool?)null : rules.Count > 0;
            status.FirewallRuleCount = rules == null ? (int?)null : rules.Count;
            status.GuiTaskPresent = QueryGuiTask();

            // The health checks compare the host against the rules BuildFirewallRules wants for
            // this same state, profile and connection.
            GuardianHealthSnapshot health = BuildHealth(state, profile, connection, rules, profiles);
            status.FirewallHealthy = health.FirewallHealthy;
            status.DnsHealthy = health.DnsHealthy;
            status.DohBootstrapHealthy = health.DohBootstrapHealthy;
            status.MonitorHealthy = health.MonitorHealthy;
            status.DefaultRouteOnVpn = health.DefaultRouteOnVpn;
            status.NcsiPrivacyActive = health.NcsiPrivacyActive;
            status.ParanoidModeHealthy = health.ParanoidModeHealthy;
            status.LanCutModeHealthy = health.LanCutModeHealthy;
            status.StrictTunnelHealthy = health.StrictTunnelHealthy;
            status.PrivacyGuardHealthy = health.PrivacyGuardHealthy;
            status.HealthSummary = health.Summary;
            // This is the only place lastStatus is written, so GetFastStatus reflects the most
            // recent full status.
            lastStatus = status;
            return status;
        }

        /// <summary>
        /// Reads only interfaces and services; the checks, the route and the firewall counts come
        /// from the last GetStatus of this manager (null before the first).
        /// </summary>
        public GuardianStatus GetFastStatus()
        {
            GuardianConfig config = LoadConfig();
            GuardianState state = LoadState();
            VpnProviderProfile profile = GetSelectedProfile(config, state);
            GuardianStatus status = CreateStatus(state, config, profile);
            GuardianStatus last = lastStatus;
            // Passing false skips Get-NetRoute. The route is taken from the last full status
            // instead, null before the first one.
            ConnectionInfo connection = ReadConnection(state, profile, false);
            connection.DefaultRouteOnVpn = last == null ? null : last.DefaultRouteOnVpn;
            // ReadConnection validated the tunnel with a null route, which always fails strict
            // validation. Running the validation again with the cached route keeps Connected in
            // step with the last full status.
            ValidateTunnel(state, profile, connection);
            FillConnection(status, connection);
            // Before the first GetStatus these fields keep their defaults, and the firewall and
            // health fields stay unset.
            if (last != null)
            {
                status.RulesPresent = last.RulesPresent;
                status.FirewallRuleCount = last.FirewallRuleCount;
                status.GuiTaskPresent = last.GuiTaskPresent;
                status.FirewallHealthy = last.FirewallHealthy;
                status.DnsHealthy = last.DnsHealthy;
                status.DohBootstrapHealthy = last.DohBootstrapHealthy;
                status.MonitorHealthy = last.MonitorHealthy;
                status.NcsiPrivacyActive = last.NcsiPrivacyActive;
                status.ParanoidModeHealthy = last.ParanoidModeHealthy;
                status.LanCutModeHealthy = last.LanCutModeHealthy;
                status.StrictTunnelHealthy = last.StrictTunnelHealthy;
                status.PrivacyGuardHealthy = last.PrivacyGuardHealthy;
                status.HealthSummary = last.HealthSummary;
            }

            return status;
        }

        public void WriteLog(string level, string message)
        {
            // Any failure, such as a locked or missing folder, is swallowed, so logging never
            // breaks the command that logs.
            try
            {
                lock (logSync)
                {
                    // The folder is created on every write, so a deleted log folder comes back
                    // with the next line.
                    Directory.CreateDirectory(paths.LogDirectory);
                    // Each line is local time in a fixed invariant format, then the level in
                    // brackets, then the message. ReadLogTail splits the file back into these
                    // lines.
                    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " [" + level + "] " + message + Environment.NewLine;
                    // Append with FileShare.ReadWrite lets the window, a command line and the
                    // service write to and read the same file. Each line goes out in a single
                    // Write call.
                    using (FileStream stream = new FileStream(paths.LogPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    {
                        byte[] bytes = Encoding.UTF8.GetBytes(line);
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch
            {
            }
        }

        private GuardianConfig LoadConfig()
        {
            GuardianConfig config;
            // The order is current file, then legacy file, then defaults. The legacy config is
            // copied to the current path and the legacy file is left in place. After the first
            // call the current file always exists, even when the call came from an unlocked read.
            if (File.Exists(paths.ConfigPath))
            {
                config = serializer.Deserialize<GuardianConfig>(File.ReadAllText(paths.ConfigPath));
            }
            else if (File.Exists(paths.LegacyConfigPath))
            {
                config = GuardianConfig.MergeWithDefaults(serializer.Deserialize<GuardianConfig>(File.ReadAllText(paths.LegacyConfigPath)));
                WriteJson(paths.ConfigPath, config);
                WriteLog("INFO", "Config migrated from " + paths.LegacyConfigPath + ".");
            }
            else
            {
                config = GuardianConfig.CreateDefault();
                WriteJson(paths.ConfigPath, config);
            }

            // Every caller gets missing fields filled from the defaults. The merged result is not
            // written back when the file already existed.
            return GuardianConfig.MergeWithDefaults(config);
        }

        private GuardianState LoadState()
        {
            // A missing state file gives the defaults without writing anything. A file the
            // serializer cannot parse throws to the caller; Text is the one place that falls back.
            return File.Exists(paths.StatePath)
                ? GuardianState.MergeWithDefaults(serializer.Deserialize<GuardianState>(File.ReadAllText(paths.StatePath)))
                : GuardianState.CreateDefault();
        }

        private void SaveState(GuardianState state)
        {
            // Every save stamps LastActionUtc, so the status shows when the state was last written
            // by any command.
            state.LastActionUtc = UtcNow();
            WriteJson(paths.StatePath, state);
        }

        /// <summary>
        /// Writes a temporary file first and then replaces the target, so a reader never sees half
        /// a file.
        /// </summary>
        private void WriteJson(string path, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            // The temporary file sits beside the target, so File.Replace and File.Move stay within
            // one volume.
            string temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, serializer.Serialize(value));
            if (File.Exists(path))
            {
                // File.Replace needs an existing target. Passing null for the backup name means no
                // copy of the old file is kept.
                File.Replace(temporaryPath, path, null);
            }
            else
            {
                File.Move(temporaryPath, path);
            }
        }

        private T ReadJson<T>(string path) where T : class
        {
            // A missing file gives null, which the restore methods treat as having no backup.
            return File.Exists(path) ? serializer.Deserialize<T>(File.ReadAllText(path)) : null;
        }

        private static string UtcNow()
        {
            // Stored times use TimeFormat so RunMonitorRound can parse them back exactly.
            return DateTime.UtcNow.ToString(TimeFormat, CultureInfo.InvariantCulture);
        }

        private string Text(string key)
        {
            string languageCode;
            try
            {
                // Reading the state can throw on an unreadable file. Falling back to English means
                // error messages can still be built when the state file itself is the problem.
                languageCode = LoadState().LanguageCode;
            }
            catch
            {
                languageCode = "en";
            }

            return GuardianLocalization.T(languageCode, key);
        }

        /// <summary>
        /// Holds the operation lock: a monitor for this process's threads and the lock file, opened
        /// with FileShare.None and locked on its first byte (Mono honours only the byte lock
        /// between processes), for the window, a command line and the monitor service. Re-entrant
        /// on one thread; gives up after 30 s.
        /// </summary>
        private void RunLocked(Action action)
        {
            // This waits only on other threads of this process. The timeout raises the localized
            // busy message before any work is done.
            if (!Monitor.TryEnter(operationSync, OperationLockTimeoutMilliseconds))
            {
                throw new TimeoutException(Text("ErrorOperationBusy"));
            }

            try
            {
                // Only the outermost call opens the lock file; nested calls on the same thread
                // just count. If AcquireOperationLock throws, the depth stays zero and the outer
                // finally still releases the monitor.
                if (operationDepth == 0)
                {
                    operationLock = AcquireOperationLock();
                }

                operationDepth++;
                try
                {
                    action();
                }
                finally
                {
                    operationDepth--;
                    // The outermost exit disposes the stream, which closes the file and releases
                    // its byte lock, so another process can take the lock.
                    if (operationDepth == 0)
                    {
                        operationLock.Dispose();
                        operationLock = null;
                    }
                }
            }
            finally
            {
                Monitor.Exit(operationSync);
            }
        }

        private FileStream AcquireOperationLock()
        {
            // The lock file lives in the state folder, which is created on demand so the first
            // command can lock.
            Directory.CreateDirectory(paths.StateDirectory);
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(OperationLockTimeoutMilliseconds);
            while (true)
            {
                FileStream stream = null;
                try
                {
                    // While another process holds the file, FileShare.None makes this open fail
                    // with IOException. The byte lock on the next line adds the cross-process
                    // guarantee.
                    stream = new FileStream(paths.OperationLockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // Lock throws IOException when another handle already holds byte 0, which
                    // sends the loop into a retry.
                    stream.Lock(0, 1);
                    return stream;
                }
                catch (IOException)
                {
                    // A stream that opened but could not lock is closed, so the retry does not
                    // keep a handle that blocks the current owner.
                    if (stream != null)
                    {
                        stream.Dispose();
                    }

                    // The deadline counts from the first attempt. Exceptions other than
                    // IOException, such as a denied access, skip the retries and reach the caller
                    // at once.
                    if (DateTime.UtcNow >= deadline)
                    {
                        throw new TimeoutException(Text("ErrorOperationBusy"));
                    }

                    // The loop retries every 100 ms, which is about 300 attempts within the 30 s
                    // limit.
                    Thread.Sleep(100);
                }
            }
        }

        private GuardianStatus CreateStatus(GuardianState state, GuardianConfig config, VpnProviderProfile profile)
        {
            // The tail is read once and feeds both RecentLogLines and LastLogLine. An empty log
            // gives an empty last line.
            string[] recentLogLines = ReadLogTail(20);
            // The options and lists are copied from the state and config into a new object.
            // DisableWindowsConnectivityChecks == true turns a missing value into false, and
            // ServersOf lets a provider without servers add none to BootstrapDnsServers.
            return new GuardianStatus
            {
                IsAdministrator = IsAdministrator(),
                ProtectionEnabled = state.ProtectionEnabled,
                AutoEnableOnStartup = state.AutoEnableOnStartup,
                StartGuiWithWindows = state.StartGuiWithWindows,
                EnableSecureDnsBootstrap = state.EnableSecureDnsBootstrap,
                RequireDohBootstrap = state.RequireDohBootstrap,
                EnableParanoidMode = state.EnableParanoidMode,
                EnableLanCutMode = state.EnableLanCutMode,
                EnableStrictTunnelValidation = state.EnableStrictTunnelValidation,
                RequireWireGuardTunnel = state.RequireWireGuardTunnel,
                EnablePrivacyGuard = state.EnablePrivacyGuard,
                BlockNtpOutsideVpn = state.BlockNtpOutsideVpn,
                BlockStunOutsideVpn = state.BlockStunOutsideVpn,
                DisableWindowsConnectivityChecks = state.DisableWindowsConnectivityChecks == true,
                CleanupFailed = state.CleanupFailed,
                GuiStartMinimized = state.GuiStartMinimized,
                ShowAdvancedView = state.ShowAdvancedView,
                SetupCompleted = state.SetupCompleted,
                BootstrapDnsProviderNames = config.BootstrapDnsProviders.Select(provider => provider.Name).ToArray(),
                BootstrapDnsServers = config.BootstrapDnsProviders.SelectMany(ServersOf).ToArray(),
                ActiveSecureDnsProviders = state.ActiveSecureDnsProviders.ToArray(),
                ActiveSecureDnsServers = state.ActiveSecureDnsServers.ToArray(),
                LastDnsHealthScanUtc = state.LastDnsHealthScanUtc,
                LastDnsHealthSummary = state.LastDnsHealthSummary,
                LastCleanupError = state.LastCleanupError,
                LastActionUtc = state.LastActionUtc,
                RecentLogLines = recentLogLines,
                LastLogLine = recentLogLines.Length > 0 ? recentLogLines[recentLogLines.Length - 1] : string.Empty,
                SelectedVpnProviderId = profile.Id,
                SelectedVpnProviderName = profile.Name,
                SelectedVpnProviderNote = profile.Note,
                AvailableVpnProviderIds = config.VpnProviderProfiles.Select(candidate => candidate.Id).ToArray(),
                AvailableVpnProviderNames = config.VpnProviderProfiles.Select(candidate => candidate.Name).ToArray(),
                LanguageCode = state.LanguageCode,
                AvailableLanguageCodes = GuardianLocalization.Languages.Select(language => language.Code).ToArray(),
                AvailableLanguageNames = GuardianLocalization.Languages.Select(language => language.Name).ToArray()
            };
        }

        private string[] ReadLogTail(int count)
        {
            try
            {
                // A missing log gives an empty tail rather than an error.
                if (!File.Exists(paths.LogPath))
                {
                    return new string[0];
                }

                // FileShare.ReadWrite and Delete let WriteLog, in this or another process, append
                // while the tail is read.
                using (FileStream stream = new FileStream(paths.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (StreamReader reader = new StreamReader(stream))
                {
                    // Both line endings are split, and blank lines are dropped so they do not take
                    // places in the tail.
                    string[] lines = reader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    return lines.Skip(Math.Max(0, lines.Length - count)).ToArray();
                }
            }
            catch
            {
                // Any read failure gives an empty tail, so the status still builds.
                return new string[0];
            }
        }

        private static bool IsAdministrator()
        {
            try
            {
                // This checks the current token against the built-in Administrators role. Any
                // failure is read as false.
                return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch
            {
                return false;
            }
        }

        private static VpnProviderProfile GetSelectedProfile(GuardianConfig config, GuardianState state)
        {
            // The selected id is tried first, then the fixed default id shown here, then the first
            // profile in config order. First throws on an empty list, so the config must hold at
            // least one profile.
            return config.VpnProviderProfiles.FirstOrDefault(profile => string.Equals(profile.Id, state.SelectedVpnProviderId, StringComparison.OrdinalIgnoreCase))
                ?? config.VpnProviderProfiles.FirstOrDefault(profile => string.Equals(profile.Id, "surfshark", StringComparison.OrdinalIgnoreCase))
                ?? config.VpnProviderProfiles.First();
        }

        private static IEnumerable<string> ServersOf(DnsProviderConfig provider)
        {
            // A provider with a null Servers list contributes no servers anywhere servers are
            // flattened.
            return provider.Servers ?? new List<string>();
        }

        // ------------------------------------------------------------------ protection

        public void EnableProtection()
        {
            // Runs the enable steps under the lock. Any step's exception reaches the caller, and
            // ProtectionEnabled is only set when every step passed.
            RunLocked(() => EnableCore(false));
        }

        public void DisableProtection()
        {
            RunLocked(delegate
            {
                // DisableCore runs every step and saves the state before this throws. The
                // exception therefore only reports failures, joined by "; ", after all cleanup
                // that could run has run.
                List<string> errors = DisableCore();
                if (errors.Count > 0)
                {
                    throw new InvalidOperationException(string.Format(Text("HealthCleanupFailed"), string.Join("; ", errors)));
                }
            });
        }

        public GuardianStatus RepairProtection()
        {
            RunLocked(delegate
            {
                WriteLog("INFO", "Repair requested.");
                // Repair re-applies whichever state is saved. The errors of a disable are kept in
                // the state and shown in the status, not thrown.
                if (LoadState().ProtectionEnabled)
                {
                    EnableCore(false);
                }
                else
                {
                    DisableCore();
                }
            });
            return GetStatus();
        }

        /// <summary>
        /// Turns protection and auto-enable off, runs the disable cleanup and then opens the network
        /// whatever the backups held: outbound Allow, DHCP DNS and no DoH entry of any configured
        /// server.
        /// </summary>
        public GuardianStatus RestoreInternetEmergency()
        {
            RunLocked(delegate
            {
                GuardianState state = LoadState();
                // Both flags are saved before DisableCore, which loads the state itself. It
                // therefore sets the service start type through MonitorStartType(false, false),
                // which is "demand".
                state.AutoEnableOnStartup = false;
                state.ProtectionEnabled = false;
                SaveState(state);
                List<string> errors = DisableCore();

                GuardianConfig config = LoadConfig();
                // The state is reloaded because DisableCore saved its own copy, including the
                // cleared DNS lists.
                state = LoadState();
                ConnectionInfo connection = ReadConnection(state, GetSelectedProfile(config, state), false);
                // The outbound policy is opened on all three profiles whatever the backup held or
                // whether restoring it failed.
                Attempt(errors, "Firewall profiles", () => RunPowerShellChecked("Set-NetFirewallProfile -Profile Domain,Private,Public -DefaultOutboundAction Allow"));
                // Each connected interface that is neither VPN nor loopback gets DHCP DNS,
                // including interfaces that were never backed up.
                foreach (string alias in connection.PhysicalInterfaces)
                {
                    Attempt(errors, "DNS " + alias, () => SetDnsServers(alias, "dhcp", null));
                }

                // The DoH entries of every configured bootstrap server are deleted, not only those
                // of the servers that were active.
                Attempt(errors, "DoH", () => DeleteDohEntries(config.BootstrapDnsProviders.SelectMany(ServersOf)));
                // Problems are only logged, never thrown, so the caller always gets the status
                // that follows.
                WriteLog("WARNING", "Emergency internet restore: protection and auto-enable are off, outbound traffic is allowed and DNS uses DHCP." + (errors.Count > 0 ? " Problems: " + string.Join("; ", errors) : string.Empty));
            });
            return GetStatus();
        }

        /// <summary>
        /// The enable steps in MainForm's order: firewall, DNS, privacy, monitor, verify. Every
        /// step is idempotent, so repair and the monitor run it again; an option that is off has
        /// its effect taken away. The DNS scan runs before the firewall closes, and the firewall
        /// allows the servers it selected.
        /// </summary>
        private void EnableCore(bool fromMonitor)
        {
            GuardianConfig config = LoadConfig();
            GuardianState state = LoadState();
            VpnProviderProfile profile = GetSelectedProfile(config, state);
            // This copy is taken before the scan replaces the list, so ApplySecureDns can delete
            // the DoH entries of servers the new scan dropped.
            List<string> previousServers = state.ActiveSecureDnsServers.ToList();
            DnsSelection selection = null;
            if (state.EnableSecureDnsBootstrap)
            {
                // ScanAndSelectDns writes the new servers into this unsaved state, so the firewall
                // rules built next allow exactly them.
                selection = ScanAndSelectDns(config, state);
            }

            ConnectionInfo connection = ReadConnection(state, profile, true);
            // If this throws, nothing after it runs and the state is not saved, so the scan
            // results and ProtectionEnabled stay as they were on disk.
            ApplyFirewall(state, profile, connection);

            if (selection != null)
            {
                // A non-null selection means secure DNS is on, so the selected servers are set on
                // each physical interface.
                ApplySecureDns(config, state, connection.PhysicalInterfaces, previousServers);
            }
            else
            {
                // With secure DNS off, the backed-up DNS is put back. Any failure here throws and
                // stops the enable.
                ThrowIfAny(RestoreDns(state));
            }

            // The state is saved here so the DNS selection, or the lists RestoreDns cleared, are
            // kept even if a later registry or service step throws.
            SaveState(state);

            // == true treats a missing value as off, which takes the NCSI change back.
            if (state.DisableWindowsConnectivityChecks == true)
            {
                ApplyRegistry(NcsiSettings, paths.NcsiBackupPath);
            }
            else
            {
                ThrowIfAny(RestoreRegistry(paths.NcsiBackupPath));
            }

            if (state.EnableParanoidMode)
            {
                ApplyRegistry(ParanoidSettings, paths.ParanoidBackupPath);
            }
            else
            {
                ThrowIfAny(RestoreRegistry(paths.ParanoidBackupPath));
            }

            // The service list is read once for both the install and the running check.
            Dictionary<string, string> services = ReadServices();
            // MonitorStartType(true, …) is always "auto", so an enabled guard starts its monitor
            // at boot.
            InstallMonitorService(services, MonitorStartType(true, state.AutoEnableOnStartup));
            // The monitor path skips this start, and a service that is already running is not
            // started again.
            if (!fromMonitor && !IsRunning(services, MonitorServiceName))
            {
                RunChecked("sc.exe", "start " + MonitorServiceName);
            }

            // These are set only after every step passed, and they clear any earlier cleanup
            // failure from the status.
            state.ProtectionEnabled = true;
            state.CleanupFailed = false;
            state.LastCleanupError = string.Empty;
            SaveState(state);
            // The rule count is rebuilt from the same inputs ApplyFirewall used, so it matches the
            // rules just created.
            WriteLog("INFO", "Protection enabled" + (fromMonitor ? " by the monitor" : string.Empty) + ": profile " + profile.Id
                + ", " + BuildFirewallRules(state, profile, connection).Count + " firewall rules, secure DNS "
                + (selection == null ? "off" : string.Join(", ", selection.Servers.ToArray())) + ".");
        }

        /// <summary>
        /// The disable steps: monitor, rules, firewall profiles, DNS, privacy. Every step runs even
        /// when an earlier one failed; the failures are returned and kept in the state.
        /// </summary>
        private List<string> DisableCore()
        {
            // One state copy goes through every step. RestoreDns clears its DNS lists only when
            // the DoH deletion succeeds.
            GuardianState state = LoadState();
            List<string> errors = new List<string>();
            // The service is stopped only while it runs. Its start type stays "auto" when
            // AutoEnableOnStartup is on and becomes "demand" otherwise.
            Attempt(errors, "Monitor", delegate
            {
                Dictionary<string, string> services = ReadServices();
                if (services.ContainsKey(MonitorServiceName))
                {
                    if (IsRunning(services, MonitorServiceName))
                    {
                        RunChecked("sc.exe", "stop " + MonitorServiceName);
                    }

                    RunChecked("sc.exe", "config " + MonitorServiceName + " start= " + MonitorStartType(false, state.AutoEnableOnStartup));
                }
            });
            // The whole group is removed by name. SilentlyContinue means a group with no rules is
            // not a failure.
            Attempt(errors, "Firewall rules", () => RunPowerShellChecked("Remove-NetFirewallRule -Group " + Quote(GuardianLocalization.AppName) + " -ErrorAction SilentlyContinue"));
            Attempt(errors, "Firewall profiles", RestoreFirewallProfiles);
            // RestoreDns and RestoreRegistry collect their own step errors, so their failures join
            // the list without stopping the steps after them.
            errors.AddRange(RestoreDns(state));
            errors.AddRange(RestoreRegistry(paths.NcsiBackupPath));
            errors.AddRange(RestoreRegistry(paths.ParanoidBackupPath));

            state.ProtectionEnabled = false;
            // CleanupFailed and LastCleanupError feed BuildHealthSummary and
            // BuildInternetDiagnosis until a later enable clears them.
            state.CleanupFailed = errors.Count > 0;
            state.LastCleanupError = string.Join("; ", errors.ToArray());
            SaveState(state);
            WriteLog(errors.Count > 0 ? "WARNING" : "INFO", errors.Count > 0 ? "Protection disabled, cleanup incomplete: " + state.LastCleanupError : "Protection disabled, Windows settings restored.");
            return errors;
        }

        /// <summary>
        /// Any exception from the action is recorded as "step: message" in the shared list and
        /// logged as a warning, and then the caller goes on to its next step.
        /// </summary>
        private void Attempt(List<string> errors, string step, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                errors.Add(step + ": " + ex.Message);
                WriteLog("WARNING", step + " failed: " + ex.Message);
            }
        }

        private static void ThrowIfAny(List<string> errors)
        {
            // An empty list does nothing. Otherwise all errors become one exception, joined by ";
            // ".
            if (errors.Count > 0)
            {
                throw new InvalidOperationException(string.Join("; ", errors.ToArray()));
            }
        }

        private static string RuleName(string purpose)
        {
            // For example, "AllowDhcp" becomes "VPNGuardian-AllowDhcp", the name both
            // ApplyFirewall creates and the health checks look for.
            return RulePrefix + purpose;
        }

        /// <summary>
        /// The rules the guard wants for this state, shared by enable, the health check and the
        /// monitor. A VPN profile allows only its tunnel, its programs, the selected DNS servers,
        /// DHCP and (without LAN cut) the local subnet; either kind of profile gets the LAN cut and
        /// privacy guard block rules, the latter on the physical interfaces only.
        /// </summary>
        private static List<FirewallRuleSpec> BuildFirewallRules(GuardianState state, VpnProviderProfile profile, ConnectionInfo connection)
        {
            List<FirewallRuleSpec> rules = new List<FirewallRuleSpec>();
            if (!profile.DoesNotRequireVpn)
            {
                // The configured aliases are joined with the detected VPN interfaces, and
                // duplicates are dropped ignoring case. With neither, no tunnel rule is made.
                List<string> aliases = profile.InterfaceAliases.Concat(connection.VpnInterfaces).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                if (aliases.Count > 0)
                {
                    // With strict validation on, the rule is created disabled until the tunnel
                    // validates, and RunMonitorRound switches it later. For example, strict on and
                    // no default route on the VPN gives Enabled false.
                    rules.Add(new FirewallRuleSpec { Purpose = "AllowVpnInterfaces", Action = "Allow", InterfaceAlias = aliases, Enabled = !state.EnableStrictTunnelValidation || connection.TunnelValidated });
                }

                // Programs are numbered from 1 in list order, for example AllowProgram1 and
                // AllowProgram2. Fewer programs later leave no stale rules, because ApplyFirewall
                // removes the whole group first.
                for (int i = 0; i < profile.AllowedProgramPaths.Count; i++)
                {
                    rules.Add(new FirewallRuleSpec { Purpose = "AllowProgram" + (i + 1), Action = "Allow", Program = profile.AllowedProgramPaths[i] });
                }

                // The DNS rules exist only while secure DNS is on and servers are selected. The
                // TCP rule also allows port 443 besides 53.
                if (state.EnableSecureDnsBootstrap && state.ActiveSecureDnsServers.Count > 0)
                {
                    rules.Add(new FirewallRuleSpec { Purpose = "AllowDnsUdp", Action = "Allow", Protocol = "UDP", RemotePort = new List<string> { "53" }, RemoteAddress = state.ActiveSecureDnsServers });
                    rules.Add(new FirewallRuleSpec { Purpose = "AllowDnsTcp", Action = "Allow", Protocol = "TCP", RemotePort = new List<string> { "53", "443" }, RemoteAddress = state.ActiveSecureDnsServers });
                }

                // DHCP stays allowed under the closed outbound policy, so an interface can still
                // get and renew its address.
                rules.Add(new FirewallRuleSpec { Purpose = "AllowDhcp", Action = "Allow", Protocol = "UDP", RemotePort = new List<string> { "67-68" } });
                if (!state.EnableLanCutMode)
                {
                    rules.Add(new FirewallRuleSpec { Purpose = "AllowLocalSubnet", Action = "Allow", RemoteAddress = new List<string> { "LocalSubnet" } });
                }
            }

            // This block rule is added for either kind of profile. Windows Firewall gives block
            // rules precedence over allow rules, which is why LAN cut mode drops the allow rule
            // above.
            if (state.EnableLanCutMode)
            {
                rules.Add(new FirewallRuleSpec { Purpose = "BlockLocalSubnet", Action = "Block", RemoteAddress = new List<string> { "LocalSubnet" } });
            }

            // The privacy rules are scoped to the physical interfaces, so they are skipped when
            // there are none. Their Privacy flag is what PrivacyGuardHealthy checks.
            if (state.EnablePrivacyGuard && connection.PhysicalInterfaces.Count > 0)
            {
                if (state.BlockNtpOutsideVpn)
                {
                    rules.Add(new FirewallRuleSpec { Purpose = "BlockNtp", Action = "Block", Protocol = "UDP", RemotePort = new List<string> { "123" }, InterfaceAlias = connection.PhysicalInterfaces, Privacy = true });
                }

                if (state.BlockStunOutsideVpn)
                {
                    rules.Add(new FirewallRuleSpec { Purpose = "BlockStunUdp", Action = "Block", Protocol = "UDP", RemotePort = new List<string> { "3478-3481", "19302-19309" }, InterfaceAlias = connection.PhysicalInterfaces, Privacy = true });
                    rules.Add(new FirewallRuleSpec { Purpose = "BlockStunTcp", Action = "Block", Protocol = "TCP", RemotePort = new List<string> { "3478" }, InterfaceAlias = connection.PhysicalInterfaces, Privacy = true });
                }
            }

            return rules;
        }

        /// <summary>
        /// One script: the group's rules removed, the profiles closed (a VPN profile, after a
        /// once-only backup) or given back from the backup (a profile without VPN), and the rules
        /// created.
        /// </summary>
        private void ApplyFirewall(GuardianState state, VpnProviderProfile profile, ConnectionInfo connection)
        {
            // The group is removed first so a rule whose purpose is no longer wanted does not
            // survive. Everything goes into one PowerShell run, so a failure anywhere fails the
            // whole firewall step.
            List<string> statements = new List<string> { "Remove-NetFirewallRule -Group " + Quote(GuardianLocalization.AppName) + " -ErrorAction SilentlyContinue" };
            if (!profile.DoesNotRequireVpn)
            {
                // The backup is taken only once. Repeated enables keep the settings from before
                // the guard closed the profiles, not the closed ones.
                if (!File.Exists(paths.FirewallBackupPath))
                {
                    WriteJson(paths.FirewallBackupPath, ReadFirewallProfiles());
                }

                // All three profiles are enabled and set to block by default in both directions.
                // The outbound allow rules below are the only way out.
                statements.Add("Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True -DefaultInboundAction Block -DefaultOutboundAction Block");
            }
            else if (File.Exists(paths.FirewallBackupPath))
            {
                // A profile without VPN gives the profiles back from a backup left by an earlier
                // VPN profile. This runs as its own PowerShell call before the rule script.
                RestoreFirewallProfiles();
            }

            foreach (FirewallRuleSpec rule in BuildFirewallRules(state, profile, connection))
            {
                // The name follows RuleName, which the health check and the monitor look up, and
                // the group lets removal take every rule at once.
                StringBuilder statement = new StringBuilder("New-NetFirewallRule -Name " + Quote(RuleName(rule.Purpose)));
                statement.Append(" -DisplayName " + Quote(GuardianLocalization.AppName + " - " + rule.Purpose));
                statement.Append(" -Group " + Quote(GuardianLocalization.AppName));
                statement.Append(" -Direction Outbound -Action " + rule.Action + " -Enabled " + (rule.Enabled ? "True" : "False"));
                if (rule.Protocol != null)
                {
                    statement.Append(" -Protocol " + rule.Protocol);
                }

                if (rule.Program != null)
                {
                    statement.Append(" -Program " + Quote(rule.Program));
                }

                if (rule.RemoteAddress != null)
                {
                    // QuoteList makes a PowerShell array argument. For example, ports 3478-3481
                    // and 19302-19309 become '3478-3481','19302-19309'.
                    statement.Append(" -RemoteAddress " + QuoteList(rule.RemoteAddress));
                }

                if (rule.RemotePort != null)
                {
                    statement.Append(" -RemotePort " + QuoteList(rule.RemotePort));
                }

                if (rule.InterfaceAlias != null)
                {
                    statement.Append(" -InterfaceAlias " + QuoteList(rule.InterfaceAlias));
                }

                // Out-Null keeps the created rule objects out of the output.
                statements.Add(statement.Append(" | Out-Null").ToString());
            }

            RunPowerShellChecked(string.Join("; ", statements.ToArray()));
        }

        /// <summary>
        /// Gives the profiles back from the backup, or the Windows defaults (inbound Block,
        /// outbound Allow, enabled) without one; the backup is deleted only after that succeeded.
        /// </summary>
        private void RestoreFirewallProfiles()
        {
            List<FirewallProfileBackup> backup = ReadJson<List<FirewallProfileBackup>>(paths.FirewallBackupPath);
            // Without a backup, or with an empty one, fixed values go on all three profiles. With
            // a backup, each saved profile gets its enabled flag, both default actions and
            // NotifyOnListen back.
            List<string> statements = backup == null || backup.Count == 0
                ? new List<string> { "Set-NetFirewallProfile -Profile Domain,Private,Public -Enabled True -DefaultInboundAction Block -DefaultOutboundAction Allow" }
                : backup.Select(profile => "Set-NetFirewallProfile -Profile " + Quote(profile.Name)
                    + " -Enabled " + (profile.Enabled ? "True" : "False")
                    + " -DefaultInboundAction " + profile.DefaultInboundAction
                    + " -DefaultOutboundAction " + profile.DefaultOutboundAction
                    + " -NotifyOnListen " + (profile.NotifyOnListen ? "True" : "False")).ToList();
            // If this run fails, the exception propagates and the backup file stays for the next
            // attempt.
            RunPowerShellChecked(string.Join("; ", statements.ToArray()));
            // The backup is deleted only after success. The next enable with a VPN profile then
            // takes a fresh one.
            if (File.Exists(paths.FirewallBackupPath))
            {
                File.Delete(paths.FirewallBackupPath);
            }
        }

        private DnsSelection ScanAndSelectDns(GuardianConfig config, GuardianState state)
        {
            // Every configured server is probed, the best ones are selected, and the results are
            // written into the passed state without saving; the callers save.
            DnsSelection selection = SelectDnsServers(config, ProbeDnsServers(config));
            state.LastDnsHealthScanUtc = UtcNow();
            state.LastDnsHealthSummary = selection.Summary;
            state.ActiveSecureDnsProviders = selection.ProviderNames;
            state.ActiveSecureDnsServers = selection.Servers;
            return selection;
        }

        /// <summary>
        /// Backs each interface's DNS up once, sets the selected servers on it and gives each one
        /// whose provider has a DoH template an encryption entry; entries of servers no longer
        /// selected are deleted.
        /// </summary>
        private void ApplySecureDns(GuardianConfig config, GuardianState state, List<string> interfaces, List<string> previousServers)
        {
            // An existing backup is extended rather than replaced.
            List<DnsBackupEntry> backup = ReadJson<List<DnsBackupEntry>>(paths.DnsBackupPath) ?? new List<DnsBackupEntry>();
            // Only interfaces without an entry are read. An interface already backed up keeps its
            // first value instead of the DNS the guard set itself.
            List<string> missing = interfaces.Where(alias => !backup.Any(entry => string.Equals(entry.InterfaceAlias, alias, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0)
            {
                // A failing read throws here, before any interface's DNS has changed.
                backup.AddRange(missing.Select(ReadDnsServers));
                WriteJson(paths.DnsBackupPath, backup);
            }

            List<string> servers = state.ActiveSecureDnsServers;
            // The condition only tests whether servers exist. With none selected, no interface is
            // touched.
            foreach (string alias in interfaces.Where(alias => servers.Count > 0))
            {
                SetDnsServers(alias, "static", servers);
            }

            // The entries of both the previous and the current servers are deleted, and the
            // current ones are added back below. A changed RequireDohBootstrap therefore takes
            // effect on servers that stayed selected.
            DeleteDohEntries(previousServers.Concat(servers));

            foreach (string server in servers)
            {
                // The server's provider is the first one that lists it, compared exactly. A server
                // without a provider template gets no DoH entry.
                DnsProviderConfig provider = config.BootstrapDnsProviders.FirstOrDefault(candidate => ServersOf(candidate).Contains(server));
                if (provider != null && !string.IsNullOrWhiteSpace(provider.DohTemplate))
                {
                    // UDP fallback is off when DoH is required. For example, RequireDohBootstrap
                    // true gives udpfallback=no, which DohBootstrapHealthy expects to read back as
                    // false.
                    RunChecked("netsh.exe", "dns add encryption server=" + server + " dohtemplate=" + provider.DohTemplate + " autoupgrade=yes udpfallback=" + (state.RequireDohBootstrap ? "no" : "yes"));
                }
            }
        }

        /// <summary>
        /// Gives each backed-up interface its DNS back (the backup is deleted only when all
        /// succeeded) and deletes the DoH entries of the active servers.
        /// </summary>
        private List<string> RestoreDns(GuardianState state)
        {
            List<string> errors = new List<string>();
            List<DnsBackupEntry> backup = null;
            // An unreadable backup is recorded as an error, and the interface restore is then
            // skipped.
            Attempt(errors, "DNS backup", () => backup = ReadJson<List<DnsBackupEntry>>(paths.DnsBackupPath));
            if (backup != null)
            {
                foreach (DnsBackupEntry entry in backup)
                {
                    // Each interface is attempted on its own, so one failure does not stop the
                    // others.
                    Attempt(errors, "DNS " + entry.InterfaceAlias, () => SetDnsServers(entry.InterfaceAlias, entry.Mode, entry.Servers));
                }

                // At this point the errors come only from the backup read and the interfaces. Any
                // failure keeps the backup so a later disable can retry.
                if (errors.Count == 0)
                {
                    File.Delete(paths.DnsBackupPath);
                }
            }

            // The error count is kept to tell afterwards whether the DoH step added a failure.
            int failures = errors.Count;
            Attempt(errors, "DoH", () => DeleteDohEntries(state.ActiveSecureDnsServers));
            // The lists are cleared only when the DoH deletion succeeded, so a later attempt still
            // knows which entries to delete.
            if (errors.Count == failures)
            {
                state.ActiveSecureDnsProviders = new List<string>();
                state.ActiveSecureDnsServers = new List<string>();
            }

            return errors;
        }

        /// <summary>
        /// DHCP DNS for mode "dhcp"; otherwise the servers in order (none when the list is empty).
        /// </summary>
        private static void SetDnsServers(string alias, string mode, List<string> servers)
        {
            // The alias is wrapped in double quotes so names with spaces stay one netsh argument.
            string name = "interface ipv4 set dnsservers name=" + NetshQuote(alias);
            if (string.Equals(mode, "dhcp", StringComparison.OrdinalIgnoreCase))
            {
                RunChecked("netsh.exe", name + " source=dhcp");
                return;
            }

            // A null list is treated as empty, and an empty list sets address=none, which leaves
            // the interface with no static DNS.
            servers = servers ?? new List<string>();
            // The first server replaces the list. validate=no skips netsh's own check of the
            // server.
            RunChecked("netsh.exe", name + " source=static address=" + (servers.Count > 0 ? servers[0] : "none") + " register=primary validate=no");
            for (int i = 1; i < servers.Count; i++)
            {
                // The rest are appended with indexes starting at 2. For example, a, b, c gives a
                // set call for a, then b at index 2 and c at index 3.
                RunChecked("netsh.exe", "interface ipv4 add dnsservers name=" + NetshQuote(alias) + " address=" + servers[i] + " index=" + (i + 1) + " validate=no");
            }
        }

        /// <summary>
        /// Deletes the DoH entries of those servers that have one.
        /// </summary>
        private void DeleteDohEntries(IEnumerable<string> servers)
        {
            // The current entries are read once. Only servers that have one are deleted,
            // duplicates ignoring case, so netsh is never asked to delete a missing entry.
            Dictionary<string, bool> entries = ReadDohEntries();
            foreach (string server in servers.Distinct(StringComparer.OrdinalIgnoreCase).Where(entries.ContainsKey))
            {
                RunChecked("netsh.exe", "dns delete encryption server=" + server);
            }
        }

        /// <summary>
        /// Records each value once, before its first change (HasValue false when it was absent),
        /// then sets them all under HKLM.
        /// </summary>
        private void ApplyRegistry(RegistrySetting[] settings, string backupPath)
        {
            RegistryBackupFile backup = ReadJson<RegistryBackupFile>(backupPath) ?? new RegistryBackupFile();
            // A backup file written without one of the dictionaries gets an empty one, so the
            // lookups below do not fail.
            backup.Dwords = backup.Dwords ?? new Dictionary<string, RegistryDwordBackup>();
            backup.Strings = backup.Strings ?? new Dictionary<string, RegistryStringBackup>();
            bool changed = false;
            foreach (RegistrySetting setting in settings)
            {
                // The backup key is the key path, a backslash and the value name. RestoreRegistry
                // splits it back at the last backslash.
                string key = setting.KeyPath + "\\" + setting.ValueName;
                object current = ReadRegistryValue(setting.KeyPath, setting.ValueName);
                // An existing entry is kept, so the value from before the guard's first change
                // survives repeated enables.
                if (setting.Value is string && !backup.Strings.ContainsKey(key))
                {
                    backup.Strings[key] = new RegistryStringBackup { HasValue = current != null, Value = current == null ? string.Empty : current.ToString() };
                    changed = true;
                }
                else if (setting.Value is int && !backup.Dwords.ContainsKey(key))
                {
                    // A current value that is not an int, such as a string, is recorded as absent.
                    // Restoring then deletes the value rather than writing back a DWORD.
                    backup.Dwords[key] = new RegistryDwordBackup { HasValue = current is int, Value = current is int ? (int)current : 0 };
                    changed = true;
                }
            }

            // The backup is written before any registry write, and only when something new was
            // recorded.
            if (changed)
            {
                WriteJson(backupPath, backup);
            }

            // Every setting is written, even one that already holds the value. CreateSubKey in
            // WriteRegistryValue makes missing keys.
            foreach (RegistrySetting setting in settings)
            {
                WriteRegistryValue(setting.KeyPath, setting.ValueName, setting.Value);
            }
        }

        /// <summary>
        /// Puts every backed-up value back (HasValue false deletes it); the backup file is deleted
        /// only when all succeeded.
        /// </summary>
        private List<string> RestoreRegistry(string backupPath)
        {
            List<string> errors = new List<string>();
            RegistryBackupFile backup = null;
            // The error step is named after the backup file, so the NCSI and paranoid restores can
            // be told apart.
            Attempt(errors, Path.GetFileName(backupPath), () => backup = ReadJson<RegistryBackupFile>(backupPath));
            // With no backup, whether absent or unreadable, nothing is restored. An unreadable one
            // is already in the errors.
            if (backup == null)
            {
                return errors;
            }

            // Both dictionaries are flattened into key and value pairs. A DWORD entry with a value
            // gives its int, and a string entry with a value gives its string, empty for null. An
            // entry recorded as absent gives null, which means delete.
            IEnumerable<KeyValuePair<string, object>> values = (backup.Dwords ?? new Dictionary<string, RegistryDwordBackup>())
                .Select(pair => new KeyValuePair<string, object>(pair.Key, pair.Value.HasValue ? (object)pair.Value.Value : null))
                .Concat((backup.Strings ?? new Dictionary<string, RegistryStringBackup>())
                .Select(pair => new KeyValuePair<string, object>(pair.Key, pair.Value.HasValue ? (object)(pair.Value.Value ?? string.Empty) : null)));
            foreach (KeyValuePair<string, object> value in values)
            {
                Attempt(errors, "Registry " + value.Key, delegate
                {
                    // The split is at the last backslash, so the value name itself must not
                    // contain one.
                    int split = value.Key.LastIndexOf('\\');
                    string keyPath = value.Key.Substring(0, split);
                    string valueName = value.Key.Substring(split + 1);
                    if (value.Value != null)
                    {
                        WriteRegistryValue(keyPath, valueName, value.Value);
                        return;
                    }

                    // A missing key means the value is already absent. DeleteValue with false does
                    // not throw when the value is missing.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
                    {
                        if (key != null)
                        {
                            key.DeleteValue(valueName, false);
                        }
                    }
                });
            }

            // The backup is deleted only after full success. Otherwise the next ApplyRegistry
            // keeps the original values instead of recording the guard's own.
            if (errors.Count == 0)
            {
                File.Delete(backupPath);
            }

            return errors;
        }

        private static object ReadRegistryValue(string keyPath, string valueName)
        {
            // Gives null when the key or the value is missing. Every read and write in this class
            // uses HKLM.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }

        private static void WriteRegistryValue(string keyPath, string valueName, object value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                // Strings are written as REG_SZ and every other value as REG_DWORD, matching the
                // two backup dictionaries.
                key.SetValue(valueName, value, value is string ? RegistryValueKind.String : RegistryValueKind.DWord);
            }
        }

        private static bool RegistryMatches(RegistrySetting[] settings)
        {
            try
            {
                // Each setting's current value must equal the wanted one by object.Equals. A DWORD
                // reads back as int, so an int setting compares equal, and a missing value gives
                // null, which never matches. Any read failure means no match.
                return settings.All(setting => object.Equals(ReadRegistryValue(setting.KeyPath, setting.ValueName), setting.Value));
            }
            catch
            {
                return false;
            }
        }

        // ------------------------------------------------------------------ host reads

        private List<NetInterfaceInfo> ReadInterfaces()
        {
            List<NetInterfaceInfo> interfaces = new List<NetInterfaceInfo>();
            // RunChecked throws when netsh fails, and ReadConnection catches that through TryRead.
            foreach (string line in SplitLines(RunChecked("netsh.exe", "interface show interface").StandardOutput))
            {
                Match match = InterfaceLine.Match(line);
                if (match.Success)
                {
                    interfaces.Add(new NetInterfaceInfo { AdminState = match.Groups[1].Value, State = match.Groups[2].Value, Type = match.Groups[3].Value, Name = match.Groups[4].Value });
                }
            }

            return interfaces;
        }

        /// <summary>
        /// Service name to state (RUNNING, STOPPED, ...) from sc.exe's query blocks.
        /// </summary>
        private Dictionary<string, string> ReadServices()
        {
            Dictionary<string, string> services = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string name = null;
            // Every service in every state is listed, so both stopped and running ones can be
            // found.
            foreach (string line in SplitLines(RunChecked("sc.exe", "query type= service state= all").StandardOutput))
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("SERVICE_NAME:", StringComparison.OrdinalIgnoreCase))
                {
                    // Each query block starts with SERVICE_NAME. The state stays empty until that
                    // block's STATE line is read.
                    name = trimmed.Substring("SERVICE_NAME:".Length).Trim();
                    services[name] = string.Empty;
                }
                else if (name != null && trimmed.StartsWith("STATE", StringComparison.OrdinalIgnoreCase))
                {
                    string[] parts = trimmed.Split(new[] { ' ', ':' }, StringSplitOptions.RemoveEmptyEntries);
                    // The state is the last token of the line. For example, "STATE : 4 RUNNING"
                    // splits into STATE, 4 and RUNNING, and RUNNING is kept.
                    services[name] = parts[parts.Length - 1];
                }
            }

            return services;
        }

        /// <summary>
        /// A name ending in '*' matches every service that starts with the rest, ignoring case.
        /// </summary>
        private static bool ServiceMatches(string serviceName, string pattern)
        {
            // For example, the pattern "Abc*" matches "AbcService" and "abc", and a pattern
            // without '*' must match the whole name.
            return pattern.EndsWith("*", StringComparison.Ordinal)
                ? serviceName.StartsWith(pattern.Substring(0, pattern.Length - 1), StringComparison.OrdinalIgnoreCase)
                : string.Equals(serviceName, pattern, StringComparison.OrdinalIgnoreCase);
        }

        private static bool ServiceRunning(Dictionary<string, string> services, IEnumerable<string> patterns)
        {
            // A null list, meaning the services could not be read, counts as not running.
            // Otherwise any pattern with any running match is enough.
            return services != null && patterns.Any(pattern => services.Any(service =>
                string.Equals(service.Value, "RUNNING", StringComparison.OrdinalIgnoreCase) && ServiceMatches(service.Key, pattern)));
        }

        private static bool IsRunning(Dictionary<string, string> services, string name)
        {
            return ServiceRunning(services, new[] { name });
        }

        private List<FirewallProfileBackup> ReadFirewallProfiles()
        {
            // Each PowerShell object becomes one backup entry. The actions go through ActionName
            // and the flags through IsTrue, because the JSON carries numbers for them.
            return RunPowerShellJson("Get-NetFirewallProfile | Select-Object Name,Enabled,DefaultInboundAction,DefaultOutboundAction,NotifyOnListen | ConvertTo-Json -Compress")
                .Select(item => new FirewallProfileBackup
                {
                    Name = Convert.ToString(item["Name"], CultureInfo.InvariantCulture),
                    Enabled = IsTrue(item["Enabled"]),
                    DefaultInboundAction = ActionName(item["DefaultInboundAction"]),
                    DefaultOutboundAction = ActionName(item["DefaultOutboundAction"]),
                    NotifyOnListen = IsTrue(item["NotifyOnListen"])
                }).ToList();
        }

        /// <summary>
        /// The group's rules, name to enabled.
        /// </summary>
        private Dictionary<string, bool> ReadGuardianRules()
        {
            Dictionary<string, bool> rules = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            // SilentlyContinue gives empty output when the group has no rules, and
            // RunPowerShellJson turns that into an empty list, so the result is an empty
            // dictionary. Only the name and the enabled flag are kept.
            foreach (Dictionary<string, object> item in RunPowerShellJson("Get-NetFirewallRule -Group " + Quote(GuardianLocalization.AppName) + " -ErrorAction SilentlyContinue | Select-Object Name,DisplayName,Action,Enabled | ConvertTo-Json -Compress"))
            {
                rules[Convert.ToString(item["Name"], CultureInfo.InvariantCulture)] = IsTrue(item["Enabled"]);
            }

            return rules;
        }

        /// <summary>
        /// PowerShell 5.1 writes enums as numbers: Action NotConfigured 0, Allow 2, Block 4.
        /// </summary>
        private static string ActionName(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            switch (text)
            {
                case "0":
                    return "NotConfigured";
                case "2":
                    return "Allow";
                case "4":
                    return "Block";
                default:
                    // Any other value, including a name already spelled out, is kept as it was.
                    return text;
            }
        }

        /// <summary>
        /// GpoBoolean and the rules' Enabled both write True as 1.
        /// </summary>
        private static bool IsTrue(object value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return text == "1" || string.Equals(text, "True", StringComparison.OrdinalIgnoreCase);
        }

        private DnsBackupEntry ReadDnsServers(string alias)
        {
            // The entry defaults to static mode with no servers. An interface whose output has no
            // DNS line is therefore restored with address=none.
            DnsBackupEntry entry = new DnsBackupEntry { InterfaceAlias = alias, Mode = "static", Servers = new List<string>() };
            bool inServers = false;
            foreach (string line in SplitLines(RunChecked("netsh.exe", "interface ipv4 show dnsservers name=" + NetshQuote(alias)).StandardOutput))
            {
                IPAddress address;
                // The heading line sets the mode and may carry the first address after its colon.
                if (line.IndexOf("DNS Servers", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    inServers = true;
                    entry.Mode = line.IndexOf("DHCP", StringComparison.OrdinalIgnoreCase) >= 0 ? "dhcp" : "static";
                    string value = line.Substring(line.IndexOf(':') + 1).Trim();
                    if (IPAddress.TryParse(value, out address))
                    {
                        entry.Servers.Add(value);
                    }
                }
                else if (inServers && IPAddress.TryParse(line.Trim(), out address))
                {
                    entry.Servers.Add(line.Trim());
                }
                else
                {
                    inServers = false;
                }
            }

            return entry;
        }

        /// <summary>
        /// DoH entries of netsh dns show encryption, server to UDP fallback.
        /// </summary>
        private Dictionary<string, bool> ReadDohEntries()
        {
            Dictionary<string, bool> entries = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            string server = null;
            foreach (string line in SplitLines(RunChecked("netsh.exe", "dns show encryption").StandardOutput))
            {
                string trimmed = line.Trim();
                // Each block heading names a server. Its fallback value stays true until that
                // block's UDP-fallback line says otherwise.
                if (trimmed.StartsWith("Encryption settings for", StringComparison.OrdinalIgnoreCase))
                {
                    server = trimmed.Substring("Encryption settings for".Length).Trim();
                    entries[server] = true;
                }
                else if (server != null && trimmed.StartsWith("UDP-fallback", StringComparison.OrdinalIgnoreCase))
                {
                    // Only "yes" after the colon counts as fallback on. DohBootstrapHealthy wants
                    // false for every active server.
                    entries[server] = string.Equals(trimmed.Substring(trimmed.IndexOf(':') + 1).Trim(), "yes", StringComparison.OrdinalIgnoreCase);
                }
            }

            return entries;
        }

        /// <summary>
        /// The lowest RouteMetric plus InterfaceMetric wins; null when the command fails or finds
        /// no default route.
        /// </summary>
        private bool? ReadDefaultRouteOnVpn(List<string> vpnInterfaces)
        {
            try
            {
                // The two metrics are summed as Int64 for each route. For example, metrics 0+25
                // and 0+35 give 25 and 35, so the first route wins.
                Dictionary<string, object> best = RunPowerShellJson("Get-NetRoute -DestinationPrefix '0.0.0.0/0' | Select-Object InterfaceAlias,RouteMetric,InterfaceMetric | ConvertTo-Json -Compress")
                    .OrderBy(route => Convert.ToInt64(route["RouteMetric"], CultureInfo.InvariantCulture) + Convert.ToInt64(route["InterfaceMetric"], CultureInfo.InvariantCulture))
                    .FirstOrDefault();
                if (best == null)
                {
                    return null;
                }

                string alias = Convert.ToString(best["InterfaceAlias"], CultureInfo.InvariantCulture);
                // The winning route's alias is compared with the VPN interface names, ignoring
                // case.
                return vpnInterfaces.Any(name => string.Equals(name, alias, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                return null;
            }
        }

        private bool? QueryGuiTask()
        {
            try
            {
                // ShellHelper.Run is used rather than RunChecked, so a non-zero exit means no task
                // instead of an error. Only a failure to run schtasks gives null.
                return ShellHelper.Run("schtasks.exe", "/Query /TN " + GuiTaskName).ExitCode == 0;
            }
            catch
            {
                return null;
            }
        }

        private static bool IsVpnInterface(VpnProviderProfile profile, string name)
        {
            // An interface counts as VPN when it equals a configured alias or contains a
            // configured keyword, ignoring case.
            return profile.InterfaceAliases.Any(alias => string.Equals(alias, name, StringComparison.OrdinalIgnoreCase))
                || profile.InterfaceKeywords.Any(keyword => name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private ConnectionInfo ReadConnection(GuardianState state, VpnProviderProfile profile, bool readRoute)
        {
            ConnectionInfo connection = new ConnectionInfo();
            // A failed interface read counts as no interfaces, and a failed service read leaves
            // Services null.
            List<NetInterfaceInfo> interfaces = TryRead(ReadInterfaces) ?? new List<NetInterfaceInfo>();
            connection.Services = TryRead(ReadServices);
            NetInterfaceInfo connectedVpn = null;
            foreach (NetInterfaceInfo item in interfaces)
            {
                bool connected = string.Equals(item.State, "Connected", StringComparison.OrdinalIgnoreCase);
                if (IsVpnInterface(profile, item.Name))
                {
                    connection.VpnInterfaces.Add(item.Name);
                    // The first connected VPN interface in netsh's order is kept, and it alone
                    // decides the tunnel mode.
                    connectedVpn = connectedVpn ?? (connected ? item : null);
                }
                else if (connected && !string.Equals(item.Type, "Loopback", StringComparison.OrdinalIgnoreCase) && item.Name.IndexOf("Loopback", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    connection.PhysicalInterfaces.Add(item.Name);
                }
            }

            connection.VpnInterfaceConnected = connectedVpn != null;
            // A profile that lists no services counts as running. Unreadable services count as not
            // running.
            connection.VpnServiceRunning = profile.ServiceNames.Count == 0 || ServiceRunning(connection.Services, profile.ServiceNames);
            // The tunnel mode is empty without a connected VPN interface. WireGuard wins when a
            // WireGuard service runs or the name says so. OpenVPN covers names with OpenVPN or
            // TAP, and any other name is used as it is.
            if (connectedVpn == null)
            {
                connection.TunnelMode = string.Empty;
            }
            else if (ServiceRunning(connection.Services, profile.WireGuardServiceNames) || connectedVpn.Name.IndexOf("WireGuard", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                connection.TunnelMode = "WireGuard";
            }
            else if (connectedVpn.Name.IndexOf("OpenVPN", StringComparison.OrdinalIgnoreCase) >= 0 || connectedVpn.Name.IndexOf("TAP", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                connection.TunnelMode = "OpenVPN";
            }
            else
            {
                connection.TunnelMode = connectedVpn.Name;
            }

            // The route is read only when asked for and when the profile needs a tunnel; otherwise
            // it stays null.
            if (readRoute && !profile.DoesNotRequireVpn)
            {
                connection.DefaultRouteOnVpn = ReadDefaultRouteOnVpn(connection.VpnInterfaces);
            }

            ValidateTunnel(state, profile, connection);
            return connection;
        }

        /// <summary>
        /// Connected: a VPN interface is up and the profile lists no services or one of them runs.
        /// The strict rule adds the default route on the VPN and, with RequireWireGuardTunnel, the
        /// WireGuard mode. A profile without VPN is never connected.
        /// </summary>
        private static void ValidateTunnel(GuardianState state, VpnProviderProfile profile, ConnectionInfo connection)
        {
            bool basic = !profile.DoesNotRequireVpn && connection.VpnInterfaceConnected && connection.VpnServiceRunning;
            // A null route fails just like false. For example, with strict validation on, an
            // unreadable route gives TunnelValidated false and so Connected false.
            connection.TunnelValidated = basic && connection.DefaultRouteOnVpn == true
                && (!state.RequireWireGuardTunnel || string.Equals(connection.TunnelMode, "WireGuard", StringComparison.OrdinalIgnoreCase));
            connection.Connected = state.EnableStrictTunnelValidation ? connection.TunnelValidated : basic;
        }

        private static void FillConnection(GuardianStatus status, ConnectionInfo connection)
        {
            status.VpnInterfaces = connection.VpnInterfaces.ToArray();
            status.PhysicalInterfaces = connection.PhysicalInterfaces.ToArray();
            status.SurfsharkConnected = connection.Connected;
            status.ActiveTunnelMode = connection.TunnelMode;
            status.DefaultRouteOnVpn = connection.DefaultRouteOnVpn;
            // Whether the monitor service is installed, or null when the service list could not be
            // read.
            status.MonitorTaskPresent = connection.Services == null ? (bool?)null : connection.Services.ContainsKey(MonitorServiceName);
        }

        private GuardianHealthSnapshot BuildHealth(GuardianState state, VpnProviderProfile profile, ConnectionInfo connection, Dictionary<string, bool> rules, List<FirewallProfileBackup> profiles)
        {
            // The expected rules come from the same builder enable uses, so a rule that the state
            // no longer wants is not required.
            List<FirewallRuleSpec> expected = BuildFirewallRules(state, profile, connection);
            // A rule is present when its name is in the rules read back. An unreadable rule list
            // makes every rule absent.
            Func<string, bool> present = purpose => rules != null && rules.ContainsKey(RuleName(purpose));
            List<string> active = state.ActiveSecureDnsServers;
            Dictionary<string, bool> doh = TryRead(ReadDohEntries);
            // With protection on, firewall health needs every expected rule present and, for a VPN
            // profile, outbound Block on every profile. With protection off, it needs no rules and
            // outbound Allow everywhere. A rule's enabled flag is not checked. An unread rule or
            // profile list fails this check in both cases.
            GuardianHealthSnapshot health = new GuardianHealthSnapshot
            {
                FirewallHealthy = rules != null && profiles != null && (state.ProtectionEnabled
                    ? expected.All(rule => present(rule.Purpose)) && (profile.DoesNotRequireVpn || profiles.All(item => string.Equals(item.DefaultOutboundAction, "Block", StringComparison.OrdinalIgnoreCase)))
                    : rules.Count == 0 && profiles.All(item => string.Equals(item.DefaultOutboundAction, "Allow", StringComparison.OrdinalIgnoreCase))),
                DnsHealthy = active.Count > 0 && connection.PhysicalInterfaces.All(alias =>
                {
                    // An interface whose DNS cannot be read fails the check.
                    DnsBackupEntry current = TryRead(() => ReadDnsServers(alias));
                    // The interface must hold exactly the active servers, in any order. For
                    // example, active a, b against b, a is healthy, while a alone is not.
                    return current != null && current.Servers.Count == active.Count && !active.Except(current.Servers, StringComparer.OrdinalIgnoreCase).Any();
                }),
                DohBootstrapHealthy = doh != null && active.Count > 0 && active.All(server => doh.ContainsKey(server) && !doh[server]),
                MonitorHealthy = connection.Services != null && IsRunning(connection.Services, MonitorServiceName) == state.ProtectionEnabled,
                DefaultRouteOnVpn = connection.DefaultRouteOnVpn,
                NcsiPrivacyActive = RegistryMatches(NcsiSettings),
                ParanoidModeHealthy = RegistryMatches(ParanoidSettings),
                LanCutModeHealthy = present("BlockLocalSubnet"),
                StrictTunnelHealthy = connection.TunnelValidated,
                PrivacyGuardHealthy = expected.Where(rule => rule.Privacy).All(rule => present(rule.Purpose)),
                ActiveTunnelMode = connection.TunnelMode
            };
            // The summary uses the connection's Connected, which already reflects strict
            // validation.
            health.Summary = BuildHealthSummary(state, profile, health, connection.Connected);
            return health;
        }

        /// <summary>
        /// The one-line summary in the state's language. A check counts only where the window
        /// counts it; the firewall and the monitor always do while protection is on.
        /// </summary>
        internal static string BuildHealthSummary(GuardianState state, VpnProviderProfile profile, GuardianHealthSnapshot health, bool connected)
        {
            string language = state.LanguageCode;
            // With protection off, the summary is the cleanup failure with its error text when
            // there is one, and the off message otherwise.
            if (!state.ProtectionEnabled)
            {
                return state.CleanupFailed
                    ? string.Format(GuardianLocalization.T(language, "HealthCleanupFailed"), state.LastCleanupError)
                    : GuardianLocalization.T(language, "HealthProtectionOff");
            }

            List<string> failing = new List<string>();
            // The firewall and monitor checks always count while protection is on. Each other
            // check counts only while its option is on, and the DoH check only while DoH is
            // required.
            AddIfFailing(failing, "Firewall", true, health.FirewallHealthy);
            AddIfFailing(failing, "DNS", state.EnableSecureDnsBootstrap, health.DnsHealthy);
            AddIfFailing(failing, "DoH", state.RequireDohBootstrap, health.DohBootstrapHealthy);
            AddIfFailing(failing, "Monitor", true, health.MonitorHealthy);
            AddIfFailing(failing, "NCSI", state.DisableWindowsConnectivityChecks == true, health.NcsiPrivacyActive);
            AddIfFailing(failing, "Paranoid", state.EnableParanoidMode, health.ParanoidModeHealthy);
            AddIfFailing(failing, "LAN", state.EnableLanCutMode, health.LanCutModeHealthy);
            AddIfFailing(failing, "Strict", state.EnableStrictTunnelValidation, health.StrictTunnelHealthy);
            AddIfFailing(failing, "Privacy", state.EnablePrivacyGuard, health.PrivacyGuardHealthy);
            // Failing checks take precedence over every connection message. For example, failing
            // DNS and Monitor gives "DNS, Monitor" in the problems text.
            if (failing.Count > 0)
            {
                return string.Format(GuardianLocalization.T(language, "HealthProblems"), string.Join(", ", failing.ToArray()));
            }

            // A profile without VPN ends here, so the tunnel, route and strict messages never
            // apply to it.
            if (profile.DoesNotRequireVpn)
            {
                return GuardianLocalization.T(language, "HealthNoVpnOk");
            }

            if (!connected)
            {
                return string.Format(GuardianLocalization.T(language, "HealthWaitingVpn"), profile.Name);
            }

            // After the connection check, an unknown route comes before a route that is not on the
            // VPN, and then the strict messages follow.
            if (!health.DefaultRouteOnVpn.HasValue)
            {
                return GuardianLocalization.T(language, "HealthRouteUnknown");
            }

            if (!health.DefaultRouteOnVpn.Value)
            {
                return GuardianLocalization.T(language, "HealthRoutePending");
            }

            if (state.EnableStrictTunnelValidation && state.RequireWireGuardTunnel)
            {
                return GuardianLocalization.T(language, "HealthStrictWireGuardOk");
            }

            return state.EnableStrictTunnelValidation
                ? string.Format(GuardianLocalization.T(language, "HealthStrictOk"), health.ActiveTunnelMode)
                : GuardianLocalization.T(language, "HealthOk");
        }

        private static void AddIfFailing(List<string> failing, string name, bool applicable, bool healthy)
        {
            if (applicable && !healthy)
            {
                failing.Add(name);
            }
        }

        // ------------------------------------------------------------------ DNS health scan

        /// <summary>
        /// One A query for config.DnsProbeHost to every configured server at once, in config order.
        /// </summary>
        private static List<DnsHealthResult> ProbeDnsServers(GuardianConfig config)
        {
            // The providers are flattened into name and server pairs in config order. AsParallel
            // probes them concurrently, and AsOrdered keeps the results in config order. Because
            // OrderBy in SelectDnsServers is stable, equal latencies keep that order.
            return config.BootstrapDnsProviders
                .SelectMany(provider => ServersOf(provider).Select(server => new { provider.Name, Server = server }))
                .AsParallel()
                .AsOrdered()
                .Select(item => ProbeDnsServer(item.Name, item.Server, config.DnsProbeHost))
                .ToList();
        }

        /// <summary>
        /// Healthy when the reply carries the query's random id and RCODE 0 within 2 s.
        /// </summary>
        private static DnsHealthResult ProbeDnsServer(string providerName, string server, string host)
        {
            // Healthy starts false and Error empty, so only the success branch below marks the
            // server healthy.
            DnsHealthResult result = new DnsHealthResult { ProviderName = providerName, Server = server, Error = string.Empty };
            try
            {
                // A server string that is not an address throws here, and the catch below stores
                // the message as the error.
                IPAddress address = IPAddress.Parse(server);
                // The two-byte id comes from a cryptographic generator, so a stray reply is
                // unlikely to carry it.
                byte[] id = new byte[2];
                using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                {
                    random.GetBytes(id);
                }

                List<byte> query = new List<byte> { id[0], id[1], 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
                // The host becomes length-prefixed labels after a trailing dot is dropped. For
                // example, "example.com" becomes 7, "example", 3, "com".
                foreach (string label in host.TrimEnd('.').Split('.'))
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(label);
                    query.Add((byte)bytes.Length);
                    query.AddRange(bytes);
                }

                query.AddRange(new byte[] { 0x00, 0x00, 0x01, 0x00, 0x01 });
                // The socket uses the server's address family, so IPv6 server addresses can be
                // probed too.
                using (UdpClient client = new UdpClient(address.AddressFamily))
                {
                    // A reply that does not arrive in time makes Receive throw, and the server is
                    // recorded as unhealthy with the socket's message.
                    client.Client.ReceiveTimeout = DnsProbeTimeoutMilliseconds;
                    // The latency covers the send and the one receive only, not the building of
                    // the query.
                    Stopwatch watch = Stopwatch.StartNew();
                    client.Send(query.ToArray(), query.Count, new IPEndPoint(address, 53));
                    IPEndPoint remote = null;
                    byte[] reply = client.Receive(ref remote);
                    watch.Stop();
                    // The reply must be at least a full header long and must echo both id bytes.
                    if (reply.Length < 12 || reply[0] != id[0] || reply[1] != id[1])
                    {
                        result.Error = "The reply did not carry the query's id.";
                    }
                    else if ((reply[3] & 0x0F) != 0)
                    {
                        result.Error = "The server answered with RCODE " + (reply[3] & 0x0F) + ".";
                    }
                    else
                    {
                        result.Healthy = true;
                        result.LatencyMs = (int)watch.ElapsedMilliseconds;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Error = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// The DesiredBootstrapDnsServerCount fastest healthy servers; with none healthy, the first
        /// servers in config order (the auto-fallback), so secure DNS never ends up empty.
        /// </summary>
        internal static DnsSelection SelectDnsServers(GuardianConfig config, List<DnsHealthResult> results)
        {
            int count = config.DesiredBootstrapDnsServerCount;
            // For example, with a count of 2 and healthy servers a at 40 ms, b at 15 ms and c at
            // 30 ms, the result is b then c.
            List<DnsHealthResult> chosen = results.Where(result => result.Healthy).OrderBy(result => result.LatencyMs).Take(count).ToList();
            bool fallback = chosen.Count == 0;
            if (fallback)
            {
                // The fallback takes the first servers in config order with latency 0, and every
                // one of them unhealthy.
                chosen = config.BootstrapDnsProviders
                    .SelectMany(provider => ServersOf(provider).Select(server => new DnsHealthResult { ProviderName = provider.Name, Server = server }))
                    .Take(count)
                    .ToList();
            }

            // ProviderNames keeps each provider once, in the order its first server was chosen.
            // The summary lists the latencies only when the selection is not a fallback.
            return new DnsSelection
            {
                Servers = chosen.Select(result => result.Server).ToList(),
                ProviderNames = chosen.Select(result => result.ProviderName).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                Summary = fallback
                    ? "auto-fallback, no healthy DNS server: " + string.Join(", ", chosen.Select(result => result.ProviderName + " " + result.Server).ToArray())
                    : string.Join(", ", chosen.Select(result => result.ProviderName + " " + result.Server + " " + result.LatencyMs + " ms").ToArray())
            };
        }

        // ------------------------------------------------------------------ monitor, setup

        /// <summary>
        /// The monitor: with bootEnforce and AutoEnableOnStartup it enables protection first, then
        /// every MonitorIntervalSeconds it puts missing rules and an open outbound policy back,
        /// keeps the strict VPN rule in step with the tunnel and rescans DNS when due. It ends when
        /// stopRequested turns true (never when it is null).
        /// </summary>
        public void StartMonitorLoop(bool bootEnforce, Func<bool> stopRequested)
        {
            WriteLog("INFO", "Monitor started" + (bootEnforce ? " (boot enforce)" : string.Empty) + ".");
            try
            {
                // The boot enable runs under the lock with fromMonitor true. A failure is logged
                // and the loop still starts.
                if (bootEnforce && LoadState().AutoEnableOnStartup)
                {
                    RunLocked(() => EnableCore(true));
                }
            }
            catch (Exception ex)
            {
                WriteLog("ERROR", "Monitor could not enable protection: " + ex.Message);
            }

            // A null lastConnected makes the first round log the tunnel state.
            bool? lastConnected = null;
            while (stopRequested == null || !stopRequested())
            {
                // 2 s is the interval used when the config cannot be loaded.
                int intervalMilliseconds = 2000;
                try
                {
                    GuardianConfig config = LoadConfig();
                    // For example, MonitorIntervalSeconds 5 gives 5000 ms until the next round.
                    intervalMilliseconds = config.MonitorIntervalSeconds * 1000;
                    RunMonitorRound(config, ref lastConnected);
                }
                catch (Exception ex)
                {
                    WriteLog("ERROR", "Monitor round failed: " + ex.Message);
                }

                DateTime wakeUp = DateTime.UtcNow.AddMilliseconds(intervalMilliseconds);
                // The wait is cut into slices of at most 500 ms with stopRequested checked between
                // them, so a stop is noticed within about half a second. For example, 5000 ms
                // gives about ten slices.
                while ((stopRequested == null || !stopRequested()) && DateTime.UtcNow < wakeUp)
                {
                    // Math.Max keeps the sleep at least 1 ms when the remaining time rounds down
                    // to zero.
                    Thread.Sleep((int)Math.Max(1, Math.Min(500, (wakeUp - DateTime.UtcNow).TotalMilliseconds)));
                }
            }

            WriteLog("INFO", "Monitor stopped.");
        }

        private void RunMonitorRound(GuardianConfig config, ref bool? lastConnected)
        {
            // This read is unlocked. With protection off, lastConnected is reset so the next
            // enable logs the tunnel state again.
            GuardianState state = LoadState();
            if (!state.ProtectionEnabled)
            {
                lastConnected = null;
                return;
            }

            VpnProviderProfile profile = GetSelectedProfile(config, state);
            ConnectionInfo connection = ReadConnection(state, profile, true);
            // The tunnel state is logged only when it changes, so a steady tunnel does not fill
            // the log.
            if (lastConnected != connection.Connected)
            {
                WriteLog("INFO", "Monitor: " + profile.Name + " tunnel " + (connection.Connected ? "connected (" + connection.TunnelMode + ")" : "not connected") + ".");
                lastConnected = connection.Connected;
            }

            // A failed read throws out of the round, and the loop logs it and waits for the next
            // round.
            Dictionary<string, bool> rules = ReadGuardianRules();
            // The open outbound policy counts only for a profile that needs a tunnel, because a
            // profile without VPN leaves the policy as backed up.
            bool outboundOpen = !profile.DoesNotRequireVpn && ReadFirewallProfiles().Any(item => !string.Equals(item.DefaultOutboundAction, "Block", StringComparison.OrdinalIgnoreCase));
            List<FirewallRuleSpec> expected = BuildFirewallRules(state, profile, connection);
            // A missing rule or an open profile re-applies only the firewall step, and the round
            // ends there. The strict toggle and the DNS scan wait for the next round.
            if (outboundOpen || expected.Any(rule => !rules.ContainsKey(RuleName(rule.Purpose))))
            {
                WriteLog("WARNING", "Monitor: firewall rules missing or outbound traffic not blocked; applying the firewall step again.");
                RunLocked(delegate
                {
                    // The state is reloaded under the lock, because another process may have
                    // turned protection off since the unlocked read.
                    GuardianState current = LoadState();
                    VpnProviderProfile currentProfile = GetSelectedProfile(config, current);
                    if (current.ProtectionEnabled)
                    {
                        ApplyFirewall(current, currentProfile, ReadConnection(current, currentProfile, true));
                    }
                });
                return;
            }

            string vpnRule = RuleName("AllowVpnInterfaces");
            // This runs when the rule's enabled flag differs from the validation. For example, a
            // dropped tunnel gives TunnelValidated false against an enabled rule, so the rule is
            // disabled.
            if (state.EnableStrictTunnelValidation && rules.ContainsKey(vpnRule) && rules[vpnRule] != connection.TunnelValidated)
            {
                // The lock is held only for the toggle, and the round's connection snapshot
                // decides its direction.
                RunLocked(() => RunPowerShellChecked((connection.TunnelValidated ? "Enable-NetFirewallRule" : "Disable-NetFirewallRule") + " -Name " + Quote(vpnRule)));
                WriteLog("INFO", "Monitor: strict tunnel " + (connection.TunnelValidated ? "validated, VPN interface rule enabled." : "not validated, VPN interface rule disabled."));
            }

            DateTime lastScan;
            // A missing or unparseable scan time makes the scan due. For example, a 60-minute
            // interval rescans once the last scan is at least 60 minutes old.
            bool scanDue = !DateTime.TryParseExact(state.LastDnsHealthScanUtc, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out lastScan)
                || DateTime.UtcNow - lastScan >= TimeSpan.FromMinutes(config.DnsHealthScanIntervalMinutes);
            if (state.EnableSecureDnsBootstrap && scanDue)
            {
                // The scan works on a fresh state taken under the lock, so changes saved elsewhere
                // since this round's read are kept.
                RunLocked(delegate
                {
                    GuardianState current = LoadState();
                    List<string> previous = current.ActiveSecureDnsServers.ToList();
                    ScanAndSelectDns(config, current);
                    // SequenceEqual is order-sensitive, so the same servers in a new order count
                    // as a change. The firewall is applied first so the new servers are allowed,
                    // then DNS, which gets the previous list so the dropped servers' DoH entries
                    // go.
                    if (!previous.SequenceEqual(current.ActiveSecureDnsServers, StringComparer.OrdinalIgnoreCase))
                    {
                        VpnProviderProfile currentProfile = GetSelectedProfile(config, current);
                        ConnectionInfo currentConnection = ReadConnection(current, currentProfile, true);
                        ApplyFirewall(current, currentProfile, currentConnection);
                        ApplySecureDns(config, current, currentConnection.PhysicalInterfaces, previous);
                        WriteLog("INFO", "Monitor: DNS selection changed to " + current.LastDnsHealthSummary + ".");
                    }

                    // The state is saved whether or not the selection changed, so
                    // LastDnsHealthScanUtc moves on and the next scan waits a full interval.
                    SaveState(current);
                });
            }
        }

        private static string MonitorStartType(bool protectionEnabled, bool autoEnableOnStartup)
        {
            // The start type is "auto" if either flag is on, and "demand" only when both are off.
            return protectionEnabled || autoEnableOnStartup ? "auto" : "demand";
        }

        /// <summary>
        /// Creates the monitor service, or updates it when it exists, with the given start type.
        /// </summary>
        private void InstallMonitorService(Dictionary<string, string> services, string startType)
        {
            // The executable path sits in escaped quotes inside the quoted binPath, followed by
            // --service, so a path with spaces stays one program name when the service starts.
            string binPath = "binPath= \"\\\"" + paths.ExePath + "\\\" --service\"";
            // An existing service is reconfigured with the binary path as well, so it follows the
            // current executable's location.
            if (services.ContainsKey(MonitorServiceName))
            {
                RunChecked("sc.exe", "config " + MonitorServiceName + " " + binPath + " start= " + startType);
            }
            else
            {
                RunChecked("sc.exe", "create " + MonitorServiceName + " " + binPath + " start= " + startType + " DisplayName= \"" + GuardianLocalization.AppName + " Monitor\"");
            }
        }

        private void ApplyGuiTask(bool enabled)
        {
            if (enabled)
            {
                // /F replaces an existing task. The task runs the executable with --gui-startup at
                // logon with the highest run level.
                RunChecked("schtasks.exe", "/Create /F /TN " + GuiTaskName + " /SC ONLOGON /RL HIGHEST /TR \"\\\"" + paths.ExePath + "\\\" --gui-startup\"");
            }
            else if (QueryGuiTask() == true)
            {
                RunChecked("schtasks.exe", "/Delete /F /TN " + GuiTaskName);
            }
        }

        public void SetupGuardian()
        {
            RunLocked(delegate
            {
                Directory.CreateDirectory(paths.StateDirectory);
                Directory.CreateDirectory(paths.LogDirectory);
                // Called to create or migrate the config file; the result is not used.
                LoadConfig();
                GuardianState state = LoadState();
                // The service is installed or updated with the start type that fits the saved
                // flags.
                InstallMonitorService(ReadServices(), MonitorStartType(state.ProtectionEnabled, state.AutoEnableOnStartup));
                ApplyGuiTask(state.StartGuiWithWindows);
                // This is reached only if the service and task steps did not throw, so a failed
                // setup is retried by InitializeForGui.
                state.SetupCompleted = true;
                SaveState(state);
                WriteLog("INFO", "Setup completed: monitor service " + MonitorServiceName + (state.StartGuiWithWindows ? ", GUI task " + GuiTaskName : string.Empty) + ".");
                // A saved enabled state is applied again, so a fresh setup enforces it at once.
                if (state.ProtectionEnabled)
                {
                    EnableCore(false);
                }
            });
        }

        public void UninstallGuardian()
        {
            RunLocked(delegate
            {
                // The disable runs first, so Windows settings are put back before the service is
                // removed. Its errors start the list for the steps that follow.
                List<string> errors = DisableCore();
                Attempt(errors, "Monitor service", delegate
                {
                    Dictionary<string, string> services = ReadServices();
                    if (services.ContainsKey(MonitorServiceName))
                    {
                        if (IsRunning(services, MonitorServiceName))
                        {
                            RunChecked("sc.exe", "stop " + MonitorServiceName);
                        }

                        // The service is stopped first if it runs, then deleted.
                        RunChecked("sc.exe", "delete " + MonitorServiceName);
                    }
                });
                Attempt(errors, "GUI task", () => ApplyGuiTask(false));
                // The state is reloaded because DisableCore saved its own copy.
                GuardianState state = LoadState();
                // Clearing SetupCompleted makes the next InitializeForGui run setup again.
                state.SetupCompleted = false;
                SaveState(state);
                WriteLog(errors.Count > 0 ? "WARNING" : "INFO", "Uninstalled: monitor service and GUI task removed" + (errors.Count > 0 ? ", with problems: " + string.Join("; ", errors.ToArray()) : "") + ". Config, state and logs stay.");
                // The errors are thrown only after the log line and the saved state, so a partial
                // uninstall is still recorded.
                ThrowIfAny(errors);
            });
        }

        public GuardianStatus InitializeForGui()
        {
            // Setup runs until SetupCompleted is saved, and again after an uninstall clears it.
            if (!LoadState().SetupCompleted)
            {
                SetupGuardian();
            }

            return GetStatus();
        }

        public void HandleGuiExit()
        {
            // Only logs. The monitor service keeps enforcing with the window closed.
            WriteLog("INFO", "Window closed; protection stays with the monitor service.");
        }

        // ------------------------------------------------------------------ diagnostics

        public string DiagnoseInternetProblem()
        {
            GuardianStatus status;
            try
            {
                // The full status also refreshes lastStatus. If it fails, the answer is the header
                // plus the failure in the saved language, or in English when the state cannot be
                // read either.
                status = GetStatus();
            }
            catch (Exception ex)
            {
                string language = "en";
                try
                {
                    language = LoadState().LanguageCode;
                }
                catch
                {
                }

                return GuardianLocalization.T(language, "InternetDiagnosisHeader") + Environment.NewLine
                    + GuardianLocalization.T(language, "InternetDiagnosisNoStatus") + " " + ex.Message;
            }

            GuardianConfig config = LoadConfig();
            // A profile without VPN is recognised only when the status's selected id names one in
            // the config.
            bool doesNotRequireVpn = config.VpnProviderProfiles.Any(profile => profile.DoesNotRequireVpn && string.Equals(profile.Id, status.SelectedVpnProviderId, StringComparison.OrdinalIgnoreCase));
            return BuildInternetDiagnosis(status, doesNotRequireVpn);
        }

        /// <summary>
        /// One finding a line after the header, in the status's language; the suggestion to
        /// repair comes once for a route, firewall, DNS or monitor problem.
        /// </summary>
        internal static string BuildInternetDiagnosis(GuardianStatus status, bool doesNotRequireVpn)
        {
            string language = status.LanguageCode;
            List<string> findings = new List<string>();
            bool suggestRestore = false;
            // A failed cleanup adds its error text and the restore suggestion, whether protection
            // is on or off.
            if (status.CleanupFailed)
            {
                findings.Add(string.Format(GuardianLocalization.T(language, "InternetDiagnosisCleanupFailed"), status.LastCleanupError));
                suggestRestore = true;
            }

            if (status.ProtectionEnabled)
            {
                bool suggestRepair = false;
                // A missing tunnel suggests connecting it, and the route check is skipped because
                // the tunnel is down.
                if (!doesNotRequireVpn && !status.SurfsharkConnected)
                {
                    findings.Add(string.Format(GuardianLocalization.T(language, "InternetDiagnosisVpnMissing"), status.SelectedVpnProviderName));
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisSuggestVpn"));
                }
                else if (!doesNotRequireVpn && status.DefaultRouteOnVpn == false)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisRouteProblem"));
                    suggestRepair = true;
                }

                // The comparisons use == false, so an unknown (null) check gives no finding.
                if (status.FirewallHealthy == false)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisFirewallProblem"));
                    suggestRepair = true;
                }

                // DNS counts only while secure DNS is on, and DoH only while DoH is required, as
                // in the health summary.
                if ((status.EnableSecureDnsBootstrap && status.DnsHealthy == false) || (status.RequireDohBootstrap && status.DohBootstrapHealthy == false))
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisDnsProblem"));
                    suggestRepair = true;
                }

                if (status.MonitorHealthy == false)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisMonitorProblem"));
                    suggestRepair = true;
                }

                // The repair suggestion comes once, however many route, firewall, DNS or monitor
                // findings there were.
                if (suggestRepair)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisSuggestRepair"));
                }

                if (doesNotRequireVpn && !status.EnableSecureDnsBootstrap)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisNoVpnDnsDisabled"));
                }
            }
            else
            {
                // With protection off, leftover rules or an unhealthy firewall mean something from
                // an earlier enable is still closing the network, so restore is suggested.
                if (status.RulesPresent == true || status.FirewallHealthy == false)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisDisabledFirewallProblem"));
                    suggestRestore = true;
                }

                if (status.MonitorHealthy == false)
                {
                    findings.Add(GuardianLocalization.T(language, "InternetDiagnosisDisabledMonitorProblem"));
                }
            }

            if (suggestRestore)
            {
                findings.Add(GuardianLocalization.T(language, "InternetDiagnosisSuggestRestore"));
            }

            // With no findings the answer is a single all-clear line, which differs for protection
            // on and off.
            if (findings.Count == 0)
            {
                findings.Add(GuardianLocalization.T(language, status.ProtectionEnabled ? "InternetDiagnosisGuardianLooksOk" : "InternetDiagnosisGuardianOffLooksOk"));
            }

            return GuardianLocalization.T(language, "InternetDiagnosisHeader") + Environment.NewLine + string.Join(Environment.NewLine, findings.ToArray());
        }

        /// <summary>
        /// A plain-text report of what the guard sees; a section whose command fails says why and
        /// the report goes on.
        /// </summary>
        public string GenerateDiagnosticReport(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                // The default name carries the local time to the second and goes in the log
                // folder.
                path = Path.Combine(paths.LogDirectory, "guardian-diagnostic-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".txt");
            }

            path = Path.GetFullPath(path);
            GuardianConfig config = LoadConfig();
            GuardianState state = LoadState();
            VpnProviderProfile profile = GetSelectedProfile(config, state);
            // The connection is read without the route and only supplies the physical interfaces
            // for the DNS section.
            ConnectionInfo connection = ReadConnection(state, profile, false);
            StringBuilder report = new StringBuilder();
            report.AppendLine(GuardianLocalization.AppTitle);
            report.AppendLine("Generated (UTC): " + UtcNow());
            report.AppendLine("Executable: " + paths.ExePath);
            report.AppendLine("Administrator: " + IsAdministrator());
            // Each section goes through AppendSection, so a failing read becomes text and the
            // report continues. The status section runs a full GetStatus, which also refreshes
            // lastStatus.
            AppendSection(report, "Status", () => serializer.Serialize(GetStatus()));
            AppendSection(report, "Config", () => serializer.Serialize(config));
            AppendSection(report, "Firewall profiles", () => string.Join(Environment.NewLine, ReadFirewallProfiles().Select(item =>
                item.Name + ": enabled " + item.Enabled + ", inbound " + item.DefaultInboundAction + ", outbound " + item.DefaultOutboundAction + ", notify on listen " + item.NotifyOnListen).ToArray()));
            AppendSection(report, "Firewall rules (group " + GuardianLocalization.AppName + ")", () => string.Join(Environment.NewLine, ReadGuardianRules().Select(rule => rule.Key + (rule.Value ? " (enabled)" : " (disabled)")).ToArray()));
            AppendSection(report, "Interfaces", () => RunChecked("netsh.exe", "interface show interface").StandardOutput.Trim());
            AppendSection(report, "DNS servers", () => string.Join(Environment.NewLine, connection.PhysicalInterfaces.Select(alias =>
            {
                DnsBackupEntry entry = ReadDnsServers(alias);
                return alias + ": " + entry.Mode + " " + string.Join(", ", entry.Servers.ToArray());
            }).ToArray()));
            AppendSection(report, "DoH entries", () => RunChecked("netsh.exe", "dns show encryption").StandardOutput.Trim());
            AppendSection(report, "VPN services (" + profile.Name + ")", delegate
            {
                Dictionary<string, string> services = ReadServices();
                // Each configured service pattern is listed once, with every installed service it
                // matches and that service's state.
                return string.Join(Environment.NewLine, profile.ServiceNames.Concat(profile.WireGuardServiceNames).Distinct(StringComparer.OrdinalIgnoreCase).Select(pattern =>
                {
                    string[] found = services.Where(service => ServiceMatches(service.Key, pattern))
                        .Select(service => service.Key + " " + service.Value).ToArray();
                    return pattern + ": " + (found.Length == 0 ? "not installed" : string.Join(", ", found));
                }).ToArray());
            });
            // This runs a fresh probe of every configured server. The results are only reported,
            // not saved to the state.
            AppendSection(report, "DNS health scan (" + config.DnsProbeHost + ")", () => string.Join(Environment.NewLine, ProbeDnsServers(config).Select(result =>
                result.ProviderName + " " + result.Server + ": " + (result.Healthy ? "healthy, " + result.LatencyMs + " ms" : "not healthy, " + result.Error)).ToArray()));
            AppendSection(report, "Recent log", () => string.Join(Environment.NewLine, ReadLogTail(200)));
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // An existing file at the path is overwritten.
            File.WriteAllText(path, report.ToString());
            WriteLog("INFO", "Diagnostic report written to " + path + ".");
            return path;
        }

        private static void AppendSection(StringBuilder report, string title, Func<string> content)
        {
            // Each section starts with a blank line and a title. Empty content prints "(none)",
            // and an exception prints its message in place of the content.
            report.AppendLine();
            report.AppendLine("== " + title + " ==");
            try
            {
                string text = content();
                report.AppendLine(string.IsNullOrWhiteSpace(text) ? "(none)" : text);
            }
            catch (Exception ex)
            {
                report.AppendLine("(could not be read: " + ex.Message + ")");
            }
        }

        // ------------------------------------------------------------------ local self-signature

        /// <summary>
        /// True when the executable carries a valid signature. Otherwise it signs a copy with the
        /// local code signing certificate (made and trusted on first use), puts the copy in place
        /// of the running file, starts it with the same arguments plus --skip-self-sign and returns
        /// false. Any failure is logged and returns true, so the command runs unsigned and never
        /// relaunches in a loop.
        /// </summary>
        public bool EnsureLocalSelfSignatureOrScheduleRelaunch(string[] args)
        {
            string exePath = paths.ExePath;
            // The ".old" file holds the previous executable after the swap. A later run that finds
            // a valid signature deletes it.
            string oldPath = exePath + ".old";
            try
            {
                List<Dictionary<string, object>> signature = RunPowerShellJson("Get-AuthenticodeSignature -FilePath " + Quote(exePath) + " | Select-Object Status | ConvertTo-Json -Compress");
                // The signature is valid when IsValidSignature accepts its Status. That run also
                // removes a leftover ".old" file.
                if (signature.Count > 0 && IsValidSignature(signature[0]["Status"]))
                {
                    if (File.Exists(oldPath))
                    {
                        File.Delete(oldPath);
                    }

                    return true;
                }

                // An existing certificate is reused; otherwise one is created and trusted.
                string thumbprint = EnsureSigningCertificate();
                string signedPath = exePath + ".signed";
                // The copy is signed, and the running file is only renamed, never written.
                File.Copy(exePath, signedPath, true);
                List<Dictionary<string, object>> signed = RunPowerShellJson("Set-AuthenticodeSignature -FilePath " + Quote(signedPath) + " -Certificate (Get-Item " + Quote(@"Cert:\LocalMachine\My\" + thumbprint) + ") | Select-Object Status | ConvertTo-Json -Compress");
                // If signing did not report a valid status, the exception below leaves the
                // executable untouched.
                if (signed.Count == 0 || !IsValidSignature(signed[0]["Status"]))
                {
                    throw new InvalidOperationException("Set-AuthenticodeSignature did not report a valid signature for " + signedPath + ".");
                }

                if (File.Exists(oldPath))
                {
                    File.Delete(oldPath);
                }

                // The running file moves to ".old", then the signed copy takes its name. If the
                // second move fails, the catch moves ".old" back.
                File.Move(exePath, oldPath);
                File.Move(signedPath, exePath);
                WriteLog("INFO", "Signed " + exePath + " with the local code signing certificate " + thumbprint + ".");
                // --skip-self-sign is added so the relaunched process does not sign and relaunch
                // again.
                string arguments = string.Join(" ", args.Concat(new[] { "--skip-self-sign" }).Select(Program.QuoteArgument).ToArray());
                // The signed file is started directly without the shell, with the same arguments.
                Process.Start(new ProcessStartInfo { FileName = exePath, Arguments = arguments, UseShellExecute = false });
                WriteLog("INFO", "Relaunched the signed executable: " + arguments);
                return false;
            }
            catch (Exception ex)
            {
                // The original is moved back only when the executable's name is empty and ".old"
                // exists, so a file already in place is never overwritten.
                if (!File.Exists(exePath) && File.Exists(oldPath))
                {
                    try
                    {
                        File.Move(oldPath, exePath);
                    }
                    catch
                    {
                    }
                }

                WriteLog("WARNING", "Local self-signature skipped: " + ex.Message);
                return true;
            }
        }

        private static bool IsValidSignature(object status)
        {
            // PowerShell may write the status as a number or as a name, so both 0 and "Valid" are
            // accepted.
            string text = Convert.ToString(status, CultureInfo.InvariantCulture);
            return text == "0" || string.Equals(text, "Valid", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The thumbprint of the local signing certificate in LocalMachine\My; a new one is also
        /// trusted through a .cer in the state folder imported into Root and TrustedPublisher.
        /// </summary>
        private string EnsureSigningCertificate()
        {
            string subject = "CN=" + GuardianLocalization.AppName + " Local Code Signing";
            // The certificate is looked up by subject among the code signing certificates in
            // LocalMachine\My, ignoring case, and the first match's thumbprint is used.
            Dictionary<string, object> certificate = RunPowerShellJson(@"Get-ChildItem -Path 'Cert:\LocalMachine\My' -CodeSigningCert | Select-Object Subject,Thumbprint | ConvertTo-Json -Compress")
                .FirstOrDefault(item => string.Equals(Convert.ToString(item["Subject"], CultureInfo.InvariantCulture), subject, StringComparison.OrdinalIgnoreCase));
            if (certificate != null)
            {
                return Convert.ToString(certificate["Thumbprint"], CultureInfo.InvariantCulture);
            }

            // First throws when the command prints nothing, which sends the caller to its logged
            // fallback.
            certificate = RunPowerShellJson("New-SelfSignedCertificate -Type CodeSigningCert -Subject " + Quote(subject) + @" -CertStoreLocation 'Cert:\LocalMachine\My' | Select-Object Subject,Thumbprint | ConvertTo-Json -Compress").First();
            string thumbprint = Convert.ToString(certificate["Thumbprint"], CultureInfo.InvariantCulture);
            Directory.CreateDirectory(paths.StateDirectory);
            string certificatePath = Path.Combine(paths.StateDirectory, "local-code-signing.cer");
            // The public certificate is exported to a .cer file, then imported into Root and
            // TrustedPublisher in the same PowerShell run.
            RunPowerShellChecked("Export-Certificate -Cert (Get-Item " + Quote(@"Cert:\LocalMachine\My\" + thumbprint) + ") -FilePath " + Quote(certificatePath) + " | Out-Null; "
                + "Import-Certificate -FilePath " + Quote(certificatePath) + @" -CertStoreLocation 'Cert:\LocalMachine\Root' | Out-Null; "
                + "Import-Certificate -FilePath " + Quote(certificatePath) + @" -CertStoreLocation 'Cert:\LocalMachine\TrustedPublisher' | Out-Null");
            WriteLog("INFO", "Created and trusted the local code signing certificate " + thumbprint + ".");
            return thumbprint;
        }

        // ------------------------------------------------------------------ tools

        private static ProcessResult RunChecked(string fileName, string arguments)
        {
            // A non-zero exit throws with the command, the exit code and standard error, or
            // standard output when standard error is blank.
            ProcessResult result = ShellHelper.Run(fileName, arguments);
            if (result.ExitCode != 0)
            {
                string detail = string.IsNullOrWhiteSpace(result.StandardError) ? result.StandardOutput : result.StandardError;
                throw new InvalidOperationException(fileName + " " + arguments + " failed (" + result.ExitCode + "): " + (detail ?? string.Empty).Trim());
            }

            return result;
        }

        private static ProcessResult RunPowerShellChecked(string script)
        {
            // Only standard error goes into the message, since PowerShell reports its errors
            // there.
            ProcessResult result = ShellHelper.RunPowerShell(script);
            if (result.ExitCode != 0)
            {
                throw new InvalidOperationException("powershell.exe failed (" + result.ExitCode + "): " + (result.StandardError ?? string.Empty).Trim());
            }

            return result;
        }

        /// <summary>
        /// ConvertTo-Json prints one object for one item and an array for several.
        /// </summary>
        private List<Dictionary<string, object>> RunPowerShellJson(string script)
        {
            string output = RunPowerShellChecked(script).StandardOutput.Trim();
            // Empty output, such as a query with no results, gives an empty list.
            if (output.Length == 0)
            {
                return new List<Dictionary<string, object>>();
            }

            // DeserializeObject gives a dictionary for one JSON object and an array for several.
            // For example, one profile gives a list of one, and three profiles give three.
            object parsed = serializer.DeserializeObject(output);
            Dictionary<string, object> single = parsed as Dictionary<string, object>;
            return single != null
                ? new List<Dictionary<string, object>> { single }
                : ((IEnumerable)parsed).OfType<Dictionary<string, object>>().ToList();
        }

        private static T TryRead<T>(Func<T> read) where T : class
        {
            // Any exception gives null, so this only works for reference types and callers treat
            // null as unknown.
            try
            {
                return read();
            }
            catch
            {
                return null;
            }
        }

        private static IEnumerable<string> SplitLines(string text)
        {
            // Empty lines are kept here, unlike ReadLogTail, because the parsers use them to end
            // sections.
            return (text ?? string.Empty).Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
        }

        private static string Quote(string value)
        {
            // This makes a PowerShell single-quoted literal with each quote doubled. For example,
            // it's becomes 'it''s'.
            return "'" + value.Replace("'", "''") + "'";
        }

        private static string QuoteList(IEnumerable<string> values)
        {
            // The quoted values are joined with commas, which PowerShell reads as one array
            // argument.
            return string.Join(",", values.Select(Quote).ToArray());
        }

        private static string NetshQuote(string value)
        {
            // The value is wrapped in double quotes so aliases with spaces stay one netsh
            // argument.
            return "\"" + value + "\"";
        }

        /// <summary>
        /// One read of the host. The lists start empty, Services stays null when unread, and
        /// DefaultRouteOnVpn stays null when unknown or not read.
        /// </summary>
        private sealed class ConnectionInfo
        {
            public ConnectionInfo()
            {
                VpnInterfaces = new List<string>();
                PhysicalInterfaces = new List<string>();
            }

            public List<string> VpnInterfaces { get; set; }
            public List<string> PhysicalInterfaces { get; set; }
            public Dictionary<string, string> Services { get; set; }
            public bool VpnInterfaceConnected { get; set; }
            public bool VpnServiceRunning { get; set; }
            public string TunnelMode { get; set; }
            public bool? DefaultRouteOnVpn { get; set; }
            public bool TunnelValidated { get; set; }
            public bool Connected { get; set; }
        }

        /// <summary>
        /// One rule for ApplyFirewall to turn into New-NetFirewallRule. Null fields are left out of
        /// the command, Enabled starts true, and Privacy marks the rules PrivacyGuardHealthy
        /// checks.
        /// </summary>
        private sealed class FirewallRuleSpec
        {
            public FirewallRuleSpec()
            {
                Enabled = true;
            }

            public string Purpose { get; set; }
            public string Action { get; set; }
            public string Protocol { get; set; }
            public string Program { get; set; }
            public List<string> RemoteAddress { get; set; }
            public List<string> RemotePort { get; set; }
            public List<string> InterfaceAlias { get; set; }
            public bool Enabled { get; set; }
            public bool Privacy { get; set; }
        }

        /// <summary>
        /// The type of Value decides both the backup dictionary and the registry kind: a string
        /// goes to the string backup as REG_SZ, and an int goes to the DWORD backup as REG_DWORD.
        /// </summary>
        private sealed class RegistrySetting
        {
            public RegistrySetting(string keyPath, string valueName, object value)
            {
                KeyPath = keyPath;
                ValueName = valueName;
                Value = value;
            }

            public string KeyPath { get; private set; }
            public string ValueName { get; private set; }
            public object Value { get; private set; }
        }

        /// <summary>
        /// One privacy backup file: DWORD and string values keyed by key path and value name.
        /// </summary>
        internal sealed class RegistryBackupFile
        {
            /// <summary>
            /// Keys are the key path and the value name joined by a backslash, as ApplyRegistry
            /// builds them.
            /// </summary>
            public Dictionary<string, RegistryDwordBackup> Dwords { get; set; }
            public Dictionary<string, RegistryStringBackup> Strings { get; set; }
        }
    }
}
