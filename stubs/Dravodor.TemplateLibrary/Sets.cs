// Small working replacement for Dravodor.TemplateLibrary.Sets: a dictionary's keys or values as an array.
using System.Collections.Generic;
using System.Linq;

namespace Dravodor.TemplateLibrary
{
    public static class Sets
    {
        public static TKey[] GetKeyArray<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            return dictionary.Keys.ToArray();
        }

        public static TValue[] GetValueArray<TKey, TValue>(this IDictionary<TKey, TValue> dictionary)
        {
            return dictionary.Values.ToArray();
        }
    }
}
