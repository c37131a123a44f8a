// Stand-in for the game's official launcher (the engine), which exists only on Windows. Its window
// is window.txt beside it (see the FlaUI stand-in), by default three "Game Start" buttons. It reads
// the labels that are clicked from clicks.txt: a "Game Start" button starts the game's stand-in,
// Mir4G, from this folder; any other button (an install or verify prompt) brings the default window
// back. It runs until it is killed.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

var folder = AppContext.BaseDirectory;
var window = Path.Combine(folder, "window.txt");
var clicks = Path.Combine(folder, "clicks.txt");
string[] defaultWindow = { "Game Start 1", "Game Start 2", "Game Start 3" };

if (!File.Exists(window)) File.WriteAllLines(window, defaultWindow);
File.WriteAllText(clicks, "");
using var reader = new StreamReader(new FileStream(clicks, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
while (true)
{
    var label = reader.ReadLine();
    if (label == null) { Thread.Sleep(100); continue; }
    if (label.Contains("Game Start")) Process.Start(Path.Combine(folder, "Mir4G")).Dispose();
    else File.WriteAllLines(window, defaultWindow);
}
