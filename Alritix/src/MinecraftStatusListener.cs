/*
 * Answers server-list status queries over TCP, from its own listener (Start, then AcceptAsync) or
 * from connections a host hands to TryHandle after peeking at their first bytes. Every client goes
 * through AcceptClient, which applies the per-second rate limits and a 64-slot cap. ServeAsync
 * then runs the handshake, status and ping exchange under a five-second timeout, and its finally
 * block always returns the slot. Dispose cancels one token that the accept loop and every
 * in-flight exchange share.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Alritix;

public sealed class MinecraftStatusListener : IDisposable {
  public long Replies => Interlocked.Read(in replies);

  public long Rejected => Interlocked.Read(in rejected);

  public long Failures => Interlocked.Read(in failures);

  readonly TcpListener listener;
  readonly Func<ServerStatusData> status;
  readonly Func<string> description;
  readonly StatusPresentation presentation;
  readonly Func<StatusCustomization?>? customize;
  readonly bool bindListener;
  readonly CancellationTokenSource stopping = new();
  /// <summary>
  /// Caps concurrent exchanges at 64. AcceptClient takes a slot without waiting, and only
  /// ServeAsync releases it.
  /// </summary>
  readonly SemaphoreSlim slots = new(64);
  /// <summary>
  /// Per-address counts for the current one-second window. The whole map is cleared when the window
  /// changes, so the stored Second is never read.
  /// </summary>
  readonly Dictionary<IPAddress, (long Second, int Count)> addresses = [];
  long window;
  int queries;
  long replies;
  long rejected;
  long failures;
  int disposed;

  public MinecraftStatusListener(
    int port,
    Func<ServerStatusData> status,
    Func<string> description,
    string? presentationPath = null,
    Func<StatusCustomization?>? customize = null,
    bool bindListener = true
  ) {
    listener = new TcpListener(IPAddress.Any, port);
    this.status = status;
    this.description = description;
    presentation = new StatusPresentation(presentationPath);
    this.customize = customize;
    this.bindListener = bindListener;
  }

  public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

  public void Start() {
    // Without binding, clients arrive only through TryHandle.
    if (!bindListener)
      return;

    listener.Start();
    _ = AcceptAsync();
  }

  public bool TryHandle(TcpClient client) {
    if (!LooksLikeJavaStatus(client))
      return false;

    AcceptClient(client);
    return true;
  }

  void AcceptClient(TcpClient client) {
    var address = ((IPEndPoint)client.Client.RemoteEndPoint!).Address;
    // Allow runs first, so a client turned away for lack of a slot still counts against both rate
    // limits.
    if (!Allow(address) || !slots.Wait(0)) {
      Interlocked.Increment(ref rejected);
      client.Dispose();
      return;
    }

    client.NoDelay = true;
    _ = ServeAsync(client);
  }

  /// <summary>
  /// Peeks without consuming, in 100 ms polls for about two seconds, until four bytes are buffered.
  /// The client is taken only when those bytes, read as an Int32 in machine byte order, are not a
  /// length from 1 to 16 MiB. A short read, a closed connection or a socket error declines it.
  /// </summary>
  static bool LooksLikeJavaStatus(TcpClient client) {
    try {
      var first = new byte[4];
      var timer = Stopwatch.StartNew();
      var read = 0;
      while (read < first.Length && timer.ElapsedMilliseconds < 2000) {
        if (!client.Client.Poll(100_000, SelectMode.SelectRead))
          continue;

        read = client.Client.Receive(first, 0, first.Length, SocketFlags.Peek);
        if (read == 0)
          return false;
      }

      if (read < first.Length)
        return false;

      var length = BitConverter.ToInt32(first, 0);
      return length is <= 0 or > 16 * 1024 * 1024;
    } catch {
      return false;
    }
  }

  async Task AcceptAsync() {
    try {
      while (!stopping.IsCancellationRequested) {
        var client = await listener.AcceptTcpClientAsync(stopping.Token);
        AcceptClient(client);
      }
    } catch (OperationCanceledException) {
    } catch (SocketException) when (stopping.IsCancellationRequested) {
    } catch (ObjectDisposedException) when (stopping.IsCancellationRequested) {
    }
  }

  /// <summary>
  /// Uses fixed one-second windows on the tick count, allowing 200 queries overall and 20 per
  /// address. The global count rises before the address check, so refused attempts still use up the
  /// shared budget. The 21st query from one address in a second is refused.
  /// </summary>
  bool Allow(IPAddress address) {
    var second = Environment.TickCount64 / 1000;
    if (second != window) {
      addresses.Clear();
      queries = 0;
      window = second;
    }

    if (++queries > 200)
      return false;

    addresses.TryGetValue(address, out var state);
    if (state.Count >= 20)
      return false;

    addresses[address] = (second, state.Count + 1);
    return true;
  }

  async Task ServeAsync(TcpClient client) {
    using (client)
    using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping.Token)) {
      timeout.CancelAfter(TimeSpan.FromSeconds(5));
      try {
        var stream = client.GetStream();
        var token = timeout.Token;
        var handshake = await ReadPacketAsync(stream, token);
        using (var handshakeStream = new MemoryStream(handshake)) {
          if (ReadVarInt(handshakeStream) != 0)
            return;

          var protocol = ReadVarInt(handshakeStream);
          var hostLength = ReadVarInt(handshakeStream);
          // The remaining bytes must hold the host name plus three more: the two-byte port and at
          // least one byte for the next-state VarInt.
          if (hostLength < 0 || hostLength > 1020 || hostLength > handshakeStream.Length - handshakeStream.Position - 3)
            return;

          handshakeStream.Position += hostLength + 2;
          if (ReadVarInt(handshakeStream) != 1 || handshakeStream.Position != handshakeStream.Length)
            return;

          var request = await ReadPacketAsync(stream, token);
          // A nine-byte packet starting with 1 is a ping: the id plus an eight-byte payload. It is
          // echoed back verbatim and no status is sent.
          if (request.Length == 9 && request[0] == 1) {
            await WritePacketAsync(stream, request, token);
            return;
          }

          if (request.Length != 1 || request[0] != 0)
            return;

          var value = status();
          var statusJson = presentation.Render(value, description(), protocol, customize?.Invoke());
          using var response = new MemoryStream();
          response.WriteByte(0);
          var bytes = Encoding.UTF8.GetBytes(statusJson);
          WriteVarInt(response, bytes.Length);
          response.Write(bytes);
          await WritePacketAsync(stream, response.ToArray(), token);
          Interlocked.Increment(ref replies);
          var ping = await ReadPacketAsync(stream, token);
          if (ping.Length == 9 && ping[0] == 1) {
            await WritePacketAsync(stream, ping, token);
          }
        }
      } catch (Exception error) when (error is IOException or InvalidDataException or SocketException or OperationCanceledException) {
      } catch (Exception error) {
        // Network errors, malformed data and timeouts end the exchange quietly. Anything else,
        // such as a throwing status or description delegate, is counted, and only the first is
        // logged.
        if (Interlocked.Increment(ref failures) == 1)
          Console.WriteLine($"[status] Status provider failed: {error.Message}");
      } finally {
        slots.Release();
      }
    }
  }

  /// <summary>
  /// Reads the length as a VarInt of at most three bytes and accepts 1 to 4096, then reads exactly
  /// that many bytes. For example, 0x80 0x20 gives 0x20 &lt;&lt; 7 = 4096, the largest allowed.
  /// </summary>
  static async Task<byte[]> ReadPacketAsync(Stream stream, CancellationToken token) {
    int length = 0;
    byte[] one = new byte[1];
    for (int index = 0; index < 3; index++) {
      await stream.ReadExactlyAsync(one.AsMemory(), token);
      length |= (one[0] & 0x7f) << (index * 7);
      if ((one[0] & 0x80) == 0) {
        if (length is < 1 or > 4096)
          throw new InvalidDataException("Invalid status packet length.");

        var packet = new byte[length];
        await stream.ReadExactlyAsync(packet.AsMemory(), token);
        return packet;
      }
    }

    throw new InvalidDataException("Invalid status packet length.");
  }

  /// <summary>
  /// Decodes up to five 7-bit groups, lowest first. The fifth group may use only its low four bits,
  /// so the value fits in 32 bits. Values with the top bit set come back negative, and end of
  /// stream throws.
  /// </summary>
  static int ReadVarInt(Stream stream) {
    uint result = 0;
    for (int index = 0; index < 5; index++) {
      int data = stream.ReadByte();
      if (data < 0 || (index == 4 && (data & 0xf0) != 0))
        throw new InvalidDataException("Invalid VarInt.");

      result |= (uint)((data & 0x7f) << (index * 7));
      if ((data & 0x80) == 0)
        return (int)result;
    }

    throw new InvalidDataException("Invalid VarInt.");
  }

  /// <summary>
  /// Writes 7-bit groups lowest first, setting the continuation bit on all but the last. For 300 it
  /// writes 0xAC, then 0x02.
  /// </summary>
  static void WriteVarInt(Stream stream, int value) {
    do {
      int data = value & 0x7f;
      value >>= 7;
      stream.WriteByte((byte)(value == 0 ? data : data | 0x80));
    } while (value != 0);
  }

  /// <summary>
  /// Builds the length prefix and the body in memory so both go out in one write.
  /// </summary>
  static async Task WritePacketAsync(Stream stream, byte[] packet, CancellationToken token) {
    using var frame = new MemoryStream();
    WriteVarInt(frame, packet.Length);
    frame.Write(packet);
    await stream.WriteAsync(frame.ToArray().AsMemory(), token);
  }

  public void Dispose() {
    if (Interlocked.Exchange(ref disposed, 1) != 0)
      return;

    stopping.Cancel();
    listener.Stop();
  }
}
