/*
 * Base class for the Android tests. Its constructor points ANDROID_HOME at stubs/android-sdk,
 * points ADB_STUB_DEVICES at a fresh devices folder, clears ANDROID_SERIAL, puts stubs/gradle
 * first on PATH and gives PramUtil a fresh working folder. Tests then create devices with Device,
 * build APKs with Apk and get controllers with Controller. These are process-wide environment
 * variables, so every test relies on this constructor having run for it.
 */
using System;
using System.IO;
using System.Linq;
using NiceIO;
using Pram.Core;
using Pram.ProcessUtils;

namespace Pram.Platform.Android.Tests
{
    /// <summary>
    /// Each test gets its own stand-in devices folder and host working folder; ANDROID_HOME points at the adb stand-in.
    /// </summary>
    public abstract class DeviceTest
    {
        /// <summary>
        /// Walks up from the test binary's folder to the first folder that holds the solution file.
        /// First throws if no parent has it.
        /// </summary>
        public static readonly NPath Repository = new NPath(AppContext.BaseDirectory).RecursiveParents.First(p => p.Combine("Pram.Platform.Android.sln").FileExists());

        /// <summary>
        /// Field initializers run once for each instance, so each test object gets its own empty
        /// devices folder.
        /// </summary>
        protected readonly NPath Devices = Temp("devices");
        protected readonly AndroidProvider Provider = new AndroidProvider();

        protected DeviceTest()
        {
            Environment.SetEnvironmentVariable("ANDROID_HOME", Repository.Combine("stubs/android-sdk").ToString());
            Environment.SetEnvironmentVariable("ADB_STUB_DEVICES", Devices.ToString());
            // A serial left over from an earlier test would change the order of detected devices
            // and the default device.
            Environment.SetEnvironmentVariable("ANDROID_SERIAL", null);
            var gradle = Repository.Combine("stubs/gradle").ToString();
            // The prefix check stops every new test instance from adding the folder to PATH again.
            // The separator is ':', the Unix form.
            if (!Environment.GetEnvironmentVariable("PATH").StartsWith(gradle))
                Environment.SetEnvironmentVariable("PATH", gradle + ":" + Environment.GetEnvironmentVariable("PATH"));
            PramUtil.PramDirectory = Temp("pram");
        }

        /// <summary>
        /// CreateTempSubdirectory uses the name only as a prefix. Temp("pull") called twice
        /// therefore gives two different, newly created folders.
        /// </summary>
        protected static NPath Temp(string name) => new NPath(Directory.CreateTempSubdirectory(name).FullName);

        /// <summary>
        /// A stand-in device; props are getprop lines that replace the defaults.
        /// </summary>
        protected NPath Device(string serial, params string[] props)
        {
            // The serial is the folder name. When props are given, the props file is overwritten,
            // which is how a test changes an existing device.
            var root = Devices.Combine(serial).EnsureDirectoryExists();
            if (props.Length > 0)
                root.Combine("props").WriteAllText(string.Join("\n", props) + "\n");
            return root;
        }

        /// <summary>
        /// An APK built by aapt from a manifest and one asset whose length is the version.
        /// </summary>
        protected static NPath Apk(NPath path, string package, int version = 1)
        {
            var folder = Temp("apk-source");
            var manifest = folder.Combine("AndroidManifest.xml").WriteAllText(
                $"<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" package=\"{package}\">\n<application/></manifest>\n");
            // The asset's length encodes the version: version 30 writes 30 'v' characters, so APKs
            // of different versions differ in size.
            folder.Combine("assets/version.txt").WriteAllText(new string('v', version));
            // aapt is given with no folder, so it is found on PATH. Passing true throws if
            // packaging fails.
            PramShell.Execute(new PramShell.Command { Executable = "aapt", Arguments = new[] { "package", "-f", "-M", manifest.ToString(), "-A", folder.Combine("assets").ToString(), "-F", path.ToString() } }, PramShell.DefaultTimeout, true);
            return path;
        }

        protected ApplicationController Controller(string serial, ApplicationId applicationId, Provider provider = null)
            => (provider ?? Provider).ApplicationControllerFor(new EnvironmentId(serial), applicationId);
    }
}
