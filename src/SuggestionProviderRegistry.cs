namespace Souffleur.Backend;

/// <summary>A provider the broker can be configured with, as GET /providers lists it.</summary>
public sealed record ProviderDefinition(string Id, string? DefaultModel, string Tier, bool ExternalData);

/// <summary>The provider an engine runs on: its definition plus the model and tier in use.</summary>
public sealed record ProviderRuntime(ProviderDefinition Definition, string? Model, string Tier)
{
    public string Id => Definition.Id;

    /// <summary>Whether request text leaves the device, which puts the egress and output protection in force.</summary>
    public bool ExternalData => Definition.ExternalData;
}

public static class SuggestionProviderRegistry
{
    public static ProviderDefinition Mock { get; } = new("mock", null, "local", false);
    public static ProviderDefinition Anthropic { get; } = new("anthropic", "claude-haiku-4-5", "cloud", true);

    private static readonly ProviderDefinition[] All = [Mock, Anthropic];

    /// <summary>Every registered provider; the active one reports the model in use, the others their default.</summary>
    public static object[] Describe(ProviderRuntime active) =>
        All.Select(p => (object)new
        {
            id = p.Id,
            tier = p.Tier,
            externalData = p.ExternalData,
            model = p.Id == active.Id ? active.Model : p.DefaultModel,
        }).ToArray();
}
