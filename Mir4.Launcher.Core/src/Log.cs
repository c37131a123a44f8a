namespace Mir4.Launcher.Core;

using System;
using System.IO;

/// Log do launcher: cada chamada acrescenta uma linha, com a hora e o
/// nível, em launcher.log na pasta do programa. Chamado de várias threads.
internal static class Log
{
    private static readonly object Gate = new();
    private static readonly string FilePath = Path.Combine(AppContext.BaseDirectory, "launcher.log");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message) => Write("ERROR", message);

    private static void Write(string level, string message)
    {
        lock (Gate)
            File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}");
    }
}
