/*
 * Records when each stage of one suggestion request happens and turns those marks into millisecond
 * durations. The receive time is taken at construction and the observer methods stamp later
 * stages. Snapshot may be read at any point and leaves unreached stages as null.
 */
using System.Diagnostics;
using System.Text.Json.Serialization;

namespace Souffleur.Backend;

internal sealed record BrokerTimingSnapshot(
    double? BrokerQueueMs,
    double? BrokerToProviderMs,
    double? ProviderFirstEventMs,
    double? ProviderCompletionMs,
    double? ProviderToFirstReleaseMs,
    double? ProviderCompletionToReleaseMs,
    double? BrokerToFirstReleaseMs);

internal sealed class RequestTiming : IProviderTimingObserver
{
    private readonly long _received = Stopwatch.GetTimestamp();
    private long _brokerStarted, _providerStarted, _providerFirstEvent, _providerCompleted, _firstRelease;

    public void BrokerStarted() => Mark(ref _brokerStarted);
    public void ProviderStarted() => Mark(ref _providerStarted);
    public void ProviderFirstEvent() => Mark(ref _providerFirstEvent);
    public void ProviderCompleted() => Mark(ref _providerCompleted);
    public void PrivacyClearedRelease() => Mark(ref _firstRelease);

    public BrokerTimingSnapshot Snapshot()
    {
        var broker = Volatile.Read(ref _brokerStarted);
        var provider = Volatile.Read(ref _providerStarted);
        var first = Volatile.Read(ref _providerFirstEvent);
        var completed = Volatile.Read(ref _providerCompleted);
        var release = Volatile.Read(ref _firstRelease);
        return new BrokerTimingSnapshot(
            Elapsed(_received, broker), Elapsed(broker, provider), Elapsed(provider, first),
            Elapsed(provider, completed), Elapsed(provider, release), Elapsed(completed, release),
            Elapsed(broker, release));
    }

    /// <summary>
    /// Only the first call stamps a field, because the compare-exchange writes only while the field
    /// still holds zero, so repeated or concurrent calls keep the earliest time.
    /// </summary>
    private static void Mark(ref long target) => Interlocked.CompareExchange(ref target, Stopwatch.GetTimestamp(), 0);

    private static double? Elapsed(long start, long end)
    {
        // An unset start, or an end not yet stamped (zero, so below start), gives null instead of
        // a negative duration.
        if (start == 0 || end < start) return null;
        return Stopwatch.GetElapsedTime(start, end).TotalMilliseconds;
    }
}
