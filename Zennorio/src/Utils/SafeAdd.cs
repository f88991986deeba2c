using System.Collections;

namespace Zennorio.Utils
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Adds the entry unless the key is already there (e.g. to <see cref="System.Exception.Data"/>). Never throws.
        /// </summary>
        /// <returns>True if the entry was added.</returns>
        public static bool SafeAdd(this IDictionary dictionary, object key, object value)
        {
            try
            {
                // A null dictionary or key returns false instead of throwing. An existing key is
                // never overwritten.
                if (dictionary == null || key == null || dictionary.Contains(key))
                {
                    return false;
                }

                dictionary.Add(key, value);
                return true;
            }
            catch
            {
                // Exceptions from Add, e.g. on a read-only or fixed-size dictionary, turn into
                // false.
                return false;
            }
        }
    }
}
