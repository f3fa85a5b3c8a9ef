/*
 * Tests IpcMessageBus delivery between two buses that share a channel name. Each test uses a fresh
 * channel, gathers MessageReceived payloads into a thread-safe queue, and waits up to five seconds
 * for each expected message. One test checks that a single published message keeps its type and
 * fields and reaches only the other bus. The second test checks that a three-message batch arrives
 * in the order it was published.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnicViewIPCInterface;
using Xunit;

namespace UnicViewIPCInterface.Tests;

public class IpcMessageBusTests
{
    /// <summary>
    /// A random GUID gives each test its own channel, so messages from other tests or earlier runs
    /// are not seen.
    /// </summary>
    private static string NewChannel() => "test-" + Guid.NewGuid().ToString("N");

    private static BlockingCollection<IIpcMessage> Received(IpcMessageBus bus)
    {
        var received = new BlockingCollection<IIpcMessage>();
        // BlockingCollection is used because the event may be raised on another thread while the
        // test waits in TryTake.
        bus.MessageReceived += (_, args) => received.Add(args.Message);
        return received;
    }

    private static IIpcMessage Next(BlockingCollection<IIpcMessage> received)
    {
        // Fails the test with a readable reason if nothing arrives within five seconds, rather
        // than blocking forever.
        Assert.True(received.TryTake(out var message, TimeSpan.FromSeconds(5)), "no message arrived");
        return message!;
    }

    [Fact]
    public async Task PublishedMessageArrivesTypedOnOtherBusOnly()
    {
        var channel = NewChannel();
        var publisher = new IpcMessageBus(channel);
        var receiver = new IpcMessageBus(channel);
        // The publisher also listens on the channel, so the test can show that a bus does not
        // receive its own messages.
        var ownReceived = Received(publisher);
        var received = Received(receiver);

        await publisher.PublishAsync(new IpcMessageStartApplication("app", DefaultApplicationApiIdentifiers.UnicViewInstaller, "viewer", "--open file"));

        var start = Assert.IsType<IpcMessageStartApplication>(Next(received));
        Assert.Equal("app", start.SourceApplicationApiIdentifier);
        Assert.Equal(DefaultApplicationApiIdentifiers.UnicViewInstaller, start.TargetApplicationApiIdentifier);
        Assert.Equal("viewer", start.ApplicationId);
        Assert.Equal("--open file", start.CommandLineArguments);
        // Waits half a second to check that nothing arrives on the publisher's own bus.
        Assert.False(ownReceived.TryTake(out _, TimeSpan.FromMilliseconds(500)));
    }

    [Fact]
    public async Task BatchArrivesWholeAndInOrder()
    {
        var channel = NewChannel();
        var publisher = new IpcMessageBus(channel);
        var received = Received(new IpcMessageBus(channel));

        await publisher.PublishAsync(new List<IIpcMessage>
        {
            new IpcMessageApplicationHeartbeat("a", "b"),
            new IpcMessageApplicationClosing("c", "d"),
            new IpcMessageApplicationHeartbeat("e", "f"),
        });

        // The first, second and third TryTake calls must return the heartbeat, the closing message
        // and the heartbeat, in that order.
        Assert.Equal("a", Assert.IsType<IpcMessageApplicationHeartbeat>(Next(received)).SourceApplicationApiIdentifier);
        Assert.Equal("d", Assert.IsType<IpcMessageApplicationClosing>(Next(received)).TargetApplicationApiIdentifier);
        Assert.Equal("e", Assert.IsType<IpcMessageApplicationHeartbeat>(Next(received)).SourceApplicationApiIdentifier);
    }
}
