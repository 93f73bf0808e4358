/*
 * Holds one provider's identity, the interface and service names used to recognise it, its allowed
 * program paths, and whether it runs without a tunnel.
 */
using System.Collections.Generic;

namespace SurfsharkGuardianNative
{
    internal sealed class VpnProviderProfile
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Note { get; set; }
        public List<string> InterfaceAliases { get; set; }
        public List<string> InterfaceKeywords { get; set; }
        public List<string> ServiceNames { get; set; }
        public List<string> WireGuardServiceNames { get; set; }
        public List<string> AllowedProgramPaths { get; set; }
        /// <summary>
        /// True marks a profile that works without a tunnel; the merge sorts such profiles second.
        /// </summary>
        public bool DoesNotRequireVpn { get; set; }
    }
}
