/*
 * Holds the shared adb and aapt command-line tools, each located through ANDROID_HOME or
 * ANDROID_SDK_ROOT plus an SDK subfolder. The adb tool starts the adb server once, before the
 * first adb command runs.
 */
using System;
using NiceIO;
using Pram.ProcessUtils;

namespace Pram.Platform.Android
{
    public static class AndroidSdk
    {
        internal static ADBCommandLineTool ADB = new ADBCommandLineTool();
        internal static AAPTCommandLineTool AAPT = new AAPTCommandLineTool();

        internal class ADBCommandLineTool : CommandLineTool
        {
            /// <summary>
            /// Lazy&lt;T&gt; runs StartServer at most once per process, and its default mode is
            /// thread-safe, so concurrent first commands start only one server.
            /// </summary>
            static readonly Lazy<object> AdbServer = new Lazy<object>(() => ADB.StartServer());

            static object StartAdbServerOnce() => AdbServer.Value;

            public ADBCommandLineTool() : base("adb" + PramShell.HostPlatformExe)
            {
                EnvVars.Add("ANDROID_HOME", "ANDROID_SDK_ROOT");
                SearchPaths.Add("platform-tools");
            }

            protected override PramShell.Result InvokeCommand(
                PramShell.Command command,
                Timeout timeout,
                bool throwOnFailure = true,
                System.IO.Stream appOutput = null,
                System.IO.Stream appError = null)
            {
                StartAdbServerOnce();
                return base.InvokeCommand(command, timeout, throwOnFailure, appOutput, appError);
            }

            /// <summary>
            /// Calls PramShell directly instead of going through InvokeCommand, which would
            /// re-enter the Lazy while it is still being evaluated.
            /// </summary>
            public object StartServer() => PramShell.ExecuteDaemon(ADB.Executable, new[] { "start-server" });
        }

        internal class AAPTCommandLineTool : CommandLineTool
        {
            public AAPTCommandLineTool() : base("aapt" + PramShell.HostPlatformExe)
            {
                EnvVars.Add("ANDROID_HOME", "ANDROID_SDK_ROOT");
                SearchPaths.Add("build-tools");
            }
        }
    }
}
