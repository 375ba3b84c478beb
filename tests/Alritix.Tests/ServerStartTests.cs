/*
 * Checks the server's lifecycle in one run: config files on first start, a status reply over a raw
 * TCP frame, a console restart and a quit that exits 0 and writes world.sav. A second run checks
 * that a non-numeric port makes it exit with 2.
 */
using System.Net.Sockets;
using Alritix;
using Xunit;

public class ServerStartTests
{
    [Fact]
    public void StartsAnswersAStatusQueryRestartsAndQuitsSavingTheWorld()
    {
        using var server = ServerProcess.StartServer();
        server.WaitFor(@"server v1\.15\.0 on port " + server.Port);
        Assert.True(File.Exists(Path.Combine(server.Directory, "server.cfg")));
        Assert.True(File.Exists(Path.Combine(server.Directory, "permissions.cfg")));

        using (var client = new TcpClient("127.0.0.1", server.Port))
        {
            var stream = client.GetStream();
            stream.Write(Net.Frame(w => w.Write(Net.StatusQuery)));
            var reply = new BinaryReader(new MemoryStream(Net.ReadFrame(stream)));
            Assert.Equal(Net.StatusReply, reply.ReadByte());
            var status = ConnectionControlCodec.ReadStatus(reply);
            // No client has joined, so the player count must be zero.
            Assert.Equal(("1.15.0", 0), (status.Version, status.Players));
        }

        // After a restart the start line must appear again on the same port before quit is typed.
        server.Type("restart 1");
        server.WaitFor("Starting server again.");
        server.WaitFor(@"server v1\.15\.0 on port " + server.Port);
        server.Type("quit");
        Assert.Equal(0, server.WaitForExit());
        Assert.True(File.Exists(Path.Combine(server.Directory, "world.sav")));
    }

    [Fact]
    public void ANonNumericPortPrintsTheUsageAndExitsWithTwo()
    {
        using var server = ServerProcess.StartServer(port: "not-a-port");
        server.WaitFor("Usage: Alritix.Server");
        Assert.Equal(2, server.WaitForExit());
    }
}
