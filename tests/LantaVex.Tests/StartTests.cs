using System.Text;

namespace LantaVex.Tests;

/// <summary>Tests that bind port 50505 share this collection, so they never run in parallel.</summary>
[CollectionDefinition("port", DisableParallelization = true)]
public class PortCollection;

[Collection("port")]
public class StartTests
{
    [Fact]
    public void ConsoleStartAnswersDiscover()
    {
        using var app = new AppProcess("--console --keyboard");
        byte[] reply = app.WaitForDiscoverReply();

        Assert.True(Protocol.TryGetType(reply, out byte type));
        Assert.Equal(Protocol.TypeDiscoverReply, type);
        Assert.Equal(Protocol.ModeKeyboard, reply[Protocol.HeaderSize]);
        Assert.Equal(Environment.MachineName, Encoding.UTF8.GetString(reply, Protocol.HeaderSize + 1, reply.Length - Protocol.HeaderSize - 1));
    }
}
