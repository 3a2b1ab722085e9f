/*
 * Checks the broker's rules in-process, without a child program. Telemetry tests show how a
 * trace's final status is settled from the server's completion and the client's receipt, and when
 * stage percentiles are reported. Further tests show what the protected wrapper lets out of an
 * external provider's stream, how text is redacted, and how the privacy gate works. The rest cover
 * the mock engine's pacing and clamping and the parsing of the ready line and the parent id.
 * Telemetry tests each use a fresh Metrics and a new Guid trace id.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using Xunit;

namespace Souffleur.Backend.Tests;

/// <summary>The rules that the broker's jobs rest on, called in-process.</summary>
public class RuleTests
{
    /// <summary>
    /// A receipt with every stage absent.
    /// </summary>
    private static readonly ClientTimingStages NoStages = new(null, null, null, null, null, null, null, null, null);
    private static readonly SuggestionRequest Printer = new("support", "question", "Other: my printer says E42",
        [new KbChunk("Error E42 means the tray is open.", "kb/printers.md", "Printers")]);

    /// <summary>
    /// Each test's Metrics holds only one provider/model bucket, so the first latency entry is the
    /// one being checked.
    /// </summary>
    private static JsonElement Counts(Metrics metrics) =>
        JsonSerializer.SerializeToElement(metrics.Snapshot()).GetProperty("latency")[0].GetProperty("counts");

    /// <summary>
    /// Each row is a server status, a client receipt status and the expected result. Provider-error
    /// wins from either side, and a client timeout overrides a server success. A server cancel
    /// beats a client success, and with no receipt the server's status stands.
    /// </summary>
    [Theory]
    [InlineData("provider-error", "success", "provider-error")]
    [InlineData("success", "timeout", "timeout")]
    [InlineData("cancelled", "success", "cancelled")]
    [InlineData("success", "provider-error", "provider-error")]
    [InlineData("success", "success", "success")]
    [InlineData("success", null, "success")]
    [InlineData("cancelled", null, "cancelled")]
    public void Telemetry_FinalStatusFollowsThePrecedenceOfServerAndClient(string server, string? client, string expected)
    {
        var metrics = new Metrics();
        var telemetry = new LatencyTelemetrySession(metrics, "mock", "none");
        var trace = Guid.NewGuid().ToString("N");
        telemetry.Start(trace, new RequestTiming());
        // The receipt arrives before Complete, and the trace is only counted after Flush.
        if (client is not null) telemetry.Receipt(trace, client, NoStages);
        telemetry.Complete(trace, server);
        telemetry.Flush();
        Assert.Equal(1, Counts(metrics).GetProperty(expected).GetInt64());
    }

    /// <summary>
    /// A well-formed receipt names the trace, ignoring case, and uses a known status. Its stages
    /// object must hold a triggerToVisibleMs that is non-negative and not NaN. Each failing row
    /// breaks exactly one of these rules.
    /// </summary>
    [Theory]
    [InlineData("trace", "success", 120.0, true)]
    [InlineData("not-a-trace-id", "success", 120.0, false)]
    [InlineData("trace", "done", 120.0, false)]
    [InlineData("trace", "success", -1.0, false)]
    [InlineData("trace", "success", double.NaN, false)]
    [InlineData("trace", "success", null, false)]
    public void Telemetry_OnlyAWellFormedReceiptClosesTheTrace(string traceId, string status, double? stage, bool closes)
    {
        var metrics = new Metrics();
        var telemetry = new LatencyTelemetrySession(metrics, "mock", "none");
        var trace = Guid.NewGuid().ToString("N");
        telemetry.Start(trace, new RequestTiming());
        telemetry.Complete(trace, "success");
        var stages = stage is null ? null : NoStages with { TriggerToVisibleMs = stage };
        // Upper-casing the real id checks that trace ids match regardless of case.
        telemetry.Receipt(traceId == "trace" ? trace.ToUpperInvariant() : traceId, status, stages);
        telemetry.Receipt(trace, "timeout", NoStages);
        // A closed trace is not counted again by a second receipt; an open one takes the second.
        Assert.Equal(closes ? "success" : "timeout",
            Counts(metrics).EnumerateObject().Single(count => count.Value.GetInt64() == 1).Name);
    }

    [Fact]
    public void StageSamples_ReportPercentilesOnlyFromTwentySuccesses()
    {
        var samples = new StageSamples();
        // The values are 1 to 40. The expected median 20 and p95 38 are the 20th and 38th sorted
        // values, that is, 50% and 95% of 40.
        for (var value = 1; value <= 40; value++) samples.Add(value);
        var ready = JsonSerializer.SerializeToElement(samples.Snapshot(40, false));
        Assert.Equal(20, ready.GetProperty("median").GetDouble());
        Assert.Equal(38, ready.GetProperty("p95").GetDouble());
        // With 19 as the first argument, one short of twenty, no median is reported and the reason
        // is given instead.
        var early = JsonSerializer.SerializeToElement(samples.Snapshot(19, false));
        Assert.Equal(JsonValueKind.Null, early.GetProperty("median").ValueKind);
        Assert.Equal("insufficient-samples", early.GetProperty("stateReason").GetString());
        // An empty sample set reports "missing", or "not-applicable" when the second argument is
        // true.
        Assert.Equal("missing", JsonSerializer.SerializeToElement(new StageSamples().Snapshot(20, false)).GetProperty("stateReason").GetString());
        Assert.Equal("not-applicable", JsonSerializer.SerializeToElement(new StageSamples().Snapshot(20, true)).GetProperty("stateReason").GetString());
    }

    /// <summary>
    /// A stream item type that the protected wrapper does not recognise.
    /// </summary>
    private sealed record UnknownItem : SuggestionStreamItem;

    /// <summary>An external provider's raw stream, as the protected wrapper receives it.</summary>
    private sealed class ScriptedExternal(params SuggestionStreamItem[] items) : IStreamingSuggestionEngine
    {
        public string Name => Provider.Id;
        /// <summary>
        /// An anthropic runtime, so ExternalData is true and the wrapper's protection is in force.
        /// </summary>
        public ProviderRuntime Provider { get; } = new(SuggestionProviderRegistry.Anthropic, "model", "cloud");
        /// <summary>
        /// The wrapper uses only StreamAsync in these tests.
        /// </summary>
        public Task<Suggestion> SuggestAsync(SuggestionRequest req, CancellationToken ct = default) => throw new NotSupportedException();
        /// <summary>
        /// [EnumeratorCancellation] lets a token given through WithCancellation reach ct.
        /// </summary>
        public async IAsyncEnumerable<SuggestionStreamItem> StreamAsync(SuggestionRequest req, [EnumeratorCancellation] CancellationToken ct = default)
        {
            foreach (var item in items)
            {
                // Yielding before each item makes every item arrive asynchronously rather than all
                // at once.
                await Task.Yield();
                yield return item;
            }
        }
    }

    /// <summary>
    /// Runs the scripted items through ProtectedExternalStreamingSuggestionEngine for the Printer
    /// request. It returns what the wrapper released, or lets the wrapper's exception propagate.
    /// </summary>
    private static async Task<List<SuggestionStreamItem>> Protected(params SuggestionStreamItem[] items)
    {
        var released = new List<SuggestionStreamItem>();
        await foreach (var item in new ProtectedExternalStreamingSuggestionEngine(new ScriptedExternal(items)).StreamAsync(Printer))
            released.Add(item);
        return released;
    }

    [Fact]
    public async Task Protected_ReleasesOnlyARedactedFinalWithAKnownSource()
    {
        // The deltas are withheld and only the final comes out, redacted by
        // ProviderTextProtection. Its source is cleared because kb/other.md is not among the
        // request's chunk sources, which hold only kb/printers.md.
        var released = await Protected(
            new SuggestionDelta("Call 555-123-4567 "),
            new SuggestionDelta("or mail help@example.com"),
            new SuggestionFinal(new Suggestion("answer", "Call 555-123-4567 or mail help@example.com", "kb/other.md", 20000)));
        var final = Assert.IsType<SuggestionFinal>(Assert.Single(released));
        Assert.Equal(new Suggestion("answer", "Call [number] or mail [email]", null!, 20000), final.Suggestion);
    }

    [Theory]
    [InlineData("second final")]
    [InlineData("unknown item")]
    [InlineData("deltas over the limit")]
    [InlineData("final over the limit")]
    [InlineData("no final")]
    [InlineData("unknown type")]
    [InlineData("blank text")]
    public async Task Protected_FailsAnUnusableStream(string fault)
    {
        var good = new SuggestionFinal(new Suggestion("answer", "Close the tray.", "kb/printers.md", 20000));
        // 16384 characters of deltas plus one more crosses the limit, and so does a single final
        // of 16385 characters. The other rows send two finals, an unknown item, no final at all,
        // an unknown suggestion type, or blank text.
        SuggestionStreamItem[] items = fault switch
        {
            "second final" => [good, good],
            "unknown item" => [new UnknownItem(), good],
            "deltas over the limit" => [new SuggestionDelta(new string('a', 16384)), new SuggestionDelta("a"), good],
            "final over the limit" => [new SuggestionFinal(good.Suggestion with { Text = new string('a', 16385) })],
            "no final" => [new SuggestionDelta("Close the tray.")],
            "unknown type" => [new SuggestionFinal(good.Suggestion with { Type = "joke" })],
            _ => [new SuggestionFinal(good.Suggestion with { Text = "  " })],
        };
        var ex = await Assert.ThrowsAsync<ProviderException>(() => Protected(items));
        Assert.Equal(ProviderErrorCode.RequestFailed, ex.Code);
        // The error names the wrapped provider's id.
        Assert.Equal("anthropic", ex.Provider);
    }

    /// <summary>
    /// "1 555-123-4567" is one run of eleven digits joined by single spaces and hyphens, so only
    /// the plus sign stays. "123456" has six digits, one too few to match. In "room 12  34 567" the
    /// double space splits the digits into runs of two and five.
    /// </summary>
    [Theory]
    [InlineData("mail jane.doe@example.co.uk now", "mail [email] now")]
    [InlineData("call +1 555-123-4567", "call +[number]")]
    [InlineData("order 123456 ships", "order 123456 ships")]
    [InlineData("room 12  34 567", "room 12  34 567")]
    public void Redact_MasksAddressesAndLongDigitRuns(string text, string expected) =>
        Assert.Equal(expected, ProviderTextProtection.Redact(text));

    [Theory]
    [InlineData("User: write to jane@example.com", "Tray notes.", true)]
    [InlineData("User: my printer says E42", "Hotline 0800 123 4567.", true)]
    [InlineData("User: my printer says E42", "Tray notes.", false)]
    public void EnsureProtected_StopsPersonalDataBeforeAnExternalProvider(string window, string kb, bool refused)
    {
        var request = new SuggestionRequest("support", "question", window, [new KbChunk(kb, "kb/printers.md")]);
        // The mock provider has no external data, so EnsureProtected returns without checking
        // anything and nothing is thrown.
        var mock = new MockSuggestionEngine().Provider;
        ProviderEgressPolicy.EnsureProtected(request, mock);
        var anthropic = new ProviderRuntime(SuggestionProviderRegistry.Anthropic, "model", "cloud");
        // The test expects SuggestionPrompts.Build to apply the privacy gate for an external
        // provider. It should throw PrivacyGate with the provider id whenever Redact would change
        // the window or a chunk.
        var ex = Record.Exception(() => SuggestionPrompts.Build(request, anthropic));
        // Together with the next check, this means a refused case throws exactly the gate error
        // and an allowed case throws nothing.
        Assert.Equal(refused, ex is ProviderException { Code: ProviderErrorCode.PrivacyGate, Provider: "anthropic" });
        Assert.Equal(refused, ex is not null);
    }

    [Fact]
    public async Task Mock_ReleasesFivePacedChunksThenTheRest()
    {
        // 177 letters plus a full stop make 178 characters. With the 22-character prefix "Note for
        // the minutes: " the text comes to 200, which the expected deltas split into five of 24
        // and a final 80.
        var sentence = new string('a', 177) + ".";
        var request = new SuggestionRequest("manager", "statement", "User: " + sentence, []);
        var items = new List<SuggestionStreamItem>();
        await foreach (var item in new MockSuggestionEngine().StreamAsync(request)) items.Add(item);
        Assert.Equal([24, 24, 24, 24, 24, 80], items.OfType<SuggestionDelta>().Select(d => d.Delta.Length));
        Assert.Equal("Note for the minutes: " + sentence, Assert.IsType<SuggestionFinal>(items[^1]).Suggestion.Text);
    }

    /// <summary>
    /// The limit is 10. In "aaaa bbbb cccc" the last space within reach sits after nine characters,
    /// past 60% of 10, so the cut falls there. In "aa bbbbbbbbbbbb" the only space comes after two
    /// characters, so all ten are kept. An ellipsis marks either cut.
    /// </summary>
    [Theory]
    [InlineData("short", "short")]
    [InlineData("aaaa bbbb cccc", "aaaa bbbb…")]
    [InlineData("aa bbbbbbbbbbbb", "aa bbbbbbb…")]
    public void Mock_ClampCutsAtAWordOnlyPastSixtyPercent(string text, string expected) =>
        Assert.Equal(expected, MockSuggestionEngine.Clamp(text, 10));

    [Fact]
    public void LocalBroker_ReadyLinePrefersLoopback()
    {
        Assert.Equal("SOUFFLEUR_BROKER_READY http://[::1]:6", LocalBroker.ReadyLine(["http://0.0.0.0:5", " http://[::1]:6 "]));
        // Empty entries are skipped, and a non-loopback address is used when it is the only one
        // left.
        Assert.Equal("SOUFFLEUR_BROKER_READY http://host:5", LocalBroker.ReadyLine(["", "http://host:5"]));
        // With no addresses there is no ready line.
        Assert.Null(LocalBroker.ReadyLine(null));
    }

    /// <summary>
    /// Only plain positive decimal digits count, with surrounding spaces allowed. Zero, a sign, hex
    /// and empty input all give null.
    /// </summary>
    [Theory]
    [InlineData("4312", 4312)]
    [InlineData(" 42 ", 42)]
    [InlineData("0", null)]
    [InlineData("-5", null)]
    [InlineData("+7", null)]
    [InlineData("0x10", null)]
    [InlineData("", null)]
    public void LocalBroker_ParentPidTakesOnlyPlainPositiveDigits(string raw, int? expected) =>
        Assert.Equal(expected, LocalBroker.ParentPid(raw));
}
