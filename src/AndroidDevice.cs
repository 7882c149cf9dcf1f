/*
 * Controls one Android device through the adb tool. Shell work goes through AdbShell, which raises
 * an error when a device service is missing and normalises line endings. The overridden
 * InvokeCommand repeats a failed command after unauthorized, offline or not-found errors, calling
 * MakeDeviceComeOnline, which escalates from connect through reconnect to restarting the adb
 * server. Installing APKs, placing apps in the system partition, starting activities and pushing
 * or pulling files are built from these calls. System installs need root and a remounted system
 * partition and may reboot, after which Reboot reconnects and WaitForSystemReady polls boot state.
 */
using System;
using System.Text.RegularExpressions;
using System.Linq;
using System.Diagnostics;
using NiceIO;
using NiceIO.Internal;
using System.Collections.Generic;
using System.IO;
using Pram.Exceptions;
using Pram.ProcessUtils;

namespace Pram.Platform.Android
{
    class AndroidDevice : EnvironmentCommandLineTool
    {
        public const ushort DEFAULT_CONNECTION_PORT = 5555;

        /// <summary>
        /// Matched against both stdout and stderr of adb connect in
        /// ConnectAndWaitForDeviceToComeOnline; a match triggers one disconnect followed by one
        /// more connect.
        /// </summary>
        static readonly Regex ConnectionRefused = new Regex("Connection refused");
        /// <summary>
        /// These three patterns classify a failed command's output in InvokeCommand. Each needs
        /// some text between "device" and the state word, so a line such as "error: device 'abc'
        /// not found" matches. DeviceNotFound also tells MakeDeviceComeOnline to try adb connect
        /// first.
        /// </summary>
        static readonly Regex DeviceNotFound = new Regex("device.+not found");
        static readonly Regex DeviceOffline = new Regex("device.+offline");
        static readonly Regex DeviceUnauthorized = new Regex("device.+unauthorized");

        /// <summary>
        /// Device-side absolute paths. DeployApk stages APK files in PramDeployments before pm
        /// install. PushUpdates treats any destination below TempDirectory specially once a
        /// permission error has been seen there.
        /// </summary>
        public static readonly NPath TempDirectory = "/data/local/tmp";
        public static readonly NPath StorageDataDirectory = "/storage/emulated/0/Android/data/";
        public static readonly NPath PramDeployments = $"{TempDirectory}/pram-deployments";

        /// <summary>
        /// Substrings of pm install output that mark a failure even when the command exits with
        /// status zero; DeployApk and DeploySystemApk check them as well as the exit status.
        /// </summary>
        public static readonly string[] InstallationFailures =
        {
            "Unable to install",
            "INSTALL_FAILED",
            "INSTALL_PARSE_FAILED"
        };

        /// <summary>
        /// Substrings that UninstallApk searches for in both stdout and stderr of pm uninstall; any
        /// hit means nothing was removed.
        /// </summary>
        public static readonly string[] UninstallFailures =
        {
            "Unknown package",
            "DELETE_FAILED",
            "Failure"
        };

        public static readonly string[] CommunicationErrors =
        {
            "Broken pipe",
        };

        /// <summary>
        /// WaitForSystemReady requires each of these names to appear somewhere in the "dumpsys -l"
        /// output before it treats the device as usable; matching is by substring.
        /// </summary>
        public static readonly string[] RequiredDeviceServices =
        {
            "package",
            "activity"
        };

        /// <summary>
        /// Captures the component that follows the MAIN action in dumpsys package output:
        /// whitespace (newlines included), one word token, more whitespace, then the activity up to
        /// the next whitespace. For "android.intent.action.MAIN:\n   1a2b3c
        /// com.example/.MainActivity" the group is "com.example/.MainActivity".
        /// </summary>
        static readonly Regex PkgInfoMainActivity = new Regex("android\\.intent\\.action\\.MAIN:\\s+\\w+\\s+(?<activity>\\S+)", RegexOptions.Singleline);
        /// <summary>
        /// '.' stops at a newline, so the group holds the rest of that line only. StatApk falls
        /// back to it when stat prints nothing.
        /// </summary>
        static readonly Regex PkgInfoLastUpdateTime = new Regex("lastUpdateTime=(?<lastUpdateTime>.+)");
        /// <summary>
        /// Captures the token after primaryCpuAbi=. GetPackageAbi turns the literal word null into
        /// an empty string.
        /// </summary>
        static readonly Regex PkgInfoPrimaryCpuAbi = new Regex("primaryCpuAbi=(?<primaryCpuAbi>\\S+)");

        /// <summary>
        /// Starts true. It is set false for the rest of the object's life when a push below
        /// TempDirectory fails with a secure_mkdirs permission error. While false, PushUpdates
        /// creates the target directories with mkdir before every push there.
        /// </summary>
        bool _canPushDirectoriesToTemp = true;

        /// <summary>
        /// AndroidSdk.ADB is the tool this instance runs. Both queries below are lazy, so
        /// constructing the object runs no adb command.
        /// </summary>
        public AndroidDevice(EnvironmentId environmentId) : base(environmentId, AndroidSdk.ADB)
        {
            // Runs on the first GetOsVersion call. It makes up to four getprop attempts and
            // returns the first non-empty stdout, throwing if all four are empty. With
            // PublicationOnly an exception is not cached, so a later call queries again.
            // Concurrent first calls may each run the query, but all of them see one published
            // value.
            OsVersion = new Lazy<string>(() =>
            {
                PramShell.Result result = null;
                for (int i = 0; i < 4; i++)
                {
                    // AdbShell throws on a failing command here, so the four attempts only cover a
                    // reply that succeeded but printed nothing.
                    result = AdbShell("getprop ro.build.version.release");
                    if (!string.IsNullOrEmpty(result.StdOut))
                    {
                        return result.StdOut;
                    }
                }
                throw new PramException($"Failed to query the OS version of {environmentId}. {result?.Command} returned nothing for 4");
            }, System.Threading.LazyThreadSafetyMode.PublicationOnly);

            // Full getprop dump, fetched on the first GetProperties call. The default Lazy mode
            // caches a thrown exception, so a failure here is rethrown on every later call.
            Properties = new Lazy<string>(() => AdbShell("getprop").StdOut);
        }

        protected override IEnumerable<string> InjectEnvironmentArguments(IEnumerable<string> arguments)
        {
            // Prepends the device selector so adb addresses this device when several are attached.
            // For example, ["shell", "ls"] becomes ["-s", "<id>", "shell", "ls"].
            return new[] { "-s", EnvironmentId.ToString() }.Concat(arguments);
        }

        public string GetOsVersion()
        {
            return OsVersion.Value;
        }

        Lazy<string> OsVersion { get; }

        public string GetProperties()
        {
            return Properties.Value;
        }

        Lazy<string> Properties { get; }

        public string GetMemInfo()
        {
            return AdbShell("cat /proc/meminfo").StdOut;
        }

        public string GetSysCtlProperties()
        {
            // With runAs null and throwOnFailure false, a non-zero exit still returns whatever
            // stdout sysctl produced. Error messages from unreadable keys are discarded on the
            // device.
            return AdbShell("sysctl -a 2>/dev/null", null, false).StdOut;
        }

        public void DeployApk(ApplicationId applicationId, NPath path, bool retail)
        {
            // The APK is staged under PramDeployments with its own file name. The finally block
            // deletes it whether installation succeeds or throws.
            var targetFile = PramDeployments.Combine(path.FileName);
            CreateDirectory(targetFile.Parent);
            // The push is outside the try, so if it throws, no delete of the staged file is
            // attempted.
            PushFileUpdate(path, targetFile);
            try
            {
                // The ten-minute timeout is turned into an exception by ThrowOnTimeout. Other
                // failures are returned and fall through to the text checks below.
                var timeout = Timeout.FromMinutes(10);
                // Non-retail installs add -r (replace an existing package) and -t (allow test-only
                // APKs). A retail install leaves a double space, e.g. pm install
                // "/data/local/tmp/pram-deployments/app.apk".
                var command = $"pm install {(retail ? "" : "-r -t")} {targetFile.InQuotes()}";
                var result = AdbShell(command, timeout, null, false);
                result.ThrowOnTimeout();
                // These two codes are checked first and throw straight away with an explanatory
                // message, so they never reach the uninstall-and-retry path below.
                if (result.StdOut.Contains("INSTALL_FAILED_TEST_ONLY"))
                {
                    throw new PramException(
                        $"Installing the apk using '{result.Command}' failed with INSTALL_FAILED_TEST_ONLY. This indicates that you are attempting to install an apk with 'testOnly' attribute enabled in the manifest.");
                }

                if (result.StdOut.Contains("INSTALL_FAILED_MEDIA_UNAVAILABLE"))
                {
                    throw new PramException(
                        $"Installing the apk using '{result.Command}' failed with INSTALL_FAILED_MEDIA_UNAVAILABLE. This may indicate that the device is currently used in storage or media server mode.");
                }

                // Any other failure, by exit status or by a known failure substring, leads to an
                // uninstall of the existing package (no throw if it is absent). The same command
                // then runs again with throwOnFailure true. That retry is judged only by its exit
                // status and timeout, not by the substrings.
                if (!result.Success || InstallationFailures.Any(result.StdOut.Contains))
                {
                    Log.Line("APK installation failed, will try force re-install", LogLevel.Minimal);
                    UninstallApk(applicationId, false);
                    AdbShell(command, timeout, null, true);
                }
            }
            finally
            {
                DeleteFile(targetFile);
            }
        }

        /// <summary>
        /// Returns /system/priv-app when privFlag is true and /system/app otherwise.
        /// DeploySystemApk and RemoveSystemApk append the application id to this path.
        /// </summary>
        public NPath SystemTargetPath(bool privFlag = true)
        {
            return "/system/" + (privFlag ? "priv-" : "") + "app";
        }

        /// <summary>
        /// Installs the APK as a user app, copies the installed files into
        /// /system/(priv-)app/&lt;id&gt; and uninstalls the user copy. It reboots unless the
        /// package already lived in that target directory. AcquireSystemAccess must get root and a
        /// writable system partition, or it throws before anything changes.
        /// </summary>
        public void DeploySystemApk(ApplicationId applicationId, NPath path, bool privFlag = true, bool retail = false)
        {
            AcquireSystemAccess();
            var userTargetDir = $"/data/app/{applicationId}";
            var targetDir = SystemTargetPath(privFlag).Combine(applicationId.ToString());
            var targetFile = targetDir.Combine("base.apk");
            // GetPackagePath does not throw here, so an uninstalled package yields an empty path.
            // onUserApp marks a copy under /data/app/<id>, and onTargetDir marks one already in
            // the chosen system directory.
            var installDir = GetPackagePath(applicationId, false).ToNPath().Parent;
            var onUserApp = installDir.ToString().StartsWith(userTargetDir);
            var onTargetDir = installDir == targetDir;

            Log.Line($"TargetDir: {targetDir}", LogLevel.Normal);
            Log.Line($"InstallDir: {installDir}", LogLevel.Normal);

            // Stops the app before its files are moved. ForceStop retries am force-stop until it
            // succeeds or the default timeout passes.
            ForceStop(applicationId, PramShell.DefaultTimeout);

            // After a user copy is removed the path is read again, because pm path may then report
            // a remaining system copy. That copy decides whether the target directory is already
            // in use.
            if (onUserApp)
            {
                if (UninstallApk(applicationId, false))
                {
                    installDir = GetPackagePath(applicationId, false).ToNPath().Parent;
                    onTargetDir = installDir == targetDir;
                }
            }

            // Removes the old location unless it is the target, then any copy in the opposite tree
            // (app vs priv-app), so the id is not left in both.
            if (!onTargetDir)
            {
                DeleteDirectory(installDir);
            }

            DeleteDirectory(SystemTargetPath(!privFlag).Combine(applicationId.ToString()));
            // mkdir -p keeps an existing directory, so its contents are cleared next.
            // CopyDirectoryContents uses cp -n, which would otherwise keep files from an older
            // system install.
            CreateDirectory(targetDir);
            DeleteDirectoryContents(targetDir);

            Log.Line($"Pushing apk to {targetFile}", LogLevel.Normal);
            // The APK goes straight into the system directory as base.apk and is installed from
            // there with -r -t. Success needs a zero exit and none of the InstallationFailures
            // substrings.
            PushFileUpdate(path, targetFile);
            Func<bool> install = () =>
            {
                Log.Line("Installing user app", LogLevel.Normal);
                var result = AdbShell($"pm install -r -t { targetFile.MakeAbsolute() }", throwOnFailure: false);
                return result.Success && !InstallationFailures.Any(result.StdOut.Contains);
            };

            // At most two install attempts. After the first failure the device reboots, root and
            // remount are acquired again, and the install directory is re-read before the second
            // attempt. If that also fails, the pushed APK is deleted and an exception asks for
            // manual cleanup.
            var okay = install();
            if (!okay)
            {
                Log.Line("Rebooting device to fix user app installation", LogLevel.Minimal);
                Reboot();
                AcquireSystemAccess();
                installDir = GetPackagePath(applicationId, false).ToNPath().Parent;
                onTargetDir = installDir == targetDir;
                Log.Line($"TargetDir: {targetDir}", LogLevel.Normal);
                Log.Line($"InstallDir: {installDir}", LogLevel.Normal);
            }

            if (!okay)
            {
                okay = install();
            }

            if (!okay)
            {
                DeleteFile(targetFile);
                throw new PramException($"Unable to pre-install as user app. Please remove all apps with the PackageId '{ applicationId }' manually and reboot the device.");
            }

            // After a successful install the pushed file is removed. The path is then read with
            // throwing enabled, and the user install's directory is copied into targetDir.
            DeleteFile(targetFile);

            installDir = GetPackagePath(applicationId).ToNPath().Parent;
            Log.Line("Copying files to target directory", LogLevel.Normal);
            CopyDirectoryContents(installDir, targetDir);
            // Uninstalling the user copy leaves only the system files. If pm uninstall fails, the
            // directory is deleted by hand and onTargetDir is cleared, so the reboot below always
            // runs in that case.
            if (!UninstallApk(applicationId, false))
            {
                DeleteDirectory(installDir);
                onTargetDir = false;
            }
            // A reboot is skipped only when the package already lived in targetDir and the
            // uninstall succeeded.
            if (!onTargetDir)
            {
                Log.Line("Rebooting device to finalize system install.", LogLevel.Minimal);
                Reboot();
            }

            // Non-retail installs switch SELinux to permissive through setenforce 0, ignoring any
            // failure.
            if (!retail)
            {
                DisableSELinuxSecurityEnforcement();
            }
        }

        /// <summary>
        /// Only copies under /data go through pm uninstall, and their directory is deleted by hand
        /// if pm refuses. Both /system/priv-app/&lt;id&gt; and /system/app/&lt;id&gt; are then
        /// deleted if present.
        /// </summary>
        public void RemoveSystemApk(ApplicationId applicationId)
        {
            AcquireSystemAccess();
            ForceStop(applicationId, PramShell.DefaultTimeout);
            var needsReboot = false;

            var installDir = GetPackagePath(applicationId, false).ToNPath().Parent;
            if (installDir.ToString().StartsWith("/data"))
            {
                if (!UninstallApk(applicationId, false))
                {
                    // needsReboot accumulates with |=, so one actual deletion anywhere is enough
                    // to reboot once at the end.
                    needsReboot |= CheckDeleteDirectory(installDir);
                }
            }

            needsReboot |= CheckDeleteDirectory(SystemTargetPath().Combine(applicationId.ToString()));
            needsReboot |= CheckDeleteDirectory(SystemTargetPath(false).Combine(applicationId.ToString()));

            if (needsReboot)
            {
                Reboot();
            }
        }

        public string StatApk(ApplicationId applicationId, bool throwOnFailure = true)
        {
            // Resolves the APK path with pm path, strips "package:" and stats it as
            // name:size:mtime, e.g. "/data/app/x/base.apk:5242880:<seconds>". All error output is
            // discarded, so an unknown package shows up as a non-zero exit or empty stdout.
            var result = AdbShell($"stat -c \"%n:%s:%Y\" $(pm path {applicationId} | sed s/package:// 2>/dev/null) 2>/dev/null", throwOnFailure: throwOnFailure);
            // A non-zero exit, which only returns here when throwOnFailure is false, gives an
            // empty string; IsApkInstalled reads that as not installed.
            if (!result.Success)
            {
                return "";
            }
            var sizeAndTimestamp = result.StdOut.Trim();
            if (!sizeAndTimestamp.Empty())
            {
                return sizeAndTimestamp;
            }
            // If stat succeeded but printed nothing, lastUpdateTime from dumpsys is used. A failed
            // match gives an empty Value rather than an exception.
            return PkgInfoLastUpdateTime.Match(GetPackageInfo(applicationId, throwOnFailure)).Groups["lastUpdateTime"].Value;
        }

        public bool IsApkInstalled(ApplicationId applicationId)
        {
            // Installed means StatApk produced any text. With throwOnFailure false, a missing
            // package throws neither in stat nor in the dumpsys fallback.
            return !string.IsNullOrEmpty(StatApk(applicationId, false));
        }

        /// <summary>
        /// Builds the --esa cli-args string-array extra that am start receives. An empty argument
        /// list returns an empty string, leaving the am command unchanged.
        /// </summary>
        string ArgumentsToIntentExtraStringsArray(IEnumerable<string> extraStrings)
        {
            if (extraStrings.Empty())
            {
                return "";
            }
            // Commas are escaped because am's --esa splits the array on unescaped commas, then
            // what the device shell reads inside double quotes. For example, the arguments
            // ["a,b", "c"] reach am as "a\,b,c".
            return $" --esa cli-args \"{extraStrings.Select(arg => EscapeInDoubleQuotes(arg.Replace(",", "\\,"))).SeparateWithComma()}\"";
        }

        /// <summary>
        /// Escapes what the device shell still expands inside double quotes: backslashes, double
        /// quotes, dollar signs and backticks.
        /// </summary>
        internal static string EscapeInDoubleQuotes(string text)
        {
            // Backslashes must be replaced first; done later, they would double the backslashes
            // added for the other characters. Example: a"$b becomes a\"\$b.
            return text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        /// <summary>
        /// The launcher component is resolved on the device inside $(...). If cmd fails it echoes
        /// cmd-error, which am start cannot resolve and reports as an error. In that case the main
        /// activity is taken from dumpsys package and am start runs once more. A second error
        /// throws with both output streams.
        /// </summary>
        public void Start(ApplicationId applicationId, IEnumerable<string> extraStrings)
        {
            var pmCommand =
                $"cmd package query-activities --components {applicationId} -a android.intent.action.MAIN -c android.intent.category.LAUNCHER || echo cmd-error";
            var amCommand =
                "am start " +
                $"-n \"$({pmCommand})\" " + "-a android.intent.action.MAIN -c android.intent.category.LAUNCHER" + ArgumentsToIntentExtraStringsArray(extraStrings);
            var result = AdbShell(amCommand, throwOnFailure: false);
            // Failure is judged by output text rather than exit status. Any stdout or stderr
            // containing "Error" counts.
            if (result.AnyOutputContains("Error") || result.AnyOutputContains("Exception occurred while executing"))
            {
                // Android 8 'cmd' command has trouble with a user or device locked into a single app experience.
                // Go back to using an old fashion am with explicit main activity name
                var mainActivity = PkgInfoMainActivity.Match(GetPackageInfo(applicationId)).Groups["activity"].Value;
                var amActivityCommand =
                    $"am start -n \"{mainActivity}\" " + "-a android.intent.action.MAIN -c android.intent.category.LAUNCHER" + ArgumentsToIntentExtraStringsArray(extraStrings);
                result = AdbShell(amActivityCommand, throwOnFailure: false);
                if (result.AnyOutputContains("Error") ||
                    result.AnyOutputContains("Exception occurred while executing"))
                {
                    throw new PramException($"Unable to start application '{applicationId}'\n{result.StdErr}\n{result.StdOut}");
                }
            }
        }

        /// <summary>
        /// Like Start, but without the dumpsys fallback. It retries every two seconds while am
        /// start reports an unresolvable intent or a missing activity class, until the timeout
        /// elapses, or forever if it is infinite. Any other error throws at once; success returns.
        /// </summary>
        public void TryStartUntilActivityIsAvailable(ApplicationId applicationId, Timeout timeout, IEnumerable<string> arguments)
        {
            var pmCommand =
                $"cmd package query-activities --components {applicationId} -a android.intent.action.MAIN -c android.intent.category.LAUNCHER || echo cmd-error";
            var stopwatch = Stopwatch.StartNew();
            var isRetry = false;
            do
            {
                // The first pass runs without delay and later passes sleep two seconds. continue
                // jumps to the while condition, so the timeout is checked after every skipped
                // attempt.
                if (isRetry)
                {
                    System.Threading.Thread.Sleep(2000);
                }
                isRetry = true;
                var amCommand =
                    "am start " +
                    $"-n \"$({pmCommand})\" " + "-a android.intent.action.MAIN -c android.intent.category.LAUNCHER" + ArgumentsToIntentExtraStringsArray(arguments);
                var result = AdbShell(amCommand, throwOnFailure: false);
                // This can happen in CI environment when intent comes up before package manager, try a bit
                if (result.StdErr.Contains("Error: Activity not started, unable to resolve Intent"))
                {
                    continue;
                }

                // On Android 8, particularly when device was rotated in the middle of a --args test, there can
                // be a race condition where '-n package_name' no longer resolves with 'pm path package_name'.
                // Keep trying
                if (result.StdErr.Contains("Error: Activity class") && result.StdErr.Contains("does not exist"))
                {
                    continue;
                }

                if (result.AnyOutputContains("Error") || result.AnyOutputContains("Exception occurred while executing"))
                {
                    throw new PramException($"Unable to start application '{applicationId}'\n{result.StdErr}\n{result.StdOut}");
                }

                return;
            }
            while (timeout.IsInfinite || stopwatch.Elapsed < timeout.Value);

            throw new PramException($"Trying to start application '{applicationId}' timed out.");
        }

        /// <summary>
        /// Scans /proc on the device. For each numeric directory its cmdline is compared as a glob
        /// prefix, and the first match prints the directory name and stops the loop. cmdline
        /// "com.example" also matches a process "com.example:remote". The argument is inserted
        /// unquoted, so glob characters in it act as patterns.
        /// </summary>
        public string GetProcessId(string cmdline)
        {
            // A cmdline can be null (in case of PPx) therefore this hack is needed to prevent false positives
            var command =
                $"if [[ $(<$p/cmdline) = {cmdline}* ]] then echo ${{p##*/}} && break; fi";
            var scriptCommand = $"for p in /proc/[0-9]*; do {command}; done";
            // AdbShell throws on a non-zero exit. Stdout is trimmed, so one match returns e.g.
            // "1234" and no match returns an empty string.
            var result = AdbShell(scriptCommand);
            return result.StdOut.Trim();
        }

        public string GetPackageAbi(ApplicationId applicationId)
        {
            // GetPackageInfo throws for an unknown package. A missing primaryCpuAbi line gives an
            // empty string, as does the literal null.
            var primaryCpuAbi = PkgInfoPrimaryCpuAbi.Match(GetPackageInfo(applicationId)).Groups["primaryCpuAbi"].Value;
            if (primaryCpuAbi == "null")
            {
                primaryCpuAbi = "";
            }

            return primaryCpuAbi;
        }

        public string GetPackageInfo(ApplicationId applicationId, bool throwOnFailure = true)
        {
            // Dumpsys output that never mentions the application id is treated as empty. That
            // throws when throwOnFailure is true and otherwise returns an empty string.
            var output = AdbShell($"dumpsys package {applicationId}", throwOnFailure: throwOnFailure).StdOut;
            output = output.Contains(applicationId.ToString()) ? output : "";

            if (throwOnFailure && output.Empty())
            {
                throw new PramException($"No such application '{applicationId}'");
            }
            return output.Trim();
        }

        /// <summary>
        /// Returns true only when pm uninstall exits with status zero and shows none of the
        /// UninstallFailures text. With that text, it throws the pm output if the package is still
        /// installed, or throws "No such application" otherwise. With throwOnFailure false it
        /// returns false instead.
        /// </summary>
        public bool UninstallApk(ApplicationId applicationId, bool throwOnFailure = true)
        {
            var result = AdbShell($"pm uninstall {applicationId}", throwOnFailure: false);
            if (UninstallFailures.Any(result.AnyOutputContains))
            {
                if (IsApkInstalled(applicationId) && throwOnFailure)
                {
                    throw new PramException(result.StdOut);
                }
                if (throwOnFailure)
                {
                    throw new PramException($"No such application '{applicationId}'");
                }
                return false;
            }

            return result.Success;
        }

        public void ForceStop(ApplicationId applicationId, Timeout waitTimeout)
        {
            // Wait until the application is killed by the system, or a timeout.
            // This is done in case the app itself prevents itself from being
            // killed, which might happen with buggy apps.
            // This forced wait cannot be completely deterministic, but it should cover
            // the majority of the cases.
            // See https://android.googlesource.com/platform/frameworks/base/+/6afdcb40953603a5118a35b18d2fdb0fb7db822f

            PramShell.Result result;
            // Polls am force-stop every 100 ms until it exits successfully or waitTimeout passes,
            // then throws the last failure. The do-while makes at least one attempt even for a
            // zero timeout.
            var stopwatch = Stopwatch.StartNew();
            do
            {
                result = AdbShell($"am force-stop {applicationId}", throwOnFailure: false);
                if (result.Success)
                {
                    return;
                }
                // Wait a bit
                System.Threading.Thread.Sleep(100);
            }
            while (stopwatch.Elapsed < waitTimeout.Value);

            result.ThrowIfNotSuccessful();
        }

        /// <summary>
        /// Sends SIGKILL through the shell, optionally as the app's user through run-as. Failure is
        /// ignored, so a process that has already exited does not cause an exception.
        /// </summary>
        public void Kill(int pid, ApplicationId runAs = null)
        {
            AdbShell($"kill -9 {pid}", runAs, false);
        }

        public string GetActivityProcessState(ApplicationId applicationId)
        {
            return AdbShell($"dumpsys activity processes {applicationId}").StdOut;
        }

        /// <summary>
        /// -d dumps the buffer and exits instead of streaming. The id is given as a logcat tag
        /// filter, so only lines whose tag is exactly the application id appear.
        /// </summary>
        public string DumpLog(ApplicationId applicationId)
        {
            // Mute all log tags but filter by application id
            // otherwise the output may be too big to get
            return AdbShell($"logcat -d *:S {applicationId}").ReplaceCRLFWithLF().StdOut;
        }

        public string DumpLog()
        {
             // Dumps the whole log buffer, unfiltered, with CRLF already converted to LF.
             return AdbShell("logcat -d").ReplaceCRLFWithLF().StdOut;
        }

        public void PortForward(string local, string remote)
        {
            // The specs are passed unchanged to adb forward, e.g. local "tcp:1234" and remote
            // "tcp:5678".
            Execute("forward", local, remote);
        }

        public void PortForwardRemove(string local)
        {
            Execute("forward", "--remove", local);
        }

        /// <summary>
        /// The forward exists only while func runs. The finally removes it even if func throws, so
        /// the local port is released.
        /// </summary>
        public T WithPortForward<T>(string local, string remote, Func<T> func)
        {
            PortForward(local, remote);
            try
            {
                return func();
            }
            finally
            {
                PortForwardRemove(local);
            }
        }

        /// <summary>
        /// Runs the command after "shell", with an empty argument in place of the run-as prefix
        /// when runAs is null. "cmd: Can't find service" in stderr throws whatever throwOnFailure
        /// says, with advice to reboot. The returned output has CRLF replaced by LF.
        /// </summary>
        public PramShell.Result AdbShell(string command, Timeout timeout, ApplicationId runAs = null, bool throwOnFailure = true,
            Stream appOutput = null, Stream appError = null)
        {
            var runAsPrefix = runAs != null ? $"run-as {runAs}" : "";
            var result = Execute(new[] {"shell", runAsPrefix, command}, timeout, throwOnFailure, appOutput, appError);
            if (result.StdErr.Contains("cmd: Can't find service"))
            {
                throw new PramException(result.StdErr + "\nSome device services have stopped working. Please reboot the device.");
            }

            return result.ReplaceCRLFWithLF();
        }

        public PramShell.Result AdbShell(string command, ApplicationId runAs = null, bool throwOnFailure = true,
            Stream appOutput = null, Stream appError = null)
        {
            return AdbShell(command, PramShell.DefaultTimeout, runAs, throwOnFailure, appOutput, appError);
        }

        public bool ExecutableExists(NPath path, ApplicationId runAs = null)
        {
            // The test's answer is echoed as text, so the shell exits with status zero either way
            // and the result is read from stdout.
            var result = AdbShell($"[ -x {path.InQuotes()} ] && echo success || echo fail", runAs);
            return result.StdOut.Contains("success");
        }

        public string ReadFile(NPath path, ApplicationId runAs = null, bool throwOnFailure = true)
        {
            // Output is trimmed, so leading and trailing whitespace in the file is lost.
            return AdbShell($"cat {path.InQuotes()}", runAs, throwOnFailure).StdOut.Trim();
        }

        public void WriteFile(NPath path, string text, ApplicationId runAs = null)
        {
            // The text is escaped for double quotes before echo writes it. Echo adds a trailing
            // newline, which ReadFile's trim removes again.
            AdbShell($"echo \"{EscapeInDoubleQuotes(text)}\" > {path.InQuotes()}", runAs);
        }

        public void CreateDirectory(NPath path, ApplicationId runAs = null)
        {
            AdbShell($"mkdir -p {path.InQuotes()}", runAs);
        }

        public void CopyDirectoryContents(NPath src, NPath dest, ApplicationId runAs = null)
        {
            // The trailing /. copies the contents of src, hidden entries included, into dest. -n
            // keeps files already at dest, so callers that want a fresh copy clear dest first, as
            // DeploySystemApk does.
            AdbShell($"cp -nr {src.InQuotes()}/. {dest.InQuotes()}/", runAs);
        }

        public void CopyFile(NPath src, NPath dest, ApplicationId runAs = null)
        {
            AdbShell($"cp {src.InQuotes()} {dest.InQuotes()}", runAs);
        }

        public void DeleteDirectory(NPath path, ApplicationId runAs = null)
        {
            AdbShell($"rm -rf {path.InQuotes()}", runAs);
        }

        public void DeleteDirectory(IEnumerable<NPath> paths, ApplicationId runAs = null)
        {
            // Each rm call holds at most 40 paths; an empty sequence issues no command.
            foreach (var batch in paths.Batch(40))
            {
                AdbShell($"rm -rf {batch.InQuotes().SeparateWithSpace()}", runAs);
            }
        }

        public bool CheckDeleteDirectory(NPath path)
        {
            // The [ -d ] test makes the command fail when the directory is absent, so true means a
            // directory existed and rm succeeded. RemoveSystemApk uses this to decide on a reboot.
            var result = AdbShell($"[ -d {path.InQuotes()} ] && rm -rf {path.InQuotes()}", throwOnFailure: false);
            return result.Success;
        }

        public void DeleteDirectoryContents(NPath path, ApplicationId runAs = null)
        {
            // The glob sits outside the quotes, so the device shell expands it. Dot-files are
            // skipped, and in an empty directory the literal * is ignored by rm -f.
            AdbShell($"rm -rf {path.InQuotes()}/*", runAs);
        }

        public void CreateSymLink(NPath src, NPath dest, ApplicationId runAs = null)
        {
            // -s makes a symbolic link and -f replaces an existing dest. -n treats an existing
            // link to a directory as a file, so it is replaced rather than followed.
            AdbShell($"ln -snf {src.InQuotes()} {dest.InQuotes()}", runAs);
        }

        public void DeleteFile(NPath path, ApplicationId runAs = null)
        {
            DeleteFiles(path.AsEnumerable(), runAs);
        }

        public void DeleteFiles(IEnumerable<NPath> paths, ApplicationId runAs = null)
        {
            foreach (var batch in paths.Batch(40))
            {
                AdbShell($"rm -f {batch.InQuotes().SeparateWithSpace()}", runAs);
            }
        }

        public void PushFileUpdate(NPath localFile, NPath destFile)
        {
            PushUpdates(localFile, destFile, false);
        }

        public void PushDirectoryUpdates(NPath localDirectory, NPath destDirectory)
        {
            PushUpdates(localDirectory, destDirectory, true);
        }

        /// <summary>
        /// Runs adb push --sync, which skips files already current on the device. A directory
        /// source ends in /. so its contents land directly in destPath. There are up to four
        /// attempts: tryCount 1 to 3 may retry, and the fourth result is thrown if it failed.
        /// </summary>
        void PushUpdates(NPath localPath, NPath destPath, bool isDirectory)
        {
            // In order to work around an issue where pushing files into /data/local/tmp fails with a
            // device permission error do the following
            if (!_canPushDirectoriesToTemp && destPath.IsChildOf(TempDirectory))
            {
                if (isDirectory)
                {
                    // Creates each leaf directory of localPath at the matching place under
                    // destPath. mkdir -p also makes the intermediate directories, so leaves are
                    // enough.
                    foreach (var leafDirectory in localPath.LeafDirectories())
                    {
                        // First create target directories explicitly
                        CreateDirectory(destPath.Combine(leafDirectory.RelativeTo(localPath)));
                    }
                }
                else
                {
                    // And the base directory in the case of a single file
                    CreateDirectory(destPath.Parent);
                }
            }

            var tryCount = 1;
            while (true)
            {
                // No timeout is set on the push. Failures are returned rather than thrown, so the
                // output can be matched against the retryable cases below.
                var result = Execute(new[] {"push", "--sync", isDirectory ? $"{localPath.MakeAbsolute()}/." : localPath.ToString(), destPath.ToString()}, Timeout.Infinite, throwOnFailure: false);
                if (result.Success || tryCount > 3)
                {
                    result.ThrowIfNotSuccessful();
                    break;
                }
                // Only the first such error switches modes. The recursive call creates the
                // directories and has its own four attempts, and break ends this loop.
                if (_canPushDirectoriesToTemp && destPath.IsChildOf(TempDirectory) && result.AnyOutputContains("remote secure_mkdirs failed: Operation not permitted"))
                {
                    // With Android 7, explicit directory creation mitigates this issue. Enable explicit directory
                    // creation and try once more
                    Log.Line("Failed to push to temp directory with permission error. Explicitly creating directories now beforehand as this is known to mitigate this issue", LogLevel.Normal);
                    _canPushDirectoriesToTemp = false;
                    PushUpdates(localPath, destPath, isDirectory);
                    break;
                }
                // This connection failure is logged and retried on the next pass, counting toward
                // the four-attempt limit; any other failure throws.
                if (result.AnyOutputContains("failed to read copy response"))
                {
                    // https://github.com/android/platform_packages_modules_Adb/commit/ee2601da3141ddc1608d74f243ae11b2361ed5e3
                    Log.Line($"Failed pushing files to devices {EnvironmentId}, potentially due to connection issues. Retrying ({tryCount}/3)", LogLevel.Minimal);
                }
                else
                {
                    result.ThrowIfNotSuccessful();
                }
                tryCount++;
            }

        }

        /// <summary>
        /// The host directory is created first, and adb pull runs with failures returned. "No such
        /// file or directory" or "Permission denied" becomes PramFileNotFoundException, and other
        /// failures throw from ThrowIfNotSuccessful. With throwOnFailure false, every failure is
        /// ignored.
        /// </summary>
        public void PullFileOrDirectory(NPath absoluteEnvironmentSourcePath, NPath hostTargetPath, bool throwOnFailure = true)
        {
            // Android 7 will not create missing target directories, explicitly create
            hostTargetPath.EnsureParentDirectoryExists();

            var result = Execute(new[] {"pull", absoluteEnvironmentSourcePath.ToString(), hostTargetPath.ToString()}, false);
            if (throwOnFailure && !result.Success)
            {
                if (result.AnyOutputContains("No such file or directory") || result.AnyOutputContains("Permission denied"))
                {
                    throw new PramFileNotFoundException($"Failed to access {absoluteEnvironmentSourcePath} on device:\n{result.StdOut}\n{result.StdErr}");
                }
            }
            if (throwOnFailure)
            {
                result.ThrowIfNotSuccessful();
            }
        }

        /// <summary>
        /// The base call never throws here, so device-state errors can be inspected first.
        /// Reconnects are allowed while tryCount is 0 through 5, giving up to seven runs and six
        /// reconnects. The log shows 1/5 to 5/5 because the reconnect after the first run is not
        /// logged. A failure on the seventh run follows throwOnFailure.
        /// </summary>
        protected override PramShell.Result InvokeCommand(PramShell.Command command, Timeout timeout, bool throwOnFailure, Stream appOutput, Stream appError)
        {
            for (int tryCount = 0; ; tryCount++)
            {
                var result = base.InvokeCommand(command, timeout, false, appOutput, appError);
                if (!result.Success && tryCount <= 5)
                {
                    bool wasUnauthorized = DeviceUnauthorized.IsMatch(result.StdOut) || DeviceUnauthorized.IsMatch(result.StdErr);
                    bool wasOffline = DeviceOffline.IsMatch(result.StdOut) || DeviceOffline.IsMatch(result.StdErr);
                    bool wasNotFound = DeviceNotFound.IsMatch(result.StdOut) || DeviceNotFound.IsMatch(result.StdErr);
                    if (wasUnauthorized || wasOffline || wasNotFound)
                    {
                        if (tryCount >= 1)
                        {
                            Log.Line($"Device communication broken for {EnvironmentId}. Will attempt to reconnect ({tryCount}/5)", LogLevel.Minimal);
                        }
                        // If reconnection fails, the failed result is returned without throwing,
                        // even when throwOnFailure is true.
                        if (MakeDeviceComeOnline())
                        {
                            continue;
                        }
                        // Connection could not be re-established
                        return result;
                    }
                }
                if (throwOnFailure)
                {
                    result.ThrowIfNotSuccessful();
                }
                return result;
            }
        }

        /// <summary>
        /// Steps in order, stopping at the first where get-state prints "device": the device is
        /// already online; adb connect when the device was not found; adb reconnect; adb reconnect
        /// offline; and finally killing and restarting the adb server. Each call names the device
        /// with an explicit -s. Returns false if no step works.
        /// </summary>
        public bool MakeDeviceComeOnline()
        {
            var result = AndroidSdk.ADB.ExecuteNoThrow("-s", EnvironmentId.ToString(), "get-state");
            if (result.StdOut.Trim() == "device")
            {
                // We're good to go
                return true;
            }

            bool wasNotFound = DeviceNotFound.IsMatch(result.StdOut) || DeviceNotFound.IsMatch(result.StdErr);
            if (wasNotFound)
            {
                Log.Line($"Connecting to {EnvironmentId}...", LogLevel.Minimal);
                if (ConnectAndWaitForDeviceToComeOnline())
                {
                    return true;
                }
            }

            // Give `adb reconnect` a go first
            AndroidSdk.ADB.ExecuteNoThrow("reconnect");
            if (ConnectAndWaitForDeviceToComeOnline())
            {
                return true;
            }

            // A bit more extreme
            AndroidSdk.ADB.ExecuteNoThrow("reconnect", "offline");
            if (ConnectAndWaitForDeviceToComeOnline())
            {
                return true;
            }

            // When the ADB server is built during the install process the server is running in an unexpected context. As a work-around
            // let's kill the server and have pram start a new managed version each time.
            Log.Line($"Unable to establish device communication with {EnvironmentId}. Restarting ADB server as a last resort option.", LogLevel.Minimal);
            AndroidSdk.ADB.ExecuteNoThrow("kill-server");
            AndroidSdk.ADB.StartServer();
            if (ConnectAndWaitForDeviceToComeOnline())
            {
                return true;
            }

            // Can't do much more than give up at this point
            return false;
        }

        /// <summary>
        /// For ids containing '.' or ':', such as host:port, runs adb connect, and on "Connection
        /// refused" disconnects and connects once more. All ids then wait half a second and report
        /// whether get-state prints "device".
        /// </summary>
        bool ConnectAndWaitForDeviceToComeOnline()
        {
            // If the input contained '.' or ':' it was most likely an IP address, try
            // `adb connect` and reconnect once if the connection was refused
            if (EnvironmentId.ToString().Contains(".") || EnvironmentId.ToString().Contains(":"))
            {
                var result = AndroidSdk.ADB.ExecuteNoThrow("connect", EnvironmentId.ToString());
                bool wasRefused = ConnectionRefused.IsMatch(result.StdOut) || ConnectionRefused.IsMatch(result.StdErr);
                if (wasRefused)
                {
                    AndroidSdk.ADB.ExecuteNoThrow("disconnect", EnvironmentId.ToString());
                    AndroidSdk.ADB.ExecuteNoThrow("connect", EnvironmentId.ToString());
                }
            }
            System.Threading.Thread.Sleep(500);
            var stateResult = AndroidSdk.ADB.ExecuteNoThrow("-s", EnvironmentId.ToString(), "get-state");
            return stateResult.StdOut.Trim() == "device";
        }

        public PramShell.Result AdbRoot()
        {
            return ExecuteNoThrow("root");
        }

        public PramShell.Result AdbRemount()
        {
            return ExecuteNoThrow("remount");
        }

        public PramShell.Result AdbReboot()
        {
            return ExecuteNoThrow("reboot");
        }

        public PramShell.Result AdbWaitForDevice(Timeout timeout)
        {
            return Execute(new[] { "wait-for-device", "shell", "echo hi" }, timeout, false);
        }

        public bool QueryHasRootAccess()
        {
            // su 0 id -u prints 0 when su gives a root shell. Stderr is hidden, and if su is
            // missing the test compares an empty string and fails, giving false.
            return AdbShell("[ `su 0 id -u 2>/dev/null` -eq 0 ]", throwOnFailure: false).Success;
        }

        /// <summary>
        /// Root is checked first, so adb root, which restarts adbd, runs only when needed. The
        /// check is repeated once afterwards.
        /// </summary>
        public bool AcquireRootAccess(bool throwOnFailure = true)
        {
            if (QueryHasRootAccess())
            {
                return true;
            }

            AdbRoot();

            if (QueryHasRootAccess())
            {
                return true;
            }

            if (throwOnFailure)
            {
                throw new PramException("Unable to acquire root access.");
            }

            return false;
        }

        /// <summary>
        /// Root comes first, then adb remount to make the system partition writable. If remount
        /// says "Not running as root", adb root and remount are each run once more. Success is
        /// judged only by "remount succeeded" in stdout.
        /// </summary>
        public bool AcquireSystemAccess(bool throwOnFailure = true)
        {
            if (!AcquireRootAccess(throwOnFailure))
            {
                return false;
            }
            var result = AdbRemount();
            if (result.StdOut.Contains("Not running as root"))
            {
                AdbRoot();
                result = AdbRemount();
            }
            if (!result.StdOut.Contains("remount succeeded"))
            {
                if (throwOnFailure)
                {
                    throw new PramException("Unable to get write access to system partition.\n" + result.StdErr + "\n" + result.StdOut);
                }
                return false;
            }
            return true;
        }

        public void Reboot()
        {
            // The reboot result is not checked. Ids without ':' are treated as attached locally
            // and use wait-for-device with a 180 s limit. Ids with ':' go through disconnect and
            // repeated connect.
            AdbReboot();

            var endpoint = EnvironmentId.ToString();

            if (!endpoint.Contains(':'))
            {
                Log.Line("Local device: using wait-for-device.", LogLevel.Normal);
                if (!AdbWaitForDevice(Timeout.FromSeconds(180)).Success)
                {
                    throw new PramException("Unable to re-establish device communication after reboot");
                }

                WaitForSystemReady();
                return;
            }
            Log.Line("Network device: using disconnect and connect.", LogLevel.Normal);
            AndroidSdk.ADB.ExecuteNoThrow("disconnect", endpoint);

            // Network timing: sleep 30 s, then try adb connect every 5 s, each with a 10 s
            // timeout, until 35 s pass on a new stopwatch. Next, MakeDeviceComeOnline is polled
            // every 5 s for up to 120 s before throwing. Every success ends with
            // WaitForSystemReady.
            const int portForwardingTolerance = 5;
            var staticShortestRebootTime = Timeout.FromSeconds(30);
            var maxRebootWaitTime = Timeout.FromSeconds(30 + portForwardingTolerance);
            Log.Line(() => $"Wait {staticShortestRebootTime.Value.Seconds}s for device to reboot.", LogLevel.Normal);
            System.Threading.Thread.Sleep(staticShortestRebootTime.Value);

            var stopWatch = Stopwatch.StartNew();

            do
            {
                var result = AndroidSdk.ADB.Execute(new[] {"connect", endpoint}, timeout: Timeout.FromSeconds(10), throwOnFailure: false);

                // Both a zero exit and "connected to" in stdout are required before the device
                // counts as back.
                if (result.Success && result.StdOut.Contains("connected to"))
                {
                    WaitForSystemReady();
                    return;
                }
                System.Threading.Thread.Sleep(Timeout.FromSeconds(5).Value);
            }
            while (stopWatch.Elapsed < maxRebootWaitTime.Value);

            // Still not connected, assume device has to go through an automatic disconnect.
            var automaticRebootTimeout = Timeout.FromSeconds(120);
            var automaticReconnectStopWatch = Stopwatch.StartNew();

            do
            {
                if (MakeDeviceComeOnline())
                {
                    WaitForSystemReady();
                    return;
                }
                System.Threading.Thread.Sleep(Timeout.FromSeconds(5).Value);
            }
            while (automaticReconnectStopWatch.Elapsed < automaticRebootTimeout.Value);

            throw new PramException("Unable to re-establish device communication after reboot");
        }

        /// <summary>
        /// Two polls share one 180 s budget, each checking every 5 s. The first waits until
        /// service.bootanim.exit is 1, the second until dumpsys -l lists every
        /// RequiredDeviceServices name. Running out of time returns without an exception, so
        /// callers continue even if the device is not ready.
        /// </summary>
        public void WaitForSystemReady()
        {
            Log.Line("Waiting for system to be ready", LogLevel.Verbose);
            // Wait 180s for the device to become ready
            var fullyBootedTimeout = Timeout.FromSeconds(180);
            var stopWatch = Stopwatch.StartNew();

            // First, wait for boot animation to end. This ensures that the platform is ready for app installation.
            do
            {
                var result = ExecuteNoThrow("shell", "getprop", "service.bootanim.exit");
                if (result.Success && "1" == result.StdOut.Trim())
                {
                    break;
                }
                System.Threading.Thread.Sleep(Timeout.FromSeconds(5).Value);
            }
            while (stopWatch.Elapsed < fullyBootedTimeout.Value);

            // Second, wait for services required by pram to be available.
            do
            {
                var result = ExecuteNoThrow("shell", "dumpsys", "-l");
                if (result.Success && RequiredDeviceServices.All(result.StdOut.Contains))
                {
                    break;
                }
                System.Threading.Thread.Sleep(Timeout.FromSeconds(5).Value);
            } while (stopWatch.Elapsed < fullyBootedTimeout.Value);
        }

        public string GetPackagePath(ApplicationId applicationId, bool throwOnFailure = true)
        {
            // pm path prints package:<path> and sed strips the prefix. The 2>/dev/null applies to
            // sed only, so pm's errors still reach stderr. When pm path prints several lines, they
            // come back joined by newlines.
            var result = AdbShell($"pm path {applicationId} | sed \"s/package://\" 2>/dev/null", throwOnFailure: throwOnFailure);
            var packagePath = result.StdOut.Trim();

            if (throwOnFailure && string.IsNullOrEmpty(packagePath))
            {
                throw new PramException("Unable to determine package path.");
            }
            return packagePath;
        }

        public void DisableSELinuxSecurityEnforcement()
        {
            // Root is attempted without throwing and a setenforce failure is ignored, so this
            // returns quietly even if SELinux stays enforcing.
            AcquireRootAccess(false);
            AdbShell("setenforce 0", throwOnFailure: false);
        }
    }
}
