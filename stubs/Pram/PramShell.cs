// Stand-in for the host program's process running: the shell, command line tools and tools aimed at one environment.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using NiceIO;
using Pram.Exceptions;

namespace Pram.ProcessUtils
{
    public static class PramShell
    {
        public static string HostPlatformExe => OperatingSystem.IsWindows() ? ".exe" : "";

        public static Timeout DefaultTimeout => Timeout.FromMinutes(2);

        public class Command
        {
            public string Executable { get; set; }
            public IEnumerable<string> Arguments { get; set; } = Array.Empty<string>();
            public Dictionary<string, string> EnvVars { get; set; } = new Dictionary<string, string>();

            public override string ToString() => new[] { Executable }.Concat(Arguments).Select(a => a.Contains(' ') || a.Length == 0 ? a.InQuotes() : a).SeparateWithSpace();
        }

        public class Result
        {
            public Command Command { get; set; }
            public string StdOut { get; set; }
            public string StdErr { get; set; }
            public int ExitCode { get; set; }
            public bool TimedOut { get; set; }
            public bool Success => ExitCode == 0 && !TimedOut;

            public void ThrowOnTimeout()
            {
                if (TimedOut)
                    throw new PramFailedInvocationException(this);
            }

            public void ThrowIfNotSuccessful()
            {
                if (!Success)
                    throw new PramFailedInvocationException(this);
            }

            public bool AnyOutputContains(string text) => StdOut.Contains(text) || StdErr.Contains(text);

            public Result ReplaceCRLFWithLF()
            {
                StdOut = StdOut.Replace("\r\n", "\n");
                StdErr = StdErr.Replace("\r\n", "\n");
                return this;
            }
        }

        /// <summary>
        /// Runs the command to its end or until the timeout passes, copying its output to the given streams as it arrives.
        /// </summary>
        public static Result Execute(Command command, Timeout timeout, bool throwOnFailure, Stream appOutput = null, Stream appError = null)
        {
            var startInfo = new ProcessStartInfo(command.Executable)
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                UseShellExecute = false
            };
            foreach (var argument in command.Arguments)
                startInfo.ArgumentList.Add(argument);
            foreach (var envVar in command.EnvVars ?? new Dictionary<string, string>())
                startInfo.Environment[envVar.Key] = envVar.Value;

            using var process = Process.Start(startInfo);
            process.StandardInput.Close();
            var stdOut = Capture(process.StandardOutput.BaseStream, appOutput);
            var stdErr = Capture(process.StandardError.BaseStream, appError);
            var exited = timeout.IsInfinite ? process.WaitForExit(-1) : process.WaitForExit(timeout.Value);
            if (!exited)
                process.Kill(true);
            process.WaitForExit();
            var result = new Result
            {
                Command = command,
                StdOut = stdOut.Result,
                StdErr = stdErr.Result,
                ExitCode = exited ? process.ExitCode : -1,
                TimedOut = !exited
            };
            if (throwOnFailure)
                result.ThrowIfNotSuccessful();
            return result;
        }

        static async Task<string> Capture(Stream source, Stream copy)
        {
            var captured = new MemoryStream();
            var buffer = new byte[8192];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                captured.Write(buffer, 0, read);
                if (copy != null)
                {
                    copy.Write(buffer, 0, read);
                    copy.Flush();
                }
            }
            return Encoding.UTF8.GetString(captured.ToArray());
        }

        /// <summary>
        /// Starts a process that keeps running on its own; nothing waits for it.
        /// </summary>
        public static Process ExecuteDaemon(NPath executable, string[] arguments)
        {
            var startInfo = new ProcessStartInfo(executable.ToString(), arguments) { UseShellExecute = false };
            return Process.Start(startInfo);
        }
    }

    public class NameList : List<string>
    {
        public void Add(params string[] names) => AddRange(names);
    }

    /// <summary>
    /// A program found in a folder named by the first set environment variable (in one of its search paths, or one
    /// level below), else on PATH.
    /// </summary>
    public class CommandLineTool
    {
        readonly string _executableName;

        public CommandLineTool(string executableName)
        {
            _executableName = executableName;
        }

        protected NameList EnvVars { get; } = new NameList();
        protected NameList SearchPaths { get; } = new NameList();

        public virtual NPath Executable
        {
            get
            {
                var root = EnvVars.Select(Environment.GetEnvironmentVariable).FirstOrDefault(v => !string.IsNullOrEmpty(v));
                var sdkFolders = root == null
                    ? Array.Empty<NPath>()
                    : SearchPaths.Select(s => new NPath(root).Combine(s)).Where(s => s.DirectoryExists()).SelectMany(s => s.AsEnumerable().Concat(s.Directories().OrderByDescending(d => d.FileName)));
                var pathFolders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries).Select(p => new NPath(p));
                return sdkFolders.Concat(pathFolders).Select(f => f.Combine(_executableName)).FirstOrDefault(f => f.FileExists()) ?? _executableName;
            }
        }

        public bool Exists() => Executable.FileExists();

        public PramShell.Result Execute(params string[] arguments) => Execute(arguments, PramShell.DefaultTimeout);

        public PramShell.Result Execute(string[] arguments, bool throwOnFailure) => Execute(arguments, PramShell.DefaultTimeout, throwOnFailure);

        public PramShell.Result Execute(string[] arguments, Timeout timeout, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null)
        {
            var command = new PramShell.Command { Executable = Executable.ToString(), Arguments = InjectEnvironmentArguments(arguments).ToArray() };
            return InvokeCommand(command, timeout, throwOnFailure, appOutput, appError);
        }

        public PramShell.Result ExecuteNoThrow(params string[] arguments) => Execute(arguments, false);

        protected virtual IEnumerable<string> InjectEnvironmentArguments(IEnumerable<string> arguments) => arguments;

        protected internal virtual PramShell.Result InvokeCommand(PramShell.Command command, Timeout timeout, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null)
            => PramShell.Execute(command, timeout, throwOnFailure, appOutput, appError);
    }

    /// <summary>
    /// A command line tool aimed at one environment; its commands run through the tool's own InvokeCommand.
    /// </summary>
    public class EnvironmentCommandLineTool : CommandLineTool
    {
        readonly CommandLineTool _tool;

        public EnvironmentCommandLineTool(EnvironmentId environmentId, CommandLineTool tool) : base(null)
        {
            EnvironmentId = environmentId;
            _tool = tool;
        }

        public EnvironmentId EnvironmentId { get; }

        public override NPath Executable => _tool.Executable;

        protected internal override PramShell.Result InvokeCommand(PramShell.Command command, Timeout timeout, bool throwOnFailure = true, Stream appOutput = null, Stream appError = null)
            => _tool.InvokeCommand(command, timeout, throwOnFailure, appOutput, appError);
    }
}
