/*
 * Message with no payload beyond sender and target; receivers tell it apart by its concrete type,
 * which MessageHelper records in the JSON $type field.
 */
namespace UnicViewIPCInterface;

public sealed class IpcMessageApplicationHeartbeat : IIpcMessage
{
    public string SourceApplicationApiIdentifier { get; }
    public string TargetApplicationApiIdentifier { get; }

    public IpcMessageApplicationHeartbeat(string sourceApplicationApiIdentifier,
        string targetApplicationApiIdentifier)
    {
        SourceApplicationApiIdentifier = sourceApplicationApiIdentifier;
        TargetApplicationApiIdentifier = targetApplicationApiIdentifier;
    }
}
