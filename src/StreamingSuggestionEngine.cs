/*
 * Adapts a non-streaming engine to the streaming interface: StreamAsync awaits one complete
 * suggestion, reports start and completion to the optional timing observer, then yields the full
 * text as a single delta and then the final suggestion. The other members pass straight through to
 * the wrapped engine.
 */
namespace Souffleur.Backend;

public abstract record SuggestionStreamItem;
public sealed record SuggestionDelta(string Delta) : SuggestionStreamItem;
public sealed record SuggestionFinal(Suggestion Suggestion) : SuggestionStreamItem;

public sealed class FinalOnlyStreamingSuggestionEngine : IStreamingSuggestionEngine
{
    private readonly ISuggestionEngine _inner;
    private readonly IProviderTimingObserver? _timing;
    public FinalOnlyStreamingSuggestionEngine(ISuggestionEngine inner, IProviderTimingObserver? timing = null) { _inner = inner; _timing = timing; }
    public string Name => _inner.Name;
    public ProviderRuntime Provider => _inner.Provider;
    public Task<Suggestion> SuggestAsync(SuggestionRequest req, CancellationToken ct = default) => _inner.SuggestAsync(req, ct);
    public async IAsyncEnumerable<SuggestionStreamItem> StreamAsync(SuggestionRequest req, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        _timing?.ProviderStarted();
        var suggestion = await _inner.SuggestAsync(req, ct);
        // If cancellation arrives after the inner call returns, completion is not reported and
        // nothing is yielded.
        ct.ThrowIfCancellationRequested();
        _timing?.ProviderCompleted();
        yield return new SuggestionDelta(suggestion.Text);
        yield return new SuggestionFinal(suggestion);
    }
}
