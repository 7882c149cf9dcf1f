/*
 * Tests the Android providers: finding provider classes through their alias attribute, turning
 * device descriptors into environment ids, and reading an application id from a Gradle project on
 * disk. The Gradle tests build a throwaway project with the helper, then pass its root to the
 * shared provider instance.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using NiceIO;
using Pram.Core;
using Pram.Exceptions;
using Pram.Platform.Android;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Pram.Platform.Android.Tests
{
    public class ProviderTests
    {
        readonly AndroidProvider _provider = new AndroidProvider();

        [Fact]
        public void ProvidersAreFoundByTheirAliasNames()
        {
            // Maps each alias to an instance of every type in the provider assembly that carries
            // the alias attribute. Single throws unless a type declares exactly one name, and
            // ToDictionary throws on a repeated alias.
            var providers = typeof(AndroidProvider).Assembly.GetTypes()
                .Select(t => (type: t, aliases: t.GetCustomAttribute<ProviderAliasNamesAttribute>()?.Names))
                .Where(p => p.aliases != null)
                .ToDictionary(p => p.aliases.Single(), p => (Provider)Activator.CreateInstance(p.type));
            Assert.IsType<AndroidProvider>(providers["Android"]);
            Assert.IsType<AndroidSystemProvider>(providers["AndroidSystem"]);
            // Every discovered provider, not just the two checked above, must list ANDROID_SERIAL.
            Assert.All(providers.Values, p => Assert.Contains("ANDROID_SERIAL", p.EnvironmentVariables.Select(e => e.Name)));
        }

        [Theory]
        [InlineData("192.168.1.20", "192.168.1.20:5555")]
        [InlineData(" 192.168.1.20:6000 ", "192.168.1.20:6000")]
        [InlineData("[fe80::1]:6000", "[fe80::1]:6000")]
        [InlineData("emulator-5554", "emulator-5554")]
        public void EnvironmentIdsGetAPortOnlyForIpAddresses(string descriptor, string expected)
        {
            // A bare IPv4 address gains port 5555 and surrounding spaces are trimmed. Explicit
            // ports, bracketed IPv6 addresses and emulator names pass through unchanged.
            Assert.Equal(expected, _provider.CreateEnvironmentId(descriptor).ToString());
        }

        static NPath GradleProject(params string[] applicationIdLines)
        {
            // Each call creates a fresh temporary directory, so the tests do not share files.
            var root = new NPath(Directory.CreateTempSubdirectory("gradle-project").FullName);
            root.Combine("build.gradle").WriteAllText("buildscript {}\n");
            // Each argument becomes one line inside defaultConfig, so calling with no arguments
            // yields a project with no declaration.
            root.Combine("app/build.gradle").WriteAllText("android {\n    defaultConfig {\n" + string.Join("\n", applicationIdLines) + "\n    }\n}\n");
            return root;
        }

        [Fact]
        public void GradleProjectApplicationIdIsItsOneDeclaration()
        {
            Assert.Equal(new ApplicationId("com.example.game"), _provider.DetectApplicationId(GradleProject("applicationId 'com.example.game'")));
        }

        [Fact]
        public void GradleProjectWithoutOrWithTwoDeclarationsHasNoApplicationId()
        {
            Assert.Throws<PramException>(() => _provider.DetectApplicationId(GradleProject()));
            var twice = GradleProject("applicationId \"com.example.a\"", "applicationId \"com.example.a\"");
            // Even two identical declarations fail, and the message mentions "several".
            Assert.Contains("several", Assert.Throws<PramException>(() => _provider.DetectApplicationId(twice)).Message);
        }
    }
}
