/*
 * Tests OutdoorPlusCaseCore end to end. The cases are built by TestCases from buildings,
 * vegetation, wind and optional terrain, and written to a temp folder. The generated blockMesh,
 * snappyHexMesh, controlDict, boundary, initial-field and decomposition files are then read back
 * and their values checked. Other tests check the ordered meshing and simulation steps, the
 * cleanup of an exported terrain OBJ, and the error raised when the template lacks a required
 * file. A private subclass redirects the template folder so that error can be provoked.
 */
using System.Globalization;
using MetaFOAM;

namespace MetaFOAM.Tests;

public class OutdoorPlusCaseTests
{
    [Fact]
    public void BuildsAndWritesACaseFromBuildingsTreesAndWind()
    {
        // Built where the decimal separator is a comma: the case's numbers stay invariant.
        CultureInfo culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma. The original culture is restored right after the
        // write.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        OutdoorPlusCaseCore core = TestCases.Build(TestCases.NewTempDir());
        core.Write();
        CultureInfo.CurrentCulture = culture;
        string dir = core.CaseDir;

        // Any failed edit while building the case would show in the modification log.
        Assert.DoesNotContain("FAILED", core.ModLogs.ToString());
        // Refinement box x -2..42, y -2..17; domain grows 5 heights upwind, 15 downwind, 5 aside and on top,
        // rounded up to whole 5 m cells around its centre.
        Foamonary blockMesh = TestCases.ReadDictionary(dir, "system/blockMeshDict");
        Foamist vertices = (Foamist)blockMesh.content["vertices"];
        // With the 10 m building height, x grows by 5 heights on each side, from -2..42 to
        // -52..92. That is 144 m, rounded up to 145 m (29 cells) around centre 20, giving
        // -52.5..92.5. In y, 5 heights upwind and 15 downwind give -52..167. That is 219 m,
        // rounded up to 220 m (44 cells) around centre 57.5.
        Assert.Equal("(-52.5 -52.5 0)", vertices.GetValue(0));
        Assert.Equal("(92.5 167.5 0)", vertices.GetValue(2));
        Assert.Equal("(92.5 167.5 65)", vertices.GetValue(6));
        Foamist cells = (Foamist)((Foamist)blockMesh.content["blocks"]).content["hex (0 1 2 3 4 5 6 7)"];
        // The cell counts 29, 44 and 13 are the domain extents divided by 5 m cells.
        Assert.Equal(new object[] { "29", "44", "13" }, cells.content.Values);

        foreach (string snappy in new[] { "air", "veg", "terrain" })
        {
            Foamonary dict = TestCases.ReadDictionary(dir, "system/snappyHexMeshDict." + snappy);
            Assert.Equal("\"refineBox.stl\"", dict.GetFoamonary("geometry").GetFoamonary("refinementBox").content["file"]);
            // All three snappy dictionaries share the refinement surface, and their locationInMesh
            // x and y lie at the refinement box centre, (20, 7.5).
            Assert.Equal("(20 7.5 11)", dict.GetFoamonary("castellatedMeshControls").content["locationInMesh"]);
        }
        Assert.Equal(new[] { -2.0, 42 }, MinMax(new STLMesh(Path.Combine(dir, "constant/triSurface/refineBox.stl")), 0));
        Assert.Equal(new[] { 0.0, 10 }, MinMax(new STLMesh(Path.Combine(dir, "constant/triSurface/buildings.stl")), 2));
        Assert.Equal(12, new STLMesh(Path.Combine(dir, "constant/triSurface/vegetation.stl")).Faces.Count);

        Foamonary controlDict = TestCases.ReadDictionary(dir, "system/controlDict");
        // Only buildings are a solid region; vegetation is solved as a fluid region.
        Assert.Equal(new object[] { "buildings" }, controlDict.GetFoamonary("regions").GetFoamonary("solid").content.Values);
        Assert.Equal("fluid", controlDict.GetFoamonary("regionSolvers").content["vegetation"]);
        Assert.Equal("(\"vegetation.stl\" \"buildings.stl\" )", TestCases.ReadDictionary(dir, "system/surfaceFeaturesDict").content["surfaces"]);

        Foamonary airT = TestCases.ReadDictionary(dir, "0/air/T");
        Assert.Equal("uniform 291.5", airT.content["internalField"]);
        Assert.Equal("uniform 291.5", airT.GetFoamonary("boundaryField").GetFoamonary("back").content["inletValue"]);
        Assert.Equal("uniform 0.007", TestCases.ReadDictionary(dir, "0/air/w").content["internalField"]);
        Assert.Equal("uniform 294", TestCases.ReadDictionary(dir, "0/buildings/Ts").content["internalField"]);
        Assert.Equal(new[] { "(", "(0 291.5)", ")" }, File.ReadAllLines(Path.Combine(dir, "0/air/Tambient")));
        Assert.Equal(new[] { "(", "(0 294)", ")" }, File.ReadAllLines(Path.Combine(dir, "0/buildings/T_room.dat")));
        Assert.Contains("outsidePoints    ((20 57.5 ", File.ReadAllText(Path.Combine(dir, "system/air/topoSetDict")));
        Assert.True(File.Exists(Path.Combine(dir, "system/air/fvConstraints")));

        foreach (string region in new[] { "air", "vegetation", "buildings" })
        {
            Assert.Equal("4", TestCases.ReadDictionary(dir, $"system/{region}/decomposeParDict").content["numberOfSubdomains"]);
        }
        // Without terrain, no terrain region folder is written.
        Assert.False(Directory.Exists(Path.Combine(dir, "0", "terrain")));
    }

    [Fact]
    public void BuildsACaseWithTerrain()
    {
        OutdoorPlusCaseCore core = TestCases.Build(TestCases.NewTempDir(), terrain: true);
        core.Write();
        string dir = core.CaseDir;

        Assert.DoesNotContain("FAILED", core.ModLogs.ToString());
        // With terrain, the terrain coupling value in 0/terrain/Ts is set through a logged
        // modification.
        Assert.Contains("'boundaryField.terrain_to_air.value' in File '0/terrain/Ts'", core.ModLogs.ToString());
        Assert.Equal(new object[] { "buildings", "terrain" }, TestCases.ReadDictionary(dir, "system/controlDict").GetFoamonary("regions").GetFoamonary("solid").content.Values);
        Assert.Equal("uniform 291.5", TestCases.ReadDictionary(dir, "0/terrain/Ts").content["internalField"]);
        Assert.Equal("uniform 291.5", TestCases.ReadDictionary(dir, "0/air/T").GetFoamonary("boundaryField").GetFoamonary("terrain").content["value"]);
        Assert.Equal("4", TestCases.ReadDictionary(dir, "system/terrain/decomposeParDict").content["numberOfSubdomains"]);
        Assert.True(File.Exists(Path.Combine(dir, "constant/triSurface/terrain.stl")));
        Assert.Equal(36, core.TotalMesh.Faces.Count);
    }

    [Fact]
    public void ListsMeshingAndSimulationSteps()
    {
        OutdoorPlusCaseCore plain = TestCases.Build(TestCases.NewTempDir());
        OutdoorPlusCaseCore withTerrain = TestCases.Build(TestCases.NewTempDir(), terrain: true);

        Assert.Equal(4, plain.GetNumberOfSubdomains());
        IReadOnlyList<OpenFoamStep> serial = plain.GetMeshingSteps(parallel: false);
        // Steps are numbered consecutively from 1.
        Assert.Equal(Enumerable.Range(1, serial.Count), serial.Select(s => s.Number));
        Assert.Equal("01_blockMesh", serial[0].Name);
        Assert.Equal("17_setFields_air", serial[^1].Name);
        // Serial meshing uses no MPI, and the case without terrain has no terrain commands.
        Assert.DoesNotContain(serial.SelectMany(s => s.Commands), c => c.Contains("mpirun") || c.Contains("terrain"));
        // In parallel, the count from decomposeParDict goes into "mpirun -np 4", and output is
        // appended to a log named after the step.
        Assert.Contains("mpirun -np 4 snappyHexMesh -overwrite -parallel 2>&1 | tee -a 03_snappyHexMesh_air.txt",
            plain.GetMeshingSteps(parallel: true).SelectMany(s => s.Commands));

        IReadOnlyList<OpenFoamStep> terrain = withTerrain.GetMeshingSteps(parallel: false);
        // Exactly one step produces a triSurface: the terrain extraction, marked for cleanup.
        OpenFoamStep extraction = terrain.Single(s => s.GeneratedTriSurface != null);
        Assert.Equal(("04b_extractTerrainFromAir", "terrain.obj", true), (extraction.Name, extraction.GeneratedTriSurface, extraction.Cleanup));
        // Terrain adds six meshing steps, or five when the extraction step is left out.
        Assert.Equal(serial.Count + 6, terrain.Count);
        Assert.Equal(serial.Count + 5, withTerrain.GetMeshingSteps(false, includeTerrainExtraction: false).Count);

        Assert.Equal("21_urbanMicroclimateFoam", plain.GetSimulationSteps(parallel: false)[^1].Name);
        // Parallel simulation starts with decomposition and ends with reconstruction; the solver
        // runs second to last.
        IReadOnlyList<OpenFoamStep> parallel = plain.GetSimulationSteps(parallel: true, includeReconstruct: true);
        Assert.Equal("18_decomposePar", parallel[0].Name);
        Assert.Contains("mpirun -np 4 urbanMicroclimateFoam -parallel", parallel[^2].Commands[^1]);
        Assert.Equal("20_reconstructParLog", parallel[^1].Name);
    }

    [Fact]
    public void TerrainExtractionKeepsOnlyTheTerrainGroup()
    {
        OutdoorPlusCaseCore core = TestCases.Build(TestCases.NewTempDir(), terrain: true);
        string triSurface = Path.Combine(core.CaseDir, "constant", "triSurface");
        Directory.CreateDirectory(triSurface);
        // The exported OBJ has a buildings group and a terrain group. One terrain face carries a
        // second index after each slash.
        File.WriteAllLines(Path.Combine(triSurface, "exported.obj"), new[]
        {
            "v 0 0 0", "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 5 5 5",
            "g buildings", "f 1 2 5",
            "g terrain", "f 2 3 4", "f 2/7 4/8 1/9",
        });

        core.FinalizeTerrainExtraction("exported.obj");

        // Only vertices used by terrain faces are kept, in order of first use: 2→1, 3→2, 4→3, 1→4,
        // and vertex 5 is dropped. So "f 2 3 4" becomes "f 1 2 3", and "f 2/7 4/8 1/9" becomes "f
        // 1/7 3/8 4/9" with the slash indices kept.
        Assert.Equal(new[] { "v 1 0 0", "v 1 1 0", "v 0 1 0", "v 0 0 0", "f 1 2 3", "f 1/7 3/8 4/9" },
            File.ReadAllLines(Path.Combine(triSurface, "terrain.obj")));
        // The exported source file is deleted after extraction.
        Assert.False(File.Exists(Path.Combine(triSurface, "exported.obj")));
        Assert.Throws<FileNotFoundException>(() => core.FinalizeTerrainExtraction("missing.obj"));
        // Names that leave the triSurface folder are refused before any file is read.
        Assert.Throws<ArgumentException>(() => core.FinalizeTerrainExtraction("../terrain.obj"));
    }

    [Theory]
    [InlineData("system/decomposeParDict", "File decomposeParDict was not found in the case")]
    [InlineData("0/air/Tambient", "File Tambient was not found in the case")]
    [InlineData("0/buildings/T_room.dat", "File T_room.dat was not found in the case")]
    public void AMissingTemplateFileRaisesTheCoresError(string file, string error)
    {
        // Copies the whole template into a fresh CASE folder so one file can be deleted without
        // touching the shared template.
        string template = Path.Combine(TestCases.NewTempDir(), "CASE");
        foreach (string source in Directory.GetFiles(TestCases.Template, "*", SearchOption.AllDirectories))
        {
            string target = Path.Combine(template, Path.GetRelativePath(TestCases.Template, source));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(source, target);
        }
        File.Delete(Path.Combine(template, file));

        // The core's constructor reads the template files, so it throws as soon as one file is
        // missing.
        Exception e = Assert.Throws<Exception>(() => new TemplateCase(template));

        Assert.Equal(error, e.Message);
    }

    /// <summary>
    /// Smallest and largest vertex coordinate along the given axis (0 = x, 2 = z).
    /// </summary>
    private static double[] MinMax(STLMesh mesh, int axis)
        => new[] { mesh.Vertices.Min(v => v[axis]), mesh.Vertices.Max(v => v[axis]) };

    /// <summary>An OutdoorPlus case read from another template folder.</summary>
    private sealed class TemplateCase : OutdoorPlusCaseCore
    {
        /// <summary>
        /// Set by Prepare while the base constructor's arguments are evaluated, before the instance
        /// exists, so the override can return the folder even during the base constructor.
        /// ThreadStatic keeps tests on other threads from seeing each other's folder.
        /// </summary>
        [ThreadStatic] private static string? _folder;

        public TemplateCase(string template) : base(Prepare(template), TestCases.NewTempDir(), new double[] { 5, 0, 0, 0, 0, 2 },
            new AirRegion("air", template, new WindPlane(new Vec3(0, 0, 0), new Vec3(0, 1, 0)), 290, 0.01),
            new VegetationRegion("vegetation", template, TestCases.Box(30, 0, 0, 40, 10, 6)),
            new BuildingRegion("buildings", template, TestCases.Box(0, 0, 0, 20, 15, 10), 294), new Setting())
        {
        }

        private static string Prepare(string template)
        {
            _folder = template;
            // This return value is passed as the base constructor's first argument.
            return "case";
        }

        /// <summary>
        /// Makes the core read its region files from the copied template instead of the default
        /// folder.
        /// </summary>
        public override string GetRegionDirectoryPath() => _folder!;
    }
}
