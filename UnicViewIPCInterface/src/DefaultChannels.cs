/*
 * Channel names that can be passed to the IpcMessageBus constructor.
 */
namespace UnicViewIPCInterface;

public sealed class DefaultChannels
{
    public const string InstallerState = "InstallerState";
    public const string ApplicationState = "ApplicationState";
}
