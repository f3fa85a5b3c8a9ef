/*
 * Message holding only sender and target identifiers; its meaning comes from the concrete type,
 * whose name MessageHelper writes into the JSON.
 */
namespace UnicViewIPCInterface;

public sealed class IpcMessageApplicationClosing : IIpcMessage
{
    public IpcMessageApplicationClosing(string sourceApplicationApiIdentifier, string targetApplicationApiIdentifier)
    {
        SourceApplicationApiIdentifier = sourceApplicationApiIdentifier;
        TargetApplicationApiIdentifier = targetApplicationApiIdentifier;
    }

    public string SourceApplicationApiIdentifier { get; }
    public string TargetApplicationApiIdentifier { get; }
}
