/*
 * Talks to other applications over two IPC message buses. On the installer-state channel it
 * answers heartbeat probes. On the application-state channel it probes whether a given application
 * is running, and it turns start and closing requests addressed to this installer into .NET
 * events. IsApplicationRunning and the application-state handler share a flag and a reset event:
 * the call publishes a probe and blocks, and a heartbeat addressed back to this installer sets the
 * flag and releases the wait.
 */
using System;
using System.Threading;
using UnicViewIPCInterface;

namespace UnicViewInstaller
{
    public class IpcManager
    {
        private const string ThisApplicationApiIdentifier = DefaultApplicationApiIdentifiers.UnicViewInstaller;
        private readonly IIpcMessageBus _installerStateBus;
        private readonly IIpcMessageBus _applicationStateBus;
        /// <summary>
        /// Starts unsignalled; a returning heartbeat sets it to wake IsApplicationRunning.
        /// </summary>
        private readonly ManualResetEvent _waitEvent = new(false);
        private string _sourceApplicationIdentifier = string.Empty;
        private bool _isApplicationRunning;
        public event EventHandler<ApplicationStartEventArgs>? ApplicationStartEvent;
        public event EventHandler<IpcMessageEventArgs>? ApplicationClosingEvent;

        public IpcManager()
        {
            _installerStateBus = new IpcMessageBus(DefaultChannels.InstallerState);
            _installerStateBus.MessageReceived += OnInstallerStateBusMessageReceived;

            _applicationStateBus = new IpcMessageBus(DefaultChannels.ApplicationState);
            _applicationStateBus.MessageReceived += OnApplicationStateBusMessageReceived;
        }

        private void OnInstallerStateBusMessageReceived(object sender,
            IpcMessageReceivedEventArgs ipcMessageReceivedEventArgs)
        {
            if (ipcMessageReceivedEventArgs.Message is IpcMessageApplicationHeartbeat message)
            {
                // Source and target are swapped so the reply is addressed to whoever sent the
                // probe.
                var response = new IpcMessageApplicationHeartbeat(ThisApplicationApiIdentifier,
                    message.SourceApplicationApiIdentifier);
                _installerStateBus.PublishAsync(response);
            }
        }

        private void OnApplicationStateBusMessageReceived(object sender,
            IpcMessageReceivedEventArgs ipcMessageReceivedEventArgs)
        {
            var message = ipcMessageReceivedEventArgs.Message;
            switch (message)
            {
                // A heartbeat targeting this installer is taken as the answer to the pending
                // IsApplicationRunning probe.
                case IpcMessageApplicationHeartbeat { TargetApplicationApiIdentifier: ThisApplicationApiIdentifier }:
                    _isApplicationRunning = true;
                    _waitEvent.Set();
                    break;
                case IpcMessageStartApplication startMessage
                    when startMessage.TargetApplicationApiIdentifier == ThisApplicationApiIdentifier:
                {
                    // The message's ApplicationId becomes the event's ApplicationApiIdentifier.
                    var eventArgs = new ApplicationStartEventArgs(startMessage.ApplicationId,
                        startMessage.CommandLineArguments);
                    ApplicationStartEvent?.Invoke(this, eventArgs);
                    break;
                }
                case IpcMessageApplicationClosing closingMessage
                    when closingMessage.TargetApplicationApiIdentifier == ThisApplicationApiIdentifier:
                    var args = new IpcMessageEventArgs(closingMessage.SourceApplicationApiIdentifier,
                        closingMessage.TargetApplicationApiIdentifier);
                    ApplicationClosingEvent?.Invoke(this, args);
                    break;
            }
        }

        /// <summary>
        /// Blocks the calling thread for up to one second. The flag is cleared at the start of each
        /// call, so the result is true only if a heartbeat addressed to this installer sets it, and
        /// false when no reply comes.
        /// </summary>
        public bool IsApplicationRunning(string applicationIdentifier)
        {
            _isApplicationRunning = false;
            var message = new IpcMessageApplicationHeartbeat(ThisApplicationApiIdentifier,
                applicationIdentifier);
            _sourceApplicationIdentifier = applicationIdentifier;
            _applicationStateBus.PublishAsync(message);
            _waitEvent.Reset();
            _waitEvent.WaitOne(1000, false);

            return _isApplicationRunning;
        }
    }

    /// <summary>
    /// Carries a start request's application identifier and its command-line arguments to
    /// ApplicationStartEvent subscribers.
    /// </summary>
    public class ApplicationStartEventArgs : EventArgs
    {
        public ApplicationStartEventArgs(string applicationApiIdentifier, string commandLineArguments)
        {
            ApplicationApiIdentifier = applicationApiIdentifier;
            CommandLineArguments = commandLineArguments;
        }

        public string ApplicationApiIdentifier { get; set; }
        public string CommandLineArguments { get; set; }
    }

    public class IpcMessageEventArgs : EventArgs
    {
        public IpcMessageEventArgs(string sourceApplicationApiIdentifier, string targetApplicationApiIdentifier)
        {
            SourceApplicationApiIdentifier = sourceApplicationApiIdentifier;
            TargetApplicationApiIdentifier = targetApplicationApiIdentifier;
        }

        public string SourceApplicationApiIdentifier { get; set; }
        public string TargetApplicationApiIdentifier { get; set; }
    }
}
