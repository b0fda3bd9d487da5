/*
 * Decides which moves must run together for a chosen row of a move list, and returns them only if
 * they can run against the slots' current contents. A Standard move stands alone and is checked
 * directly. Any other move belongs to a swap sequence that opens with a SwapBuffer move and closes
 * at a move flagged EndsSwap. The whole sequence is replayed in order by CanRunInOrder. An empty
 * array means nothing runnable.
 */
using System.Collections.Generic;
using System.Linq;

namespace StoreOrganizer
{
    internal static class TransferSelection
    {
        /// <summary>
        /// Example: purposes Standard, SwapBuffer, SwapTarget, SwapReturn (EndsSwap) with index 2
        /// gives start 1, end 3, and a sequence of three moves.
        /// </summary>
        internal static IReadOnlyList<Move> ForRow(IReadOnlyList<Move> moves, int index)
        {
            if (index < 0 || index >= moves.Count)
                return System.Array.Empty<Move>();
            var move = moves[index];
            if (move.Purpose == MovePurpose.Standard)
                return !move.From.Locked && !move.To.Locked && move.Quantity > 0
                    && move.From.ProductId == move.Product.Id && move.From.Quantity >= move.Quantity
                    && move.To.CanPlace(move.Product, move.To.ProductId, move.To.Quantity, false)
                    && (long)move.To.Quantity + move.Quantity <= move.To.Capacity(move.Product)
                    ? new[] { move }
                    : System.Array.Empty<Move>();
            // Walk back until the previous move is Standard or closes an earlier swap.
            var start = index;
            while (start > 0 && !moves[start - 1].EndsSwap
                   && moves[start - 1].Purpose != MovePurpose.Standard)
                start--;
            // A sequence that does not open with a buffer step is rejected.
            if (moves[start].Purpose != MovePurpose.SwapBuffer)
                return System.Array.Empty<Move>();
            // Walk forward to the closing move; it may be the chosen row itself.
            var end = index;
            while (end < moves.Count && moves[end].Purpose != MovePurpose.Standard
                   && !moves[end].EndsSwap)
                end++;
            // Running off the list, or stopping at a Standard move, leaves the swap unclosed.
            if (end == moves.Count || !moves[end].EndsSwap)
                return System.Array.Empty<Move>();
            var sequence = moves.Skip(start).Take(end - start + 1).ToArray();
            return CanRunInOrder(sequence) ? sequence : System.Array.Empty<Move>();
        }
        
        static bool CanRunInOrder(IReadOnlyList<Move> moves)
        {
            // Snapshot each distinct slot's product and quantity so later moves see the effects of
            // earlier ones.
            var counts = moves.SelectMany(move => new[] { move.From, move.To })
                .Distinct()
                .ToDictionary(slot => slot, slot => (slot.ProductId, slot.Quantity));
            foreach (var move in moves)
            {
                var source = counts[move.From];
                var target = counts[move.To];
                if (move.From.Locked || move.To.Locked || move.Quantity <= 0
                    || source.ProductId != move.Product.Id || source.Quantity < move.Quantity)
                    return false;
                // A depot move needs a depot already holding this product; its room is BoxCapacity
                // minus the count. Other moves ask CanPlace with the simulated contents.
                var room = move.Purpose == MovePurpose.Depot
                    ? move.To.IsDepot && target.ProductId == move.Product.Id && target.Quantity > 0
                        ? move.To.BoxCapacity - target.Quantity : 0
                    : move.To.CanPlace(move.Product, target.ProductId, target.Quantity, move.UsesSwapSupport)
                        ? move.To.Capacity(move.Product) - target.Quantity : 0;
                if (room < move.Quantity) return false;
                var next = source.Quantity - move.Quantity;
                // A drained source gets product -1, so a later move cannot take from it.
                counts[move.From] = (next == 0 ? -1 : source.ProductId, next);
                counts[move.To] = (move.Product.Id, target.Quantity + move.Quantity);
            }
            return true;
        }
    }
}
