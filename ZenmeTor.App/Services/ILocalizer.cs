namespace ZenmeTor.App.Services;

/// <summary>
/// Surface de localisation pour enregistrements traduisibles au-delà des liaisons XAML statiques.
/// </summary>
public interface ILocalizer
{
    /// <summary>
    /// Looks up the translated text for a resource key.
    /// </summary>
    string this[string key] { get; }

    /// <summary>
    /// Formats the translated text for the key with the given arguments.
    /// </summary>
    string Format(string key, params object[] args);
}
