using System.Text;
using Newtonsoft.Json;
using UnicViewIPCInterface;
using Xunit;

namespace UnicViewIPCInterface.Tests;

public class MessageHelperTests
{
    [Fact]
    public void PayloadOfForeignTypeIsRefusedAndUntypedOneIsNull()
    {
        var helper = new MessageHelper();
        var foreign = "{\"$type\":\"System.Version, mscorlib\"}";

        Assert.Throws<JsonSerializationException>(() => helper.JsonBytesToIpcMessage(Encoding.UTF8.GetBytes(foreign)));
        Assert.Null(helper.JsonBytesToIpcMessage(Encoding.UTF8.GetBytes("{\"SourceApplicationApiIdentifier\":\"a\"}")));
    }
}
