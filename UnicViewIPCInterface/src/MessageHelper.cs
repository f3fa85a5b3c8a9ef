/*
 * Converts IPC messages to and from UTF-8 JSON, recording each object's .NET type name so the
 * receiver can rebuild the concrete message class.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace UnicViewIPCInterface;

internal sealed class MessageHelper
{
    /// <summary>
    /// TypeNameHandling.All writes $type for every object; the binder limits which types reading
    /// may create.
    /// </summary>
    private readonly JsonSerializerSettings _serializerSettings = new()
    {
        TypeNameHandling = TypeNameHandling.All,
        SerializationBinder = new IpcMessageSerializationBinder()
    };

    public byte[] IpcMessageToJsonBytes(IIpcMessage ipcMessage)
    {
        var json = JsonConvert.SerializeObject(ipcMessage, _serializerSettings);
        return Encoding.UTF8.GetBytes(json);
    }

    public IIpcMessage? JsonBytesToIpcMessage(byte[] jsonBytes)
    {
        var json = Encoding.UTF8.GetString(jsonBytes);
        try
        {
            // JSON without a root $type yields a generic JSON object or value, which the as cast
            // turns into null.
            return JsonConvert.DeserializeObject(json, _serializerSettings) as IIpcMessage;
        }
        catch (JsonException)
        {
            // Binder rejections are JsonSerializationException, a JsonException subtype, so they
            // also end here as null.
            return null;
        }
    }

    private sealed class IpcMessageSerializationBinder : ISerializationBinder
    {
        private readonly DefaultSerializationBinder _defaultBinder = new();

        /// <summary>
        /// Resolves a $type name normally, then refuses any type that does not implement
        /// IIpcMessage.
        /// </summary>
        public Type BindToType(string? assemblyName, string typeName)
        {
            var type = _defaultBinder.BindToType(assemblyName, typeName);
            if (!typeof(IIpcMessage).IsAssignableFrom(type))
                throw new JsonSerializationException("Type is not an IPC message: " + typeName);
            return type;
        }

        public void BindToName(Type serializedType, out string? assemblyName, out string? typeName)
        {
            _defaultBinder.BindToName(serializedType, out assemblyName, out typeName);
        }
    }
}
