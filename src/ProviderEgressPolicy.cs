using System.Text.RegularExpressions;

namespace Souffleur.Backend;

/// <summary>Masks personal data in text that crosses the provider boundary.</summary>
public static class ProviderTextProtection
{
    private static readonly Regex Email = new(@"[A-Za-z0-9._%+-]+@[A-Za-z0-9-]+(?:\.[A-Za-z0-9-]+)+");

    // Phone, card and account numbers: seven or more digits, single spaces or hyphens allowed
    // between them.
    private static readonly Regex LongNumber = new(@"\d(?:[ -]?\d){6,}");

    public static string Redact(string text) =>
        LongNumber.Replace(Email.Replace(text, "[email]"), "[number]");
}

/// <summary>Refuses to send an unredacted request to a provider that takes data off the device.</summary>
public static class ProviderEgressPolicy
{
    public static void EnsureProtected(SuggestionRequest request, ProviderRuntime provider)
    {
        if (!provider.ExternalData)
            return;
        if (Unprotected(request.WindowText) || request.KbChunks.Any(chunk => Unprotected(chunk.Text)))
            throw new ProviderException(provider.Id, ProviderErrorCode.PrivacyGate,
                "The request still holds personal data and was not sent. The session is still live; redact it and retry.");
    }

    private static bool Unprotected(string text) => ProviderTextProtection.Redact(text) != text;
}
