// Stand-in for the one member of the Swan library that the agent uses, which is not served on
// NuGet here (see the README).
using System.Collections.Generic;

namespace Swan
{
    public static class CollectionExtensions
    {
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dict, TKey key, TValue defaultValue = default)
        {
            return dict.TryGetValue(key, out var value) ? value : defaultValue;
        }
    }
}
