using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace ZenmeTor.App.Services;

/// <summary>
/// Presse-papier des secrets (mots de passe, phrases secrètes, tokens) : marqué
/// « sensible » — exclu de l'historique et de la surveillance du presse-papier — et effacé
/// automatiquement après <see cref="ClearDelay"/>, mais seulement s'il contient encore
/// le même texte (ne pas écraser une copie plus récente de l'utilisateur).
/// </summary>
public static class SensitiveClipboard
{
    public static readonly TimeSpan ClearDelay = TimeSpan.FromSeconds(30);

    private const string ExcludeFromMonitoring = "ExcludeClipboardContentFromMonitorProcessing";
    private const string CanIncludeInHistory = "CanIncludeInClipboardHistory";
    private const string CanUploadToCloud = "CanUploadToCloudClipboard";

    /// <summary>False si le presse-papier était verrouillé par une autre application.</summary>
    public static bool SetText(string text)
    {
        var data = new DataObject();
        data.SetText(text);
        // Marqueurs de format Windows, valeur DWORD 0 : pas de surveillance,
        // pas d'historique, pas d'upload cloud.
        data.SetData(ExcludeFromMonitoring, new MemoryStream(new byte[4]));
        // Each marker needs its own stream; a single shared stream would be read from its end
        // after the first read.
        data.SetData(CanIncludeInHistory, new MemoryStream(new byte[4]));
        data.SetData(CanUploadToCloud, new MemoryStream(new byte[4]));
        try
        {
            // copy: true keeps the text on the clipboard after the process exits, which is why the
            // timed clear matters.
            Clipboard.SetDataObject(data, copy: true);
        }
        catch (ExternalException)
        {
            return false;
        }

        // DispatcherTimer fires on the thread that created it, so this must be called from a
        // thread with a dispatcher, normally the UI thread.
        var timer = new DispatcherTimer { Interval = ClearDelay };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            try
            {
                // Comparing with the copied text leaves a newer copy by the user untouched.
                if (Clipboard.ContainsText() && Clipboard.GetText() == text)
                {
                    Clipboard.Clear();
                }
            }
            catch (ExternalException)
            {
                // Presse-papier verrouillé par une autre application : le contenu reste en place.
            }
        };
        timer.Start();
        return true;
    }
}
