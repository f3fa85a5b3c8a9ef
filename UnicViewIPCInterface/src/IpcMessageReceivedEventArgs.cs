/*
 * Carries one decoded message to MessageReceived subscribers.
 */
namespace UnicViewIPCInterface;

public sealed class IpcMessageReceivedEventArgs
{
    public IIpcMessage Message { get; }

    public IpcMessageReceivedEventArgs(IIpcMessage message)
    {
        Message = message;
    }
}
