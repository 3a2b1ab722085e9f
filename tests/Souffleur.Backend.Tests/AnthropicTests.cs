/*
 * Exercises the anthropic engine in two ways. End to end, the built broker and the local Messages
 * API program run as child processes and are driven through a WebSocket session to check the
 * health details, answers, the privacy gate and failure counting. In-process,
 * ClaudeSuggestionEngine gets an HttpClient whose handler returns scripted replies, to check how
 * unusable replies, slow replies and caller cancels turn into ProviderException codes or plain
 * cancellation.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Souffleur.Backend.Tests;

/// <summary>The anthropic engine, run against the Messages API stand-in and through its HttpClient.</summary>
public class AnthropicTests
{
    /// <summary>
    /// The local Messages API program replies with the first sentence of this [KB 1] excerpt, once
    /// whitespace is collapsed, and the test expects the engine to prefix that sentence with the
    /// chunk title.
    /// </summary>
    private static readonly SuggestionRequest Printer = new("support", "question", "Other: my printer says E42",
        [new KbChunk("Error E42 means the tray is open.\nClose it and retry.", "kb/printers.md", "Printers")]);

    /// <summary>
    /// Only these three settings reach the broker, because ChildProgram strips every inherited
    /// SOUFFLEUR_ and ANTHROPIC_ variable. The base URL points the engine either at the local
    /// program or at a port where nothing listens.
    /// </summary>
    private static Task<ChildProgram> Broker(string baseUrl) => ChildProgram.ReadyBroker(
        ("SOUFFLEUR_PROVIDER", "anthropic"), ("ANTHROPIC_API_KEY", "test-key"), ("ANTHROPIC_BASE_URL", baseUrl));

    /// <summary>
    /// Checks that a provider-error frame carries the request id, the provider id and the
    /// ProviderErrorCode name as its code.
    /// </summary>
    private static void AssertProviderError(JsonElement frame, int id, string code)
    {
        Assert.Equal("provider-error", frame.GetProperty("type").GetString());
        Assert.Equal(id, frame.GetProperty("id").GetInt32());
        Assert.Equal("anthropic", frame.GetProperty("provider").GetString());
        Assert.Equal(code, frame.GetProperty("code").GetString());
    }

    [Fact]
    public async Task Suggestions_ComeAsOneProtectedFinalFromTheMessagesApi()
    {
        await using var standIn = await ChildProgram.MessagesStandIn();
        await using var broker = await Broker(standIn.Url);
        var health = await broker.Get("/healthz");
        Assert.Equal("anthropic", health.GetProperty("provider").GetString());
        Assert.Equal(SuggestionProviderRegistry.Anthropic.DefaultModel, health.GetProperty("model").GetString());
        Assert.Equal("cloud", health.GetProperty("tier").GetString());

        var (session, started) = await Session.Start(broker);
        await using var _ = session;
        Assert.Equal("anthropic", started.GetProperty("engine").GetString());
        Assert.True(started.GetProperty("externalData").GetBoolean());

        await session.Request(1, Printer);
        // This request has no KB chunks, so the local program falls back to "Ask: " plus the last
        // window line, and the test expects that reply back as a fact.
        await session.Request(2, new("hud", "topic", "Other: hi\nUser: what was the Q3 budget?", []));
        var frames = await session.ReceiveAnswers(2);
        Assert.Equal(2, frames.Count);
        // The answers are keyed by request id, so the checks hold whichever of the two requests
        // finishes first.
        var answers = frames.ToDictionary(f => f.GetProperty("id").GetInt32(), f => f.GetProperty("suggestion"));
        Assert.Equal("answer", answers[1].GetProperty("type").GetString());
        Assert.Equal("[Printers] Error E42 means the tray is open.", answers[1].GetProperty("text").GetString());
        Assert.Equal("kb/printers.md", answers[1].GetProperty("source").GetString());
        Assert.Equal("fact", answers[2].GetProperty("type").GetString());
        Assert.Equal("Ask: User: what was the Q3 budget?", answers[2].GetProperty("text").GetString());
    }

    [Fact]
    public async Task PrivacyGate_RefusesPersonalDataAndKeepsTheSession()
    {
        await using var standIn = await ChildProgram.MessagesStandIn();
        await using var broker = await Broker(standIn.Url);
        var (session, _) = await Session.Start(broker);
        await using var __ = session;

        // 0151 234 5678 is eleven digits separated by single spaces, which LongNumber matches.
        // EnsureProtected therefore refuses the request, because anthropic has ExternalData.
        await session.Request(1, Printer with { WindowText = "Other: call me on 0151 234 5678" });
        AssertProviderError(Assert.Single(await session.ReceiveAnswers(1)), 1, "PrivacyGate");
        // The same session then takes a clean request and answers it, which shows the refusal left
        // the session live.
        await session.Request(2, Printer);
        Assert.Equal(2, Assert.Single(await session.ReceiveAnswers(1)).GetProperty("id").GetInt32());
    }

    [Fact]
    public async Task ProviderFailure_IsReportedAndCountedWhileTheSessionStaysLive()
    {
        // FreePort stops its listener before it returns, so nothing is expected to listen at this
        // address and the engine's HTTP call fails.
        await using var broker = await Broker($"http://127.0.0.1:{ChildProgram.FreePort()}");
        var (session, _) = await Session.Start(broker);
        await session.Request(1, Printer);
        AssertProviderError(Assert.Single(await session.ReceiveAnswers(1)), 1, "RequestFailed");
        Assert.Equal(WebSocketCloseStatus.NormalClosure, await session.Close());
        await session.DisposeAsync();

        // The failure lands in the anthropic bucket under the default model, because
        // SOUFFLEUR_MODEL is stripped from the child's environment.
        var counts = ChildProgram.Counts(await broker.MetricsAfterSessions(), "anthropic", SuggestionProviderRegistry.Anthropic.DefaultModel!);
        Assert.Equal(1, counts.GetProperty("provider-error").GetInt64());
    }

    /// <summary>Answers every request the way the given function says, instead of a network.</summary>
    private sealed class Answering(Func<CancellationToken, Task<HttpResponseMessage>> answer) : HttpMessageHandler
    {
        /// <summary>
        /// The request itself is ignored and the function sees only the cancellation token, so a
        /// test can script either a reply or a hang.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) => answer(ct);
    }

    /// <summary>
    /// The base URL is never contacted, because the handler answers every send.
    /// </summary>
    private static ClaudeSuggestionEngine Engine(Func<CancellationToken, Task<HttpResponseMessage>> answer, TimeSpan? timeout = null) =>
        new(new HttpClient(new Answering(answer)), "test-key", "model", "http://localhost", timeout: timeout);

    private static HttpResponseMessage Reply(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Each row is unusable in a different way: an error status despite a valid text block, no text
    /// block at all, blank text, and a body that is not JSON. All four are expected to fail as
    /// RequestFailed.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.InternalServerError, "{\"content\":[{\"type\":\"text\",\"text\":\"Close the tray.\"}]}")]
    [InlineData(HttpStatusCode.OK, "{\"content\":[{\"type\":\"thinking\",\"thinking\":\"hm\"}]}")]
    [InlineData(HttpStatusCode.OK, "{\"content\":[{\"type\":\"text\",\"text\":\"  \"}]}")]
    [InlineData(HttpStatusCode.OK, "not json")]
    public async Task Engine_UnusableRepliesFailTheRequest(HttpStatusCode status, string body)
    {
        var engine = Engine(_ => Task.FromResult(Reply(status, body)));
        var ex = await Assert.ThrowsAsync<ProviderException>(() => engine.SuggestAsync(Printer));
        Assert.Equal(ProviderErrorCode.RequestFailed, ex.Code);
    }

    [Fact]
    public async Task Engine_ASlowReplyTimesOutButTheCallersCancelStaysACancel()
    {
        // This completes only when ct is cancelled. The throw after the delay exists because the
        // compiler needs every path to return or throw.
        async Task<HttpResponseMessage> Never(CancellationToken ct)
        {
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException("unreachable");
        }

        // Here the engine's own 100 ms timeout cancels the wait, and the test expects a
        // ProviderException with the Timeout code.
        var slow = await Assert.ThrowsAsync<ProviderException>(() => Engine(Never, TimeSpan.FromMilliseconds(100)).SuggestAsync(Printer));
        Assert.Equal(ProviderErrorCode.Timeout, slow.Code);

        // Here no engine timeout is set and the caller's token cancels after 100 ms.
        // ThrowsAnyAsync accepts any OperationCanceledException subtype, so the cancel must
        // surface as a cancel and not be wrapped in a ProviderException.
        using var caller = new CancellationTokenSource(TimeSpan.FromMilliseconds(100));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Engine(Never).SuggestAsync(Printer, caller.Token));
    }
}
