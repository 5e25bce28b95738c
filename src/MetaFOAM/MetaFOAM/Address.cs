using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace MetaFOAM
{
    public enum TopFolder
    {
        undefined,
        Zero,
        constant,
        system
    }

    /// <summary>
    /// Where a file sits in a case: top folder (0, constant, system), region folder, deeper
    /// folders and file name.
    /// </summary>
    public class Address
    {
        public TopFolder TopFolder { get; }
        public string SubFolder { get; }
        public string[] DeeperFolders { get; }
        public string FileName { get; }

        public Address(TopFolder topFolder, string fileName)
            : this(topFolder, string.Empty, Array.Empty<string>(), fileName)
        {
        }

        public Address(TopFolder topFolder, string subFolder, string fileName)
            : this(topFolder, subFolder, Array.Empty<string>(), fileName)
        {
        }

        /// <summary>With <paramref name="isFolder"/> false, the address of a file directly in the top folder;
        /// with true, the address of the folder of that name.</summary>
        public Address(TopFolder topFolder, string fileName, bool isFolder)
            : this(topFolder, isFolder ? fileName : string.Empty, Array.Empty<string>(), isFolder ? string.Empty : fileName)
        {
        }

        [JsonConstructor]
        public Address(TopFolder topFolder, string subFolder, string[] deeperFolders, string fileName)
        {
            TopFolder = topFolder;
            SubFolder = subFolder ?? string.Empty;
            DeeperFolders = deeperFolders ?? Array.Empty<string>();
            FileName = fileName ?? string.Empty;
        }

        public bool EqualTo(Address other)
        {
            return TopFolder == other.TopFolder
                && SubFolder == other.SubFolder
                && DeeperFolders.SequenceEqual(other.DeeperFolders)
                && FileName == other.FileName;
        }

        /// <summary>The path relative to the case folder, e.g. "system/air/topoSetDict".</summary>
        public override string ToString()
        {
            List<string> parts = new List<string> { TopFolder == TopFolder.Zero ? "0" : TopFolder.ToString(), SubFolder };
            parts.AddRange(DeeperFolders);
            parts.Add(FileName);
            return string.Join("/", parts.Where(p => !string.IsNullOrEmpty(p)));
        }
    }
}
