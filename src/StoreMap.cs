/*
 * Orders store map data: the category ids for a shelf, and shelf positions grouped into height
 * levels from the top down.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace StoreOrganizer
{
    internal sealed class ShelfPosition
    {
        internal int Index;
        internal float Height;
        internal float Horizontal;
    }

    internal static class StoreMapOrder
    {
        /// <summary>
        /// Local ids are used when there are any, otherwise aisle ids. For example, an empty local
        /// list with aisle {5, -1, 2, 5} gives [2, 5].
        /// </summary>
        internal static int[] AssignedCategories(IReadOnlyCollection<int> local, IEnumerable<int> aisle) =>
            (local != null && local.Count > 0 ? local : aisle ?? Enumerable.Empty<int>())
                .Where(id => id >= 0).Distinct().OrderBy(id => id).ToArray();

        /// <summary>
        /// Heights are keyed to hundredths, so 0.996 and 1.004 both round to 100 and share a level.
        /// Levels come highest first, and positions within a level are ordered by ascending
        /// Horizontal, then by Index.
        /// </summary>
        internal static IEnumerable<ShelfPosition[]> Levels(IEnumerable<ShelfPosition> positions) =>
            positions.GroupBy(position => (int)Math.Round(position.Height * 100f))
                .OrderByDescending(level => level.Key)
                .Select(level => level.OrderBy(position => position.Horizontal).ThenBy(position => position.Index).ToArray());
    }
}
