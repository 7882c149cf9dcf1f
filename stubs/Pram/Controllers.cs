// Stand-in for the host program's environment and application model: ids, controllers and their base behaviour.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NiceIO;
using Pram.Exceptions;

namespace Pram
{
    public record EnvironmentId(string Id)
    {
        public override string ToString() => Id;
    }

    public record ApplicationId(string Id)
    {
        public override string ToString() => Id;
    }

    public enum DeploymentSchemeHint
    {
        Default,
        Retail,
        ForceReinstall,
        DeployGradle
    }

    public enum ApplicationStatus
    {
        Running,
        Quit
    }

    public enum ExecutableFileType
    {
        AAndroidELF
    }

    /// <summary>
    /// An application that is a folder with an executable in it, written "folder name/path within folder".
    /// Android package names never hold a '/'.
    /// </summary>
    public class FolderWithExeApplicationId
    {
        public FolderWithExeApplicationId(ApplicationId applicationId)
        {
            var text = applicationId.ToString();
            var separator = text.IndexOf('/');
            ApplicationName = text.Substring(0, separator);
            PathWithinApp = text.Substring(separator + 1);
        }

        public string ApplicationName { get; }
        public NPath PathWithinApp { get; }

        public static bool TryParse(ApplicationId applicationId, out FolderWithExeApplicationId folderWithExeApplicationId)
        {
            folderWithExeApplicationId = applicationId != null && applicationId.ToString().Contains('/') ? new FolderWithExeApplicationId(applicationId) : null;
            return folderWithExeApplicationId != null;
        }

        public static ApplicationId DetectFromFolder(NPath folder, ExecutableFileType executableFileType)
        {
            var executables = folder.DirectoryExists() ? folder.Files(true).Where(f => !f.HasExtension("so") && IsElf(f)).ToArray() : Array.Empty<NPath>();
            if (executables.Length != 1)
                throw new PramException($"Expected one {executableFileType} executable in {folder.InQuotes()}, found {executables.Length}: {executables.InQuotes().SeparateWithComma()}");
            return new ApplicationId($"{folder.FileName}/{executables[0].RelativeTo(folder)}");
        }

        static bool IsElf(NPath file)
        {
            using var stream = File.OpenRead(file.ToString());
            var magic = new byte[4];
            return stream.Read(magic, 0, 4) == 4 && magic.SequenceEqual(new byte[] { 0x7f, (byte)'E', (byte)'L', (byte)'F' });
        }
    }

    public abstract class EnvironmentController
    {
        protected EnvironmentController(EnvironmentId environmentId)
        {
            EnvironmentId = environmentId;
        }

        public EnvironmentId EnvironmentId { get; }

        public abstract IEnumerable<Property> GetProperties();

        public abstract void PullFile(NPath absoluteEnvironmentSourcePath, NPath hostTargetPath);
    }

    public abstract class ApplicationController
    {
        readonly EnvironmentController _environmentController;

        protected ApplicationController(EnvironmentController environmentController, ApplicationId applicationId)
        {
            _environmentController = environmentController;
            ApplicationId = applicationId;
        }

        public ApplicationId ApplicationId { get; }

        public EnvironmentId EnvironmentId => _environmentController.EnvironmentId;

        protected NPath ApplicationCacheDir => PramUtil.PramDirectory.Combine("applications").Combine(ApplicationId.ToString()).EnsureDirectoryExists();

        protected NPath EnvironmentApplicationCacheDir => PramUtil.PramDirectory.Combine("environments").Combine(EnvironmentId.ToString()).Combine(ApplicationId.ToString()).EnsureDirectoryExists();

        public void Deploy(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint) => DeployInternal(applicationPath, deploymentSchemeHint);

        protected abstract void DeployInternal(NPath applicationPath, DeploymentSchemeHint deploymentSchemeHint);

        public void PullFile(NPath relativeSourcePath, NPath hostTargetPath) => PullFileWithApplicationRelativePath(relativeSourcePath, hostTargetPath);

        protected abstract void PullFileWithApplicationRelativePath(NPath relativeSourcePath, NPath hostTargetPath);

        public abstract void StartDetached(bool waitForApplicationStart, params string[] arguments);

        /// <summary>
        /// Runs the application and waits for its exit code; only providers that can attach support it.
        /// </summary>
        public virtual int StartAttached(Timeout waitTimeout, Stream appOutput, Stream appError, params string[] arguments) => throw new NotSupportedException();

        public abstract void Kill();

        public abstract ApplicationStatus GetStatus();

        public abstract void PullAllApplicationFiles(NPath hostTargetDirectory);

        /// <summary>
        /// Polls the status until Running; a zero timeout checks once and returns.
        /// </summary>
        protected void WaitForApplicationToStart(Timeout timeout)
        {
            var stopwatch = Stopwatch.StartNew();
            while (GetStatus() != ApplicationStatus.Running && timeout.Value != TimeSpan.Zero)
            {
                if (!timeout.IsInfinite && stopwatch.Elapsed >= timeout.Value)
                    throw new PramException($"Application '{ApplicationId}' did not start on {EnvironmentId} within {timeout.Value.TotalSeconds}s");
                System.Threading.Thread.Sleep(100);
            }
        }
    }

    public abstract class ApplicationController<TEnvironmentController> : ApplicationController where TEnvironmentController : EnvironmentController
    {
        protected ApplicationController(TEnvironmentController environmentController, ApplicationId applicationId) : base(environmentController, applicationId)
        {
            EnvironmentController = environmentController;
        }

        public TEnvironmentController EnvironmentController { get; }
    }
}
