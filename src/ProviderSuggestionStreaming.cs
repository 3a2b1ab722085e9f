/*
 * Defines the suggestion engine contracts and the factory that layers wrappers over an engine.
 * From picks a streaming form: the timed mock, a final-only adapter for engines that do not
 * stream, a timing observer around a streaming engine, or the engine itself. It then wraps the
 * result in ProtectedExternalStreamingSuggestionEngine when the provider handles external data.
 * Because protection is applied last, timing observers see the provider's raw items before the
 * protection wrapper consumes them. Provider failures are carried as ProviderException with a
 * ProviderErrorCode.
 */
namespace Souffleur.Backend;

public interface ISuggestionEngine
{
    string Name { get; }
    ProviderRuntime Provider { get; }
    Task<Suggestion> SuggestAsync(
        SuggestionRequest req,
        CancellationToken ct = default);
}

public enum ProviderErrorCode
{
    CredentialMissing = 0,
    NotImplemented = 1,
    PrivacyGate = 2,
    Timeout = 3,
    RequestFailed = 4,
}

/// <summary>A provider failure that the broker reports to the client as a provider-error frame.</summary>
public sealed class ProviderException(string provider, ProviderErrorCode code, string message)
    : Exception(message)
{
    public string Provider { get; } = provider;
    public ProviderErrorCode Code { get; } = code;
}

/// <summary>
/// Incremental suggestion provider contract. Implementations emit
/// deltas from an already reviewed request and finish with exactly
/// one complete, selected suggestion.
/// </summary>
public interface IStreamingSuggestionEngine : ISuggestionEngine
{
    IAsyncEnumerable<SuggestionStreamItem> StreamAsync(
        SuggestionRequest req,
        CancellationToken ct = default);
}

/// <summary>
/// Marks an engine whose deltas come from the provider as it produces them, so their arrival
/// times count as provider first events.
/// </summary>
public interface IGenuineStreamingSuggestionEngine : IStreamingSuggestionEngine
{
}

public interface IProviderTimingObserver
{
    void ProviderStarted();
    void ProviderFirstEvent();
    void ProviderCompleted();
}

/// <summary>
/// Provider wrapper that records only provider-owned milestones
/// through the timing observer.
/// </summary>
internal sealed class ObservedStreamingSuggestionEngine(
    IStreamingSuggestionEngine inner,
    IProviderTimingObserver timing,
    bool genuineProviderStream) : IStreamingSuggestionEngine
{
    public string Name => inner.Name;
    public ProviderRuntime Provider => inner.Provider;
    public Task<Suggestion> SuggestAsync(
        SuggestionRequest req,
        CancellationToken ct = default)
        => inner.SuggestAsync(req, ct);

    public async IAsyncEnumerable<SuggestionStreamItem> StreamAsync(
        SuggestionRequest req,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct = default)
    {
        // Runs on the first MoveNextAsync, because an async iterator body does not start when
        // StreamAsync is called.
        timing.ProviderStarted();

        // ct is passed to the inner StreamAsync rather than to the enumerator, and this wrapper
        // makes no cancellation checks of its own.
        await using var stream = inner.StreamAsync(req, ct)
            .GetAsyncEnumerator(CancellationToken.None);

        while (await stream.MoveNextAsync())
        {
            var item = stream.Current;

            switch (item)
            {
                // Fires for every non-empty delta, not only the first, and only when the inner
                // engine implements IGenuineStreamingSuggestionEngine; empty deltas are not timed.
                case SuggestionDelta delta
                    when !string.IsNullOrEmpty(delta.Delta)
                    && genuineProviderStream:
                    timing.ProviderFirstEvent();
                    break;
                case SuggestionFinal:
                    timing.ProviderCompleted();
                    break;
            }

            // Every item, including ones of other types, is passed through unchanged after any
            // timing call.
            yield return item;
        }
    }
}

internal sealed class TimedMockStreamingSuggestionEngine(
    MockSuggestionEngine inner,
    IProviderTimingObserver timing) : IStreamingSuggestionEngine
{
    public string Name => inner.Name;
    public ProviderRuntime Provider => inner.Provider;
    public Task<Suggestion> SuggestAsync(
        SuggestionRequest req,
        CancellationToken ct = default)
        => inner.SuggestAsync(req, ct);
    public IAsyncEnumerable<SuggestionStreamItem> StreamAsync(
        SuggestionRequest req,
        CancellationToken ct = default)
        => inner.StreamWithTimingAsync(req, timing, ct);
}

public static class SuggestionStreaming
{
    public static IStreamingSuggestionEngine From(
        ISuggestionEngine engine,
        IProviderTimingObserver? timing = null)
    {
        // The checks run in order. A MockSuggestionEngine with a timing observer becomes the timed
        // mock. Any other engine that does not stream gets the final-only adapter, with timing
        // passed on. A streaming engine with timing gets the observer, flagged genuine if it
        // implements the marker interface. Otherwise the streaming engine is used as is. A mock
        // without timing falls through to the later checks.
        IStreamingSuggestionEngine streaming = engine is MockSuggestionEngine mock
            && timing is not null
            ? new TimedMockStreamingSuggestionEngine(mock, timing)
            : engine is not IStreamingSuggestionEngine stream
                ? new FinalOnlyStreamingSuggestionEngine(engine, timing)
                : timing is not null
                    ? new ObservedStreamingSuggestionEngine(
                        stream,
                        timing,
                        stream is IGenuineStreamingSuggestionEngine)
                    : stream;

        // ExternalData alone decides protection, whichever streaming form was chosen above.
        return engine.Provider.ExternalData
            ? new ProtectedExternalStreamingSuggestionEngine(streaming)
            : streaming;
    }
}
