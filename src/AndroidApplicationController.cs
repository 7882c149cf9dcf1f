/*
 * Deploys an Android application to a device, either from a Gradle project directory or from a
 * prebuilt APK, and forwards start, kill, file pulls and status queries to the device objects.
 * DeployInternal tries the Gradle route first. That route mirrors the project into a cache copy,
 * builds and installs when a host token or the device's APK stat has changed, and can push "shadow
 * files" separately from the package. Shadow file state is tracked by a snapshot file on the host
 * and a hash stored on the device, which must match before a diff is used. Cache files in
 * ApplicationCacheDir and EnvironmentApplicationCacheDir carry all state between runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;
using Pram.Exceptions;
using Pram.ProcessUtils;

namespace Pram.Platform.Android
{
    internal class AndroidApplicationController : ApplicationController<AndroidEnvironmentController>
    {
        private AndroidDevice Device => EnvironmentController.Device;
        private AndroidDeviceApplication DeviceApplication { get; }

        internal AndroidApplicationController(AndroidEnvironmentController environmentController, ApplicationId applicationId) : base(environmentController, applicationId)
        {
            DeviceApplication = new AndroidDeviceApplication(Device, applicationId);
        }

        /// <summary>
        /// The parsed device version is compared as a System.Version, so a device whose version
        /// parses below 6.0 yields false, and CopyAndDeployGradleProject then forces shadow files
        /// off.
        /// </summary>
        public bool DeviceSupportsShadowFiles => VersionParser.FuzzyParse(Device.GetOsVersion()) >= new Version(6, 0);

        /// <summary>
        /// Returns false when the path is not a Gradle project so that DeployInternal can try the
        /// APK route; every path that completes normally returns true.
        /// </summary>
        private bool CopyAndDeployGradleProject(NPath gradleProjectPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            if (!AndroidGradleProject.IsProjectDirectory(gradleProjectPath))
            {
                return false;
            }

            // Shadow files are forced off for the DeployGradle hint or for devices below 6.0.
            var shadowFiles = new ShadowFiles(gradleProjectPath,
                forceDisable: deploymentSchemeHint == DeploymentSchemeHint.DeployGradle ||
                                       !DeviceSupportsShadowFiles);

            // The marker file holds the device's internal shadow-files path; SyncFile below copies
            // it to each asset and library marker location in the project copy.
            var shadowFilesMarker = ApplicationCacheDir.Combine("pram-shadow-files.v2.marker").CreateFileIfNotExists(DeviceApplication.ShadowFilesInternalPath.ToString());
            var gradleProjectCopy = ApplicationCacheDir.Combine("gradle-project");

            // Marker destinations are computed by making each source directory relative to the
            // project and rebasing it on the copy. These are lazy queries, so they are
            // re-evaluated on every Contains call in the filter.
            var shadowFilesAssetsMarkers = shadowFiles.AllPotentialAssetDirectories.Select(p => gradleProjectCopy.Combine(p.RelativeTo(gradleProjectPath))).Select(p => p.Combine("pram-shadow-files"));
            var shadowFilesLibraryMarkers = shadowFiles.LibraryDirectories.Select(p => gradleProjectCopy.Combine(p.RelativeTo(gradleProjectPath))).Select(p => p.Combine("lib-pram-shadow-files.so"));

            // Mirrors the project into the cache copy while skipping shadow-file sources, the path
            // declarations file, the marker destinations (SyncFile writes those instead) and build
            // or .gradle directories on either side. Only results that did something are kept, and
            // ToArray forces the whole sync to run inside the profiled section.
            var outdatedGradleFiles = Profile.Section("Sync gradle project", () => gradleProjectPath.SyncContents(gradleProjectCopy,
                    SourceFilter:
                    source => !shadowFiles.IsShadowFilesPath(source),
                    IgnoreFilter:
                    (src, dest) => src == shadowFiles.PathDeclarations ||
                                   shadowFilesAssetsMarkers.Contains(dest) ||
                                   shadowFilesLibraryMarkers.Contains(dest) ||
                                   AndroidGradleProject.IsBuildOrDotGradleDirectory(src) ||
                                   AndroidGradleProject.IsBuildOrDotGradleDirectory(dest))
                .Concat(shadowFilesMarker.SyncFile(shadowFilesAssetsMarkers))
                .Concat(shadowFilesMarker.SyncFile(shadowFilesLibraryMarkers))
                .Where(r => r.Action != SyncAction.Nothing && r.Action != SyncAction.ReallyNothing)
                .ToArray());

            // A host-side token for the copy's content. It is replaced by a fresh GUID whenever
            // any file changed, so comparing it with the value recorded at the last install
            // detects a needed rebuild without hashing files.
            var localGradleHashFile = ApplicationCacheDir
                .Combine("local-gradle-stat")
                .CreateFileIfNotExists("");

            if (outdatedGradleFiles.Any())
            {
                Log.Line($"{outdatedGradleFiles.Length} Gradle project files out of sync", LogLevel.Information);
                Log.Text(() => outdatedGradleFiles.Select(r => $"{r.Path} {r.Action}").SeparateWith("\n"),
                    LogLevel.Verbose);

                localGradleHashFile.WriteAllText(Guid.NewGuid().ToString());
            }

            // The DeployGradle hint always builds and installs a release build, skipping the stat
            // checks, the shadow sync and the cache updates below.
            if (deploymentSchemeHint == DeploymentSchemeHint.DeployGradle)
            {
                Log.Line("Build and deploy Gradle project", LogLevel.Information);
                var project = new AndroidGradleProject(gradleProjectCopy);
                project.Install(Device, ApplicationId, release: true);
                return true;
            }

            // remote-gradle-apk-stat records the device's APK stat at the last Gradle install.
            // local-apk-stat records the token at that install; the APK route writes a stat string
            // into the same file, so switching routes makes the values differ and forces a
            // rebuild.
            var remoteApkHashFile =
                EnvironmentApplicationCacheDir.Combine("remote-gradle-apk-stat").CreateFileIfNotExists("<invalid>");

            var localApkHashFile =
                EnvironmentApplicationCacheDir.Combine("local-apk-stat").CreateFileIfNotExists("<invalid>");

            // Out of sync when the project copy changed since the last install (the tokens differ)
            // or the device's current APK stat no longer matches the recorded one.
            var apkOutOfSync = localApkHashFile.ReadAllText() != localGradleHashFile.ReadAllText() ||
                               remoteApkHashFile.ReadAllText() != DeviceApplication.StatApk(false);

            if (apkOutOfSync)
            {
                Log.Line("APK out of sync", LogLevel.Information);
                Log.Line("Build and deploy Gradle project", LogLevel.Information);
                var project = new AndroidGradleProject(gradleProjectCopy);
                project.Install(Device, ApplicationId, release: false);
            }

            // Receives apkOutOfSync so that after an install it rewrites the ABI cache, recreates
            // the device-side directories and resends every library.
            if (shadowFiles.Enabled)
            {
                SyncShadowFiles(shadowFiles, apkOutOfSync);
            }

            // The stats are recorded only after the install and the shadow sync succeed, so a
            // failure leaves them stale and the next deploy rebuilds.
            if (apkOutOfSync)
            {
                remoteApkHashFile.WriteAllText(DeviceApplication.StatApk(true));
                localGradleHashFile.Copy(localApkHashFile);
            }

            Log.Line("APK Synchronized", LogLevel.Information);

            return true;
        }

        private void SyncShadowFiles(ShadowFiles shadowFiles, bool apkOutOfSync)
        {
            // The device ABI is cached on the host and queried again only after an install or when
            // the cache file is missing.
            var abiFile = EnvironmentApplicationCacheDir.Combine("pram-shadow-files.abi");
            if (apkOutOfSync || !abiFile.FileExists())
            {
                abiFile.WriteAllText(DeviceApplication.GetAbi());
            }

            var abi = abiFile.ReadAllText();

            // When library directories exist, one of them must be named exactly as the ABI. For
            // example, ABI arm64-v8a with only an armeabi-v7a folder throws; with no library
            // directories the check passes.
            if (shadowFiles.LibraryDirectories.Any() && shadowFiles.LibraryDirectories.All(d => d.FileName != abi))
            {
                throw new PramException("Mismatching ABIs - Detected application ABI `" + abi + "`. Available shadow file ABIs `" + shadowFiles.LibraryDirectories.Select(d => d.FileName).SeparateWith(", ") + "`");
            }

            var stateNew = shadowFiles.CreateSyncState();

            var cachedStateFile = EnvironmentApplicationCacheDir.Combine("pram-deploystate.txt");

            // This is the host snapshot of the last deploy. If its hash differs from the hash
            // stored on the device, the snapshot cannot be used as the base for a diff.
            var stateCached = FileDeployStateSnapshot.ParseSnapshotFile(cachedStateFile);

            var deployStateIsOutOfSync = stateCached.Hash() != DeviceApplication.ReadShadowFilesDeployStateHash();

            if (deployStateIsOutOfSync)
            {
                Log.Line("Shadow Files out of sync, deleting all", LogLevel.Information);
                // Everything is deleted on the device and the cached state is reset to empty, so
                // the diff below reports every current file as added.
                DeviceApplication.DeleteShadowFiles();
                stateCached = new FileDeployStateSnapshot();
            }

            // After an install or a reset, the library directory is removed and the shadow
            // directories are set up again, which is why all libraries are resent later.
            if (deployStateIsOutOfSync || apkOutOfSync)
            {
                Log.Line("Setup Shadow Files", LogLevel.Information);
                DeviceApplication.DeleteLibraryDirectory();
                DeviceApplication.SetupShadowFilesDirectories();
            }

            var changes = stateNew.Diff(stateCached);
            if (!apkOutOfSync && !deployStateIsOutOfSync && changes.Empty())
            {
                Log.Line("Shadow Files are up to date", LogLevel.Information);
                return;
            }

            if (!deployStateIsOutOfSync && changes.Any())
            {
                // !Added() selects every entry that is not an addition, so changed files are
                // removed as well as deleted ones before they are pushed again. This step is
                // skipped after a reset because everything is already gone.
                var deleted = changes.Where(c => !c.Added()).Select(c => c.Entry.TargetEnvironmentPath).ToList();
                Log.Line($"Deleting {deleted.Count} Shadow Files", LogLevel.Information);
                DeviceApplication.DeleteShadowFiles(deleted);

                // Libraries are removed per ABI only for entries that are truly deleted, not for
                // changed ones.
                DeviceApplication.DeleteLibraries(abi, changes.Where(change => change.Deleted() && ShadowFiles.IsApkRelativeFileLibrary(change.Entry.TargetEnvironmentPath)).Select(change => change.Entry.TargetEnvironmentPath));
            }

            // The non-library set still contains deletions. PushFilesViaTmp receives this full
            // set, while the direct external push gets only the non-deleted entries.
            var shadowFilesNeedUpdateOrAddition = changes.Where(change => !ShadowFiles.IsApkRelativeFileLibrary(change.Entry.TargetEnvironmentPath)).ToArray();
            var nonLibraryShadowFilesNeedUpdateOrAddition = shadowFilesNeedUpdateOrAddition.Where(change => !change.Deleted()).ToArray();

            if (nonLibraryShadowFilesNeedUpdateOrAddition.Any())
            {
                Log.Line($"Syncing {nonLibraryShadowFilesNeedUpdateOrAddition.Length} added or changed Shadow File(s)", LogLevel.Information);
                Log.Text(() => nonLibraryShadowFilesNeedUpdateOrAddition.Select(path => path.ToString()).SeparateWith("\n"), LogLevel.Verbose);

                // A direct push to external storage is tried first. Only the two permission
                // messages matched below trigger the fallback through the temporary directory; any
                // other failure is logged and rethrown.
                if (DeviceApplication.UseExternalStorageForShadowFiles)
                {
                    try
                    {
                        PushShadowFilesToExternal(nonLibraryShadowFilesNeedUpdateOrAddition);
                    }
                    catch (PramFailedInvocationException ex)
                    {
                        if (!(ex.Result.AnyOutputContains("fchown failed: Operation not permitted") || ex.Result.AnyOutputContains("remote secure_mkdirs failed: Operation not permitted")))
                        {
                            Log.Line("Push to " + DeviceApplication.ShadowFilesExternalPath.InQuotes() + " failed. Workaround by pushing to " + DeviceApplication.ShadowFilesTmpPath.InQuotes() + " was not found to be applicable.", LogLevel.Warning);
                            throw;
                        }

                        Log.Line("Pushing directly to " + DeviceApplication.ShadowFilesExternalPath.InQuotes() + " failed. This is a known issue for some devices! Instead trying to push first to " + DeviceApplication.ShadowFilesTmpPath.InQuotes() + " and moving from there.", LogLevel.Warning);
                        PushFilesViaTmp(true, stateNew, stateCached, shadowFilesNeedUpdateOrAddition);
                    }
                }
                else
                {
                    PushFilesViaTmp(false, stateNew, stateCached, shadowFilesNeedUpdateOrAddition);
                }
            }

            // After an install, every local library file is sent; otherwise only added or changed
            // library entries are sent.
            var libraryFilesNew = (apkOutOfSync ? stateNew.Files : changes.Where(e => !e.Deleted()).Select(e => e.Entry)).Where(entry => ShadowFiles.IsApkRelativeFileLibrary(entry.TargetEnvironmentPath));

            DeviceApplication.SyncLibraries(abi, libraryFilesNew);

            // The new snapshot goes to the host file and its hash to the device only after all
            // pushes finish, so both sides match on the next run's comparison.
            if (deployStateIsOutOfSync || changes.Any())
            {
                var snapshot = stateNew.CreateSnapshot();
                cachedStateFile.WriteAllText(snapshot.ToString());
                DeviceApplication.WriteShadowFilesDeployStateHash(snapshot.Hash());
            }

            Log.Line("Shadow Files Synchronized", LogLevel.Information);
        }

        private void PushShadowFilesToExternal(IEnumerable<FileDeployStateLocal.FileEntryDiff> shadowFilesNeedUpdateOrAddition)
        {
            // Changes are grouped by the local directory mapping they came from. A group with one
            // change pushes that single file; a group with two or more pushes the mapping's whole
            // directory.
            foreach (var group in shadowFilesNeedUpdateOrAddition.GroupBy(c => c.Entry.DirectoryMapping.LocalPath))
            {
                if (group.Count() == 1)
                {
                    var singleChange = group.Single();
                    Device.PushFileUpdate(singleChange.Entry.LocalPath, DeviceApplication.ShadowFilesExternalPath.Combine(singleChange.Entry.TargetEnvironmentPath));
                }
                else
                {
                    var directoryMapping = group.First().Entry.DirectoryMapping;
                    Device.PushDirectoryUpdates(directoryMapping.LocalPath, DeviceApplication.ShadowFilesExternalPath.Combine(directoryMapping.TargetPath));
                }
            }
        }

        private void PushFilesViaTmp(bool useExternalStorage, FileDeployStateLocal deployStateNew, FileDeployStateSnapshot deployStatePrevious, IEnumerable<FileDeployStateLocal.FileEntryDiff> shadowFilesNeedUpdateOrAddition)
        {
            // Clearing the temporary directory first prevents a stale entry with the same file
            // name from being moved or copied into place.
            Device.DeleteDirectoryContents(DeviceApplication.ShadowFilesTmpPath);

            // Each added or changed bundle source, either a file or a directory, is pushed into
            // the temporary directory under its own file name and then moved or copied to its
            // destination.
            foreach (var bundleSource in deployStateNew.BundleSourceFoldersWithAddedOrChangedFiles(deployStatePrevious, shadowFilesNeedUpdateOrAddition))
            {
                var sourcePathTmp = DeviceApplication.ShadowFilesTmpPath.Combine(bundleSource.Entry.LocalPath.FileName);

                if (bundleSource.Entry.IsDirectory)
                {
                    Device.PushDirectoryUpdates(bundleSource.Entry.LocalPath, sourcePathTmp);
                }
                else
                {
                    Device.PushFileUpdate(bundleSource.Entry.LocalPath, sourcePathTmp);
                }

                if (useExternalStorage)
                {
                    var destinationDirExternal =
                        DeviceApplication.ShadowFilesExternalPath.Combine(bundleSource.Entry.TargetEnvironmentPath)
                            .Parent;
                    // For external storage, one shell command creates the destination's parent
                    // directory and moves the temporary entry into it, overwriting any existing
                    // entry.
                    Device.AdbShell($"mkdir -p {destinationDirExternal.InQuotes()} && mv -f {sourcePathTmp.InQuotes()} \"{destinationDirExternal}/\"");
                }
                else
                {
                    var destinationDirInternal =
                        DeviceApplication.ShadowFilesInternalPath
                            .Combine(bundleSource.Entry.TargetEnvironmentPath).Parent;

                    // For internal storage, Device calls that take ApplicationId create the parent
                    // and copy the entry, then the temporary copy is deleted.
                    if (bundleSource.Entry.IsDirectory)
                    {
                        Device.CreateDirectory(destinationDirInternal, ApplicationId);
                        Device.CopyDirectoryContents(sourcePathTmp,
                            destinationDirInternal.Combine(
                                bundleSource.Entry.TargetEnvironmentPath.FileName),
                            ApplicationId);
                        Device.DeleteDirectory(sourcePathTmp);
                    }
                    else
                    {
                        Device.CreateDirectory(destinationDirInternal, ApplicationId);
                        Device.CopyFile(sourcePathTmp, destinationDirInternal, ApplicationId);
                        Device.DeleteFile(sourcePathTmp);
                    }
                }
            }
        }

        /// <summary>
        /// Returns false for a non-APK path, which lets DeployInternal throw; otherwise it deploys
        /// only when the cached stats differ.
        /// </summary>
        private bool DeployApk(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            if (!AndroidApkFile.IsApk(applicationPath))
            {
                return false;
            }

            var apkFile = new AndroidApkFile(applicationPath, EnvironmentApplicationCacheDir);
            apkFile.SyncIfRequired(DeviceApplication, delegate
            {
                DeviceApplication.DeployApk(applicationPath, deploymentSchemeHint);
            });
            Log.Line("APK Synchronized", LogLevel.Information);
            return true;
        }

        protected override void DeployInternal(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint)
        {
            // The path is made absolute before the RelativeTo and Combine calls of the Gradle
            // route and before the APK stat string embeds it.
            applicationPath = applicationPath.MakeAbsolute();

            // The Gradle route takes precedence, so a Gradle project directory is never handled as
            // an APK.
            if (CopyAndDeployGradleProject(applicationPath, deploymentSchemeHint))
            {
                return;
            }

            if (DeployApk(applicationPath, deploymentSchemeHint))
            {
                return;
            }

            throw new PramException(string.Format("Unable to determine android project type for {0} in {1}.", ApplicationId, applicationPath.InQuotes()));
        }

        public override void StartDetached(bool waitForApplicationStart, params string[] arguments)
        {
            DeviceApplication.Start(arguments);
            // Waits up to 20 seconds when asked to; otherwise it passes Timeout.Zero.
            WaitForApplicationToStart(waitForApplicationStart ? Timeout.FromSeconds(20.0) : Timeout.Zero);
        }

        public override void Kill()
        {
            DeviceApplication.Kill();
        }

        protected override void PullFileWithApplicationRelativePath(NPath relativeSourcePath, NPath hostTargetPath)
        {
            // The package's internal files directory is tried first. Only a file-not-found error
            // falls back to the external directory; other errors propagate.
            var internalPath = DeviceApplication.PackageFilesDirInternal.Combine(relativeSourcePath);

            try
            {
                EnvironmentController.PullFile(internalPath, hostTargetPath);
            }
            catch (Exceptions.PramFileNotFoundException)
            {
                var externalPath = DeviceApplication.PackageFilesDirExternal.Combine(relativeSourcePath);
                Log.Line("File has not been found at the package internal path (" + internalPath.InQuotes() + "), trying external path (" + externalPath.InQuotes() + ")", LogLevel.Warning);
                EnvironmentController.PullFile(externalPath, hostTargetPath);
            }
        }

        public override void PullAllApplicationFiles(NPath hostTargetDirectory)
        {
            // Internal and external files and cache directories go into separate subfolders, and
            // throwOnFailure false keeps one failing pull from stopping the others.
            Device.PullFileOrDirectory(DeviceApplication.PackageFilesDirInternal, hostTargetDirectory.Combine("Internal/files"), throwOnFailure: false);
            Device.PullFileOrDirectory(DeviceApplication.PackageFilesDirExternal, hostTargetDirectory.Combine("External/files"), throwOnFailure: false);

            Device.PullFileOrDirectory(DeviceApplication.PackageCacheDirInternal, hostTargetDirectory.Combine("Internal/cache"), throwOnFailure: false);
            Device.PullFileOrDirectory(DeviceApplication.PackageCacheDirExternal, hostTargetDirectory.Combine("External/cache"), throwOnFailure: false);
        }

        public override ApplicationStatus GetStatus()
        {
            return DeviceApplication.GetStatus();
        }
    }
}
