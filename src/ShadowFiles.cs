/*
 * Works out which project files are deployed as shadow files. It reads paths from a declaration
 * file in the project root, ties each path to an assets or jniLibs folder, and turns those pairs
 * into mappings used for syncing. The constructor does all the work once, and when the feature is
 * disabled every array property stays empty. IsShadowFilesPath and CreateSyncState both read the
 * same mapping list, so a path left out of it is neither recognised nor synced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NiceIO;

namespace Pram.Platform.Android
{
    class ShadowFiles
    {
        public const string Identifier = "pram-shadow-files";
        
        /// <summary>
        /// Folders are matched only on their final name segment.
        /// </summary>
        static readonly string[] SupportedApkFolderNames = {"assets", "jniLibs"};
        public bool Enabled { get; }

        public NPath PathDeclarations { get; }
        DirectoryMapping[] ShadowPathEntries { get; } = Array.Empty<DirectoryMapping>();
        public NPath[] LibraryDirectories { get; } = Array.Empty<NPath>();
        public NPath[] AllPotentialAssetDirectories { get; } = Array.Empty<NPath>();

        public ShadowFiles(NPath projectRoot, bool forceDisable)
        {
            PathDeclarations = projectRoot.Combine(Identifier);
            // If the declaration file is missing, the feature is disabled without any error.
            Enabled = !forceDisable && PathDeclarations.FileExists();

            if (!Enabled)
                return;

            var declaredPaths = ReadPathsFromFile(PathDeclarations).ToArray();
            Log.Text("Shadow Files Enabled Paths:"+declaredPaths.Select(p => $"\n * {p}").SeparateWith(""));
            
            var resolved = ResolveAssetEntries(declaredPaths, projectRoot).ToArray();

            var allDirs = resolved.Select(e => e.subAssetDirPath).Distinct().ToArray();

            // Each matched folder yields its sibling assets folder whether or not that folder
            // exists, e.g. src/main/jniLibs gives src/main/assets.
            AllPotentialAssetDirectories = allDirs.Select(p => p.Parent.Combine("assets")).DistinctBy(p=>p).ToArray();
            // Only jniLibs folders that exist contribute, and only their direct child directories
            // are used.
            LibraryDirectories = allDirs.Where(p => IsApkFolderLibraryFolder(p) && p.DirectoryExists()).SelectMany(p => p.Directories(false)).ToArray();
            // Declared paths that do not exist are dropped. The target is the folder's own name
            // when the folder itself was declared; otherwise it is the path relative to the
            // folder's parent. For example, src/main/assets/data gives "assets/data".
            ShadowPathEntries = resolved.Where(e => e.shadowFilesPath.Exists()).Select(e => new DirectoryMapping(e.shadowFilesPath, e.shadowFilesPath == e.subAssetDirPath ? e.shadowFilesPath.FileName : e.shadowFilesPath.RelativeTo(e.subAssetDirPath.Parent))).ToArray();
        }

        /// <summary>
        /// Linear scan over every mapping; a path matches if it is a mapped path or lies under one.
        /// </summary>
        public bool IsShadowFilesPath(NPath path) => ShadowPathEntries.Any(m => path.IsSameAsOrChildOf(m.LocalPath));
        
        public static bool IsApkRelativeFileLibrary(NPath apkRelativePath) => apkRelativePath.IsSameAsOrChildOf("jniLibs");
        
        static bool IsApkFolderLibraryFolder(NPath apkFolder) => apkFolder.FileName == "jniLibs";

        public FileDeployStateLocal CreateSyncState()
        {
            // A directory mapping contributes every file below it recursively; a file mapping
            // contributes just that file.
            return new FileDeployStateLocal(ShadowPathEntries.SelectMany(shadowPathMapping => shadowPathMapping.LocalPath.DirectoryExists() ? shadowPathMapping.LocalPath.Files(true).Select(file => new FileDeployStateLocal.FileEntry(file, shadowPathMapping)) : new FileDeployStateLocal.FileEntry(shadowPathMapping.LocalPath, shadowPathMapping).AsEnumerable()));
        }

        static IEnumerable<NPath> ReadPathsFromFile(NPath file)
        {
            // Lines are not trimmed, so any surrounding spaces stay part of the path.
            return file.ReadAllLines().Where(p => !p.Trim().Empty()).Select(p => new NPath(p)); // skip blank lines
        }

        static IEnumerable<(NPath shadowFilesPath, NPath subAssetDirPath)> ResolveAssetEntries(IEnumerable<NPath> paths, NPath root)
        {
            return paths.Select(root.Combine).SelectMany(path =>
            {
                // If an ancestor below the root is named assets or jniLibs, the path pairs with
                // it; among several, the last one in RecursiveParents order wins. For example,
                // root/src/main/assets/music pairs with root/src/main/assets.
                if (path != root
                    && path.RecursiveParents.TakeWhile(p => p != root).LastOrDefault(p => SupportedApkFolderNames.Contains(p.FileName)) is {} subPath)
                {
                    return (path, subPath).AsEnumerable();
                }
                
                if (SupportedApkFolderNames.Contains(path.FileName))
                    return (path, path).AsEnumerable();
                
                // A missing path that is not itself a recognised folder contributes nothing.
                if (!path.DirectoryExists())
                    return Array.Empty<(NPath, NPath)>();

                // Otherwise recognised folders are searched for recursively inside the path;
                // declaring "src" can find both src/main/assets and src/main/jniLibs. The Distinct
                // call then removes pairs that appear twice because declarations overlap.
                return path.DirectoriesByName(SupportedApkFolderNames, true).Select(subDir => (subDir, subDir));
            }).Distinct();
        }
    }
}
