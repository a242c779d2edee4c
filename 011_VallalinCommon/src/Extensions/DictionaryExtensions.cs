/*
 * Adds an insert-or-overwrite helper for any IDictionary.
 */
using System.Collections.Generic;

namespace Vallalin.Common.Extensions
{
    public static class DictionaryExtensions
    {
        /// <summary>
        /// Добавить или обновить значение, если оно уже существует
        /// </summary>
        public static void AddOrUpdate<TK, TV>(this IDictionary<TK, TV> dictionary, TK key, TV value)
        {
            // Add throws on a duplicate key, so an existing key is overwritten through the indexer
            // instead; the check and the write are separate calls, not one atomic step.
            if (dictionary.ContainsKey(key))
            {
                dictionary[key] = value;
            }
            else
            {
                dictionary.Add(key, value);
            }
        }
    }
}
