/*
 * Fetches launcher files over HTTP from a base address chosen once per instance: CYVONIA_CDN when
 * it is set and not blank, otherwise the default. DownloadBytesAsync reads small files whole under
 * a deadline and turns an expired deadline into TimeoutException. DownloadToFileAsync streams to
 * disk with cumulative progress and records the Content-Length in a static property that all
 * instances share.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoNia.Services;

/// <summary>
/// Acesso à CDN do jogo. O endereço base vem de CYVONIA_CDN quando definido
/// (ex.: http://127.0.0.1:8080/); os caminhos relativos resolvem contra ele.
/// </summary>
public class CdnClient
{
    private const string DefaultBaseAddress = "https://cdn.game-site.example/launcher/";

    private readonly HttpClient _http;

    /// <summary>Content-Length do último download em arquivo (0 quando não veio).</summary>
    public static long LastContentLength { get; private set; }

    public CdnClient()
    {
        // Read only here, so changing the variable affects only clients created afterwards;
        // relative paths resolve as URI references, so the base needs a trailing slash to keep its
        // last segment.
        string? configured = Environment.GetEnvironmentVariable("CYVONIA_CDN");
        _http = new HttpClient
        {
            BaseAddress = new Uri(string.IsNullOrWhiteSpace(configured) ? DefaultBaseAddress : configured)
        };
    }

    public async Task<byte[]> DownloadBytesAsync(string path, CancellationToken ct, TimeSpan timeout)
    {
        // Either the caller's token or the deadline cancels, and the deadline covers the body read
        // as well as the headers; the catch filter below lets a cancellation by the caller through
        // unchanged.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);
        try
        {
            using HttpResponseMessage response = await _http.GetAsync(path, timeoutCts.Token);
            response.EnsureSuccessStatusCode();
            return await response.Content.ReadAsByteArrayAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // foi o tempo limite, não o fechamento do launcher
            throw new TimeoutException($"O servidor não respondeu a tempo ({path}).", ex);
        }
    }

    public async Task DownloadToFileAsync(string path, string dest, IProgress<long> progress, CancellationToken ct)
    {
        using HttpResponseMessage response = await _http.GetAsync(path, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // Set before the body is read, so it keeps the header value even if the copy later fails.
        LastContentLength = response.Content.Headers.ContentLength ?? 0;

        await using Stream source = await response.Content.ReadAsStreamAsync(ct);
        await using FileStream target = File.Create(dest);
        byte[] buffer = new byte[81920];
        long received = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct)) > 0)
        {
            await target.WriteAsync(buffer.AsMemory(0, read), ct);
            received += read;
            // Reports the running total, such as 81920 and then 163840, not the size of each
            // chunk.
            progress.Report(received);
        }
    }
}
