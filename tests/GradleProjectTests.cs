/*
 * Checks deploying a Gradle project with shadow files. Paths listed in the project's
 * pram-shadow-files file are left out of the APK, which gets an asset pointing at the internal
 * shadow folder. Those files are pushed to the device's shadow folders instead. The tests also
 * cover the DeployGradle hint, placement on Android 11, a failed OS version query and native
 * libraries built for a different ABI.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using NiceIO;
using Pram.Exceptions;
using Xunit;

namespace Pram.Platform.Android.Tests
{
    public class GradleProjectTests : DeviceTest
    {
        const string Package = "com.example.game";
        /// <summary>
        /// These paths have no leading slash so they can be combined with a device folder. The test
        /// adds the slash itself when it compares the APK entry.
        /// </summary>
        static readonly NPath Internal = $"data/data/{Package}/pram-shadow-files";
        static readonly NPath External = $"storage/emulated/0/Android/data/{Package}/pram-shadow-files";

        /// <summary>
        /// Builds a minimal project whose native library sits under jniLibs/&lt;abi&gt;. Each
        /// declaration becomes one line of pram-shadow-files and names a path relative to the
        /// project root.
        /// </summary>
        static NPath Project(string abi, params string[] shadowDeclarations)
        {
            var root = Temp("gradle").Combine("game");
            root.Combine("build.gradle").WriteAllText("// root project\n");
            root.Combine("app/build.gradle").WriteAllText($"android {{\n    defaultConfig {{\n        applicationId \"{Package}\"\n    }}\n}}\n");
            root.Combine("app/src/main/AndroidManifest.xml").WriteAllText($"<manifest package=\"{Package}\"><application/></manifest>\n");
            root.Combine("app/src/main/java/Main.java").WriteAllText("class Main {}\n");
            root.Combine("app/src/main/assets/a.txt").WriteAllText("alpha");
            root.Combine("app/src/main/assets/data/b.txt").WriteAllText("beta");
            root.Combine($"app/src/main/jniLibs/{abi}/libfoo.so").WriteAllText("native code");
            root.Combine("pram-shadow-files").WriteAllText(string.Join("\n", shadowDeclarations) + "\n");
            return root;
        }

        /// <summary>
        /// Opens the APK as a zip archive and returns the full names of its entries.
        /// </summary>
        static string[] Entries(NPath apk)
        {
            using var zip = ZipFile.OpenRead(apk.ToString());
            return zip.Entries.Select(e => e.FullName).ToArray();
        }

        static string Entry(NPath apk, string name)
        {
            using var zip = ZipFile.OpenRead(apk.ToString());
            using var reader = new StreamReader(zip.GetEntry(name).Open());
            return reader.ReadToEnd();
        }

        [Fact]
        public void ShadowFilesArePushedBesideTheApkAndOnlyOtherChangesReinstallIt()
        {
            var device = Device("phone");
            var project = Project("arm64-v8a", "app/src/main/assets", "app/src/main/jniLibs");
            var controller = Controller("phone", Provider.DetectApplicationId(project));
            var apk = device.Combine($"data/app/{Package}/base.apk");

            controller.Deploy(project, DeploymentSchemeHint.Default);
            // The APK is expected to hold the absolute internal shadow path as its
            // assets/pram-shadow-files entry, and to leave out the shadowed asset a.txt.
            Assert.Equal("/" + Internal, Entry(apk, "assets/pram-shadow-files"));
            Assert.DoesNotContain("assets/a.txt", Entries(apk));
            // Assets are expected in the external shadow folder, keeping their path under
            // "assets/". The library is expected in the internal folder as lib/libfoo.so, without
            // the ABI folder.
            Assert.Equal("beta", device.Combine(External).Combine("assets/data/b.txt").ReadAllText());
            Assert.Equal("native code", device.Combine(Internal).Combine("lib/libfoo.so").ReadAllText());

            var installed = apk.GetLastWriteTimeUtc();
            // A change limited to a shadowed asset is expected to update only the pushed copy. The
            // APK's write time stays the same.
            project.Combine("app/src/main/assets/a.txt").WriteAllText("alpha, changed");
            controller.Deploy(project, DeploymentSchemeHint.Default);
            Assert.Equal("alpha, changed", device.Combine(External).Combine("assets/a.txt").ReadAllText());
            Assert.Equal(installed, apk.GetLastWriteTimeUtc());

            // A change outside the shadow paths, here Java source, is expected to reinstall the
            // APK.
            project.Combine("app/src/main/java/Main.java").WriteAllText("class Main { int changed; }\n");
            controller.Deploy(project, DeploymentSchemeHint.Default);
            Assert.NotEqual(installed, apk.GetLastWriteTimeUtc());
        }

        [Fact]
        public void DeployGradlePutsTheShadowAssetsInTheApk()
        {
            var device = Device("phone");
            // An install failure is planted. With DeployGradle, the shadowed assets are still
            // expected inside the installed APK.
            device.Combine(".fail-next-install").WriteAllText("adb: error: failed to copy: Broken pipe");
            var project = Project("arm64-v8a", "app/src/main/assets");
            Controller("phone", new ApplicationId(Package)).Deploy(project, DeploymentSchemeHint.DeployGradle);
            Assert.Contains("assets/a.txt", Entries(device.Combine($"data/app/{Package}/base.apk")));
        }

        [Fact]
        public void OnAndroid11ASingleShadowFileLandsInInternalStorage()
        {
            // An empty release value is expected to stop the deploy with "Failed to query the OS
            // version".
            var device = Device("phone", "[ro.build.version.release]: []");
            var project = Project("arm64-v8a", "app/src/main/assets/data/b.txt");
            var controller = Controller("phone", new ApplicationId(Package));
            Assert.Contains("Failed to query the OS version", Assert.Throws<PramException>(() => controller.Deploy(project, DeploymentSchemeHint.Default)).Message);
            // Calling Device again overwrites the props of the same device folder, so the
            // controller now sees Android 11.
            Device("phone", "[ro.build.version.release]: [11]");
            controller.Deploy(project, DeploymentSchemeHint.Default);
            // On Android 11, a single shadowed file is expected in internal storage rather than
            // external storage.
            Assert.Equal("beta", device.Combine(Internal).Combine("assets/data/b.txt").ReadAllText());
        }

        [Fact]
        public void ShadowLibrariesForAnotherAbiFail()
        {
            Device("phone");
            // The library is built only for x86, and deploying it to a device with default props
            // is expected to fail with "Mismatching ABIs".
            var project = Project("x86", "app/src/main/jniLibs");
            var error = Assert.Throws<PramException>(() => Controller("phone", new ApplicationId(Package)).Deploy(project, DeploymentSchemeHint.Default));
            Assert.Contains("Mismatching ABIs", error.Message);
        }
    }
}
