using System;
using System.IO;

namespace CyvoNia.Services;

/// <summary>
/// Log do launcher em Root\launcher.log, uma linha com data e hora por entrada.
/// Uma falha ao escrever é engolida: o log nunca derruba o launcher.
/// </summary>
public static class Log
{
    private static readonly object _gate = new();

    public static void Info(string message) => Write("INFO  " + message);

    public static void Error(string context, Exception ex) => Write($"ERRO  {context}: {ex}");

    private static void Write(string line)
    {
        try
        {
            // The lock orders writers inside this process only. Root is read on every write, so a
            // change to the environment takes effect at once.
            lock (_gate)
            {
                string root = InstallPaths.Root;
                Directory.CreateDirectory(root);
                File.AppendAllText(Path.Combine(root, "launcher.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
            }
        }
        catch
        {
            // sem log, mas o launcher segue
        }
    }
}
