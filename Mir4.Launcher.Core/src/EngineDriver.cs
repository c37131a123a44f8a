/*
 * Starts game instances through an external launcher process (the "engine") by driving its UI with
 * FlaUI automation. The engine binary is optionally checked against a SHA-256 hash, then reused if
 * already running or started. A newly started engine has its window hidden, and a background task
 * keeps it hidden. StartSlotAsync ties these steps together: it records the game's process IDs,
 * clicks the slot's start button (confirming an install prompt once if asked), and waits for a new
 * game process. It then centres that process's windows and schedules the engine to close.
 * Background tasks are fire-and-forget and swallow their own errors.
 */
namespace Mir4.Launcher.Core;

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

public static class EngineDriver
{
    /// <summary>
    /// The game's process IDs at the moment of the call; StartSlotAsync keeps this as the "before"
    /// set and finds the new game by set difference.
    /// </summary>
    public static HashSet<int> SnapshotGamePids()
        => new HashSet<int>(Process.GetProcessesByName("Mir4G").Select(p => p.Id));

    /// Abre o engine (ou reusa) esperando a janela aparecer.
    /// Antes disso confere o binário do engine (caminho existe e, se houver,
    /// hash esperado) — engine adulterado/substituído aborta o lançamento.
    public static Process EnsureEngine(
        string engineExe,
        Action<string> status,
        string? expectedSha256 = null
    )
    {
        // An absolute path is needed because it is compared with the MainModule path of running
        // launchers when deciding whether to reuse one.
        var full = Path.GetFullPath(engineExe);
        if (!File.Exists(full))
            throw new FileNotFoundException(
                "Engine não encontrado: " + full + " (game.enginePath). "
                + "A instalação precisa da cópia intacta do launcher oficial assinado."
            );

        // A null or blank hash skips the check. Convert.ToHexString yields upper-case hex and the
        // comparison ignores case, so an expected hash in lower case also passes.
        if (!string.IsNullOrWhiteSpace(expectedSha256))
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            using var fs = File.OpenRead(full);
            var hex = Convert.ToHexString(sha.ComputeHash(fs));
            // Only the first 16 of the 64 hex characters are logged.
            Log.Info("engine hash conferido: " + hex[..16] + "…");
            if (!hex.Equals(expectedSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException(
                    $"O engine (launcher oficial) está alterado ou corrompido — hash esperado {expectedSha256}, "
                    + "encontrado " + hex + ". Reinstale o launcher: o binário assinado pela Wemade "
                    + "não pode ser modificado."
                );
        }

        // A running launcher is reused when its module path equals the full path. If reading
        // MainModule throws, the catch returns true, so that process counts as a match. A reused
        // engine returns here without the window hiding and watcher applied below.
        var existing = Process.GetProcessesByName("Mir4Launcher")
            .FirstOrDefault(p =>
            {
                try { return string.Equals(p.MainModule?.FileName, full, StringComparison.OrdinalIgnoreCase); }
                catch { return true; }
            });
        if (existing != null)
        {
            Log.Info($"engine já no ar pid={existing.Id}");
            return existing;
        }

        status("Abrindo o engine do jogo…");
        // Both start attempts share these settings and differ only in UseShellExecute; the working
        // directory is the exe's folder, or "." if it has none.
        ProcessStartInfo Psi(string exe, bool shell) => new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = shell,
            WindowStyle = ProcessWindowStyle.Minimized,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? ".",
        };
        Process engine;
        // The direct start runs first; only a Win32Exception triggers the shell-execute retry. No
        // verb is set, so the retry does not request elevation. A null Process from either attempt
        // becomes an InvalidOperationException.
        try
        {
            engine = Process.Start(Psi(full, false))
                ?? throw new InvalidOperationException("Não foi possível iniciar o engine.");
        }
        catch (Win32Exception)
        {
            // Tentativa 2 via shell, sem elevar.
            engine = Process.Start(Psi(full, true))
                ?? throw new InvalidOperationException("Não foi possível iniciar o engine.");
        }

        // Esconde a janelinha do engine: tira da barra de tarefas
        // (WS_EX_TOOLWINDOW) e joga pra fora da tela. O watcher repete isso
        // enquanto o engine viver.
        HideEngineWindow(engine);
        // The watcher covers windows the engine shows later, since HideEngineWindow does nothing
        // until a main window exists.
        KeepHiddenUntilExit(engine);
        return engine;
    }

    /// Refaz o esconde-janela a cada 3 s durante toda a vida do engine;
    /// sai sozinho quando o processo morre.
    private static void KeepHiddenUntilExit(Process engine)
    {
        // The loop lives only in this discarded task, so nobody awaits it; it ends once HasExited
        // turns true.
        _ = Task.Run(async () =>
        {
            while (!engine.HasExited)
            {
                await Task.Delay(3000);
                // The process may exit during the 3 s wait, hence the second HasExited check;
                // exceptions are ignored so one failed hide does not end the watch.
                try { if (!engine.HasExited) HideEngineWindow(engine); } catch { }
            }
        });
    }

    internal static void HideEngineWindow(Process engine)
    {
        try
        {
            // Refresh clears the cached MainWindowHandle; without it, a window created after the
            // first read would keep reporting zero.
            engine.Refresh();
            var h = engine.MainWindowHandle;
            // A zero handle means no main window yet; the next watcher pass or automation pass
            // tries again.
            if (h == IntPtr.Zero) return;
            // The current extended style is read and the tool-window bit OR-ed in, so every other
            // style bit is kept.
            var ex = Native.GetWindowLongPtr(h, Native.GWL_EXSTYLE).ToInt64();
            Native.SetWindowLongPtr(h, Native.GWL_EXSTYLE, (IntPtr)(ex | Native.WS_EX_TOOLWINDOW));
            // Indices 0 and 1 are the primary screen's width and height. Offsetting by 200 puts
            // the top-left corner past the bottom-right edge, e.g. 1920×1080 gives (2120, 1280).
            var vx = Native.GetSystemMetrics(0);
            var vy = Native.GetSystemMetrics(1);
            Native.MoveWindow(h, vx + 200, vy + 200, 1300, 800, true);
        }
        catch { }
    }

    /// Fecha o engine depois de N segundos do lançamento (mínimo de 3 s).
    /// 0 = não fecha.
    public static void ScheduleEngineClose(Process engine, int delaySeconds)
    {
        // Zero or a negative value means no close. Positive values below 3 are raised to 3: 1
        // waits 3 s, 10 waits 10 s.
        if (delaySeconds <= 0) return;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(3, delaySeconds)));
                if (!engine.HasExited) engine.Kill();
            }
            catch { }
        });
    }

    /// Abre o engine, clica o botão "Game Start" do cliente slot N e espera
    /// o jogo nascer. Devolve o pid do Mir4G.exe.
    public static async Task<int> StartSlotAsync(
        string engineExe, int slot, string buttonTextTemplate,
        Action<string> status, CancellationToken ct = default,
        string? expectedSha256 = null,
        string? installButtonTextTemplate = null,
        int engineCloseAfterSeconds = 10   // 0 = não fecha
    )
    {
        var engine = EnsureEngine(engineExe, status, expectedSha256);
        // The snapshot is taken after the engine is up and before the click, so any game process
        // already running is excluded from the result.
        var before = SnapshotGamePids();
        Log.Info($"slot {slot}: engine pid={engine.Id} | Mir4G antes={string.Join(",", before)}");

        // The template is formatted with the slot as {0} and then compiled as a regex. For
        // example, "Client {0}.*Start" with slot 2 becomes "Client 2.*Start". The install template
        // is used as-is, without the slot.
        var pattern = new Regex(string.Format(buttonTextTemplate, slot),
                                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        Regex? installPattern = string.IsNullOrWhiteSpace(installButtonTextTemplate)
            ? null
            : new Regex(installButtonTextTemplate, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        status($"Comandando o engine (cliente {slot})…");
        // The blocking automation loop runs on the thread pool. It makes up to 90 passes with a 1
        // s sleep each, plus search time. Cancellation during the loop returns false, which
        // surfaces as the TimeoutException below. Cancellation before the task starts instead
        // throws OperationCanceledException from the await.
        var clicked = await Task.Run(() =>
        {
            using var automation = new FlaUI.UIA3.UIA3Automation();
            using var app = FlaUI.Core.Application.Attach(engine.Id);

            var installClicked = false;
            for (var i = 0; i < 90 && !ct.IsCancellationRequested; i++)
            {
                try
                {
                    var win = app.GetMainWindow(automation);
                    HideEngineWindow(engine);   // o WinGUI reaparece ao trocar de página
                    if (win == null) { Thread.Sleep(1000); continue; }
                    var cf = new FlaUI.Core.Conditions.ConditionFactory(automation.PropertyLibrary);
                    var btns = win.FindAllDescendants(cf.ByControlType(FlaUI.Core.Definitions.ControlType.Button));
                    foreach (var b in btns)
                    {
                        // The label is built from the button's Text descendants joined by spaces,
                        // not from the button's own Name.
                        var texts = b.FindAllDescendants(cf.ByControlType(FlaUI.Core.Definitions.ControlType.Text))
                                     .Select(t => t.Properties.Name.Value ?? "");
                        var label = string.Join(" ", texts);
                        if (pattern.IsMatch(label))
                        {
                            // The Invoke pattern is preferred; if it is unsupported, the access
                            // throws and a mouse click is used instead.
                            try { b.Patterns.Invoke.Pattern.Invoke(); }
                            catch { b.Click(); }
                            return true;
                        }
                    }
                    // Se o engine pedir instalação/verificação, confirma uma
                    // vez e continua esperando o "Game Start".
                    if (installPattern != null && !installClicked)
                    {
                        // At most one install button is clicked per call. It matches on either the
                        // joined label or the button's own Name, and the loop keeps waiting for
                        // the start button afterwards.
                        foreach (var b in btns)
                        {
                            var texts = b.FindAllDescendants(cf.ByControlType(FlaUI.Core.Definitions.ControlType.Text))
                                         .Select(t => t.Properties.Name.Value ?? "");
                            var label = string.Join(" ", texts).Trim();
                            if (!installPattern.IsMatch(label) && !installPattern.IsMatch(b.Properties.Name.Value ?? ""))
                                continue;
                            try { b.Patterns.Invoke.Pattern.Invoke(); }
                            catch { b.Click(); }
                            installClicked = true;
                            status("Engine pediu instalação/verificação — confirmado; esperando o Game Start…");
                            break;
                        }
                    }
                }
                catch { }
                // Any exception in a pass, such as a stale element or a missing window, is
                // swallowed, and the pass retries after this sleep.
                Thread.Sleep(1000);
            }
            return false;
        }, ct);
        if (!clicked)
        {
            Log.Error($"slot {slot}: botão Game Start não encontrado no engine");
            throw new TimeoutException("Não encontrei o botão do jogo no engine (Game Start).");
        }
        Log.Info($"slot {slot}: botão Game Start clicado");

        status("Esperando o jogo abrir…");
        // The game gets 120 polls of 500 ms, about 60 s. Cancellation makes Task.Delay throw
        // OperationCanceledException rather than fall through to the timeout.
        for (var i = 0; i < 120 && !ct.IsCancellationRequested; i++)
        {
            await Task.Delay(500, ct);
            var now = SnapshotGamePids();
            // If several new game processes appear, only the first listed is returned and centred;
            // the engine close is scheduled only on this success path.
            var nasceu = now.Except(before).ToList();
            if (nasceu.Count > 0)
            {
                Log.Info($"slot {slot}: jogo nasceu pid={string.Join(",", nasceu)}");
                CenterGameWindows(nasceu[0]);
                ScheduleEngineClose(engine, engineCloseAfterSeconds);
                return nasceu[0];
            }
        }
        Log.Error($"slot {slot}: nenhum Mir4G.exe nasceu após o clique (engine pid={engine.Id})");
        throw new TimeoutException("O engine não abriu o jogo (Game Start clicado, mas nenhum Mir4G.exe nasceu).");
    }

    /// Centraliza na tela a janela do jogo. Reposiciona toda janela visível
    /// do pid; tenta a cada segundo, até `attempts` vezes.
    public static void CenterGameWindows(int pid, int attempts = 60)
    {
        // Each attempt enumerates top-level windows and moves every visible one owned by the pid
        // to a centred 1280×720 rectangle, clamped at 0. A 1920×1080 screen gives (320, 180); a
        // 1024×768 screen gives (0, 24). The first attempt that moves anything ends the task.
        _ = Task.Run(() =>
        {
            for (var i = 0; i < attempts; i++)
            {
                var moved = 0;
                Native.EnumWindows((h, _) =>
                {
                    if (Native.GetWindowThreadProcessId(h, out var p) != 0
                        && (int)p == pid
                        && Native.IsWindowVisible(h))
                    {
                        var sw = Native.GetSystemMetrics(0);
                        var sh = Native.GetSystemMetrics(1);
                        Native.MoveWindow(h, Math.Max(0, (sw - 1280) / 2), Math.Max(0, (sh - 720) / 2),
                                          1280, 720, true);
                        moved++;
                    }
                    // Returning true continues the enumeration, so all matching windows are moved,
                    // not just the first.
                    return true;
                }, IntPtr.Zero);
                if (moved > 0) { Log.Info($"janela do jogo (pid {pid}) centralizada ({moved})"); return; }
                Thread.Sleep(1000);
            }
            Log.Warn($"janela do jogo (pid {pid}) não apareceu em {attempts}s");
        });
    }

    public static bool IsGameAlive(int pid)
    {
        // Any failure, such as an unknown pid, reads as not alive; the Process object is disposed
        // either way.
        try { using var p = Process.GetProcessById(pid); return !p.HasExited; }
        catch { return false; }
    }

    /// Seta HKCU\Software\Wemade\Mir4Launcher → ProgramFolder/ProgramPath.
    /// Localiza a pasta Mir4Client subindo a árvore a partir do exe (a
    /// estrutura costuma ser Mir4Client/Mir4Client/BGDownloader/… ou
    /// Mir4Client/Mir4Client/Mir4G.exe).
    public static void EnsureRegistry(string gameExePath)
    {
        try
        {
            // sobe a árvore até achar a pasta chamada Mir4Client
            var dir = Path.GetDirectoryName(gameExePath)!;
            string? clientDir = null;
            // The walk checks the exe's folder and at most five parents, stopping at the root. For
            // C:\G\A\A\Bin\game.exe where A is the target name, it checks Bin, then the inner A.
            // That gives clientDir C:\G\A\A, whose parent C:\G\A becomes ProgramFolder. If no
            // match is found, ProgramFolder is the parent of the exe's folder.
            for (var i = 0; i < 6 && clientDir == null; i++)
            {
                if (Path.GetFileName(dir).Equals("Mir4Client", StringComparison.OrdinalIgnoreCase))
                    clientDir = dir;
                else
                {
                    var up = Path.GetDirectoryName(dir);
                    if (up == null) break;
                    dir = up;
                }
            }
            var folder = clientDir != null
                ? Path.GetDirectoryName(clientDir)!
                : Path.GetDirectoryName(Path.GetDirectoryName(gameExePath)!)!;

            // CreateSubKey opens or creates the key under the current user. Any exception is
            // swallowed by the outer catch, which can leave neither value written or only
            // ProgramFolder written.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Wemade\Mir4Launcher");
            key.SetValue("ProgramFolder", Path.GetFullPath(folder));
            key.SetValue("ProgramPath", Path.GetFullPath(gameExePath));
        }
        catch { }
    }

    /// <summary>
    /// Win32 user32 imports used for window styling, moving and enumeration.
    /// </summary>
    private static class Native
    {
        internal const int GWL_EXSTYLE = -20;
        internal const long WS_EX_TOOLWINDOW = 0x00000080L;
        [DllImport("user32.dll", EntryPoint = "GetWindowLongPtrW")]
        internal static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        internal static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr value);
        [DllImport("user32.dll")]
        internal static extern bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        [DllImport("user32.dll")]
        internal static extern int GetSystemMetrics(int index);
        [DllImport("user32.dll")] internal static extern bool EnumWindows(EnumProc cb, IntPtr lparam);
        [DllImport("user32.dll")] internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint pid);
        [DllImport("user32.dll")] internal static extern bool IsWindowVisible(IntPtr hWnd);
        /// <summary>
        /// Callback for EnumWindows: returning true continues the enumeration, false stops it.
        /// </summary>
        internal delegate bool EnumProc(IntPtr hWnd, IntPtr lparam);
    }
}
