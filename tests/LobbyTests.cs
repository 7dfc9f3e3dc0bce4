using uLobby;
using Xunit;

public class LobbyTests : LobbyTest
{
    [Fact]
    public void ClientRpcRunsTheLobbysRpcMethodWithItsArguments()
    {
        Listen();
        int port = StartLobby();
        var client = Connected("client", port);

        client.Send("echo hello");

        Assert.Equal("Echo hello 7 2.5 True 01-02-03 Server 4,5,6 from Client#1", Expect("Echo"));
    }
}
