namespace Souffleur.Backend;

public sealed record SuggestionPrompt(string System, string User);

/// <summary>
/// Single source of truth for the system/user prompt, shared by every engine.
/// Each provider then shapes its own wire format but cannot disagree about what
/// is being asked.
/// </summary>
public static class SuggestionPrompts
{
    public static SuggestionPrompt Build(SuggestionRequest request, ProviderRuntime provider)
    {
        // The egress check runs before any prompt text exists, so a request that fails it never
        // gets a prompt built for it.
        ProviderEgressPolicy.EnsureProtected(request, provider);

        // Any playbook other than "support" or "hud", including null, gets the meeting prompt.
        var system = request.Playbook switch
        {
            "support" => "You are a silent support co-pilot. Given a short redacted call snippet and KB excerpts, output ONE concise line. No preamble.",
            "hud" => "You are a silent personal head-up display over the user's own notes. A known topic was just mentioned; given the excerpts, output ONE short line stating the single most useful fact about it. No preamble, no advice, no invention.",
            _ => "You are a silent meeting co-pilot for a manager. Output ONE concise line: an action item, an open question, or a fact. No preamble."
        };
        // KB labels are one-based in list order, so the third chunk reads "[KB 3] (source)".
        var chunks = string.Join("\n\n", request.KbChunks.Select((chunk, index) =>
            $"[KB {index + 1}] ({chunk.Source})\n{chunk.Text}"));
        // An empty chunk list shows "(none)" so the model is told plainly that no excerpts exist.
        var user = $"Trigger: {request.TriggerType}\n\nConversation window (redacted):\n{request.WindowText}\n\nKnowledge base:\n{(chunks.Length > 0 ? chunks : "(none)")}\n\nReply with ONE line.";
        return new SuggestionPrompt(system, user);
    }
}
