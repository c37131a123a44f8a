/*
 * Integration tests run EngineDriver against a stub engine and game placed in the test output
 * folder. They check engine hash verification and reuse, slot clicking, install-prompt
 * confirmation, timeouts and delayed engine shutdown. Tests write any prompt text into window.txt
 * before starting, then read the clicked button labels back from clicks.txt. Each instance records
 * the Mir4G ids already running, so Dispose kills only the games that test started, then any
 * engine launched from this folder.
 */
namespace Tests;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Mir4.Launcher.Core;
using Xunit;

/// Os jobs do EngineDriver contra o engine e o jogo de stubs/ (copiados para a
/// pasta dos testes). Os testes contam processos Mir4G, então não rodam em paralelo.
public sealed class EngineDriverTests : IDisposable
{
    private static readonly string Engine = Path.Combine(AppContext.BaseDirectory, "Mir4Launcher");
    private static readonly string Window = Path.Combine(AppContext.BaseDirectory, "window.txt");
    private static readonly string Clicks = Path.Combine(AppContext.BaseDirectory, "clicks.txt");
    /// <summary>
    /// xUnit builds a new instance per test, so this snapshot is taken just before each test and
    /// separates its new games from earlier ones.
    /// </summary>
    private readonly HashSet<int> gamesBefore = EngineDriver.SnapshotGamePids();

    /// <summary>
    /// Removes prompt text left by an earlier test so the engine starts without one unless the test
    /// writes it.
    /// </summary>
    public EngineDriverTests() => File.Delete(Window);

    /// Mata o jogo e depois o engine que o teste abriu (o engine recolhe o jogo que iniciou).
    public void Dispose()
    {
        foreach (var game in Process.GetProcessesByName("Mir4G").Where(p => !gamesBefore.Contains(p.Id)))
            KillAndWait(game);
        // Matching on the executable path leaves engines launched from anywhere else running.
        foreach (var engine in Process.GetProcessesByName("Mir4Launcher").Where(p => p.MainModule?.FileName == Engine))
            KillAndWait(engine);
    }

    private static void KillAndWait(Process process)
    {
        process.Kill();
        // The wait is capped at five seconds so a stuck process cannot hang teardown.
        process.WaitForExit(5000);
    }

    [Fact]
    public void EnsureEngineRefusesAMissingPathAndAWrongHash()
    {
        Assert.Throws<FileNotFoundException>(() => EngineDriver.EnsureEngine(Engine + ".missing", _ => { }));
        Assert.Throws<InvalidOperationException>(() => EngineDriver.EnsureEngine(Engine, _ => { }, new string('0', 64)));
        // Neither refusal may leave an engine from this folder running.
        Assert.DoesNotContain(Process.GetProcessesByName("Mir4Launcher"), p => p.MainModule?.FileName == Engine);
    }

    [Fact]
    public void EnsureEngineAcceptsALowercaseHashAndReusesTheRunningEngine()
    {
        // Convert.ToHexString yields uppercase digits; lowercasing shows the hash comparison
        // ignores case.
        var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Engine))).ToLowerInvariant();
        var started = EngineDriver.EnsureEngine(Engine, _ => { }, hash);
        // The second call's callback throws, so getting the same Id back proves the running engine
        // was reused.
        Assert.False(started.HasExited);
        // A blank expected hash skips the check.
        Assert.Equal(started.Id, EngineDriver.EnsureEngine(Engine, _ => throw new Exception("started again"), " ").Id);
    }

    [Fact]
    public async Task StartSlotAsyncClicksThatSlotAndReturnsTheNewGame()
    {
        // Slot 2 formats the template to "Game Start 2"; a close delay of zero keeps the engine
        // open.
        var pid = await EngineDriver.StartSlotAsync(Engine, 2, "Game Start {0}", _ => { }, engineCloseAfterSeconds: 0);

        Assert.Equal(new[] { "Game Start 2" }, File.ReadAllLines(Clicks));
        Assert.DoesNotContain(pid, gamesBefore);
        Assert.Contains(pid, EngineDriver.SnapshotGamePids());
        Assert.True(EngineDriver.IsGameAlive(pid));
        KillAndWait(Process.GetProcessById(pid));
        Assert.False(EngineDriver.IsGameAlive(pid));
    }

    [Fact]
    public async Task StartSlotAsyncConfirmsAnInstallPromptThenStartsTheGame()
    {
        File.WriteAllLines(Window, new[] { "Instalar atualização" });

        // The prompt begins with "Instal", one part of the install template, and must be clicked
        // before the slot button.
        var pid = await EngineDriver.StartSlotAsync(Engine, 1, "Game Start {0}", _ => { },
            installButtonTextTemplate: "Instal|Verific", engineCloseAfterSeconds: 0);

        Assert.Equal(new[] { "Instalar atualização", "Game Start 1" }, File.ReadAllLines(Clicks));
        Assert.True(EngineDriver.IsGameAlive(pid));
    }

    [Fact]
    public async Task StartSlotAsyncEndsInTimeoutWhenNoButtonMatches()
    {
        // Slot 4 never gets a matching button, so when this token fires the call must report
        // TimeoutException with nothing clicked.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));

        await Assert.ThrowsAsync<TimeoutException>(() =>
            EngineDriver.StartSlotAsync(Engine, 4, "Game Start {0}", _ => { }, cts.Token, engineCloseAfterSeconds: 0));
        Assert.Empty(File.ReadAllLines(Clicks));
    }

    [Fact]
    public void ScheduleEngineCloseNeverClosesOnZeroAndWaitsAtLeastThreeSeconds()
    {
        using var kept = Process.Start("sleep", "30");
        using var closed = Process.Start("sleep", "30");
        try
        {
            EngineDriver.ScheduleEngineClose(kept, 0);
            EngineDriver.ScheduleEngineClose(closed, 1);

            // One second was requested, yet the process is still alive at two, showing the
            // three-second floor; it must exit within five more.
            Assert.False(closed.WaitForExit(2000));
            Assert.True(closed.WaitForExit(5000));
            Assert.False(kept.HasExited);
        }
        finally
        {
            kept.Kill();
            closed.Kill();
        }
    }
}
