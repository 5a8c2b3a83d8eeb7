// Stand-in da CDN do jogo Valtalio (não é o servidor real): escreve o manifest.enc
// de uma pasta e serve os arquivos dela por HTTP GET, como o launcher os lê.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoNia.Stubs.Cdn;

public static class CdnStub
{
    // Cópia da frase de chave do launcher (FileSync): a chave AES é o SHA-256 dela.
    private const string ManifestKey = "CyvoNia/Valtalio manifest key v1";

    public static async Task Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("uso: dotnet run --project stubs/Cdn -- <pasta> [prefixo]");
            Environment.Exit(2);
        }

        string folder = Path.GetFullPath(args[0]);
        string prefix = args.Length > 1 ? args[1] : "http://127.0.0.1:8080/";
        WriteManifest(folder);
        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };
        Console.WriteLine($"CDN: servindo {folder} em {prefix} (Ctrl+C para parar)");
        await ServeAsync(folder, prefix, cts.Token);
    }

    /// <summary>
    /// Escreve folder/manifest.enc com cada arquivo da pasta e subpastas (menos
    /// manifest.enc e launcher.version): 16 bytes de IV + JSON cifrado em AES-256-CBC.
    /// </summary>
    public static void WriteManifest(string folder)
    {
        var files = Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)
            .Select(full => Path.GetRelativePath(folder, full).Replace(Path.DirectorySeparatorChar, '/'))
            .Where(path => path is not ("manifest.enc" or "launcher.version"))
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path =>
            {
                byte[] bytes = File.ReadAllBytes(Path.Combine(folder, path));
                return new { path, size = bytes.LongLength, sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
            })
            .ToList();
        byte[] json = JsonSerializer.SerializeToUtf8Bytes(new { version = DateTime.UtcNow.ToString("yyyy.MM.dd.HHmm"), files });

        using Aes aes = Aes.Create();
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(ManifestKey));
        File.WriteAllBytes(Path.Combine(folder, "manifest.enc"), [.. aes.IV, .. aes.EncryptCbc(json, aes.IV)]);
    }

    /// <summary>
    /// Serve por GET os arquivos de folder em prefix (404 para o resto) até ct.
    /// </summary>
    public static async Task ServeAsync(string folder, string prefix, CancellationToken ct)
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        using CancellationTokenRegistration stop = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                return;
            }

            try
            {
                string relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
                string path = Path.Combine(folder, relative);
                if (context.Request.HttpMethod == "GET" && File.Exists(path))
                {
                    await using FileStream source = File.OpenRead(path);
                    context.Response.ContentLength64 = source.Length;
                    await source.CopyToAsync(context.Response.OutputStream, ct);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }

                context.Response.Close();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"CDN: {context.Request.Url}: {ex.Message}");
                context.Response.Abort();
            }
        }
    }
}
