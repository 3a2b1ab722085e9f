using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Hosting;

namespace Souffleur.Backend;

/// <summary>
/// Process-level contract with the application that launched the broker: a ready line on stdout
/// naming the bound address, and a watch that stops the broker once the parent process exits.
/// </summary>
public static class LocalBroker
{
    public const string ReadyPrefix = "SOUFFLEUR_BROKER_READY";
    public const string ParentPidVar = "SOUFFLEUR_PARENT_PID";

    /// <summary>The ready line for the bound addresses, preferring a loopback one; null when nothing is bound.</summary>
    public static string? ReadyLine(IEnumerable<string>? addresses)
    {
        var bound = (addresses ?? Array.Empty<string>())
            .Where(a => !string.IsNullOrWhiteSpace(a))
            .Select(a => a.Trim())
            .ToList();
        if (bound.Count == 0)
            return null;
        string address = bound.FirstOrDefault(IsLoopback) ?? bound[0];
        return ReadyPrefix + " " + address;
    }

    private static bool IsLoopback(string address)
    {
        if (!Uri.TryCreate(address, UriKind.Absolute, out var uri))
            return false;
        // IPv6 hosts appear in brackets in a URI, so they are stripped before comparing with
        // "::1".
        string host = uri.Host.Trim('[', ']');
        return string.Equals(host, "127.0.0.1", StringComparison.Ordinal)
            || string.Equals(host, "::1", StringComparison.Ordinal)
            || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>A positive decimal process id, or null.</summary>
    public static int? ParentPid(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return null;
        // NumberStyles.None rejects signs, spaces inside the value and hex, so only plain digits
        // such as "4312" parse.
        if (!int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var pid))
            return null;
        if (pid <= 0)
            return null;
        return pid;
    }

    /// <summary>
    /// Stops the application when the given parent process exits. Returns whether a watch was
    /// started (or the parent was already gone and the application is stopping).
    /// </summary>
    public static bool WatchParent(string? raw, IHostApplicationLifetime lifetime, TextWriter log)
    {
        int? pid = ParentPid(raw);
        if (pid is null)
            return false;

        Process parent;
        try
        {
            parent = Process.GetProcessById(pid.Value);
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id, so the parent
            // is taken as already exited.
            log.WriteLine($"[broker] parent process {pid} is already gone - stopping");
            lifetime.StopApplication();
            return true;
        }
        catch (Exception ex)
        {
            // Other failures, such as access being denied, leave the broker running without a
            // watch rather than stopping it.
            log.WriteLine($"[broker] cannot open parent process {pid} ({ex.GetType().Name}) - running without a parent watch");
            return false;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                await parent.WaitForExitAsync(default).ConfigureAwait(false);
                log.WriteLine($"[broker] parent process {pid} exited - stopping");
            }
            catch (Exception ex)
            {
                // A watch that fails also stops the broker, since the parent can no longer be
                // observed.
                log.WriteLine($"[broker] cannot watch parent process {pid} ({ex.GetType().Name}) - stopping");
            }
            finally
            {
                parent.Dispose();
                lifetime.StopApplication();
            }
        });
        log.WriteLine($"[broker] watching parent process {pid}");
        return true;
    }
}
