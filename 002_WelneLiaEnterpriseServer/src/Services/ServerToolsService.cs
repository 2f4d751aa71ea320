using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace WelneLia.Enterprise.Server.Services;

public sealed record ToolPingReply(string Status, string? Address, long RoundtripMs);

public sealed record ToolPingResult(string Host, int Sent, int Received, IReadOnlyList<ToolPingReply> Replies);

public sealed record ToolDnsResult(string Host, IReadOnlyList<string> Addresses);

public sealed record ToolPortResult(string Host, int Port, bool Open, long ElapsedMs);

/// <summary>
/// Network checks run from the server: ICMP ping, DNS lookup and a TCP port probe. A blank host
/// throws <see cref="ArgumentException"/>.
/// </summary>
public static class ServerToolsService
{
    /// <summary>
    /// Each ping waits at most 2 seconds. A slower reply comes back as a non-success status such as
    /// TimedOut, not as an exception.
    /// </summary>
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(3);

    /// <summary>Sends <paramref name="count"/> pings.</summary>
    public static async Task<ToolPingResult> PingAsync(string? host, int count, CancellationToken ct)
    {
        var target = RequireHost(host);
        var replies = new List<ToolPingReply>();
        using var ping = new Ping();
        for (var i = 0; i < count; i++)
        {
            PingReply reply;
            try
            {
                // A PingException aborts the whole run, and replies collected so far are
                // discarded. So a returned result always holds exactly count replies.
                reply = await ping.SendPingAsync(target, PingTimeout, cancellationToken: ct).ConfigureAwait(false);
            }
            catch (PingException ex)
            {
                // The outer message is generic; the inner one names the cause, e.g. an unknown host.
                throw new InvalidOperationException($"Ping an {target} fehlgeschlagen: {ex.InnerException?.Message ?? ex.Message}", ex);
            }

            replies.Add(new ToolPingReply(reply.Status.ToString(), reply.Address?.ToString(), reply.RoundtripTime));
        }

        // Received counts only Success replies. For example, 4 sent with one TimedOut gives Sent 4
        // and Received 3. A count of zero or less sends nothing and returns 0/0 with no replies.
        return new ToolPingResult(target, replies.Count, replies.Count(r => r.Status == nameof(IPStatus.Success)), replies);
    }

    public static async Task<ToolDnsResult> DnsLookupAsync(string? host, CancellationToken ct)
    {
        var target = RequireHost(host);
        var addresses = await Dns.GetHostAddressesAsync(target, ct).ConfigureAwait(false);
        return new ToolDnsResult(target, addresses.Select(a => a.ToString()).ToList());
    }

    /// <summary>Open when a TCP connection succeeds within 3 seconds.</summary>
    public static async Task<ToolPortResult> PortCheckAsync(string? host, int port, CancellationToken ct)
    {
        var target = RequireHost(host);

        // Linked source: both the caller's token and the 3-second deadline cancel the connect.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        using var client = new TcpClient();
        var watch = Stopwatch.StartNew();
        bool open;
        try
        {
            // Refused or unreachable hosts (SocketException) and the deadline both report closed.
            // Cancellation through ct still propagates, because the filter below excludes it.
            await client.ConnectAsync(target, port, timeout.Token).ConfigureAwait(false);
            open = true;
        }
        catch (SocketException)
        {
            open = false;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            open = false;
        }

        // Elapsed time includes name resolution. When the deadline hits, it is about 3000 ms.
        return new ToolPortResult(target, port, open, watch.ElapsedMilliseconds);
    }

    /// <summary>
    /// The trimmed host is what gets used and echoed in results, so " host " becomes "host".
    /// </summary>
    private static string RequireHost(string? host) =>
        string.IsNullOrWhiteSpace(host)
            ? throw new ArgumentException("Host ist erforderlich.")
            : host.Trim();
}
