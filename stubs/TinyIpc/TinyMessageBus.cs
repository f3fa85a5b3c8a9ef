// Stand-in for the TinyIpc package's TinyMessageBus, which the NuGet registry here does not serve.
// A working bus between the instances that share a channel name, in this process or another on the
// machine: each channel is a folder under the temp folder, each message a file in it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TinyIpc.Messaging;

public sealed class TinyMessageReceivedEventArgs : EventArgs
{
    public TinyMessageReceivedEventArgs(byte[] message)
    {
        Message = message;
    }

    public byte[] Message { get; }
}

public sealed class TinyMessageBus
{
    private static readonly TimeSpan MessageLifetime = TimeSpan.FromMinutes(1);
    private static long _lastTicks;

    private readonly string _directory;
    private readonly string _id = Guid.NewGuid().ToString("N");
    private readonly HashSet<string> _seen;
    private readonly Timer _timer;
    private readonly object _pollLock = new();

    public event EventHandler<TinyMessageReceivedEventArgs>? MessageReceived;

    public TinyMessageBus(string channel)
    {
        _directory = Path.Combine(Path.GetTempPath(), "TinyIpc", channel);
        Directory.CreateDirectory(_directory);
        // Messages published before this instance was created are not delivered to it.
        _seen = new HashSet<string>(MessageFiles());
        _timer = new Timer(_ => Poll(), null, 50, 50);
    }

    public Task PublishAsync(byte[] message)
    {
        return PublishAsync(new[] { message });
    }

    public Task PublishAsync(IEnumerable<byte[]> messages)
    {
        foreach (var message in messages)
        {
            // Names sort by time and end with the publisher's id; the rename makes each file appear whole.
            var name = $"{NextTicks():D19}-{_id}.msg";
            var temporary = Path.Combine(_directory, name + ".tmp");
            File.WriteAllBytes(temporary, message);
            File.Move(temporary, Path.Combine(_directory, name));
        }

        return Task.CompletedTask;
    }

    // Strictly increasing across the process, so one publisher's messages keep their order.
    private static long NextTicks()
    {
        long last, next;
        do
        {
            last = Interlocked.Read(ref _lastTicks);
            next = Math.Max(last + 1, DateTime.UtcNow.Ticks);
        } while (Interlocked.CompareExchange(ref _lastTicks, next, last) != last);

        return next;
    }

    private IEnumerable<string> MessageFiles()
    {
        return Directory.GetFiles(_directory, "*.msg").Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal);
    }

    private void Poll()
    {
        if (!Monitor.TryEnter(_pollLock)) return;
        try
        {
            var names = MessageFiles().ToList();
            _seen.IntersectWith(names);
            foreach (var name in names)
            {
                var path = Path.Combine(_directory, name);
                if (DateTime.UtcNow.Ticks - long.Parse(name.Substring(0, 19)) > MessageLifetime.Ticks)
                {
                    TryDelete(path);
                    continue;
                }

                if (!_seen.Add(name) || name.EndsWith(_id + ".msg", StringComparison.Ordinal)) continue;
                byte[] message;
                try
                {
                    message = File.ReadAllBytes(path);
                }
                catch (IOException)
                {
                    continue; // removed by another bus as expired
                }

                MessageReceived?.Invoke(this, new TinyMessageReceivedEventArgs(message));
            }
        }
        catch (IOException)
        {
            // The folder is shared with other processes; the next poll tries again.
        }
        finally
        {
            Monitor.Exit(_pollLock);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (IOException)
        {
        }
    }
}
