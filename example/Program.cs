// Starts a client slot through EngineDriver: dotnet run --project example -- SLOT [ENGINE_PATH]
// The engine defaults to the stand-in in this program's folder, with the game's stand-in beside it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mir4.Launcher.Core;

var slot = int.Parse(args[0]);
var engine = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "Mir4Launcher"));

EngineDriver.EnsureRegistry(Path.Combine(Path.GetDirectoryName(engine)!, "Mir4G"));
var pid = await EngineDriver.StartSlotAsync(engine, slot, "Game Start {0}", Console.WriteLine,
    installButtonTextTemplate: "Instal|Verific");
Console.WriteLine($"Mir4G pid={pid} alive={EngineDriver.IsGameAlive(pid)}");

Console.WriteLine("Esperando o engine fechar…");
foreach (var running in Process.GetProcessesByName("Mir4Launcher").Where(p => p.MainModule?.FileName == engine))
    running.WaitForExit();
using var game = Process.GetProcessById(pid);
game.Kill();
game.WaitForExit();
Console.WriteLine($"Mir4G pid={pid} fechado");
