/*
 * Tests small helpers: clamping of numerics levels, OBJ writing, identifier and path validation,
 * text escaping and vector parsing, relative directory extraction, reading the OpenFOAM version
 * from a log, clearing folders, and flattening JSON-derived dictionaries.
 */
using MetaFOAM;
using Newtonsoft.Json.Linq;

namespace MetaFOAM.Tests;

public class HelperTests
{
    [Fact]
    public void NumericsLevelsAreClampedToOneThroughFive()
    {
        // Levels outside 1–5 are clamped: -3 gives 1 and 42 gives 5.
        Assert.Equal(1, NumericsProfile.ForLevel(-3).Level);
        Assert.Equal("bounded Gauss linearUpwindV grad(U)", NumericsProfile.ForLevel(1).DivU);
        Assert.Equal(5, NumericsProfile.ForLevel(42).Level);
        NumericsProfile standard = NumericsProfile.ForLevel(4);
        Assert.Equal("0.6", standard.EquationRelaxationText);
        Assert.Equal(2, standard.NonOrthogonalCorrectors);
    }

    [Fact]
    public void ObjMeshIsWrittenWithOneBasedFacesAndRefusesLargerPolygons()
    {
        string path = Path.Combine(TestCases.NewTempDir(), "surface.obj");
        // The mesh is built with a 0.5 coordinate to check number formatting.
        OBJMesh mesh = new OBJMesh(new List<double[]> { new[] { 0, 0, 0.5 }, new[] { 1.0, 0, 0 }, new[] { 0, 1.0, 0 } }, new List<int[]> { new[] { 0, 1, 2 } });

        mesh.Write(path);

        // Face indices are written one-based, and whole doubles print without decimals, so 1.0
        // becomes "1" while 0.5 stays "0.5".
        Assert.Equal(new[] { "v 0 0 0.5", "v 1 0 0", "v 0 1 0", "f 1 2 3" }, File.ReadAllLines(path));
        // A five-index face makes Write throw, while the triangle above is written.
        mesh.Faces.Add(new[] { 0, 1, 2, 0, 1 });
        Assert.Throws<Exception>(() => mesh.Write(path));
    }

    [Fact]
    public void ValidatorsRejectUnsafeNamesAndPaths()
    {
        // Letters, digits, underscores and hyphens pass; a slash or an empty name throws.
        Util.ValidateIdentifier("run_01-a");
        Assert.Throws<ArgumentException>(() => Util.ValidateIdentifier("run/01"));
        Assert.Throws<ArgumentException>(() => Util.ValidateIdentifier(""));
        // A drive letter, spaces and both separator kinds pass; a ".." segment or a semicolon
        // throws.
        Util.ValidatePath(@"C:\cases\run 1/terrain.obj");
        Assert.Throws<ArgumentException>(() => Util.ValidatePath("cases/../secret"));
        Assert.Throws<ArgumentException>(() => Util.ValidatePath("a;rm -rf"));
        // A plain http URL is refused with an ArgumentException.
        Assert.Throws<ArgumentException>(() => Util.DownLoadFile("http://example.invalid/file", Path.Combine(TestCases.NewTempDir(), "f")));
    }

    [Fact]
    public void TextHelpersEscapeAndParse()
    {
        // Parentheses are dropped, and the space and dot become underscores.
        Assert.Equal("my_case_v1", Util.RemoveSpecialCharacters("(my case.v1)"));
        Assert.Equal("say \\\"hi\\\"", Util.EscapeSpecialCharacters("say \"hi\""));
        Assert.Equal("say \"\"hi\"\"", Util.EscapeVerbatimSpecialCharacters("say \"hi\""));
        // Exactly three numbers are required, and exponent notation is accepted: -3e1 parses to
        // -30.
        Assert.True(Util.TryParseVector("(1 2.5 -3e1)", out double x, out double y, out double z));
        Assert.Equal((1, 2.5, -30), (x, y, z));
        Assert.False(Util.TryParseVector("(1 2)", out _, out _, out _));
        Assert.False(Util.TryParseVector("(1 2 3 4)", out _, out _, out _));
        char s = Path.DirectorySeparatorChar;
        // Returns the part after the named folder. With includeLast true the folder name itself is
        // kept, and a path that does not contain the folder comes back unchanged.
        Assert.Equal($"0{s}air", Util.GetRelativeDirectory($"{s}runs{s}CASE{s}0{s}air", "CASE", includeLast: false));
        Assert.Equal($"CASE{s}0", Util.GetRelativeDirectory($"{s}runs{s}CASE{s}0", "CASE", includeLast: true));
        Assert.Equal("unrelated", Util.GetRelativeDirectory("unrelated", "CASE", includeLast: false));
    }

    [Fact]
    public void FileHelpersReadVersionsAndClearFolders()
    {
        string dir = TestCases.NewTempDir();
        string log = Path.Combine(dir, "log.blockMesh");
        File.WriteAllLines(log, new[] { "Build  : 12-abc", "Version: 12 extra", "Exec   : blockMesh" });
        // The version is the first token after "Version:"; an empty path gives "unknown".
        Assert.Equal("12", Util.GetOFVersion(log));
        Assert.Equal("unknown", Util.GetOFVersion(""));

        Directory.CreateDirectory(Path.Combine(dir, "sub", "deeper"));
        File.WriteAllText(Path.Combine(dir, "sub", "deeper", "f.txt"), "x");
        // Nested files and folders are removed, but the folder itself remains.
        Util.ClearDirectory(dir);
        Assert.Empty(Directory.GetFileSystemEntries(dir));
    }

    [Fact]
    public void DictionaryHelpersFlattenAndConvertJson()
    {
        Dictionary<string, object> raw = new() { ["a"] = JObject.Parse("{\"b\": {\"c\": 1}}"), ["l"] = JArray.Parse("[1, 2]"), ["s"] = "x" };

        // JObject values become dictionaries and JArray values become List<object>; plain values
        // stay as they are.
        Dictionary<string, object> dict = Util.DeserializeToDictionary(raw);
        List<string> keys = new(), values = new();
        Util.ExtractKeyValues(dict, keys, values, "root");

        Assert.IsType<List<object>>(dict["l"]);
        // Each nested dictionary gets its own key besides its leaves. The value for "root.l" is
        // not compared.
        Assert.Equal(new[] { "root.a", "root.a.b", "root.a.b.c", "root.l", "root.s" }, keys);
        Assert.Equal(new[] { "Dictionary", "Dictionary", "1", "x" }, new[] { values[0], values[1], values[2], values[4] });
    }
}
