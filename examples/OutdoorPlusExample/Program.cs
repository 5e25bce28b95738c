// Builds an OutdoorPlus case (air, vegetation and buildings) from two STL files, writes it into a
// work folder and prints the modification log; with --mesh it also runs the headless meshing
// through DockerEngine (docker, or the stand-in in stubs/, on PATH).
using System;
using System.IO;
using System.Linq;
using MetaFOAM;

if (args.Length < 3)
{
    Console.WriteLine("usage: OutdoorPlusExample <workDir> <buildings.stl> <vegetation.stl> [--mesh]");
    return 1;
}

string template = Path.Combine(Case.TemplatesDirectory, "Example_campus_terrain_01", "CASE");
WindPlane wind = new WindPlane(new Vec3(0, 0, 0), new Vec3(1, 1, 0));
AirRegion air = new AirRegion("air", template, wind, ambientTemperature: 293.15, ambientHumidity: 0.008);
VegetationRegion vegetation = new VegetationRegion("vegetation", template, new STLMesh(args[2]));
BuildingRegion buildings = new BuildingRegion("buildings", template, new STLMesh(args[1]), roomTemperature: 295.15);

// Cell size 5 m, refinement padding 2 m; 0 lets the domain extents follow from the height.
double[] domain = { 5, 0, 0, 0, 0, 2 };
OutdoorPlusCaseCore outdoorCase = new OutdoorPlusCaseCore("OutdoorPlusCase", Path.GetFullPath(args[0]), domain,
    air, vegetation, buildings, new Setting());
outdoorCase.Write();
Console.Write(outdoorCase.ModLogs);
Console.WriteLine($"Case written to {outdoorCase.CaseDir}");

if (args.Contains("--mesh"))
{
    Console.WriteLine(((IRunnableCase)outdoorCase).RunMeshing(new DockerEngine(), parallel: false, headless: true));
}
return 0;
