using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;

namespace Pram.Platform.Android
{
    internal class AndroidGradleProject
    {
        private static readonly TimeSpan RetryTimeout = PramShell.DefaultTimeout.Value;
        
        // We keep track of which gradle daemons we've already started, to prevent us from spamming them
        private static readonly ConcurrentBag<(NPath wrapper, NPath project)> RunningGradleDaemons =
            new ConcurrentBag<(NPath wrapper, NPath project)>();

        private static readonly string GradleWrapperFilename = $"gradlew{( OperatingSystem.IsWindows() ? ".bat" : "" )}";
        private static readonly string GradleWrapperJar = "gradle/wrapper/gradle-wrapper.jar";
        private static readonly string GradleWrapperProperties = "gradle/wrapper/gradle-wrapper.properties";

        private static void WriteGradleWrapperFileToDiskIfNeeded(string resourcePath, NPath path)
        {
            typeof(AndroidApplicationController).Assembly.ExtractResourceIfNeeded(resourcePath, path);
        }
        
        private NPath LookupGradleWrapper(NPath projectDirectory)
        {
            // We look for the existence of 'gradlew' here, instead of merely returning 'gradlew', because PramShell currently has a bug where it can't find exectables on $PATH that are not fully sepcified
            var wrapper = projectDirectory.Combine(GradleWrapperFilename);
            
            if (!wrapper.FileExists())
            {
                //This is a gradle project, but it doesn't have a gradlew wrapper, so lets just supply our own.
                //It should still be able to find the installed gradle on the developer's machine.
                var tempPath = PramUtil.PramDirectory.MakeAbsolute().Combine(GetType().Name + "_6.4.1").EnsureDirectoryExists();

                WriteGradleWrapperFileToDiskIfNeeded(GradleWrapperFilename, tempPath.Combine(GradleWrapperFilename));
                WriteGradleWrapperFileToDiskIfNeeded(GradleWrapperJar, tempPath.Combine(GradleWrapperJar));
                WriteGradleWrapperFileToDiskIfNeeded(GradleWrapperProperties, tempPath.Combine(GradleWrapperProperties));
                wrapper = tempPath.Combine(GradleWrapperFilename);
            }

            return wrapper.EnsureExecutableIfExists();
        }
        
        public static bool IsProjectDirectory(NPath path) => path.Combine("build.gradle").Exists();

        public static bool IsBuildDirectory(NPath path) => path.FileName == "build" && IsProjectDirectory(path.Parent);

        public static bool IsDotGradleDirectory(NPath path) => path.FileName == ".gradle" && IsProjectDirectory(path.Parent);

        public static bool IsBuildOrDotGradleDirectory(NPath path) => IsBuildDirectory(path) || IsDotGradleDirectory(path);

        private NPath GradleWrapper { get; }

        public NPath Path { get; }

        public AndroidGradleProject(NPath projectPath)
        {
            Path = projectPath;
            GradleWrapper = LookupGradleWrapper(projectPath);

            // The check then add is not atomic, so two threads at once may both start a daemon.
            if (RunningGradleDaemons.Contains((GradleWrapper, Path)))
                return;
            
            PramShell.ExecuteDaemon(GradleWrapper, new[] {"--quiet", "--daemon", "-p", Path.ToString()});
            RunningGradleDaemons.Add((GradleWrapper, Path));
        }

        private PramShell.Result InvokeGradleInstallCommand(string installTarget, AndroidDevice device)
        {
            var kAdditionalDeviceCommunicationMaxErrorInducedRetryCount = 3;
            var additionalDeviceCommunicationErrors = new []{ "DeviceException" };
            
            var sw = Stopwatch.StartNew();
            PramShell.Result gradleResult = null; 
            do
            {
                // Up to three attempts per pass, with passes repeated until the retry timeout;
                // only device communication failures are retried.
                for (var i = 0; i < kAdditionalDeviceCommunicationMaxErrorInducedRetryCount; ++i)
                {
                    gradleResult = Execute(installTarget, device, false);
                    if (gradleResult.Success)
                        return gradleResult;

                    if (!AndroidDevice.CommunicationErrors.Any(f => gradleResult.StdErr.Contains(f)))
                    {
                        // Install failures are returned so the caller can uninstall and reinstall;
                        // other known communication errors fall through to the check below.
                        if (AndroidDevice.InstallationFailures.Any(f => gradleResult.StdErr.Contains(f)))
                        {
                            // InstallationFailures are covered by the caller's uninstall and retry
                            return gradleResult;
                        }
                    }

                    if (!AndroidDevice.CommunicationErrors.Concat(additionalDeviceCommunicationErrors).Any(f => gradleResult.StdErr.Contains(f)))
                    {
                        // It's not a device communication error, so don't retry it
                        return gradleResult;
                    }
                    
                    // Waits for the device before the next attempt, since the failure was a lost
                    // device connection.
                    device.MakeDeviceComeOnline();
                }
            } while (sw.Elapsed < RetryTimeout);

            // Thrown only when retrying device errors used up the whole timeout; gradleResult is
            // the last attempt's output.
            throw new PramException($"Device communication error {device.EnvironmentId}\n\n{gradleResult.StdErr}");
        }

        public void Install(AndroidDevice device, ApplicationId applicationId, bool release)
        {
            var installTask = release ? "installRelease" : "installDebug";
            
            var gradleResult = InvokeGradleInstallCommand(installTask, device);
            if (gradleResult.Success)
                return;

            //When gradle fails to install an apk, we're forcing an uninstall and a reinstall if the application was already installed
            if (AndroidDevice.InstallationFailures.Any(f => gradleResult.StdErr.Contains(f)) && device.IsApkInstalled(applicationId))
            {
                Log.Line("Deploy failed, will try force re-install", LogLevel.Debug);
                device.UninstallApk(applicationId, true);
                gradleResult = InvokeGradleInstallCommand(installTask, device);
            }

            // No retry attempts left. Rethrow
            gradleResult.ThrowIfNotSuccessful();
        }

        public PramShell.Result Execute(string command, AndroidDevice device = null, bool throwOnFailure = true)
        {
            return Execute(command, Timeout.Infinite, device, throwOnFailure);
        }

        public PramShell.Result Execute(string command, Timeout timeout, AndroidDevice device = null, bool throwOnFailure = true)
        {
            var envVars = new Dictionary<string, string>
            {
                {"ADB_INSTALL_TIMEOUT", "10"} //this ends up being passed to   --ez cliInstall.timeout true
            };
            
            if (device != null)
                envVars["ANDROID_SERIAL"] = device.EnvironmentId.ToString();

            return PramShell.Execute(new PramShell.Command { Executable = GradleWrapper.ToString(), Arguments = new[] { "-p", Path.ToString(), command }, EnvVars = envVars }, timeout, throwOnFailure);
        }
    }
}
