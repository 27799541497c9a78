using System.Diagnostics;
using System.Reflection;

namespace ZenmeTor.App.Services;

/// <summary>
/// Informations immuables sur le produit : version, site web.
///
/// La version provient des attributs d'assemblage ; ce n'est donc pas une valeur en dur.
/// </summary>
public static class AppInfo
{
    public const string WebsiteUrl = "https://www.product-site.example";
    public const string WebsiteDisplay = "www.product-site.example";

    /// <summary>
    /// Version informelle (ex. <c>1.0.0-beta.3</c>), sans le hash de commit.
    /// </summary>
    public static string Version { get; } = ReadVersion();

    public static void OpenUrl(string url)
    {
        // Shell execution lets Windows hand the URL to the default browser instead of treating it
        // as an executable.
        Process.Start(new ProcessStartInfo
        {
            FileName = url,
            UseShellExecute = true,
        });
    }

    private static string ReadVersion()
    {
        // The entry assembly wins, then this assembly, and "?" when neither carries an
        // informational version.
        var info = Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? "?";

        // La source de version ajoute le commit ("1.0.0-beta.1+abc1234") : on ne l'affiche pas.
        var plus = info.IndexOf('+', StringComparison.Ordinal);
        // Cutting happens only when '+' is past the first character: "1.0.0-beta.1+abc1234" gives
        // "1.0.0-beta.1", while "+abc" is returned whole.
        return plus > 0 ? info[..plus] : info;
    }
}
