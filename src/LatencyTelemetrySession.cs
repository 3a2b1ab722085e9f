using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace Souffleur.Backend;

/// <summary>
/// Per-meeting latency instrumentation. Server stages are read from the request's timing; client
/// receipts arrive on the same socket and join on the correlation id (wire "traceId").
///
/// A trace completes only when the server has its result AND the client receipt has arrived. A
/// trace whose receipt never comes is finalised without one: after 30 s once the next request
/// starts, oldest first when the pending set is full, and on session end.
/// </summary>
internal sealed class LatencyTelemetrySession
{
    private const int Capacity = 128;

    private readonly Metrics _metrics;
    private readonly string _provider;
    private readonly string _model;
    private readonly object _gate = new();
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    private readonly LinkedList<string> _order = new();

    public LatencyTelemetrySession(Metrics metrics, string provider, string model)
    {
        _metrics = metrics;
        _provider = provider;
        _model = model;
    }

    internal void Start(string traceId, RequestTiming timing)
    {
        lock (_gate)
        {
            // Stale traces are pruned only when a new one starts, so a quiet session keeps them
            // until the next request or Flush.
            Prune();
            // A reused correlation id keeps the first trace; the second request then shares that
            // trace's timing record.
            if (_pending.ContainsKey(traceId))
                return;
            // pathological client: finalise the oldest without a receipt rather than grow
            while (_pending.Count >= Capacity && _order.First is { } oldest)
            {
                _order.RemoveFirst();
                if (_pending.Remove(oldest.Value, out var orphan))
                    Finish(oldest.Value, orphan, "cancelled");
            }
            var node = _order.AddLast(traceId);
            _pending.Add(traceId, new Pending(timing, Stopwatch.GetTimestamp(), node));
        }
    }

    internal void Complete(string traceId, string serverStatus)
    {
        lock (_gate)
        {
            if (!_pending.TryGetValue(traceId, out var pending))
                return;
            pending.ServerStatus = serverStatus;
            if (pending.Receipt is not null)
            {
                _pending.Remove(traceId);
                _order.Remove(pending.Node);
                Finish(traceId, pending, FinalStatus(pending));
            }
            // otherwise the receipt's arrival (or Flush / expiry) finishes it
        }
    }

    /// <summary>The client's receipt: joined by correlation id, it closes the trace once the server status is known.</summary>
    internal void Receipt(string? traceId, string? status, ClientTimingStages? stages)
    {
        // The receipt's trace id is normalised to the same lowercase "N" form the server uses as
        // key, so differing case still joins.
        if (!Guid.TryParseExact(traceId, "N", out var parsed) || !ValidStatus(status) || !ValidStages(stages))
            return;
        traceId = parsed.ToString("N");
        lock (_gate)
        {
            // A second receipt for the same trace is ignored; the first one wins.
            if (!_pending.TryGetValue(traceId, out var pending) || pending.Receipt is not null)
                return;
            pending.Receipt = new ClientTimingReceipt(status, stages);
            if (pending.ServerStatus is not null)
            {
                _pending.Remove(traceId);
                _order.Remove(pending.Node);
                Finish(traceId, pending, FinalStatus(pending));
            }
        }
    }

    /// <summary>Finalise every trace and drop its server timing. Called once on session end.</summary>
    internal void Flush()
    {
        lock (_gate)
        {
            foreach (var (traceId, pending) in _pending)
                Finish(traceId, pending, FinalStatus(pending));
            _pending.Clear();
            _order.Clear();
        }
    }

    private void Prune()
    {
        while (_order.First is { } node)
        {
            // Every node in the order list has a matching pending entry, so the indexer cannot
            // miss.
            var (traceId, pending) = (node.Value, _pending[node.Value]);
            // Traces are ordered by start time, so the first one younger than 30 s ends the scan.
            if (Stopwatch.GetElapsedTime(pending.CreatedAt).TotalSeconds < 30)
                break;
            _order.RemoveFirst();
            _pending.Remove(traceId);
            Finish(traceId, pending, FinalStatus(pending));
        }
    }

    private void Finish(string traceId, Pending pending, string status) =>
        _metrics.Record(_provider, _model, traceId, status, pending.Timing.Snapshot(), pending.Receipt?.Stages);

    private static string FinalStatus(Pending pending)
    {
        string? server = pending.ServerStatus;
        string? client = pending.Receipt?.Status;
        // A server provider error outranks everything; explicit client outcomes come next;
        // anything unrecognised counts as cancelled.
        if (server == "provider-error")
            return "provider-error";
        if (client is "timeout" or "superseded" or "cancelled")
            return client;
        if (server == "cancelled")
            return "cancelled";
        if (client == "provider-error")
            return "provider-error";
        return server == "success" ? "success" : "cancelled";
    }

    private static bool ValidStatus(string? value) => value is "success" or "timeout" or "provider-error" or "cancelled" or "superseded";

    private static bool ValidStages(ClientTimingStages? stages)
    {
        if (stages is null)
            return false;
        double?[] values =
        [
            stages.NativeVadToSttFinalMs,
            stages.TriggerToDispatchMs,
            stages.WindowMinimizationMs,
            stages.RetrievalProtectionMs,
            stages.DispatchToFirstFrameMs,
            stages.DispatchToFinalMs,
            stages.TriggerToVisibleMs,
            stages.UtteranceEndToVisibleMs,
            stages.ClockUncertaintyMs,
        ];
        // Absent stages are allowed; present ones must be finite and within 0 to 600000 ms, or the
        // whole receipt is dropped.
        return values.All(static v => v is not { } number || (double.IsFinite(number) && number is >= 0 and <= 600_000));
    }

    private sealed class Pending(RequestTiming timing, long createdAt, LinkedListNode<string> node)
    {
        internal RequestTiming Timing { get; } = timing;

        /// <summary>Monotonic (Stopwatch) birth time; the receipt grace period runs against it, never wall clock.</summary>
        internal long CreatedAt { get; } = createdAt;
        internal LinkedListNode<string> Node { get; } = node;
        internal string? ServerStatus { get; set; }
        internal ClientTimingReceipt? Receipt { get; set; }
    }
}
