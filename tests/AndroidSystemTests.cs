/*
 * Checks AndroidSystemProvider, which installs an APK as a privileged system app. The tests cover
 * which devices it offers, where deployment puts the APK and what device state it changes, and
 * which controller operations it refuses.
 */
using System;
using System.IO;
using System.Linq;
using NiceIO;
using Xunit;

namespace Pram.Platform.Android.Tests
{
    public class AndroidSystemTests : DeviceTest
    {
        const string Package = "com.example.system";
        readonly AndroidSystemProvider _systemProvider = new AndroidSystemProvider();

        [Fact]
        public void OffersOnlyRootedDevicesOnAndroid9OrLater()
        {
            // A device with no props lines is expected to qualify, so its defaults must meet both
            // conditions. Android 8.1.0 and ro.debuggable 0 each rule a device out.
            Device("android-10");
            Device("android-8", "[ro.build.version.release]: [8.1.0]");
            Device("user-build", "[ro.debuggable]: [0]");
            Assert.Equal(new[] { "android-10" }, _systemProvider.Detect().Select(e => e.ToString()));
        }

        [Fact]
        public void DeploysAPrivilegedSystemAppAndTurnsOffEnforcementUnlessRetail()
        {
            var device = Device("car");
            var apk = Apk(Temp("apk").Combine("system.apk"), Package);
            // The application id is read from the APK itself. It should equal Package, because Apk
            // wrote that package into the manifest.
            Controller("car", _systemProvider.DetectApplicationId(apk), _systemProvider).Deploy(apk, DeploymentSchemeHint.Default);

            // The APK is expected under system/priv-app rather than data/app. The device counts
            // one reboot and has SELinux enforcement set to 0.
            Assert.Equal(apk.FileSize(), device.Combine($"system/priv-app/{Package}/base.apk").FileSize());
            Assert.False(device.Combine($"data/app/{Package}").Exists());
            Assert.Equal("1", device.Combine(".reboots").ReadAllText().Trim());
            Assert.Equal("0", device.Combine(".selinux-enforce").ReadAllText().Trim());

            var retail = Device("retail-car");
            // The Retail hint still installs the privileged APK, but the .selinux-enforce file is
            // never written.
            Controller("retail-car", new ApplicationId(Package), _systemProvider).Deploy(apk, DeploymentSchemeHint.Retail);
            Assert.True(retail.Combine($"system/priv-app/{Package}/base.apk").FileExists());
            Assert.False(retail.Combine(".selinux-enforce").Exists());
        }

        [Fact]
        public void StartsKillsAndPullsButDoesNotAttach()
        {
            Device("car");
            var controller = Controller("car", new ApplicationId(Package), _systemProvider);
            controller.Deploy(Apk(Temp("apk").Combine("system.apk"), Package), DeploymentSchemeHint.Default);

            // The arguments are expected back one per line in the app's cli-args file, which is
            // pulled by its relative name.
            controller.StartDetached(true, "--level", "3");
            Assert.Equal(ApplicationStatus.Running, controller.GetStatus());
            var pulled = Temp("pull").Combine("cli-args");
            controller.PullFile("cli-args", pulled);
            Assert.Equal(new[] { "--level", "3" }, pulled.ReadAllLines());
            controller.Kill();
            Assert.Equal(ApplicationStatus.Quit, controller.GetStatus());
            // StartAttached is expected to be refused by this provider.
            Assert.Throws<NotSupportedException>(() => controller.StartAttached(Timeout.FromSeconds(5), new MemoryStream(), new MemoryStream()));
        }
    }
}
