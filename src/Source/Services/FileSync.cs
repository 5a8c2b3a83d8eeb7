/*
 * Keeps the client files under Root in line with a decrypted manifest. ParseManifest turns
 * downloaded bytes into a Manifest, MissingOrStale compares each entry with the disk, and
 * DownloadFileAsync fetches one pending entry into a .part file, checks it and moves it into
 * place. Every manifest path goes through LocalPath, which refuses paths that resolve outside
 * Root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyvoNia.Models;

namespace CyvoNia.Services;

/// <summary>
/// Compara os arquivos do manifesto com o disco em Root e baixa o que falta ou
/// está diferente.
/// </summary>
public class FileSync
{
    // A chave AES do manifest.enc é o SHA-256 desta frase.
    private const string ManifestKey = "CyvoNia/Valtalio manifest key v1";

    private readonly CdnClient _cdn;

    public string Root { get; }

    public FileSync(CdnClient cdn, string root)
    {
        _cdn = cdn;
        Root = root;
    }

    /// <summary>
    /// manifest.enc: 16 bytes de IV seguidos do JSON (UTF-8) cifrado em AES-256-CBC/PKCS7.
    /// </summary>
    public static Manifest ParseManifest(byte[] raw)
    {
        using Aes aes = Aes.Create();
        // A 32-byte key means AES-256; raw must hold a 16-byte IV followed by the ciphertext, and
        // ciphertext with bad PKCS7 padding throws from DecryptCbc.
        aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(ManifestKey));
        byte[] json = aes.DecryptCbc(raw.AsSpan(16), raw.AsSpan(0, 16));
        // Web defaults match property names without regard to case, so the keys "path", "size" and
        // "sha256" fill Path, Size and Sha256; a JSON null gives the InvalidDataException.
        return JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web))
            ?? throw new InvalidDataException("Manifesto vazio.");
    }

    public string LocalPath(string relative)
    {
        string root = Path.GetFullPath(Root);
        // The prefix ends in a separator so a sibling folder fails: with root C:\Games\CyvoNia,
        // "../CyvoNia2/x" resolves to C:\Games\CyvoNia2\x and throws. An empty path resolves to
        // the root itself and throws too.
        string full = Path.GetFullPath(Path.Combine(root, relative));
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException($"O caminho \"{relative}\" sai da pasta do jogo.");
        }

        return full;
    }

    public IReadOnlyList<ManifestFile> MissingOrStale(Manifest manifest)
    {
        var pending = new List<ManifestFile>();
        foreach (ManifestFile file in manifest.Files)
        {
            var info = new FileInfo(LocalPath(file.Path));
            // Short-circuit order: a missing file never reaches Length, which would throw on it,
            // and the file is hashed only when its size matches or is unknown (0).
            if (!info.Exists
                || (file.Size > 0 && info.Length != file.Size)
                || (file.Sha256 != null && !HashMatches(info.FullName, file.Sha256)))
            {
                pending.Add(file);
            }
        }

        return pending;
    }

    public async Task DownloadFileAsync(ManifestFile file, IProgress<long> progress, CancellationToken ct)
    {
        string dest = LocalPath(file.Path);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        string part = dest + ".part";
        // Writing beside the destination means an existing file is replaced only after the new one
        // passes the hash check.
        await _cdn.DownloadToFileAsync(file.Path, part, progress, ct);
        if (file.Sha256 != null && !HashMatches(part, file.Sha256))
        {
            File.Delete(part);
            throw new InvalidDataException($"{file.Path} chegou corrompido (SHA-256 não confere).");
        }

        File.Move(part, dest, overwrite: true);
    }

    /// <summary>
    /// Apaga tudo em Root menos o próprio launcher e o log. O que estiver em uso fica.
    /// </summary>
    public void WipeClientFiles()
    {
        if (!Directory.Exists(Root))
        {
            return;
        }

        // Only top-level names are checked against the two kept ones; a failed delete is logged
        // and the loop goes on, so the other entries are still removed.
        foreach (string entry in Directory.GetFileSystemEntries(Root))
        {
            string name = Path.GetFileName(entry);
            if (name.Equals("CyvoNia.exe", StringComparison.OrdinalIgnoreCase)
                || name.Equals("launcher.log", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            try
            {
                if (Directory.Exists(entry))
                {
                    Directory.Delete(entry, recursive: true);
                }
                else
                {
                    File.Delete(entry);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Apagar " + entry, ex);
            }
        }
    }

    /// <summary>
    /// Apaga as configs/cache do cliente em %AppData%\OTClientV8\Valtalio-Retro.
    /// </summary>
    public static void WipeOtClientCache()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OTClientV8", "Valtalio-Retro");
        if (Directory.Exists(folder))
        {
            Directory.Delete(folder, recursive: true);
        }
    }

    private static bool HashMatches(string path, string sha256)
    {
        using FileStream stream = File.OpenRead(path);
        // The computed hex is lowercase but the comparison ignores case, so an uppercase manifest
        // hash matches too.
        return Convert.ToHexStringLower(SHA256.HashData(stream)).Equals(sha256, StringComparison.OrdinalIgnoreCase);
    }
}
