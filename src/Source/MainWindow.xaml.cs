/*
 * Drives the launcher window. On load it runs one pipeline: it first lets SelfUpdate replace the
 * launcher, then fetches the manifest, asks FileSync which listed files are missing or stale,
 * downloads them one at a time with retries, and checks the disk again before marking the client
 * ready. The _busy flag keeps the pipeline from overlapping itself, and the force-update, reset,
 * repair and play handlers return early while it is set. The _ready flag decides whether JOGAR
 * launches the executable or reruns the pipeline. Download progress reaches the controls through
 * Ui and SetBars, which measures speed from the shared _xferStart timestamp.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using CyvoNia.Models;
using CyvoNia.Services;

namespace CyvoNia;

/// <summary>
/// O updater (FileSync) compara cada arquivo do manifesto com o disco e baixa o que
/// faltar/estiver diferente. Quando tudo confere, o JOGAR abre o cliente a partir
/// daqui (mesmo nome do que foi baixado).
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Built in the constructor over the same _cdn instance, so the manifest fetch and the file
    /// downloads go through one client.
    /// </summary>
    private readonly FileSync _sync;
    private readonly CdnClient _cdn = new();
    /// <summary>
    /// Cancelled when the window closes. Every download and retry delay in the pipeline takes this
    /// token, so closing the window ends the pipeline with an OperationCanceledException.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Holds the last manifest, whether fetched or the local fallback, so LaunchGame can resolve
    /// the executable name. It stays null until a fetch returns.
    /// </summary>
    private Manifest? _manifest;
    private bool _busy;
    /// <summary>
    /// Only Ready sets this to true. The pipeline start and Fail clear it, and OnPlay uses it to
    /// choose between launching and retrying.
    /// </summary>
    private bool _ready;

    // velocidade / tempo restante do download
    private DateTime _xferStart;
    private long _xferTotal;

    public MainWindow()
    {
        InitializeComponent();
        // FileSync resolves paths under InstallPaths.Root, the same folder LaunchGame names when
        // the executable is missing.
        _sync = new FileSync(_cdn, InstallPaths.Root);
    }

    /// <summary>
    /// App calls this after the single-instance check. It only shows the window, and the pipeline
    /// starts from OnLoaded.
    /// </summary>
    public void Start() => Show();

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Yielding lets the Loaded handler hand control back to the dispatcher before the pipeline
        // starts changing controls.
        await Task.Yield();
        await RunPipelineAsync(force: false);
    }

    private void Ui(Action action)
    {
        // Runs the action inline when already on the UI thread. Otherwise it blocks on
        // Dispatcher.Invoke, so progress callbacks from other threads only touch controls on the
        // UI thread.
        if (Dispatcher.CheckAccess()) action();
        else Dispatcher.Invoke(action);
    }

    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Cancelling here reaches the in-flight download or retry delay. RunPipelineAsync then
        // catches OperationCanceledException and only writes a status line.
        _cts.Cancel();
    }

    private void OnDrag(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            try
            {
                // DragMove throws when the left button is no longer pressed by the time it runs,
                // and the empty catch swallows that.
                DragMove();
            }
            catch
            {
            }
        }
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();
    private void OnDiscord(object sender, RoutedEventArgs e) => OpenUrl("https://discord.gg/example-invite");
    private void OnInstagram(object sender, RoutedEventArgs e) => OpenUrl("https://instagram.com/example-server");
    private void OnZentetix(object sender, RoutedEventArgs e) => OpenUrl("https://developer.example");
    private void OnWebsite(object sender, RoutedEventArgs e) => OpenUrl("https://game-site.example");

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute passes the URL to the shell so it opens in the default handler.
            // Failures are only logged.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Log.Error("OpenUrl", ex);
        }
    }

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        // The main window is hidden while the modal dialog is open. The finally block brings it
        // back even if the dialog throws, so any repair below runs with the window visible.
        Hide();
        bool repairRequested = false;
        try
        {
            var dlg = new SettingsWindow();
            dlg.ShowDialog();
            repairRequested = dlg.RepairRequested;
        }
        finally
        {
            Show();
            Activate();
        }

        if (repairRequested)
        {
            await RepairGameAsync();
        }
    }

    private async void OnPlay(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        // When the client is not ready, JOGAR reruns the pipeline instead of launching. The user
        // presses again once Ready has run.
        if (!_ready)
        {
            await RunPipelineAsync(force: false);
            return;
        }

        await LaunchGame();
    }

    /// <summary>
    /// O coração do updater: pega o catálogo, o que está faltando ou diferente, baixa
    /// tudo com barra de progresso total, e só fica pronto para jogar quando todos os
    /// arquivos conferem com o catálogo.
    /// </summary>
    private async Task RunPipelineAsync(bool force)
    {
        if (_busy)
        {
            return;
        }

        // The flags and buttons change before the first await, so a second click arriving during
        // the awaits finds _busy already set.
        _busy = true;
        _ready = false;
        PlayBtn.IsEnabled = false;
        ForceUpdateBtn.IsEnabled = false;
        ResetConfigsBtn.IsEnabled = false;
        StatusTitle.Text = "BAIXANDO O VALTALIO";
        SetBars(0, 0, indeterminate: true);
        SetStatus("Conectando ao servidor…");

        try
        {
            // Auto-update do launcher: se houver versão nova, o SelfUpdate baixa,
            // troca e reexecuta. Progresso: bytes baixados na barra inferior.
            var updateProgress = new Progress<long>(got =>
            {
                Ui(() =>
                {
                    // Barra total usa os bytes do download atual contra o Content-Length.
                    ShowLauncherUpdate("Baixando a nova versão. Aguarde, não clique de novo.", got);
                });
            });

            // SelfUpdate reports in two ways: byte counts through updateProgress, and (title,
            // detail) text through this callback. Only titles containing one of the three words
            // switch the header to the launcher-update view. Other titles just replace the status
            // line.
            bool restarting = await SelfUpdate.TryApplyAsync(_cdn, updateProgress, _cts.Token, (title, detail) =>
            {
                Ui(() =>
                {
                    SetStatus(detail);
                    if (title.Contains("Atualizando", StringComparison.OrdinalIgnoreCase)
                        || title.Contains("Baixando", StringComparison.OrdinalIgnoreCase)
                        || title.Contains("Reiniciando", StringComparison.OrdinalIgnoreCase))
                    {
                        ShowLauncherUpdate(detail);
                    }
                });
            });
            // A true result means a new launcher process takes over, so this instance quits
            // without touching the client files.
            if (restarting)
            {
                // o launcher novo assume; esta instância sai.
                ShowLauncherUpdate("Reiniciando o launcher…");
                Quit();
                return;
            }

            // Sem update do launcher: volta o título do download do cliente.
            HideLauncherUpdate();
            Manifest manifest = await FetchManifestAsync(_cts.Token);
            _manifest = manifest;

            // With force, every manifest entry except the launcher executable is queued whatever
            // is on disk; OnForceUpdate has already wiped the client files. Otherwise only the
            // entries FileSync reports as missing or stale are queued.
            List<ManifestFile> pending = force
                ? manifest.Files.Where(f => !Path.GetFileName(f.Path).Equals(
                    "CyvoNia.exe", StringComparison.OrdinalIgnoreCase)).ToList()
                : _sync.MissingOrStale(manifest).ToList();

            if (pending.Count == 0)
            {
                Ready("Cliente atualizado. Pronto para jogar.");
                return;
            }

            // Tem arquivo pra baixar — traz a janela do launcher pra frente.
            if (!IsVisible)
            {
                Show();
                Activate();
            }

            // Entries with no positive size count as zero. For sizes 300, 0 and 700 the total is
            // 1000. If every size is zero the bar stays indeterminate.
            long totalBytes = pending.Sum(f => f.Size > 0 ? f.Size : 0L);
            _xferStart = DateTime.UtcNow;
            _xferTotal = totalBytes;
            StatusTitle.Text = "BAIXANDO O VALTALIO";
            SetBars(0, 0, indeterminate: totalBytes <= 0, max: totalBytes);
            SetStatus($"{pending.Count} arquivo(s) para baixar.");

            long done = 0;
            for (int i = 0; i < pending.Count; i++)
            {
                ManifestFile file = pending[i];
                long fileTotal = file.Size > 0 ? file.Size : 0L;

                // snapshot do acumulado ANTES desse arquivo.
                long started = done;
                SetStatus($"Baixando {file.Path}  ({i + 1}/{pending.Count})");

                // Progress callbacks are posted and may run after the loop has moved on, so they
                // add to the per-file local started rather than to done. Example: started 300, got
                // 350 of fileTotal 700, totalBytes 1000 gives fileFrac 0.5 and totalFrac 0.65.
                var progress = new Progress<long>(got =>
                {
                    long current = started + got;
                    // The clamps keep both fractions within [0,1] even if more bytes arrive than
                    // the manifest size says.
                    double fileFrac = fileTotal > 0 ? Math.Clamp((double)got / fileTotal, 0, 1) : 0;
                    double totalFrac = totalBytes > 0 ? Math.Clamp((double)current / totalBytes, 0, 1) : 0;
                    Ui(() =>
                    {
                        SetBars(fileFrac, totalFrac, indeterminate: false, got: current, max: totalBytes);
                        SetStatus($"Baixando {file.Path}  ({i + 1}/{pending.Count})");
                    });
                });

                // Allows two retries, three attempts in all, waiting 1 s after the first failure
                // and 2 s after the second. On the third failure the filter attempt < 2 is false,
                // so the exception reaches the outer catch and Fail. Cancellation is rethrown at
                // once and never retried.
                int attempt = 0;
                while (true)
                {
                    try
                    {
                        await _sync.DownloadFileAsync(file, progress, _cts.Token);
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex) when (attempt < 2)
                    {
                        attempt++;
                        Log.Error($"Retry {attempt} {file.Path}", ex);
                        await Task.Delay(1000 * attempt, _cts.Token);
                    }
                }

                // Advances by the manifest size rather than the bytes actually received, so each
                // file's baseline matches the totalBytes scale.
                done += fileTotal;
            }

            // Verifica final: tudo que o manifesto lista tem que estar igual,
            // senão não fica pronto para jogar.
            IReadOnlyList<ManifestFile> stillWrong = _sync.MissingOrStale(manifest);
            // The disk is checked again after all downloads. Throwing sends control to the general
            // catch, so Fail runs and _ready stays false.
            if (stillWrong.Count > 0)
            {
                throw new InvalidDataException(
                    "Alguns arquivos ainda não conferem depois do download.");
            }

            Ready("Download concluído. Pronto para jogar.");
        }
        catch (OperationCanceledException)
        {
            SetStatus("O launcher foi fechado durante o download.");
        }
        catch (Exception ex)
        {
            Log.Error("Pipeline", ex);
            Fail(ex.Message);
        }
        finally
        {
            // Only force-update and reset are re-enabled here. PlayBtn is re-enabled by Ready or
            // Fail, so it stays disabled after a cancellation.
            _busy = false;
            ForceUpdateBtn.IsEnabled = true;
            ResetConfigsBtn.IsEnabled = true;
        }
    }

    private async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        SetStatus("Lendo manifesto…");
        try
        {
            // The manifest download gets its own 45-second timeout, and FileSync.ParseManifest
            // turns the raw bytes into a Manifest.
            byte[] raw = await _cdn.DownloadBytesAsync("manifest.enc", ct, TimeSpan.FromSeconds(45));
            Manifest manifest = FileSync.ParseManifest(raw);
            Log.Info($"Manifesto v{manifest.Version} · {manifest.Files.Count} arquivo(s)");
            return manifest;
        }
        catch (Exception ex)
        {
            Log.Error("Manifesto remoto", ex);
            // If the fetch or the parse fails but the client executable exists locally, a
            // one-entry manifest with its current size is built so the pipeline can go on.
            // Otherwise the original exception is rethrown and ends in Fail.
            string clientPath = _sync.LocalPath("ValtalioClient.exe");
            if (File.Exists(clientPath))
            {
                Log.Info("Usando cliente local — CDN indisponível");
                return new Manifest
                {
                    Version = "local",
                    Files = new List<ManifestFile> { new() { Path = "ValtalioClient.exe", Size = new FileInfo(clientPath).Length } }
                };
            }
            throw;
        }
    }

    /// <summary>
    /// Forçar update: apaga os arquivos do cliente e roda o pipeline inteiro,
    /// baixando de novo tudo o que o manifesto lista (menos o próprio launcher).
    /// </summary>
    private async void OnForceUpdate(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        SetStatus("Forçando update: apagando arquivos locais…");
        // The wipe comes first, then force: true makes the pipeline queue every listed file except
        // the launcher.
        _sync.WipeClientFiles();
        await RunPipelineAsync(force: true);
    }

    /// <summary>
    /// Reset Configs: apaga o cache/configs do cliente em %AppData%\OTClientV8\Valtalio-Retro\.
    /// NÃO reinicia — só limpa.
    /// </summary>
    private async void OnResetConfigs(object sender, RoutedEventArgs e)
    {
        if (_busy)
        {
            return;
        }

        SetStatus("Reset Configs: apagando AppData\\OTClientV8\\Valtalio-Retro…");
        // The cache delete runs on a worker thread so the window stays responsive. Afterwards all
        // three buttons are enabled. JOGAR still reruns the pipeline if _ready is false.
        await Task.Run(() => FileSync.WipeOtClientCache());
        SetStatus("Configs resetadas. Pode jogar.");
        PlayBtn.IsEnabled = true;
        ForceUpdateBtn.IsEnabled = true;
        ResetConfigsBtn.IsEnabled = true;
    }

    /// <summary>
    /// Does the same cache wipe as Reset Configs, but is triggered from the settings dialog's
    /// repair button.
    /// </summary>
    private async Task RepairGameAsync()
    {
        if (_busy)
        {
            return;
        }
        SetStatus("Reparando: limpando cache do cliente…");
        await Task.Run(() => FileSync.WipeOtClientCache());
        SetStatus("Cache do cliente limpo. Pronto para jogar.");
        PlayBtn.IsEnabled = true;
        ForceUpdateBtn.IsEnabled = true;
        ResetConfigsBtn.IsEnabled = true;
    }

    private void Ready(string detail)
    {
        _ready = true;
        StatusTitle.Text = "PRONTO PARA JOGAR";
        SetBars(1, 1, indeterminate: false);
        SetStatus(detail);
        SpeedLabel.Text = "";
        EtaLabel.Text = "";
        SizeLabel.Text = "100%";
        PlayBtn.IsEnabled = true;
        ForceUpdateBtn.IsEnabled = true;
        ResetConfigsBtn.IsEnabled = true;
    }

    /// <summary>
    /// Play is enabled so the user can retry. With _ready false, that click reruns the pipeline. A
    /// hidden window is shown so the error is seen.
    /// </summary>
    private void Fail(string detail)
    {
        _ready = false;
        StatusTitle.Text = "ALGO DEU ERRADO";
        SetBars(0, 0, indeterminate: false);
        SetStatus(detail);
        PlayBtn.IsEnabled = true;
        ForceUpdateBtn.IsEnabled = true;
        ResetConfigsBtn.IsEnabled = true;
        if (!IsVisible)
        {
            Show();
            Activate();
        }
    }

    /// <summary>
    /// Completes synchronously; the Task return only fits the awaiting caller. The started process
    /// is not awaited, and play stays enabled so another client can be opened.
    /// </summary>
    private Task LaunchGame()
    {
        if (_busy)
        {
            return Task.CompletedTask;
        }

        // Falls back to the default executable name when no manifest has been loaded yet or it
        // resolves none.
        string exeName = _manifest?.ResolveExecutable() ?? "ValtalioClient.exe";
        string exe;
        try
        {
            exe = _sync.LocalPath(exeName);
        }
        catch (Exception ex)
        {
            Fail(ex.Message);
            return Task.CompletedTask;
        }

        if (!File.Exists(exe))
        {
            Fail($"Não achei {exeName} em {InstallPaths.Root}.");
            return Task.CompletedTask;
        }

        try
        {
            Log.Info("Iniciando " + exe);
            // Native.HoldLaunchGate is called immediately before the client process starts.
            Native.HoldLaunchGate();
            // The working directory is the executable's folder, or the install root if that folder
            // cannot be determined.
            Process.Start(new ProcessStartInfo
            {
                FileName = exe,
                WorkingDirectory = Path.GetDirectoryName(exe) ?? _sync.Root,
                UseShellExecute = false
            });
            SetStatus("Cliente iniciado. Clique em JOGAR de novo para abrir outro.");
            PlayBtn.IsEnabled = true;
        }
        catch (Exception ex)
        {
            Log.Error("Launch", ex);
            Fail("Não foi possível abrir o cliente: " + ex.Message);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Closing a visible window also raises OnClosing, which cancels _cts. When the window is
    /// hidden, the application is shut down directly.
    /// </summary>
    private void Quit()
    {
        if (IsVisible)
        {
            Close();
        }
        else
        {
            Application.Current.Shutdown();
        }
    }

    /// <summary>
    /// With a known Content-Length the bar shows bytes/total; for example, 5 MB of 20 MB fills 25%.
    /// With an unknown length the bar is fixed at 15% beside the byte count. With zero bytes only
    /// the text changes.
    /// </summary>
    private void ShowLauncherUpdate(string detail, long bytes = 0)
    {
        if (!IsVisible)
        {
            Show();
            Activate();
        }

        StatusTitle.Text = "ATUALIZANDO O LAUNCHER";
        // _xferStart starts on the first launcher-update report, so the speed is measured from
        // there. The client download resets it before its own batch.
        if (_xferStart == default)
        {
            _xferStart = DateTime.UtcNow;
        }

        SetStatus(string.IsNullOrWhiteSpace(detail) ? "Baixando a nova versão." : detail);

        // Barra de tamanho total usa o Content-Length do HTTP.
        long total = CdnClient.LastContentLength;
        if (bytes > 0 && total > 0)
        {
            SetBars(0, Math.Clamp((double)bytes / total, 0, 1), indeterminate: false, got: bytes, max: total);
        }
        else if (bytes > 0)
        {
            SetBars(0, 0.15, indeterminate: false, got: bytes, max: 0);
        }
    }

    /// <summary>
    /// Only the header is restored. The bars keep their last values until the next SetBars call.
    /// </summary>
    private void HideLauncherUpdate()
    {
        StatusTitle.Text = "BAIXANDO O VALTALIO";
    }

    private void SetStatus(string detail) => StatusDetail.Text = detail;

    /// <summary>
    /// Barra de progresso — o fill usa Width absoluta calculada do ActualWidth atual
    /// da Grid (900px default se ainda não foi medido). Sem total em bytes, o texto de
    /// tamanho mostra só a porcentagem.
    /// </summary>
    private void SetBars(double partial, double total, bool indeterminate, long got = 0, long max = 0)
    {
        // Only total drives the fill width, clamped to [0,1].
        total = Math.Clamp(total, 0, 1);

        double trackWidth = BarTotalTrack.ActualWidth;
        // Before the first layout pass ActualWidth is 0, so 900 px stands in.
        if (trackWidth < 1) trackWidth = 900;

        if (indeterminate)
        {
            FillTotal.Width = 0;
            SizeLabel.Text = "";
            SpeedLabel.Text = "";
            EtaLabel.Text = "";
            return;
        }

        // Example: a track of 800 px at total 0.65 gives a fill of 520 px.
        FillTotal.Width = trackWidth * total;

        if (max > 0)
        {
            // P0 renders the fraction as a whole percentage in the current culture's format.
            SizeLabel.Text = $"{Human(got)} / {Human(max)}  ({total:P0})";
        }
        else
        {
            SizeLabel.Text = $"{total:P0}";
        }

        // velocidade média (bytes baixados / segundos decorridos)
        double elapsedSec = (DateTime.UtcNow - _xferStart).TotalSeconds;
        // The 0.4 s threshold keeps the first few reports from showing huge speeds computed over a
        // tiny elapsed time.
        if (got > 0 && elapsedSec > 0.4)
        {
            double bytesPerSec = got / elapsedSec;
            SpeedLabel.Text = "Velocidade: " + Human((long)bytesPerSec) + "/s";
            // Example: max 1000 MB and got 400 MB at 10 MB/s leaves 60 s, shown as 01m 00s. At
            // 5400 s the hours branch shows 1h 30m.
            if (max > got && bytesPerSec > 1)
            {
                double remainingSec = (max - got) / bytesPerSec;
                var rem = TimeSpan.FromSeconds(remainingSec);
                EtaLabel.Text = rem.TotalHours >= 1
                    ? $"Tempo restante: {rem.Hours}h {rem.Minutes:00}m"
                    : $"Tempo restante: {rem.Minutes:00}m {rem.Seconds:00}s";
            }
            else
            {
                EtaLabel.Text = "";
            }
        }
    }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or GB is reached. Examples: 512 gives "512
    /// B", 1536 gives "1.5 KB", and 2 TB stays "2048.0 GB". The decimal separator follows the
    /// current culture.
    /// </summary>
    private static string Human(long bytes)
    {
        double v = bytes;
        string[] units = { "B", "KB", "MB", "GB" };
        int i = 0;
        while (v >= 1024 && i < units.Length - 1)
        {
            v /= 1024;
            i++;
        }

        return i == 0 ? $"{v:0} {units[i]}" : $"{v:0.0} {units[i]}";
    }
}
