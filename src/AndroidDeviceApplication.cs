/*
 * Wraps one application on an Android device: status, kill, start, deploy, log and ABI calls are
 * forwarded to the device object with the application id attached, and it manages the
 * application's shadow-file directories on the device. All device paths are built from the id,
 * with an internal package directory under /data/data and an external one under the device's
 * storage data directory. A lazily run shell probe decides once whether shadow files live in
 * external or internal storage, and the delete methods follow that choice. Native libraries
 * instead always land in the internal lib directory, being pushed to a temp path first and then
 * copied in with the application id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Pram.Core;
using Pram.Exceptions;
using Pram.ProcessUtils;
using NiceIO;

namespace Pram.Platform.Android
{
    internal class AndroidDeviceApplication
    {
        /// <summary>
        /// Captures the digits after "pid=" in the process-state text; when nothing matches, the
        /// group's Value is an empty string, which the callers treat as not running.
        /// </summary>
        private static readonly Regex ProcessStatePid = new Regex("pid=(?<pid>\\d+)");

        /// <summary>
        /// The probe runs a device shell command, so it is deferred until
        /// UseExternalStorageForShadowFiles is first read and the answer is then kept for this
        /// object's lifetime.
        /// </summary>
        private readonly Lazy<bool> _useExternalStorageForShadowFiles;
        private NPath PackageInternalPath => $"/data/data/{ApplicationId}";
        private NPath PackagePathExternal =>  $"{AndroidDevice.StorageDataDirectory}/{ApplicationId}";
        internal NPath PackageFilesDirInternal => $"{PackageInternalPath}/files";
        internal NPath PackageFilesDirExternal => $"{PackagePathExternal}/files";
        internal NPath PackageCacheDirInternal => $"{PackageInternalPath}/cache";
        internal NPath PackageCacheDirExternal => $"{PackagePathExternal}/cache";
        internal NPath ShadowFilesInternalPath => $"{PackageInternalPath}/pram-shadow-files";
        public  NPath ShadowFilesExternalPath => $"{PackagePathExternal}/pram-shadow-files";
        public  NPath ShadowFilesTmpPath => $"{AndroidDevice.TempDirectory}/pram-shadow-files-tmp/{ApplicationId}";

        /// <summary>
        /// The hash file sits in the external package directory whichever root holds the shadow
        /// files, so that directory is created in both branches of SetupShadowFilesDirectories.
        /// </summary>
        private NPath ShadowFilesDeployStateHash => $"{PackagePathExternal}/pram-shadow-files-pram-deploystate-hash";

        private NPath ShadowLibrariesInternalPath => $"{ShadowFilesInternalPath}/lib";
        
        private ApplicationId ApplicationId { get; }

        private AndroidDevice AndroidDevice { get; }
        
        public bool UseExternalStorageForShadowFiles => _useExternalStorageForShadowFiles.Value;

        public AndroidDeviceApplication(AndroidDevice androidDevice, ApplicationId applicationId)
        {
             AndroidDevice=androidDevice;
             ApplicationId = applicationId;
            _useExternalStorageForShadowFiles = new Lazy<bool>(() =>
            {
                // Succeeds only if both mkdir and ls succeed when run with the application id,
                // which shows whether the app itself can reach its external directory.
                var supportsExternalStorageForShadowFiles = AndroidDevice.AdbShell($"mkdir -p {PackagePathExternal.InQuotes()} && ls {PackagePathExternal.InQuotes()}", ApplicationId, false).Success;
                if (supportsExternalStorageForShadowFiles)
                    Log.Line("Application can access external storage, using "+ ShadowFilesExternalPath.InQuotes()+" for shadow files.");
                else
                    Log.Line("Application can't access external storage, using " + ShadowFilesInternalPath.InQuotes() + " for shadow files.");

                return supportsExternalStorageForShadowFiles;
            });
        }
        
        public ApplicationStatus GetStatus()
        {
            var processId = GetActivityProcessId();

            // An empty pid (no match) and a pid of "0" both count as the application having quit.
            return (string.IsNullOrEmpty(processId) || processId == "0")
                ? ApplicationStatus.Quit
                : ApplicationStatus.Running;
        }
        
        /// <summary>
        /// Provides the process id of the most recent process that hosts an instance of our activity, or an empty string
        /// </summary>
        private string GetActivityProcessId()
        {
            var state = AndroidDevice.GetActivityProcessState(ApplicationId);

            return ProcessStatePid.Match(state).Groups["pid"].Value;
        }

        public void Kill()
        {
            // The first force stop is sent before polling, and it is sent again on every 100 ms
            // round while a pid is still reported. Once 5 seconds have passed and the pid parses
            // to a non-zero number, the process is also killed directly. If a pid is still present
            // when DefaultTimeout runs out, the method throws.
            ForceStop(PramShell.DefaultTimeout);

            var timeout = PramShell.DefaultTimeout;
            var sw = Stopwatch.StartNew();
            do
            {
                var processId = GetActivityProcessId();
                if (string.IsNullOrEmpty(processId) || processId == "0")
                    return;

                ForceStop(PramShell.DefaultTimeout);

                if (sw.Elapsed > TimeSpan.FromSeconds(5) && int.TryParse(processId, out var pid) && pid != 0)
                    AndroidDevice.Kill(pid, ApplicationId);

                Thread.Sleep(100);
            } while (sw.Elapsed < timeout.Value);
            
            throw new PramException($"Sent application a force stop signal. But application is still alive '{ApplicationId}'.");
        }

        public void Start(string[] arguments)
        {
            AndroidDevice.Start(ApplicationId, arguments);
        }

        public void TryStartUntilActivityIsAvailable(Timeout timeout, string[] arguments)
        {
            AndroidDevice.TryStartUntilActivityIsAvailable(ApplicationId, timeout , arguments);
        }

        public void ForceStop(Timeout timeout)
        {
            AndroidDevice.ForceStop(ApplicationId, timeout);
        }

        public string DumpLog()
        {
            return AndroidDevice.DumpLog(ApplicationId);
        }

        public void DeployApk(NPath path, DeploymentSchemeHint hint)
        {
            AndroidDevice.DeployApk(ApplicationId, path, hint == DeploymentSchemeHint.ForceReinstall); 
        }
        
        public void DeploySystemApk(NPath path, DeploymentSchemeHint hint)
        {
            AndroidDevice.DeploySystemApk(ApplicationId, path, true, hint == DeploymentSchemeHint.Retail); 
        }

        public string StatApk(bool throwOnFailure = false)
        {
            return AndroidDevice.StatApk(ApplicationId, throwOnFailure);
        }

        public string GetAbi()
        {
            return AndroidDevice.GetPackageAbi(ApplicationId);
        }
        
        public void SetupShadowFilesDirectories()
        {
            // The lib directory is created in internal storage with the application id in both
            // storage modes, because libraries are never placed externally.
            AndroidDevice.CreateDirectory(ShadowLibrariesInternalPath, ApplicationId);

            if (UseExternalStorageForShadowFiles)
            {
                //assets live in external files dir....
                AndroidDevice.CreateDirectory($"{ShadowFilesExternalPath}/assets");
                // ... but a symlink is in the internal files dir:
                AndroidDevice.CreateSymLink($"{ShadowFilesExternalPath}/assets", $"{ShadowFilesInternalPath}/assets", ApplicationId);
            }
            else
            {
                AndroidDevice.CreateDirectory(PackagePathExternal);
            }
        }

        public string ReadShadowFilesDeployStateHash()
        {
            return AndroidDevice.ReadFile(ShadowFilesDeployStateHash, null, false);
        }

        public void WriteShadowFilesDeployStateHash(string hash)
        {
            AndroidDevice.WriteFile(ShadowFilesDeployStateHash, hash);
        }

        public void DeleteShadowFiles()
        {
            // An external root is cleared without the application id (null), while the internal
            // root is cleared with it.
            AndroidDevice.DeleteDirectoryContents(UseExternalStorageForShadowFiles ? ShadowFilesExternalPath : ShadowFilesInternalPath, UseExternalStorageForShadowFiles ? null : ApplicationId);
        }

        public void DeleteShadowFiles(IEnumerable<NPath> apkRelativePath)
        {
            AndroidDevice.DeleteFiles(apkRelativePath.Select((UseExternalStorageForShadowFiles ? ShadowFilesExternalPath : ShadowFilesInternalPath).Combine), UseExternalStorageForShadowFiles ? null : ApplicationId);
        }

        /// <summary>
        /// For the ABI "arm64-v8a" this gives "jniLibs/arm64-v8a/", the prefix that marks an
        /// APK-relative library path for that ABI.
        /// </summary>
        private string GetExpectedApkRelativeRootForLibrary(string abi) => "jniLibs/" + abi + "/";
        
        public void DeleteLibraryDirectory()
        {
            AndroidDevice.DeleteDirectory(ShadowLibrariesInternalPath, ApplicationId);
        }
        
        public void DeleteLibraries(string abi, IEnumerable<NPath> apkRelativeLibraries)
        {
            var expectedApkRelativeRoot = GetExpectedApkRelativeRootForLibrary(abi);

            // Entries outside the ABI's root are skipped. Matching paths lose the root, so
            // "jniLibs/arm64-v8a/libfoo.so" maps to "<internal shadow files>/lib/libfoo.so".
            AndroidDevice.DeleteFiles(apkRelativeLibraries
                    .Where(apkRelativeLibrary => apkRelativeLibrary.IsChildOf(expectedApkRelativeRoot))
                    .Select(apkRelativeLibrary => ShadowLibrariesInternalPath.Combine(apkRelativeLibrary.ToString(SlashMode.Forward).StripStart(expectedApkRelativeRoot))),
                ApplicationId);
        }
        
        public void SyncLibraries(string abi, IEnumerable<FileDeployStateLocal.FileEntry> libraries)
        {
            var expectedApkRelativeRoot = GetExpectedApkRelativeRootForLibrary(abi);
            foreach (var library in libraries.Where(e => e.TargetEnvironmentPath.IsChildOf(expectedApkRelativeRoot)))
            {
                // The temp path keeps the full APK-relative path. The push to it carries no
                // application id, and the copy into the internal lib directory is made with it.
                var tmpFilePath = ShadowFilesTmpPath.Combine(library.TargetEnvironmentPath);

                AndroidDevice.PushFileUpdate(library.LocalPath, tmpFilePath);

                AndroidDevice.CopyFile(tmpFilePath, ShadowLibrariesInternalPath.Combine(library.TargetEnvironmentPath.ToString(SlashMode.Forward).StripStart(expectedApkRelativeRoot)), ApplicationId);
            }
        }
    }
}
