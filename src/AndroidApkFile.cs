/*
 * Decides whether a host APK must be redeployed by comparing two cached stat strings: one for the
 * local file, one for what the device reports about its installed APK. The constructor builds the
 * local stat from the path, size and last write time and makes sure both cache files exist.
 * SyncIfRequired runs the supplied deploy action only when either cached value differs, then
 * rewrites both caches.
 */
using System;
using NiceIO;

namespace Pram.Platform.Android
{
    internal class AndroidApkFile
    {
        public NPath Path { get; }
        public string PathStats { get; }
        public NPath RemoteStatsFile { get; }
        public NPath LocalStatsFile { get; }

        public AndroidApkFile(NPath applicationPath, NPath statsCacheDir)
        {
            Path = applicationPath;
            PathStats = String.Format("{0}:{1}:{2}",
                applicationPath,
                applicationPath.FileSize(),
                applicationPath.GetLastWriteTimeUtc()
            );
            // Seeding with a placeholder makes a fresh cache differ from the colon-separated local
            // stat string, so the first call always deploys.
            RemoteStatsFile = statsCacheDir.Combine("remote-apk-stat").CreateFileIfNotExists("<invalid>");
            LocalStatsFile = statsCacheDir.Combine("local-apk-stat").CreateFileIfNotExists("<invalid>");
        }

        public static bool IsApk(NPath applicationPath)
        {
            return applicationPath.HasExtension("apk");
        }

        private bool IsSyncRequired(AndroidDeviceApplication deviceApplication)
        {
            return LocalStatsFile.ReadAllText() != PathStats || RemoteStatsFile.ReadAllText() != deviceApplication.StatApk(false);
        }

        public void SyncIfRequired(AndroidDeviceApplication deviceApplication, Action deployCommand)
        {
            if (!IsSyncRequired(deviceApplication))
            {
                return;
            }
            Log.Line("APK out of Sync", LogLevel.Information);

            Profile.Section("Deploying APK", delegate
            {
                deployCommand();
            });
            // The caches are written only after the deploy action returns, so if it throws, the
            // old values remain and the next call retries.
            RemoteStatsFile.WriteAllText(deviceApplication.StatApk(false));
            LocalStatsFile.WriteAllText(PathStats);
        }
    }
}
