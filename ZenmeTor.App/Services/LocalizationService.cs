using System.Windows;

namespace ZenmeTor.App.Services;

/// <summary>
/// Service de localisation minimal : lookup par clé dans les ressources XAML,
/// clé retournée en fallback (pratique en dev — les traductions manquantes se voient).
/// </summary>
public sealed class LocalizationService : ILocalizer
{
    public static IReadOnlyList<string> SupportedLanguages { get; } = ["fr"];

    public string this[string key]
        => Application.Current?.TryFindResource(key) as string ?? key;

    /// <summary>
    /// A translation whose placeholders don't match args throws FormatException; a missing key
    /// formats the key itself.
    /// </summary>
    public string Format(string key, params object[] args)
        => string.Format(System.Globalization.CultureInfo.CurrentCulture, this[key], args);

    /// <summary>Substitue la langue chargée (dictionnaire de ressources XAML), fr par défaut.</summary>
    public static void ApplyLanguage(Application application, string language)
    {
        ArgumentNullException.ThrowIfNull(application);
        // Null or unsupported codes fall back to "fr", the only entry in SupportedLanguages.
        var code = language is not null && SupportedLanguages.Contains(language) ? language : "fr";
        var uri = new Uri($"pack://application:,,,/zenmeTor;component/Resources/Strings.{code}.xaml", UriKind.Absolute);

        var dictionaries = application.Resources.MergedDictionaries;
        // Finds the loaded strings dictionary by its source path, so exactly one language
        // dictionary stays merged; replacing it in place keeps its position among the merged
        // dictionaries.
        var existing = dictionaries.FirstOrDefault(d => d.Source?.OriginalString.Contains("/Resources/Strings.", StringComparison.Ordinal) == true);
        var replacement = new ResourceDictionary { Source = uri };
        if (existing is null)
        {
            dictionaries.Add(replacement);
        }
        else
        {
            // Assigning by index swaps the dictionary in one step, so lookups that go through this
            // dictionary switch language together.
            dictionaries[dictionaries.IndexOf(existing)] = replacement;
        }

        var culture = System.Globalization.CultureInfo.GetCultureInfo(code);
        System.Globalization.CultureInfo.CurrentUICulture = culture;
        // Also set as the thread default so worker threads created afterwards format with the same
        // UI culture.
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}
