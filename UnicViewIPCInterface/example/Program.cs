/*
 * Stores a path under an application identifier and reads it back, then publishes two messages
 * from one bus on the application-state channel. It returns 0 only when a second bus on that
 * channel reports both messages within five seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnicViewIPCInterface;

if (args.Length != 2)
{
    Console.WriteLine("usage: mono UnicViewIPCInterface.Example.exe <application identifier> <path>");
    return 1;
}

var registryPathManager = new RegistryPathManager();
registryPathManager.SetPath(args[0], args[1]);
Console.WriteLine($"GetPath({args[0]}) = {registryPathManager.GetPath(args[0])}");

var publisher = new IpcMessageBus(DefaultChannels.ApplicationState);
var receiver = new IpcMessageBus(DefaultChannels.ApplicationState);
// Starts at two, one for each message in the batch published below, and each MessageReceived
// handler call signals once.
var received = new CountdownEvent(2);
receiver.MessageReceived += (_, e) =>
{
    Console.WriteLine($"received {e.Message.GetType().Name}: {Newtonsoft.Json.JsonConvert.SerializeObject(e.Message)}");
    received.Signal();
};

await publisher.PublishAsync(new List<IIpcMessage>
{
    new IpcMessageStartApplication(args[0], DefaultApplicationApiIdentifiers.UnicViewInstaller, args[0], "--example"),
    new IpcMessageApplicationClosing(args[0], DefaultApplicationApiIdentifiers.UnicViewInstaller),
});

// Returns 1 on timeout. For example, if only the start message arrives, the count stays at 1 and
// Wait returns false after five seconds.
return received.Wait(TimeSpan.FromSeconds(5)) ? 0 : 1;
