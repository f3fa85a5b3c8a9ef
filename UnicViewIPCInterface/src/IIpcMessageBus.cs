/*
 * Publishes messages to other processes and raises an event for received messages.
 */
namespace UnicViewIPCInterface;

public interface IIpcMessageBus
{
    event EventHandler<IpcMessageReceivedEventArgs> MessageReceived;
    Task PublishAsync(IIpcMessage message);
    Task PublishAsync(IEnumerable<IIpcMessage> messages);
}
