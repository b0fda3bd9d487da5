/*
 * Totals depot stock for products that appear on no sales shelf. Each shelf is a flat array of
 * product and quantity pairs.
 */
using System.Collections.Generic;
using System.Linq;

namespace StoreOrganizer
{
    static class UnexposedStock
    {
        internal static Dictionary<int, long> Find(IEnumerable<int[]> sales,
            IEnumerable<int[]> depot)
        {
            var exposed = new HashSet<int>(Pairs(sales).Select(pair => pair.Product));
            var result = new Dictionary<int, long>();
            foreach (var (product, quantity) in Pairs(depot))
            {
                if (exposed.Contains(product)) continue;
                // A missing product reads as 0, so repeated entries add up, e.g. 7 and 5 give 12.
                result.TryGetValue(product, out var current);
                result[product] = current + quantity;
            }
            return result;
        }
        static IEnumerable<(int Product, int Quantity)> Pairs(IEnumerable<int[]> shelves)
        {
            foreach (var shelf in shelves)
                for (var i = 0; i + 1 < shelf.Length; i += 2)
                    if (shelf[i] >= 0 && shelf[i + 1] > 0)
                        yield return (shelf[i], shelf[i + 1]);
        }
    }
}
