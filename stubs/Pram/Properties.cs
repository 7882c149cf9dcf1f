// Stand-in for the host program's environment properties and the parsers that read them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Pram
{
    public record Property(string Key, string Value)
    {
        public record EnvName(string Name) : Property("env.name", Name);

        public record CpuArchitecture(ArchitectureId Architecture) : Property("cpu.architecture", Architecture?.ToString());

        public record EnvSupportedArchitectures(ArchitectureId[] Architectures) : Property("env.supported-architectures", string.Join(",", Architectures.Select(a => a.ToString())));

        public record EnvVersion(Version Version) : Property("env.version", Version?.ToString());
    }

    public static class PropertyExtensions
    {
        public static string ValueOf(this IEnumerable<Property> properties, string key) => properties.FirstOrDefault(p => p.Key == key)?.Value;
    }

    public static class PropertyParser
    {
        static readonly Regex SysCtlLine = new Regex(@"^(?<key>[^=\n]+?)\s*=\s*(?<value>.*?)\s*$", RegexOptions.Multiline);
        static readonly Regex MemInfoLine = new Regex(@"^(?<key>[^:\n]+):\s*(?<value>.*?)\s*$", RegexOptions.Multiline);

        public static IEnumerable<Property> Parse(string text, Regex regex) => regex.Matches(text ?? "").Select(m => new Property(m.Groups["key"].Value, m.Groups["value"].Value)).ToArray();

        public static IEnumerable<Property> SysCtl(string text) => Parse(text, SysCtlLine);

        public static IEnumerable<Property> MemInfo(string text) => Parse(text, MemInfoLine);
    }

    /// <summary>
    /// The host's architecture names, read from Android ABI names; other text is kept as it is.
    /// </summary>
    public record ArchitectureId(string Name)
    {
        static readonly Dictionary<string, string> AndroidAbis = new Dictionary<string, string>
        {
            { "arm64-v8a", "arm64" },
            { "armeabi-v7a", "armv7" },
            { "x86_64", "x64" },
            { "x86", "x86" },
        };

        public static ArchitectureId From(string abi) => abi == null ? null : new ArchitectureId(AndroidAbis.TryGetValue(abi.Trim(), out var name) ? name : abi.Trim());

        public static ArchitectureId[] From(string[] abis) => abis.Select(From).ToArray();

        public override string ToString() => Name;
    }

    public static class VersionParser
    {
        static readonly Regex LeadingNumbers = new Regex(@"^\s*(\d+)(\.\d+){0,3}");

        /// <summary>
        /// Reads the leading numbers: "10" is 10.0, "8.1.0" is 8.1.0; text without them gives null.
        /// </summary>
        public static Version FuzzyParse(string text)
        {
            var match = LeadingNumbers.Match(text ?? "");
            if (!match.Success)
                return null;
            var version = match.Value.Trim();
            return Version.Parse(version.Contains('.') ? version : version + ".0");
        }
    }
}
