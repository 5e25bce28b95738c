/*
 * Tests the Docker and BlueCFD engines and the installation probes against a RecordingExecutor,
 * which stores each process start request and returns a configurable result instead of running
 * anything. Each engine test builds an EngineRunContext from a shared install profile. It then
 * checks the exact command line, the generated batch or shell script, the environment preamble,
 * and the exception raised for a nonzero exit. InstallTests changes process-wide state: PATH,
 * environment variables, Console.Out and the static WslDistro executor. It puts fake shell-script
 * programs on disk in place of docker and the BlueCFD bash. Each of those tests restores what it
 * changed in a finally block.
 */
using System.Diagnostics;
using MetaFOAM;

namespace MetaFOAM.Tests;

public class EngineTests
{
    /// <summary>
    /// Shared by every engine test; its image, platform, MPI path and BlueCFD paths reappear in the
    /// expected command lines and preambles below.
    /// </summary>
    private static readonly OpenFoamInstallProfile Profile = new OpenFoamInstallProfile
    {
        DockerImageName = "umf:12",
        DockerPlatform = "linux/arm64",
        DockerMpiPath = "/opt/mpi/bin",
        BlueCfdSetvarsBatch = @"C:\blue\setvars_OF12.bat",
        BlueCfdPathPrepend = @"C:\blue\msys64\usr\bin",
    };

    [Fact]
    public void DockerRunHeadlessHandsDockerTheMountImageAndCommands()
    {
        string dir = TestCases.NewTempDir();
        RecordingExecutor rec = new RecordingExecutor();
        DockerEngine docker = new DockerEngine(rec);

        // The first run sets Cpus and the second leaves it unset. Together they show that
        // "--cpus=N" is added only when a CPU count is given.
        docker.RunHeadless(new EngineRunContext(dir, Profile) { Cpus = 2 }, new[] { "blockMesh", "checkMesh" });
        docker.RunHeadless(new EngineRunContext(dir, Profile), new[] { "blockMesh" });

        Assert.Equal("docker.exe", rec.Executed[0].FileName);
        // The commands are joined with " && " into one bash -c argument, so a failing command
        // stops the ones after it. The case directory is mounted at /case and used as the working
        // directory.
        Assert.Equal(new[] { "run", "--rm", "--cpus=2", "--platform", "linux/arm64", "--entrypoint", "/bin/bash",
            "-v", dir + ":/case", "-w", "/case", "umf:12", "-c", "blockMesh && checkMesh" }, rec.Executed[0].ArgumentList);
        Assert.DoesNotContain(rec.Executed[1].ArgumentList, a => a.StartsWith("--cpus"));

        // Answer changes the result returned for later calls. A nonzero exit code must surface as
        // an Exception whose message carries both the code and the standard error text.
        rec.Answer = _ => new CommandResult(3, "partial output", "no such image");
        Exception e = Assert.Throws<Exception>(() => docker.RunHeadless(new EngineRunContext(dir, Profile), new[] { "blockMesh" }));
        Assert.Contains("exit code 3", e.Message);
        Assert.Contains("no such image", e.Message);
    }

    [Fact]
    public void BlueCfdRunsNormalisedBatches()
    {
        string dir = TestCases.NewTempDir();
        RecordingExecutor rec = new RecordingExecutor();
        BlueCfdEngine blue = new BlueCfdEngine(rec);
        EngineRunContext ctx = new EngineRunContext(dir, Profile);

        // Inputs that exercise the batch rewriting: mpirun -np N becomes mpiexec -n N, and "2>&1 |
        // tee -a file" becomes ">> file 2>&1". A $VAR reference becomes a quoted %VAR% path.
        blue.RunHeadless(ctx, new[] { "mpirun -np 4 snappyHexMesh -parallel 2>&1 | tee -a log.txt", "$FOAM_USER_APPBIN/calcLAI -region air" });

        string batch = Path.Combine(dir, "Run_headless.bat");
        string[] lines = File.ReadAllLines(batch);
        Assert.Equal("mpiexec -n 4 snappyHexMesh -parallel >> log.txt 2>&1", lines[0]);
        // The regex accepts one or more backslashes between the expanded variable and the program
        // name.
        Assert.Matches(@"^""%FOAM_USER_APPBIN%\\+calcLAI"" -region air$", lines[1]);
        Assert.Equal("cmd.exe", rec.Executed[0].FileName);
        Assert.Equal(new[] { "/c", batch }, rec.Executed[0].ArgumentList);
        // Only appending tee pipelines are rewritten; a plain "| tee log.txt" passes through
        // unchanged.
        Assert.Equal("blockMesh 2>&1 | tee log.txt", BlueCfdEngine.NormalizeForBlueCfd("blockMesh 2>&1 | tee log.txt"));

        // Interactive runs write Run.bat and are recorded in Started with "/C", separate from the
        // headless Executed list, which uses "/c".
        blue.RunInteractive(ctx, new[] { "mpirun -np 2 urbanMicroclimateFoam -parallel" });
        Assert.Equal(new[] { "mpiexec -n 2 urbanMicroclimateFoam -parallel" }, File.ReadAllLines(Path.Combine(dir, "Run.bat")));
        Assert.Equal(new[] { "/C", Path.Combine(dir, "Run.bat") }, rec.Started[0].ArgumentList);

        rec.Answer = _ => new CommandResult(1, "", "FOAM FATAL ERROR");
        Exception e = Assert.Throws<Exception>(() => blue.RunHeadless(ctx, new[] { "blockMesh" }));
        Assert.Contains("FOAM FATAL ERROR", e.Message);
        // The Windows-only reason means these assertions hold only when the tests run on a
        // non-Windows host.
        Assert.False(blue.IsAvailable(out string reason));
        Assert.Equal("BlueCFD is only available on Windows.", reason);
    }

    [Fact]
    public void PreamblesAndScriptsFollowTheContext()
    {
        string mount = TestCases.NewTempDir();
        string caseDir = Path.Combine(mount, "runs", "case1");
        Directory.CreateDirectory(caseDir);
        // MountDir is set to a parent of the case, so the container path becomes /case plus the
        // case's path relative to that mount.
        EngineRunContext ctx = new EngineRunContext(caseDir, Profile) { MountDir = mount };

        // Without MountDir the case directory itself is mounted, so the container path is plain
        // /case.
        Assert.Equal("/case", new EngineRunContext(caseDir, Profile).ContainerCaseDir);
        Assert.Equal("/case/runs/case1", ctx.ContainerCaseDir);
        // pipefail makes a "solver | tee" pipeline return the solver's failure instead of tee's
        // success. The MPI path is prepended before the OpenFOAM bashrc is sourced.
        Assert.Equal(new[] { "set -o pipefail", "cd /case/runs/case1", "export PATH=/opt/mpi/bin:$PATH", "source /opt/openfoam12/etc/bashrc" },
            new DockerEngine(new RecordingExecutor()).GetEnvPreamble(ctx));
        // The BlueCFD preamble switches the console to the UTF-8 code page and calls the setvars
        // batch. It then prepends the MSYS tools to PATH and changes drive and directory to the
        // case with cd /d.
        Assert.Equal(new[] { "chcp 65001 >nul", "setlocal enableextensions", "call \"C:\\blue\\setvars_OF12.bat\"", "set PATH=C:\\blue\\msys64\\usr\\bin;%PATH%", $"cd /d \"{caseDir}\"" },
            new BlueCfdEngine(new RecordingExecutor()).GetEnvPreamble(ctx));

        string script = new DockerEngine(new RecordingExecutor()).WriteRunScript(ctx, "run.sh", new[] { "echo 'hi'", "blockMesh" });
        string text = File.ReadAllText(script);
        // The script must have LF-only line endings for bash to run it.
        Assert.DoesNotContain("\r", text);
        Assert.Contains($"-v \"{mount}:/case\"", text);
        // The whole command chain is wrapped in single quotes for bash -c, so each inner quote is
        // written as '"'"'. For example, echo 'hi' becomes echo '"'"'hi'"'"'.
        Assert.Contains("source /opt/openfoam12/etc/bashrc && echo '\"'\"'hi'\"'\"' && blockMesh'", text);
        // The written script gets the user-execute bit so it can be run directly.
        Assert.True(File.GetUnixFileMode(script).HasFlag(UnixFileMode.UserExecute));
    }

    [Fact]
    public void ProbesReportWhatThisPlatformLacks()
    {
        // The bare name "docker" is resolved through PATH when the process starts.
        Assert.Equal("docker", EngineInstallationProbe.GetDockerExecutablePath());
        Assert.False(EngineInstallationProbe.IsBlueCfdInstalled(out string blue));
        Assert.Equal("BlueCFD is only available on Windows.", blue);
        Assert.False(EngineInstallationProbe.IsWslInstalled(out string wsl));
        Assert.Equal("WSL is only available on Windows.", wsl);
    }
}

/// <summary>
/// Tests in one xUnit collection do not run in parallel. That matters here because these tests
/// change process-wide state: PATH, environment variables and Console.Out.
/// </summary>
[Collection("process state")]
public class InstallTests
{
    /// <summary>
    /// Writes an sh script with a shebang line and user read, write and execute permission, so the
    /// script can stand in for a real program found by path or through PATH.
    /// </summary>
    private static string FakeProgram(string dir, string name, string body)
    {
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(dir);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return path;
    }

    [Fact]
    public void DockerProbeTellsAStoppedDaemonFromAMissingClient()
    {
        string bin = TestCases.NewTempDir();
        // The fake docker succeeds only for "--version" and fails every other call with a daemon
        // error on stderr. The probe therefore finds a client but no running daemon.
        FakeProgram(bin, "docker", "[ \"$1\" = --version ] && { echo 'Docker version 27'; exit 0; }\necho 'Cannot connect to the Docker daemon' >&2; exit 1");
        string path = Environment.GetEnvironmentVariable("PATH")!;
        try
        {
            // Prepending the fake's folder makes it shadow any real docker on PATH.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            Assert.False(EngineInstallationProbe.IsDockerInstalled(out string details));
            Assert.Equal("Docker daemon is not running: Cannot connect to the Docker daemon", details);

            // PATH then names only an empty folder, so no docker can be found at all and the probe
            // reports a failed executable check instead.
            Environment.SetEnvironmentVariable("PATH", TestCases.NewTempDir());
            Assert.False(EngineInstallationProbe.IsDockerInstalled(out details));
            Assert.StartsWith("Docker executable check failed", details);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void InstallUmfRunsTheScriptInBlueCfdBash()
    {
        string blueDir = TestCases.NewTempDir();
        string record = Path.Combine(blueDir, "args.txt");
        StringWriter console = new StringWriter();
        TextWriter stdout = Console.Out;
        try
        {
            // Points the installer at the temp folder. On the first call no bash.exe exists there,
            // so the installer only writes the not-found message to the captured console.
            Environment.SetEnvironmentVariable("EDDY3D_BLUECFD_DIR", blueDir);
            Console.SetOut(console);
            Util.InstallUMF();
            Assert.Contains($"BlueCFD MSYS2 bash not found at '{Path.Combine(blueDir, "msys64", "usr", "bin", "bash.exe")}'", console.ToString());

            // The fake bash writes MSYSTEM and each argument on its own line to a file, then exits
            // 7. This lets the test check the environment, the arguments and the reported exit
            // code.
            FakeProgram(Path.Combine(blueDir, "msys64", "usr", "bin"), "bash.exe", $"printf '%s\\n' \"$MSYSTEM\" \"$@\" > '{record}'; exit 7");
            Util.InstallUMF();
        }
        finally
        {
            // Console output and the variable are restored before the assertions run; the captured
            // text stays readable in the StringWriter.
            Console.SetOut(stdout);
            Environment.SetEnvironmentVariable("EDDY3D_BLUECFD_DIR", null);
        }

        Assert.Contains("UMF (BlueCFD) compile finished with exit code: 7", console.ToString());
        string args = File.ReadAllText(record);
        // The script runs in a MINGW64 login shell: MSYSTEM is MINGW64 and bash receives "-l -c"
        // followed by the script.
        Assert.StartsWith("MINGW64\n-l\n-c\n", args);
        Assert.Contains($"cygpath -u '{blueDir}'", args);
        Assert.Contains("git clone https://github.com/OpenFOAM-BuildingPhysics/urbanMicroclimateFoam.git \"$UMF_DIR\"", args);
        Assert.Contains("sleep 60", args);
    }

    [Fact]
    public void InstallScriptBuildsUmfAndExitsWithTheBuildStatus()
    {
        string home = TestCases.NewTempDir();
        string blueDir = TestCases.NewTempDir();
        // The fake bashrc prints a marker, and the fake Allwmake in $HOME/urbanMicroclimateFoam
        // prints another and exits 4. The expected output order shows the environment is loaded
        // before the build.
        FakeProgram(Path.Combine(blueDir, "OpenFOAM-12", "etc"), "bashrc", "echo environment loaded");
        FakeProgram(Path.Combine(home, "urbanMicroclimateFoam"), "Allwmake", "echo building; exit 4");
        try
        {
            Environment.SetEnvironmentVariable("EDDY3D_BLUECFD_DIR", blueDir);
            ProcessStartInfo psi = new ProcessStartInfo("/bin/bash") { RedirectStandardOutput = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(UmfInstallCommandBuilder.BuildBlueCfdInstallScript(0));
            // HOME is overridden only for the child bash, so the script finds the fake checkout in
            // the temp home folder.
            psi.Environment["HOME"] = home;
            using Process p = Process.Start(psi)!;
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();

            // The script's exit status is the build's status, and a failure message naming that
            // status is printed.
            Assert.Equal(4, p.ExitCode);
            Assert.Contains("environment loaded\nbuilding\nurbanMicroclimateFoam install FAILED (exit 4).", output);
        }
        finally
        {
            Environment.SetEnvironmentVariable("EDDY3D_BLUECFD_DIR", null);
        }
    }

    [Fact]
    public void WslDistroPrefersTheNamedOneThenUbuntuThenNone()
    {
        RecordingExecutor rec = new RecordingExecutor();
        ICommandExecutor original = WslDistro.Executor;
        try
        {
            WslDistro.Executor = rec;
            // Simulated "wsl -l -q" output: names separated by CRLF, followed by a NUL character.
            rec.Answer = _ => new CommandResult(0, "Debian\r\nUbuntu-22.04\r\nUbuntu-20.04\r\n\0", "");
            WslDistro.InvalidateCache();
            // The named distribution is used when it is listed. Otherwise the first Ubuntu entry
            // in list order is used, so "Alpine" resolves to Ubuntu-22.04.
            Assert.Equal("Ubuntu-20.04", WslDistro.Resolve("Ubuntu-20.04"));
            Assert.Equal("Ubuntu-22.04", WslDistro.Resolve("Alpine"));
            // Both Resolve calls ran only one listing, so the list is cached until InvalidateCache
            // is called.
            Assert.Single(rec.Executed);
            // The listing is requested with "wsl -l -q" and its output is decoded as Unicode
            // (UTF-16).
            Assert.Equal(("wsl", "-l -q", "Unicode"), (rec.Executed[0].FileName, string.Join(" ", rec.Executed[0].ArgumentList), rec.Executed[0].StandardOutputEncoding!.EncodingName));

            rec.Answer = _ => new CommandResult(0, "Debian\r\n", "");
            WslDistro.InvalidateCache();
            // With no Ubuntu entry and no matching name, Resolve returns null.
            Assert.Null(WslDistro.Resolve("Ubuntu-20.04"));

            // Without a distribution the WSL checks answer no, and the answer is cached until cleared.
            Assert.False(Util.CheckOF12InstalledWSL(out string of12));
            Assert.Equal("OpenFOAM 12 directory NOT found in WSL (/opt/openfoam12).", of12);
            Util.ClearInstallationCache();
            Assert.False(Util.CheckUMFInstalledWSL(out string umf));
            Assert.Contains("urbanMicroclimateFoam directory NOT found", umf);
            // Count of executor calls so far, used to show that a cached check makes no new call.
            int calls = rec.Executed.Count;
            Assert.False(Util.CheckUMFInstalledWSL(out _));
            Assert.Equal(calls, rec.Executed.Count);
            Util.ClearInstallationCache();
            Assert.False(Util.CheckUMFInstalledWSL(out _));
            // After ClearInstallationCache the same check runs again, adding exactly one executor
            // call.
            Assert.Equal(calls + 1, rec.Executed.Count);
        }
        finally
        {
            // Restores the static executor and clears its cache so later tests see the real WSL
            // state.
            WslDistro.Executor = original;
            WslDistro.InvalidateCache();
        }
    }
}
