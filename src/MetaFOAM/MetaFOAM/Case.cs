using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MetaFOAM
{
    /// <summary>
    /// An OpenFOAM case built from a template: the file containers that belong to no region,
    /// to which the regions' containers are added, and the folder it is written to.
    /// </summary>
    public abstract class Case
    {
        /// <summary>The Templates folder beside the assembly.</summary>
        public static string TemplatesDirectory =>
            Path.Combine(Path.GetDirectoryName(typeof(Case).Assembly.Location)!, "Templates");

        protected Case(string caseName, string workDir)
        {
            CaseDir = Path.Combine(workDir, caseName);
            Util.ParseMultiRegionOFCase(Path.Combine(TemplatesDirectory, GetRegionDirectoryPath()), out List<FileContainer> fcs, out _);
            FileContainers = fcs.Where(fc => fc.Address.SubFolder.Length == 0 && fc.Address.DeeperFolders.Length == 0).ToList();
        }

        public string CaseDir { get; }

        public List<FileContainer> FileContainers { get; }

        /// <summary>The template case folder, relative to <see cref="TemplatesDirectory"/>.</summary>
        public abstract string GetRegionDirectoryPath();

        public bool TryGetFileContainer(Address address, out FileContainer fileContainer, out int index, bool throwIfNotFound = false)
        {
            index = FileContainers.FindIndex(fc => fc.Address.EqualTo(address));
            if (index < 0)
            {
                if (throwIfNotFound)
                {
                    throw new Exception($"File '{address}' was not found in the case");
                }
                fileContainer = null!;
                return false;
            }
            fileContainer = FileContainers[index];
            return true;
        }

        /// <summary>Replaces the container of an equal address, else appends it.</summary>
        public void AddFileContainer(FileContainer fileContainer)
        {
            if (TryGetFileContainer(fileContainer.Address, out _, out int index))
            {
                FileContainers[index] = fileContainer;
            }
            else
            {
                FileContainers.Add(fileContainer);
            }
        }

        public List<DictionaryContainer> GetDictionaryContainers()
        {
            return FileContainers.OfType<DictionaryContainer>().ToList();
        }

        public List<ListContainer> GetListContainers()
        {
            return FileContainers.OfType<ListContainer>().ToList();
        }

        /// <summary>Writes every container below <see cref="CaseDir"/>.</summary>
        public void Write()
        {
            foreach (FileContainer fc in FileContainers)
            {
                fc.Write(CaseDir);
            }
        }
    }

    /// <summary>
    /// One region of a multi-region case: the template files of its folder (0/name, system/name, ...)
    /// and the entries it puts into its setting.
    /// </summary>
    public abstract class Region
    {
        protected Region(string name, string templateCaseDir)
        {
            Name = name;
            Util.ParseMultiRegionOFCase(templateCaseDir, out List<FileContainer> fcs, out _);
            FileContainers = fcs.Where(fc => fc.Address.SubFolder == name).ToList();
        }

        public string Name { get; }

        public Setting Setting { get; } = new Setting();

        public List<FileContainer> FileContainers { get; }

        public virtual void ProcessEntries(Case c)
        {
        }
    }
}
