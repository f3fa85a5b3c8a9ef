/*
 * Every bus message carries a sender and a target application identifier.
 */
namespace UnicViewIPCInterface;

public interface IIpcMessage
{
    string SourceApplicationApiIdentifier { get; }
    string TargetApplicationApiIdentifier { get; }
}
