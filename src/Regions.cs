using System.Globalization;
using System.Linq;

namespace MetaFOAM
{
    /// <summary>
    /// The air region: the wind plane of the domain and the ambient temperature and humidity
    /// written into 0/&lt;name&gt;/Tambient and 0/&lt;name&gt;/wambient.
    /// </summary>
    public class AirRegion : Region
    {
        private readonly double _ambientTemperature;
        private readonly double _ambientHumidity;

        public AirRegion(string name, string templateCaseDir, WindPlane outdoorPlane, double ambientTemperature, double ambientHumidity)
            : base(name, templateCaseDir)
        {
            OutdoorPlane = outdoorPlane;
            _ambientTemperature = ambientTemperature;
            _ambientHumidity = ambientHumidity;
        }

        public WindPlane OutdoorPlane { get; }

        public override void ProcessEntries(Case c)
        {
            // Both entries go into this region's Setting rather than the case, so the parameter c
            // is not used here. Each file gets a single row at time 0.
            Setting.AddEntry(new Entry(new Address(TopFolder.Zero, Name, "Tambient"), new EntryKey("Tambient", "0"), Row(_ambientTemperature)));
            Setting.AddEntry(new Entry(new Address(TopFolder.Zero, Name, "wambient"), new EntryKey("wambient", "0"), Row(_ambientHumidity)));
        }

        /// <summary>The list row "(0 value)": the value at time 0.</summary>
        internal static string Row(double value)
        {
            // InvariantCulture keeps the decimal point as '.' whatever the machine locale, so
            // 293.15 gives "(0 293.15)" and never "(0 293,15)".
            return $"(0 {value.ToString(CultureInfo.InvariantCulture)})";
        }
    }

    /// <summary>The vegetation region; its mesh becomes constant/triSurface/&lt;name&gt;.stl.</summary>
    public class VegetationRegion : Region
    {
        public VegetationRegion(string name, string templateCaseDir, STLMesh mesh)
            : base(name, templateCaseDir)
        {
            Mesh = mesh;
        }

        public STLMesh Mesh { get; }

        public override void ProcessEntries(Case c)
        {
            // The address is built from the region name, so the mesh file's name follows Name.
            c.AddFileContainer(new MeshContainer(new Address(TopFolder.constant, "triSurface", Name), Mesh));
        }
    }

    /// <summary>The optional terrain region; its mesh becomes constant/triSurface/&lt;name&gt;.stl.</summary>
    public class TerrainRegion : Region
    {
        public TerrainRegion(string name, string templateCaseDir, STLMesh mesh)
            : base(name, templateCaseDir)
        {
            Mesh = mesh;
        }

        public STLMesh Mesh { get; }

        public override void ProcessEntries(Case c)
        {
            c.AddFileContainer(new MeshContainer(new Address(TopFolder.constant, "triSurface", Name), Mesh));
        }
    }

    /// <summary>The buildings region (a solid); the case adds its mesh itself.</summary>
    public class BuildingRegion : Region
    {
        private readonly double _roomTemperature;

        public BuildingRegion(string name, string templateCaseDir, STLMesh mesh, double roomTemperature)
            : base(name, templateCaseDir)
        {
            Mesh = mesh;
            _roomTemperature = roomTemperature;
        }

        public STLMesh Mesh { get; }

        /// <summary>Writes the row "(0 roomTemperature)" into 0/&lt;name&gt;/T_room.dat.</summary>
        public void UpdateBuildTemp(Case c)
        {
            // If 0/<name>/T_room.dat is not in the case, this does nothing. Otherwise the file's
            // first content entry must be a Foamist, or the cast throws.
            if (c.TryGetFileContainer(new Address(TopFolder.Zero, Name, "T_room.dat"), out FileContainer fc, out _))
            {
                ((Foamist)fc.Foamonary.content.First().Value).AddValue(AirRegion.Row(_roomTemperature));
            }
        }
    }
}
