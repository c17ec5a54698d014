using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Base;

/// <summary>
/// Writes log lines to the console from one background thread. Each line carries the time (since
/// start or of the clock) and, when set, the name of the logging thread.
/// </summary>
public class Logger
{
    public static Logger Instance;
    public static bool RelativeTimestamp;
    public static bool LogThreadName;
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();
    private readonly BlockingCollection<string> Lines;

    private Logger(int capacity)
    {
        Lines = new BlockingCollection<string>(capacity);
    }

    /// <summary>
    /// Creates a logger whose lines wait for the console in a queue of the given capacity; a
    /// caller blocks while the queue is full.
    /// </summary>
    public static Logger CreateConsoleLogger(int capacity)
    {
        Logger logger = new Logger(capacity);
        Thread thread = new Thread(() =>
        {
            foreach (string line in logger.Lines.GetConsumingEnumerable())
                Console.WriteLine(line);
        });
        thread.Name = "logger";
        thread.IsBackground = true;
        thread.Start();
        return logger;
    }

    /// <summary>
    /// Logs one line through the Instance; without an Instance the line is dropped.
    /// </summary>
    public static void Log(string text)
    {
        string time = RelativeTimestamp ? SinceStart.Elapsed.ToString(@"hh\:mm\:ss\.fff") : DateTime.Now.ToString("HH:mm:ss.fff");
        string threadName = LogThreadName && Thread.CurrentThread.Name != null ? $" [{Thread.CurrentThread.Name}]" : "";
        Instance?.Lines.Add($"{time}{threadName} {text}");
    }
}
