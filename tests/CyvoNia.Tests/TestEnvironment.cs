/*
 * Gives each test a temporary base folder and sets environment variables that move the per-user
 * folders and the CDN address into it. Serve writes files under cdn, StartCdn writes their
 * manifest and serves them on the CYVONIA_CDN port, and Dispose stops the server and deletes the
 * folder. A CdnClient must be built, and InstallPaths read, only after the constructor has run.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CyvoNia.Services;
using CyvoNia.Stubs.Cdn;
using Xunit;

// Os testes mudam variáveis de ambiente do processo: nada em paralelo.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyvoNia.Tests;

/// <summary>
/// Pastas temporárias no lugar de %LocalAppData% e %AppData% (XDG_DATA_HOME,
/// XDG_CONFIG_HOME) e a CDN stand-in em loopback; CYVONIA_CDN começa numa porta fechada.
/// </summary>
public sealed class TestEnvironment : IDisposable
{
    private readonly string _base = Directory.CreateTempSubdirectory("cyvonia-").FullName;
    private readonly CancellationTokenSource _cdnStop = new();

    public TestEnvironment()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_base, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(_base, "config"));
        // A free port with nothing listening yet, so a CdnClient built before StartCdn fails to
        // connect.
        Environment.SetEnvironmentVariable("CYVONIA_CDN", $"http://127.0.0.1:{FreePort()}/");
    }

    public string Served => Path.Combine(_base, "cdn");

    public void Serve(string relative, string text) => Write(Served, relative, text);

    public CdnClient StartCdn()
    {
        // Runs before serving, so the manifest lists only files served up to this point.
        CdnStub.WriteManifest(Served);
        // The task is not awaited; it runs until Dispose cancels the token, which stops the
        // listener.
        _ = CdnStub.ServeAsync(Served, Environment.GetEnvironmentVariable("CYVONIA_CDN")!, _cdnStop.Token);
        return new CdnClient();
    }

    public static void Write(string root, string relative, string text)
    {
        string path = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public static int FreePort()
    {
        // Port 0 makes the system pick a free port, which is released at once so that the stub can
        // bind it later.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public void Dispose()
    {
        _cdnStop.Cancel();
        Directory.Delete(_base, recursive: true);
    }
}
