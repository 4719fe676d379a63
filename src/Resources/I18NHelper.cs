using System.Globalization;
using System.Resources;
using Shared.Debug;

namespace Shared.Client.Resources;

/// <summary>
/// Looks texts up in Messages.resx for the language of the UI's locale; English is the fallback.
/// </summary>
public static class I18NHelper
{
    private static readonly ResourceManager Messages = new("Shared.Client.Resources.Messages", typeof(I18NHelper).Assembly);
    private static CultureInfo _culture = CultureInfo.InvariantCulture;

    /// <summary>
    /// The text for the key, or the key itself when there is none.
    /// </summary>
    public static string Localize(string key) => Messages.GetString(key, _culture) ?? key;

    public static void SetLanguageFromLocale(string locale)
    {
        try
        {
            _culture = CultureInfo.GetCultureInfo(locale.Replace('_', '-'));
        }
        catch (CultureNotFoundException)
        {
            Log.Warn($"Unknown locale '{locale}'. Using English.");
            _culture = CultureInfo.InvariantCulture;
        }
    }
}
