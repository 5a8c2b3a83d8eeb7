/*
 * Modal settings dialog opened by MainWindow.OnSettings. It can be dragged with the left mouse
 * button and opens the community invite link, ignoring any failure. It closes either plainly or
 * through OnRepair, which sets RepairRequested so the caller wipes the client cache once
 * ShowDialog returns.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;

namespace CyvoNia;

public partial class SettingsWindow : Window
{
    public bool RepairRequested { get; private set; }

    public SettingsWindow()
    {
        InitializeComponent();
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try
            {
                DragMove();
            }
            catch
            {
            }
        }
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnDiscord(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo("https://discord.gg/example-invite") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void OnRepair(object sender, RoutedEventArgs e)
    {
        RepairRequested = true;
        Close();
    }
}
