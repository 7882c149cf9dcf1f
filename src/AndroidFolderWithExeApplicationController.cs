using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Pram.Core;
using Pram.Exceptions;
using Pram.ProcessUtils;
using NiceIO;

namespace Pram.Platform.Android
{
    /// <summary>
    /// Deploys a plain folder with an executable to a device directory and runs it through the
    /// shell instead of as a package.
    /// </summary>
    internal class AndroidFolderWithExeApplicationController : ApplicationController<AndroidEnvironmentController>
    {
        private AndroidDevice Device => EnvironmentController.Device;

        public AndroidFolderWithExeApplicationController(AndroidEnvironmentController environmentController, ApplicationId applicationId) : base(environmentController, applicationId)
        {
        }

        private FolderWithExeApplicationId FolderWithExeApplicationId => new FolderWithExeApplicationId(ApplicationId);
        private NPath DeployPath => AndroidDevice.PramDeployments.Combine(FolderWithExeApplicationId.ApplicationName);

        private NPath FullExecutablePath => DeployPath.Combine(FolderWithExeApplicationId.PathWithinApp);

        private NPath DeviceDeployStateHash => DeployPath.Combine("pram-deploystate-hash");
        private NPath LastExitCodePath => DeployPath.Combine(".pram.last-exit-code.txt");

        /// <summary>
        /// Host-side copy of the last deployed snapshot; it only counts as valid while its hash
        /// matches the hash file on the device.
        /// </summary>
        private NPath CachedDeployState => EnvironmentApplicationCacheDir.Combine("pram-deploystate.txt");

        /// <summary>
        /// Get a snapshot of the file state of the application, contained in the device. An empty snapshot will be returned,
        /// if there's a mismatch between the hash in the snapshot we last read to the device, and what's actually currently on the device.
        /// That means the application is not initialized, or they application is not installed, or something else changed the contents of the folder
        /// we're deploying the application in since we last deployed it.
        /// </summary>
        /// <returns>The device deployment snapshot.</returns>
        private FileDeployStateSnapshot GetDeviceDeploymentSnapshot()
        {
            var snapshot = FileDeployStateSnapshot.ParseSnapshotFile(CachedDeployState);
            if (!snapshot.Files.Empty())
            {
                // A missing hash file does not throw; it simply fails the comparison and forces a
                // full redeploy.
                var deviceSnapshotHash = Device.ReadFile(DeviceDeployStateHash, null, false);

                if (snapshot.Hash() != deviceSnapshotHash)
                    return new FileDeployStateSnapshot();
            }

            return snapshot;
        }

        protected override void DeployInternal(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            var fullApplicationPath = applicationPath.Combine(FolderWithExeApplicationId.PathWithinApp);
            if (!fullApplicationPath.FileExists())
                throw new PramFileNotFoundException(fullApplicationPath);

            //first, we snapshot the device state and the local state.
            //then we diff the two states, and get a list of all the necessary delete and update operations needed to bring the device state
            //into the state that the local state wants it to be in.
            //these operations are sent to the device and executed.
            //finally we can store the new state (which is just the local state) on the device and cache it on the host.
            //
            //There can be complications arising from the device returning inexact data on modification times and file sizes.
            //To mitigate against these issues, if there are no existing deployment files on the device, then we delete
            //all the existing deployment files before pushing all the apk files.
            //Furthermore, if there apk files on the device, but no device deployment snapshot to compare against, then we
            //delete the entire deployment image every time (slow, but safe). This can happen if:
            //- The device was killed while it was in the process of deploying.
            //- The cached hash on the device does not match what we read from the apk, probably because a third party application/application controller wrote to the image.
            
            var deviceDeploymentSnapshot = GetDeviceDeploymentSnapshot();
            // Maps each local file under the application path to its place under the deploy path
            // on the device.
            var fileDeployStateLocal = FileDeployStateLocal.CreateFromFilesystem(new DirectoryMapping(applicationPath, DeployPath));

            var diffs = fileDeployStateLocal.Diff(deviceDeploymentSnapshot);

            // With no trusted snapshot the whole folder is removed, so stale or partly written
            // files can't survive the push.
            if (deviceDeploymentSnapshot.Files.Empty())
            {
                Log.Line("Application not initialized or out of sync, deleting device application folder", LogLevel.Debug);
                Device.DeleteDirectory(DeployPath);
            }
            else
            {
                // Changed files are deleted as well as removed ones, so the push below writes them
                // fresh instead of trusting device timestamps or sizes.
                Device.DeleteFiles(diffs.Where(c => FileEntryDiff.Deleted(c) || FileEntryDiff.Changed(c)).Select(change => change.Entry.TargetEnvironmentPath));
                fileDeployStateLocal.DiffDirectories(deviceDeploymentSnapshot, out _, out var toDelete);
                Device.DeleteDirectory(toDelete);
            }
            
            // Runs in both branches; it is what makes the device match the local folder.
            Device.PushDirectoryUpdates(applicationPath, DeployPath);

            //at this point our local data and the device data should be in sync
            var deviceSnapshot = fileDeployStateLocal.CreateSnapshot();
            // The hash is written only after the push succeeds, so an interrupted deploy leaves a
            // mismatch and the next deploy is a full one.
            Device.WriteFile(DeviceDeployStateHash, deviceSnapshot.Hash());
            CachedDeployState.WriteAllText(deviceSnapshot.ToString());

            //do chmod 
            Device.AdbShell($"chmod +x {FullExecutablePath.InQuotes()}", null);
        }

        public override ApplicationStatus GetStatus()
        {
            if (string.IsNullOrEmpty(GetProcessId()))
                return ApplicationStatus.Quit;
            return ApplicationStatus.Running;
        }

        public override void Kill()
        {
            var timeout = PramShell.DefaultTimeout;
            var sw = Stopwatch.StartNew();
            bool isFirstAttempt = true;

            do
            {
                var processId = GetProcessId();
                // A missing or non-numeric id means the process is gone, so the loop stops without
                // error.
                if (!int.TryParse(processId, out var pid))    
                {
                    // Process not found. Not running.
                    return;
                }

                // No pause before the first kill, and 100 ms between the retries that follow.
                if (isFirstAttempt)
                    isFirstAttempt = false;
                else
                    Thread.Sleep(100);

                Device.Kill(pid);

            } while (sw.Elapsed < timeout.Value);
            
            throw new PramException($"Sent application a force stop signal. But application is still alive '{ApplicationId}'.");
        }

        private string DeviceCommandLineFrom(string[] arguments)
        {
            // What the device shell expands inside double quotes is escaped before each argument is
            // quoted, so an argument with quotes, spaces or dollar signs reaches the executable as it is.
            return $"{FullExecutablePath.InQuotes()} {arguments.Select(AndroidDevice.EscapeInDoubleQuotes).InQuotes().SeparateWithSpace()}";
        }

        public override int StartAttached(Timeout waitTimeout, Stream appOutput, Stream appError, params string[] arguments)
        {
            if (GetStatus() == ApplicationStatus.Running)
                throw new PramException("Application is already running");

            // The exit code is saved to a file because the shell call's own result does not carry
            // the app's exit status.
            Device.AdbShell($"cd {DeployPath.InQuotes()}; {DeviceCommandLineFrom(arguments)}; echo $? > {LastExitCodePath.InQuotes()}", waitTimeout, null, false, appOutput, appError).ThrowOnTimeout();
            var appExitCode = Device.ReadFile(LastExitCodePath);
            // Throws if the file holds no integer, which can happen when the shell is stopped
            // before the echo runs.
            return int.Parse(appExitCode);
        }

        public override void StartDetached(bool waitForApplicationStart, params string[] arguments)
        {
            if (GetStatus() == ApplicationStatus.Running)
                return;

            if (!Device.ExecutableExists(FullExecutablePath))
                throw new PramException($"No deployment of '{ApplicationId}' found {EnvironmentId} ({FullExecutablePath.InQuotes()} does not exist on device)");

            // nohup with all output sent to /dev/null lets the process keep running after the
            // shell session ends.
            Device.AdbShell($"cd {DeployPath.InQuotes()}; nohup {DeviceCommandLineFrom(arguments)} >/dev/null 2>&1 &");

            WaitForApplicationToStart(waitForApplicationStart ? Timeout.FromSeconds(5) : Timeout.Zero);
        }

        protected override void PullFileWithApplicationRelativePath(NPath relativeSourcePath, NPath hostTargetPath)
        {
            Device.PullFileOrDirectory(DeployPath.Combine(relativeSourcePath), hostTargetPath, true);
        }

        public override void PullAllApplicationFiles(NPath hostTargetDirectory)
        {
            var deviceFileQueryResult = Device.AdbShell($"find {DeployPath.InQuotes()} -type f");
            var deviceFiles = deviceFileQueryResult.StdOut.Split("\n").Where(f => !string.IsNullOrEmpty(f)).Select(f => new NPath(f));
            // Files that deploy writes, plus the hash and exit code files, are left out so only
            // files the app made itself are pulled.
            var filesManagedByPram = GetDeviceDeploymentSnapshot().Files.Select(e => e.Key).Append(DeviceDeployStateHash).Append(LastExitCodePath);

            var filesNotManagedByPram = deviceFiles.Except(filesManagedByPram);
            foreach (var fileNotManagedByPram in filesNotManagedByPram)
            {
                Device.PullFileOrDirectory(fileNotManagedByPram, hostTargetDirectory.Combine(fileNotManagedByPram.RelativeTo(DeployPath)), false);
            }
        }
        
        private string GetProcessId()
        {
            return Device.GetProcessId(FullExecutablePath.ToString(SlashMode.Forward));
        }
    }
}
