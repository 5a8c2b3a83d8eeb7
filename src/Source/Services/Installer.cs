using System;
using System.Diagnostics;
using System.IO;

namespace CyvoNia.Services;

public enum InstallAction
{
    None,
    Copied,
    Relaunched
}

/// <summary>
/// Garante que o launcher rode de %LocalAppData%\CyvoNia: fora de lá, copia-se para
/// lá (ou deixa o já instalado, que se atualiza sozinho) e inicia o de lá.
/// </summary>
public static class Installer
{
    public static InstallAction TryInstallOrRelocate()
    {
        string? self = Environment.ProcessPath;
        string target = InstallPaths.LauncherExe;
        // A null ProcessPath counts as already installed, so nothing is copied or started.
        if (self == null || string.Equals(Path.GetFullPath(self), Path.GetFullPath(target),
                StringComparison.OrdinalIgnoreCase))
        {
            return InstallAction.None;
        }

        Directory.CreateDirectory(InstallPaths.Root);
        InstallAction action = InstallAction.Relaunched;
        // An existing install is never overwritten. It is only started, and it updates itself.
        if (!File.Exists(target))
        {
            File.Copy(self, target);
            action = InstallAction.Copied;
        }

        Log.Info($"Instalador: {action}, iniciando {target}");
        Process.Start(new ProcessStartInfo(target)
        {
            WorkingDirectory = InstallPaths.Root,
            UseShellExecute = false
        });
        return action;
    }
}
