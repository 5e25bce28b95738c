/*
 * Tests the OpenFOAM dictionary model: parsing text into nested Foamonary and Foamist objects,
 * printing them back, flattening them into dotted keys, and editing them by dotted key. They also
 * cover reading a whole case folder into typed file containers by location and content. Settings
 * made of Entry objects are applied to a region's containers, and every edit produces a log line
 * instead of throwing. The last test serializes a container to JSON with type names and checks
 * that a foreign type name makes deserialization fail.
 */
using System.Text;
using MetaFOAM;
using Newtonsoft.Json;

namespace MetaFOAM.Tests;

public class FileModelTests
{
    /// <summary>
    /// Covers the FoamFile header, full-line and trailing comments, a one-line sub-dictionary, a
    /// list holding one named and one unnamed dictionary, and a plain value list.
    /// </summary>
    private static readonly string[] Dictionary =
    {
        "FoamFile",
        "{",
        "    format      ascii;",
        "    object      testDict;",
        "}",
        "// a comment line",
        "application     urbanMicroclimateFoam;  // trailing comment",
        "solver",
        "{ nCorr 2; tolerance 1e-6; }",
        "boundary",
        "(",
        "    inlet",
        "    {",
        "        type patch;",
        "        faces ((0 1 2 3));",
        "    }",
        "    {",
        "        type wall;",
        "    }",
        ");",
        "values",
        "(",
        "    1",
        "    2",
        ");",
    };

    /// <summary>
    /// Renders a dictionary from indent level 0 with the flag false, used to compare texts before
    /// and after a round trip.
    /// </summary>
    private static string Print(Foamonary f)
    {
        StringBuilder sb = new StringBuilder();
        Util.PrintOFDictionaryNew(f, 0, false, ref sb);
        return sb.ToString();
    }

    [Fact]
    public void ParsesNestedDictionariesAndListsAndPrintsThemBack()
    {
        Foamonary root = Util.ParseOFDictionaryNew(Dictionary);

        Assert.Equal("urbanMicroclimateFoam", root.content["application"]);
        Assert.Equal("1e-6", root.GetFoamonary("solver").content["tolerance"]);
        Foamist boundary = Assert.IsType<Foamist>(root.content["boundary"]);
        // Unnamed list entries are keyed by their position, so the second dictionary in boundary
        // gets the key "1".
        Assert.Equal(new[] { "inlet", "1" }, boundary.content.Keys);
        Assert.Equal("wall", boundary.GetFoamonary("1").content["type"]);
        Assert.Equal("2", ((Foamist)root.content["values"]).GetValue(1));

        string printed = Print(root);
        Assert.Contains("boundary\n(\n  inlet\n  {\n    type    patch;", printed.Replace("\r", ""));
        // Print, parse and print again give identical text, so the printed form loses nothing the
        // parser reads.
        Assert.Equal(printed, Print(Util.ParseOFDictionaryNew(printed.Split('\n'))));
        StringBuilder all = new StringBuilder();
        // With the flag set to true, the output includes the index key "1" before the unnamed list
        // dictionary.
        Util.PrintOFDictionaryNew(root, 0, true, ref all);
        Assert.Contains("urbanMicroclimateFoam;\nsolver\n{\n", all.ToString().Replace("\r", ""));
        Assert.Contains("  1\n  {\n    type    wall;", all.ToString().Replace("\r", ""));

        List<string> keys = new(), values = new();
        Util.ExtractKeyValuesNew(root, keys, values, "");
        Assert.Equal("patch", values[keys.IndexOf("boundary.inlet.type")]);
        // Keys are joined with dots through dictionaries and lists, and each sub-dictionary also
        // gets its own key with the value "Dictionary".
        Assert.Equal("Dictionary", values[keys.IndexOf("solver")]);
    }

    [Fact]
    public void CleanLinesSplitsOneLineDictionariesAndDropsComments()
    {
        // Comment-only and empty lines are dropped and trailing comments are removed. A one-line
        // dictionary is split at its braces and semicolons into "{", " b 2", " c 3", " " and "}".
        // Semicolons are kept only on lines that were not split.
        string[] cleaned = Util.CleanLinesForParsing(new[] { "  // only a comment", "a 1; // note", "{ b 2; c 3; }", "" });

        Assert.Equal(new[] { "a 1;", "{", " b 2", " c 3", " ", "}" }, cleaned);
    }

    [Fact]
    public void ReadsACaseFolderIntoTypedContainers()
    {
        string caseDir = Path.Combine(TestCases.NewTempDir(), "myCase");
        void Put(string path, params string[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(caseDir, path))!);
            File.WriteAllLines(Path.Combine(caseDir, path), lines);
        }
        // The case has a dictionary, a region list file, a batch file, a script, an STL surface,
        // and notes.txt outside 0, constant and system.
        Put("system/controlDict", "FoamFile", "{", "object controlDict;", "}", "endTime 10;");
        Put("0/air/Tambient", "(", "(0 293.15)", ")");
        Put("system/decompose.batch", "echo batch");
        Put("system/Allrun.pre", "#!/bin/sh", "blockMesh");
        Put("notes.txt", "not part of 0, constant or system");
        Directory.CreateDirectory(Path.Combine(caseDir, "constant", "triSurface"));
        // The box is written as STL and read back as 12 triangle faces.
        TestCases.Box(0, 0, 0, 1, 1, 1).WriteSTL(Path.Combine(caseDir, "constant", "triSurface", "house.stl"));

        Util.ParseMultiRegionOFCase(caseDir, out List<FileContainer> fcs, out List<string> ignored);

        // Only notes.txt lies outside the case folders, so it is the single ignored file.
        Assert.Single(ignored);
        Assert.True(Util.TryGetFileContainer(fcs, new Address(TopFolder.system, "controlDict"), out FileContainer? dict));
        Assert.Equal("10", Assert.IsType<DictionaryContainer>(dict).Foamonary.content["endTime"]);
        Assert.True(Util.TryGetFileContainer(fcs, new Address(TopFolder.Zero, "air", "Tambient"), out FileContainer? list));
        // A list file is stored under its own file name as the key, here "Tambient".
        Assert.Equal("(0 293.15)", ((Foamist)Assert.IsType<ListContainer>(list).Foamonary.content["Tambient"]).GetValue(0));
        Assert.IsType<TextContainer>(fcs.Single(f => f.Address.FileName == "decompose.batch"));
        Assert.IsType<ScriptContainer>(fcs.Single(f => f.Address.FileName == "Allrun.pre"));
        MeshContainer mesh = Assert.IsType<MeshContainer>(fcs.Single(f => f.Address.ToString() == "constant/triSurface/house.stl"));
        Assert.Equal(12, mesh.Mesh.Faces.Count);
        Assert.False(Util.TryGetFileContainer(fcs, new Address(TopFolder.system, "fvSchemes"), out _));
    }

    [Fact]
    public void ModifiesEntriesByDottedKey()
    {
        DictionaryContainer fc = new DictionaryContainer(new Address(TopFolder.system, "air", "topoSetDict"), new[]
        {
            "actions", "(", "{", "name set1;", "sourceInfo", "{", "outsidePoints ((0 0 0));", "}", "}", ");",
            "a", "{", "b 1;", "}",
        });

        // The dotted key descends through the list by index "0", then into sourceInfo, and the
        // existing value is replaced.
        Util.Modify(fc, "actions.0.sourceInfo.outsidePoints", (object)"((1 2 3))", false, out string log);
        Assert.Equal("REPLACED entry with 'actions.0.sourceInfo.outsidePoints' in File 'system/air/topoSetDict'", log);
        Assert.Equal("((1 2 3))", ((Foamist)fc.Foamonary.content["actions"]).GetFoamonary("0").GetFoamonary("sourceInfo").content["outsidePoints"]);

        // A missing last key is added to its parent dictionary instead of failing.
        Util.Modify(fc, "a.c", "5", out log);
        Assert.StartsWith("ADDED entry with 'a.c'", log);
        // With true, the Foamonary is added to the actions list, giving two entries. Without the
        // flag, the "a" dictionary is replaced by an empty one.
        Util.Modify(fc, "actions", new Foamonary(), true, out log);
        Assert.Equal(2, fc.Foamonary.GetFoamonary("actions").Count());
        Util.Modify(fc, "a", new Foamonary(), out log);
        Assert.Equal(0, fc.Foamonary.GetFoamonary("a").Count());

        // A missing intermediate key is reported in the log, not thrown.
        Util.Modify(fc, "missing.x", (object)"1", false, out log);
        Assert.Equal("FAILED MODIFICATION: Subkey 'missing' was not found in FileContainer system/air/topoSetDict", log);
        Assert.Throws<Exception>(() => Util.Modify(fc, "a", (object)"1", true, out log));
    }

    [Fact]
    public void SettingEntriesModifyARegionAndNameAMissingFile()
    {
        AirRegion air = new AirRegion("air", TestCases.Template, new WindPlane(new Vec3(0, 0, 0), new Vec3(0, 1, 0)), 290, 0.01);
        Setting first = new Setting();
        first.AddEntry(new Entry(new Address(TopFolder.system, "air", "decomposeParDict"), new EntryKey("numberOfSubdomains"), 8));
        Setting all = new Setting();
        all.AddSetting(first);
        all.AddEntry(new Entry(new Address(TopFolder.system, "air", "missingDict"), new EntryKey("a", "b"), "1"));

        // Each Entry.Modify returns a log line; a missing target file gives a FAILED line rather
        // than an exception.
        string[] logs = all.Entries.Select(e => e.Modify(air)).ToArray();

        Assert.StartsWith("REPLACED", logs[0]);
        // The integer 8 is stored as the text "8".
        Assert.Equal("8", air.FileContainers.Single(f => f.Address.FileName == "decomposeParDict").Foamonary.content["numberOfSubdomains"]);
        Assert.StartsWith("FAILED MODIFICATION", logs[1]);
        Assert.Contains("system/air/missingDict", logs[1]);
    }

    [Fact]
    public void ContainerComesBackFromJsonAndForeignTypesAreRefused()
    {
        DictionaryContainer fc = new DictionaryContainer(new Address(TopFolder.system, "air", "testDict"), Dictionary);
        // TypeNameHandling.Auto writes "$type" wherever the declared type differs from the actual
        // one, such as a Foamist stored in a Foamonary.
        string json = JsonConvert.SerializeObject(fc, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto });

        FileContainer back = Assert.IsType<DictionaryContainer>(Util.DeSerialize(json));

        Assert.True(back.Address.EqualTo(fc.Address));
        Assert.Equal(Print(fc.Foamonary), Print(back.Foamonary));

        // A foreign type, named alone or as a collection's element type.
        foreach (string type in new[] { "System.IO.FileInfo, System.IO.FileSystem",
            "System.Collections.Generic.List`1[[System.IO.FileInfo, System.Private.CoreLib]], System.Private.CoreLib" })
        {
            // The Foamist type name is swapped for a foreign type, either alone or as the element
            // type of a generic List. The NotEqual check below confirms the swap happened.
            string foreign = json.Replace("\"$type\":\"MetaFOAM.Foamist, MetaFOAM\"", $"\"$type\":\"{type}\"");
            Assert.NotEqual(json, foreign);
            Exception e = Assert.ThrowsAny<Exception>(() => Util.DeSerialize(foreign));
            // The refusal may arrive wrapped in another exception, so the inner message is checked
            // when present.
            Assert.Contains("is not allowed", (e.InnerException ?? e).Message);
        }
    }
}
