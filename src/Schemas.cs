namespace Souffleur.Backend;

/// <summary>A knowledge-base chunk attached to a suggestion request.</summary>
public record KbChunk(string Text, string Source, string? SourceLabel = null);

/// <summary>Body of <c>POST /v1/suggest</c>. The backend holds no KB of
/// its own, so chunks travel per request (they never leave the device;
/// they go to the provider only after the consent ack).</summary>
public record SuggestionRequest(string Playbook, string TriggerType, string WindowText, KbChunk[] KbChunks);

/// <summary>A response to display in the right panel.</summary>
public record Suggestion(string Type, string Text, string Source, int TtlMs);
