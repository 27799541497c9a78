using ZenmeTor.Protocols.FileTransfer;

namespace ZenmeTor.Tests.Support;

/// <summary>FileTransferView's dialogs: queued answers to text prompts, yes to every confirmation.</summary>
public sealed class TransferDialogs : IFileTransferInteraction
{
    public Queue<string> Answers { get; } = new();

    public int Confirmations { get; private set; }

    public bool Confirm(string title, string message) => ++Confirmations > 0;

    public string? PromptText(string title, string label, string initialValue = "") => Answers.Dequeue();
}
