/*
 * Maps Android environment ids and application paths onto controllers that drive devices through
 * adb. Device discovery combines the ANDROID_SERIAL variable with the device list printed by `adb
 * devices`, and GetDefault prefers the variable over anything discovered. Application ids come
 * from one of three sources, tried in order: applicationId declarations in a Gradle project's
 * build.gradle files, the package name aapt reports for an APK, or a folder holding an Android ELF
 * executable. CreateEnvironmentId rewrites IP addresses into host:port form, so different
 * spellings of the same device address yield the same id string.
 */
using Pram.Core;
using Pram.ExceptionHandling;
using Pram.ProcessUtils;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using NiceIO;
using Pram.Exceptions;

namespace Pram.Platform.Android
{
    [ProviderAliasNames(typeof(BeeTargetPlatformNamesAndroid))]
    public class AndroidProvider : Provider
    {
        /// <summary>
        /// Read by GetEnvironmentFromAndroidSerialEnvVar; a non-empty value becomes the default
        /// environment and the first id Detect yields.
        /// </summary>
        public const string ANDROID_SERIAL_ENVVAR = "ANDROID_SERIAL";

        public override EnvironmentController EnvironmentControllerFor(EnvironmentId environmentId)
        {
            return new AndroidEnvironmentController(environmentId);
        }

        public override ApplicationController ApplicationControllerFor(EnvironmentId environmentId, ApplicationId applicationId)
        {
            var environmentController = new AndroidEnvironmentController(environmentId);

            // An id that FolderWithExeApplicationId can parse gets the command-line executable
            // controller, and every other id is treated as an installed package; both share the
            // environment controller created just above.
            return FolderWithExeApplicationId.TryParse(applicationId, out _)
                 ? new AndroidFolderWithExeApplicationController(environmentController, applicationId)
                 : new AndroidApplicationController(environmentController, applicationId);
        }

        public override string Blurb => "Android provider. Supports APKs and Android Gradle Projects and Folder With Executable.";

        public override string Description => @"# Android


### Supported Application Formats
-------------------------------------------------------------------------------
* Android Application Package (APK)
* Gradle Project (With [Shadow Files](#shadow-files) Support)
* FolderWithExe (command line applications)


### Start Arguments
-------------------------------------------------------------------------------
Arguments for installed applications (all format except FolderWithExe) are passed as to the intent as an ""extra string array"" with key `cli-args`.


### Host Tool Dependencies
-------------------------------------------------------------------------------
See environment variable section. There are fallbacks in place to pickup system installations of java and adb. But that is not a recommended setup.

### Shadow Files
-------------------------------------------------------------------------------
Shadow Files let's you push file updates to your application without redeploying or rebuilding the APK.

How this works is that pram will put all asset files marked as shadow assets in the internal package folder under the
name `pram-shadow-files/assets`. Files will have the same relative path as they did in the original assets folder.
Marking files as potential shadow files is done by adding paths to a file named `pram-shadow-files` in project root
directory. A path can be a file or directory. If path is a directory that path will be scanned for any asset files.

To make an application aware that it's running in a Shadow Files setup pram will place a marker asset, again named
`pram-shadow-files`, inside the APK. An application should _ONLY_ use assets from the shadow files directory if that
 marker is present. This is crucial since not having that marker most likely means the APK was (re)deployed without
 Shadow Files support. Potentially by a tool other than pram. For ease of use the marker file will also contain the
 path where shadow files are located on the device. Here is a short example how to detect and open an asset file:

```java
try {
    InputStream in = getAssets().open(""pram-shadow-files"");
    String shadowFilesFolder = new BufferedReader(new InputStreamReader(in)).readLine();
    return new FileInputStream(new File(shadowFilesFolder + ""/assets"", assetPath))

} catch (IOException noShadowFilesSupport) {
    return context.getAssets().open(assetPath);
}
```

In a similar fashion native shadow libraries are also supported. Here is a short example of loading a native library:

```java
try {
    InputStream in = getAssets().open(""pram-shadow-files"");
    String shadowFilesFolder = new BufferedReader(new InputStreamReader(in)).readLine();
    System.load(shadowFilesFolder + ""/lib/"" + System.mapLibraryName(libName));

} catch (IOException noShadowFilesSupport) {
    System.loadLibrary(libName);
}
```

If application is uninstalled the package directory is deleted and so are all Shadow Files.

### File Pulling
-------------------------------------------------------------------------------

Command line applications (`FolderWithExe`) will check the install folder for `app-file-pull`
For any other application type, Pram will first check the internal files directory (see https://developer.android.com/reference/android/content/Context#getFilesDir()) and then the external.
";

        private EnvironmentId GetEnvironmentFromAndroidSerialEnvVar()
        {
            var androidSerial = Environment.GetEnvironmentVariable(ANDROID_SERIAL_ENVVAR);
            return string.IsNullOrEmpty(androidSerial) ? null : CreateEnvironmentId(androidSerial);
        }

        public override IEnumerable<EnvironmentId> Detect()
        {
            // Without adb nothing is yielded, not even the ANDROID_SERIAL device.
            if (!AndroidSdk.ADB.Exists())
                yield break;

            var defaultEnvironmentId = GetEnvironmentFromAndroidSerialEnvVar();
            if (defaultEnvironmentId != null)
                yield return defaultEnvironmentId;

            // `adb devices` prints a header and then one serial, a tab and a state per line;
            // splitting on both CR and LF handles either line ending, and the resulting empty
            // strings fail the EndsWith check below.
            var lines = AndroidSdk.ADB.ExecuteNoThrow("devices").StdOut.Split(new[] {'\r', '\n'});
            foreach (var it in lines)
            {
                var trimmedLine = it.Trim();

                // Keeps only entries whose state is device, so the header and offline or
                // unauthorized devices are skipped; for example "emulator-5554\tdevice" gives the
                // id emulator-5554.
                if (!trimmedLine.EndsWith("device"))
                    continue;

                var envId = new EnvironmentId(it.Substring(0, trimmedLine.IndexOf('\t')));

                // The ANDROID_SERIAL device was already yielded first, so it is not repeated here.
                if (envId != defaultEnvironmentId)
                    yield return envId;
            }
        }

        public override EnvironmentId GetDefault()
        {
            // Reads the variable directly instead of relying on Detect, so the ANDROID_SERIAL
            // device stays the default even when adb is missing and Detect yields nothing;
            // otherwise this is the first listed device, or null when none is listed.
            return GetEnvironmentFromAndroidSerialEnvVar() ?? Detect().FirstOrDefault();
        }

        public override ApplicationId DetectApplicationId(NPath applicationPath)
        {
            if (AndroidGradleProject.IsProjectDirectory(applicationPath))
            {
                var gradleFiles = applicationPath.Files("build.gradle", true);
                if (gradleFiles.Length == 0)
                    throw new PramException("No build.gradle file found in gradle project");

                // Captures the text between the quotes after applicationId, stopping at the first
                // closing quote, with single or double quotes accepted; for example applicationId
                // "com.example.game" gives com.example.game.
                var applicationIdRegex = new Regex(@"applicationId\s+[""'](?<packageName>.+?)[""']");
                var matches = gradleFiles.SelectMany(buildGradleFile => applicationIdRegex.Matches(buildGradleFile.ReadAllText())).ToArray();

                // Exactly one declaration across all build.gradle files in the tree is required;
                // none, or several such as one in each of two modules, is reported as an error
                // instead of picking one.
                switch (matches.Length)
                {
                    case 0:
                        throw new PramException($"Can't determine {nameof(ApplicationId)}, did not find any 'applicationId' declarations any gradle project files ({gradleFiles.InQuotes().SeparateWithComma()})");
                    case 1:
                        var packageName = matches[0].Groups["packageName"].Value;
                        return new ApplicationId(packageName);
                    default:
                        throw new PramException($"Can't determine {nameof(ApplicationId)}, found several 'applicationId' declarations in gradle project files ({gradleFiles.InQuotes().SeparateWithComma()}):\n{matches.Select(m => m.Value).SeparateWith("\n")}");
                }
            }

            if (applicationPath.FileExists() && applicationPath.HasExtension("apk"))
            {
                // aapt's badging dump begins with a line like package: name='com.example.game'
                // versionCode='1', and the lazy group takes only the name up to its closing quote.
                var aaptResult = AndroidSdk.AAPT.Execute("dump", "badging", applicationPath.ToString());
                var badgingPatternMatch = new Regex(@"package: name='(?<packageName>.+?)'").Match(aaptResult.StdOut);
                if (!badgingPatternMatch.Success)
                    throw new Exception("Was not able to parse package name from aapt2 output:\n" + aaptResult.StdOut);

                var packageName = badgingPatternMatch.Groups["packageName"].Value;
                return new ApplicationId(packageName);
            }

            // Neither a Gradle project nor an APK file, so the path is treated as a folder holding
            // an Android ELF executable.
            return FolderWithExeApplicationId.DetectFromFolder(applicationPath, ExecutableFileType.AAndroidELF);
        }

        public override EnvironmentId CreateEnvironmentId(string environmentIdDescriptor)
        {
            // The base class normalises the descriptor first; an optional port is then split off
            // it.
            environmentIdDescriptor = base.CreateEnvironmentId(environmentIdDescriptor).ToString();

            ushort port = AndroidDevice.DEFAULT_CONNECTION_PORT;
            string hostname = environmentIdDescriptor;

            // Bracketed IPv6 with a port, for example [fe80::1]:5555 gives hostname fe80::1 and
            // port 5555; the index must be past position 1 so the brackets enclose at least one
            // character.
            if (environmentIdDescriptor.StartsWith("["))
            {
                var lastClosingBracketIndex = environmentIdDescriptor.LastIndexOf("]:", StringComparison.Ordinal);
                if (lastClosingBracketIndex > 1)
                {
                    hostname = environmentIdDescriptor.Substring(1, lastClosingBracketIndex - 1);
                    ushort.TryParse(environmentIdDescriptor.Substring(lastClosingBracketIndex + 2), out port);
                }
            }
            else if (environmentIdDescriptor.Count(c => c == ':') == 1)
            {
                var colonIndex = environmentIdDescriptor.IndexOf(":", StringComparison.Ordinal);
                if (colonIndex > 1)
                {
                    hostname = environmentIdDescriptor.Substring(0, colonIndex);
                    ushort.TryParse(environmentIdDescriptor.Substring(colonIndex + 1), out port);
                }
            }

            IPAddress ipAddress;
            try
            {
                // A USB serial or a DNS name is not an IP literal and throws here, so it is
                // returned unchanged with no port appended.
                ipAddress = IPAddress.Parse(hostname);
            }
            catch (FormatException)
            {
                return new EnvironmentId(environmentIdDescriptor);
            }

            switch (ipAddress.AddressFamily)
            {
                case AddressFamily.InterNetwork:
                    return new EnvironmentId($"{ipAddress}:{port}");
                case AddressFamily.InterNetworkV6:
                    return new EnvironmentId($"[{ipAddress}]:{port}");
                default:
                    return new EnvironmentId(environmentIdDescriptor);
            }
        }

        /// <summary>
        /// ANDROID_SERIAL matches ANDROID_SERIAL_ENVVAR, and ANDROID_HOME and ANDROID_SDK_ROOT are
        /// the variables AndroidSdk uses to locate adb and aapt.
        /// </summary>
        public override ProviderEnvVar[] EnvironmentVariables { get; } = {
            new ProviderEnvVar("ANDROID_HOME", "Used to locate adb. Also used to build Gradle projects if sdk.dir is not set."),
            new ProviderEnvVar("ANDROID_SDK_ROOT", "Used as a fallback if ANDROID_HOME is not set."),
            new ProviderEnvVar("JAVA_HOME", "Used to build Gradle projects."),
            new ProviderEnvVar("ANDROID_SERIAL", "Overrides default environment id. If not specified, default is first device adb lists."),
        };
    }
}
