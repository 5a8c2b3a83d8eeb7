using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace CyvoNia.Services;

/// <summary>
/// Auto-update do launcher: compara launcher.version da CDN com a versão deste
/// assembly e, se houver uma mais nova, baixa o CyvoNia.exe, troca e reexecuta.
/// </summary>
public static class SelfUpdate
{
    public static async Task<bool> TryApplyAsync(CdnClient cdn, IProgress<long> progress, CancellationToken ct,
        Action<string, string> status)
    {
        Version remote;
        try
        {
            byte[] raw = await cdn.DownloadBytesAsync("launcher.version", ct, TimeSpan.FromSeconds(10));
            // Input that is not a version makes Parse throw, which the catch below turns into
            // false. Cancelling through ct is not caught.
            remote = Version.Parse(Encoding.UTF8.GetString(raw).Trim());
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // CDN fora do ar: segue para o manifesto (e o fallback local)
            Log.Error("Versão do launcher", ex);
            return false;
        }

        Version current = typeof(SelfUpdate).Assembly.GetName().Version!;
        if (remote <= current)
        {
            return false;
        }

        Log.Info($"Launcher {current} -> {remote}");
        string exe = InstallPaths.LauncherExe;
        string fresh = exe + ".new";
        status("Baixando", $"Baixando o launcher {remote}. Aguarde, não clique de novo.");
        Directory.CreateDirectory(InstallPaths.Root);
        // Errors from here on are not caught and reach the caller.
        await cdn.DownloadToFileAsync("CyvoNia.exe", fresh, progress, ct);

        // O Windows deixa renomear um exe em execução, não sobrescrever.
        status("Reiniciando", "Instalando a nova versão e reiniciando o launcher…");
        // The overwrite flag lets a leftover .old from an earlier update be replaced.
        File.Move(exe, exe + ".old", overwrite: true);
        File.Move(fresh, exe);
        Process.Start(new ProcessStartInfo(exe)
        {
            WorkingDirectory = InstallPaths.Root,
            UseShellExecute = false
        });
        // True means the replacement launcher has already been started.
        return true;
    }
}
