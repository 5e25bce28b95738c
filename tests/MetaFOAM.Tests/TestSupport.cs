/*
 * Supplies the test doubles and fixtures used by the run tests. RecordingExecutor keeps blocking
 * executions and launched processes in separate lists and returns whatever Answer computes.
 * TestCases builds a small outdoor case from the campus terrain template inside a unique temp
 * folder. A collection definition makes process-state tests run one at a time.
 */
using System.Diagnostics;
using MetaFOAM;

namespace MetaFOAM.Tests;

/// <summary>Records what an engine hands to the operating system, and answers as told.</summary>
internal sealed class RecordingExecutor : ICommandExecutor
{
    /// <summary>
    /// Filled by Execute, in call order.
    /// </summary>
    public List<ProcessStartInfo> Executed { get; } = new();
    /// <summary>
    /// Filled by both Start and StartAndWait.
    /// </summary>
    public List<ProcessStartInfo> Started { get; } = new();
    /// <summary>
    /// Defaults to a successful run with output "done"; tests replace it to simulate command side
    /// effects.
    /// </summary>
    public Func<ProcessStartInfo, CommandResult> Answer { get; set; } = _ => new CommandResult(0, "done", "");

    public CommandResult Execute(ProcessStartInfo startInfo, int timeoutMinutes)
    {
        Executed.Add(startInfo);
        return Answer(startInfo);
    }

    public bool Start(ProcessStartInfo startInfo)
    {
        Started.Add(startInfo);
        return true;
    }

    public void StartAndWait(ProcessStartInfo startInfo) => Started.Add(startInfo);
}

/// <summary>Tests that change process-wide state (environment, PATH, console, WSL cache) run one at a time.</summary>
[CollectionDefinition("process state", DisableParallelization = true)]
public class ProcessStateCollection
{
}

internal static class TestCases
{
    public static string Template => Path.Combine(Case.TemplatesDirectory, "Example_campus_terrain_01", "CASE");

    public static string NewTempDir()
    {
        // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct folder
        // under a shared metafoam-tests root.
        string dir = Path.Combine(Path.GetTempPath(), "metafoam-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static STLMesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // Boxes are laid out in a frame at the origin with +Y as the wind axis, so the arguments
        // are min and max along each axis.
        WindPlane world = new WindPlane(new Vec3(0, 0, 0), new Vec3(0, 1, 0));
        return new OrientedBox(world, new Extent(x0, x1), new Extent(y0, y1), new Extent(z0, z1)).ToMesh();
    }

    /// <summary>A 10 m building and a 6 m tree block, wind along +Y, 5 m cells, 2 m padding.</summary>
    public static OutdoorPlusCaseCore Build(string workDir, bool terrain = false, string? template = null)
    {
        template ??= Template;
        WindPlane wind = new WindPlane(new Vec3(0, 0, 0), new Vec3(0, 1, 0));
        AirRegion air = new AirRegion("air", template, wind, 291.5, 0.007);
        VegetationRegion veg = new VegetationRegion("vegetation", template, Box(30, 0, 0, 40, 10, 6));
        BuildingRegion buildings = new BuildingRegion("buildings", template, Box(0, 0, 0, 20, 15, 10), 294.0);
        // The terrain box is a 1 m thick slab from z -1 to 0 that extends beyond the building and
        // tree boxes.
        TerrainRegion? ground = terrain ? new TerrainRegion("terrain", template, Box(-60, -60, -1, 100, 170, 0)) : null;
        return new OutdoorPlusCaseCore("case", workDir, new double[] { 5, 0, 0, 0, 0, 2 }, air, veg, buildings, new Setting(), ground);
    }

    /// <summary>
    /// Parses an OpenFOAM dictionary file given by a path relative to the case directory.
    /// </summary>
    public static Foamonary ReadDictionary(string caseDir, string relativePath)
        => Util.ParseOFDictionaryNew(File.ReadAllLines(Path.Combine(caseDir, relativePath)));
}
