/*
 * Pairs a language code with its display name.
 */
namespace SurfsharkGuardianNative
{
    internal sealed class LanguageOption
    {
        public string Code { get; set; }
        public string Name { get; set; }
    }
}
