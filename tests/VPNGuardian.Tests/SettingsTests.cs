/*
 * Tests the settings side of GuardianManager against a fresh TestHost per test: option, provider
 * and language setters, export and import of settings, and migration of a legacy config. Results
 * are read back through GetStatus or GetFastStatus. One test reads them through a second
 * GuardianApplication on the same executable, which shows that the settings are persisted and not
 * only held in memory.
 */
using System;
using System.IO;
using Xunit;

namespace SurfsharkGuardianNative.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void OptionProviderAndLanguageReachTheStatus()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.DisableProtection();
                // Option names are matched without regard to case: lowercase here, PascalCase in
                // the other tests of this file.
                host.Manager.SetOption("enableparanoidmode", true);
                // Provider ids and language codes are normalised: "Proton" is stored as id
                // "proton", and " DE " is trimmed and lowercased to "de".
                host.Manager.SetVpnProvider("Proton");
                host.Manager.SetLanguage(" DE ");

                // A second GuardianApplication on the same executable path reads the settings
                // back, so the setters above must have written them to disk.
                GuardianStatus status = new GuardianApplication(host.ExePath).Manager.GetStatus();
                Assert.True(status.EnableParanoidMode);
                Assert.Equal("proton", status.SelectedVpnProviderId);
                Assert.Equal("Proton VPN Free/Plus", status.SelectedVpnProviderName);
                Assert.Equal("de", status.LanguageCode);
                // The last log line is a yyyy-MM-dd HH:mm:ss timestamp, a level tag and the
                // message, and the language change is the latest entry.
                Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} \[INFO\] Language set to de\.$", status.LastLogLine);
            }
        }

        [Fact]
        public void TurningAParentOffTurnsItsDependentsOffAndUnknownNamesAreRefused()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.DisableProtection();
                host.Manager.SetOption("RequireWireGuardTunnel", true);
                host.Manager.SetOption("RequireDohBootstrap", true);
                host.Manager.SetOption("EnableLanCutMode", true);
                // After these three calls the assertion below expects both parent options to be on
                // as well as the three dependents.
                GuardianStatus on = host.Manager.GetFastStatus();
                Assert.True(on.EnableStrictTunnelValidation && on.RequireWireGuardTunnel && on.EnableSecureDnsBootstrap && on.RequireDohBootstrap && on.EnableLanCutMode);

                // Switching parents off cascades to their dependents, so all five dependent flags
                // read false; the test does not show which parent clears NTP, STUN and LAN cut.
                host.Manager.SetOption("EnableStrictTunnelValidation", false);
                host.Manager.SetOption("EnableSecureDnsBootstrap", false);
                host.Manager.SetOption("EnablePrivacyGuard", false);
                host.Manager.SetOption("EnableParanoidMode", false);
                GuardianStatus off = host.Manager.GetFastStatus();
                Assert.False(off.RequireWireGuardTunnel || off.RequireDohBootstrap || off.BlockNtpOutsideVpn || off.BlockStunOutsideVpn || off.EnableLanCutMode);

                // An unknown option name throws ArgumentException with the rejected name in the
                // message; it is not silently ignored.
                ArgumentException error = Assert.Throws<ArgumentException>(() => host.Manager.SetOption("EnableTurbo", true));
                Assert.Contains("EnableTurbo", error.Message);
            }
        }

        [Fact]
        public void UnknownProviderIsRefusedAndNoVpnTurnsOnWhatItsNoteSays()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.DisableProtection();
                // The message must contain both the rejected name and a valid provider id, so it
                // lists the known providers.
                ArgumentException error = Assert.Throws<ArgumentException>(() => host.Manager.SetVpnProvider("nosuch"));
                Assert.Contains("nosuch", error.Message);
                Assert.Contains("windscribe", error.Message);

                // These two are switched off first, so the no-VPN profile is seen to turn them
                // back on rather than finding them on already.
                host.Manager.SetOption("EnablePrivacyGuard", false);
                host.Manager.SetOption("DisableWindowsConnectivityChecks", false);
                // Provider ids are matched without regard to case: NO-VPN selects "no-vpn", and
                // choosing it turns on every leak-blocking option checked below.
                host.Manager.SetVpnProvider("NO-VPN");
                GuardianStatus status = host.Manager.GetFastStatus();
                Assert.Equal("no-vpn", status.SelectedVpnProviderId);
                Assert.True(status.EnableSecureDnsBootstrap && status.EnablePrivacyGuard && status.BlockNtpOutsideVpn && status.BlockStunOutsideVpn
                    && status.EnableParanoidMode && status.EnableLanCutMode && status.DisableWindowsConnectivityChecks);
            }
        }

        [Fact]
        public void ExportThenImportBringsTheSettingsBack()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.DisableProtection();
                host.Manager.SetLanguage("pl");
                // An explicit path is used as given and returned unchanged.
                string exported = host.Manager.ExportSettings(Path.Combine(host.Folder, "export.json"));
                Assert.Equal(Path.Combine(host.Folder, "export.json"), exported);
                // A blank path makes ExportSettings propose a file in the host folder with the
                // export prefix; only the returned path is checked here.
                string proposed = host.Manager.ExportSettings(" ");
                Assert.Equal(host.Folder, Path.GetDirectoryName(proposed));
                Assert.StartsWith("surfshark-guardian-export-", Path.GetFileName(proposed));

                // Language and advanced view change after the export, so importing must restore
                // "pl" and turn advanced view back on, which also shows it was true when exported.
                host.Manager.SetLanguage("en");
                host.Manager.SetOption("ShowAdvancedView", false);
                GuardianStatus status = host.Manager.ImportSettings(exported);
                Assert.Equal("pl", status.LanguageCode);
                Assert.True(status.ShowAdvancedView);
            }
        }

        [Fact]
        public void ImportRefusesMissingAndForeignFilesAndKeepsThisMachinesSetup()
        {
            using (TestHost host = new TestHost())
            {
                host.Manager.DisableProtection();
                string text = Path.Combine(host.Folder, "notes.txt");
                File.WriteAllText(text, "just some notes");
                string empty = Path.Combine(host.Folder, "empty.json");
                File.WriteAllText(empty, "{\"SchemaVersion\":1}");
                // A missing path and an empty path both raise FileNotFoundException; a non-JSON
                // file and a package with SchemaVersion but no Settings raise
                // InvalidDataException.
                Assert.Throws<FileNotFoundException>(() => host.Manager.ImportSettings(Path.Combine(host.Folder, "missing.json")));
                Assert.Throws<FileNotFoundException>(() => host.Manager.ImportSettings(""));
                Assert.Throws<InvalidDataException>(() => host.Manager.ImportSettings(text));
                Assert.Throws<InvalidDataException>(() => host.Manager.ImportSettings(empty));

                string package = Path.Combine(host.Folder, "package.json");
                // The package asks for SetupCompleted and a language: the language is applied, but
                // SetupCompleted stays false and the DNS providers still come from this host's
                // config.
                File.WriteAllText(package, "{\"SchemaVersion\":1,\"Settings\":{\"SetupCompleted\":true,\"LanguageCode\":\"de\"}}");
                GuardianStatus status = host.Manager.ImportSettings(package);
                Assert.Equal("de", status.LanguageCode);
                Assert.False(status.SetupCompleted);
                Assert.Equal("Local dnsmasq", status.BootstrapDnsProviderNames[0]);
            }
        }

        [Fact]
        public void LegacyConfigIsMigratedAndAMissingOneIsWritten()
        {
            // Passing false skips writing vpn-guardian.config.json, so the first status read has
            // to find a legacy config or create a new one.
            using (TestHost host = new TestHost(false))
            {
                // The legacy file's probe host and provider list become the new config, and that
                // config is written to ConfigPath.
                File.WriteAllText(host.App.Paths.LegacyConfigPath, "{\"DnsProbeHost\":\"legacy.example\",\"BootstrapDnsProviders\":[{\"Name\":\"Old\",\"Servers\":[\"127.0.0.3\"]}]}");
                GuardianStatus status = host.Manager.GetFastStatus();
                Assert.Equal(new[] { "Old" }, status.BootstrapDnsProviderNames);
                Assert.Contains("legacy.example", File.ReadAllText(host.App.Paths.ConfigPath));
            }

            // With no config of either kind, the first status read writes a default config that
            // includes the built-in DNS providers.
            using (TestHost host = new TestHost(false))
            {
                host.Manager.GetFastStatus();
                Assert.Contains("Quad9 Secure", File.ReadAllText(host.App.Paths.ConfigPath));
            }
        }
    }
}
