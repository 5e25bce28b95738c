/*
 * Tests how an OutdoorPlusCaseCore hands its meshing, simulation and checkMesh commands to an
 * engine. Each test builds and writes a case in a fresh temp directory. It then drives a
 * DockerEngine or BlueCfdEngine whose RecordingExecutor captures the ProcessStartInfo objects
 * instead of running anything. Blocking headless commands are read back from Executed. Terminal
 * launches are read back from Started and from the batch file written into the case directory.
 */
using System.Diagnostics;
using MetaFOAM;

namespace MetaFOAM.Tests;

public class RunTests
{
    /// <summary>
    /// Takes the last argument of a start info, which these tests treat as the shell command line
    /// the container runs.
    /// </summary>
    private static string Command(ProcessStartInfo psi) => psi.ArgumentList[^1];

    [Fact]
    public void HeadlessMeshingRunsEveryStepInOrderAfterThePreamble()
    {
        OutdoorPlusCaseCore core = TestCases.Build(TestCases.NewTempDir());
        core.Write();
        RecordingExecutor rec = new RecordingExecutor();
        DockerEngine docker = new DockerEngine(rec);

        string output = core.RunMeshing(docker, parallel: true, headless: true);

        // The expected list is each meshing step's commands, prefixed with the engine preamble and
        // joined with " && ", in step order. Sequence equality checks both the count and the order
        // of executed commands.
        IReadOnlyList<string> preamble = docker.GetEnvPreamble(new EngineRunContext(core.CaseDir, new OpenFoamInstallProfile()));
        Assert.Equal(core.GetMeshingSteps(parallel: true).Select(s => string.Join(" && ", preamble.Concat(s.Commands))),
            rec.Executed.Select(Command));
        // The first command must mount the case directory as /case.
        Assert.Contains("-v", rec.Executed[0].ArgumentList);
        Assert.Contains(core.CaseDir + ":/case", rec.Executed[0].ArgumentList);
        // The output holds one "exit code 0" line per executed command. Splitting on it gives one
        // more piece than there are matches, hence the minus one.
        Assert.Equal(rec.Executed.Count, output.Split("Docker execution finished with exit code 0").Length - 1);
    }

    [Fact]
    public void TerrainSurfaceIsFinalizedRightAfterTheStepThatExportsIt()
    {
        OutdoorPlusCaseCore core = TestCases.Build(TestCases.NewTempDir(), terrain: true);
        core.Write();
        string obj = Path.Combine(core.CaseDir, "constant", "triSurface", "terrain.obj");
        List<string> seenAfterExport = new();
        RecordingExecutor rec = new RecordingExecutor
        {
            Answer = psi =>
            {
                // Stands in for the container: the export step writes a small OBJ whose first face
                // is in group ground and last in group terrain. Any later command records the
                // file's last line.
                if (Command(psi).Contains("foamToSurface constant/triSurface/terrain.obj"))
                {
                    File.WriteAllLines(obj, new[] { "v 0 0 0", "v 1 0 0", "v 0 1 0", "g ground", "f 1 2 3", "g terrain", "f 3 2 1" });
                }
                else if (File.Exists(obj))
                {
                    seenAfterExport.Add(File.ReadAllLines(obj)[^1]);
                }
                return new CommandResult(0, "", "");
            }
        };

        core.RunMeshing(new DockerEngine(rec), parallel: false, headless: true);

        // Each meshing step runs as exactly one executed command.
        Assert.Equal(core.GetMeshingSteps(false).Count, rec.Executed.Count);
        // Every command after the export saw "f 1 2 3" as the last line, so the file was already
        // rewritten before the next command ran.
        Assert.All(seenAfterExport, last => Assert.Equal("f 1 2 3", last));
        // The finished file has no group lines, lists the vertices in reverse order and keeps a
        // single face.
        Assert.Equal(new[] { "v 0 1 0", "v 1 0 0", "v 0 0 0", "f 1 2 3" }, File.ReadAllLines(obj));

        // A non-headless run writes run_docker.bat, which must contain extrudeMesh but not the
        // foamToSurface export.
        core.RunMeshing(new DockerEngine(rec), parallel: false, headless: false);
        string terminal = File.ReadAllText(Path.Combine(core.CaseDir, "run_docker.bat"));
        Assert.Contains("extrudeMesh", terminal);
        Assert.DoesNotContain("foamToSurface", terminal);
    }

    [Fact]
    public void MeshAndSimulateMeshesHeadlessThenOpensTheSimulationInATerminal()
    {
        // The non-ASCII folder name checks that the batch file copes with UTF-8 paths, hence the
        // expected chcp 65001.
        OutdoorPlusCaseCore core = TestCases.Build(Path.Combine(TestCases.NewTempDir(), "José"));
        core.Write();
        RecordingExecutor rec = new RecordingExecutor();

        ((IRunnableCase)core).RunMeshAndSimulate(new DockerEngine(rec), parallel: false);

        // Meshing runs blocking through Execute, and only the simulation is launched, in a Windows
        // Terminal window running the batch file.
        Assert.Equal(core.GetMeshingSteps(false).Count, rec.Executed.Count);
        ProcessStartInfo terminal = Assert.Single(rec.Started);
        string batch = Path.Combine(core.CaseDir, "run_docker.bat");
        Assert.Equal(("wt.exe", batch), (terminal.FileName, terminal.ArgumentList.Single()));
        string text = File.ReadAllText(batch);
        Assert.StartsWith("@echo off\r\nchcp 65001 >nul\r\n", text);
        Assert.Contains($"-v \"{core.CaseDir}:/case\"", text);
        // pipefail makes a piped command fail when the solver fails, not just when tee does.
        Assert.Contains("-c \"set -o pipefail && cd /case && ", text);
        Assert.Contains("faceAgglomerate -region vegetation", text);
        Assert.Contains("urbanMicroclimateFoam 2>&1 | tee 21_urbanMicroclimateFoam.txt\"", text);
    }

    [Fact]
    public void ChecksTheMeshAndTellsWhetherAnEngineCanRun()
    {
        OutdoorPlusCaseCore core = TestCases.Build(TestCases.NewTempDir());
        core.Write();
        // Every command answers "Mesh OK.", so the assertion shows that RunCheckMesh returns the
        // command's standard output.
        RecordingExecutor rec = new RecordingExecutor { Answer = _ => new CommandResult(0, "Mesh OK.", "") };
        IRunnableCase runnable = core;

        Assert.Contains("Mesh OK.", runnable.RunCheckMesh(new DockerEngine(rec), "air"));
        // With a region name, "-region air" is appended; without one, checkMesh follows the
        // sourced bashrc directly.
        Assert.EndsWith(" && checkMesh -region air", Command(rec.Executed[0]));
        runnable.RunCheckMesh(new DockerEngine(rec));
        Assert.EndsWith("bashrc && checkMesh", Command(rec.Executed[1]));

        // The test expects BlueCFD to be reported unavailable with this exact reason, while Docker
        // is reported available.
        Assert.False(runnable.IsEngineAvailable(new BlueCfdEngine(rec), out string reason));
        Assert.Equal("BlueCFD is only available on Windows.", reason);
        Assert.True(runnable.IsEngineAvailable(new DockerEngine(rec), out _));
    }
}
