/*
 * Drives the built broker as a child process with the default mock engine. It covers the start-up
 * line and refusals, the HTTP endpoints, the WebSocket session protocol, streamed and cancelled
 * suggestions, timing receipts and the parent-process watch. Each test starts its own broker on a
 * free loopback port through ChildProgram and opens sessions with the Session helper. Wherever
 * counts of finished requests matter, /metrics is read only after the sessions have ended.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Xunit;

namespace Souffleur.Backend.Tests;

/// <summary>The broker's jobs with the mock engine, run against the built broker as a child process.</summary>
public class BrokerJobTests
{
    /// <summary>
    /// This chunk has three sentences; the expected support answer keeps the first two and drops
    /// "Then call us.".
    /// </summary>
    private static readonly KbChunk Printers = new("Error E42 means the tray is open. Close it and retry. Then call us.", "kb/printers.md", "Printers");

    /// <summary>
    /// Builds a support/question request whose window defaults to the printer line and whose only
    /// KB chunk is Printers.
    /// </summary>
    private static SuggestionRequest Support(string window = "Other: my printer says E42") =>
        new("support", "question", window, [Printers]);

    [Fact]
    public async Task Start_PrintsTheReadyLineWithTheBoundLoopbackAddress()
    {
        await using var broker = ChildProgram.Broker();
        // Waits for any ready line first, then checks that the line names exactly the URL the
        // broker was told to bind.
        await broker.WaitFor(line => line.StartsWith(LocalBroker.ReadyPrefix));
        Assert.Contains($"{LocalBroker.ReadyPrefix} {broker.Url}", broker.Output);
    }

    [Theory]
    [InlineData("unknown", null)]
    [InlineData("anthropic", null)]
    public async Task Start_RefusesAnUnusableProviderWithoutAReadyLine(string provider, string? apiKey)
    {
        // For the anthropic row, the null value plus the stripped inherited environment leave the
        // broker with no API key. For the unknown row, SuggestionEngineFactory refuses the
        // provider id before any key is read.
        await using var broker = ChildProgram.Broker(("SOUFFLEUR_PROVIDER", provider), ("ANTHROPIC_API_KEY", apiKey));
        // The exit is awaited before the refusal line is looked for; WaitFor still reads an exited
        // program's last lines before giving up.
        Assert.True(await broker.WaitForExit());
        await broker.WaitFor(line => line.StartsWith("[broker] refusing to start: "));
        Assert.Equal(1, broker.ExitCode);
        // A refused start must never print a ready line.
        Assert.DoesNotContain(broker.Output, line => line.StartsWith(LocalBroker.ReadyPrefix));
    }

    [Fact]
    public async Task HttpEndpoints_DescribeTheMockEngineAndCountSessions()
    {
        await using var broker = await ChildProgram.ReadyBroker();

        var health = await broker.Get("/healthz");
        Assert.Equal("ok", health.GetProperty("status").GetString());
        Assert.Equal("mock", health.GetProperty("provider").GetString());
        // The mock definition has no default model, so /healthz reports model as JSON null.
        Assert.Equal(JsonValueKind.Null, health.GetProperty("model").ValueKind);
        Assert.Equal("local", health.GetProperty("tier").GetString());

        var providers = await broker.Get("/providers");
        Assert.Equal("mock", providers.GetProperty("active").GetString());
        // Ids come back in the registry's order: mock, then anthropic.
        Assert.Equal(["mock", "anthropic"], providers.GetProperty("providers").EnumerateArray().Select(p => p.GetProperty("id").GetString()));

        // A plain GET on /ws, without a WebSocket upgrade, is expected to be rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await broker.Http.GetAsync(broker.Url + "/ws")).StatusCode);

        var (session, _) = await Session.Start(broker);
        await session.Request(1, Support());
        await session.ReceiveAnswers(1);
        await session.DisposeAsync();
        // MetricsAfterSessions polls until activeSessions is 0, so the counts include the session
        // just disposed.
        var metrics = await broker.MetricsAfterSessions();
        Assert.Equal(1, metrics.GetProperty("sessions").GetInt64());
        Assert.Equal(1, metrics.GetProperty("consents").GetInt64());
        Assert.Equal(1, metrics.GetProperty("suggestions").GetInt64());
        // The mock engine's bucket uses "none" as its model name.
        Assert.Equal(1, ChildProgram.Counts(metrics, "mock", "none").GetProperty("success").GetInt64());
    }

    [Fact]
    public async Task Session_ConsentedStartIsAnsweredWithTheEngine()
    {
        await using var broker = await ChildProgram.ReadyBroker();
        // Starting with the hud playbook shows that a playbook other than the default is accepted.
        var (session, started) = await Session.Start(broker, "hud");
        await using var _ = session;
        Assert.Equal("started", started.GetProperty("type").GetString());
        Assert.Equal("mock", started.GetProperty("engine").GetString());
        Assert.False(started.GetProperty("externalData").GetBoolean());
    }

    /// <summary>
    /// The rows are: a start without consent, a playbook whose case differs from "support", and a
    /// cancel sent before any start. Each gets exactly one error frame, and then the session
    /// closes, which Receive reports as null.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"start\",\"playbook\":\"support\"}", "consent required")]
    [InlineData("{\"type\":\"start\",\"consent\":true,\"playbook\":\"Support\"}", "unknown playbook")]
    [InlineData("{\"type\":\"cancel\",\"id\":1}", "session not started")]
    public async Task Session_BadFirstFrameGetsOneErrorAndEndsTheSession(string first, string message)
    {
        await using var broker = await ChildProgram.ReadyBroker();
        await using var session = await Session.Connect(broker);
        await session.Send(JsonDocument.Parse(first).RootElement);
        var error = await session.Receive();
        Assert.Equal("error", error?.GetProperty("type").GetString());
        Assert.Equal(message, error?.GetProperty("message").GetString());
        Assert.Null(await session.Receive());
    }

    [Fact]
    public async Task Suggestions_StreamDeltasThenOneSuggestionPerRequestId()
    {
        await using var broker = await ChildProgram.ReadyBroker();
        var (session, _) = await Session.Start(broker);
        await using var __ = session;
        // The note is long enough that the hud answer is expected to be clamped and end with an
        // ellipsis.
        var longNote = new KbChunk(
            "# Budget\nThe Q3 budget is 1.2M and covers the new vendor, the two contractors, the training trip to Lyon and the extra licences for the design team. "
            + "It was approved in June by the finance committee after a long review of every line item, including travel, hardware refresh and cloud costs for the quarter.",
            "notes/budget.md", "Budget");

        // All four requests, across three playbooks, are sent before any frame is read.
        await session.Request(1, Support());
        await session.Request(2, new("hud", "topic", "User: the Q3 budget", [longNote]));
        await session.Request(3, new("manager", "commitment", "Other: hi\nUser: I will send the report by Friday. Thanks.", []));
        await session.Request(4, new("manager", "statement", "User: We agreed on the new vendor.", []));
        // Collects every frame for the four ids, with deltas and suggestions interleaved.
        var frames = await session.ReceiveAnswers(4);
        // At most two requests run at once: no third one starts before the first answer.
        Assert.InRange(frames.TakeWhile(f => !f.TryGetProperty("suggestion", out _)).Select(f => f.GetProperty("id").GetInt32()).Distinct().Count(), 1, 2);

        // Checks one id's frames: exactly one suggestion, sent last, and the deltas before it
        // concatenate to the suggestion's text.
        Suggestion Answer(int id)
        {
            var mine = frames.Where(f => f.GetProperty("id").GetInt32() == id).ToList();
            // The Web defaults use camelCase names, which match the frame's JSON.
            var suggestion = mine.Single(f => f.TryGetProperty("suggestion", out _)).GetProperty("suggestion").Deserialize<Suggestion>(new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
            Assert.True(mine[^1].TryGetProperty("suggestion", out _));
            Assert.Equal(suggestion.Text, string.Concat(mine.SkipLast(1).Select(f => f.GetProperty("delta").GetString())));
            return suggestion;
        }

        // Suggestion is a record, so it compares by value; the last field is expected to be 20000
        // for every answer here.
        Assert.Equal(new Suggestion("answer", "[Printers] Error E42 means the tray is open. Close it and retry.", "kb/printers.md", 20000), Answer(1));
        var hud = Answer(2);
        Assert.Equal("fact", hud.Type);
        Assert.StartsWith("[Budget] The Q3 budget is 1.2M", hud.Text);
        Assert.EndsWith("…", hud.Text);
        Assert.Equal("notes/budget.md", hud.Source);
        // For a commitment, the answer takes the first sentence of the last window line, dropping
        // "Thanks.". Its source is null because the request has no KB chunks.
        Assert.Equal(new Suggestion("action", "Action item: I will send the report by Friday.", null!, 20000), Answer(3));
        Assert.Equal(new Suggestion("fact", "Note for the minutes: We agreed on the new vendor.", null!, 20000), Answer(4));
    }

    [Fact]
    public async Task Cancel_StopsTheRequestInFlightAndIgnoresUnknownIds()
    {
        await using var broker = await ChildProgram.ReadyBroker();
        var (session, _) = await Session.Start(broker);
        await session.Request(1, Support());
        await session.Request(2, Support());
        // One frame is awaited first, so that at least one request is running before the cancels
        // go out.
        await session.Receive();
        await session.Send(new { type = "cancel", id = 1 });
        // Id 99 names no request, and the test expects it to be ignored.
        await session.Send(new { type = "cancel", id = 99 });

        var frames = await session.ReceiveAnswers(1);
        // The next answer belongs to request 2, not to the cancelled request 1.
        Assert.Equal(2, frames[^1].GetProperty("id").GetInt32());
        // Request 1 is paced like request 2, so its suggestion would have come by now.
        await session.Request(3, Support());
        frames = await session.ReceiveAnswers(1);
        // No frame with id 1 arrives at all, not even a late suggestion.
        Assert.DoesNotContain(frames, f => f.GetProperty("id").GetInt32() == 1);
        await session.DisposeAsync();

        var counts = ChildProgram.Counts(await broker.MetricsAfterSessions(), "mock", "none");
        // Requests 2 and 3 count as success, and request 1 counts as cancelled.
        Assert.Equal(1, counts.GetProperty("cancelled").GetInt64());
        Assert.Equal(2, counts.GetProperty("success").GetInt64());
    }

    [Fact]
    public async Task TimingReceipt_ClosesTheTraceAndIsTracedWhenAskedFor()
    {
        // SOUFFLEUR_LATENCY_TRACE=1 is expected to make the broker print the latency-trace lines
        // that this test waits for.
        await using var broker = await ChildProgram.ReadyBroker(("SOUFFLEUR_LATENCY_TRACE", "1"));
        var (session, _) = await Session.Start(broker);
        await using var __ = session;
        var trace = Guid.NewGuid().ToString("N");
        var dropped = Guid.NewGuid().ToString("N");
        // The trace id goes out in upper case. The frames are expected to carry it in the
        // lower-case form that Guid "N" produces, and a later upper-case receipt must still match
        // it.
        await session.Request(1, Support(), trace.ToUpperInvariant());
        await session.Request(2, Support(), dropped);
        var frames = await session.ReceiveAnswers(2);
        Assert.All(frames, f => Assert.Contains(f.GetProperty("traceId").GetString(), new[] { trace, dropped }));

        await session.Send(new { type = "timing", traceId = trace.ToUpperInvariant(), status = "success", stages = new { triggerToVisibleMs = 120.0 } });
        // A stage of 600,001 ms is expected to be refused, so the dropped trace never appears in
        // the output.
        await session.Send(new { type = "timing", traceId = dropped, status = "success", stages = new { triggerToVisibleMs = 600_001.0 } });
        // Waiting for the printed trace line makes sure the receipts have been handled before
        // /metrics is read.
        await broker.WaitFor(line => line.StartsWith("latency-trace ") && line.Contains(trace));

        // The session is still open, so only the receipt can have finished a trace.
        var bucket = (await broker.Get("/metrics")).GetProperty("latency")[0];
        Assert.Equal("mock/none", bucket.GetProperty("provider").GetString() + "/" + bucket.GetProperty("model").GetString());
        Assert.Equal(1, bucket.GetProperty("counts").GetProperty("success").GetInt64());
        // Only the accepted receipt adds a triggerToVisibleMs sample.
        Assert.Equal(1, bucket.GetProperty("stages").GetProperty("triggerToVisibleMs").GetProperty("sampleCount").GetInt64());
        Assert.DoesNotContain(broker.Output, line => line.Contains(dropped));
    }

    [Fact]
    public async Task ParentWatch_StopsTheBrokerWhenTheParentExits()
    {
        // A sleep process serves as the parent whose id the broker is given to watch.
        using var parent = Process.Start("sleep", "30");
        await using var broker = await ChildProgram.ReadyBroker((LocalBroker.ParentPidVar, parent.Id.ToString()));
        Assert.False(broker.HasExited);
        parent.Kill();
        // Once the parent is killed, the broker is expected to exit on its own within 15 seconds.
        Assert.True(await broker.WaitForExit(15));
    }
}
