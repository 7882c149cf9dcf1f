/*
 * Reports the properties of an Android device by merging its bracketed property listing, sysctl
 * output and meminfo into one array. From that array it derives a display name, the CPU
 * architecture, the supported architectures and a version, yielded ahead of every raw property.
 * File pulls are forwarded to the device.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using NiceIO;
using Pram.ProcessUtils;

namespace Pram.Platform.Android
{
    internal class AndroidEnvironmentController : EnvironmentController
    {
        /// <summary>
        /// Multiline, so each "[key]: [value]" line matches on its own; the lazy key stops at the
        /// first "]", and the value may be empty.
        /// </summary>
        private static readonly Regex AndroidPropertyParser = new Regex(@"^\[(?<key>.+?)\]:\s*?\[(?<value>.*?)\].*$", RegexOptions.Multiline);

        public AndroidDevice Device { get;}

        public AndroidEnvironmentController(EnvironmentId environmentId) : base(environmentId)
        {
            Device = new AndroidDevice(environmentId);
        }
        
        public override IEnumerable<Property> GetProperties()
        {
            var properties = PropertyParser.Parse(Device.GetProperties(), AndroidPropertyParser)
                .Concat(PropertyParser.SysCtl(Device.GetSysCtlProperties()))
                .Concat(PropertyParser.MemInfo(Device.GetMemInfo()))
                .ToArray();
            
            var brand = properties.ValueOf("ro.product.brand");
            var model = properties.ValueOf("ro.product.model");
            // Joins brand and model without repeating the brand. For example, brand "google" and
            // model "Pixel_7" become "google Pixel_7", then "google Pixel 7" after the underscore
            // replacement, and finally "Google Pixel 7" after title casing.
            var envName = string.IsNullOrEmpty(brand) && string.IsNullOrEmpty(model) ? "N/A" : 
                          string.IsNullOrEmpty(brand) ? model :
                          string.IsNullOrEmpty(model) ? brand :
                          model.StartsWith(brand, System.StringComparison.InvariantCultureIgnoreCase) ? brand + model.Substring(brand.Length) :
                          brand + " " + model;
            envName = envName.Replace('_', ' ');
            envName = CultureInfo.InvariantCulture.TextInfo.ToTitleCase(envName);

            var cpuAbi = properties.ValueOf("ro.product.cpu.abi");
            
            yield return new Property.EnvName(envName);
            yield return new Property.CpuArchitecture(ArchitectureId.From(cpuAbi));
            // If the ABI list property is missing (null), the single CPU ABI is used, so splitting
            // on commas yields one entry.
            yield return new Property.EnvSupportedArchitectures(ArchitectureId.From((properties.ValueOf("ro.product.cpu.abilist") ?? cpuAbi).Split(',')));
            yield return new Property.EnvVersion(VersionParser.FuzzyParse(properties.ValueOf("ro.build.version.release")));
            // Because this is an iterator, the device is only queried when the result is
            // enumerated, and the derived properties come before the raw ones.
            foreach (var property in properties)
            {
                yield return property;
            }
        }

        public override void PullFile(NPath absoluteEnvironmentSourcePath, NPath hostTargetPath)
        {
            Device.PullFileOrDirectory(absoluteEnvironmentSourcePath, hostTargetPath, true);
        }
    }
}
