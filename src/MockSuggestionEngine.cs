using System.Text.RegularExpressions;

namespace Souffleur.Backend;

public sealed class MockSuggestionEngine : IStreamingSuggestionEngine
{
    private const int MaxIncrementalChunks = 5;
    private static readonly TimeSpan DeltaInterval = TimeSpan.FromMilliseconds(75);
    private const int HudMaxChars = 240;

    public string Name => Provider.Id;
    public ProviderRuntime Provider { get; } = new(SuggestionProviderRegistry.Mock, SuggestionProviderRegistry.Mock.DefaultModel, SuggestionProviderRegistry.Mock.Tier);

    public Task<Suggestion> SuggestAsync(SuggestionRequest req, CancellationToken ct = default)
    {
        var top = req.KbChunks.FirstOrDefault();

        // The Mode design contract: HUD is terse and display-ready (fact cards);
        // Support answers the customer's question.
        if (req.Playbook == "hud")
        {
            var hudCard = top is not null
                ? new Suggestion("fact", SourceTag(top) + Clamp(FirstSentences(top.Text, 2), HudMaxChars), top.Source, 20000)
                : new Suggestion("fact", "Nothing in the second brain about that yet.", null, 20000);
            return Task.FromResult(hudCard);
        }
        if (req.Playbook == "support")
        {
            var answer = top is not null
                ? new Suggestion("answer", SourceTag(top) + FirstSentences(top.Text, 2), top.Source, 20000)
                : new Suggestion("question", "No KB match — ask the customer for the exact error message and what they tried last.", null, 20000);
            return Task.FromResult(answer);
        }

        // Trigger type only matters outside the hud and support playbooks, which return earlier.
        var type = req.TriggerType switch
        {
            "commitment" => "action",
            "question" => "question",
            _ => "fact"
        };

        // Splitting never yields an empty array, so LastOrDefault only returns the final line,
        // which may be empty when the window ends in a newline.
        var lastLine = req.WindowText.Split('\n').LastOrDefault() ?? req.WindowText;
        if (type == "action")
        {
            // Action items are first-class output: surface them explicitly.
            var actionText = "Action item: " + FirstSentences(StripSpeaker(lastLine), 1);
            return Task.FromResult(new Suggestion(type, actionText, null, 20000));
        }

        if (top is not null)
        {
            return Task.FromResult(new Suggestion(type, SourceTag(top) + FirstSentences(top.Text, 2), top.Source, 20000));
        }

        return Task.FromResult(new Suggestion(type, "Note for the minutes: " + FirstSentences(StripSpeaker(lastLine), 1), null, 20000));
    }

    /// <summary>Word-boundary cut for the HUD.</summary>
    internal static string Clamp(string text, int max = HudMaxChars)
    {
        if (text.Length <= max) return text;
        var cut = text[..max];
        var space = cut.LastIndexOf(' ');
        // Cut at the last space only when it lies past 60% of the limit; with max 240 that means
        // beyond 144, otherwise the hard cut is kept so the card is not shrunk too far.
        return (space > max * 0.6 ? cut[..space] : cut).TrimEnd() + "…";
    }

    /// <summary>KB grounding badge for the presenter's HUD, taken from the chunk's source label.</summary>
    internal static string SourceTag(KbChunk chunk)
    {
        // A missing label yields no badge rather than empty brackets.
        if (!string.IsNullOrEmpty(chunk.SourceLabel)) return "[" + chunk.SourceLabel + "] ";
        return "";
    }

    /// <summary>
    /// Only a leading "User:" or "Other:" prefix is removed; any other speaker label stays in the
    /// text.
    /// </summary>
    private static string StripSpeaker(string line) => Regex.Replace(line, @"^(User|Other):\s*", "");

    /// <summary>First n sentences of meaningful notes; pure, exposed for tests.</summary>
    public static string FirstSentences(string text, int n)
    {
        // Drop markdown heading lines; only the content counts as sentences.
        var content = string.Join(' ', text.Split('\n').Where(l => !l.TrimStart().StartsWith('#')));
        content = Regex.Replace(content, @"\s+", " ").Trim();
        // Splits after terminal punctuation followed by whitespace, so abbreviations such as "e.g.
        // x" also count as a sentence break.
        var sentences = Regex.Split(content, @"(?<=[.!?])\s+");
        return string.Join(' ', sentences.Take(n)).Trim();
    }

    public IAsyncEnumerable<SuggestionStreamItem> StreamAsync(SuggestionRequest req, CancellationToken ct = default) =>
        StreamWithTimingAsync(req, null, ct);

    internal async IAsyncEnumerable<SuggestionStreamItem> StreamWithTimingAsync(
        SuggestionRequest req,
        IProviderTimingObserver? timing,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        // Deterministic local stand-in: the text is known up front and released in paced chunks.
        timing?.ProviderStarted();
        var suggestion = await SuggestAsync(req, ct);
        // The delegate returns a completed task, so cancellation is checked here before any delta
        // is emitted.
        ct.ThrowIfCancellationRequested();
        timing?.ProviderCompleted();
        // Empty text still yields one empty delta before the final event.
        if (suggestion.Text.Length == 0)
        {
            yield return new SuggestionDelta("");
        }

        var position = 0;
        for (var chunkIndex = 0; position < suggestion.Text.Length; chunkIndex++)
        {
            ct.ThrowIfCancellationRequested();

            // The first chunks reveal up to twenty-four characters each, paced by DeltaInterval;
            // the remainder follows in a single chunk.
            var remaining = suggestion.Text.Length - position;
            // Chunks 0 to 4 carry at most 24 characters; from chunk 5 on the rest goes out at
            // once, so a 200-character text arrives as 24,24,24,24,24,80.
            var count = chunkIndex < MaxIncrementalChunks ? Math.Min(24, remaining) : remaining;
            yield return new SuggestionDelta(suggestion.Text.Substring(position, count));
            position += count;
            // No delay after the last piece or after the fifth paced chunk, so the remainder
            // follows immediately and a finished text never waits 75 ms.
            if (position >= suggestion.Text.Length || chunkIndex >= MaxIncrementalChunks - 1) continue;

            await Task.Delay(DeltaInterval, ct);
        }
        yield return new SuggestionFinal(suggestion);
    }
}
