using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValdaRel.Mixer;

// The control surface's WebSocket on control.port: switches strips through MixerCore.TrySet and
// pushes the meters at 20 Hz. These are the "API threads" MixerCore is written for.
public sealed class ControlServer : IDisposable
{
    private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";   // RFC 6455 §1.3

    // camelCase names, records included, so the surface reads what the meters send.
    public static readonly JsonSerializerOptions ApiJson = new(JsonSerializerDefaults.Web);

    private readonly MixerConfig _cfg;
    private readonly MixerCore _core;
    private readonly CancellationTokenSource _cts = new();
    private TcpListener? _listener;

    public ControlServer(MixerConfig cfg, MixerCore core) => (_cfg, _core) = (cfg, core);

    /// <summary>
    /// Valid only after Start. With port 0 in the config this reports the port the system chose.
    /// </summary>
    public int Port => ((IPEndPoint)_listener!.LocalEndpoint).Port;

    public static string AcceptKey(string key)
        => Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + WebSocketGuid)));

    public void Start()
    {
        // All interfaces: a surface may sit on another machine of the studio.
        _listener = new TcpListener(IPAddress.Any, _cfg.Control.Port);
        _listener.Start();
        _ = AcceptLoop(_listener);
    }

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(_cts.Token); }
            catch (Exception) when (_cts.IsCancellationRequested) { return; }
            // Not awaited: each client runs on its own, and a slow one never holds up accepting.
            _ = Serve(client);
        }
    }

    private async Task Serve(TcpClient client)
    {
        using var conn = client;
        try
        {
            var stream = client.GetStream();
            var head = await ReadHead(stream);
            var key = Header(head, "Sec-WebSocket-Key");
            if (key is null || !string.Equals(Header(head, "Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase))
            {
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
                return;
            }
            await stream.WriteAsync(Encoding.ASCII.GetBytes(
                $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {AcceptKey(key)}\r\n\r\n"));
            using var ws = WebSocket.CreateFromStream(stream, isServer: true, subProtocol: null, keepAliveInterval: TimeSpan.FromSeconds(30));
            await Converse(ws);
        }
        catch (Exception) { /* a closed or failed socket ends its own loops only */ }
    }

    // The request head up to its blank line, read byte by byte so no WebSocket frame is consumed.
    private static async Task<string> ReadHead(NetworkStream stream)
    {
        var head = new StringBuilder();
        var one = new byte[1];
        // Stops at the blank line, or at end of stream with a partial head. That head then lacks
        // the key and gets a 400.
        while (!(head.Length >= 4 && head.ToString(head.Length - 4, 4) == "\r\n\r\n") && await stream.ReadAsync(one) == 1)
            head.Append((char)one[0]);
        return head.ToString();
    }

    private static string? Header(string head, string name)
        => head.Split("\r\n").Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
               .Select(l => l[(name.Length + 1)..].Trim()).FirstOrDefault();

    private async Task Converse(WebSocket ws)
    {
        // One send at a time: the meter feed and the answers share the socket. Disposing the
        // server cancels `stop`, and a cancelled receive aborts the socket.
        using var gate = new SemaphoreSlim(1, 1);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        var meters = MeterLoop(ws, gate, stop.Token);
        try
        {
            var buf = new byte[4096];
            // Collects fragments until EndOfMessage. A message longer than 4096 bytes arrives over
            // several receives.
            var msg = new MemoryStream();
            while (true)
            {
                var r = await ws.ReceiveAsync(buf, stop.Token);
                if (r.MessageType == WebSocketMessageType.Close) break;
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var answer = Handle(msg.ToArray());
                msg.SetLength(0);
                await Send(ws, gate, answer);
            }
        }
        finally
        {
            // Cancelling `stop` ends MeterLoop. Awaiting it means no meter send is pending when
            // `gate` is disposed or the close frame goes out.
            stop.Cancel();
            await meters;
        }
        // Reached only after a Close from the peer. A failed receive throws past this into Serve's
        // catch.
        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
    }

    // The 20 Hz bars that MixerCore's released meters are made for.
    private async Task MeterLoop(WebSocket ws, SemaphoreSlim gate, CancellationToken ct)
    {
        // 50 ms gives the 20 Hz rate.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(50));
        try
        {
            while (await timer.WaitForNextTickAsync(ct))
            {
                // Read once, so the three loudness figures come from the same value.
                var lufs = _core.Loudness;
                await Send(ws, gate, new
                {
                    verb = "meters",
                    channels = _core.ChannelMeters(),
                    buses = Enumerable.Range(0, MixerCore.BusCount).Select(_core.BusMeter),
                    mixMinus = _core.MixMinusScan(),
                    loudness = new { momentary = lufs.Momentary, shortTerm = lufs.ShortTerm, integrated = lufs.Integrated },
                    micLive = _core.MicLive,
                    outputEnabled = _core.OutputEnabled,
                });
            }
        }
        catch (Exception) { /* stopped, or the socket failed: the receive side ends too */ }
    }

    private static async Task Send(WebSocket ws, SemaphoreSlim gate, object message)
    {
        // Serialised before taking the gate, so the gate is held only for the socket write.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(message, ApiJson);
        await gate.WaitAsync();
        // Not cancellable, so a send always finishes whole once started and the next message never
        // meets a half-written frame.
        try { await ws.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// N is not nullable and is 0 when absent. Web defaults match "n", "live" and the like without
    /// regard to case.
    /// </summary>
    private sealed record Command(string? Verb, int N, bool? Live, bool? Pgm, bool? Aud, bool? Utl, bool? Cue, double? Fader);

    private object Handle(byte[] text)
    {
        Command? cmd;
        try { cmd = JsonSerializer.Deserialize<Command>(text, ApiJson); }
        catch (JsonException e) { return new { verb = "error", message = "bad command: " + e.Message }; }
        // A JSON null body gives a null cmd and lands in default.
        switch (cmd?.Verb)
        {
            case "set":
                // Absent fields are null, and TrySet leaves those unchanged.
                if (!_core.TrySet(cmd.N, cmd.Live, cmd.Pgm, cmd.Aud, cmd.Utl, cmd.Cue, cmd.Fader))
                    return new { verb = "spare", n = cmd.N };
                // After a successful set the surface gets the whole state back.
                goto case "snapshot";
            case "snapshot":
                return new { verb = "snapshot", channels = _core.Snapshot() };
            case "inputscan":
                return new { verb = "inputscan", inputs = _core.InputScan() };
            case "map":
                // Tuple fields are not written by System.Text.Json, so each is projected.
                return new { verb = "map", channels = _core.Map().Select(c => new { n = c.N, id = c.Id, label = c.Label, spare = c.Spare, @in = c.In }) };
            default:
                return new { verb = "error", message = $"unknown verb '{cmd?.Verb}'" };
        }
    }

    public void Dispose()
    {
        // Cancel before Stop, so the accept failure that Stop causes meets the filter in
        // AcceptLoop and ends it quietly.
        _cts.Cancel();
        _listener?.Stop();
    }
}
