/*
 * Appends timestamped lines to one log file in the data directory, with writes serialized by a
 * single lock. Before each write, a file larger than 1 MiB is renamed to a ".1" copy that replaces
 * any earlier one, so at most the current file and one older copy remain. Every failure, including
 * a failure to create the folder, is swallowed.
 */
using System;
using System.IO;
using System.Text;

namespace GaldeLio.Core.Services;

public static class Log
{
    private static readonly object Gate = new();
    private const long MaxBytes = 1_048_576;

    public static string FilePath => Path.Combine(AppPaths.LogDir, "galdelio.log");

    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("AVISO", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERRO", message, ex);

    private static void Write(string level, string message, Exception? ex)
    {
        try
        {
            lock (Gate)
            {
                var path = FilePath;
                var fi = new FileInfo(path);
                // Rotation happens on the first write after the file goes past 1,048,576 bytes, so
                // that single write can push the file somewhat over the limit.
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    var old = path + ".1";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(path, old);
                }
                var sb = new StringBuilder();
                // The timestamp uses local time, not UTC.
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")).Append(" [").Append(level).Append("] ").Append(message);
                if (ex is not null)
                {
                    // erro: exceção completa com stack trace; aviso: só tipo e mensagem
                    if (level == "ERRO") sb.AppendLine().Append(ex);
                    else sb.Append(" | ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
                }
                sb.AppendLine();
                File.AppendAllText(path, sb.ToString(), Encoding.UTF8);
            }
        }
        catch
        {
            // logging nunca derruba o app
        }
    }
}
