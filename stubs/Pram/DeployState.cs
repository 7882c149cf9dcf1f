// Stand-in for the host program's incremental deploy state: local files mapped to environment paths, snapshots and diffs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using NiceIO;

namespace Pram
{
    public record DirectoryMapping(NPath LocalPath, NPath TargetPath);

    public record FileState(long Size, long LastWriteTicks);

    public class FileDeployStateLocal
    {
        public enum ChangeKind
        {
            Added,
            Changed,
            Deleted
        }

        public class FileEntry
        {
            public FileEntry(NPath file, DirectoryMapping directoryMapping)
            {
                LocalPath = file;
                DirectoryMapping = directoryMapping;
                TargetEnvironmentPath = directoryMapping.TargetPath.Combine(file.RelativeTo(directoryMapping.LocalPath));
            }

            internal FileEntry(NPath targetEnvironmentPath)
            {
                TargetEnvironmentPath = targetEnvironmentPath;
            }

            public NPath LocalPath { get; }
            public DirectoryMapping DirectoryMapping { get; }
            public NPath TargetEnvironmentPath { get; }
            public bool IsDirectory => LocalPath != null && LocalPath.DirectoryExists();

            internal FileState State => new FileState(LocalPath.FileSize(), LocalPath.GetLastWriteTimeUtc().Ticks);

            public override string ToString() => TargetEnvironmentPath.ToString();
        }

        public record FileEntryDiff(FileEntry Entry, ChangeKind Kind)
        {
            public override string ToString() => $"{Kind} {Entry}";
        }

        public FileDeployStateLocal(IEnumerable<FileEntry> files)
        {
            Files = files.ToArray();
        }

        public FileEntry[] Files { get; }

        public static FileDeployStateLocal CreateFromFilesystem(DirectoryMapping directoryMapping)
            => new FileDeployStateLocal(directoryMapping.LocalPath.Files(true).Select(file => new FileEntry(file, directoryMapping)));

        /// <summary>
        /// Only what differs from the previous snapshot: added, changed (size or write time) and deleted files.
        /// </summary>
        public FileEntryDiff[] Diff(FileDeployStateSnapshot previous)
        {
            var current = Files.ToDictionary(f => f.TargetEnvironmentPath);
            return Files.Where(f => !previous.Files.ContainsKey(f.TargetEnvironmentPath)).Select(f => new FileEntryDiff(f, ChangeKind.Added))
                .Concat(Files.Where(f => previous.Files.TryGetValue(f.TargetEnvironmentPath, out var state) && state != f.State).Select(f => new FileEntryDiff(f, ChangeKind.Changed)))
                .Concat(previous.Files.Keys.Where(target => !current.ContainsKey(target)).Select(target => new FileEntryDiff(new FileEntry(target), ChangeKind.Deleted)))
                .ToArray();
        }

        /// <summary>
        /// The target folders that hold files now and did not before, and those that held files before and do not now.
        /// </summary>
        public void DiffDirectories(FileDeployStateSnapshot previous, out IEnumerable<NPath> added, out IEnumerable<NPath> deleted)
        {
            var currentDirectories = Files.SelectMany(f => f.TargetEnvironmentPath.RecursiveParents).ToHashSet();
            var previousDirectories = previous.Files.Keys.SelectMany(target => target.RecursiveParents).ToHashSet();
            added = currentDirectories.Except(previousDirectories).ToArray();
            deleted = previousDirectories.Except(currentDirectories).ToArray();
        }

        public FileDeployStateSnapshot CreateSnapshot() => new FileDeployStateSnapshot(Files.ToDictionary(f => f.TargetEnvironmentPath, f => f.State));

        /// <summary>
        /// One item per mapping with added or changed files, standing for the mapping's whole source.
        /// </summary>
        public IEnumerable<FileEntryDiff> BundleSourceFoldersWithAddedOrChangedFiles(FileDeployStateSnapshot previous, IEnumerable<FileEntryDiff> changes)
            => changes.Where(c => c.Kind != ChangeKind.Deleted).Select(c => c.Entry.DirectoryMapping).Distinct()
                .Select(mapping => new FileEntryDiff(new FileEntry(mapping.LocalPath, mapping), ChangeKind.Changed)).ToArray();
    }

    public static class FileEntryDiff
    {
        public static bool Added(this FileDeployStateLocal.FileEntryDiff diff) => diff.Kind == FileDeployStateLocal.ChangeKind.Added;

        public static bool Changed(this FileDeployStateLocal.FileEntryDiff diff) => diff.Kind == FileDeployStateLocal.ChangeKind.Changed;

        public static bool Deleted(this FileDeployStateLocal.FileEntryDiff diff) => diff.Kind == FileDeployStateLocal.ChangeKind.Deleted;
    }

    /// <summary>
    /// What was deployed, keyed by target path; written as one "path\tsize\tticks" line per file.
    /// </summary>
    public class FileDeployStateSnapshot
    {
        public FileDeployStateSnapshot() : this(new Dictionary<NPath, FileState>()) {}

        public FileDeployStateSnapshot(Dictionary<NPath, FileState> files)
        {
            Files = files;
        }

        public Dictionary<NPath, FileState> Files { get; }

        public static FileDeployStateSnapshot ParseSnapshotFile(NPath file)
        {
            if (!file.FileExists())
                return new FileDeployStateSnapshot();
            return new FileDeployStateSnapshot(file.ReadAllLines().Select(line => line.Split('\t')).Where(parts => parts.Length == 3)
                .ToDictionary(parts => new NPath(parts[0]), parts => new FileState(long.Parse(parts[1]), long.Parse(parts[2]))));
        }

        public string Hash() => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ToString())));

        public override string ToString() => Files.OrderBy(f => f.Key.ToString(), StringComparer.Ordinal).Select(f => $"{f.Key}\t{f.Value.Size}\t{f.Value.LastWriteTicks}\n").SeparateWith("");
    }
}
