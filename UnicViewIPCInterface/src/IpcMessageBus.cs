/*
 * Wraps a TinyIpc bus on one named channel so callers exchange IIpcMessage objects, not bytes;
 * MessageHelper turns outgoing messages into JSON bytes and incoming bytes back into messages,
 * which are raised as MessageReceived.
 */
using TinyIpc.Messaging;

namespace UnicViewIPCInterface;

public sealed class IpcMessageBus : IIpcMessageBus
{
    private readonly TinyMessageBus _bus;
    private readonly MessageHelper _messageHelper;

    public event EventHandler<IpcMessageReceivedEventArgs>? MessageReceived;

    public IpcMessageBus(string channel)
    {
        _messageHelper = new MessageHelper();

        _bus = new TinyMessageBus(channel);

        _bus.MessageReceived += (_, args) => { OnMessageReceived(args.Message); };
    }

    private void OnMessageReceived(IReadOnlyList<byte> argsMessage)
    {
        var ipcMessage = _messageHelper.JsonBytesToIpcMessage(argsMessage.ToArray());
        // Bytes that fail to parse or name a non-message type give null and are dropped silently.
        if (ipcMessage == null) return;

        MessageReceived?.Invoke(this, new IpcMessageReceivedEventArgs(ipcMessage));
    }

    public Task PublishAsync(IIpcMessage message)
    {
        return _bus.PublishAsync(_messageHelper.IpcMessageToJsonBytes(message));
    }

    public Task PublishAsync(IEnumerable<IIpcMessage> messages)
    {
        // Each message is encoded separately, then the list is handed over as one batch.
        return _bus.PublishAsync(messages.Select(message => _messageHelper.IpcMessageToJsonBytes(message)).ToList());
    }
}
