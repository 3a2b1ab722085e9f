using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Souffleur.Backend.Tests;

/// <summary>A meeting client's socket to the broker's /ws, speaking its JSON frames.</summary>
internal sealed class Session : IAsyncDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ClientWebSocket _socket = new();

    public static async Task<Session> Connect(ChildProgram broker)
    {
        var session = new Session();
        await session._socket.ConnectAsync(new Uri(broker.Url.Replace("http", "ws") + "/ws"), CancellationToken.None);
        return session;
    }

    /// <summary>Connects and opens a consented session; returns the started frame.</summary>
    public static async Task<(Session, JsonElement)> Start(ChildProgram broker, string playbook = "support")
    {
        var session = await Connect(broker);
        await session.Send(new { type = "start", consent = true, playbook });
        return (session, await session.Receive() ?? throw new InvalidOperationException("closed before started"));
    }

    public Task Send(object frame) =>
        _socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(frame, Json), WebSocketMessageType.Text, true, CancellationToken.None);

    public Task Request(int id, SuggestionRequest request, string? traceId = null) =>
        Send(new { type = "request", id, traceId, request });

    /// <summary>The next frame, or null once the broker closes the session.</summary>
    public async Task<JsonElement?> Receive(int seconds = 15)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        var buffer = new byte[64 * 1024];
        using var frame = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            // A broker that ends a session may close the connection without a close handshake.
            try { result = await _socket.ReceiveAsync(buffer, timeout.Token); }
            catch (WebSocketException) { return null; }
            if (result.MessageType == WebSocketMessageType.Close) return null;
            frame.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);
        return JsonDocument.Parse(frame.ToArray()).RootElement;
    }

    /// <summary>Every frame until the given number of suggestion or provider-error frames have come.</summary>
    public async Task<List<JsonElement>> ReceiveAnswers(int count)
    {
        var frames = new List<JsonElement>();
        while (frames.Count(f => f.TryGetProperty("suggestion", out _) || f.TryGetProperty("error", out _)) < count)
            frames.Add(await Receive() ?? throw new InvalidOperationException("closed"));
        return frames;
    }

    /// <summary>Closes the session; the broker's answer to the close handshake shows that it was still live.</summary>
    public async Task<WebSocketCloseStatus?> Close()
    {
        if (_socket.State == WebSocketState.Open)
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None);
        return _socket.CloseStatus;
    }

    public async ValueTask DisposeAsync()
    {
        await Close();
        _socket.Dispose();
    }
}
