using System;
using System.Windows;
using System.Windows.Threading;
using CyvoNia.Services;

namespace CyvoNia;

public partial class App : Application
{
    private System.Threading.Mutex? _mutex;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Logged and shown, then marked handled so a UI exception does not terminate the launcher.
        DispatcherUnhandledException += (_, args) =>
        {
            Log.Error("UI", args.Exception);
            var text = args.Exception.Message;
            if (args.Exception.InnerException != null)
            {
                text += "\n\n" + args.Exception.InnerException.Message;
            }

            MessageBox.Show(text, "CyvoNia", MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        // Instala/move: se o instalador copiou ou relançou o launcher em outro
        // lugar, esta instância encerra.
        try
        {
            var action = Installer.TryInstallOrRelocate();
            if (action is InstallAction.Copied or InstallAction.Relaunched)
            {
                Shutdown();
                return;
            }
        }
        catch
        {
            // segue o fluxo normal
        }

        // Single instance: se já tem um launcher rodando, traz ele pra frente em
        // vez de abrir outro.
        _mutex = new System.Threading.Mutex(true, "Global\\CyvoNia", out var owner);
        if (!owner)
        {
            if (Native.FocusExistingWindow())
            {
                Shutdown();
                return;
            }

            // a janela não está visível -> derruba as outras instâncias e assume.
            Native.KillOtherInstances();
            try
            {
                // The non-owning handle is dropped before the retry creates a new one.
                _mutex.Dispose();
            }
            catch
            {
            }

            _mutex = new System.Threading.Mutex(true, "Global\\CyvoNia", out owner);
            // Still not the owner: another instance survived the kill, so this one exits.
            if (!owner)
            {
                Shutdown();
                return;
            }
        }

        Log.Info("Launcher iniciado em " + InstallPaths.Root);
        base.OnStartup(e);

        var win = new MainWindow();
        win.Start();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // ReleaseMutex throws when this thread does not own the mutex; the exception is
            // ignored so Dispose still runs.
            _mutex?.ReleaseMutex();
        }
        catch
        {
        }

        _mutex?.Dispose();
        base.OnExit(e);
    }
}
