/*
 * Builds a multi-region OpenFOAM case with air, vegetation and building regions and an optional
 * terrain region, then turns it into shell command sequences for meshing and simulation and runs
 * them. The constructor is the whole setup pipeline. It adds controlDict and surfaceFeaturesDict
 * entries to the shared Setting and sizes the refinement and domain boxes from the region meshes.
 * It then merges each region's settings and file containers, rewrites template dictionary keys and
 * syntax, applies every setting entry, and writes temperature, humidity and decomposition values.
 * ModLogs collects the text returned by each entry modification. GetMeshingSteps and
 * GetSimulationSteps build numbered OpenFoamStep lists that RunSteps hands to an IOpenFoamEngine,
 * and the terrain OBJ written during headless meshing is cut down to a single patch by
 * ExtractPatch and WritePatchFile.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.IO;

namespace MetaFOAM
{
    /// <summary>
    /// Core class for OutdoorPlus cases in OpenFOAM, handling air, vegetation, and building regions.
    /// </summary>
    public class OutdoorPlusCaseCore : Case, IRunnableCase
    {
        /// <summary>
        /// Total mesh combining vegetation and building meshes for the domain.
        /// </summary>
        public STLMesh TotalMesh { get; set; } = new STLMesh();

        /// <summary>
        /// Logs for all modifications applied during case initialization.
        /// </summary>
        public StringBuilder ModLogs { get; set; } = new StringBuilder();

        /// <summary>
        /// Air region configuration.
        /// </summary>
        public AirRegion AirRegion { get; }

        /// <summary>
        /// Vegetation region configuration.
        /// </summary>
        public VegetationRegion VegetationRegion { get; }

        /// <summary>
        /// Building region configuration.
        /// </summary>
        public BuildingRegion BuildingRegion { get; }

        /// <summary>
        /// Optional solid region. When null, every terrain branch below is skipped: the controlDict
        /// solid list, solver map and function objects, settings, file containers, temperature
        /// entries, decomposition entries and meshing steps.
        /// </summary>
        public TerrainRegion? TerrainRegion { get; }

        /// <summary>
        /// The domain box extents.
        /// </summary>
        public OrientedBox Domain { get; set; }

        /// <summary>
        /// The refinement box extents.
        /// </summary>
        public OrientedBox Refinement { get; set; }

        /// <summary>
        /// Setup runs in a fixed order, and the later steps depend on the earlier ones. Control
        /// entries are added first. ProcessingGeometry then sets Domain, Refinement and TotalMesh.
        /// The regions process their entries and contribute settings and containers. The templates
        /// are migrated and list files cleared before all entries are applied. Temperature,
        /// humidity and subdomain counts are written last. domainBoxParas must hold at least six
        /// values (indices 0 to 5), or ProcessingGeometry throws IndexOutOfRangeException.
        /// </summary>
        public OutdoorPlusCaseCore(string caseName, string workDir, double[] domainBoxParas, AirRegion airReg, 
            VegetationRegion vegReg, BuildingRegion solidReg, Setting setting, TerrainRegion? terrainReg = null) : base(caseName, workDir)
        {
            this.AirRegion = airReg;
            this.VegetationRegion = vegReg;
            this.BuildingRegion = solidReg;
            this.TerrainRegion = terrainReg;

            ModLogs = new StringBuilder();
            
            // Initialize case-wide control settings.
            string surfaces = $"(\"{this.VegetationRegion.Name}.stl\" \"{this.BuildingRegion.Name}.stl\" )";
            // surfaceFeatures receives the vegetation and building STL names, for example
            // "(\"trees.stl\" \"buildings.stl\" )" for regions named trees and buildings. Terrain
            // is not listed here.
            setting.AddEntry(new Entry(new Address(TopFolder.system, "surfaceFeaturesDict"), new EntryKey("surfaces"), surfaces, false));
            // The regions, regionSolvers and functions values are built from the region names at
            // this point, so they include the terrain region only if one was passed in.
            setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("regions"), BuildControlDictRegions(), false));
            setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("regionSolvers"), BuildControlDictRegionSolvers(), false));
            setting.AddEntry(new Entry(new Address(TopFolder.system, "controlDict"), new EntryKey("functions"), BuildControlDictFunctions(), false));

            // Process domain geometry (refinement and domain boxes).
            ProcessingGeometry(domainBoxParas);

            // Add air entries
            this.AirRegion.ProcessEntries(this);
            // Each region's Setting is merged only after that region's ProcessEntries has received
            // this case. By then ProcessingGeometry has already filled Domain, Refinement and
            // TotalMesh, and it has written the topoSetDict outside point straight into AirRegion.
            setting.AddSetting(this.AirRegion.Setting);

            // Add vegetation entries
            this.VegetationRegion.ProcessEntries(this);
            setting.AddSetting(this.VegetationRegion.Setting);

            // Add building entries
            this.BuildingRegion.ProcessEntries(this);
            setting.AddSetting(this.BuildingRegion.Setting);

            // Terrain settings are merged after the building settings, so they come later in
            // setting.Entries and are applied after them in the modify loop.
            if (this.TerrainRegion != null)
            {
                this.TerrainRegion.ProcessEntries(this);
                setting.AddSetting(this.TerrainRegion.Setting);
            }

            // Add file containers
            FileContainers.AddRange(this.AirRegion.FileContainers);
            // Region containers are copied into the case before the migration, so
            // ApplyOpenFoam12TemplateMigration sees and rewrites all of them.
            FileContainers.AddRange(this.VegetationRegion.FileContainers);
            FileContainers.AddRange(this.BuildingRegion.FileContainers);

            if (this.TerrainRegion != null)
            {
                FileContainers.AddRange(this.TerrainRegion.FileContainers);
            }

            // The rewrite runs on the containers gathered so far. Values written later by the
            // setting entries, by AssignTemperatureAndHumidity and by PostModification do not pass
            // through it.
            ApplyOpenFoam12TemplateMigration();

            foreach (var f in GetListContainers())
            {
                // Every list container gathered so far is emptied before the setting entries are
                // applied.
                f.Clear(); // clean list files
            }

            // Modify entries
            foreach (var e in setting.Entries)
            {
                // Entries are applied in the order they were added: control entries first, then
                // air, vegetation, building and terrain entries. The string returned by each
                // Modify becomes one line of ModLogs.
                ModLogs.AppendLine(e.Modify(this));
            }

            // The building temperature update runs after all setting entries, so it works on the
            // case as those entries left it.
            this.BuildingRegion.UpdateBuildTemp(this);

            // This throws if 0/air/Tambient, 0/air/wambient or 0/buildings/T_room.dat is missing,
            // so construction fails without those templates.
            AssignTemperatureAndHumidity();

            // Decomposition runs last. It throws if system/decomposeParDict or its
            // numberOfSubdomains key is absent.
            PostModification();
        }

        public override string GetRegionDirectoryPath()
        {
            // The result is a fixed relative path. It does not depend on the case name or the
            // working directory given to the constructor.
            return "Example_campus_terrain_01/CASE";
        }

        /// <summary>
        /// Groups region names by kind: air under fluid, the building and optional terrain under
        /// solid, and the vegetation region under its own vegetation key.
        /// </summary>
        private Foamonary BuildControlDictRegions()
        {
            Foamonary dictionary = new Foamonary();

            Foamist fluid = new Foamist();
            fluid.AddValue(this.AirRegion.Name);
            dictionary.AddFoamist("fluid", fluid);

            Foamist solid = new Foamist();
            solid.AddValue(this.BuildingRegion.Name);
            if (this.TerrainRegion != null)
            {
                solid.AddValue(this.TerrainRegion.Name);
            }
            dictionary.AddFoamist("solid", solid);

            Foamist vegetation = new Foamist();
            vegetation.AddValue(this.VegetationRegion.Name);
            dictionary.AddFoamist("vegetation", vegetation);

            return dictionary;
        }

        /// <summary>
        /// Maps each region name to its solver kind, in the order air, building, terrain,
        /// vegetation. The vegetation region gets "fluid" here, although BuildControlDictRegions
        /// lists it under its own group.
        /// </summary>
        private Foamonary BuildControlDictRegionSolvers()
        {
            Foamonary dictionary = new Foamonary();

            dictionary.AddValue(this.AirRegion.Name, "fluid");
            dictionary.AddValue(this.BuildingRegion.Name, "solid");
            if (this.TerrainRegion != null)
            {
                dictionary.AddValue(this.TerrainRegion.Name, "solid");
            }
            dictionary.AddValue(this.VegetationRegion.Name, "fluid");

            return dictionary;
        }

        /// <summary>
        /// Adds four function objects per region, keyed by a prefix plus the region name:
        /// residuals, fieldAverage, fieldMin and fieldMax. Three regions give 12 entries and four
        /// regions give 16. The keys are unique only while the region names differ.
        /// </summary>
        private Foamonary BuildControlDictFunctions()
        {
            List<string> regionNames = new List<string> { this.AirRegion.Name, this.BuildingRegion.Name };
            if (this.TerrainRegion != null)
            {
                regionNames.Add(this.TerrainRegion.Name);
            }
            regionNames.Add(this.VegetationRegion.Name);

            Foamonary dictionary = new Foamonary();

            // Residual monitors
            foreach (var region in regionNames)
            {
                // Residuals and field averaging use the same fixed field list for every region,
                // solid and vegetation regions included. Only fieldAverage is given enabled
                // "true", and mode is null in both calls, so it is never written.
                dictionary.AddFoamanary("residuals_" + region, FunctionObject("residuals", "(\"libutilityFunctionObjects.so\")", region,
                    "(alphat epsilon omega gcr k nut p p_rgh T TMean TI Ts rho rs qr qs U UMean w ws)", null, null));

                // Field averaging
                dictionary.AddFoamanary("fieldAverage_" + region, FunctionObject("fieldAverage", "(\"libfieldFunctionObjects.so\")", region,
                    "(alphat epsilon omega gcr k nut p p_rgh T TMean TI Ts rho rs qr qs U UMean w ws)", "true", null));

                // The min and max monitors use a per-region field list from MinMaxFields instead
                // of the shared list above.
                string minMaxFields = MinMaxFields(region);
                dictionary.AddFoamanary("fieldMin_" + region, VolFieldMinMax(region, "min", minMaxFields));
                dictionary.AddFoamanary("fieldMax_" + region, VolFieldMinMax(region, "max", minMaxFields));
            }
            return dictionary;
        }

        /// <summary>
        /// Builds one function-object dictionary that writes every time step (writeControl
        /// timeStep, writeInterval 1). The enabled and mode keys are written only when their
        /// argument is non-null.
        /// </summary>
        private static Foamonary FunctionObject(string type, string libs, string region, string fields, string? enabled, string? mode)
        {
            Foamonary dictionary = new Foamonary();
            dictionary.AddValue("type", type);
            dictionary.AddValue("libs", libs);
            dictionary.AddValue("region", region);
            dictionary.AddValue("fields", fields);
            dictionary.AddValue("writeControl", "timeStep");
            dictionary.AddValue("writeInterval", "1");
            if (enabled != null)
            {
                dictionary.AddValue("enabled", enabled);
            }
            if (mode != null)
            {
                dictionary.AddValue("mode", mode);
            }
            return dictionary;
        }

        /// <summary>
        /// Chooses fields by comparing names: the air list, the vegetation list, and "(Ts pc ws)"
        /// for anything else, which covers the building and terrain regions. If the vegetation
        /// region shared the air region's name, the air branch would win.
        /// </summary>
        private string MinMaxFields(string region)
        {
            if (region == this.AirRegion.Name) return "(p p_rgh T w k epsilon nut alphat gcr)";
            if (region == this.VegetationRegion.Name) return "(T qr qs)";
            return "(Ts pc ws)";
        }

        /// <summary>
        /// Builds a volFieldValue object that reduces the given fields with "min" or "max" over all
        /// cells each time step. Log output and field writing are switched off.
        /// </summary>
        private static Foamonary VolFieldMinMax(string region, string operation, string fields)
        {
            Foamonary dictionary = new Foamonary();
            dictionary.AddValue("type", "volFieldValue");
            dictionary.AddValue("libs", "(\"libfieldFunctionObjects.so\")");
            dictionary.AddValue("region", region);
            dictionary.AddValue("writeControl", "timeStep");
            dictionary.AddValue("writeInterval", "1");
            dictionary.AddValue("log", "false");
            dictionary.AddValue("writeFields", "false");
            dictionary.AddValue("select", "all");
            dictionary.AddValue("operation", operation);
            dictionary.AddValue("fields", fields);
            return dictionary;
        }

        /// <summary>
        /// Rewrites the gathered dictionaries in place. Shared rewrites run on every dictionary
        /// container, and file-specific ones are chosen by file name. Two files are added
        /// afterwards only if they are absent.
        /// </summary>
        private void ApplyOpenFoam12TemplateMigration()
        {
            // constant/regionProperties is dropped. The region lists that the constructor writes
            // into controlDict through BuildControlDictRegions are what remains.
            FileContainers.RemoveAll(fc => fc.Address.TopFolder == TopFolder.constant &&
                                           fc.Address.FileName.Equals("regionProperties", StringComparison.OrdinalIgnoreCase));

            // Containers are matched by FileName alone, ignoring case. Every region's fvSolution,
            // setFieldsDict or changeDictionaryDict is therefore migrated, not just the top-level
            // one.
            foreach (DictionaryContainer dictionaryContainer in GetDictionaryContainers())
            {
                ReplaceLegacyOpenFoamSyntax(dictionaryContainer.Foamonary);
                MigrateMappedValuePatchFields(dictionaryContainer.Foamonary);

                if (dictionaryContainer.Address.FileName.Equals("fvSolution", StringComparison.OrdinalIgnoreCase))
                {
                    RemoveLegacyPressureLimits(dictionaryContainer.Foamonary);
                }

                if (dictionaryContainer.Address.FileName.Equals("setFieldsDict", StringComparison.OrdinalIgnoreCase))
                {
                    MigrateSetFieldsDict(dictionaryContainer.Foamonary);
                }

                if (dictionaryContainer.Address.FileName.Equals("changeDictionaryDict", StringComparison.OrdinalIgnoreCase))
                {
                    MigrateMappedBoundaryKeys(dictionaryContainer.Foamonary);
                }
            }

            // These two run after the loop, so the containers they add are not passed through the
            // syntax and patch rewrites above.
            EnsureViewFactorsDictInSystem();
            EnsureOpenFoam12FvConstraints();
        }
        /// <summary>
        /// Removes pMaxFactor and pMinFactor from the SIMPLE sub-dictionary when it exists. In the
        /// air region, pressure limiting is instead written by EnsureOpenFoam12FvConstraints, with
        /// fixed factors of 0.8 and 1.2.
        /// </summary>
        private static void RemoveLegacyPressureLimits(Foamonary dictionary)
        {
            if (dictionary.content.TryGetValue("SIMPLE", out object? simpleObject) &&
                simpleObject is Foamonary simple)
            {
                simple.Remove("pMaxFactor");
                simple.Remove("pMinFactor");
            }
        }

        /// <summary>
        /// Renames the key "name" to "zone" in each dictionary directly under "regions" and keeps
        /// its value. Files without a regions dictionary, and non-dictionary items in it, are left
        /// unchanged.
        /// </summary>
        private static void MigrateSetFieldsDict(Foamonary dictionary)
        {
            if (!dictionary.content.TryGetValue("regions", out object? regionsObject) ||
                regionsObject is not Foamonary regions)
            {
                return;
            }

            foreach (object regionObject in regions.content.Values)
            {
                if (regionObject is Foamonary region &&
                    region.content.TryGetValue("name", out object? nameObject))
                {
                    region.Remove("name");
                    // For example, a region holding name "treesZone" ends up with zone "treesZone"
                    // and no name key. A value whose ToString returns null becomes an empty
                    // string.
                    region.AddValue("zone", nameObject.ToString() ?? string.Empty);
                }
            }
        }

        /// <summary>
        /// Renames the sample keys of each patch under "boundary" to neighbour keys and drops
        /// sampleMode. It then gives air_to_vegetation an internal mapping and every other
        /// dictionary entry nearest-point matching, whatever its type.
        /// </summary>
        private static void MigrateMappedBoundaryKeys(Foamonary dictionary)
        {
            if (!dictionary.content.TryGetValue("boundary", out object? boundaryObject) ||
                boundaryObject is not Foamonary boundary)
            {
                return;
            }

            // The pairs are copied to an array first, so the nested dictionaries can be edited
            // without enumerating the live collection.
            foreach ((string boundaryName, object value) in boundary.content.ToArray())
            {
                if (value is not Foamonary entry)
                {
                    continue;
                }

                // sampleRegion and samplePatch are captured here for use below. When only the new
                // key exists, its string value is returned instead, so entries already in the new
                // form keep working.
                string? sampleRegion = MoveBoundaryValue(entry, "sampleRegion", "neighbourRegion");
                string? samplePatch = MoveBoundaryValue(entry, "samplePatch", "neighbourPatch");
                entry.Remove("sampleMode");

                // The type string is compared ignoring case. mappedPatch becomes mapped, and any
                // other type is left unchanged at this point.
                if (entry.content.TryGetValue("type", out object? typeObject) &&
                    string.Equals(typeObject as string, "mappedPatch", StringComparison.OrdinalIgnoreCase))
                {
                    entry.AddValue("type", "mapped");
                }

                // air_to_vegetation is converted last, so its type ends as mappedInternal even if
                // the step above set mapped. Its neighbourRegion falls back to "air" when neither
                // sampleRegion nor neighbourRegion was present, and offset is replaced by normal
                // offsetMode with distance 0.
                if (string.Equals(boundaryName, "air_to_vegetation", StringComparison.OrdinalIgnoreCase))
                {
                    entry.AddValue("type", "mappedInternal");
                    entry.AddValue("neighbourRegion", sampleRegion ?? "air");
                    entry.Remove("neighbourPatch");
                    entry.AddValue("offsetMode", "normal");
                    entry.Remove("offset");
                    entry.AddValue("distance", "0");
                }
                else
                {
                    // Every other boundary dictionary gets method nearest. Patches whose own name
                    // or sampled patch looks like ground also get matchTolerance 0.1.
                    entry.AddValue("method", "nearest");
                    if (NeedsMappedWallTolerance(boundaryName, samplePatch))
                    {
                        entry.AddValue("matchTolerance", "0.1");
                    }
                }
            }
        }

        /// <summary>
        /// Moves oldKey's value to newKey and returns it. For example, sampleRegion "air" becomes
        /// neighbourRegion "air" and "air" is returned. If oldKey is absent, nothing is moved.
        /// </summary>
        private static string? MoveBoundaryValue(Foamonary dictionary, string oldKey, string newKey)
        {
            if (dictionary.content.TryGetValue(oldKey, out object? oldValue))
            {
                dictionary.Remove(oldKey);
                string value = oldValue.ToString() ?? string.Empty;
                dictionary.AddValue(newKey, value);
                return value;
            }

            // This fallback returns null both when newKey is missing and when its value is not a
            // string.
            return dictionary.content.TryGetValue(newKey, out object? currentValue)
                ? currentValue as string
                : null;
        }

        /// <summary>
        /// Checks names ignoring case. For example, "terrain_to_air" gives true. "buildings_to_air"
        /// sampled from "air_to_buildings" gives false. Null or whitespace names never match.
        /// </summary>
        private static bool NeedsMappedWallTolerance(string patchName, string? samplePatch)
        {
            static bool IsGroundLike(string? value) =>
                !string.IsNullOrWhiteSpace(value) &&
                (value.Contains("terrain", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("ground", StringComparison.OrdinalIgnoreCase) ||
                 value.Contains("underground", StringComparison.OrdinalIgnoreCase));
            return IsGroundLike(patchName) || IsGroundLike(samplePatch);
        }

        /// <summary>
        /// Applies only to field files with a top-level boundaryField. Patches typed exactly
        /// "mapped", with case-sensitive matching unlike the boundary migration, become
        /// mappedValue, and four keys that the old type carried are removed.
        /// </summary>
        private static void MigrateMappedValuePatchFields(Foamonary dictionary)
        {
            if (!dictionary.content.TryGetValue("boundaryField", out object? boundaryFieldObject) ||
                boundaryFieldObject is not Foamonary boundaryField)
            {
                return;
            }

            foreach (object patchObject in boundaryField.content.Values)
            {
                // Non-dictionary patches, patches without a type, and types that are not strings
                // are skipped.
                if (patchObject is not Foamonary patch ||
                    !patch.content.TryGetValue("type", out object? typeObject) ||
                    !string.Equals(typeObject as string, "mapped", StringComparison.Ordinal))
                {
                    continue;
                }

                patch.AddValue("type", "mappedValue");
                patch.Remove("field");
                patch.Remove("setAverage");
                patch.Remove("average");
                patch.Remove("interpolationScheme");
            }
        }

        /// <summary>
        /// Takes the first constant-folder viewFactorsDict found and adds system/viewFactorsDict
        /// and system/&lt;vegetation&gt;/viewFactorsDict from it, each only if that address has no
        /// container yet. The constant container itself stays in the case.
        /// </summary>
        private void EnsureViewFactorsDictInSystem()
        {
            DictionaryContainer constantViewFactors = null;
            foreach (DictionaryContainer candidate in GetDictionaryContainers())
            {
                if (candidate.Address.TopFolder == TopFolder.constant &&
                    candidate.Address.FileName.Equals("viewFactorsDict", StringComparison.OrdinalIgnoreCase))
                {
                    constantViewFactors = candidate;
                    break;
                }
            }

            if (constantViewFactors == null)
            {
                return;
            }

            // Both new containers are constructed from the same constant Foamonary object.
            Address fluidSystem = new Address(TopFolder.system, "viewFactorsDict");
            if (!TryGetFileContainer(fluidSystem, out _, out _))
            {
                AddFileContainer(new DictionaryContainer(fluidSystem, constantViewFactors.Foamonary));
            }

            Address vegSystem = new Address(TopFolder.system, VegetationRegion.Name, "viewFactorsDict");
            if (!TryGetFileContainer(vegSystem, out _, out _))
            {
                AddFileContainer(new DictionaryContainer(vegSystem, constantViewFactors.Foamonary));
            }
        }

        /// <summary>
        /// Adds fvConstraints to the air region's system folder only when none exists. It holds a
        /// FoamFile header, a limitp pressure limit on p_rgh and a limitT temperature limit.
        /// </summary>
        private void EnsureOpenFoam12FvConstraints()
        {
            Address fvConstraints = new Address(TopFolder.system, AirRegion.Name, "fvConstraints");
            if (TryGetFileContainer(fvConstraints, out _, out _))
            {
                return;
            }

            Foamonary foamFile = new Foamonary();
            foamFile.AddValue("version", "2.0");
            foamFile.AddValue("format", "ascii");
            foamFile.AddValue("class", "dictionary");
            foamFile.AddValue("object", "fvConstraints");

            Foamonary limitPressure = new Foamonary();
            limitPressure.AddValue("type", "limitPressure");
            limitPressure.AddValue("p", "p_rgh");
            // Pressure is kept between 0.8 and 1.2 times its reference. These fixed factors do not
            // come from the pMinFactor and pMaxFactor values removed from fvSolution.
            limitPressure.AddValue("minFactor", "0.8");
            limitPressure.AddValue("maxFactor", "1.2");

            Foamonary limitTemperature = new Foamonary();
            limitTemperature.AddValue("type", "limitTemperature");
            limitTemperature.AddValue("selectionMode", "all");
            // Temperature is clipped to 273.15 to 373.15 K over all cells, which is 0 to 100 °C.
            limitTemperature.AddValue("min", "273.15");
            limitTemperature.AddValue("max", "373.15");

            Foamonary content = new Foamonary();
            content.AddFoamanary("FoamFile", foamFile);
            content.AddFoamanary("limitp", limitPressure);
            content.AddFoamanary("limitT", limitTemperature);
            AddFileContainer(new DictionaryContainer(fvConstraints, content));
        }
        /// <summary>
        /// Replaces every "$:" with "$!" in string values at any depth of nested Foamonary. For
        /// example, "$:inlet.U" becomes "$!inlet.U". Values of other types, Foamist lists included,
        /// are not searched.
        /// </summary>
        private static void ReplaceLegacyOpenFoamSyntax(Foamonary dictionary)
        {
            // The keys are copied to an array first, so values can be reassigned while looping.
            foreach (string key in dictionary.content.Keys.ToArray())
            {
                if (dictionary.content[key] is string text)
                {
                    dictionary.content[key] = text.Replace("$:", "$!");
                }
                else if (dictionary.content[key] is Foamonary nested)
                {
                    ReplaceLegacyOpenFoamSyntax(nested);
                }
            }
        }

        /// <summary>
        /// Assigns temperature and humidity values to air, buildings, and vegetation.
        /// </summary>
        public void AssignTemperatureAndHumidity()
        {
            // Reads the ambient temperature, humidity and room temperature from the first value of
            // the first entry in each file. A missing file throws. A first entry that is not a
            // Foamist throws InvalidCastException.
            if (!TryGetFileContainer(new Address(TopFolder.Zero, "air", "Tambient"), out FileContainer fileT, out _, false))
            {
                throw new Exception("File Tambient was not found in the case");
            }
            Foamist TList = (Foamist)fileT.Foamonary.content.First().Value;
            // The first list value is split on spaces, and the second token without ")" is parsed
            // with the invariant culture. For example, "(0 293.456)" yields 293.456, which rounds
            // to 293.46. A value with only one token throws IndexOutOfRangeException.
            double T0 = double.Parse(TList.GetValue(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].Trim(')'), CultureInfo.InvariantCulture);
            T0 = Math.Round(T0, 2, MidpointRounding.AwayFromZero);
            string T0str = T0.ToString(CultureInfo.InvariantCulture);

            if (!TryGetFileContainer(new Address(TopFolder.Zero, "air", "wambient"), out FileContainer fileW, out _, false))
            {
                throw new Exception("File wambient was not found in the case");
            }
            Foamist WList = (Foamist)fileW.Foamonary.content.First().Value;
            // Humidity and room temperature go through the same token extraction but are kept as
            // raw strings, without parsing or rounding.
            string W0 = WList.GetValue(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].Trim(')');

            if (!TryGetFileContainer(new Address(TopFolder.Zero, "buildings", "T_room.dat"), out FileContainer fileTroom, out _, false))
            {
                throw new Exception("File T_room.dat was not found in the case");
            }
            Foamist TroomList = (Foamist)fileTroom.Foamonary.content.First().Value;
            string Tr0 = TroomList.GetValue(0).Split(' ', StringSplitOptions.RemoveEmptyEntries)[1].Trim(')');

            string veg = VegetationRegion.Name;

            // The ambient temperature goes to the air and vegetation T fields, internal and on
            // their listed patches. Humidity goes to air w. The building Ts gets the room
            // temperature inside and on "interior", but the ambient temperature on
            // buildings_to_air. Air paths use the literal folder "air" rather than AirRegion.Name.
            List<Entry> entries = new List<Entry>
            {
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("internalField"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "back", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "back", "inletValue"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "front", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "left", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "right", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "top", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "buildings", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("internalField"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "back", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "front", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "left", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "right", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "top", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "buildings", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, veg, "T"), new EntryKey("boundaryField", "air_to_vegetation", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("internalField"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "back", "value"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "back", "inletValue"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "front", "value"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "left", "value"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "right", "value"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "buildings", "value"), "uniform " + W0),
                new Entry(new Address(TopFolder.Zero, "buildings", "Ts"), new EntryKey("internalField"), "uniform " + Tr0),
                new Entry(new Address(TopFolder.Zero, "buildings", "Ts"), new EntryKey("boundaryField", "buildings_to_air", "value"), "uniform " + T0str),
                new Entry(new Address(TopFolder.Zero, "buildings", "Ts"), new EntryKey("boundaryField", "interior", "value"), "uniform " + Tr0),
            };

            // With terrain, the air terrain and underground patches get the ambient values, and
            // the terrain Ts starts at the ambient temperature inside and on terrain_to_air.
            if (this.TerrainRegion != null)
            {
                entries.AddRange(new[]
                {
                    new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "terrain", "value"), "uniform " + W0),
                    new Entry(new Address(TopFolder.Zero, "air", "w"), new EntryKey("boundaryField", "underground", "value"), "uniform " + W0),
                    new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "terrain", "value"), "uniform " + T0str),
                    new Entry(new Address(TopFolder.Zero, "air", "T"), new EntryKey("boundaryField", "underground", "value"), "uniform " + T0str),
                    new Entry(new Address(TopFolder.Zero, this.TerrainRegion.Name, "Ts"), new EntryKey("internalField"), "uniform " + T0str),
                    new Entry(new Address(TopFolder.Zero, this.TerrainRegion.Name, "Ts"), new EntryKey("boundaryField", "terrain_to_air", "value"), "uniform " + T0str),
                });
            }

            // These entries are applied after the setting entries, and each result is logged like
            // the others.
            foreach (Entry e in entries)
            {
                ModLogs.AppendLine(e.Modify(this));
            }
        }

        /// <summary>
        /// Processes geometry for domain and refinement boxes based on wind plane and meshes.
        /// </summary>
        /// <param name="domainBoxParas">Array containing cell size, domain extensions in x and y directions, top extension, and padding.</param>
        private void ProcessingGeometry(double[] domainBoxParas)
        {


            // The refinement box wraps the vegetation and building meshes in the wind frame,
            // padded by pad on every side and on top. The domain box extends the padded box by the
            // four extensions, with non-positive inputs replaced by defaults. Its sizes are
            // rounded up to whole cells around the centre of the extended box. The results feed
            // blockMeshDict, the snappyHexMesh dictionaries, the refineBox STL and the air
            // topoSetDict.
            WindPlane wind = AirRegion.OutdoorPlane;

            // Combine vegetation and building meshes for the total geometry
            STLMesh totalMesh = new STLMesh();
            // This local mesh holds only vegetation and buildings, so terrain never affects the
            // box sizes.
            totalMesh.Append(VegetationRegion.Mesh);
            totalMesh.Append(BuildingRegion.Mesh);

            // Extract parameters
            int cellSize = Convert.ToInt32(domainBoxParas[0]); // cell size
            // Index 5 is the pad and index 0 the cell size. Convert.ToInt32 rounds to the nearest
            // integer with ties to even, so 2.5 becomes 2 and 0.4 becomes 0, which then falls back
            // to 15.
            double pad = domainBoxParas[5]; //padding for the refine box

            if (cellSize <= 0)
            {
                cellSize = 15;
            }
            if (pad <= 0)
            {
                pad = 1;
            }

            // Create refinement box from vegetation and building meshes + padding in xy-axis
            OrientedBox? refineBox = OrientedBox.FromMesh(wind, totalMesh);
            // Padding is applied in x and y only. The top is raised separately below, so the
            // bottom of the refinement box stays at the mesh bottom.
            OrientedBox paddedRefineBox = refineBox.Inflated(Xpad: pad, Ypad: pad, Zpad: 0);

            // Add padding in +Z
            Vec3[] refineBoxCorners = paddedRefineBox.GetCorners();
            Vec3 padHeight = new Vec3(0, 0, pad);
            // Corners 4 to 7 are treated as the top face, since only they are raised. With pad 1,
            // the top rises 1 unit.
            refineBoxCorners[4] = refineBoxCorners[4] + padHeight;
            refineBoxCorners[5] = refineBoxCorners[5] + padHeight;
            refineBoxCorners[6] = refineBoxCorners[6] + padHeight;
            refineBoxCorners[7] = refineBoxCorners[7] + padHeight;
            // The box is rebuilt from the moved corners so that its extents include the extra
            // height.
            paddedRefineBox = OrientedBox.FromPoints(wind, refineBoxCorners);
            Refinement = paddedRefineBox;

            // Create domain box from refinement box and vegetation and building meshes

            // First the z dimension
            double height = refineBox.Z.Max;

            // Index 1 extends along -YAxis, index 2 along +YAxis, index 3 along both ±XAxis, and
            // index 4 above the refinement top. The fallbacks scale with height, the top of the
            // unpadded refinement box.
            double posDomainIncreX = domainBoxParas[1];
            double negDomainIncreX = domainBoxParas[2];
            double domainIncreY = domainBoxParas[3];
            double topheight = domainBoxParas[4];

            // For example, height 20 with all four inputs at 0 gives 100 upstream, 300 downstream,
            // 100 to each side and 100 above.
            if (posDomainIncreX <= 0)
            {
                posDomainIncreX = height * 5;
            }
            if (negDomainIncreX <= 0)
            {
                negDomainIncreX = height * 15;
            }
            if (domainIncreY <= 0)
            {
                domainIncreY = height * 5;
            }
            if (topheight <= 0)
            {
                topheight = height * 5;
            }

            // Shift the z to the top of the refine box plus the top extension
            Vec3[] corners = Refinement.GetCorners();
            // These corners come from the padded Refinement, so the top extension is measured from
            // its raised top.
            Vec3 topShift = new Vec3(0, 0, 1) * topheight;
            corners[4] = corners[4] + topShift;
            corners[5] = corners[5] + topShift;
            corners[6] = corners[6] + topShift;
            corners[7] = corners[7] + topShift;

            // Update the x dimension
            Vec3 upstreamShift = wind.YAxis * -posDomainIncreX;
            // Corners 0, 1, 4 and 5 move by -YAxis times the first extension, and corners 2, 3, 6
            // and 7 move by +YAxis times the second. The box grows along the wind frame's Y axis,
            // not in world coordinates.
            corners[0] = corners[0] + upstreamShift;
            corners[1] = corners[1] + upstreamShift;
            corners[4] = corners[4] + upstreamShift;
            corners[5] = corners[5] + upstreamShift;
            Vec3 downstreamShift = wind.YAxis * negDomainIncreX;
            corners[2] = corners[2] + downstreamShift;
            corners[3] = corners[3] + downstreamShift;
            corners[6] = corners[6] + downstreamShift;
            corners[7] = corners[7] + downstreamShift;

            // Update the y dimension
            Vec3 minusXShift = wind.XAxis * -domainIncreY;
            // Corners 0, 3, 4 and 7 move along -XAxis and corners 1, 2, 5 and 6 along +XAxis, both
            // by the same side extension.
            corners[0] = corners[0] + minusXShift;
            corners[3] = corners[3] + minusXShift;
            corners[4] = corners[4] + minusXShift;
            corners[7] = corners[7] + minusXShift;
            Vec3 plusXShift = wind.XAxis * domainIncreY;
            corners[1] = corners[1] + plusXShift;
            corners[2] = corners[2] + plusXShift;
            corners[5] = corners[5] + plusXShift;
            corners[6] = corners[6] + plusXShift;

            // Create the domain box
            OrientedBox domainBox = OrientedBox.FromPoints(wind, corners);

            // Calculate number of cells for domain box

            int xcells = Convert.ToInt32(Math.Ceiling(domainBox.X.Length / cellSize));
            // Each length is rounded up to whole cells. For example, X length 100 with cell size
            // 15 gives ceil(6.67) = 7 cells and 105 units.
            double xlength = xcells * cellSize;
            int ycells = Convert.ToInt32(Math.Ceiling(domainBox.Y.Length / cellSize));
            double ylength = ycells * cellSize;
            int zcells = Convert.ToInt32(Math.Ceiling(domainBox.Z.Length / cellSize));
            double zlength = zcells * cellSize;

            // Create final domain box
            WindPlane newWind = wind.WithOrigin(domainBox.Center);
            // X and Y grow evenly about the new origin: 105 becomes -52.5 to 52.5. Z keeps the
            // bottom at half the unrounded height below the centre and puts all the rounding on
            // top. For example, Z length 95 with 7 cells of 15 gives -47.5 to 57.5.
            this.Domain = new OrientedBox(
            newWind,
                new Extent(MinVal: -xlength / 2d, MaxVal: xlength / 2d),
                new Extent(MinVal: -ylength / 2d, MaxVal: ylength / 2d),
                new Extent(MinVal: -(domainBox.Z.Length / 2d), MaxVal: (zlength - domainBox.Z.Length / 2d))
            );

            // Collect the total mesh
            TotalMesh.Append(VegetationRegion.Mesh);
            // Unlike the local mesh used for sizing, TotalMesh also takes the terrain mesh when
            // one is present.
            TotalMesh.Append(BuildingRegion.Mesh);
            if (TerrainRegion != null)
            {
                TotalMesh.Append(TerrainRegion.Mesh);
            }

            // Create and write refinement box STL
            List<Entry> entries = new List<Entry>();
            Vec3 domainCenter = Domain.Center;
            // The outside point sits at the domain centre's X and Y, 0.1 below the domain top.
            Vec3 outsidePoint = new Vec3(domainCenter.X, domainCenter.Y, Domain.Z.Max - 0.1);
            string refineBoxName = "refineBox";
            STLMesh refineBoxMesh = Refinement.ToMesh();
            // The padded refinement box is written as constant/triSurface/refineBox. The snappy
            // entries below refer to it as "refineBox.stl".
            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, "triSurface", refineBoxName), refineBoxMesh));
            Vec3[] domainCorners = Domain.GetCorners();
            Foamist cellCounts = new Foamist();
            cellCounts.AddValue($"{xcells}");
            cellCounts.AddValue($"{ycells}");
            cellCounts.AddValue($"{zcells}");
            Foamist blocks = new Foamist();
            // A single hex block uses the eight domain corners in GetCorners order, with the
            // rounded cell counts and uniform grading.
            blocks.AddFoamanary("hex (0 1 2 3 4 5 6 7)", cellCounts);
            blocks.AddValue("simpleGrading (1 1 1)");

            Foamist vertices = new Foamist();
            foreach (Vec3 p in domainCorners)
            {
                // The invariant culture keeps '.' as the decimal separator in the written
                // coordinates, whatever the machine locale.
                vertices.AddValue(string.Create(CultureInfo.InvariantCulture, $"({p.X} {p.Y} {p.Z})"));
            }

            Vec3 refineCenter = Refinement.Center;
            // locationInMesh lies at the refinement centre's X and Y, 1 unit below the refinement
            // top.
            Vec3 insidePoint = new Vec3(refineCenter.X, refineCenter.Y, Refinement.Z.Max - 1);

            Address blockMeshDictAddress = new Address(TopFolder.system, "blockMeshDict", false);
            Address snappyAirAddress = new Address(TopFolder.system, "snappyHexMeshDict.air", false);
            Address snappyVegAddress = new Address(TopFolder.system, "snappyHexMeshDict.veg", false);
            Address snappyTerrainAddress = new Address(TopFolder.system, "snappyHexMeshDict.terrain", false);
            string locInMesh = string.Create(CultureInfo.InvariantCulture, $"({insidePoint.X} {insidePoint.Y} {insidePoint.Z})");


            // All three snappyHexMesh dictionaries get the same refinement surface and
            // locationInMesh, and the terrain one gets them even when there is no terrain region.
            entries.AddRange(new List<Entry> {
                // Entries for blockMeshDict 
                new Entry(blockMeshDictAddress, new EntryKey("vertices"), vertices),
                new Entry(blockMeshDictAddress, new EntryKey("blocks"), blocks),

                // Entries for snappyHexMeshDict.air 
                new Entry(snappyAirAddress, new EntryKey("geometry", "refinementBox", "type"), "closedTriSurfaceMesh"),
                new Entry(snappyAirAddress, new EntryKey("geometry", "refinementBox", "file"), $"\"{refineBoxName}.stl\""),
                new Entry(snappyAirAddress, new EntryKey("castellatedMeshControls", "locationInMesh"), locInMesh),

                // Entries for snappyHexMeshDict.veg
                new Entry(snappyVegAddress, new EntryKey("geometry", "refinementBox", "type"), "closedTriSurfaceMesh"),
                new Entry(snappyVegAddress, new EntryKey("geometry", "refinementBox", "file"), $"\"{refineBoxName}.stl\""),
                new Entry(snappyVegAddress, new EntryKey("castellatedMeshControls", "locationInMesh"), locInMesh),

                // Entries for snappyHexMeshDict.terrain
                new Entry(snappyTerrainAddress, new EntryKey("geometry", "refinementBox", "type"), "closedTriSurfaceMesh"),
                new Entry(snappyTerrainAddress, new EntryKey("geometry", "refinementBox", "file"), $"\"{refineBoxName}.stl\""),
                new Entry(snappyTerrainAddress, new EntryKey("castellatedMeshControls", "locationInMesh"), locInMesh)
            });

          

            // The building STL is added under the building region's name. The vegetation STL named
            // in surfaceFeaturesDict is not written here.
            AddFileContainer(new MeshContainer(new Address(TopFolder.constant, "triSurface", BuildingRegion.Name), BuildingRegion.Mesh));
            foreach (Entry e in entries)
            {
                ModLogs.AppendLine(e.Modify(this));
            }

            // Set the outside points in the air topoSetDict
            Entry outsidePoints = new Entry(new Address(TopFolder.system, "air", "topoSetDict"), new EntryKey("actions", "0", "sourceInfo", "outsidePoints"), string.Create(CultureInfo.InvariantCulture, $"(({outsidePoint.X} {outsidePoint.Y} {outsidePoint.Z}))"));
            // This entry is applied to AirRegion, which has not yet been copied into the case, so
            // it edits the region's own topoSetDict. Its result is not added to ModLogs.
            outsidePoints.Modify(AirRegion);
        }

        /// <summary>
        /// Applies post-modification adjustments, including decomposition settings for parallel runs.
        /// </summary>
        /// <exception cref="Exception">Thrown if number of subdomains is not found in decomposeParDict.</exception>
        private void PostModification()
        {
            // Copies the top-level numberOfSubdomains into each region's decomposeParDict. It
            // throws when the file or key is missing, or when the value is not a string.
            if (!TryGetFileContainer(new Address(TopFolder.system, "decomposeParDict"), out FileContainer decomposeFile, out int _, false))
            {
                throw new Exception("File decomposeParDict was not found in the case");
            }

            if (!decomposeFile.Foamonary.TryGetValue("numberOfSubdomains", out object? value) || value is not string strValue)
            {
                throw new Exception("numberOfSubdomains key was not found in decomposeParDict");
            }

            // int.Parse throws FormatException for non-integer text such as "4.0".
            int numberOfSubdomains = int.Parse(strValue);

            Setting setting = new Setting();
            // Subdomain entries are built for the air folder, the vegetation and building regions,
            // and the terrain region when one exists.
            setting.AddEntry(new Entry(new Address(TopFolder.system, "air", "decomposeParDict"), new EntryKey("numberOfSubdomains"), numberOfSubdomains));
            setting.AddEntry(new Entry(new Address(TopFolder.system, VegetationRegion.Name, "decomposeParDict"), new EntryKey("numberOfSubdomains"), numberOfSubdomains));
            setting.AddEntry(new Entry(new Address(TopFolder.system, BuildingRegion.Name, "decomposeParDict"), new EntryKey("numberOfSubdomains"), numberOfSubdomains));
            if (TerrainRegion != null)
            {
                setting.AddEntry(new Entry(new Address(TopFolder.system, TerrainRegion.Name, "decomposeParDict"), new EntryKey("numberOfSubdomains"), numberOfSubdomains));
            }

            foreach (Entry e in setting.Entries)
            {
                ModLogs.AppendLine(e.Modify(this));
            }

        }

        /// <summary>
        /// Reads the same key as PostModification but never throws. A missing file or key, a
        /// non-string value or unparsable text all give 1, which is then used for mpirun -np.
        /// </summary>
        public int GetNumberOfSubdomains()
        {
            if (TryGetFileContainer(new Address(TopFolder.system, "decomposeParDict"), out FileContainer decomposeFile, out int _, false) &&
                decomposeFile.Foamonary.TryGetValue("numberOfSubdomains", out object? value) &&
                value is string strValue &&
                int.TryParse(strValue, out int number))
            {
                return number;
            }

            return 1;
        }

        /// <summary>
        /// Builds the meshing pipeline in a fixed order. blockMesh builds the background mesh and
        /// surfaceFeatures runs next. The background mesh is then snapped separately for air and
        /// for vegetation, and each result is moved into its region folder. Building and optional
        /// terrain meshes are extruded in two layers, after which air topoSet and setFields run.
        /// </summary>
        public IReadOnlyList<OpenFoamStep> GetMeshingSteps(bool parallel, bool includeTerrainExtraction = true)
        {
            List<OpenFoamStep> steps = new();
            // Step numbers count up across all added steps. They can differ from the fixed
            // prefixes in the step names once terrain steps are added or left out.
            int n = 1;

            steps.Add(new OpenFoamStep(
                n++,
                "01_blockMesh",
                "01_blockMesh.txt",
                new List<string>
                {
                    "blockMesh 2>&1 | tee 01_blockMesh.txt"
                }
            ));

            steps.Add(new OpenFoamStep(
                n++,
                "02_surfaceFeatures",
                "02_surfaceFeatures.txt",
                new List<string>
                {
                    "surfaceFeatures 2>&1 | tee 02_surfaceFeatures.txt"
                }
            ));

            int subdomains = GetNumberOfSubdomains();
            string veg = this.VegetationRegion.Name;
            string build = this.BuildingRegion.Name;

            // The blockMesh result is backed up before snapping, so the vegetation step can start
            // again from the same background mesh. A parallel run decomposes, snaps under mpirun,
            // reconstructs the latest time without fields and deletes the processor folders before
            // the mesh is moved.
            List<string> snappyAirCommands = parallel
                ? new List<string>
                {
                    "cp -r constant/polyMesh constant/polyMesh.bckp",
                    "cp system/snappyHexMeshDict.air system/snappyHexMeshDict",
                    "decomposePar -copyZero -force 2>&1 | tee 03_snappyHexMesh_air.txt",
                    $"mpirun -np {subdomains} snappyHexMesh -overwrite -parallel 2>&1 | tee -a 03_snappyHexMesh_air.txt",
                    "reconstructPar -constant -latestTime -noFields 2>&1 | tee -a 03_snappyHexMesh_air.txt",
                    "rm -rf ./processor*",
                    "rm -rf constant/air/polyMesh",
                    "mv constant/polyMesh constant/air/"
                }
                : new List<string>
                {
                    "cp -r constant/polyMesh constant/polyMesh.bckp",
                    "cp system/snappyHexMeshDict.air system/snappyHexMeshDict",
                    "snappyHexMesh -overwrite 2>&1 | tee 03_snappyHexMesh_air.txt",
                    "rm -rf constant/air/polyMesh",
                    "mv constant/polyMesh constant/air/"
                };

            steps.Add(new OpenFoamStep(
                n++,
                "03_snappyHexMesh_air",
                "03_snappyHexMesh_air.txt",
                snappyAirCommands
            ));

            steps.Add(new OpenFoamStep(
                n++,
                "04_changeDictionary_air",
                "04_changeDictionary_air.txt",
                new List<string>
                {
                    "changeDictionary -region air 2>&1 | tee 04_changeDictionary_air.txt"
                }
            ));

            // Copies the air mesh back to constant/polyMesh and uses sed to turn every type
            // containing mapped/Mapped into wall. It then writes constant/triSurface/terrain.obj
            // and removes the copy. GeneratedTriSurface makes RunSteps trim that file afterwards.
            if (includeTerrainExtraction && TerrainRegion != null)
            {
                steps.Add(new OpenFoamStep(
                    n++,
                    "04b_extractTerrainFromAir",
                    "04b_extractTerrainFromAir.txt",
                    new List<string>
                    {
                        "cp -r constant/air/polyMesh constant/polyMesh",
                        "sed -i -E 's/type[[:space:]]+[A-Za-z]*[Mm]apped[A-Za-z]*;/type wall;/' constant/polyMesh/boundary",
                        "foamToSurface constant/triSurface/terrain.obj 2>&1 | tee 04b_extractTerrainFromAir.txt",
                        "rm -rf constant/polyMesh"
                    },
                    cleanup: true,
                    generatedTriSurface: "terrain.obj"
                ));
            }

            // The vegetation snap restores the backed-up background mesh rather than reusing the
            // air result, and it moves the output into constant/<vegetation>.
            List<string> snappyVegCommands = parallel
                ? new List<string>
                {
                    "cp -r constant/polyMesh.bckp constant/polyMesh",
                    "cp system/snappyHexMeshDict.veg system/snappyHexMeshDict",
                    "decomposePar -copyZero -force 2>&1 | tee 05_snappyHexMesh_veg.txt",
                    $"mpirun -np {subdomains} snappyHexMesh -overwrite -parallel 2>&1 | tee -a 05_snappyHexMesh_veg.txt",
                    "reconstructPar -constant -latestTime -noFields 2>&1 | tee -a 05_snappyHexMesh_veg.txt",
                    "rm -rf ./processor*",
                    "rm -rf constant/" + veg + "/polyMesh",
                    "mv constant/polyMesh constant/" + veg + "/"
                }
                : new List<string>
                {
                    "cp -r constant/polyMesh.bckp constant/polyMesh",
                    "cp system/snappyHexMeshDict.veg system/snappyHexMeshDict",
                    "snappyHexMesh -overwrite 2>&1 | tee 05_snappyHexMesh_veg.txt",
                    "rm -rf constant/" + veg + "/polyMesh",
                    "mv constant/polyMesh constant/" + veg + "/"
                };

            steps.Add(new OpenFoamStep(
                n++,
                "05_snappyHexMesh_veg",
                "05_snappyHexMesh_veg.txt",
                snappyVegCommands
            ));

            steps.Add(new OpenFoamStep(
                n++,
                "06_createPatch_veg",
                "06_createPatch_veg.txt",
                new List<string>
                {
                    "createPatch -region vegetation -overwrite 2>&1 | tee 06_createPatch_veg.txt"
                }
            ));

            // After changeDictionary, 0/vegetation is replaced by its backup copy, and the
            // background-mesh backup is deleted because no later step reads it.
            steps.Add(new OpenFoamStep(
                n++,
                "07_changeDictionary_veg",
                "07_changeDictionary_veg.txt",
                new List<string>
                {
                    "changeDictionary -region vegetation 2>&1 | tee 07_changeDictionary_veg.txt",
                    "rm -rf 0/vegetation",
                    "cp -r 0/vegetation.bckp 0/vegetation",
                    "rm -rf constant/polyMesh.bckp"
                }
            ));

            // Two extrusion passes build the building mesh from layer-specific dictionaries copied
            // over system/extrudeMeshDict.
            steps.Add(new OpenFoamStep(
                n++,
                $"08a_extrudeMesh_{build}",
                $"08a_extrudeMesh_{build}.txt",
                new List<string>
                {
                    "rm -rf system/extrudeMeshDict",
                    $"cp system/{build}/extrudeMeshDict_buildings_layer1 system/extrudeMeshDict",
                    $"extrudeMesh 2>&1 | tee 08a_extrudeMesh_{build}.txt"
                }
            ));

            // The second pass renames the addedCells* sets to addedCells_layer2 while the mesh is
            // still in constant/polyMesh, before step 09 moves it into the building folder.
            steps.Add(new OpenFoamStep(
                n++,
                $"08b_extrudeMesh_{build}",
                $"08b_extrudeMesh_{build}.txt",
                new List<string>
                {
                    $"cp system/{build}/extrudeMeshDict_buildings_layer2 system/extrudeMeshDict",
                    $"extrudeMesh 2>&1 | tee 08b_extrudeMesh_{build}.txt",
                    "mv constant/polyMesh/sets/addedCells* constant/polyMesh/sets/addedCells_layer2"
                }
            ));

            // The extruded mesh replaces constant/<building>/polyMesh before createPatch runs on
            // that region.
            steps.Add(new OpenFoamStep(
                n++,
                $"09_createPatch_{build}",
                $"09_createPatch_{build}.txt",
                new List<string>
                {
                    $"rm -rf constant/{build}/polyMesh",
                    $"mv constant/polyMesh constant/{build}",
                    $"createPatch -region {build}  -overwrite 2>&1 | tee 09_createPatch_{build}.txt"
                }
            ));

            steps.Add(new OpenFoamStep(
                n++,
                $"10_changeDictionary_{build}",
                $"10_changeDictionary_{build}.txt",
                new List<string>
                {
                    $"changeDictionary -region {build} 2>&1 | tee 10_changeDictionary_{build}.txt"
                }
            ));

            steps.Add(new OpenFoamStep(
                n++,
                $"11_topoSet_{build}",
                $"11_topoSet_{build}.txt",
                new List<string>
                {
                    $"topoSet -region {build} 2>&1 | tee 11_topoSet_{build}.txt"
                }
            ));

            // Terrain repeats the building sequence with its own two layer dictionaries: extrude
            // twice, move into constant/<terrain>, then run createPatch, changeDictionary and
            // topoSet.
            if (TerrainRegion != null)
            {
                string terrain = TerrainRegion.Name;
                steps.Add(new OpenFoamStep(
                    n++,
                    $"12_extrudeMesh_{terrain}_layer1",
                    $"12_extrudeMesh_{terrain}_layer1.txt",
                    new List<string>
                    {
                        $"cp system/{terrain}/extrudeMeshDict_terrain_layer1 system/extrudeMeshDict",
                        $"extrudeMesh 2>&1 | tee 12_extrudeMesh_{terrain}_layer1.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    $"13_extrudeMesh_{terrain}_layer2",
                    $"13_extrudeMesh_{terrain}_layer2.txt",
                    new List<string>
                    {
                        $"cp system/{terrain}/extrudeMeshDict_terrain_layer2 system/extrudeMeshDict",
                        $"extrudeMesh 2>&1 | tee 13_extrudeMesh_{terrain}_layer2.txt",
                        "mv constant/polyMesh/sets/addedCells* constant/polyMesh/sets/addedCells_layer2"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    $"14_createPatch_{terrain}",
                    $"14_createPatch_{terrain}.txt",
                    new List<string>
                    {
                        $"rm -rf constant/{terrain}/polyMesh",
                        $"mv constant/polyMesh constant/{terrain}",
                        $"createPatch -region {terrain} -overwrite 2>&1 | tee 14_createPatch_{terrain}.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    $"15_changeDictionary_{terrain}",
                    $"15_changeDictionary_{terrain}.txt",
                    new List<string>
                    {
                        $"changeDictionary -region {terrain} 2>&1 | tee 15_changeDictionary_{terrain}.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    $"16_topoSet_{terrain}",
                    $"16_topoSet_{terrain}.txt",
                    new List<string>
                    {
                        $"topoSet -region {terrain} 2>&1 | tee 16_topoSet_{terrain}.txt"
                    }
                ));
            }

            steps.Add(new OpenFoamStep(
                n++,
                "16_topoSet_air",
                "16_topoSet_air.txt",
                new List<string>
                {
                    "topoSet -region air 2>&1 | tee 16_topoSet_air.txt"
                }
            ));

            // LAD is copied from 0/air.bckp into 0/air just before setFields runs on the air
            // region.
            steps.Add(new OpenFoamStep(
                n++,
                "17_setFields_air",
                "17_setFields_air.txt",
                new List<string>
                {
                    "cp 0/air.bckp/LAD 0/air/.",
                    "setFields -region air 2>&1 | tee 17_setFields_air.txt"
                }
            ));

            return steps;
        }

        /// <summary>
        /// Builds the simulation pipeline: face agglomeration, LAI, view factors and solar ray
        /// tracing, then urbanMicroclimateFoam. Only the parallel path decomposes first, and
        /// reconstructPar is added only when both parallel and includeReconstruct are true.
        /// </summary>
        public IReadOnlyList<OpenFoamStep> GetSimulationSteps(
            bool parallel,
            bool includeReconstruct = false)
        {
            List<OpenFoamStep> steps = new();
            int n = 1;
            // The subdomain count comes from GetNumberOfSubdomains, so a missing or unreadable
            // value runs mpirun with -np 1.
            int subdomains = GetNumberOfSubdomains();
            string veg = this.VegetationRegion.Name;

            if (parallel)
            {
                steps.Add(new OpenFoamStep(
                    n++,
                    "18_decomposePar",
                    "18_decomposePar.txt",
                    new List<string>
                    {
                        "decomposePar -allRegions -force 2>&1 | tee 18_decomposePar.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "19_faceAgglomerateLog",
                    "19_faceAgglomerateLog.txt",
                    new List<string>
                    {
                        $"mpirun -np {subdomains} faceAgglomerate -region {veg} -parallel 2>&1 | tee 19_faceAgglomerateLog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "20_calcLAILog",
                    "20_calcLAILog.txt",
                    new List<string>
                    {
                        $"mpirun -np {subdomains} calcLAI -region air -parallel 2>&1 | tee 20_calcLAILog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "21_viewFactorsGenLog",
                    "21_viewFactorsGenLog.txt",
                    new List<string>
                    {
                        $"mpirun -np {subdomains} viewFactorsGen -region {veg} -parallel 2>&1 | tee 21_viewFactorsGenLog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "22_solarRayTracingGenLog",
                    "22_solarRayTracingGenLog.txt",
                    new List<string>
                    {
                        $"mpirun -np {subdomains} solarRayTracingGen -region {veg} -parallel 2>&1 | tee 22_solarRayTracingGenLog.txt"
                    }
                ));

                // The first command copies each file in constant/<region>/ into every processor
                // folder, skipping files that already exist there. The second deletes
                // transformType and matchTolerance lines from every polyMesh/boundary, then
                // re-adds them after each mapped type line. Because each sed appends directly
                // after the type line, matchTolerance ends up above transformType. Both commands
                // end in true, so their final status is success.
                steps.Add(new OpenFoamStep(
                    n++,
                    "23_urbanMicroClimateFoamLog",
                    "23_urbanMicroClimateFoamLog.txt",
                    new List<string>
                    {
                        "for p in processor*; do for d in constant/*/; do mkdir -p \"$p/$d\"; for f in \"$d\"*; do if [ -f \"$f\" ]; then bn=$(basename \"$f\"); [ -e \"$p/$d$bn\" ] || cp \"$f\" \"$p/$d$bn\"; fi; done; done; done; true",
                        "for f in $(find . -path \"*polyMesh/boundary\"); do sed -i -e '/transformType/d' -e '/matchTolerance/d' \"$f\"; sed -i '/type[[:space:]].*mapped.*;/a\\        transformType   none;' \"$f\"; sed -i '/type[[:space:]].*mapped.*;/a\\        matchTolerance  0.1;' \"$f\"; done; true",
                        $"mpirun -np {subdomains} urbanMicroclimateFoam -parallel 2>&1 | tee 23_urbanMicroClimateFoamLog.txt"
                    }
                ));

                if (includeReconstruct)
                {
                    steps.Add(new OpenFoamStep(
                        n++,
                        "20_reconstructParLog",
                        "20_reconstructParLog.txt",
                        new List<string>
                        {
                            "reconstructPar -allRegions | tee 20_reconstructParLog.txt"
                        }
                    ));
                }
            }
            else
            {
                // The serial path runs the same tools without decomposition or mpirun.
                steps.Add(new OpenFoamStep(
                    n++,
                    "17_faceAgglomerateLog",
                    "17_faceAgglomerateLog.txt",
                    new List<string>
                    {
                        "faceAgglomerate -region " + veg + " 2>&1 | tee 17_faceAgglomerateLog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "18_calcLAIGenLog",
                    "18_calcLAIGenLog.txt",
                    new List<string>
                    {
                        "calcLAI -region air 2>&1 | tee 18_calcLAIGenLog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "19_viewFactorsGenGenLog",
                    "19_viewFactorsGenGenLog.txt",
                    new List<string>
                    {
                        "viewFactorsGen -region " + veg + " 2>&1 | tee 19_viewFactorsGenGenLog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "20_solarRayTracingGenLog",
                    "20_solarRayTracingGenLog.txt",
                    new List<string>
                    {
                        "solarRayTracingGen -region " + veg + " 2>&1 | tee 20_solarRayTracingGenLog.txt"
                    }
                ));

                steps.Add(new OpenFoamStep(
                    n++,
                    "21_urbanMicroclimateFoam",
                    "21_urbanMicroclimateFoam.txt",
                    new List<string>
                    {
                        "urbanMicroclimateFoam 2>&1 | tee 21_urbanMicroclimateFoam.txt"
                    }
                ));
            }

            return steps;
        }

        /// <summary>
        /// One install profile is shared by every engine context and availability check made by
        /// this case.
        /// </summary>
        private readonly OpenFoamInstallProfile _profile = new OpenFoamInstallProfile();

        /// <summary>
        /// Headless runs pass timeoutMinutes to each step's RunHeadless call separately.
        /// Interactive runs ignore it.
        /// </summary>
        public string RunMeshing(IOpenFoamEngine engine, bool parallel, bool headless = false, int timeoutMinutes = 120)
        {
            // The terrain extraction runs after its step, so only headless runs include it.
            return RunSteps(engine, GetMeshingSteps(parallel, includeTerrainExtraction: headless), headless, timeoutMinutes);
        }

        public string RunSimulation(IOpenFoamEngine engine, bool parallel, int directionIndex = -1,
            bool headless = false, int timeoutMinutes = 240)
        {
            // includeReconstruct is left at its default, so this never adds the reconstructPar
            // step.
            return RunSteps(engine, GetSimulationSteps(parallel), headless, timeoutMinutes);
        }

        /// <summary>
        /// Runs one headless command made of the engine preamble plus checkMesh. A null or empty
        /// regionName checks the default mesh. Otherwise the name is appended to the command line
        /// as given.
        /// </summary>
        public string RunCheckMesh(IOpenFoamEngine engine, string? regionName = null, int timeoutMinutes = 10)
        {
            EngineRunContext ctx = new EngineRunContext(CaseDir, _profile);
            List<string> commands = new List<string>(engine.GetEnvPreamble(ctx))
            {
                string.IsNullOrEmpty(regionName) ? "checkMesh" : "checkMesh -region " + regionName
            };
            return engine.RunHeadless(ctx, commands, timeoutMinutes);
        }

        public bool IsEngineAvailable(IOpenFoamEngine engine, out string reason)
        {
            return engine.IsAvailable(_profile, out reason);
        }

        /// <summary>
        /// Headless: each step on its own, outputs joined, the generated surface finalized after its step.
        /// Interactive: all steps in one terminal.
        /// </summary>
        private string RunSteps(IOpenFoamEngine engine, IReadOnlyList<OpenFoamStep> steps, bool headless, int timeoutMinutes)
        {
            // In interactive mode, one preamble followed by every step's commands goes into a
            // single RunInteractive call.
            EngineRunContext ctx = new EngineRunContext(CaseDir, _profile);
            if (!headless)
            {
                List<string> all = new List<string>(engine.GetEnvPreamble(ctx));
                foreach (OpenFoamStep step in steps)
                {
                    all.AddRange(step.Commands);
                }
                return engine.RunInteractive(ctx, all);
            }

            StringBuilder output = new StringBuilder();
            foreach (OpenFoamStep step in steps)
            {
                // Headless mode prefixes each step with a fresh copy of the preamble. The returned
                // text is only collected and never inspected, so later steps run whatever an
                // earlier step printed.
                List<string> commands = new List<string>(engine.GetEnvPreamble(ctx));
                commands.AddRange(step.Commands);
                output.AppendLine(engine.RunHeadless(ctx, commands, timeoutMinutes));
                // Only steps with a GeneratedTriSurface, here 04b, trigger the OBJ trimming, and
                // it runs right after that step's command finishes.
                if (step.GeneratedTriSurface != null)
                {
                    FinalizeTerrainExtraction(step.GeneratedTriSurface);
                }
            }
            return output.ToString();
        }

        /// <summary>
        /// Both arguments go through the Util checks before they are used in paths. A missing
        /// source OBJ throws FileNotFoundException.
        /// </summary>
        public void FinalizeTerrainExtraction(string totalMeshName = "terrain.obj", string patchName = "terrain")
        {
            Util.ValidatePath(totalMeshName);
            Util.ValidateIdentifier(patchName);

            string outputDir = Path.Combine(CaseDir, "constant", "triSurface");
            string sourceTotalPath = Path.Combine(outputDir, totalMeshName);
            string outputPath = Path.Combine(outputDir, "terrain.obj");
            if (!File.Exists(sourceTotalPath))
            {
                throw new FileNotFoundException($"Terrain extraction mesh not found at '{sourceTotalPath}'.");
            }

            // ExtractPatch always writes constant/triSurface/terrain.obj. With the default name,
            // source and output are the same file, so it is rewritten in place.
            ExtractPatch(sourceTotalPath, outputDir, patchName);
            // The source is deleted only when its full path differs from terrain.obj, compared
            // ignoring case, so an in-place rewrite is kept.
            if (!string.Equals(Path.GetFullPath(sourceTotalPath), Path.GetFullPath(outputPath), StringComparison.OrdinalIgnoreCase) && File.Exists(sourceTotalPath))
            {
                File.Delete(sourceTotalPath);
            }
        }

        /// <summary>
        /// Reads an OBJ file line by line. It keeps every vertex line, tracks the current group or
        /// object name, and collects only the face lines under the target patch, compared ignoring
        /// case. Faces before any g or o line belong to an empty name and are dropped.
        /// </summary>
        private static void ExtractPatch(string inputPath, string outputDir, string targetPatchName)
        {
            var lines = File.ReadLines(inputPath);
            var globalVertices = new List<string>();
            var faceLines = new List<string>();
            string currentPatch = string.Empty;

            foreach (var line in lines)
            {
                var trimmed = line.Trim();

                // "vt" and "vn" lines do not start with "v ", so only vertex positions are
                // collected. They are kept untrimmed so they can be written back unchanged.
                if (trimmed.StartsWith("v "))
                {
                    globalVertices.Add(line);
                }
                else if (trimmed.StartsWith("g ") || trimmed.StartsWith("o "))
                {
                    // The name is the second token with quotes removed. A bare "g" clears the
                    // current patch.
                    var parts = trimmed.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    currentPatch = parts.Length > 1 ? parts[1].Trim('"') : string.Empty;
                }
                else if (trimmed.StartsWith("f ") && string.Equals(currentPatch, targetPatchName, StringComparison.OrdinalIgnoreCase))
                {
                    faceLines.Add(trimmed);
                }
            }

            // File.ReadLines is enumerated to the end and its reader released before this write,
            // so rewriting the input file in place is safe.
            WritePatchFile(Path.Combine(outputDir, "terrain.obj"), globalVertices, faceLines);
        }

        /// <summary>
        /// Renumbers the kept faces so they index only the vertices they use. OBJ indices are
        /// 1-based. For example, faces "f 7 3 9" and "f 3 9 12" become "f 1 2 3" and "f 2 3 4", and
        /// global vertices 7, 3, 9 and 12 are written in that order.
        /// </summary>
        private static void WritePatchFile(string fullPath, List<string> globalVertices, List<string> faceLines)
        {
            var localVertexMap = new Dictionary<int, int>();
            var localVertices = new List<string>();
            var convertedFaces = new List<string>();
            int localIndex = 1;

            foreach (var line in faceLines)
            {
                var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var newFace = new StringBuilder("f");

                for (int i = 1; i < parts.Length; i++)
                {
                    var sub = parts[i].Split('/');
                    // Only the vertex index before the first '/' is remapped. Any texture or
                    // normal indices after it are copied unchanged. Tokens that do not start with
                    // an integer are left out of the face.
                    if (int.TryParse(sub[0], out int vIdx))
                    {
                        if (!localVertexMap.TryGetValue(vIdx, out int newIdx))
                        {
                            newIdx = localIndex++;
                            localVertexMap[vIdx] = newIdx;
                            // A zero, negative or too-large index throws
                            // ArgumentOutOfRangeException from the list indexer.
                            localVertices.Add(globalVertices[vIdx - 1]);
                        }

                        sub[0] = newIdx.ToString();
                        newFace.Append(" " + string.Join("/", sub));
                    }
                }

                convertedFaces.Add(newFace.ToString());
            }

            // The StreamWriter creates or overwrites the file. The output holds only vertex lines
            // followed by face lines, with no group name.
            using var writer = new StreamWriter(fullPath);
            foreach (var v in localVertices) writer.WriteLine(v);
            foreach (var f in convertedFaces) writer.WriteLine(f);
        }
    }
}
