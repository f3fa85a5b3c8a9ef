/*
 * Message carrying an application id and a command-line argument string in addition to the sender
 * and target identifiers.
 */
namespace UnicViewIPCInterface;

public sealed class IpcMessageStartApplication : IIpcMessage
{
    public string SourceApplicationApiIdentifier { get; }
    public string TargetApplicationApiIdentifier { get; }
    /// <summary>
    /// Unlike the identifiers these two are settable; Newtonsoft serializes all four public
    /// properties.
    /// </summary>
    public string ApplicationId { get; set; }
    public string CommandLineArguments { get; set; }

    public IpcMessageStartApplication(string sourceApplicationApiIdentifier, string targetApplicationApiIdentifier,
        string applicationId, string commandLineArguments)
    {
        SourceApplicationApiIdentifier = sourceApplicationApiIdentifier;
        TargetApplicationApiIdentifier = targetApplicationApiIdentifier;
        ApplicationId = applicationId;
        CommandLineArguments = commandLineArguments;
    }
}
