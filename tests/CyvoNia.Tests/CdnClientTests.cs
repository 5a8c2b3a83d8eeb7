/*
 * Checks that DownloadBytesAsync tells an expired deadline apart from a cancellation by the
 * caller.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using CyvoNia.Services;
using Xunit;

namespace CyvoNia.Tests;

public class CdnClientTests
{
    [Fact]
    public async Task SilentServerTimesOutButClosingTheLauncherCancels()
    {
        using var env = new TestEnvironment();
        // Port 0 lets the system choose a port; the listener never replies, so each request waits
        // until a token fires.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            Environment.SetEnvironmentVariable("CYVONIA_CDN", $"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}/");
            var cdn = new CdnClient();

            await Assert.ThrowsAsync<TimeoutException>(() =>
                cdn.DownloadBytesAsync("manifest.enc", CancellationToken.None, TimeSpan.FromMilliseconds(300)));
            // This time the caller's token fires first, so the exception passes the filter
            // unchanged; ThrowsAny also accepts TaskCanceledException.
            using var closing = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
                cdn.DownloadBytesAsync("manifest.enc", closing.Token, TimeSpan.FromSeconds(30)));
        }
        finally
        {
            silent.Stop();
        }
    }
}
