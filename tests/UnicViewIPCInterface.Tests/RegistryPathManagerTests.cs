/*
 * Stores a path under a unique identifier and reads it back unchanged. It then checks that reading
 * an identifier that was never set throws an exception of any type.
 */
using System;
using UnicViewIPCInterface;
using Xunit;

namespace UnicViewIPCInterface.Tests;

public class RegistryPathManagerTests
{
    [Fact]
    public void StoredPathIsReadBackAndUnknownIdentifierThrows()
    {
        var manager = new RegistryPathManager();
        var identifier = "test-" + Guid.NewGuid().ToString("N");

        manager.SetPath(identifier, "/opt/viewer/viewer.exe");

        Assert.Equal("/opt/viewer/viewer.exe", manager.GetPath(identifier));
        Assert.ThrowsAny<Exception>(() => manager.GetPath("never-set-" + identifier));
    }
}
