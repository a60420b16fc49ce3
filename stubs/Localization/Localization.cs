// Stand-in for Unity Localization: the selected locale (the game's language, set by the host) and
// localized strings.
using System.Collections.Generic;

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier
    {
        public LocaleIdentifier(string code) { Code = code; }
        public string Code { get; }
    }

    public class Locale : ScriptableObject
    {
        public LocaleIdentifier Identifier { get; private set; }
        public static Locale CreateLocale(string code) { return new Locale { Identifier = new LocaleIdentifier(code), name = code }; }
    }

    public class LocalizedString
    {
        public Dictionary<string, string> Entries = new Dictionary<string, string>();
        public static implicit operator bool(LocalizedString s) { return s != null; }
        public string GetLocalizedString(Locale locale)
        {
            return locale != null && Entries.TryGetValue(locale.Identifier.Code, out string s) ? s : null;
        }
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; }
    }
}
