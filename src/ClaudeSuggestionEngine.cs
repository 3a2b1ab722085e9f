/*
 * Sends one suggestion request to the Anthropic Messages API and turns the reply into a
 * Suggestion. The call runs under a per-request timeout linked to the caller's token. HTTP, parse
 * and shape failures become ProviderException, a timeout gets its own code, and the caller's own
 * cancellation passes through unchanged.
 */
using System.Text.Json;
using System.Net.Http.Json;

namespace Souffleur.Backend;

public sealed class ClaudeSuggestionEngine : ISuggestionEngine
{
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(10);
    private readonly HttpClient _http; private readonly string _apiKey, _model; private readonly TimeSpan _timeout;
    public ProviderRuntime Provider { get; }
    public string Name => Provider.Id;
    public ClaudeSuggestionEngine(HttpClient http, string apiKey, string model, string baseUrl,
        ProviderRuntime? provider = null, TimeSpan? timeout = null)
    {
        _http = http; _apiKey = apiKey; _model = model; _timeout = timeout ?? DefaultTimeout;
        if (_timeout <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(timeout), "Provider timeout must be positive.");
        _http.BaseAddress = new Uri(baseUrl);
        // Without an explicit provider, one is built from the Anthropic registry entry with the
        // given model. Name and the error Ids take their value from it.
        Provider = provider ?? new ProviderRuntime(SuggestionProviderRegistry.Anthropic, model, SuggestionProviderRegistry.Anthropic.Tier);
    }

    public async Task<Suggestion> SuggestAsync(SuggestionRequest req, CancellationToken ct = default)
    {
        var prompt = SuggestionPrompts.Build(req, Provider);
        using var msg = new HttpRequestMessage(HttpMethod.Post, "/v1/messages");
        msg.Headers.Add("x-api-key", _apiKey);
        msg.Headers.Add("anthropic-version", "2023-06-01");
        msg.Content = JsonContent.Create(new { model = _model, max_tokens = 120, system = prompt.System, messages = new[] { new { role = "user", content = prompt.User } } });
        // The linked source cancels on either the caller's token or after _timeout, so the catch
        // filter below can tell the two apart by checking ct.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(_timeout);
        string text;
        try
        {
            using var res = await _http.SendAsync(msg, timeout.Token);
            // A non-success status becomes RequestFailed, and the first catch rethrows it
            // unchanged rather than wrapping it again.
            if (!res.IsSuccessStatusCode) throw RequestFailed();
            using var stream = await res.Content.ReadAsStreamAsync(timeout.Token);
            using var doc = await JsonDocument.ParseAsync(stream, cancellationToken: timeout.Token);
            // Find the first TEXT block rather than blindly taking element 0 (which
            // may be a thinking-extension block on thinking-capable models).
            var contentArray = doc.RootElement.GetProperty("content");
            // If no block has type text, FirstOrDefault yields a default JsonElement, and
            // GetProperty on it throws InvalidOperationException, which is mapped to
            // RequestFailed. A block lacking type throws KeyNotFoundException, which is mapped the
            // same way.
            var textElement = contentArray.EnumerateArray().FirstOrDefault(e => e.GetProperty("type").GetString() == "text");
            text = textElement.GetProperty("text").GetString() ?? "";
            if (string.IsNullOrWhiteSpace(text)) throw RequestFailed();
        }
        catch (ProviderException) { throw; }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new ProviderException(Provider.Id, ProviderErrorCode.Timeout,
                "Anthropic timed out. The session is still live; the next suggestion will retry.");
        }
        catch (OperationCanceledException) { throw; }
        catch (HttpRequestException) { throw RequestFailed(); }
        catch (JsonException) { throw RequestFailed(); }
        catch (InvalidOperationException) { throw RequestFailed(); }
        catch (KeyNotFoundException) { throw RequestFailed(); }

        var top = req.KbChunks.FirstOrDefault();
        // For example, playbook support gives type answer, hud gives fact, and any other value,
        // including null, gives action.
        var type = req.Playbook switch { "support" => "answer", "hud" => "fact", _ => "action" };
        var display = top is not null ? MockSuggestionEngine.SourceTag(top) + text.Trim() : text.Trim();
        return new Suggestion(type, display, top?.Source, 20000);
    }

    private ProviderException RequestFailed() => new(
        Provider.Id, ProviderErrorCode.RequestFailed,
        "Anthropic could not answer this request. The session is still live; the next suggestion will retry.");
}
