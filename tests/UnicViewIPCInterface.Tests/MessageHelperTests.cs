/*
 * Checks that JsonBytesToIpcMessage returns null, without throwing, for JSON whose $type names a
 * type outside the message set, for text that is not JSON, and for JSON that has no $type.
 */
using System.Text;
using UnicViewIPCInterface;
using Xunit;

namespace UnicViewIPCInterface.Tests;

public class MessageHelperTests
{
    public sealed class ForeignType
    {
        public static bool Created;

        public ForeignType()
        {
            Created = true;
        }
    }

    [Fact]
    public void ForeignMalformedAndUntypedPayloadsAreNullAndForeignTypeIsNeverCreated()
    {
        var helper = new MessageHelper();
        var foreign = "{\"$type\":\"" + typeof(ForeignType).AssemblyQualifiedName + "\"}";

        Assert.Null(helper.JsonBytesToIpcMessage(Encoding.UTF8.GetBytes(foreign)));
        // Created stays false only if reading the foreign payload never ran ForeignType's
        // constructor.
        Assert.False(ForeignType.Created);
        Assert.Null(helper.JsonBytesToIpcMessage(Encoding.UTF8.GetBytes("{not json")));
        Assert.Null(helper.JsonBytesToIpcMessage(Encoding.UTF8.GetBytes("{\"SourceApplicationApiIdentifier\":\"a\"}")));
    }
}
