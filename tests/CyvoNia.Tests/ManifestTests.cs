/*
 * Checks that ResolveExecutable skips the launcher whatever the case of its name and returns null
 * when no other .exe is listed.
 */
using System.Collections.Generic;
using CyvoNia.Models;
using Xunit;

namespace CyvoNia.Tests;

public class ManifestTests
{
    [Fact]
    public void ResolveExecutablePicksTheClientNotTheLauncher()
    {
        // The name matches the launcher's when case is ignored, so this entry is passed over even
        // though it ends in .exe.
        var launcher = new ManifestFile { Path = "cyvonia.EXE" };
        var manifest = new Manifest
        {
            Files = new List<ManifestFile> { new() { Path = "data/things.dat" }, launcher, new() { Path = "bin/ValtalioClient.exe" } }
        };
        Assert.Equal("bin/ValtalioClient.exe", manifest.ResolveExecutable());

        manifest.Files = new List<ManifestFile> { launcher };
        Assert.Null(manifest.ResolveExecutable());
    }
}
