using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace CyvoNia.Services;

/// <summary>
/// Chamadas ao Windows: outras instâncias do launcher e o mutex que o cliente do
/// jogo usa para saber que foi o launcher que o abriu.
/// </summary>
public static class Native
{
    /// <summary>
    /// Win32 SW_RESTORE: brings a minimized window back to its normal size.
    /// </summary>
    private const int SwRestore = 9;

    private static Mutex? _launchGate;

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    public static bool FocusExistingWindow()
    {
        foreach (Process other in OtherInstances())
        {
            using (other)
            {
                IntPtr handle = other.MainWindowHandle;
                // A process with no main window yet is skipped. True means some other instance
                // received focus.
                if (handle != IntPtr.Zero)
                {
                    ShowWindow(handle, SwRestore);
                    SetForegroundWindow(handle);
                    return true;
                }
            }
        }

        return false;
    }

    public static void KillOtherInstances()
    {
        foreach (Process other in OtherInstances())
        {
            using (other)
            {
                try
                {
                    other.Kill();
                    // Waits up to 3 seconds. A process that is still running after that is not
                    // reported.
                    other.WaitForExit(3000);
                }
                catch (Exception ex)
                {
                    Log.Error("Encerrar instância " + other.Id, ex);
                }
            }
        }
    }

    /// <summary>
    /// Cria uma vez o mutex CyvoNiaLaunchGate e o mantém enquanto o launcher viver.
    /// </summary>
    public static void HoldLaunchGate()
    {
        // Created without ownership, because only its existence matters. The static field keeps
        // the handle open for the life of the process, and a second call does not create another.
        _launchGate ??= new Mutex(false, "CyvoNiaLaunchGate");
    }

    private static Process[] OtherInstances()
    {
        using Process self = Process.GetCurrentProcess();
        // Matching is by process name, so a copy renamed to something else is not found.
        return Process.GetProcessesByName(self.ProcessName).Where(p => p.Id != self.Id).ToArray();
    }
}
