/*
 * Gives HTTP connections a connect step that tries IPv4 addresses before any others. CreateHandler
 * puts the callback on a SocketsHttpHandler. For each new connection, the callback resolves the
 * host, tries the ordered addresses one at a time, and returns the stream of the first TCP connect
 * that succeeds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace FenriTra.App.Services;

internal static class NetworkHttpClientFactory
{
    public static SocketsHttpHandler CreateHandler()
    {
        return new SocketsHttpHandler
        {
            ConnectCallback = ConnectWithIpv4PreferenceAsync
        };
    }

    private static async ValueTask<Stream> ConnectWithIpv4PreferenceAsync(SocketsHttpConnectionContext context, CancellationToken cancellationToken)
    {
        var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, cancellationToken);
        // IPv4 addresses come first and the rest follow, each group in resolver order; for
        // example, [v6a, v4a, v6b] becomes [v4a, v6a, v6b].
        var orderedAddresses = addresses
            .Where(address => address.AddressFamily == AddressFamily.InterNetwork)
            .Concat(addresses.Where(address => address.AddressFamily != AddressFamily.InterNetwork))
            .ToList();

        Exception? lastException = null;
        foreach (var address in orderedAddresses)
        {
            var client = new TcpClient(address.AddressFamily);
            try
            {
                await client.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), cancellationToken);
                return client.GetStream();
            }
            catch (Exception exception)
            {
                lastException = exception;
                // A failed client is disposed before the next address is tried, and only the
                // latest error is kept.
                client.Dispose();
            }
        }

        // If DNS returned no addresses, no attempt ran and lastException is null, so a
        // HostNotFound socket error is thrown instead.
        throw lastException ?? new SocketException((int)SocketError.HostNotFound);
    }
}
