/*
 * Keeps process-wide counters for sessions, suggestions and consents, plus latency statistics per
 * provider/model pair, which Snapshot returns as one object. Record cleans the provider and model
 * names and merges broker and client timings into one named stage map through LatencyStages. Under
 * a single lock it passes that map to a LatencyBucket, which counts outcomes and, for successes
 * only, keeps stage values in StageSamples ring buffers. When SOUFFLEUR_LATENCY_TRACE is "1", each
 * record is also queued to a bounded channel, and one background task writes it to stdout as a
 * JSON line.
 */
using System.Text.Json;
using System.Threading.Channels;

namespace Souffleur.Backend;

/// <summary>Counters exposed by <c>GET /metrics</c>.</summary>
public sealed class Metrics
{
    /// <summary>
    /// Null unless tracing is enabled; Record checks for null before writing to it.
    /// </summary>
    private readonly Channel<LatencyTraceLine>? _trace;
    private long _sessions;
    private long _activeSessions;
    private long _suggestions;
    private long _consents;
    /// <summary>
    /// Counts trace lines that TryWrite refused. FullMode Wait only affects WriteAsync, so TryWrite
    /// returns false once 256 lines are queued instead of blocking the caller.
    /// </summary>
    private long _droppedTraces;

    /// <summary>
    /// Once 16 keys exist, a record for a new key is dropped entirely: it gets no bucket update and
    /// no trace line, because the early return exits Record.
    /// </summary>
    private const int MaxBuckets = 16;
    private readonly object _gate = new();
    private readonly Dictionary<string, LatencyBucket> _buckets = new(StringComparer.Ordinal);
    public Metrics()
    {
        if (Environment.GetEnvironmentVariable("SOUFFLEUR_LATENCY_TRACE") != "1") return;
        _trace = Channel.CreateBounded<LatencyTraceLine>(new BoundedChannelOptions(256)
        {
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });
        // This task is the single reader the channel is configured for, draining lines as they
        // arrive.
        _ = Task.Run(async () =>
        {
            await foreach (var line in _trace.Reader.ReadAllAsync())
                Console.Out.WriteLine("latency-trace " + JsonSerializer.Serialize(line));
        });
    }

    public void SessionStarted()
    {
        Interlocked.Increment(ref _sessions);
        Interlocked.Increment(ref _activeSessions);
    }

    public void SessionEnded()
    {
        Interlocked.Decrement(ref _activeSessions);
    }

    public void Suggested()
    {
        Interlocked.Increment(ref _suggestions);
    }

    public void Consented()
    {
        Interlocked.Increment(ref _consents);
    }

    internal void Record(string provider, string model, string traceId, string status,
        BrokerTimingSnapshot broker, ClientTimingStages? client)
    {
        // Names that fail the check become "custom". For example, an empty model and "gpt 4"
        // (which contains a space) both map to the same bucket. The check also bounds the key
        // length.
        provider = SafeIdentifier(provider);
        model = SafeIdentifier(model);
        var key = provider + "/" + model;
        // The stage map is built outside the lock, so this allocation does not hold up other
        // writers.
        var stages = LatencyStages.From(broker, client);
        lock (_gate)
        {
            if (!_buckets.TryGetValue(key, out var bucket))
            {
                if (_buckets.Count == MaxBuckets) return;
                bucket = new LatencyBucket(provider, model);
                _buckets.Add(key, bucket);
            }
            bucket.Record(status, stages);
        }
        // The trace write happens after the lock is released.
        if (_trace is not null && !_trace.Writer.TryWrite(new(traceId, provider, model, status, stages)))
            Interlocked.Increment(ref _droppedTraces);
    }

    public object Snapshot()
    {
        // Interlocked.Read gives atomic 64-bit reads of the counters. The lock is needed for
        // enumerating the buckets.
        lock (_gate) return new
        {
            sessions = Interlocked.Read(ref _sessions),
            activeSessions = Interlocked.Read(ref _activeSessions),
            suggestions = Interlocked.Read(ref _suggestions),
            consents = Interlocked.Read(ref _consents),
            droppedTraces = Interlocked.Read(ref _droppedTraces),
            latency = _buckets.Values.Select(b => b.Snapshot()).ToArray()
        };
    }

    /// <summary>
    /// Accepts 1 to 64 characters drawn from ASCII letters, digits, '-', '.', ':' and '_'.
    /// </summary>
    private static string SafeIdentifier(string value) =>
        value.Length is > 0 and <= 64 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or ':' or '_')
            ? value
            : "custom";
}

internal sealed record LatencyTraceLine(string TraceId, string Provider, string Model, string Status,
    IReadOnlyDictionary<string, double?> Stages);

/// <summary>
/// Names must list every key that From produces. LatencyBucket builds its samples from Names and
/// then looks them up by From's keys, so a key absent from Names would throw in Record.
/// </summary>
internal static class LatencyStages
{
    internal static IReadOnlyDictionary<string, double?> From(BrokerTimingSnapshot b, ClientTimingStages? c) =>
        new Dictionary<string, double?>(StringComparer.Ordinal)
        {
            ["nativeVadToSttFinalMs"] = c?.NativeVadToSttFinalMs,
            ["triggerToDispatchMs"] = c?.TriggerToDispatchMs,
            ["windowMinimizationMs"] = c?.WindowMinimizationMs,
            ["retrievalProtectionMs"] = c?.RetrievalProtectionMs,
            ["dispatchToFirstFrameMs"] = c?.DispatchToFirstFrameMs,
            ["dispatchToFinalMs"] = c?.DispatchToFinalMs,
            ["triggerToVisibleMs"] = c?.TriggerToVisibleMs,
            ["utteranceEndToVisibleMs"] = c?.UtteranceEndToVisibleMs,
            ["clockUncertaintyMs"] = c?.ClockUncertaintyMs,
            ["brokerQueueMs"] = b.BrokerQueueMs,
            ["brokerToProviderMs"] = b.BrokerToProviderMs,
            ["providerFirstEventMs"] = b.ProviderFirstEventMs,
            ["providerCompletionMs"] = b.ProviderCompletionMs,
            ["providerToFirstReleaseMs"] = b.ProviderToFirstReleaseMs,
            ["providerCompletionToReleaseMs"] = b.ProviderCompletionToReleaseMs,
            ["brokerToFirstReleaseMs"] = b.BrokerToFirstReleaseMs
        };

    internal static readonly string[] Names =
    [
        "nativeVadToSttFinalMs", "triggerToDispatchMs", "windowMinimizationMs", "retrievalProtectionMs",
        "dispatchToFirstFrameMs", "dispatchToFinalMs", "triggerToVisibleMs", "utteranceEndToVisibleMs",
        "clockUncertaintyMs", "brokerQueueMs", "brokerToProviderMs", "providerFirstEventMs",
        "providerCompletionMs", "providerToFirstReleaseMs", "providerCompletionToReleaseMs",
        "brokerToFirstReleaseMs"
    ];
}

internal sealed class LatencyBucket(string provider, string model)
{
    /// <summary>
    /// Any status outside this fixed set is ignored by Record and never counted.
    /// </summary>
    private readonly Dictionary<string, long> _counts = new(StringComparer.Ordinal)
    {
        ["success"] = 0,
        ["timeout"] = 0,
        ["provider-error"] = 0,
        ["cancelled"] = 0,
        ["superseded"] = 0
    };

    private readonly Dictionary<string, StageSamples> _stages = LatencyStages.Names
        .ToDictionary(name => name, _ => new StageSamples(), StringComparer.Ordinal);

    internal void Record(string status, IReadOnlyDictionary<string, double?> stages)
    {
        if (!_counts.ContainsKey(status)) return;
        _counts[status]++;
        // Only successes contribute timings; other statuses only increase their count.
        if (status != "success") return;
        // Null, negative, non-finite and over-600000 ms values are skipped.
        foreach (var (name, value) in stages)
            if (value is { } bounded and >= 0 and <= 600000 && double.IsFinite(bounded))
                _stages[name].Add(bounded);
    }

    /// <summary>
    /// providerFirstEventMs is flagged so that, when it has no samples despite successes, it
    /// reports "not-applicable" instead of "missing".
    /// </summary>
    internal object Snapshot()
    {
        var successes = _counts["success"];
        return new
        {
            provider,
            model,
            counts = new Dictionary<string, long>(_counts),
            stages = _stages.ToDictionary(kv => kv.Key, kv => kv.Value.Snapshot(successes,
                kv.Key == "providerFirstEventMs"), StringComparer.Ordinal)
        };
    }
}

internal sealed class StageSamples
{
    /// <summary>
    /// The buffer holds the latest 512 values, while _total counts every value ever added.
    /// </summary>
    private const int Capacity = 512;
    private readonly double[] _values = new double[Capacity];
    private int _next;
    private int _count;
    private long _total;

    internal void Add(double value)
    {
        _values[_next] = value;
        // After 513 adds, _next is 1, _count stays 512, and slot 0 holds the newest value.
        _next = (_next + 1) % Capacity;
        _count = Math.Min(_count + 1, Capacity);
        _total++;
    }

    internal object Snapshot(long successes, bool finalOnlyPossible)
    {
        // Median and p95 are withheld until the bucket has 20 successes and this stage has 20
        // values in its window.
        if (successes < 20 || _count < 20)
            return new
            {
                sampleCount = _total,
                window = _count,
                median = (double?)null,
                p95 = (double?)null,
                stateReason = _total == 0 && successes > 0
                    ? finalOnlyPossible ? "not-applicable" : "missing"
                    : "insufficient-samples"
            };
        // Take(_count) excludes unfilled slots before the buffer wraps. Ring order does not matter
        // because the values are sorted.
        var ordered = _values.Take(_count).Order().ToArray();
        return new
        {
            sampleCount = _total,
            window = _count,
            median = Percentile(ordered, .5),
            p95 = Percentile(ordered, .95),
            stateReason = (string?)null
        };
    }

    private static double Percentile(double[] values, double percentile)
    {
        // Uses the nearest rank. With 20 values, the median rank is ceil(10)-1 = 9, the tenth
        // smallest. The clamp keeps the index within the array.
        var rank = (int)Math.Ceiling(percentile * values.Length) - 1;
        return values[Math.Clamp(rank, 0, values.Length - 1)];
    }
}
