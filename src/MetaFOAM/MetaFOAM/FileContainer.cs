using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace MetaFOAM
{
    /// <summary>
    /// One file of a case: its address, its parsed content and the way it writes itself back.
    /// </summary>
    public abstract class FileContainer
    {
        protected FileContainer(Address address, Foamonary foamonary)
        {
            Address = address;
            Foamonary = foamonary;
        }

        public Address Address { get; set; }

        /// <summary>The parsed content; empty for text, script and mesh files.</summary>
        public Foamonary Foamonary { get; set; }

        /// <summary>The class name, read back by <see cref="Util.DeSerialize"/>.</summary>
        public string Type => GetType().Name;

        /// <summary>Writes the file at its address below the case folder.</summary>
        public void Write(string caseDir)
        {
            string path = Path.Combine(caseDir, Address.ToString());
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            WriteTo(path);
        }

        protected abstract void WriteTo(string filePath);
    }

    public class DictionaryContainer : FileContainer
    {
        public DictionaryContainer(Address address, string[] lines)
            : base(address, Util.ParseOFDictionaryNew(lines))
        {
        }

        [JsonConstructor]
        public DictionaryContainer(Address address, Foamonary foamonary)
            : base(address, foamonary)
        {
        }

        protected override void WriteTo(string filePath)
        {
            StringBuilder sb = new StringBuilder();
            Util.PrintOFDictionaryNew(Foamonary, 0, false, ref sb);
            File.WriteAllText(filePath, sb.ToString());
        }
    }

    /// <summary>
    /// A file holding one bare list, e.g. 0/air/Tambient. Its Foamonary holds one Foamist, keyed
    /// by the file name, with one text item per line between the outer brackets.
    /// </summary>
    public class ListContainer : FileContainer
    {
        public ListContainer(Address address, string[] lines)
            : base(address, new Foamonary())
        {
            Foamist list = new Foamist();
            foreach (string line in lines.Skip(1).Select(l => l.Trim()).TakeWhile(l => l != ")" && l != ");"))
            {
                if (line.Length > 0)
                {
                    list.AddValue(line);
                }
            }
            Foamonary.AddFoamist(address.FileName, list);
        }

        [JsonConstructor]
        private ListContainer(Address address, Foamonary foamonary)
            : base(address, foamonary)
        {
        }

        private Foamonary List => Foamonary.GetFoamonary(Address.FileName);

        public void Clear()
        {
            List.content.Clear();
        }

        protected override void WriteTo(string filePath)
        {
            File.WriteAllLines(filePath, new[] { "(" }.Concat(List.content.Values.Select(v => v.ToString()!)).Append(")"));
        }
    }

    /// <summary>A plain text file (.batch), kept line by line.</summary>
    public class TextContainer : FileContainer
    {
        public TextContainer(Address address, string[] lines)
            : base(address, new Foamonary())
        {
            Lines = lines;
        }

        public string[] Lines { get; }

        protected override void WriteTo(string filePath)
        {
            File.WriteAllLines(filePath, Lines);
        }
    }

    /// <summary>A shell script (#!/bin/sh), kept line by line.</summary>
    public class ScriptContainer : TextContainer
    {
        public ScriptContainer(Address address, string[] lines)
            : base(address, lines)
        {
        }
    }

    /// <summary>A surface mesh, written as ASCII STL (".stl" is added to a name without extension).</summary>
    public class MeshContainer : FileContainer
    {
        public MeshContainer(Address address, STLMesh mesh)
            : base(address, new Foamonary())
        {
            Mesh = mesh;
        }

        public STLMesh Mesh { get; }

        protected override void WriteTo(string filePath)
        {
            Mesh.WriteSTL(Path.HasExtension(filePath) ? filePath : filePath + ".stl");
        }
    }
}
