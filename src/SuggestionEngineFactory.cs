namespace Souffleur.Backend;

/// <summary>A configuration the broker will not start with; Main prints the message and exits 1.</summary>
public sealed class EngineRefusedException(string message) : Exception(message);

public static class SuggestionEngineFactory
{
    /// <summary>
    /// Builds the engine named by SOUFFLEUR_PROVIDER ("mock" when unset). The Anthropic engine
    /// needs ANTHROPIC_API_KEY; SOUFFLEUR_MODEL and ANTHROPIC_BASE_URL override its defaults.
    /// </summary>
    public static ISuggestionEngine Create()
    {
        var provider = Setting("SOUFFLEUR_PROVIDER") ?? SuggestionProviderRegistry.Mock.Id;
        if (provider == SuggestionProviderRegistry.Mock.Id)
            return new MockSuggestionEngine();
        if (provider != SuggestionProviderRegistry.Anthropic.Id)
            throw new EngineRefusedException($"unknown provider '{provider}' (known: mock, anthropic)");

        var apiKey = Setting("ANTHROPIC_API_KEY")
            ?? throw new EngineRefusedException("provider 'anthropic' needs ANTHROPIC_API_KEY");
        return new ClaudeSuggestionEngine(
            new HttpClient(),
            apiKey,
            Setting("SOUFFLEUR_MODEL") ?? SuggestionProviderRegistry.Anthropic.DefaultModel!,
            Setting("ANTHROPIC_BASE_URL") ?? "https://api.anthropic.com");
    }

    // An empty variable counts as unset.
    private static string? Setting(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
