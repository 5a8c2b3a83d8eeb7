/*
 * Entry point that sets two globalization environment variables to "0", then creates, initializes
 * and runs the App on an STA thread.
 */
using System;
using System.Windows;

namespace CyvoNia;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        Environment.SetEnvironmentVariable("DOTNET_SYSTEM_GLOBALIZATION_INVARIANT", "0");
        Environment.SetEnvironmentVariable("DOTNET_SYSTEM_GLOBALIZATION_PREDEFINED_CULTURES_ONLY", "0");
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
