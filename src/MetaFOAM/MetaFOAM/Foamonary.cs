using System.Collections.Generic;
using System.Linq;

namespace MetaFOAM
{
    /// <summary>
    /// One OpenFOAM dictionary. Values are strings, nested <see cref="Foamonary"/> dictionaries
    /// or <see cref="Foamist"/> lists; keys keep the order in which they were added.
    /// </summary>
    public class Foamonary
    {
        public Dictionary<string, object> content { get; set; } = new Dictionary<string, object>();

        public void AddValue(string key, string value)
        {
            content[key] = value;
        }

        public void AddFoamanary(string key, Foamonary foamonary)
        {
            content[key] = foamonary;
        }

        public void AddFoamist(string key, Foamist foamist)
        {
            content[key] = foamist;
        }

        public bool ContainsKey(string key)
        {
            return content.ContainsKey(key);
        }

        public bool TryGetValue(string key, out object? value)
        {
            return content.TryGetValue(key, out value);
        }

        public bool Remove(string key)
        {
            return content.Remove(key);
        }

        public int Count()
        {
            return content.Count;
        }

        public Foamonary GetFoamonary(string key)
        {
            return (Foamonary)content[key];
        }
    }

    /// <summary>
    /// One OpenFOAM list. A plain item is keyed by its position ("0", "1", ...); a dictionary or
    /// list inside the list is keyed by the word in front of it, or by its position when it has none.
    /// </summary>
    public class Foamist : Foamonary
    {
        public void AddValue(string value)
        {
            content[Count().ToString()] = value;
        }

        public void AddFoamanary(Foamonary foamonary, int index)
        {
            content[(index == -1 ? Count() : index).ToString()] = foamonary;
        }

        /// <summary>The item at the given position as text (a nested item gives its key).</summary>
        public string GetValue(int position)
        {
            KeyValuePair<string, object> item = content.ElementAt(position);
            return item.Value as string ?? item.Key;
        }

        public string GetLastKey()
        {
            return content.Keys.Last();
        }

        public object GetLastValue()
        {
            return content.Values.Last();
        }
    }
}
