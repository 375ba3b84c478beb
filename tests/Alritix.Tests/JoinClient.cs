using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using Alritix;

/// <summary>
/// A test client that joins a running server as a game client does: plain [len=1][0x01], TLS with the
/// server's self-signed certificate, 32 binding bytes, then [len][1][HelloData][ticket] with a ticket
/// from the account-service stand-in. Frames the server sends are kept until a test takes them.
/// </summary>
sealed class JoinClient : IDisposable
{
    readonly TcpClient tcp;
    readonly SslStream tls;
    readonly List<byte[]> frames = new();
    readonly object sendLock = new();
    public readonly string ProductUserId;
    public string Uid => "eos:" + ProductUserId;

    /// <summary>Starts the stand-in on a free port; accounts/servers as given (JSON object text).</summary>
    public static ServerProcess StartAccountService(string config = """{"servers": {"local-server": "local-server-key"}, "accounts": []}""")
    {
        int port = ServerProcess.FreePort();
        string directory = Directory.CreateTempSubdirectory("alritix-accounts-").FullName;
        File.WriteAllText(Path.Combine(directory, "accounts.json"), config);
        var service = new ServerProcess("AccountService.dll", directory, null, port, "--config", "accounts.json", "--port", port.ToString());
        service.WaitFor("Now listening on");
        return service;
    }

    public static string Url(ServerProcess accountService) => $"http://127.0.0.1:{accountService.Port}";

    /// <summary>Environment for a server whose join redeem goes to the stand-in.</summary>
    public static Dictionary<string, string> ServerEnvironment(ServerProcess accountService) => new() { ["JOIN_SERVICE_URL"] = Url(accountService) };

    /// <summary>Asks the stand-in for a join ticket, as a client's sign-in would.</summary>
    public static string Ticket(ServerProcess accountService, string productUserId, string binding)
    {
        using var http = new HttpClient();
        var reply = http.PostAsync(Url(accountService) + "/stub/tickets", new StringContent(
            $$"""{"productUserId":"{{productUserId}}","binding":"{{binding}}"}""", System.Text.Encoding.UTF8, "application/json")).Result;
        reply.EnsureSuccessStatusCode();
        return reply.Content.ReadAsStringAsync().Result;
    }

    /// <summary>
    /// Connects and sends the hello with a fresh ticket. bindingForTicket may change the binding the
    /// ticket is issued for (to test a refused one); the certificate is pinned to the hash the server printed.
    /// </summary>
    public JoinClient(ServerProcess server, ServerProcess accountService, string certificateHash, Func<string, string> bindingForTicket = null, string productUserId = null)
    {
        ProductUserId = productUserId ?? Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
        tcp = new TcpClient("127.0.0.1", server.Port) { NoDelay = true };
        tcp.GetStream().Write(Net.Frame(w => w.Write(Net.Hello)));
        tls = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) =>
            certificate.GetCertHashString(HashAlgorithmName.SHA256) == certificateHash);
        tls.AuthenticateAsClient("Alritix");
        byte[] nonce = new byte[32];
        tls.ReadExactly(nonce);
        string binding = certificateHash + Convert.ToHexString(nonce);
        string ticket = Ticket(accountService, ProductUserId, bindingForTicket?.Invoke(binding) ?? binding);
        var hello = new HelloData(Uid, "tester", 0, GameVersion.Major, GameVersion.Minor, 0, GameVersion.BlockTypeCount);
        tls.Write(Net.Frame(w => { w.Write((byte)1); HandshakeCodec.WriteHello(w, hello); w.Write(ticket); }));
        new Thread(() =>
        {
            for (byte[] frame; (frame = Net.ReadFrame(tls)) != null;)
                lock (frames) { frames.Add(frame); Monitor.PulseAll(frames); }
            lock (frames) { Closed = true; Monitor.PulseAll(frames); }
        }) { IsBackground = true }.Start();
    }

    public bool Closed { get; private set; }

    /// <summary>Places (or breaks, with Air) a block as the client's Edit request does.</summary>
    public void Edit(int x, int y, int z, BlockType type) => Send(Net.Edit, w => { w.Write(x); w.Write(y); w.Write(z); w.Write((ushort)type); });

    public void Send(byte type, Action<BinaryWriter> write = null)
    {
        lock (sendLock) tls.Write(Net.Frame(w => { w.Write(type); write?.Invoke(w); }));
    }

    /// <summary>
    /// Takes the first received frame of the type (that the match accepts, when given) and returns a
    /// reader past its type byte; frames of other types stay for later calls. Null once the server closed.
    /// </summary>
    public BinaryReader WaitForFrame(byte type, Func<BinaryReader, bool> match = null, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        lock (frames)
            for (int seen = 0; ; )
            {
                for (; seen < frames.Count; seen++)
                    if (frames[seen][0] == type && (match == null || match(Reader(frames[seen]))))
                    {
                        byte[] frame = frames[seen];
                        frames.RemoveAt(seen);
                        return Reader(frame);
                    }
                if (Closed) return null;
                var left = until - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) throw new TimeoutException($"No frame of type {type}.");
                Monitor.Wait(frames, left);
            }
    }

    /// <summary>Waits for a ServerMsg frame whose text contains the given text.</summary>
    public string WaitForMessage(string text, int seconds = 30)
    {
        string found = null;
        WaitForFrame(Net.ServerMsg, r => (found = r.ReadString()).Contains(text), seconds);
        return found;
    }

    static BinaryReader Reader(byte[] frame) => new(new MemoryStream(frame, 1, frame.Length - 1));

    public void Dispose()
    {
        tls.Dispose();
        tcp.Dispose();
    }
}
