/*
 * Tracks one upload or download for a row of the transfer panel. The transfer code calls Started,
 * then Report as progress arrives, then either Completed or Failed, and each call updates the
 * observable percent and text properties. The Cancel command and the internal Token share one
 * cancellation source, and the command is disabled once IsFinished is set. Dispose releases that
 * source.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace ZenmeTor.Protocols.FileTransfer;

/// <summary>Un transfert en cours ou terminé (télécharger/téléverser), lié à une ligne du panneau
/// de transfert. Annulable tant qu'il n'est pas terminé.</summary>
public sealed partial class TransferItem : ObservableObject, IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();

    public TransferItem(TransferDirection direction, string source, string destination, long totalBytes)
    {
        Direction = direction;
        Source = source;
        Destination = destination;
        TotalBytes = totalBytes;
        // Uploads take the name from a local path, while downloads split the source on '/'. For
        // example, "/pub/a.txt" gives "a.txt", and a source with no '/' stays whole because
        // LastIndexOf returns -1.
        FileName = direction == TransferDirection.Upload ? Path.GetFileName(source) : source[(source.LastIndexOf('/') + 1)..];
        StateText = "En attente";
        SpeedText = string.Empty;
    }

    public TransferDirection Direction { get; }
    public string DirectionGlyph => Direction == TransferDirection.Download ? "\uE896" : "\uE898";
    public string Source { get; }
    public string Destination { get; }
    public string FileName { get; }
    public long TotalBytes { get; }

    internal CancellationToken Token => _cancellation.Token;

    [ObservableProperty]
    public partial double Percent { get; private set; }

    [ObservableProperty] public partial string StateText { get; private set; }
    [ObservableProperty] public partial string SpeedText { get; private set; }
    /// <summary>
    /// Raising the notification here makes the cancel button re-check CanCancel as soon as the
    /// transfer ends.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CancelCommand))] public partial bool IsFinished { get; private set; }
    [ObservableProperty] public partial bool HasFailed { get; private set; }

    internal void Started() => StateText = "En cours…";

    internal void Report(TransferProgress progress)
    {
        // An unknown or zero total leaves Percent unchanged and avoids dividing by zero. Min keeps
        // it at 100 if 600 bytes arrive for a 500-byte total.
        if (TotalBytes > 0)
        {
            Percent = Math.Min(100, progress.TransferredBytes * 100.0 / TotalBytes);
        }

        SpeedText = progress.BytesPerSecond > 0 ? FileSizeFormatter.Format((long)progress.BytesPerSecond) + "/s" : string.Empty;
        StateText = FileSizeFormatter.Format(progress.TransferredBytes) + " / " + (TotalBytes > 0 ? FileSizeFormatter.Format(TotalBytes) : "?");
    }

    internal void Completed()
    {
        Percent = 100;
        StateText = "Terminé";
        SpeedText = string.Empty;
        IsFinished = true;
    }

    internal void Failed(string message, bool cancelled)
    {
        StateText = cancelled ? "Annulé" : "Échec : " + message;
        SpeedText = string.Empty;
        // A cancellation is not flagged as a failure.
        HasFailed = !cancelled;
        IsFinished = true;
    }

    private bool CanCancel => !IsFinished;

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cancellation.Cancel();

    public void Dispose() => _cancellation.Dispose();
}
