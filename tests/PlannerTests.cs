/*
 * Tests the move planner, the choice of which planned moves may run together, and the slot and
 * storage-box arithmetic beneath them. Each test builds slots and a product catalog with the
 * helpers, runs Planner.Create, and compares the move list, flattened to text by Steps, or the
 * single issue message against the expected output. The swap tests reuse the moves that
 * Planner.Create returns and edit their slots to check TransferSelection.ForRow.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace StoreOrganizer.Tests
{
    /// <summary>
    /// The planner, the selection of runnable rows, and the slot and box arithmetic they rest on.
    /// Slots are 1.2 × 0.5 × 0.4 and products 0.25 × 0.2 × 0.2 unless said, so a slot holds 8.
    /// </summary>
    public class PlannerTests
    {
        /// <summary>
        /// Product ids, which also serve as slot product and desired-product values; -1 means none.
        /// </summary>
        const int X = 1, Y = 2, Z = 3;

        static Product Item(int id, int category = 0, float length = .25f) =>
            new Product { Id = id, Name = "P" + id, Category = category, Equipment = 1, Available = true, X = length, Y = .2f, Z = .2f };

        /// <summary>
        /// Slots get category 0 when no categories are passed, so passing another category makes
        /// the slot unable to hold the default products.
        /// </summary>
        static Slot At(string id, int product = -1, int quantity = 0, int desired = -1, float length = 1.2f, params int[] categories) =>
            new Slot { Id = id, Fixture = id, ProductId = product, Quantity = quantity, DesiredProduct = desired, Equipment = 1, Length = length, Width = .5f, Height = .4f, Categories = categories.Length == 0 ? new[] { 0 } : categories };

        /// <summary>
        /// A depot slot outside the scope with a capacity of 10, used as a storage box during
        /// swaps.
        /// </summary>
        static Slot Box(string id, int product, int quantity) => new Slot { Id = id, IsDepot = true, InScope = false, ProductId = product, Quantity = quantity, BoxCapacity = 10 };

        static Dictionary<int, Product> Catalog(params Product[] products) => products.ToDictionary(product => product.Id);

        /// <summary>
        /// Each move becomes "Purpose From&gt;To QuantityxProduct", plus "end" when it closes a
        /// swap and "map" when it comes from a map request.
        /// </summary>
        static string Steps(Plan plan) => string.Join(", ", plan.Moves.Select(move => $"{move.Purpose} {move.From.Id}>{move.To.Id} {move.Quantity}x{move.Product.Id}{(move.EndsSwap ? " end" : "")}{(move.MapRequest ? " map" : "")}"));

        /// <summary>
        /// Target t holds 8 X and wants Z; donor d holds 8 Z but takes back only 4 X; t holds only 6 Z.
        /// </summary>
        static Plan Swap(Slot buffer)
        {
            // The expected swap conserves items: t sends 4 X to the buffer and 4 to box bx, which
            // is 8, and d sends 2 Z to bz and 6 to t, which is also 8.
            var slots = new[] { At("t", X, 8, Z), At("d", Z, 8, length: .6f), buffer, Box("bx", X, 2), Box("bz", Z, 1) };
            return Planner.Create(slots, Catalog(Item(X), Item(Y), Item(Z, length: .35f)));
        }

        [Fact]
        public void MapRequestRunsFirstAndIsRefusedWithoutStock()
        {
            // The map request asks for 3 from s. The stock of 5 covers it, and the other 2 still
            // reach u. With a stock of 2 the request is refused with no partial move.
            var target = At("t", desired: X);
            target.MapOnly = true; target.MapSource = "s"; target.MapQuantity = 3;
            Assert.Equal("Standard s>t 3x1 map, Standard s>u 2x1", Steps(Planner.Create(new[] { At("s", X, 5), target, At("u", desired: X) }, Catalog(Item(X)))));
            var refused = Planner.Create(new[] { At("s", X, 2), target }, Catalog(Item(X)));
            Assert.Empty(refused.Moves);
            Assert.Equal("t [1] · pedido do mapa pendente: confira a origem, o estoque e o espaço no destino.", refused.Issues.Single());
        }

        [Fact]
        public void PreferenceIsFilledFromSlotsThatCannotHoldItFirstAndNeverFromSlotsThatWantIt()
        {
            // b is in category 1 and cannot hold X, so it empties first. a follows with 3, filling
            // t to its 8. c wants X and is never drawn from.
            var slots = new[] { At("a", X, 3), At("b", X, 5, categories: 1), At("c", X, 4, desired: X), At("t", desired: X) };
            Assert.Equal("Standard b>t 5x1, Standard a>t 3x1", Steps(Planner.Create(slots, Catalog(Item(X)))));
            var empty = Planner.Create(new[] { At("t", desired: X) }, Catalog(Item(X)));
            Assert.Equal("t [1] · P1 sem estoque disponível no escopo. Troca pendente.", empty.Issues.Single());
        }

        [Fact]
        public void SwapGoesThroughTemporarySlotsAndStorageBoxesInOrder()
        {
            Assert.Equal("SwapBuffer t>b 4x1, Depot t>bx 4x1, Depot d>bz 2x3, SwapTarget d>t 6x3, SwapReturn b>d 4x1 end", Steps(Swap(At("b"))));
            // A buffer already holding Y blocks the whole swap, not just its first step.
            var stuck = Swap(At("b", Y, 1));
            Assert.Empty(stuck.Moves);
            Assert.StartsWith("t [1] · troca pendente", stuck.Issues.Single());
        }

        [Fact]
        public void LeftoversGoToHigherPriorityThenSlotsHoldingThemThenMostRoom()
        {
            var low = At("e"); var high = At("b"); var holding = At("c", X, 2); var roomy = At("f", length: 2.4f);
            high.Priority = holding.Priority = roomy.Priority = 5;
            // s cannot hold X, so all 24 must leave. Among the priority-5 slots, c, which already
            // holds 2, takes 6 to reach 8. f, with twice the length, takes 16. b gets the
            // remaining 2. The low-priority slot e gets nothing.
            var plan = Planner.Create(new[] { At("s", X, 24, categories: 1), low, high, holding, roomy }, Catalog(Item(X)));
            Assert.Equal("Standard s>c 6x1, Standard s>f 16x1, Standard s>b 2x1", Steps(plan));
            var stranded = Planner.Create(new[] { At("s", X, 3, categories: 1) }, Catalog(Item(X)));
            Assert.Equal("s · 3 un. de P1 permanecem na origem por falta de destino.", stranded.Issues.Single());
        }

        [Fact]
        public void InvalidOrDuplicateSlotsStopThePlan()
        {
            // The cases are a duplicate id, a quantity with no product, a negative quantity, and a
            // blank id.
            foreach (var slots in new[] { new[] { At("a", X, 1), At("a") }, new[] { At("a", -1, 2) }, new[] { At("a", X, -1) }, new[] { At(" ") } })
            {
                var plan = Planner.Create(slots, Catalog(Item(X)));
                Assert.Empty(plan.Moves);
                Assert.Equal("Inventário inválido ou IDs de slot duplicados. Atualize a leitura.", plan.Issues.Single());
            }
        }

        [Fact]
        public void SelectionTakesAStandardRowAloneAndAWholeSwapThatCanRun()
        {
            var fill = Planner.Create(new[] { At("a", X, 3), At("b", X, 5, categories: 1), At("t", desired: X) }, Catalog(Item(X)));
            // A standard row is selected alone, and a locked destination empties the selection.
            Assert.Same(fill.Moves[1], TransferSelection.ForRow(fill.Moves, 1).Single());
            fill.Moves[1].To.Locked = true;
            Assert.Empty(TransferSelection.ForRow(fill.Moves, 1));
            var swap = Swap(At("b")).Moves;
            // Any row of a swap selects all five moves. A swap cut off before its ending move
            // selects nothing.
            Assert.Equal(swap, TransferSelection.ForRow(swap, 3));
            Assert.Empty(TransferSelection.ForRow(swap.Take(4).ToList(), 2));
            swap[0].To.ProductId = Y; swap[0].To.Quantity = 1;
            Assert.Empty(TransferSelection.ForRow(swap, 2));
        }

        [Fact]
        public void BoxLoadsAreBoundByEveryLimitAndConserveItems()
        {
            // In these cases the load is the smallest limit given, and a negative limit gives
            // zero.
            Assert.Equal(3, BoxTrip.LoadSize(9, 10, 3, 7));
            Assert.Equal(4, BoxTrip.LoadSize(4, 10, 9, 7));
            Assert.Equal(0, BoxTrip.LoadSize(9, 10, 5, -2));
            Assert.True(BoxTrip.Conserved(5, 3, 3, 4, 1));
            Assert.False(BoxTrip.Conserved(5, 3, 3, 4, 2));
            Assert.False(BoxTrip.Conserved(5, 3, 6, 2, 0));
            // Every argument at int.MaxValue must still pass, so the check cannot fail through
            // overflow.
            Assert.True(BoxTrip.Conserved(int.MaxValue, int.MaxValue, int.MaxValue, int.MaxValue, 0));
        }

        [Fact]
        public void SlotCapacityAndPlacementFollowSizesCategoriesAndReservations()
        {
            var slot = At("a");
            Assert.Equal(8, slot.Capacity(Item(X)));
            Assert.Equal(2, slot.Capacity(Item(X, length: 2f)));
            // Expected capacities: 8 for the default product, 2 for a 2-long product, 24 for a
            // thinner stackable one, and 0 for other equipment or when the minimum volume is
            // unmet.
            Assert.Equal(24, slot.Capacity(new Product { Equipment = 1, X = .25f, Y = .1f, Z = .2f, Stackable = true }));
            Assert.Equal(0, slot.Capacity(new Product { Equipment = 2, X = .25f, Y = .2f, Z = .2f }));
            slot.MinimumVolume = 1;
            Assert.Equal(0, slot.Capacity(Item(X)));
            slot.MinimumVolume = 0;
            // The arguments after the product are the product the slot currently holds and its
            // quantity. A true fourth argument admits a product outside the slot's categories.
            Assert.True(slot.CanPlace(Item(X), -1, 0));
            Assert.False(slot.CanPlace(Item(X), Y, 1));
            Assert.False(slot.CanPlace(Item(X), X, 8));
            Assert.False(slot.CanPlace(Item(X, category: 4), -1, 0));
            Assert.True(slot.CanPlace(Item(X, category: 4), -1, 0, true));
            slot.DesiredProduct = Z;
            Assert.False(slot.CanPlace(Item(X), -1, 0));
            // Once a desired product is set, only that product is accepted, even over a different
            // current product when the quantity is 0.
            Assert.True(slot.CanPlace(Item(Z), Y, 0));
        }
    }
}
