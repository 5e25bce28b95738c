/*
 * Turns an OpenFOAM case folder into typed file containers, parses and prints OpenFOAM dictionary
 * text, and runs installation and download helpers. ParseMultiRegionOFCase walks every file under
 * the case, sorts it by its 0/constant/system folder and its first line, and wraps it in a
 * container. Dictionary text is cleaned by CleanLinesForParsing and then built into a
 * Foamonary/Foamist tree by ParseOFDictionaryNew; PrintOFDictionaryNew writes such a tree back as
 * text. The Modify overloads edit the tree through dotted key paths, and DeSerialize rebuilds
 * containers from JSON. The WSL checks share a one-hour cache that ClearInstallationCache resets.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MetaFOAM
{
    /// <summary>
    /// Holds only static members, so the UMF cache fields and the HttpClient below are process-wide
    /// and shared by every caller.
    /// </summary>
    public class Util
    {
        /// <summary>
        /// One instance is shared by every DownLoadFile call rather than being created per
        /// download.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };

        // Cache for WSL installation checks to avoid expensive repeated operations
        private static bool? _cachedUMFInstalled = null;
        /// <summary>
        /// Holds the log text that goes with _cachedUMFInstalled; CheckUMFInstalledWSL always sets
        /// the two together and returns this text on a cache hit.
        /// </summary>
        private static string _cachedUMFLog = "";
        /// <summary>
        /// Starting at DateTime.MinValue makes IsCacheValid false until the first real check stores
        /// a time.
        /// </summary>
        private static DateTime _cacheTime = DateTime.MinValue;
        private static readonly TimeSpan CacheDuration = TimeSpan.FromHours(1); // Cache for 1 hour

        // Clear the installation cache (call this when user explicitly requests refresh)
        public static void ClearInstallationCache()
        {
            // Once the cached result has no value, the cache-hit test in CheckUMFInstalledWSL
            // fails, so the stale _cachedUMFLog is never returned even though it is not cleared.
            _cachedUMFInstalled = null;
            _cacheTime = DateTime.MinValue;
            // Also invalidates WslDistro's cache, which RunWSLCommand's distro lookup goes
            // through, so a refresh covers both.
            WslDistro.InvalidateCache();
        }

        // Check if cache is still valid
        private static bool IsCacheValid()
        {
            // Compares against local time; a result stored at 10:00 counts as valid until just
            // before 11:00.
            return DateTime.Now - _cacheTime < CacheDuration;
        }

        // Version marker to look for in log file
        private const string VersionMarker = "Version:";

        // Utility methods for parsing OpenFOAM dictionaries
        public static void ParseMultiRegionOFCase(string caseDirPath, out List<FileContainer> FCs, out List<string> ignoredFiles)
        {
            // Both output lists start empty; every file found under the case either ends up as a
            // container in FCs, is added to ignoredFiles, or is dropped without being recorded in
            // either list.
            FCs = new();
            ignoredFiles = new();
            // The last non-empty segment of the case path, e.g. "run1" for "C:\cases\run1\"
            // (RemoveEmptyEntries drops the empty piece after a trailing separator). It is used to
            // cut each file's directory down to a path relative to the case.
            string topDirOfPath = caseDirPath.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries).Last();
            List<string> filePaths = new();
            // Collects files from all subfolders, recursively.
            ListFilePaths(caseDirPath, ref filePaths);
            foreach (var filePath in filePaths)
            {
                string fileName = Path.GetFileName(filePath);
                string fileExtension = Path.GetExtension(filePath);
                string dir = Path.GetDirectoryName(filePath) ?? throw new Exception($"Directory of file '{filePath}' could not be obtained");
                // E.g. directory "C:\cases\run1\constant\air" gives "constant\air". A file
                // directly in the case folder gives "", so its first segment is empty and it lands
                // in ignoredFiles.
                string relativeDir = GetRelativeDirectory(dir, topDirOfPath, includeLast: false);
                string[] ds = relativeDir.Split(Path.DirectorySeparatorChar);
                string firstDirInRelativeDir = ds.First().Trim();
                TopFolder topFolder = TopFolder.undefined;
                // Only these three folder names are accepted; other time folders such as "100" and
                // any other top folder are ignored.
                if (firstDirInRelativeDir == "0") { topFolder = TopFolder.Zero; }
                else if (firstDirInRelativeDir == "constant") { topFolder = TopFolder.constant; }
                else if (firstDirInRelativeDir == "system") { topFolder = TopFolder.system; }
                // Any file outside 0, constant or system is recorded in ignoredFiles instead of
                // being parsed.
                if (topFolder == TopFolder.undefined)
                {
                    ignoredFiles.Add(filePath); // File not in a 0, constant, or system folder. Ignore it.
                }
                else
                {
                    string subFolder = string.Empty;
                    List<string> deeperFolderPath = ds.ToList();
                    // After this removal, "constant\air" leaves ["air"] and becomes the subFolder
                    // with an empty deeper path. "constant\air\polyMesh" leaves two levels, so
                    // subFolder stays empty and both levels stay in deeperFolderPath. A file
                    // directly in "constant" leaves none.
                    deeperFolderPath.RemoveAt(0); // Remove the 0, constant, or system folder
                    // Any single remaining level is used as the subFolder, whatever its name.
                    if (deeperFolderPath.Count == 1) // otherwise, not a region
                    {
                        subFolder = deeperFolderPath[0];
                        deeperFolderPath = new();
                    }
                    Address address = new(topFolder, subFolder, deeperFolderPath.ToArray(), fileName);
                    // Files ending in .foam and files named "log" are skipped without being added
                    // to ignoredFiles.
                    if (fileExtension != ".foam" && fileName != "log") // Ignore files where the lines wouldn't make sense to read or are internal
                    {
                        // STL files are checked before any text is read, because STLMesh takes the
                        // path itself.
                        if (fileExtension == ".stl")
                        {
                            // Treat STL files as lean mesh containers
                            STLMesh STL = new(filePath);
                            MeshContainer MC = new(address, STL);
                            FCs.Add(MC);
                            continue;
                        }

                        // Reads the whole file into memory; the kind of container is then chosen
                        // from the extension and the first line, in the order below.
                        var lines = File.ReadAllLines(filePath);
                        // Empty files are dropped and are not recorded in ignoredFiles.
                        if (lines.Length > 0) // Ignore empty files.
                        {
                            // The .batch extension wins over the first-line checks, so a .batch
                            // file whose first line is "(" still becomes a TextContainer.
                            if (fileExtension == ".batch")
                            {
                                TextContainer TC = new(address, lines);
                                FCs.Add(TC);
                            }
                            else if (lines[0].Trim() == "(")
                            {
                                // A List file
                                ListContainer LC = new(address, lines);
                                FCs.Add(LC);
                            }
                            else if (lines[0].Trim() == "#!/bin/sh")
                            {
                                // A script. Not read in yet (not used in current applications), but we keep track of the file
                                ScriptContainer SC = new(address, lines);
                                FCs.Add(SC);
                            }
                            else
                            {
                                // A text file becomes a dictionary only if some line, once
                                // trimmed, is exactly "FoamFile". A file matching none of these
                                // tests is dropped and not recorded anywhere.
                                bool isDic = false;
                                foreach (var line in lines)
                                {
                                    if (line.Trim() == "FoamFile")
                                    {
                                        isDic = true;
                                        break;
                                    }
                                }
                                if (isDic)
                                {
                                    // A Dictionary file
                                    DictionaryContainer DC = new(address, lines);
                                    FCs.Add(DC);
                                }
                            }
                        }
                    }
                    
                }
            }
        }

        /// <summary>
        /// Parse OpenFOAM dictionary lines using Foamonary/Foamist
        /// </summary>
        public static Foamonary ParseOFDictionaryNew(string[] lines)
        {
            // The root is the global context, and the tree hanging from it is what gets returned.
            Foamonary root = new Foamonary();

            // Stack to track hierarchical context
            Stack<Foamonary> contextStack = new Stack<Foamonary>();
            // The top of the stack is the node that receives the next entry; lines "{" and "("
            // push a new node, and "}" or ")" pop it. An extra closing line pops the root, after
            // which the next Peek throws InvalidOperationException.
            contextStack.Push(root); // Start at global context

            bool inMultilineComment = false;
            // Cleaning strips "//" comments, drops blank lines, expands one-line "{ ... }" blocks
            // and splits lines with several entries. Because blank lines are removed, lines[i - 1]
            // below is the previous non-blank line, which is where a block's key is taken from.
            lines = CleanLinesForParsing(lines);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                // Tabs become spaces so that the split on ' ' at the key-value step separates a
                // tab-indented key from its value.
                if (line.IndexOf('\t') >= 0)
                {
                    line = line.Replace('\t', ' '); // Replace tab characters with spaces
                }

                // Check for multiline comment start
                if (line.StartsWith("/*"))
                {
                    inMultilineComment = true;
                }

                // If inside a multiline comment, check for end of comment
                if (inMultilineComment)
                {
                    if (line.EndsWith("*/"))
                    {
                        inMultilineComment = false;
                    }
                    continue;
                }

                if (string.IsNullOrEmpty(line) || line.StartsWith("//"))
                {
                    continue;
                }

                // A "{" alone on a line opens a sub-dictionary whose key was written on the line
                // before it.
                if (line == "{")
                {
                    // Start of a sub-dictionary
                    Foamonary newDict = new Foamonary();
                    // Get the key before '{' from the previous line
                    if (i == 0)
                    {
                        throw new Exception("Dictionary started without key at line 1 of OpenFOAM file.");
                    }
                    Foamonary parentDict = contextStack.Peek();
                    // Foamist is tested before Foamonary because a Foamist also matches the
                    // Foamonary test, which would send list parents down the dictionary path.
                    if (parentDict is Foamist parentList)
                    {
                        // Inside a list, a "{" that follows "(" or "}" is an anonymous element.
                        // Otherwise the line before it was already stored as a plain list value by
                        // the key-value branch.
                        string previousLine = lines[i - 1].Trim();
                        // remove the number entry and add new-dict instead
                        if (previousLine == "(" || previousLine == "}")
                        {
                            // An anonymous element is added through the overload that takes -1 and
                            // no key.
                            parentList.AddFoamanary(newDict, -1);
                        }
                        else
                        {
                            // List entries are keyed by their index in text form, so the last one
                            // is Count - 1. E.g. a list holding "inlet" at index 2 followed by "{"
                            // removes "2" and adds the new dictionary under the key "inlet".
                            int lastEntry = parentList.Count() - 1;
                            var dictKey = parentList.GetValue(lastEntry);
                            parentList.Remove(lastEntry.ToString());
                            parentList.AddFoamanary(dictKey, newDict);
                        }
                        
                    }
                    else if (parentDict is Foamonary)
                    {
                        // In a dictionary the whole previous line, trimmed, becomes the key, e.g.
                        // "boundaryField".
                        string previousLine = lines[i - 1].Trim();
                        parentDict.AddFoamanary(previousLine, newDict);
                    }
                    // Later lines go into the new dictionary until the matching "}" or "};" pops
                    // it.
                    contextStack.Push(newDict);
                }
                else if (line == "}" || line == "};")
                {
                    // End of a sub-dictionary
                    contextStack.Pop();
                }
                else if (line == "(")
                {
                    // Start of a list
                    if (i == 0)
                    {
                        throw new Exception("List started without key at line 1 of OpenFOAM file.");
                    }
                    Foamist newList = new Foamist();
                    // Get the key before '(' from the previous line
                    Foamonary parentDict = contextStack.Peek();
                    if (parentDict is Foamist parentList)
                    {
                        // Inside a list, the previous line was stored as the last value, so it is
                        // removed and reused as the key of the nested list.
                        string lastKey = parentList.GetLastKey();
                        string val = (string)parentList.GetLastValue(); // it is guaranteed to be a string
                        parentList.Remove(lastKey);
                        parentList.AddFoamist(val, newList);
                    }
                    else if (parentDict is Foamonary)
                    {
                        string previousLine = lines[i - 1].Trim();
                        // In a dictionary the previous line is the list's name, e.g. "vertices"
                        // followed by "(".
                        parentDict.AddFoamist(previousLine, newList);
                    }
                    contextStack.Push(newList);
                }
                else if (line == ");" || line == ")")
                {
                    // End of a list
                    contextStack.Pop();
                }
                else
                {
                    // Parse as a key-value pair
                    var peekedCurrent = contextStack.Peek();
                    // Inside a list each line is stored whole as one value, e.g. "(0 0 1)",
                    // without splitting off a key.
                    if (peekedCurrent is Foamist listDic)
                    {
                        listDic.AddValue(line);
                    }
                    else if (peekedCurrent is Foamonary curDic)
                    {
                        // Splits only at the first space. E.g. "nu [0 2 -1 0 0 0 0] 1.5e-05;"
                        // gives key "nu" and value "[0 2 -1 0 0 0 0] 1.5e-05". A one-line entry
                        // such as "value uniform (0 0 0);" also arrives here, because only a bare
                        // "(" opens a list.
                        string[] keyValue = line.Split(new[] { ' ' }, 2);
                        if (keyValue.Length == 2)
                        {
                            string key = keyValue[0];
                            // Trim(';') strips semicolons from both ends, after the surrounding
                            // whitespace is removed.
                            string value = keyValue[1].Trim().Trim(';');
                            curDic.AddValue(key, value);
                        }
                        else
                        {
                            // A single token such as "laminar;" becomes key "laminar" with a
                            // one-space value, which the printer then writes as "laminar" plus
                            // five spaces and ";".
                            string key = line.Trim().Trim(';');
                            curDic.AddValue(key, " ");
                        }
                    }
                }
            }

            return root;
        }

        /// <summary>
        /// Writes the tree as OpenFOAM text into SB, indenting two spaces per level and recursing
        /// into nested nodes.
        /// </summary>
        public static void PrintOFDictionaryNew(Foamonary foamonary, int indentLevel, bool printAll, ref StringBuilder SB, bool inFoamist = true)
        {
            // inFoamist is recomputed from the node's own runtime type, so the value a caller
            // passes in does not change the output.
            inFoamist = foamonary.GetType() == typeof(Foamist);
            foreach (var kvp in foamonary.content)
            {
                // An entry whose key and value are both null ends the printing of this node, and
                // any later entries in it are skipped.
                if (kvp.Value == null && kvp.Key == null)
                {
                    return;
                }

                string key = kvp.Key;
                object value = kvp.Value;

                if (value is string stringValue)
                {
                    if (!inFoamist)
                    {
                        // Include directives are written without the closing semicolon, e.g.
                        // "#include    "initialConditions"".
                        if (key == "#include")
                        {
                            SB.Append(' ', indentLevel * 2).Append(key).Append("    ").AppendLine(stringValue);
                        }
                        else
                        {
                            // A dictionary entry is written as the key, four spaces, the value and
                            // ";".
                            SB.Append(' ', indentLevel * 2).Append(key).Append("    ").Append(stringValue).AppendLine(";");
                        }

                    }
                    else
                    {
                        // List items are written bare, since their keys are only indexes.
                        SB.Append(' ', indentLevel * 2).AppendLine(stringValue);
                    }
                }
                else
                {
                    // Any value that is not a string must be a Foamonary or a Foamist here; other
                    // types throw InvalidCastException at this cast.
                    Foamonary nested = (Foamonary)value;
                    bool isAList = value.GetType() == typeof(Foamist);
                    
                    if (!isAList)
                    {
                        // A nested dictionary with an integer key is an anonymous list element, so
                        // its index is not printed unless printAll is set.
                        if (!int.TryParse(key, out _))
                        {
                            SB.Append(' ', indentLevel * 2).AppendLine(key); // key has no values at the end of it
                        }
                        else if (printAll)
                        {
                            SB.Append(' ', indentLevel * 2).AppendLine(key); // key has no values at the end of it
                        }
                    }
                    else
                    {
                        // A list always gets its key line above it, even when that key is an
                        // index.
                        SB.Append(' ', indentLevel * 2).AppendLine(kvp.Key); // Key above list
                    }

                    if (!isAList)
                    {
                        SB.Append(' ', indentLevel * 2).AppendLine("{");
                    }
                    else
                    {
                        SB.Append(' ', indentLevel * 2).AppendLine("("); // The list's beginning
                    }
                    // Recurses one level deeper; the nested node decides for itself whether it is
                    // a list.
                    PrintOFDictionaryNew(nested, indentLevel + 1, printAll, ref SB, isAList);
                    if (!isAList)
                    {
                        SB.Append(' ', indentLevel * 2).AppendLine("}");
                    }
                    else if (!inFoamist)
                    {
                        SB.Append(' ', indentLevel * 2).AppendLine(");"); // End of a list
                    }
                    else
                    {
                        SB.Append(' ', indentLevel * 2).AppendLine(")"); // End of a vector
                    }
                }
            }
        }

        /// <summary>
        /// Validates that a user-supplied name (topology name or mix-clip ID) is a safe directory/file token.
        /// Allows alphanumeric characters, hyphens, and underscores only (no spaces, slashes, or dots).
        /// </summary>
        public static void ValidateIdentifier(string input)
        {
            // Null and empty strings are rejected before the pattern is tested.
            if (string.IsNullOrEmpty(input))
                throw new ArgumentException("Identifier cannot be null or empty.");
            // E.g. "region_1" and "mix-2" pass, while "a.b" or "a b" throws.
            if (!Regex.IsMatch(input, @"^[a-zA-Z0-9_-]+$"))
                throw new ArgumentException($"Invalid identifier '{input}'. Only alphanumeric characters, hyphens, and underscores are allowed.");
        }

        /// <summary>
        /// Validates that a path string contains only safe characters (no path traversal sequences, shell metacharacters, etc.).
        /// Allowed: alphanumeric, space, period, hyphen, underscore, forward-slash, backslash and colon.
        /// </summary>
        public static void ValidatePath(string path)
        {
            // Null and empty paths are rejected before the pattern is tested.
            if (string.IsNullOrEmpty(path))
                throw new ArgumentException("Path cannot be null or empty.");
            // The \s class admits any whitespace character, tabs and line breaks included, not
            // only spaces.
            if (!Regex.IsMatch(path, @"^[a-zA-Z0-9._\\/:\s-]+$"))
                throw new ArgumentException("Path contains invalid characters. Only alphanumeric, spaces, periods, hyphens, underscores, slashes, and colons are allowed.");
            // Additional check: no '..' sequences (path traversal)
            if (path.Contains(".."))
                throw new ArgumentException("Path traversal sequences ('..') are not allowed.");
        }

        /// <summary>
        /// The steps run in order, and Trim only removes characters from the ends. E.g. "Ux (0.5)"
        /// loses only its final ")", giving "Ux (0.5", then "Ux_(0.5" and finally "Ux_(0_5".
        /// </summary>
        public static string RemoveSpecialCharacters(string text)
        {
            // Remove the specified delimiters
            text = text.Trim('(', ')', '\\', '#', ',');

            // Replace whitespace with _
            text = text.Replace(" ", "_");

            // Replace periods with _
            text = text.Replace('.', '_');

            // Escape quotes with backslashes
            text = text.Replace("\"", "\\\"");

            // Replace colons with _
            text = text.Replace(':', '_');

            // Interior parentheses, backslashes, '#' and commas are kept as they are.
            return text;
        }

        // To generate C# code using verbatim strings
        public static string EscapeSpecialCharacters(string text)
        {
            // Escape quotes with backslashes
            text = text.Replace("\"", "\\\"");

            // Only double quotes are changed, e.g. a"b becomes a\"b.
            return text;
        }

        /// <summary>
        /// Inside a C# verbatim literal a quote is written as two quotes, so a"b becomes a""b.
        /// </summary>
        public static string EscapeVerbatimSpecialCharacters(string text)
        {
            // Escape quotes by doubling them
            text = text.Replace("\"", "\"\"");

            // Returns the text with every double quote doubled; nothing else is changed.
            return text;
        }

        /// <summary>
        /// Produces one logical entry per line for ParseOFDictionaryNew; the result may hold more
        /// or fewer lines than the input.
        /// </summary>
        public static string[] CleanLinesForParsing(string[] lines)
        {
            var finalLines = new List<string>(lines.Length);

            foreach (var lineStr in lines)
            {
                // Each line is trimmed first, and lines that are empty after trimming are dropped.
                var line = lineStr.AsSpan().Trim();
                if (line.IsEmpty) continue;

                // The cut is textual, so a "//" inside a quoted value also ends the line there.
                var commentIdx = line.IndexOf("//", StringComparison.Ordinal);
                if (commentIdx != -1)
                {
                    line = line.Slice(0, commentIdx).TrimEnd();
                    if (line.IsEmpty) continue;
                }

                // A whole block on one line is split out. E.g. "{ type zeroGradient; }" becomes
                // "{", " type zeroGradient; " and "}". The middle part keeps its spaces, which the
                // parser trims later. A lone "{" is only one character long and is passed through
                // unchanged below.
                if (line.Length >= 2 && line[0] == '{' && line[line.Length - 1] == '}')
                {
                    finalLines.Add("{");
                    AddWithSemicolonSplit(line.Slice(1, line.Length - 2), finalLines);
                    finalLines.Add("}");
                }
                else
                {
                    AddWithSemicolonSplit(line, finalLines);
                }
            }

            return finalLines.ToArray();
        }

        /// <summary>
        /// Splits a line at its semicolons only when it holds more than two non-empty parts;
        /// otherwise the line is added unchanged.
        /// </summary>
        private static void AddWithSemicolonSplit(ReadOnlySpan<char> span, List<string> finalLines)
        {
            // Counting semicolons first avoids slicing lines that cannot qualify.
            int semiCount = 0;
            for (int i = 0; i < span.Length; i++)
            {
                if (span[i] == ';') semiCount++;
            }

            // With fewer than two semicolons the line is a single entry and is added as is.
            if (semiCount >= 2)
            {
                // Counts the non-empty parts between semicolons. A trailing empty part after the
                // last ';' is not counted, and neither is the empty part in ";;".
                int foundFields = 0;
                var tempSpan = span;
                while (!tempSpan.IsEmpty)
                {
                    var sci = tempSpan.IndexOf(';');
                    if (sci == -1)
                    {
                        if (!tempSpan.IsEmpty) foundFields++;
                        break;
                    }
                    if (sci > 0) foundFields++;
                    tempSpan = tempSpan.Slice(sci + 1);
                }

                // E.g. "a 1; b 2;" counts two parts and stays one line, while "a 1; b 2; c 3;"
                // counts three and becomes "a 1", " b 2" and " c 3", with the semicolons dropped.
                if (foundFields > 2)
                {
                    tempSpan = span;
                    // The second pass follows the same rules as the counting pass, so it emits
                    // exactly foundFields lines.
                    while (!tempSpan.IsEmpty)
                    {
                        var sci = tempSpan.IndexOf(';');
                        if (sci == -1)
                        {
                            if (!tempSpan.IsEmpty) finalLines.Add(tempSpan.ToString());
                            break;
                        }
                        if (sci > 0) finalLines.Add(tempSpan.Slice(0, sci).ToString());
                        tempSpan = tempSpan.Slice(sci + 1);
                    }
                    return;
                }
            }

            // Lines that do not qualify are added unchanged, semicolons included.
            finalLines.Add(span.ToString());
        }


        /// <summary>
        /// Appends every file path at any depth to the existing list without clearing it; the order
        /// comes from Directory.GetFiles and is not sorted.
        /// </summary>
        public static void ListFilePaths(string dir, ref List<string> paths)
        {
            paths.AddRange(Directory.GetFiles(dir, "*", SearchOption.AllDirectories));
        }

        // Recursive function that extracts keys and values from a dictionary to store them in a list
        public static void ExtractKeyValues(Dictionary<string, object> dic, List<string> keys, List<string> values, string prefix)
        {
            // keys and values stay aligned index by index, because each key adds exactly one
            // value. E.g. {"a": {"b": "1"}} gives keys ["a", "a.b"] and values ["Dictionary",
            // "1"].
            foreach (var kvp in dic)
            {
                string fullKey = string.IsNullOrEmpty(prefix) ? kvp.Key : prefix + "." + kvp.Key;
                // The fullKey is built before this test, but an entry keyed "//" and all of its
                // children are skipped.
                if (kvp.Key == "//")
                {
                    continue;
                }
                keys.Add(fullKey);

                if (kvp.Value is Dictionary<string, object> innerDict)
                {
                    values.Add("Dictionary");
                    // Children are added straight after their parent's placeholder, with the
                    // parent's full key as prefix.
                    ExtractKeyValues(innerDict, keys, values, fullKey);
                }
                else
                {
                    values.Add(kvp.Value.ToString());
                }
            }
        }
        /// <summary>
        /// A Foamist also matches the Foamonary test, so lists get the "Dictionary" placeholder
        /// too, and their items appear under index keys such as "vertices.0". A null value is
        /// recorded as an empty string.
        /// </summary>
        public static void ExtractKeyValuesNew(Foamonary foamonary, List<string> keys, List<string> values, string prefix)
        {
            foreach (var kvp in foamonary.content)
            {
                string fullKey = string.IsNullOrEmpty(prefix) ? kvp.Key : prefix + "." + kvp.Key;
                if (kvp.Key == "//")
                {
                    continue;
                }
                keys.Add(fullKey);

                if (kvp.Value is Foamonary dict)
                {
                    values.Add("Dictionary");
                    ExtractKeyValuesNew(dict, keys, values, fullKey);
                }
                else
                {
                    values.Add(kvp.Value?.ToString() ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Returns "unknown" for a null or empty path and when no line contains the marker. The
        /// path is not checked for existence, so a missing file throws from File.ReadLines.
        /// </summary>
        public static string GetOFVersion(string filePath)
        {
            string ver = "unknown";

            if (string.IsNullOrEmpty(filePath))
                return ver;

            foreach (var line in File.ReadLines(filePath))
            {
                // The first line containing "Version:" wins, and the scan stops there.
                int markerIdx = line.IndexOf(VersionMarker, StringComparison.Ordinal);
                if (markerIdx != -1)
                {
                    // Takes the token after the marker up to the next whitespace. E.g. "  Version:
                    // 12  " gives "12"; a marker at the very end of a line gives an empty string
                    // rather than "unknown".
                    var afterMarker = line.AsSpan(markerIdx + VersionMarker.Length).TrimStart();
                    int end = 0;
                    while (end < afterMarker.Length && !char.IsWhiteSpace(afterMarker[end])) end++;
                    ver = afterMarker.Slice(0, end).ToString();
                    break;
                }
            }

            return ver;
        }

        /// <summary>
        /// Accepts exactly three numbers with optional parentheses, e.g. "(1 2.5 -3)" gives 1, 2.5
        /// and -3 and returns true.
        /// </summary>
        public static bool TryParseVector(string stringVec, out double x, out double y, out double z)
        {
            // All three outputs start at zero, but on failure the ones already parsed keep their
            // values, e.g. "(1 2)" returns false with x = 1 and y = 2.
            x = y = z = 0.0;
            if (string.IsNullOrWhiteSpace(stringVec))
                return false;

            var span = stringVec.AsSpan().Trim();
            int pos = 0;

            if (!NextDouble(span, ref pos, out x)) return false;
            if (!NextDouble(span, ref pos, out y)) return false;
            // Commas are not separators: "1,2,3" is read as one token, which fails to parse with
            // the invariant culture.
            if (!NextDouble(span, ref pos, out z)) return false;

            // Only closing parentheses and whitespace may follow the third number, so "(1 2 3 4)"
            // returns false.
            while (pos < span.Length && (char.IsWhiteSpace(span[pos]) || span[pos] == ')'))
                pos++;

            return pos == span.Length;
        }

        /// <summary>
        /// Skips whitespace and either parenthesis, then reads up to the next whitespace or
        /// parenthesis; "(1(2)3)" therefore yields three numbers.
        /// </summary>
        private static bool NextDouble(ReadOnlySpan<char> span, ref int pos, out double val)
        {
            while (pos < span.Length && (char.IsWhiteSpace(span[pos]) || span[pos] == '(' || span[pos] == ')'))
                pos++;
            if (pos >= span.Length)
            {
                val = 0;
                return false;
            }

            int start = pos;
            while (pos < span.Length && !char.IsWhiteSpace(span[pos]) && span[pos] != '(' && span[pos] != ')')
                pos++;

            // Invariant culture keeps "." as the decimal point whatever the machine's locale.
            return double.TryParse(span.Slice(start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture, out val);
        }

        /// <summary>
        /// The JSON must have a "Type" property; without it the call throws. An unrecognised type
        /// name returns null.
        /// </summary>
        public static FileContainer? DeSerialize(string FCJsonString)
        {
            string fcType = JObject.Parse(FCJsonString).GetValue("Type")!.ToString();
            // Auto type handling reads "$type" names where the declared type differs from the
            // actual one, and those names are resolved through MetaFoamSerializationBinder.
            JsonSerializerSettings settings = new()
            {
                TypeNameHandling = TypeNameHandling.Auto,
                SerializationBinder = new MetaFoamSerializationBinder()
            };
            FileContainer? FC = fcType switch
            {
                "ListContainer" => JsonConvert.DeserializeObject<ListContainer>(FCJsonString, settings),
                "DictionaryContainer" => JsonConvert.DeserializeObject<DictionaryContainer>(FCJsonString, settings),
                "TextContainer" => JsonConvert.DeserializeObject<TextContainer>(FCJsonString, settings),
                "ScriptContainer" => JsonConvert.DeserializeObject<ScriptContainer>(FCJsonString, settings),
                "MeshContainer" => JsonConvert.DeserializeObject<MeshContainer>(FCJsonString, settings),
                _ => null
            };

            if (FC != null)
            {
                // After deserialization the tree may still hold raw JObjects, so it is rebuilt
                // into typed Foamonary and Foamist nodes.
                var foam = DeserializeToFoamanary(FC.Foamonary);
                FC.Foamonary = foam;
            }

            return FC;
        }

        // Converts nested JObjects into dictionaries and JArrays into lists after deserialization
        public static Dictionary<string, object> DeserializeToDictionary(Dictionary<string, object> dict)
        {
            var result = new Dictionary<string, object>();
            foreach (var kvp in dict)
            {
                if (kvp.Value is JObject jObject)
                {
                    result[kvp.Key] = DeserializeToDictionary(jObject.ToObject<Dictionary<string, object>>()!);
                }
                else if (kvp.Value is JArray jArray)
                {
                    result[kvp.Key] = jArray.ToObject<List<object>>()!;
                }
                else
                {
                    result[kvp.Key] = kvp.Value;
                }
            }
            return result;
        }

        // Handles Foamonary and Foamist deserialization
        public static Foamonary DeserializeToFoamanary(Foamonary foamonary)
        {
            // The copy keeps the node's kind, so a Foamist is rebuilt as a Foamist.
            Foamonary newFoamonary = foamonary is Foamist ? new Foamist() : new Foamonary();
            foreach (var kvp in foamonary.content)
            {
                if (kvp.Value is Foamonary nestedMap)
                {
                    // Recursively process nested Foamonaries
                    newFoamonary.content[kvp.Key] = DeserializeToFoamanary(nestedMap);
                }
                else if (kvp.Value is JObject jObject)
                {
                    // Handle JObject, which may represent a serialized Foamist or Foamonary
                    string? typeString = jObject["$type"]?.ToString();
                    // A "$type" value containing "Foamist" selects the list type; anything else,
                    // including a missing "$type", becomes a plain Foamonary.
                    Type dictType = typeString != null && typeString.Contains("Foamist") ? typeof(Foamist) : typeof(Foamonary);
                    // The converted node is passed through this method again, so JObjects deeper
                    // inside it are resolved as well.
                    var deserializedNested = (Foamonary)jObject.ToObject(dictType)!;
                    newFoamonary.content[kvp.Key] = DeserializeToFoamanary(deserializedNested);
                }
                else if (kvp.Value is JArray jArray)
                {
                    // Preserve lists
                    newFoamonary.content[kvp.Key] = jArray.ToObject<List<object>>()!;
                }
                else
                {
                    // Copy primitive values as-is
                    newFoamonary.content[kvp.Key] = kvp.Value;
                }
            }
            return newFoamonary;
        }

        /// <summary>
        /// Walks a dotted key such as "boundaryField.inlet.value" through the tree and writes val
        /// at the last segment. log reports the outcome: failures are reported there and leave the
        /// tree unchanged, while wrong argument types throw.
        /// </summary>
        public static void Modify(FileContainer FC, string key, object val, bool addToLast, out string log)
        {
            int valType = 0;
            
            // Foamist is tested before Foamonary because a Foamist also matches the Foamonary
            // test.
            if (val is string) { valType = 0; }
            else if (val is Foamist) { valType = 2; }
            else if (val is Foamonary) { valType = 1; }
            else
            {
                throw new Exception($"Value of key '{key}' for modification can only by a string, a Foamist, or a Foamonary.");
            }

            // Appending is only defined for subtrees, so a string value is refused before anything
            // is touched.
            if (addToLast && valType == 0)
            {
                throw new Exception($"Cannot 'AddToLast' a value that is a string. Key is '{key}', value is '{val}'");
            }

            // Assigned only after the argument checks, since those throw instead of returning a
            // log.
            log = string.Empty;
            string[] keys = key.Split('.');
            Foamonary currentFoamonary = FC.Foamonary;
            for (int i = 0; i < keys.Length; i++)
            {
                string k = keys[i];
                // An empty segment, from "a..b" or a trailing ".", stops the walk with a failure
                // log.
                if (k == "")
                {
                    log = $"FAILED MODIFICATION: Empty subkey given to modify Entry in FileContainer {FC.Address}";
                    return;
                }
                if (i == keys.Length - 1) // Last key, apply modification
                {
                    if (addToLast)
                    {
                        // In append mode the last segment names the collection itself, and the new
                        // entry is keyed by its current count, e.g. a list with 3 entries gets key
                        // "3".
                        currentFoamonary = currentFoamonary.GetFoamonary(k);
                        string number = currentFoamonary.Count().ToString();
                        if (valType == 1)
                        {
                            currentFoamonary.AddFoamanary(number, (Foamonary)val);
                        }
                        else if (valType == 2)
                        {
                            currentFoamonary.AddFoamist(number, (Foamist)val);
                        }

                        log = $"ADDED TO LAST the entry in collection '{key}' in File '{FC.Address}'";
                    }
                    else
                    {
                        // The same Add call is made whether or not the key exists; only the log
                        // text differs.
                        if (currentFoamonary.ContainsKey(k))
                        {
                            if (valType == 0)
                            {
                                currentFoamonary.AddValue(k, (string)val);
                            }
                            else if (valType == 1)
                            {
                                currentFoamonary.AddFoamanary(k, (Foamonary)val);
                            }
                            else if (valType == 2)
                            {
                                currentFoamonary.AddFoamist(k, (Foamist)val);
                            }
                            log = $"REPLACED entry with '{key}' in File '{FC.Address}'";
                        }
                        else
                        {
                            if (valType == 0)
                            {
                                currentFoamonary.AddValue(k, (string)val);
                            }
                            else if (valType == 1)
                            {
                                currentFoamonary.AddFoamanary(k, (Foamonary)val);
                            }
                            else if (valType == 2)
                            {
                                currentFoamonary.AddFoamist(k, (Foamist)val);
                            }
                            log = $"ADDED entry with '{key}' in File '{FC.Address}'";
                        }
                        
                    }
                    
                    return;
                }
                // Navigate to the next dictionary level
                if (currentFoamonary.TryGetValue(k, out var nextLevel))
                {
                    // Both branches step into the child; only a plain string value stops the walk.
                    if (nextLevel is Foamist list)
                    {
                        currentFoamonary = list;
                    }
                    else if (nextLevel is Foamonary dict)
                    {
                        currentFoamonary = dict;
                    }
                    else
                    {
                        log = $"FAILED MODIFICATION: Subkey '{k}' not found in FileContainer {FC.Address}";
                        return;
                    }
                }
                else
                {
                    // A missing intermediate key fails without creating it; only the final segment
                    // may be new.
                    log = $"FAILED MODIFICATION: Subkey '{k}' was not found in FileContainer {FC.Address}";
                    return;
                }
            }
        }

        /// <summary>
        /// Walks the same dotted path as the general overload but always writes a string; lists are
        /// entered too, since a Foamist matches the Foamonary test.
        /// </summary>
        public static void Modify(FileContainer FC, string key, string value, out string log)
        {
            log = string.Empty;
            string[] keys = key.Split('.');
            Foamonary currentFoamonary = FC.Foamonary;
            for (int i = 0; i < keys.Length; i++)
            {
                string k = keys[i];
                if (k == "")
                {
                    log = $"MODIFICATION FAILED: Empty subkey given to Entry for FileContainer {FC.Address}";
                    return;
                }
                if (i == keys.Length - 1) // Last key, apply modification
                {
                    // Both branches make the same call; only the log text says whether the key was
                    // already there.
                    if (currentFoamonary.ContainsKey(k))
                    {
                        currentFoamonary.AddValue(k, value);
                        log = $"REPLACED entry with '{key}' in File '{FC.Address}'";
                    }
                    else
                    {
                        currentFoamonary.AddValue(k, value);
                        log = $"ADDED entry with '{key}' in File '{FC.Address}'";
                    }
                    return;
                }

                // Navigate to the next dictionary level
                if (currentFoamonary.TryGetValue(k, out var nextLevel))
                {
                    if (nextLevel is Foamonary dict)
                    {
                        currentFoamonary = dict;
                    }
                    else
                    {
                        log = $"MODIFICATION FAILED: Subkey '{k}' not found in FileContainer {FC.Address}";
                        return;
                    }
                }
                else
                {
                    log = $"MODIFICATION FAILED: Subkey '{k}' was not found in FileContainer {FC.Address}";
                    return;
                }
            }
        }

        /// <summary>
        /// Same walk as the string overload, but it places a whole subtree at the final segment.
        /// </summary>
        public static void Modify(FileContainer FC, string key, Foamonary value, out string log)
        {
            log = string.Empty;
            string[] keys = key.Split('.');
            Foamonary currentFoamonary = FC.Foamonary;
            for (int i = 0; i < keys.Length; i++)
            {
                string k = keys[i];
                if (k == "")
                {
                    log = $"MODIFICATION FAILED: Empty subkey given to Entry for FileContainer {FC.Address}";
                    return;
                }
                if (i == keys.Length - 1) // Last key, apply modification
                {
                    // Both branches make the same call; only the log text says whether the key was
                    // already there.
                    if (currentFoamonary.ContainsKey(k))
                    {
                        currentFoamonary.AddFoamanary(k, value);
                        log = $"REPLACED entry with '{key}' in File '{FC.Address}'";
                    }
                    else
                    {
                        currentFoamonary.AddFoamanary(k, value);
                        log = $"ADDED entry with '{key}' in File '{FC.Address}'";
                    }
                    return;
                }

                // Navigate to the next dictionary level
                if (currentFoamonary.TryGetValue(k, out var nextLevel))
                {
                    if (nextLevel is Foamonary dict)
                    {
                        currentFoamonary = dict;
                    }
                    else
                    {
                        log = $"MODIFICATION FAILED: Subkey '{k}' not found in FileContainer {FC.Address}";
                        return;
                    }
                }
                else
                {
                    log = $"MODIFICATION FAILED: Subkey '{k}' was not found in FileContainer {FC.Address}";
                    return;
                }
            }
        }

        // Utility function to clear case directory
        public static void ClearDirectory(string directory)
        {
            // A missing folder is a no-op; otherwise the folder itself is kept and only its
            // contents are removed.
            if (!Directory.Exists(directory))
                return;

            foreach (var file in Directory.GetFiles(directory))
            {
                TryDeleteFile(file);
            }

            foreach (var subDir in Directory.GetDirectories(directory))
            {
                // Children are emptied file by file first, so the retry logic covers each file
                // before the folder itself is removed.
                ClearDirectory(subDir); // Recursive delete
                TryDeleteDirectory(subDir);
            }
        }

        /// <summary>
        /// Makes up to three attempts with 100 ms pauses; after the third failure it gives up
        /// quietly and throws nothing. Exceptions other than these two types still propagate.
        /// </summary>
        private static void TryDeleteFile(string filePath)
        {
            for (int attempts = 0; attempts < 3; attempts++)
            {
                try
                {
                    if (File.Exists(filePath))
                    {
                        // Reset read-only if needed
                        File.SetAttributes(filePath, FileAttributes.Normal);
                        File.Delete(filePath);
                    }
                    // Reached on success or when the file is already gone, ending the retries.
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(100); // Wait before retrying
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Same retry rule as TryDeleteFile: three attempts, 100 ms apart, silent on final failure.
        /// </summary>
        private static void TryDeleteDirectory(string directoryPath)
        {
            for (int attempts = 0; attempts < 3; attempts++)
            {
                try
                {
                    if (Directory.Exists(directoryPath))
                    {
                        Directory.Delete(directoryPath, true);
                    }
                    break;
                }
                catch (IOException)
                {
                    Thread.Sleep(100);
                }
                catch (UnauthorizedAccessException)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Linear search in list order; with duplicate addresses the first match is returned.
        /// </summary>
        public static bool TryGetFileContainer(List<FileContainer> FCs, Address toFind, out FileContainer? FC)
        {
            foreach (var fileCont in FCs)
            {
                if (fileCont.Address.EqualTo(toFind))
                {
                    FC = fileCont;
                    return true;
                }
            }
            FC = null;
            return false;
        }

        /// <summary>
        /// Scans path segments from the right for an exact, case-sensitive match. E.g.
        /// "C:\cases\run1\constant\air" with "run1" gives "constant\air", or "run1\constant\air"
        /// with includeLast. A match on the final segment gives "", and no match returns totalPath
        /// unchanged.
        /// </summary>
        public static string GetRelativeDirectory(string totalPath, string lastPath, bool includeLast)
        {
            int index = totalPath.Length;
            while (index > 0)
            {
                // Splits only on the platform's separator, so "/" in a Windows path is not treated
                // as a boundary.
                int lastSlash = totalPath.LastIndexOf(Path.DirectorySeparatorChar, index - 1);
                int startOfSegment = lastSlash + 1;
                int length = index - startOfSegment;

                if (totalPath.Substring(startOfSegment, length) == lastPath)
                {
                    if (includeLast)
                    {
                        return totalPath[startOfSegment..];
                    }
                    
                    // index is the end of the matched segment, so the separator after it is
                    // skipped.
                    int start = index + 1; // Move past the found segment
                    return start < totalPath.Length ? totalPath[start..] : string.Empty;
                }
                index = lastSlash; // Move to the previous segment
                // A lastSlash of -1 means the first segment has just been checked; 0 means the
                // path started with a separator.
                if (index <= 0) break;
            }
            // If not found, return the original string
            return totalPath;
        }

        /// <summary>
        /// Runs the UMF build script through a login shell and blocks until it finishes. The result
        /// is only written to the console; nothing is thrown or returned on failure.
        /// </summary>
        public static void InstallUMF()
        {
            // UMF compilation through the BlueCFD MSYS2 login shell.
            string command = UmfInstallCommandBuilder.BuildBlueCfdInstallScript(60);
            // Without this shell there is nothing to run, so the method reports the problem and
            // returns.
            string bashExe = BlueCfdConfig.Msys2BashExe;
            if (!File.Exists(bashExe))
            {
                Console.WriteLine($"BlueCFD MSYS2 bash not found at '{bashExe}'. Install BlueCFD-Core 2024 first.");
                return;
            }

            var psi = new ProcessStartInfo
            {
                FileName = bashExe,
                UseShellExecute = false,
                CreateNoWindow = false
            };
            // MSYSTEM selects the MINGW64 environment for the login shell, and CHERE_INVOKING=1
            // keeps it in the current directory instead of switching to home.
            psi.EnvironmentVariables["MSYSTEM"] = "MINGW64";
            psi.EnvironmentVariables["CHERE_INVOKING"] = "1";
            // ArgumentList passes the whole script as a single argument, so it needs no extra
            // quoting.
            psi.ArgumentList.Add("-l");
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);

            try
            {
                using var process = Process.Start(psi);
                // Output is not redirected and a window is shown, so the build's progress appears
                // there while this call waits.
                process?.WaitForExit();
                // -1 stands for a process that could not be started.
                int exitCode = process?.ExitCode ?? -1;
                Console.WriteLine($"UMF (BlueCFD) compile finished with exit code: {exitCode}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"UMF (BlueCFD) compile failed to launch: {ex.Message}");
            }
        }

        /// <summary>
        /// Blocks until the file is fully written. Argument problems throw ArgumentException before
        /// the try block and are not wrapped; everything else is rethrown as an Exception carrying
        /// the URL and path.
        /// </summary>
        public static void DownLoadFile(string URL, string FilePath)
        {
            if (string.IsNullOrWhiteSpace(URL))
                throw new ArgumentException("URL cannot be null or empty.", nameof(URL));
            if (string.IsNullOrWhiteSpace(FilePath))
                throw new ArgumentException("File path cannot be null or empty.", nameof(FilePath));

            // Security: Validate URI scheme to prevent insecure download
            if (!Uri.TryCreate(URL, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                throw new ArgumentException("Insecure download blocked. Only HTTPS URLs are allowed for security reasons.", nameof(URL));
            }

            try
            {
                string? directory = Path.GetDirectoryName(FilePath);
                // A bare file name has no directory part, so nothing is created for it.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Running the async work on the thread pool and waiting on it lets this method
                // stay synchronous without blocking on a captured synchronization context.
                Task.Run(async () =>
                {
                    // Reading headers first lets the body be streamed to disk instead of buffered
                    // in memory.
                    using var response = await HttpClient.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    // A non-success status throws HttpRequestException before the file is opened.
                    response.EnsureSuccessStatusCode();

                    // FileMode.Create overwrites any existing file at FilePath.
                    using var fs = new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);
                    await response.Content.CopyToAsync(fs).ConfigureAwait(false);
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                throw new Exception($"Failed to download file from '{URL}' to '{FilePath}': {ex.Message}", ex);
            }
        }

        public static bool CheckOF12InstalledWSL(out string log)
        {
            log = "";
            // Echoes a marker so the answer depends only on stdout. An empty result or the error
            // text from RunWSLCommand counts as not installed, and this check is not cached.
            string output = RunWSLCommand("if [ -d \"/opt/openfoam12\" ]; then echo \"YES_OF12\"; else echo \"NO_OF12\"; fi");
            if (output.Contains("YES_OF12"))
            {
                log = "OpenFOAM 12 directory found in WSL (/opt/openfoam12).";
                return true;
            }
            else
            {
                log = "OpenFOAM 12 directory NOT found in WSL (/opt/openfoam12).";
                return false;
            }
        }

        public static bool CheckUMFInstalledWSL(out string log)
        {
            // Check cache first
            if (IsCacheValid() && _cachedUMFInstalled.HasValue)
            {
                log = _cachedUMFLog;
                return _cachedUMFInstalled.Value;
            }

            StringBuilder sb = new StringBuilder();

            // Check dir in $HOME only
            string dirOutput = RunWSLCommand("if [ -d \"$HOME/urbanMicroclimateFoam\" ]; then echo \"YES_DIR\"; else echo \"NO_DIR\"; fi");
            // The directory check runs first; if it fails, the binary lookup is skipped and the
            // negative result is cached at once.
            if (dirOutput.Contains("YES_DIR"))
                sb.AppendLine("urbanMicroclimateFoam directory found in $HOME.");
            else
            {
                sb.AppendLine("urbanMicroclimateFoam directory NOT found in $HOME.");
                log = sb.ToString();
                _cachedUMFLog = log;
                _cachedUMFInstalled = false;
                _cacheTime = DateTime.Now;
                return false;
            }

            // Check binary in PATH and print path (so we can see which one was resolved)
            string pathOutput = RunWSLCommand("source /opt/openfoam12/etc/bashrc 2>/dev/null && which urbanMicroclimateFoam 2>/dev/null").Trim();
            // Only an absolute path counts as found, so the error text "ERROR_RUNNING_WSL_CMD" is
            // treated as missing.
            bool found = !string.IsNullOrEmpty(pathOutput) && pathOutput.StartsWith("/");
            if (found)
                sb.AppendLine($"  [OK] urbanMicroclimateFoam found: {pathOutput}");
            else
                sb.AppendLine("  [MISSING] urbanMicroclimateFoam not found in PATH.");

            log = sb.ToString();

            // Update cache
            _cachedUMFLog = log;
            _cachedUMFInstalled = found;
            _cacheTime = DateTime.Now;

            return found;
        }

        // Helper method to run WSL commands (wsl.exe)
        private static string RunWSLCommand(string command)
        {
            try
            {
                ProcessStartInfo psi = new()
                {
                    FileName = "wsl",
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                // An unresolved distro returns an empty string, which every caller reads as a
                // negative answer.
                var resolvedDistro = WslDistro.Resolve("Ubuntu-20.04");
                if (resolvedDistro == null)
                {
                    return string.Empty;
                }
                // Builds "wsl -d <distro> -- bash -c <command>", with the command passed as one
                // argument.
                psi.ArgumentList.Add("-d");
                psi.ArgumentList.Add(resolvedDistro);
                psi.ArgumentList.Add("--");
                psi.ArgumentList.Add("bash");
                psi.ArgumentList.Add("-c");
                psi.ArgumentList.Add(command);

                using var process = Process.Start(psi)!;
                // Only stdout is returned; stderr is redirected but not read, and the exit code is
                // not checked.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
            catch (Exception)
            {
                // Any failure to launch becomes this fixed text, which contains none of the
                // markers the callers look for.
                return "ERROR_RUNNING_WSL_CMD";
            }
        }
    }
}
