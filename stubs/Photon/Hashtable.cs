// Stand-in for Photon's Hashtable (ExitGames.Client.Photon): the dictionary that room and
// player custom properties are kept and sent in. Reading a missing key gives null.
using System.Collections.Generic;

namespace ExitGames.Client.Photon
{
    public class Hashtable : Dictionary<object, object>
    {
        /// <summary>The value at key, or null when the key is missing.</summary>
        public new object this[object key]
        {
            get => TryGetValue(key, out var value) ? value : null;
            set => base[key] = value;
        }
    }
}
