/*
 * Checks deploying a plain folder that holds one executable. The tests cover how its application
 * id is formed, attached runs with output and exit code, redeploys that mirror the folder, pulling
 * only the files the program wrote, and detached start and kill.
 */
using System.IO;
using System.Linq;
using NiceIO;
using Pram.Exceptions;
using Xunit;

namespace Pram.Platform.Android.Tests
{
    public class FolderWithExeTests : DeviceTest
    {
        /// <summary>
        /// Copies a system program into a fresh temp folder under a subfolder called name and marks
        /// it executable. For example, "/bin/echo" gives &lt;temp&gt;/tool/echo, whose application
        /// id is "tool/echo".
        /// </summary>
        static NPath Folder(string program, string name = "tool")
        {
            var folder = Temp("folder-app").Combine(name).EnsureDirectoryExists();
            new NPath(program).Copy(folder.Combine(new NPath(program).FileName));
            folder.Combine(new NPath(program).FileName).EnsureExecutableIfExists();
            return folder;
        }

        /// <summary>
        /// Lists all files below the folder, recursively, as sorted relative paths, so two trees
        /// can be compared.
        /// </summary>
        static string[] FilesBelow(NPath folder) => folder.Files(true).Select(f => f.RelativeTo(folder).ToString()).OrderBy(f => f).ToArray();

        [Fact]
        public void ApplicationIdIsTheFolderAndItsOneExecutable()
        {
            var folder = Folder("/bin/echo");
            folder.Combine("libhelper.so").WriteAllText("not the executable");
            // The id is expected to be the folder name, a slash, then the one executable. The .so
            // file is not counted. An empty folder is expected to throw.
            Assert.Equal(new ApplicationId("tool/echo"), Provider.DetectApplicationId(folder));
            Assert.Throws<PramException>(() => Provider.DetectApplicationId(Temp("empty")));
        }

        [Fact]
        public void RunsAttachedWithOutputAndExitCode()
        {
            Device("phone");
            var echo = Controller("phone", new ApplicationId("tool/echo"));
            echo.Deploy(Folder("/bin/echo"), DeploymentSchemeHint.Default);
            var output = new MemoryStream();
            // StartAttached returns the exit code. "two words" is one argument, and echo prints it
            // after "hello" with a single space.
            Assert.Equal(0, echo.StartAttached(Timeout.FromSeconds(30), output, new MemoryStream(), "hello", "two words"));
            Assert.Equal("hello two words\n", System.Text.Encoding.UTF8.GetString(output.ToArray()));

            var failing = Controller("phone", new ApplicationId("failing/false"));
            failing.Deploy(Folder("/bin/false", "failing"), DeploymentSchemeHint.Default);
            // /bin/false exits with 1, and that code is expected to come back unchanged.
            Assert.Equal(1, failing.StartAttached(Timeout.FromSeconds(30), new MemoryStream(), new MemoryStream()));
        }

        [Fact]
        public void RedeployMirrorsTheFolderAndPullAllBringsBackOnlyWhatTheProgramWrote()
        {
            var device = Device("phone");
            var folder = Folder("/bin/touch");
            folder.Combine("data/changed.txt").WriteAllText("first");
            folder.Combine("data/deleted.txt").WriteAllText("gone soon");
            var controller = Controller("phone", new ApplicationId("tool/touch"));
            controller.Deploy(folder, DeploymentSchemeHint.Default);

            folder.Combine("data/changed.txt").WriteAllText("second, longer");
            File.Delete(folder.Combine("data/deleted.txt").ToString());
            // After one file changes and another is deleted, the redeploy is expected to mirror
            // the folder exactly. The only extra file is pram-deploystate-hash, and deleted.txt
            // must be gone.
            controller.Deploy(folder, DeploymentSchemeHint.Default);
            var deployed = device.Combine("data/local/tmp/pram-deployments/tool");
            Assert.Equal(FilesBelow(folder).Append("pram-deploystate-hash").OrderBy(f => f), FilesBelow(deployed));
            Assert.Equal("second, longer", deployed.Combine("data/changed.txt").ReadAllText());

            // touch creates written.txt. Pulling all files is then expected to return only that
            // file, not the deployed ones.
            Assert.Equal(0, controller.StartAttached(Timeout.FromSeconds(30), new MemoryStream(), new MemoryStream(), "written.txt"));
            var pulled = Temp("pulled");
            controller.PullAllApplicationFiles(pulled);
            Assert.Equal(new[] { "written.txt" }, FilesBelow(pulled));
        }

        [Fact]
        public void StartsDetachedThenKills()
        {
            Device("phone");
            var controller = Controller("phone", new ApplicationId("tool/sleep"));
            // Starting before any deploy is expected to fail with "No deployment of".
            Assert.Contains("No deployment of", Assert.Throws<PramException>(() => controller.StartDetached(true, "30")).Message);

            controller.Deploy(Folder("/bin/sleep"), DeploymentSchemeHint.Default);
            // sleep 30 runs long enough for the status to be Running until Kill ends it.
            controller.StartDetached(true, "30");
            Assert.Equal(ApplicationStatus.Running, controller.GetStatus());
            controller.Kill();
            Assert.Equal(ApplicationStatus.Quit, controller.GetStatus());
        }
    }
}
