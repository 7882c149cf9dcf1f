// Stand-in for the host program's logging, profiling, working folder, timeouts and exceptions.
using System;
using System.IO;
using NiceIO;
using Pram.ProcessUtils;

namespace Pram
{
    public enum LogLevel
    {
        Minimal,
        Normal,
        Information,
        Verbose,
        Debug,
        Warning
    }

    /// <summary>
    /// Writes to the console's error stream, so a command's own results on standard output stay apart.
    /// </summary>
    public static class Log
    {
        public static void Line(string text, LogLevel level = LogLevel.Normal) => Console.Error.WriteLine(text);

        public static void Line(Func<string> text, LogLevel level = LogLevel.Normal) => Line(text(), level);

        public static void Text(string text, LogLevel level = LogLevel.Normal) => Line(text, level);

        public static void Text(Func<string> text, LogLevel level = LogLevel.Normal) => Line(text(), level);
    }

    public static class Profile
    {
        public static void Section(string name, Action action) => Section<object>(name, () =>
        {
            action();
            return null;
        });

        public static T Section<T>(string name, Func<T> func)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var result = func();
            Log.Line($"{name}: {stopwatch.Elapsed.TotalSeconds:0.00}s", LogLevel.Verbose);
            return result;
        }
    }

    public static class PramUtil
    {
        /// <summary>
        /// The host's working folder, where providers keep their caches.
        /// </summary>
        public static NPath PramDirectory { get; set; } = new NPath(Directory.GetCurrentDirectory()).Combine(".pram");
    }

    public struct Timeout
    {
        Timeout(TimeSpan value)
        {
            Value = value;
        }

        public TimeSpan Value { get; }

        public bool IsInfinite => Value == System.Threading.Timeout.InfiniteTimeSpan;

        public static Timeout Zero => new Timeout(TimeSpan.Zero);

        public static Timeout Infinite => new Timeout(System.Threading.Timeout.InfiniteTimeSpan);

        public static Timeout FromSeconds(double seconds) => new Timeout(TimeSpan.FromSeconds(seconds));

        public static Timeout FromMinutes(double minutes) => new Timeout(TimeSpan.FromMinutes(minutes));
    }
}

namespace Pram.Exceptions
{
    public class PramException : Exception
    {
        public PramException(string message) : base(message) {}
    }

    public class PramFileNotFoundException : PramException
    {
        public PramFileNotFoundException(string message) : base(message) {}

        public PramFileNotFoundException(NPath path) : this($"File not found: {path}") {}
    }

    public class PramFailedInvocationException : PramException
    {
        public PramFailedInvocationException(PramShell.Result result) : base($"{(result.TimedOut ? "Timed out" : $"Failed with exit code {result.ExitCode}")}: {result.Command}\n{result.StdOut}\n{result.StdErr}")
        {
            Result = result;
        }

        public PramShell.Result Result { get; }
    }
}

namespace Pram.ExceptionHandling
{
    using Pram.Exceptions;

    /// <summary>
    /// The host's outermost handler: a PramException is the user's to read, so its message is printed
    /// and the run fails.
    /// </summary>
    public static class PramExceptionHandler
    {
        public static int Run(Func<int> command)
        {
            try
            {
                return command();
            }
            catch (PramException e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
