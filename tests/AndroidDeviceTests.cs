/*
 * Checks how the Android provider detects devices, reads their properties, pulls files and reports
 * an unknown serial. Each device is a folder made through DeviceTest.Device, and the provider is
 * then queried through its public methods.
 */
using System;
using System.Linq;
using Pram.Exceptions;
using Xunit;

namespace Pram.Platform.Android.Tests
{
    public class AndroidDeviceTests : DeviceTest
    {
        [Fact]
        public void DetectListsAndroidSerialFirstOnceAndSkipsOfflineDevices()
        {
            Device("emulator-5554");
            Device("serial-b");
            // Writing "offline" into the device's state file is expected to drop serial-c from
            // detection. The other two devices keep the order shown, and the first one becomes the
            // default.
            Device("serial-c").Combine("state").WriteAllText("offline");
            Assert.Equal(new[] { "emulator-5554", "serial-b" }, Provider.Detect().Select(e => e.ToString()));
            Assert.Equal("emulator-5554", Provider.GetDefault().ToString());

            // With ANDROID_SERIAL set, the test expects that serial to come first and to appear
            // only once. It also becomes the default. The DeviceTest constructor clears the
            // variable again for the next test.
            Environment.SetEnvironmentVariable("ANDROID_SERIAL", "serial-b");
            Assert.Equal(new[] { "serial-b", "emulator-5554" }, Provider.Detect().Select(e => e.ToString()));
            Assert.Equal("serial-b", Provider.GetDefault().ToString());

            // ANDROID_HOME now names a fresh empty folder while the device folders remain. The
            // test expects no environments at all in this case; the next test's constructor
            // restores the variable.
            Environment.SetEnvironmentVariable("ANDROID_HOME", Temp("no-sdk").ToString());
            Assert.Empty(Provider.Detect());
        }

        [Fact]
        public void PropertiesDeriveNameArchitecturesAndVersion()
        {
            // Props use the getprop form "[key]: [value]". From the brand "google" and the model
            // "Pixel_5" the test expects the name "Google Pixel 5", and the ABI x86_64 is expected
            // to read as "x64".
            Device("phone", "[ro.product.brand]: [google]", "[ro.product.model]: [Pixel_5]", "[ro.product.cpu.abi]: [x86_64]",
                "[ro.product.cpu.abilist]: [x86_64,x86]", "[ro.build.version.release]: [8.1.0]");
            var properties = Provider.EnvironmentControllerFor(new EnvironmentId("phone")).GetProperties().ToArray();

            Assert.Equal(new[] { "Google Pixel 5", "x64", "x64,x86", "8.1.0" }, properties.Take(4).Select(p => p.Value));
            // The raw getprop keys are expected as properties too, with their values unchanged.
            Assert.Equal("Pixel_5", properties.ValueOf("ro.product.model"));
            // MemTotal is expected even though no props line supplies it.
            Assert.NotNull(properties.ValueOf("MemTotal"));
        }

        [Fact]
        public void PullsADeviceFileAndReportsAMissingOne()
        {
            // The file sits at a path relative to the device folder but is pulled by its absolute
            // device path. The target's "copy" folder does not exist beforehand, so PullFile is
            // expected to create it.
            Device("phone").Combine("data/local/tmp/hello.txt").WriteAllText("hello");
            var environment = Provider.EnvironmentControllerFor(new EnvironmentId("phone"));
            var target = Temp("pull").Combine("copy/hello.txt");

            environment.PullFile("/data/local/tmp/hello.txt", target);
            Assert.Equal("hello", target.ReadAllText());
            Assert.Throws<PramFileNotFoundException>(() => environment.PullFile("/data/local/tmp/missing.txt", target));
        }

        [Fact]
        public void UnknownSerialFails()
        {
            // No folder exists for "nowhere", so the failure is expected to surface as a failed
            // invocation carrying the tool's message.
            var error = Assert.Throws<PramFailedInvocationException>(() => Provider.EnvironmentControllerFor(new EnvironmentId("nowhere")).PullFile("/data/local/tmp/a", Temp("pull").Combine("a")));
            Assert.Contains("device 'nowhere' not found", error.Message);
        }
    }
}
