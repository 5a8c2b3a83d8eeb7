/*
 * Drives SelfUpdate.TryApplyAsync against the stub CDN. A newer remote version must swap the files
 * and report both statuses, while an unreachable CDN or an equal version must return false without
 * downloading.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyvoNia.Services;
using Xunit;

namespace CyvoNia.Tests;

public class SelfUpdateTests
{
    private static readonly Version Current = typeof(SelfUpdate).Assembly.GetName().Version!;

    [Fact]
    public async Task NewerVersionReplacesTheLauncherAndKeepsTheOldOne()
    {
        using var env = new TestEnvironment();
        // Raising only Build makes the remote version greater than Current, whatever Current's
        // Revision.
        env.Serve("launcher.version", new Version(Current.Major, Current.Minor, Current.Build + 1).ToString());
        env.Serve("CyvoNia.exe", "launcher novo");
        CdnClient cdn = env.StartCdn();
        TestEnvironment.Write(InstallPaths.Root, "CyvoNia.exe", "launcher antigo");
        var titles = new List<string>();

        // No Linux o CyvoNia.exe novo (um exe do Windows) não inicia: só os arquivos são conferidos.
        await Assert.ThrowsAsync<Win32Exception>(() =>
            SelfUpdate.TryApplyAsync(cdn, new Progress<long>(), CancellationToken.None, (title, _) => titles.Add(title)));

        Assert.Equal(new[] { "Baixando", "Reiniciando" }, titles);
        // 13 bytes: the stub sets ContentLength64 from the file length, and the static property
        // keeps the value from the last download.
        Assert.Equal("launcher novo".Length, CdnClient.LastContentLength);
        Assert.Equal("launcher novo", File.ReadAllText(InstallPaths.LauncherExe));
        Assert.Equal("launcher antigo", File.ReadAllText(InstallPaths.LauncherExe + ".old"));
    }

    [Fact]
    public async Task SameVersionOrUnreachableCdnReturnsFalse()
    {
        using var env = new TestEnvironment();
        // The CYVONIA_CDN set by the constructor points at a port where nothing listens, so
        // reading launcher.version fails and the catch returns false.
        Assert.False(await SelfUpdate.TryApplyAsync(new CdnClient(), new Progress<long>(), CancellationToken.None, (_, _) => { }));

        env.Serve("launcher.version", Current.ToString());
        env.Serve("CyvoNia.exe", "launcher novo");
        Assert.False(await SelfUpdate.TryApplyAsync(env.StartCdn(), new Progress<long>(), CancellationToken.None, (_, _) => { }));
        // An equal version returns before the launcher download, so no .new file is created.
        Assert.False(File.Exists(InstallPaths.LauncherExe + ".new"));
    }
}
