using System;
using System.Collections.Generic;
using System.Globalization;

namespace MetaFOAM
{
    /// <summary>A dotted key into a file, e.g. "actions.0.sourceInfo.outsidePoints".</summary>
    public class EntryKey
    {
        private readonly string[] _keys;

        public EntryKey(params string[] keys)
        {
            _keys = keys;
        }

        public override string ToString()
        {
            return string.Join(".", _keys);
        }
    }

    /// <summary>
    /// One change to one file of a case or region: the value (a string, Foamonary or Foamist)
    /// set at the key, or added to the collection at the key.
    /// </summary>
    public class Entry
    {
        private readonly Address _address;
        private readonly EntryKey _key;
        private readonly object _value;
        private readonly bool _addToLast;

        public Entry(Address address, EntryKey key, object value, bool addToLast = false)
        {
            _address = address;
            _key = key;
            // A number is kept as its invariant text.
            _value = value is IConvertible and not string ? Convert.ToString(value, CultureInfo.InvariantCulture)! : value;
            _addToLast = addToLast;
        }

        public string Modify(Case holder)
        {
            return Modify(holder.FileContainers);
        }

        public string Modify(Region holder)
        {
            return Modify(holder.FileContainers);
        }

        private string Modify(List<FileContainer> fileContainers)
        {
            if (!Util.TryGetFileContainer(fileContainers, _address, out FileContainer? fc))
            {
                return $"FAILED MODIFICATION: File '{_address}' was not found for entry '{_key}'";
            }
            Util.Modify(fc!, _key.ToString(), _value, _addToLast, out string log);
            return log;
        }
    }

    /// <summary>A list of entries to apply together.</summary>
    public class Setting
    {
        public List<Entry> Entries { get; } = new List<Entry>();

        public void AddEntry(Entry entry)
        {
            Entries.Add(entry);
        }

        public void AddSetting(Setting setting)
        {
            Entries.AddRange(setting.Entries);
        }
    }
}
