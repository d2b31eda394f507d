/*
 * Holds one assistant chat history entry as role and content strings, and an exception that
 * carries a BraverioAssistantFailure beside its message.
 */
namespace BraveRio.Desktop;

internal sealed class AssistantHistoryEntry
{
    public string Role { get; set; } = "";
    public string Content { get; set; } = "";
}

internal sealed class BraverioAssistantException : InvalidOperationException
{
    public BraverioAssistantException(BraverioAssistantFailure failure, string message)
        : base(message)
    {
        Failure = failure;
    }

    public BraverioAssistantFailure Failure { get; }
}
