/*
 * Builds the program's default settings and repairs a loaded configuration by filling each missing
 * or invalid setting from a freshly built default. MergeWithDefaults is the entry point. It fixes
 * the top-level lists and numbers in place, then rebuilds the provider profile list through
 * MergeProviderProfiles. That method clones the user's profiles (or the defaults), appends every
 * default profile whose Id is absent, normalizes each profile, copies the top-level aliases and
 * program paths into two specific profiles, and sorts the result. The top-level lists must be
 * settled before the profile merge, because they feed it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SurfsharkGuardianNative
{
    /// <summary>
    /// Mutable settings object whose properties may arrive null or out of range when loaded. After
    /// MergeWithDefaults, every list property is non-null, and every numeric property is at least
    /// 1.
    /// </summary>
    internal sealed class GuardianConfig
    {
        /// <summary>
        /// Top-level interface aliases. Besides standing alone, they are appended to the first
        /// default profile and to the "custom" profile during the profile merge.
        /// </summary>
        public List<string> VpnInterfaceAliases { get; set; }
        /// <summary>
        /// Top-level program paths. Like the aliases, they are appended to the first default
        /// profile and to the "custom" profile during the merge.
        /// </summary>
        public List<string> AllowedProgramPaths { get; set; }
        /// <summary>
        /// After merging, this list holds at least every default profile Id, in the sorted order
        /// produced by MergeProviderProfiles.
        /// </summary>
        public List<VpnProviderProfile> VpnProviderProfiles { get; set; }
        /// <summary>
        /// Replaced as a whole by the three default providers when null or empty; the entries of a
        /// non-empty list are not inspected.
        /// </summary>
        public List<DnsProviderConfig> BootstrapDnsProviders { get; set; }
        /// <summary>
        /// Values below 1 are replaced by the default of 2; larger values are kept as given.
        /// </summary>
        public int DesiredBootstrapDnsServerCount { get; set; }
        /// <summary>
        /// Blank or whitespace-only values are replaced by the default host.
        /// </summary>
        public string DnsProbeHost { get; set; }
        /// <summary>
        /// Measured in minutes. Values below 1 fall back to 15.
        /// </summary>
        public int DnsHealthScanIntervalMinutes { get; set; }
        /// <summary>
        /// Measured in seconds. Values below 1 fall back to 2, so 0 or -5 becomes 2 and 1 stays 1.
        /// </summary>
        public int MonitorIntervalSeconds { get; set; }

        /// <summary>
        /// Returns a new object with new lists on every call. MergeWithDefaults relies on this: it
        /// assigns these default lists straight into the caller's config, so later edits there
        /// cannot leak into another default.
        /// </summary>
        public static GuardianConfig CreateDefault()
        {
            return new GuardianConfig
            {
                VpnInterfaceAliases = new List<string>
                {
                    "SurfsharkWireGuard",
                    "OpenVPN Data Channel Offload for Surfshark"
                },
                AllowedProgramPaths = new List<string>
                {
                    @"C:\Program Files\Surfshark\Surfshark.exe",
                    @"C:\Program Files\Surfshark\Surfshark.Service.exe",
                    @"C:\Program Files\Surfshark\Surfshark.WireGuardService.exe",
                    @"C:\Program Files\Surfshark\Surfshark.ElevatedRights.exe"
                },
                VpnProviderProfiles = CreateDefaultVpnProviderProfiles(),
                BootstrapDnsProviders = new List<DnsProviderConfig>
                {
                    new DnsProviderConfig { Name = "Quad9 Secure", DohTemplate = "https://dns.quad9.net/dns-query", Servers = new List<string> { "9.9.9.9", "149.112.112.112" } },
                    new DnsProviderConfig { Name = "Mullvad DNS", DohTemplate = "https://dns.mullvad.net/dns-query", Servers = new List<string> { "194.242.2.2" } },
                    new DnsProviderConfig { Name = "Cloudflare", DohTemplate = "https://cloudflare-dns.com/dns-query", Servers = new List<string> { "1.1.1.1", "1.0.0.1" } }
                },
                DesiredBootstrapDnsServerCount = 2,
                DnsProbeHost = "example.com",
                DnsHealthScanIntervalMinutes = 15,
                MonitorIntervalSeconds = 2
            };
        }

        /// <summary>
        /// Mutates and returns the same instance it was given, or a fresh default when given null.
        /// An empty list counts as missing and is replaced wholesale, not combined with the
        /// defaults. For example, DesiredBootstrapDnsServerCount 0 becomes 2, and
        /// DnsHealthScanIntervalMinutes 30 is kept.
        /// </summary>
        public static GuardianConfig MergeWithDefaults(GuardianConfig config)
        {
            // Built up front even when nothing needs filling, so each fallback below can take its
            // values from one object.
            GuardianConfig defaultConfig = CreateDefault();
            if (config == null)
            {
                return defaultConfig;
            }

            // Only null or a zero count triggers the fallback. A list holding only blank strings
            // is kept as is here; blanks are dropped later only where CloneList or AddDistinct
            // filter them.
            if (config.VpnInterfaceAliases == null || config.VpnInterfaceAliases.Count == 0)
            {
                config.VpnInterfaceAliases = defaultConfig.VpnInterfaceAliases;
            }

            if (config.AllowedProgramPaths == null || config.AllowedProgramPaths.Count == 0)
            {
                config.AllowedProgramPaths = defaultConfig.AllowedProgramPaths;
            }

            // Must run after the alias and path fallbacks above, because those final lists are
            // what get copied into the profiles. A config with no aliases therefore ends up with
            // the default aliases inside the merged profiles.
            config.VpnProviderProfiles = MergeProviderProfiles(
                config.VpnProviderProfiles,
                defaultConfig.VpnProviderProfiles,
                config.VpnInterfaceAliases,
                config.AllowedProgramPaths);

            if (config.BootstrapDnsProviders == null || config.BootstrapDnsProviders.Count == 0)
            {
                config.BootstrapDnsProviders = defaultConfig.BootstrapDnsProviders;
            }

            // A value of 3 passes through unchanged; 0 or any negative value becomes the default
            // 2.
            if (config.DesiredBootstrapDnsServerCount < 1)
            {
                config.DesiredBootstrapDnsServerCount = defaultConfig.DesiredBootstrapDnsServerCount;
            }

            // IsNullOrWhiteSpace also catches a host of only spaces, which a plain null check
            // would let through.
            if (string.IsNullOrWhiteSpace(config.DnsProbeHost))
            {
                config.DnsProbeHost = defaultConfig.DnsProbeHost;
            }

            if (config.DnsHealthScanIntervalMinutes < 1)
            {
                config.DnsHealthScanIntervalMinutes = defaultConfig.DnsHealthScanIntervalMinutes;
            }

            if (config.MonitorIntervalSeconds < 1)
            {
                config.MonitorIntervalSeconds = defaultConfig.MonitorIntervalSeconds;
            }

            return config;
        }

        /// <summary>
        /// Builds the built-in profiles in a fixed order, each with new lists. The first profile's
        /// aliases and paths equal the top-level defaults, so merging a default config appends
        /// nothing to it. The profile with DoesNotRequireVpn set has all of its lists empty.
        /// </summary>
        private static List<VpnProviderProfile> CreateDefaultVpnProviderProfiles()
        {
            return new List<VpnProviderProfile>
            {
                new VpnProviderProfile
                {
                    // This first profile's Id is the one MergeProviderProfiles sorts to the front
                    // and into which it copies the top-level aliases and program paths.
                    Id = "surfshark",
                    Name = "Surfshark",
                    Note = "Platny VPN. Profil domyslny i najlepiej przetestowany w tej aplikacji.",
                    InterfaceAliases = new List<string>
                    {
                        "SurfsharkWireGuard",
                        "OpenVPN Data Channel Offload for Surfshark"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Surfshark",
                        "SurfsharkWireGuard",
                        "OpenVPN Data Channel Offload for Surfshark"
                    },
                    ServiceNames = new List<string>
                    {
                        "Surfshark Service",
                        "Surfshark WireGuard",
                        "Surfshark",
                        "SurfsharkService",
                        "SurfsharkWireGuard"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "Surfshark WireGuard",
                        "SurfsharkWireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\Surfshark\Surfshark.exe",
                        @"C:\Program Files\Surfshark\Surfshark.Service.exe",
                        @"C:\Program Files\Surfshark\Surfshark.WireGuardService.exe",
                        @"C:\Program Files\Surfshark\Surfshark.ElevatedRights.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "no-vpn",
                    Name = "Ochrona bez VPN",
                    Note = "Tryb bez tunelu VPN. Wlacza DNS/DoH, Privacy Guard, Paranoid, LAN cut i prywatnosc Windows.",
                    DoesNotRequireVpn = true,
                    InterfaceAliases = new List<string>(),
                    InterfaceKeywords = new List<string>(),
                    ServiceNames = new List<string>(),
                    WireGuardServiceNames = new List<string>(),
                    AllowedProgramPaths = new List<string>()
                },
                new VpnProviderProfile
                {
                    Id = "proton",
                    Name = "Proton VPN Free/Plus",
                    Note = "Darmowy plan ma nielimitowany transfer, ale klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "ProtonVPN",
                        "Proton VPN",
                        "ProtonVPN TUN",
                        "Proton VPN WireGuard"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Proton",
                        "ProtonVPN"
                    },
                    ServiceNames = new List<string>
                    {
                        "Proton VPN Service",
                        "ProtonVPN Service",
                        "ProtonVPNService",
                        "ProtonVPN WireGuard",
                        "ProtonVPNWireGuard"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "ProtonVPN WireGuard",
                        "ProtonVPNWireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\Proton\VPN\ProtonVPN.exe",
                        @"C:\Program Files\Proton\VPN\ProtonVPN.Launcher.exe",
                        @"C:\Program Files\Proton\VPN\ProtonVPN.Service.exe",
                        @"C:\Program Files\Proton\VPN\ProtonVPN.WireGuardService.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "windscribe",
                    Name = "Windscribe Free/Pro",
                    Note = "Darmowy plan ma limit transferu. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "Windscribe",
                        "Windscribe WireGuard",
                        "Windscribe OpenVPN"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Windscribe"
                    },
                    ServiceNames = new List<string>
                    {
                        "WindscribeService",
                        "Windscribe Service",
                        "Windscribe WireGuard"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "Windscribe WireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\Windscribe\Windscribe.exe",
                        @"C:\Program Files\Windscribe\WindscribeService.exe",
                        @"C:\Program Files\Windscribe\windscribe-service.exe",
                        @"C:\Program Files\Windscribe\windscribeopenvpn.exe",
                        @"C:\Program Files\Windscribe\windscribewireguard.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "hide-me",
                    Name = "hide.me Free/Premium",
                    Note = "Dostepny darmowy plan. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "hide.me VPN",
                        "hide.me",
                        "hide.me WireGuard"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "hide.me",
                        "hide me"
                    },
                    ServiceNames = new List<string>
                    {
                        "hide.me VPN Service",
                        "hide.me Service",
                        "Hide.me Service",
                        "HideMeService"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "hide.me WireGuard",
                        "HideMeWireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\hide.me VPN\hide.me.exe",
                        @"C:\Program Files\hide.me VPN\Hide.me.exe",
                        @"C:\Program Files\hide.me VPN\vpnsvc.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "privadovpn",
                    Name = "PrivadoVPN Free/Premium",
                    Note = "Dostepny darmowy plan z limitem transferu. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "PrivadoVPN",
                        "Privado VPN",
                        "PrivadoVPN WireGuard"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Privado",
                        "PrivadoVPN"
                    },
                    ServiceNames = new List<string>
                    {
                        "PrivadoVPN Service",
                        "PrivadoVPNService",
                        "Privado VPN Service"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "PrivadoVPN WireGuard",
                        "PrivadoVPNWireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\PrivadoVPN\PrivadoVPN.exe",
                        @"C:\Program Files\PrivadoVPN\PrivadoVPN.Service.exe",
                        @"C:\Program Files\PrivadoVPN\PrivadoVPNService.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "nordvpn",
                    Name = "NordVPN",
                    Note = "Platny VPN. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "NordLynx",
                        "NordVPN",
                        "NordVPN Tunnel"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Nord",
                        "NordLynx",
                        "NordVPN"
                    },
                    ServiceNames = new List<string>
                    {
                        "NordVPN Service",
                        "NordVPNService",
                        "nordvpn-service",
                        "NordLynx"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "NordLynx"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\NordVPN\NordVPN.exe",
                        @"C:\Program Files\NordVPN\nordvpn-service.exe",
                        @"C:\Program Files\NordVPN\Resources\Binaries\64bit\nordlynx.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "mullvad",
                    Name = "Mullvad VPN",
                    Note = "Platny VPN. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "Mullvad",
                        "Mullvad VPN",
                        "Mullvad WireGuard"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Mullvad"
                    },
                    ServiceNames = new List<string>
                    {
                        "Mullvad VPN Service",
                        "MullvadVPN",
                        "mullvad-daemon"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "Mullvad WireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\Mullvad VPN\Mullvad VPN.exe",
                        @"C:\Program Files\Mullvad VPN\mullvad-daemon.exe",
                        @"C:\Program Files\Mullvad VPN\wireguard.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "ivpn",
                    Name = "IVPN",
                    Note = "Platny VPN. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "IVPN",
                        "IVPN WireGuard"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "IVPN"
                    },
                    ServiceNames = new List<string>
                    {
                        "IVPN Service",
                        "IVPN Client",
                        "IVPN Agent",
                        "IVPNService"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "IVPN WireGuard"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\IVPN Client\IVPN Client.exe",
                        @"C:\Program Files\IVPN Client\IVPN Service.exe",
                        @"C:\Program Files\IVPN Client\IVPN Agent.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "expressvpn",
                    Name = "ExpressVPN",
                    Note = "Platny VPN. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "ExpressVPN",
                        "ExpressVPN TAP",
                        "Lightway"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "ExpressVPN",
                        "Lightway"
                    },
                    ServiceNames = new List<string>
                    {
                        "ExpressVPN Service",
                        "ExpressVPNService",
                        "ExpressVpnService"
                    },
                    WireGuardServiceNames = new List<string>(),
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files (x86)\ExpressVPN\expressvpn-ui\ExpressVPN.exe",
                        @"C:\Program Files (x86)\ExpressVPN\services\ExpressVPN.Service.exe",
                        @"C:\Program Files\ExpressVPN\expressvpn-ui\ExpressVPN.exe",
                        @"C:\Program Files\ExpressVPN\services\ExpressVPN.Service.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "pia",
                    Name = "Private Internet Access",
                    Note = "Platny VPN. Klient VPN musi byc zainstalowany osobno.",
                    InterfaceAliases = new List<string>
                    {
                        "Private Internet Access",
                        "PIA",
                        "PIA WireGuard",
                        "wgpia"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "Private Internet Access",
                        "PIA",
                        "wgpia"
                    },
                    ServiceNames = new List<string>
                    {
                        "Private Internet Access Service",
                        "PIAService",
                        "pia-service"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "PIA WireGuard",
                        "wgpia"
                    },
                    AllowedProgramPaths = new List<string>
                    {
                        @"C:\Program Files\Private Internet Access\pia-client.exe",
                        @"C:\Program Files\Private Internet Access\pia-service.exe",
                        @"C:\Program Files\Private Internet Access\piactl.exe"
                    }
                },
                new VpnProviderProfile
                {
                    Id = "custom",
                    Name = "Custom VPN (reczny)",
                    Note = "Tryb reczny: uzywa aliasow i sciezek z pliku konfiguracyjnego.",
                    InterfaceAliases = new List<string>
                    {
                        "WireGuard Tunnel",
                        "OpenVPN TAP-Windows6",
                        "OpenVPN Data Channel Offload"
                    },
                    InterfaceKeywords = new List<string>
                    {
                        "WireGuard",
                        "OpenVPN",
                        "VPN"
                    },
                    ServiceNames = new List<string>
                    {
                        "WireGuardTunnel$*",
                        "OpenVPNService",
                        "OpenVPNServiceInteractive"
                    },
                    WireGuardServiceNames = new List<string>
                    {
                        "WireGuardTunnel$*"
                    },
                    AllowedProgramPaths = new List<string>()
                }
            };
        }

        /// <summary>
        /// Produces the final profile list from the user's profiles plus the built-in defaults. A
        /// user profile with a matching Id replaces the default entirely; its lists are not merged
        /// with the default's lists. Defaults can't be removed, because any missing Id is re-added.
        /// For example, a user list holding only Id "CUSTOM" matches "custom" case-insensitively,
        /// so the other eleven defaults are appended, giving twelve profiles.
        /// </summary>
        private static List<VpnProviderProfile> MergeProviderProfiles(
            List<VpnProviderProfile> profiles,
            List<VpnProviderProfile> defaults,
            List<string> legacyAliases,
            List<string> legacyProgramPaths)
        {
            // Cloning means the result shares no list with the caller's profiles or the defaults.
            // Later appends therefore do not alter the input. Duplicate user Ids are kept, not
            // collapsed.
            List<VpnProviderProfile> merged = profiles != null && profiles.Count > 0
                ? profiles.Select(CloneProfile).ToList()
                : defaults.Select(CloneProfile).ToList();

            // The Id comparison runs before normalization, so untrimmed Ids are compared as
            // written. A user Id of " custom " does not match "custom"; a default copy is added,
            // and after trimming two profiles share that Id.
            foreach (VpnProviderProfile defaultProfile in defaults)
            {
                if (!merged.Any(profile => string.Equals(profile.Id, defaultProfile.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    merged.Add(CloneProfile(defaultProfile));
                }
            }

            // Normalizing trims Ids and names, gives a blank Id the value "custom", and cleans
            // every list. The lookups below depend on the trimmed Ids.
            foreach (VpnProviderProfile profile in merged)
            {
                NormalizeProfile(profile);
            }

            // FirstOrDefault picks the earliest match. With duplicate Ids, the user's profile
            // (placed before any appended default) receives the legacy values.
            VpnProviderProfile surfshark = merged.FirstOrDefault(profile => string.Equals(profile.Id, "surfshark", StringComparison.OrdinalIgnoreCase));
            if (surfshark != null)
            {
                // Legacy values are appended after the profile's own entries. Blanks and
                // case-insensitive duplicates are skipped, so repeated runs do not grow the list.
                AddDistinct(surfshark.InterfaceAliases, legacyAliases);
                AddDistinct(surfshark.AllowedProgramPaths, legacyProgramPaths);
            }

            VpnProviderProfile custom = merged.FirstOrDefault(profile => string.Equals(profile.Id, "custom", StringComparison.OrdinalIgnoreCase));
            if (custom != null)
            {
                // The same top-level lists also feed the manual profile, so both profiles see
                // aliases or paths set outside the profile list.
                AddDistinct(custom.InterfaceAliases, legacyAliases);
                AddDistinct(custom.AllowedProgramPaths, legacyProgramPaths);
            }

            // Sort key 0 puts the first default profile's Id at the front, 1 places profiles that
            // need no tunnel next, and 2 covers the rest. Ties are ordered by Name with the
            // default string comparer. For the default set, this yields that profile, then the
            // no-tunnel profile, then the others alphabetically.
            return merged.OrderBy(profile => string.Equals(profile.Id, "surfshark", StringComparison.OrdinalIgnoreCase) ? 0 : profile.DoesNotRequireVpn ? 1 : 2)
                .ThenBy(profile => profile.Name)
                .ToList();
        }

        /// <summary>
        /// Gives the copy its own lists, each filtered through CloneList, so blank and duplicate
        /// entries are dropped on the way. The profile argument must not be null, because its
        /// members are read directly.
        /// </summary>
        private static VpnProviderProfile CloneProfile(VpnProviderProfile profile)
        {
            return new VpnProviderProfile
            {
                Id = profile.Id,
                Name = profile.Name,
                Note = profile.Note,
                InterfaceAliases = CloneList(profile.InterfaceAliases),
                InterfaceKeywords = CloneList(profile.InterfaceKeywords),
                ServiceNames = CloneList(profile.ServiceNames),
                WireGuardServiceNames = CloneList(profile.WireGuardServiceNames),
                AllowedProgramPaths = CloneList(profile.AllowedProgramPaths),
                DoesNotRequireVpn = profile.DoesNotRequireVpn
            };
        }

        /// <summary>
        /// A null input becomes an empty list, so callers never see null. Null or whitespace
        /// entries are dropped, and case-insensitive duplicates collapse to the first spelling
        /// seen. For example, {"A", "a", " ", "B"} becomes {"A", "B"}.
        /// </summary>
        private static List<string> CloneList(List<string> values)
        {
            return values == null ? new List<string>() : values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Cleans a profile in place and ignores a null argument. For example, Id null with Name ""
        /// becomes Id "custom" and Name "custom". Lists are rebuilt through CloneList, so they end
        /// non-null and free of blanks and case-insensitive duplicates.
        /// </summary>
        private static void NormalizeProfile(VpnProviderProfile profile)
        {
            if (profile == null)
            {
                return;
            }

            // The Id must be settled first, because the Name fallback on the next line copies it.
            // The Id is trimmed but its case is kept.
            profile.Id = string.IsNullOrWhiteSpace(profile.Id) ? "custom" : profile.Id.Trim();
            profile.Name = string.IsNullOrWhiteSpace(profile.Name) ? profile.Id : profile.Name.Trim();
            // A null Note becomes an empty string, so readers can use it without a null check.
            profile.Note = profile.Note ?? string.Empty;
            profile.InterfaceAliases = CloneList(profile.InterfaceAliases);
            profile.InterfaceKeywords = CloneList(profile.InterfaceKeywords);
            profile.ServiceNames = CloneList(profile.ServiceNames);
            profile.WireGuardServiceNames = CloneList(profile.WireGuardServiceNames);
            profile.AllowedProgramPaths = CloneList(profile.AllowedProgramPaths);
        }

        /// <summary>
        /// Appends each source value that is non-blank and not yet in the target, comparing
        /// case-insensitively. Values are added untrimmed and in source order. Because each added
        /// value joins the target, duplicates within the source also collapse: target {"A"} with
        /// source {"a", "B", "b"} becomes {"A", "B"}. A null target or source does nothing.
        /// </summary>
        private static void AddDistinct(List<string> target, List<string> source)
        {
            if (target == null || source == null)
            {
                return;
            }

            foreach (string value in source)
            {
                if (string.IsNullOrWhiteSpace(value) || target.Any(item => string.Equals(item, value, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                target.Add(value);
            }
        }
    }
}
