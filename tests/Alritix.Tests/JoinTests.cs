using Alritix;
using Xunit;

/// <summary>One server and one account-service stand-in for the join tests (each start costs seconds).</summary>
public sealed class JoinedServer : IDisposable
{
    internal readonly ServerProcess AccountService, Server;
    internal readonly string CertificateHash;

    public JoinedServer()
    {
        AccountService = JoinClient.StartAccountService();
        Server = ServerProcess.StartServer(environment: JoinClient.ServerEnvironment(AccountService));
        CertificateHash = Server.WaitFor("Server certificate SHA-256: ").Split(": ")[1].Trim();
        Server.WaitFor(@"server v1\.15\.0 on port " + Server.Port);
    }

    internal JoinClient Join(Func<string, string> bindingForTicket = null) => new(Server, AccountService, CertificateHash, bindingForTicket);

    public void Dispose()
    {
        Server.Dispose();
        AccountService.Dispose();
    }
}

public class JoinTests : IClassFixture<JoinedServer>
{
    readonly JoinedServer fixture;
    public JoinTests(JoinedServer fixture) => this.fixture = fixture;

    [Fact]
    public void AClientJoinsThroughTlsWithATicketAndGetsItsWelcomeInventoryAndAChunk()
    {
        using var client = fixture.Join();
        var welcome = HandshakeCodec.ReadWelcome(client.WaitForFrame(Net.Welcome));
        Assert.True(welcome.OwnerId >= 0);
        Assert.True(PlayerResourceCodec.ReadInventory(client.WaitForFrame(Net.SetInventory)).Length >= 361);
        var chunk = ChunkNetworkCodec.ReadChunk(client.WaitForFrame(Net.AddChunk));
        Assert.Equal(((int)MathF.Floor(welcome.SpawnX / 16), (int)MathF.Floor(welcome.SpawnZ / 16)), (chunk.ChunkX, chunk.ChunkZ));
    }

    [Fact]
    public void ATicketIssuedForAnotherBindingIsRefused()
    {
        using var client = fixture.Join(binding => binding[..64] + new string('0', 64));
        Assert.Null(client.WaitForFrame(Net.Welcome));
    }
}
