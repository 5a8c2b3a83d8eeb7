using System;
using System.IO;

namespace CyvoNia.Services;

/// <summary>
/// Pasta de instalação do launcher (%LocalAppData%\CyvoNia): ali ficam o launcher,
/// o log e todos os arquivos do cliente. Calculada a cada leitura.
/// </summary>
public static class InstallPaths
{
    /// <summary>
    /// On Linux, .NET maps LocalApplicationData to XDG_DATA_HOME, which the tests redirect.
    /// </summary>
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyvoNia");

    /// <summary>
    /// This file name must stay the same as the one skipped by WipeClientFiles and
    /// ResolveExecutable.
    /// </summary>
    public static string LauncherExe => Path.Combine(Root, "CyvoNia.exe");
}
