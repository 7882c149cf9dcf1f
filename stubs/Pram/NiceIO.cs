// Stand-in for the NiceIO path library: only the members that the plug-in and the example call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace NiceIO
{
    public enum SlashMode
    {
        Forward
    }

    public enum SyncAction
    {
        Nothing,
        ReallyNothing,
        Copied,
        Deleted
    }

    public record SyncResult(NPath Path, SyncAction Action);

    /// <summary>
    /// A path with forward slashes, relative or absolute; "." segments and trailing slashes are dropped.
    /// </summary>
    public class NPath : IEquatable<NPath>
    {
        readonly string[] _elements;
        readonly bool _isAbsolute;

        public NPath(string path)
        {
            path = (path ?? "").Replace('\\', '/');
            _isAbsolute = path.StartsWith("/");
            var elements = new List<string>();
            foreach (var element in path.Split('/', StringSplitOptions.RemoveEmptyEntries).Where(e => e != "."))
            {
                if (element == ".." && elements.Count > 0 && elements[^1] != "..")
                    elements.RemoveAt(elements.Count - 1);
                else if (element != ".." || !_isAbsolute)
                    elements.Add(element);
            }
            _elements = elements.ToArray();
        }

        NPath(string[] elements, bool isAbsolute)
        {
            _elements = elements;
            _isAbsolute = isAbsolute;
        }

        public static implicit operator NPath(string path) => new NPath(path);

        public override string ToString() => (_isAbsolute ? "/" : "") + string.Join("/", _elements);

        public string ToString(SlashMode slashMode) => ToString();

        public bool Equals(NPath other) => other is not null && ToString() == other.ToString();

        public override bool Equals(object obj) => Equals(obj as NPath);

        public override int GetHashCode() => ToString().GetHashCode();

        public static bool operator ==(NPath a, NPath b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(NPath a, NPath b) => !(a == b);

        public NPath Combine(NPath other) => _elements.Length == 0 && !_isAbsolute ? other : new NPath(ToString() + "/" + other);

        /// <summary>
        /// An empty path's parent is empty, and so is the parent of a single relative element.
        /// </summary>
        public NPath Parent => _elements.Length == 0 ? this : new NPath(_elements[..^1], _isAbsolute);

        public string FileName => _elements.Length == 0 ? "" : _elements[^1];

        public IEnumerable<NPath> RecursiveParents
        {
            get
            {
                for (var path = Parent; path._elements.Length > 0 || path._isAbsolute; path = path.Parent)
                {
                    yield return path;
                    if (path._elements.Length == 0)
                        yield break;
                }
            }
        }

        public NPath RelativeTo(NPath basePath)
        {
            var common = 0;
            while (common < _elements.Length && common < basePath._elements.Length && _elements[common] == basePath._elements[common])
                common++;
            return new NPath(Enumerable.Repeat("..", basePath._elements.Length - common).Concat(_elements.Skip(common)).ToArray(), false);
        }

        public NPath MakeAbsolute() => _isAbsolute ? this : new NPath(Directory.GetCurrentDirectory()).Combine(this);

        public bool IsChildOf(NPath parent) => _elements.Length > parent._elements.Length && IsSameAsOrChildOf(parent);

        public bool IsSameAsOrChildOf(NPath parent) => _isAbsolute == parent._isAbsolute && _elements.Take(parent._elements.Length).SequenceEqual(parent._elements) && _elements.Length >= parent._elements.Length;

        public bool HasExtension(string extension) => Path.GetExtension(FileName).TrimStart('.').Equals(extension.TrimStart('.'), StringComparison.OrdinalIgnoreCase);

        public bool Exists() => FileExists() || DirectoryExists();

        public bool FileExists() => File.Exists(ToString());

        public bool DirectoryExists() => Directory.Exists(ToString());

        public long FileSize() => new FileInfo(ToString()).Length;

        public DateTime GetLastWriteTimeUtc() => File.GetLastWriteTimeUtc(ToString());

        public string ReadAllText() => File.ReadAllText(ToString());

        public string[] ReadAllLines() => File.ReadAllLines(ToString());

        public NPath WriteAllText(string text)
        {
            EnsureParentDirectoryExists();
            File.WriteAllText(ToString(), text);
            return this;
        }

        public NPath CreateFileIfNotExists(string content) => FileExists() ? this : WriteAllText(content);

        public NPath Copy(NPath destination)
        {
            destination.EnsureParentDirectoryExists();
            File.Copy(ToString(), destination.ToString(), true);
            return destination;
        }

        public NPath EnsureDirectoryExists()
        {
            Directory.CreateDirectory(ToString());
            return this;
        }

        public NPath EnsureParentDirectoryExists()
        {
            if (Parent._elements.Length > 0)
                Parent.EnsureDirectoryExists();
            return this;
        }

        public NPath EnsureExecutableIfExists()
        {
            if (FileExists())
                File.SetUnixFileMode(ToString(), File.GetUnixFileMode(ToString()) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
            return this;
        }

        SearchOption Search(bool recurse) => recurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;

        public NPath[] Files(string filter, bool recurse) => Directory.GetFiles(ToString(), filter, Search(recurse)).Select(f => new NPath(f)).ToArray();

        public NPath[] Files(bool recurse = false) => Files("*", recurse);

        public NPath[] Directories(bool recurse = false) => Directory.GetDirectories(ToString(), "*", Search(recurse)).Select(d => new NPath(d)).ToArray();

        public IEnumerable<NPath> DirectoriesByName(IEnumerable<string> names, bool recurse) => Directories(recurse).Where(d => names.Contains(d.FileName));

        /// <summary>
        /// Folders below this one without subfolders; this folder itself when it has none.
        /// </summary>
        public IEnumerable<NPath> LeafDirectories()
        {
            var directories = Directories();
            return directories.Length == 0 ? new[] { this } : directories.SelectMany(d => d.LeafDirectories());
        }

        /// <summary>
        /// Makes destination mirror this folder's entries that pass sourceFilter. Entries that ignoreFilter names
        /// (given the source and destination path) are neither copied, deleted nor descended into.
        /// </summary>
        public IEnumerable<SyncResult> SyncContents(NPath destination, Func<NPath, bool> SourceFilter, Func<NPath, NPath, bool> IgnoreFilter)
        {
            var results = new List<SyncResult>();
            destination.EnsureDirectoryExists();
            var kept = new HashSet<string>();
            foreach (var source in Directory.GetFileSystemEntries(ToString()).Select(e => new NPath(e)))
            {
                var target = destination.Combine(source.FileName);
                if (IgnoreFilter(source, target))
                {
                    kept.Add(source.FileName);
                    continue;
                }
                if (!SourceFilter(source))
                    continue;
                kept.Add(source.FileName);
                if (source.DirectoryExists())
                    results.AddRange(source.SyncContents(target, SourceFilter, IgnoreFilter));
                else
                    results.Add(source.SyncFileTo(target));
            }
            foreach (var target in Directory.GetFileSystemEntries(destination.ToString()).Select(e => new NPath(e)).Where(t => !kept.Contains(t.FileName)))
                results.AddRange(DeleteUnlessIgnored(Combine(target.FileName), target, IgnoreFilter));
            return results;
        }

        static IEnumerable<SyncResult> DeleteUnlessIgnored(NPath source, NPath target, Func<NPath, NPath, bool> ignoreFilter)
        {
            if (ignoreFilter(source, target))
                yield break;
            if (target.DirectoryExists())
            {
                foreach (var entry in Directory.GetFileSystemEntries(target.ToString()).Select(e => new NPath(e)).ToArray())
                    foreach (var result in DeleteUnlessIgnored(source.Combine(entry.FileName), entry, ignoreFilter))
                        yield return result;
                if (Directory.EnumerateFileSystemEntries(target.ToString()).Any())
                    yield break;
                Directory.Delete(target.ToString());
            }
            else
            {
                File.Delete(target.ToString());
            }
            yield return new SyncResult(target, SyncAction.Deleted);
        }

        SyncResult SyncFileTo(NPath target)
        {
            if (target.Holds(File.ReadAllBytes(ToString())))
                return new SyncResult(target, SyncAction.Nothing);
            Copy(target);
            return new SyncResult(target, SyncAction.Copied);
        }

        public IEnumerable<SyncResult> SyncFile(IEnumerable<NPath> targets) => targets.Select(SyncFileTo).ToArray();

        internal bool Holds(byte[] content) => FileExists() && File.ReadAllBytes(ToString()).AsSpan().SequenceEqual(content);
    }

    public static class Extensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);

        public static string InQuotes(this NPath path) => path.ToString().InQuotes();

        public static string InQuotes(this string text) => "\"" + text + "\"";

        public static IEnumerable<string> InQuotes(this IEnumerable<NPath> paths) => paths.Select(InQuotes);

        public static IEnumerable<string> InQuotes(this IEnumerable<string> texts) => texts.Select(InQuotes);

        public static string SeparateWith(this IEnumerable<string> texts, string separator) => string.Join(separator, texts);

        public static string SeparateWithComma(this IEnumerable<string> texts) => texts.SeparateWith(",");

        public static string SeparateWithSpace(this IEnumerable<string> texts) => texts.SeparateWith(" ");

        public static bool Empty<T>(this IEnumerable<T> items) => !items.Any();

        public static IEnumerable<T> AsEnumerable<T>(this T item)
        {
            yield return item;
        }

        public static string StripStart(this string text, string start) => text.StartsWith(start) ? text.Substring(start.Length) : text;

        /// <summary>
        /// Writes the assembly's resource to path unless the file already holds it.
        /// </summary>
        public static void ExtractResourceIfNeeded(this Assembly assembly, string resourceName, NPath path)
        {
            using var stream = assembly.GetManifestResourceStream(resourceName) ?? throw new FileNotFoundException($"No resource '{resourceName}' in {assembly.GetName().Name}");
            using var content = new MemoryStream();
            stream.CopyTo(content);
            if (path.Holds(content.ToArray()))
                return;
            path.EnsureParentDirectoryExists();
            File.WriteAllBytes(path.ToString(), content.ToArray());
        }
    }
}

namespace NiceIO.Internal
{
    public static class Extensions
    {
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int size) => items.Chunk(size);
    }
}
