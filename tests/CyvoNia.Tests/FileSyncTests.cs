/*
 * Runs FileSync against the stub CDN and the temporary folders from TestEnvironment, covering the
 * update cycle, a hash failure during download, size-only entries, the path guard and both wipe
 * methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyvoNia.Models;
using CyvoNia.Services;
using Xunit;

namespace CyvoNia.Tests;

public class FileSyncTests
{
    [Fact]
    public async Task UpdateDownloadsMissingAndStaleFilesUntilAllMatch()
    {
        using var env = new TestEnvironment();
        env.Serve("ValtalioClient.exe", "cliente");
        env.Serve("data/things.dat", "coisas do jogo");
        env.Serve("init.lua", "novo");
        CdnClient cdn = env.StartCdn();
        var sync = new FileSync(cdn, InstallPaths.Root);
        // The exe matches the served copy; "nova" and "novo" are both 4 bytes, so only the SHA-256
        // marks init.lua as stale, and data/things.dat is missing.
        TestEnvironment.Write(sync.Root, "ValtalioClient.exe", "cliente");
        TestEnvironment.Write(sync.Root, "init.lua", "nova");

        byte[] raw = await cdn.DownloadBytesAsync("manifest.enc", CancellationToken.None, TimeSpan.FromSeconds(10));
        Manifest manifest = FileSync.ParseManifest(raw);
        IReadOnlyList<ManifestFile> pending = sync.MissingOrStale(manifest);
        // The stub sorts paths ordinally, and 'V' < 'd' < 'i', so pending keeps the manifest order
        // data/things.dat, init.lua.
        Assert.Equal(new[] { "data/things.dat", "init.lua" }, pending.Select(f => f.Path));

        foreach (ManifestFile file in pending)
        {
            await sync.DownloadFileAsync(file, new Progress<long>(), CancellationToken.None);
        }

        Assert.Empty(sync.MissingOrStale(manifest));
        foreach (ManifestFile file in pending)
        {
            Assert.Equal(File.ReadAllBytes(Path.Combine(env.Served, file.Path)), File.ReadAllBytes(sync.LocalPath(file.Path)));
        }
    }

    [Fact]
    public void ParseManifestRejectsBytesThatAreNotAManifest()
    {
        // The 48 bytes split into a 16-byte IV and 32 bytes of ciphertext; ThrowsAny is used
        // because the failure can come from the padding check or from the JSON parse.
        Assert.ThrowsAny<Exception>(() => FileSync.ParseManifest(new byte[48]));
    }

    [Fact]
    public async Task CorruptDownloadThrowsAndLeavesNothing()
    {
        using var env = new TestEnvironment();
        env.Serve("data/things.dat", "coisas");
        var sync = new FileSync(env.StartCdn(), InstallPaths.Root);
        var file = new ManifestFile { Path = "data/things.dat", Size = 6, Sha256 = new string('0', 64) };

        // The download succeeds, then the hash check deletes the .part file and throws before any
        // move, so neither path exists afterwards.
        await Assert.ThrowsAsync<InvalidDataException>(() =>
            sync.DownloadFileAsync(file, new Progress<long>(), CancellationToken.None));
        string dest = sync.LocalPath(file.Path);
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public void HashlessEntryWithTheRightLengthIsCurrent()
    {
        using var env = new TestEnvironment();
        var sync = new FileSync(new CdnClient(), InstallPaths.Root);
        TestEnvironment.Write(sync.Root, "ValtalioClient.exe", "cliente");
        // "cliente" is 7 bytes and the entry has no hash, so the size alone makes the file
        // current.
        var manifest = new Manifest { Files = new List<ManifestFile> { new() { Path = "ValtalioClient.exe", Size = 7 } } };

        Assert.Empty(sync.MissingOrStale(manifest));
    }

    [Fact]
    public void LocalPathRejectsPathsLeavingRoot()
    {
        var sync = new FileSync(new CdnClient(), InstallPaths.Root);
        // LocalPath only computes paths, so this test needs no temporary folders.
        Assert.Throws<InvalidDataException>(() => sync.LocalPath("../x"));
    }

    [Fact]
    public void WipeClientFilesKeepsOnlyLauncherAndLog()
    {
        using var env = new TestEnvironment();
        var sync = new FileSync(new CdnClient(), InstallPaths.Root);
        foreach (string name in new[] { "CyvoNia.exe", "launcher.log", "ValtalioClient.exe", "data/mods/a.dat" })
        {
            // data/mods/a.dat creates a data folder, which the wipe removes recursively.
            TestEnvironment.Write(sync.Root, name, "x");
        }

        sync.WipeClientFiles();

        // Order() is used because GetFileSystemEntries returns entries in no fixed order.
        Assert.Equal(new[] { "CyvoNia.exe", "launcher.log" },
            Directory.GetFileSystemEntries(sync.Root).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void WipeOtClientCacheRemovesOnlyValtalioRetro()
    {
        using var env = new TestEnvironment();
        string otclient = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OTClientV8");
        // XDG_CONFIG_HOME from TestEnvironment is where .NET on Linux puts ApplicationData, so
        // both folders sit in the temporary base.
        TestEnvironment.Write(otclient, "Valtalio-Retro/config/settings.otml", "x");
        TestEnvironment.Write(otclient, "OutroServidor/settings.otml", "x");

        FileSync.WipeOtClientCache();

        Assert.Equal(new[] { "OutroServidor" }, Directory.GetDirectories(otclient).Select(Path.GetFileName));
    }
}
