using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyvoNia.Models;

/// <summary>
/// O catálogo do cliente (manifest.enc decifrado): versão e a lista de arquivos.
/// </summary>
public class Manifest
{
    public string Version { get; set; } = "";
    public List<ManifestFile> Files { get; set; } = new();

    /// <summary>
    /// O executável do cliente: o primeiro .exe da lista que não é o próprio launcher.
    /// </summary>
    public string? ResolveExecutable()
    {
        // Only the file name is compared, so a launcher in a subfolder is skipped too. The first
        // match in list order wins, and the result is null when there is none.
        return Files.FirstOrDefault(f =>
        {
            string name = Path.GetFileName(f.Path);
            return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                && !name.Equals("CyvoNia.exe", StringComparison.OrdinalIgnoreCase);
        })?.Path;
    }
}
