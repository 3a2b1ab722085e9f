/*
 * Wraps another streaming engine so that callers only ever receive one checked final suggestion.
 * StreamAsync drains the inner stream and discards deltas while counting their characters. It
 * fails on oversize output, on unknown items or on anything after the final, and only then yields
 * a single SuggestionFinal. SuggestAsync and StreamAsync both pass the completed suggestion
 * through Protect, which checks its length, text and type, redacts the text and drops any source
 * not found in the request. Every rejection is the same ProviderException from OutputFailed.
 */
namespace Souffleur.Backend;

/// <summary>
/// Protects the actual provider boundary for incremental external
/// transport. Provider-specific adapters may expose raw transport events
/// to this wrapper but must do so only after the existing provider
/// acquisition, privacy and evidence gates have run. The wrapper then
/// withholds all deltas until a bounded complete suggestion has passed the
/// same server evidence/redaction checks as ordinary emergency output.
/// </summary>
public sealed class ProtectedExternalStreamingSuggestionEngine(
    IStreamingSuggestionEngine inner) : IStreamingSuggestionEngine
{
    /// <summary>
    /// Caps both the summed delta length while streaming and the final text length; 16 * 1024 is
    /// 16384 characters.
    /// </summary>
    private const int MaxBufferedChars = 16 * 1024;
    /// <summary>
    /// Uses ordinal comparison, so a type such as "Answer" is rejected.
    /// </summary>
    private static readonly IReadOnlySet<string> AllowedTypes =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "answer",
            "warning",
            "question",
            "fact",
            "action",
        };

    public string Name => inner.Name;
    public ProviderRuntime Provider => inner.Provider;

    public async Task<Suggestion> SuggestAsync(
        SuggestionRequest req,
        CancellationToken ct = default)
    {
        var suggestion = await inner.SuggestAsync(req, ct);
        return Protect(req, suggestion);
    }

    public async IAsyncEnumerable<SuggestionStreamItem> StreamAsync(
        SuggestionRequest req,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken ct = default)
    {
        Suggestion? finalSuggestion = null;
        var emittedCharacters = 0;

        // The token reaches the inner stream through StreamAsync, while the enumerator itself gets
        // none; this wrapper instead checks ct after each item and once more after the loop.
        await using (var stream = inner.StreamAsync(req, ct)
            .GetAsyncEnumerator(CancellationToken.None))
        {
            while (await stream.MoveNextAsync())
            {
                var item = stream.Current;
                ct.ThrowIfCancellationRequested();

                // Any item that follows a final is rejected, so the accepted stream holds one
                // final and it comes last.
                if (finalSuggestion is not null)
                {
                    throw OutputFailed();
                }

                switch (item)
                {
                    case SuggestionDelta delta:
                        // Deltas are never forwarded; only their lengths are summed. For example,
                        // deltas of 16000 and 400 characters total 16400 and fail.
                        emittedCharacters += delta.Delta.Length;
                        if (emittedCharacters > MaxBufferedChars)
                        {
                            throw OutputFailed();
                        }
                        break;
                    case SuggestionFinal final:
                        finalSuggestion = final.Suggestion;
                        break;
                    default:
                        throw OutputFailed();
                }
            }
        }

        ct.ThrowIfCancellationRequested();
        if (finalSuggestion is null)
        {
            throw OutputFailed();
        }
        // The enumerator has already been disposed here, so nothing is yielded until the inner
        // stream has fully ended.
        yield return new SuggestionFinal(Protect(req, finalSuggestion));
    }

    private Suggestion Protect(
        SuggestionRequest req,
        Suggestion suggestion)
    {
        if (string.IsNullOrWhiteSpace(suggestion.Text)
            || suggestion.Text.Length > MaxBufferedChars
            || !AllowedTypes.Contains(suggestion.Type))
        {
            throw OutputFailed();
        }

        // The source is kept only when some chunk in req.KbChunks has an equal Source; otherwise
        // it becomes null.
        var source = suggestion.Source is not null
            && req.KbChunks.Any(chunk => chunk.Source == suggestion.Source)
                ? suggestion.Source
                : null;

        return suggestion with
        {
            Text = ProviderTextProtection.Redact(suggestion.Text),
            Source = source,
        };
    }

    private ProviderException OutputFailed() => new(
        Provider.Id,
        ProviderErrorCode.RequestFailed,
        "The selected provider returned an unusable suggestion. "
        + "The session is still live; the next suggestion will retry.");
}
