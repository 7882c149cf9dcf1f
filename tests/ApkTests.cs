/*
 * Checks APK deployment through the Android provider's application controller. The tests cover
 * skipping an unchanged APK, reinstalling a changed one while keeping app data, and wiping that
 * data when ForceReinstall is used. They also cover passing arguments to a detached start, pulling
 * files from internal and external storage, and the errors for an app that is not installed or for
 * a path that is not an app.
 */
using Pram.Exceptions;
using Xunit;

namespace Pram.Platform.Android.Tests
{
    public class ApkTests : DeviceTest
    {
        const string Package = "com.example.app";

        [Fact]
        public void DeploysOnlyWhatChangedAndForceReinstallStartsAfresh()
        {
            var device = Device("phone");
            var apk = Apk(Temp("apk").Combine("app.apk"), Package);
            var applicationId = Provider.DetectApplicationId(apk);
            Assert.Equal(new ApplicationId(Package), applicationId);
            var controller = Controller("phone", applicationId);
            var installed = device.Combine($"data/app/{Package}/base.apk");
            var data = device.Combine($"data/data/{Package}/files/kept");

            // A failure message is planted for the next install. The first Deploy must still
            // succeed, and the assertions below rely on the APK being installed.
            device.Combine(".fail-next-install").WriteAllText("Failure [INSTALL_FAILED_INSUFFICIENT_STORAGE]");
            controller.Deploy(apk, DeploymentSchemeHint.Default);
            var firstInstall = installed.GetLastWriteTimeUtc();
            // Deploying the same APK again is expected to leave the installed file untouched,
            // which the unchanged write time shows.
            controller.Deploy(apk, DeploymentSchemeHint.Default);
            Assert.Equal(firstInstall, installed.GetLastWriteTimeUtc());

            data.WriteAllText("user data");
            // Version 2 gives the asset two characters, so the APK's size changes. It is expected
            // to be reinstalled while the user data file survives.
            Apk(apk, Package, 2);
            controller.Deploy(apk, DeploymentSchemeHint.Default);
            Assert.Equal(apk.FileSize(), installed.FileSize());
            Assert.NotEqual(firstInstall, installed.GetLastWriteTimeUtc());
            Assert.True(data.FileExists());

            // With ForceReinstall, the version 30 APK is expected to be installed and the app's
            // data to be removed.
            Apk(apk, Package, 30);
            controller.Deploy(apk, DeploymentSchemeHint.ForceReinstall);
            Assert.Equal(apk.FileSize(), installed.FileSize());
            Assert.False(data.FileExists());
        }

        [Fact]
        public void StartsWithArgumentsThenKills()
        {
            var device = Device("phone");
            var controller = Controller("phone", new ApplicationId(Package));
            controller.Deploy(Apk(Temp("apk").Combine("app.apk"), Package), DeploymentSchemeHint.Default);

            // Arguments with commas, spaces and quotes are expected to arrive unchanged, one per
            // line in cli-args.
            controller.StartDetached(true, "one,two", "say \"hi\"");
            Assert.Equal(ApplicationStatus.Running, controller.GetStatus());
            var pulled = Temp("pull");
            controller.PullFile("cli-args", pulled.Combine("cli-args"));
            Assert.Equal(new[] { "one,two", "say \"hi\"" }, pulled.Combine("cli-args").ReadAllLines());
            // external.txt exists only in the app's external files folder, yet the same relative
            // name is expected to find it there.
            device.Combine($"storage/emulated/0/Android/data/{Package}/files/external.txt").WriteAllText("outside");
            controller.PullFile("external.txt", pulled.Combine("external.txt"));
            Assert.Equal("outside", pulled.Combine("external.txt").ReadAllText());
            // Internal storage is expected under Internal/files in the target folder.
            controller.PullAllApplicationFiles(pulled.Combine("all"));
            Assert.True(pulled.Combine("all/Internal/files/cli-args").FileExists());

            controller.Kill();
            Assert.Equal(ApplicationStatus.Quit, controller.GetStatus());
        }

        [Fact]
        public void StartingAnAppThatIsNotInstalledFails()
        {
            Device("phone");
            Assert.Contains("No such application", Assert.Throws<PramException>(() => Controller("phone", new ApplicationId(Package)).StartDetached(false)).Message);
        }

        [Fact]
        public void DeployingAPathThatIsNoProjectOrApkFails()
        {
            Device("phone");
            // WriteAllText returns the path it wrote, so path names a plain text file that is
            // neither an APK nor a project.
            var path = Temp("other").Combine("notes.txt").WriteAllText("not an app");
            var error = Assert.Throws<PramException>(() => Controller("phone", new ApplicationId(Package)).Deploy(path, DeploymentSchemeHint.Default));
            Assert.Contains("Unable to determine android project type", error.Message);
        }
    }
}
