using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Souffleur.Backend.Tests;

/// <summary>
/// A built program of the solution (the broker or the Messages API stand-in) run from the test
/// output as a child process, the way the desktop app runs the broker.
/// </summary>
internal sealed class ChildProgram : IAsyncDisposable
{
    private readonly Process _process;
    private readonly List<string> _output = new();

    private ChildProgram(Process process, string url)
    {
        _process = process;
        Url = url;
    }

    public string Url { get; }
    public HttpClient Http { get; } = new();
    public string[] Output { get { lock (_output) return _output.ToArray(); } }
    public bool HasExited => _process.HasExited;
    public int ExitCode => _process.ExitCode;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>The broker on a free loopback port; only the given settings reach it.</summary>
    public static ChildProgram Broker(params (string Name, string? Value)[] settings)
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        return Start("Souffleur.Backend.dll", url, [("SOUFFLEUR_URL", url), .. settings]);
    }

    /// <summary>Starts the broker and waits for its ready line.</summary>
    public static async Task<ChildProgram> ReadyBroker(params (string Name, string? Value)[] settings)
    {
        var broker = Broker(settings);
        await broker.WaitFor(line => line == LocalBroker.ReadyPrefix + " " + broker.Url);
        return broker;
    }

    /// <summary>The Messages API stand-in on a free loopback port, started as the README does.</summary>
    public static async Task<ChildProgram> MessagesStandIn()
    {
        var url = $"http://127.0.0.1:{FreePort()}";
        var standIn = Start("AnthropicMessages.dll", url, [], "--urls", url);
        await standIn.WaitFor(line => line.Contains("Now listening on: " + url));
        return standIn;
    }

    private static ChildProgram Start(string dll, string url, (string Name, string? Value)[] settings, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppContext.BaseDirectory,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, dll));
        foreach (var arg in args) start.ArgumentList.Add(arg);
        foreach (var name in start.Environment.Keys.Where(k => k.StartsWith("SOUFFLEUR_") || k.StartsWith("ANTHROPIC_")).ToList())
            start.Environment.Remove(name);
        foreach (var (name, value) in settings) start.Environment[name] = value;

        var child = new ChildProgram(new Process { StartInfo = start }, url);
        child._process.OutputDataReceived += (_, e) => child.Collect(e.Data);
        child._process.ErrorDataReceived += (_, e) => child.Collect(e.Data);
        child._process.Start();
        child._process.BeginOutputReadLine();
        child._process.BeginErrorReadLine();
        return child;
    }

    private void Collect(string? line)
    {
        if (line is not null) lock (_output) _output.Add(line);
    }

    public async Task<JsonElement> Get(string path) =>
        JsonDocument.Parse(await Http.GetStringAsync(Url + path)).RootElement;

    /// <summary>GET /metrics once every session has ended and flushed its traces.</summary>
    public async Task<JsonElement> MetricsAfterSessions()
    {
        for (var tries = 0; ; tries++)
        {
            var metrics = await Get("/metrics");
            if (metrics.GetProperty("activeSessions").GetInt64() == 0 || tries == 100) return metrics;
            await Task.Delay(50);
        }
    }

    /// <summary>The status counts of one provider/model bucket in /metrics.</summary>
    public static JsonElement Counts(JsonElement metrics, string provider, string model) =>
        metrics.GetProperty("latency").EnumerateArray()
            .Single(b => b.GetProperty("provider").GetString() == provider && b.GetProperty("model").GetString() == model)
            .GetProperty("counts");

    public async Task WaitFor(Func<string, bool> match, int seconds = 30)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!Output.Any(match))
        {
            // An exited program's last lines are read before it is judged.
            if (_process.HasExited && _process.WaitForExit(5000) && Output.Any(match))
                return;
            if (_process.HasExited || DateTime.UtcNow > until)
                throw new TimeoutException("no such line; output:\n" + string.Join('\n', Output));
            await Task.Delay(50);
        }
    }

    public async Task<bool> WaitForExit(int seconds = 30)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        try { await _process.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) { return false; }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        await _process.WaitForExitAsync();
        _process.Dispose();
    }
}
