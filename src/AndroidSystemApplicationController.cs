/*
 * Controls an APK deployed as a system application on the device behind the environment
 * controller, with most operations delegated to one AndroidDeviceApplication created in the
 * constructor. Deployment accepts only APK files and throws for anything else, and attached start
 * is not supported.
 */
using System;
using System.IO;
using NiceIO;
using Pram.Core;
using Pram.Exceptions;

namespace Pram.Platform.Android
{
    class AndroidSystemApplicationController : ApplicationController<AndroidEnvironmentController>
    {
        AndroidDevice Device => EnvironmentController.Device;
        AndroidDeviceApplication DeviceApplication { get; }

        internal AndroidSystemApplicationController(AndroidEnvironmentController environmentController, ApplicationId applicationId)
            : base(environmentController, applicationId)
        {
            DeviceApplication = new AndroidDeviceApplication(Device, applicationId);
        }

        /// <summary>
        /// Returns false for anything that isn't an APK so DeployInternal can raise its error; the
        /// APK object keeps its state in the environment's application cache dir and receives the
        /// system deploy as the callback for SyncIfRequired.
        /// </summary>
        bool DeployApk(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            if (!AndroidApkFile.IsApk(applicationPath))
                return false;

            var apkFile = new AndroidApkFile(applicationPath, EnvironmentApplicationCacheDir);

            apkFile.SyncIfRequired(DeviceApplication, () =>
            {
                DeviceApplication.DeploySystemApk(applicationPath, deploymentSchemeHint);
            });

            Log.Line("APK Synchronized");

            return true;
        }

        protected override void DeployInternal(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            applicationPath = applicationPath.MakeAbsolute();
            if (DeployApk(applicationPath, deploymentSchemeHint))
                return;

            throw new PramException($"Unable to determine android project type for {ApplicationId} in {applicationPath.InQuotes()}.");
        }

        public override void StartDetached(bool waitForApplicationStart, params string[] arguments)
        {
            // Keeps trying to start for up to 30 seconds while the activity isn't available yet,
            // then waits up to 10 seconds for the app to run, or not at all when the caller
            // doesn't ask to wait.
            DeviceApplication.TryStartUntilActivityIsAvailable(Timeout.FromSeconds(30), arguments);
            WaitForApplicationToStart(waitForApplicationStart ? Timeout.FromSeconds(10) : Timeout.Zero);
        }

        public override int StartAttached(Timeout waitTimeout, Stream appOutput, Stream appError, params string[] arguments)
        {
            throw new NotSupportedException();
        }

        public override void Kill()
        {
            DeviceApplication.Kill();
        }

        protected override void PullFileWithApplicationRelativePath(NPath relativeSourcePath, NPath hostTargetPath)
        {
            // Relative paths are resolved against the package's internal files directory.
            Device.PullFileOrDirectory(DeviceApplication.PackageFilesDirInternal.Combine(relativeSourcePath), hostTargetPath);
        }

        public override void PullAllApplicationFiles(NPath hostTargetDirectory)
        {
            // The external files and cache directories are pulled into files and cache subfolders
            // of the target directory.
            Device.PullFileOrDirectory(DeviceApplication.PackageFilesDirExternal, hostTargetDirectory.Combine("files"), false);
            Device.PullFileOrDirectory(DeviceApplication.PackageCacheDirExternal, hostTargetDirectory.Combine("cache"), false);
        }

        public override ApplicationStatus GetStatus()
        {
            return DeviceApplication.GetStatus();
        }
    }
}
