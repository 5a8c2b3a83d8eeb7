namespace CyvoNia.Models;

/// <summary>
/// Um arquivo do cliente no manifesto: caminho relativo à pasta de instalação
/// (separado por '/'), tamanho (0 quando não se sabe) e SHA-256 em hex minúsculo
/// (null: só o tamanho é comparado).
/// </summary>
public class ManifestFile
{
    /// <summary>
    /// FileSync.LocalPath rejects any entry that resolves outside Root.
    /// </summary>
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public string? Sha256 { get; set; }
}
