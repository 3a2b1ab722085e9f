// Local stand-in for Anthropic's Messages API, for runs and tests of the broker's anthropic engine;
// it is not the real service. It listens where --urls says (loopback) and answers POST /v1/messages
// from the user prompt that SuggestionPrompts builds: the first sentence of the [KB 1] excerpt when
// there is one, else "Ask: " and the last line of the conversation window.
using System.Text.Json;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/messages", async (HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
        return Results.Json(new { type = "error", error = new { type = "authentication_error", message = "x-api-key header is missing" } },
            statusCode: StatusCodes.Status401Unauthorized);
    using var body = await JsonDocument.ParseAsync(request.Body);
    var prompt = body.RootElement.GetProperty("messages")[0].GetProperty("content").GetString() ?? "";
    return Results.Json(new { content = new[] { new { type = "text", text = Reply(prompt) } } });
});

app.Run();

static string Reply(string prompt)
{
    // The excerpt runs from its "[KB 1] (source)" header to the next excerpt or the closing line.
    var excerpt = Regex.Match(prompt, @"\[KB 1\] \([^\n]*\)\n(.*?)\n\n(?:\[KB 2\]|Reply with ONE line\.)", RegexOptions.Singleline);
    if (excerpt.Success)
        return Regex.Split(Regex.Replace(excerpt.Groups[1].Value, @"\s+", " ").Trim(), @"(?<=[.!?])\s")[0];
    var window = Regex.Match(prompt, @"Conversation window \(redacted\):\n(.*?)\n\nKnowledge base:", RegexOptions.Singleline);
    return "Ask: " + window.Groups[1].Value.Split('\n')[^1].Trim();
}
