using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Souffleur.Backend;

/// <summary>
/// Suggestion broker: a small WebSocket service that turns a meeting transcript into agent-assist
/// suggestions through the configured suggestion engine.
///
/// Wire protocol (one socket per meeting, JSON text frames):
///   client -> { "type":"start", "consent":true, "playbook":"support"|"manager"|"hud" }
///   client -> { "type":"request", "id":3, "traceId":"...", "request":{ ...SuggestionRequest... } }
///   client -> { "type":"cancel", "id":3 }
///   client -> { "type":"timing", "traceId":"...", "status":"...", "stages":{ ... } }
///   broker -> { "type":"started", "engine":"...", "externalData":false }
///   broker -> { "type":"error", "message":"..." }
///   broker -> { "id":3, "delta":"...", "traceId":"..." }
///   broker -> { "id":3, "suggestion":{ "type":"answer", "text":"...", "source":"...", "ttlMs":20000 }, "traceId":"..." }
///   broker -> { "type":"provider-error", "id":3, "provider":"...", "code":"PrivacyGate", "error":"...", "traceId":"..." }
/// </summary>
public partial class Program
{
    private static int Main(string[] args)
    {
        ISuggestionEngine engine;
        try
        {
            // Engine construction happens before the host is built, so a refused configuration
            // exits with code 1 and never binds a port or prints a ready line.
            engine = SuggestionEngineFactory.Create();
        }
        catch (EngineRefusedException ex)
        {
            Console.Error.WriteLine($"[broker] refusing to start: {ex.Message}");
            return 1;
        }

        var builder = WebApplication.CreateBuilder(args);
        builder.WebHost.UseUrls(Environment.GetEnvironmentVariable("SOUFFLEUR_URL") ?? "http://localhost:5099");
        builder.Services.AddSingleton(engine);
        builder.Services.AddSingleton<Metrics>();
        var app = builder.Build();
        app.UseWebSockets();

        // The ready line names the bound address, preferring a loopback interface.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            // A parent watch can stop the host before startup callbacks run; no ready line is
            // printed for a broker that is already shutting down.
            if (app.Lifetime.ApplicationStopping.IsCancellationRequested)
                return;
            string? ready = LocalBroker.ReadyLine(app.Urls);
            if (ready is null)
                return;
            Console.Out.WriteLine(ready);
            Console.Out.Flush();
        });

        // When a parent process id is given, the broker stops as soon as that process exits.
        LocalBroker.WatchParent(Environment.GetEnvironmentVariable(LocalBroker.ParentPidVar),
            app.Lifetime, Console.Out);

        // Camel-case names match the wire protocol, and case-insensitive reading accepts clients
        // that send "Type" or "ID".
        var json = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
        };

        app.MapGet("/healthz", (ISuggestionEngine engine) =>
            Results.Ok(new { status = "ok", provider = engine.Provider.Id, model = engine.Provider.Model, tier = engine.Provider.Tier }));

        app.MapGet("/providers", (ISuggestionEngine engine) =>
            Results.Ok(new { active = engine.Provider.Id, providers = SuggestionProviderRegistry.Describe(engine.Provider) }));

        app.MapGet("/metrics", (Metrics m) => Results.Ok(m.Snapshot()));

        // Playbook names are compared ordinally and case-sensitively, so "Support" is rejected
        // even though message types are matched ignoring case.
        var validPlaybooks = new[] { "support", "manager", "hud" };

        app.Map("/ws", async (HttpContext ctx, ISuggestionEngine engine, Metrics metrics) =>
        {
            if (!ctx.WebSockets.IsWebSocketRequest)
            {
                ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
                return;
            }

            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();

            // all socket writes (handler error paths + in-flight suggestion pumps) must be serialised
            using var sendGate = new SemaphoreSlim(1, 1);

            async Task Send<T>(T value, CancellationToken ct)
            {
                // Concurrent request pumps and the receive loop share one socket, which allows
                // only one outstanding send at a time.
                await sendGate.WaitAsync(ct);
                try
                {
                    // A socket closed by the peer is skipped silently rather than throwing from a
                    // pump that finishes late.
                    if (ws.State == WebSocketState.Open)
                        await ws.SendAsync(JsonSerializer.SerializeToUtf8Bytes(value, json), WebSocketMessageType.Text, true, ct);
                }
                finally { sendGate.Release(); }
            }

            async Task SendError(int id, ProviderErrorEnvelope error)
            {
                // Error reports are best effort: a cancelled or broken connection must not fault
                // the pump that is reporting.
                try { await Send(error, ctx.RequestAborted); }
                catch (OperationCanceledException) { }
                catch (WebSocketException) { /* the connection is already gone */ }
            }

            async Task<(string text, bool closed)> Receive(CancellationToken ct)
            {
                // Frames are reassembled until EndOfMessage, so a message larger than 16 KiB
                // arrives as several reads into the same stream.
                var buffer = new byte[16 * 1024];
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(buffer, ct);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // Answering the peer's close completes the close handshake; the caller
                        // then leaves the loop without parsing anything. The close frame is a
                        // write too, so it waits for the send gate like a pump's frames.
                        await sendGate.WaitAsync(ct);
                        try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct); }
                        finally { sendGate.Release(); }
                        return (string.Empty, true);
                    }
                    ms.Write(buffer, 0, result.Count);
                }
                while (!result.EndOfMessage);
                return (Encoding.UTF8.GetString(ms.ToArray()), false);
            }

            // At most two suggestion requests run at a time per socket; further requests wait for
            // a slot.
            using var requestSlots = new SemaphoreSlim(2, 2);

            // Completions are independent because every response carries the request id.
            var operations = new ConcurrentDictionary<int, RequestOperation>();
            var telemetry = new LatencyTelemetrySession(metrics, engine.Provider.Id, engine.Provider.Model ?? "none");

            // Streams one request's suggestion to the socket and closes its trace with the
            // server status. It never faults: the cleanup below awaits it.
            async Task PublishCompletion(int id, SuggestionRequest request, RequestOperation operation)
            {
                var status = "cancelled";
                var slotTaken = false;
                try
                {
                    await requestSlots.WaitAsync(operation.Token);
                    slotTaken = true;
                    operation.Timing.BrokerStarted();
                    await foreach (var item in SuggestionStreaming.From(engine, operation.Timing).StreamAsync(request, operation.Token))
                    {
                        // A cancel that lands between two items stops the frames that follow. Sends
                        // take the connection's token: a send cancelled midway aborts the socket.
                        operation.Token.ThrowIfCancellationRequested();
                        // Only the first release is kept, so this marks the first frame sent.
                        operation.Timing.PrivacyClearedRelease();
                        if (item is SuggestionDelta delta)
                        {
                            await Send(new DeltaEnvelope(id, delta.Delta, operation.WireTraceId), ctx.RequestAborted);
                        }
                        else if (item is SuggestionFinal final)
                        {
                            await Send(new ResponseEnvelope(id, final.Suggestion, operation.WireTraceId), ctx.RequestAborted);
                            metrics.Suggested();
                            status = "success";
                        }
                    }
                }
                catch (ProviderException ex)
                {
                    status = "provider-error";
                    await SendError(id, new ProviderErrorEnvelope("provider-error", id, ex.Provider, ex.Code.ToString(), ex.Message, operation.WireTraceId));
                }
                catch (OperationCanceledException) { /* cancelled by the client or the session end */ }
                catch (WebSocketException) { /* the connection is already gone */ }
                finally
                {
                    if (slotTaken) requestSlots.Release();
                    telemetry.Complete(operation.CorrelationId, status);
                }
            }

            metrics.SessionStarted();
            bool started = false;
            try
            {
                // token(HttpContext.RequestAborted): the broker quitting must not hang on a dead socket
                while (ws.State == WebSocketState.Open)
                {
                    var (text, closed) = await Receive(ctx.RequestAborted);
                    if (closed) break;
                    if (string.IsNullOrWhiteSpace(text)) continue;

                    // Malformed JSON throws a JsonException, which is not caught here, so it ends
                    // the session.
                    var msg = JsonSerializer.Deserialize<ClientMessage>(text, json);
                    if (msg is null) continue;

                    // a session opens only with a consented "start" that names a known playbook
                    if (!started)
                    {
                        // Anything before a valid start, including cancel or request, closes the
                        // session after one error frame.
                        if (!string.Equals(msg.Type, "start", StringComparison.OrdinalIgnoreCase))
                        {
                            await Send(new { type = "error", message = "session not started" }, ctx.RequestAborted);
                            return;
                        }

                        // Consent must be an explicit true; a missing or false value is refused
                        // the same way.
                        if (msg.Consent != true)
                        {
                            await Send(new { type = "error", message = "consent required" }, ctx.RequestAborted);
                            return;
                        }

                        if (msg.Playbook is null || Array.IndexOf(validPlaybooks, msg.Playbook) < 0)
                        {
                            await Send(new { type = "error", message = "unknown playbook" }, ctx.RequestAborted);
                            return;
                        }

                        started = true;
                        metrics.Consented();
                        await Send(new { type = "started", engine = engine.Name, externalData = engine.Provider.ExternalData }, ctx.RequestAborted);
                        continue;
                    }

                    // A cancel for an unknown or already finished id is ignored, so a late cancel
                    // is harmless.
                    if (string.Equals(msg.Type, "cancel", StringComparison.OrdinalIgnoreCase) && msg.Id is int cancelId)
                    {
                        if (operations.TryGetValue(cancelId, out var cancelled))
                            cancelled.Cancel();
                        continue;
                    }

                    if (string.Equals(msg.Type, "timing", StringComparison.OrdinalIgnoreCase))
                    {
                        telemetry.Receipt(msg.TraceId, msg.Status, msg.Stages);
                        continue;
                    }

                    // Requests without a numeric id cannot be correlated in responses or
                    // cancelled, so they are dropped.
                    if (msg.Request is null || msg.Id is not int id) continue;

                    // the wire trace id is log correlation only; an unparsable one is replaced by a fresh id
                    string? wireTrace = Guid.TryParseExact(msg.TraceId, "N", out var parsedTrace)
                        ? parsedTrace.ToString("N")
                        : null;

                    var operation = new RequestOperation(
                        CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted), wireTrace);
                    // A duplicate id still in flight is dropped and its fresh token source
                    // released; the first request keeps the id.
                    if (!operations.TryAdd(id, operation))
                    {
                        operation.Dispose();
                        continue;
                    }

                    // The trace must exist for the whole lifetime of the operation, including the
                    // queued state before a request slot opens.
                    telemetry.Start(operation.CorrelationId, operation.Timing);
                    operation.Task = Task.Run(async () =>
                    {
                        // The body waits on Ready so that operation.Task is assigned before any
                        // work can complete and trigger cleanup.
                        await operation.Ready.Task;
                        await PublishCompletion(id, msg.Request, operation);
                    });
                    operation.Ready.SetResult();
                    // Cleanup runs however the task ends, so the id becomes reusable and the
                    // linked token source is released.
                    operation.Task.ContinueWith(completed =>
                    {
                        operations.TryRemove(id, out _);
                        operation.Dispose();
                    }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                }
            }
            catch (OperationCanceledException) { /* client went away */ }
            finally
            {
                // Every suggestion in flight dies with the socket.
                var active = operations.Values.ToArray();
                // Cancelling before awaiting lets pumps stop quickly instead of holding the socket
                // open until they finish.
                foreach (var operation in active) operation.Cancel();
                try { await Task.WhenAll(active.Select(static operation => operation.Task)); }
                catch (OperationCanceledException) { }
                // Flush runs only after every operation task has ended, so no in-flight trace is
                // finalised before its server status is set.
                telemetry.Flush();
                metrics.SessionEnded();
            }
        });

        app.Run();
        return 0;
    }
}

/// <summary>
/// Owns one request's correlation id, timing and cancellation.
///
/// Dispose may be requested while a Cancel is still running (a cancellation callback re-entering
/// under the same lock). The disposal request is then recorded, the source stays alive while that
/// cancellation completes, and it is released exactly once afterwards.
/// </summary>
internal sealed class RequestOperation : IDisposable
{
    private readonly CancellationTokenSource _cancellation;
    private readonly object _gate = new();
    private bool _cancelling;
    private bool _disposeRequested;
    private bool _disposed;

    public RequestOperation(CancellationTokenSource cancellation, string? wireTraceId = null)
    {
        // The operation takes ownership of the source; only Dispose or a Cancel that follows a
        // deferred Dispose releases it.
        _cancellation = cancellation;
        Token = cancellation.Token;
        WireTraceId = wireTraceId;
        // A valid wire trace id becomes the correlation id so that client timing receipts join
        // this trace; otherwise a fresh 32-hex id is used.
        CorrelationId = wireTraceId ?? Guid.NewGuid().ToString("N");
    }

    public RequestTiming Timing { get; } = new();
    public CancellationToken Token { get; }
    public string CorrelationId { get; }
    public string? WireTraceId { get; }
    public TaskCompletionSource Ready { get; } = new(
        TaskCreationOptions.RunContinuationsAsynchronously);
    public Task Task { get; set; } = Task.CompletedTask;

    public void Cancel()
    {
        lock (_gate)
        {
            // Cancelling after disposal is a no-op, so a cancel racing with cleanup never touches
            // a disposed source.
            if (_disposed) return;
            _cancelling = true;
            // Cancel runs registered callbacks synchronously; one may call Dispose on this thread,
            // which the lock allows because it is re-entrant.
            try { _cancellation.Cancel(); }
            finally
            {
                _cancelling = false;
                if (_disposeRequested)
                {
                    _disposed = true;
                    _cancellation.Dispose();
                }
            }
        }
    }

    // Idempotent: a repeated or re-entrant Dispose never disposes the source twice.
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed || _disposeRequested) return;
            // Disposing in the middle of Cancel would pull the source out from under its own
            // callbacks; the release is deferred to Cancel's finally.
            if (_cancelling)
            {
                _disposeRequested = true;
                return;
            }

            _disposeRequested = true;
            _disposed = true;
            _cancellation.Dispose();
        }
    }
}
