/*
 * Narrows the Android provider to devices that can take privileged system apps. Detection keeps
 * only devices that accept adb root, report Android 9 or later and grant root through su. Every
 * application id is handled by the system application controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pram.Core;
using Pram.ProcessUtils;

namespace Pram.Platform.Android
{
    [ProviderAliasNames("AndroidSystem")]
    public class AndroidSystemProvider : AndroidProvider
    {
        public override string Blurb => "Android provider for deploying system-apps on supported development devices. Supports APKs.";

        public override string Description => @"# AndroidSystem

Allows to deploy APKs as privileged system applications targeting Android Automotive Development Kits with engineering or user-debug systems.

Only DeploymentSchemeHint.Retail will enable SELinux enforcement on deploy.

Minimum version requirement: Android 9.0

### Supported Application Formats
-------------------------------------------------------------------------------
* Android Application Package (APK)

### Host Tool Dependencies
-------------------------------------------------------------------------------
See environment variable section. There are fallbacks in place to pickup system installations of java and adb. But that is not a recommended setup.
";

        /// <summary>
        /// Only the major part is used, since the shell check compares whole numbers.
        /// </summary>
        static readonly Version MinDeviceVersion = new Version(9, 0);

        // HACK: https://unix.stackexchange.com/a/350640/290109
        static readonly string ShellCheck = $"[ `getprop ro.build.version.release | sed -e \"s/\\(^[0-9]*\\).*/\\1/\"` -ge {MinDeviceVersion.Major} ]" +
            " && [ `su 0 id -u 2>/dev/null` -eq 0 ]" +
            " && echo ok";

        // ApplicationId filtering is not supported at this stage, as it would mean that applications providers, for which some environments have been configured,
        // wouldn't be activated/run unless the environment is based on the AndroidSystemProvider.
        public override IEnumerable<EnvironmentId> Detect()
        {
            // Each candidate costs an adb root call and a shell call, and a device that fails
            // either one is dropped without any message.
            return base.Detect().Where(environmentId => FitsMinVersionAndHasRootAccess(environmentId));
        }

        static bool FitsMinVersionAndHasRootAccess(EnvironmentId environmentId)
        {
            var device = new AndroidDevice(environmentId);

            if (!device.AdbRoot().Success)
                return false;

            // The check keeps the leading digits of ro.build.version.release, for example 12 from
            // 12.1, and compares them with 9. It then checks that su 0 id -u prints 0, and it
            // echoes ok only when both hold; a failed command or any other output rejects the
            // device.
            var result = device.AdbShell(ShellCheck, PramShell.DefaultTimeout, null, false);
            return result.Success && "ok" == result.StdOut.Trim();
        }

        public override ApplicationController ApplicationControllerFor(EnvironmentId environmentId, ApplicationId applicationId)
        {
            // Unlike the base provider, folder-with-executable ids get no separate controller
            // here, so every id goes to the system controller.
            return new AndroidSystemApplicationController(new AndroidEnvironmentController(environmentId), applicationId);
        }
    }
}
