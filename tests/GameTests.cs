/*
 * Runs the plug-in's trip, designation, fence and map code against the example store on the stub
 * engine. Each test first calls Support.Start to rebuild the store, and then drives work either by
 * starting a coroutine on NPC_Manager.Instance and running one Engine.Frame, or through the
 * Support.Open host's text commands. Refusing makes AddItemToRow do nothing on one shelf or on all
 * of them, so that a trip fails partway. The static refused field is shared by Refuse and
 * Refusing, so these tests rely on running one at a time.
 */
using System;
using System.Linq;
using HarmonyLib;
using Mirror;
using StarterAssets;
using StoreOrganizer.Example;
using UnityEngine;
using Xunit;

namespace StoreOrganizer.Tests
{
    /// <summary>
    /// The parts that act on the game: trips, their refusals, slot designation, the employee
    /// fence and the map reader, on the example's store.
    /// </summary>
    public class GameTests
    {
        static Data_Container refused;
        /// <summary>
        /// Harmony prefix: returning false skips AddItemToRow. With refused null it is always
        /// false, so every shelf refuses. With refused set, only that shelf gets false and the
        /// others run the original.
        /// </summary>
        static bool Refuse(Data_Container __instance) => refused != null && __instance != refused;
        /// <summary>
        /// Empty postfix whose only effect is to add another patch to NPC_Manager.FixedUpdate.
        /// </summary>
        static void Nothing() { }

        /// <summary>
        /// While the body runs, AddItemToRow does nothing on the given shelf, or on every shelf.
        /// </summary>
        static void Refusing(Data_Container shelf, Action body)
        {
            var patch = new Harmony("tests.refuse");
            refused = shelf;
            patch.Patch(AccessTools.Method(typeof(Data_Container), "AddItemToRow"), prefix: new HarmonyMethod(typeof(GameTests), nameof(Refuse)));
            // Unpatching and clearing refused in finally restores AddItemToRow even when an
            // assertion in the body throws, so later tests see the original behaviour.
            try { body(); } finally { patch.UnpatchAll(patch.Id); refused = null; }
        }

        /// <summary>
        /// Builds the Slot that the plug-in would describe for position index of a fixture. The Id
        /// is the ten-digit fixture id and the one-based three-digit position, so fixture 101 at
        /// index 2 gives "0000000101/003". Stock holds product and quantity pairs, read at index*2
        /// and index*2+1. Categories and BoxCapacity are fixed values for the tests.
        /// </summary>
        static Slot SlotOf(Fixture fixture, int index)
        {
            var shelf = fixture.Container;
            return new Slot { Id = $"{fixture.Id:D10}/{index + 1:D3}", Index = index, ProductId = fixture.Stock[index * 2], Quantity = fixture.Stock[index * 2 + 1], Equipment = shelf.containerClass,
                Length = shelf.shelfLength, Width = shelf.shelfWidth, Height = shelf.shelfHeight, Categories = new[] { 0, 1 }, IsDepot = fixture.IsDepot, BoxCapacity = 10 };
        }

        /// <summary>
        /// Runs one trip of units of the product from a slot to another, as RunMoves does.
        /// </summary>
        static (string Detail, bool Risk, int Delivered, bool Finished) Trip(uint from, int fromIndex, uint to, int toIndex, int product, int units, MovePurpose purpose = MovePurpose.Standard)
        {
            var shot = GameReader.Read();
            // Shop fixtures and depot fixtures go into one lookup by Id; ToDictionary throws if
            // the two share an id.
            var fixtures = shot.Fixtures.Concat(shot.Depot).ToDictionary(fixture => fixture.Id);
            var move = new Move { From = SlotOf(fixtures[from], fromIndex), To = SlotOf(fixtures[to], toIndex), Product = shot.Products[product], Quantity = units, Purpose = purpose };
            // The trip only runs when nothing blocks it, and the player to carry the box comes
            // from this same check.
            Assert.Null(TransferPilot.BlockReason(out var player, true));
            // Stays (null, false, 0, false) if the progress callback never fires within the frame,
            // and a test comparing it then fails.
            var result = default((string, bool, int, bool));
            NPC_Manager.Instance.StartCoroutine(TransferPilot.Run(move, fixtures[from], fixtures[to], player, units, (detail, risk, amount, finished) => result = (detail, risk, amount, finished), error => throw error));
            // One frame is enough because the stub runs a yielded IEnumerator to its end within
            // the same frame. Any other yielded value would leave the result unset.
            Engine.Frame();
            return result;
        }

        /// <summary>
        /// Product and quantity pairs, one pair per slot, in slot order.
        /// </summary>
        static int[] Slots(uint netId) => Host.Shelf(netId).productInfoArray;

        [Fact]
        public void TripDeliversOverflowIntoAStorageBoxAndClearsTheEmptiedLabel()
        {
            Support.Start();
            // Four units of product 3 move from slot 2 of shelf 101 to slot 3 of depot fixture
            // 201. After the trip, the emptied origin slot reads -1, 0.
            Assert.Equal(("Viagem confirmada: 4 unidade(s), caixa vazia e estoque preservado.", false, 4, true), Trip(101, 2, 201, 3, 3, 4, MovePurpose.Depot));
            Assert.Equal(new[] { 0, 8, 1, 5, -1, 0, -1, 0 }, Slots(101));
            Assert.Equal(new[] { 3, 10 }, Slots(201).Skip(6));
            // The player must be left holding an empty box, and the fence must be released after
            // the trip.
            Assert.Equal(0, FirstPersonController.Instance.GetComponent<PlayerNetwork>().extraParameter2);
            Assert.False(EmployeeFence.IsHeld(NPC_Manager.Instance));
        }

        [Fact]
        public void InterruptedTripPutsTheUnitsBackAndAnInconclusiveOneLocksFurtherRuns()
        {
            Support.Start();
            Refusing(Host.Shelf(102), () =>
                Assert.Equal(("Viagem interrompida. O que restava na caixa foi preservado na origem.", false, 0, false), Trip(101, 2, 102, 2, 3, 4)));
            Assert.Equal(new[] { 0, 8, 1, 5, 3, 4, -1, 0 }, Slots(101));
            var host = Support.Open(work: Support.Seeded());
            host.Run("click Reorganização", "click Gerar prévia");
            // Every shelf refuses, so none of the 16 units lands. The box keeps 6 of product 4,
            // the run is reported inconclusive, and the next preview is blocked with no confirm
            // button.
            Refusing(null, () => host.Run("click Confirmar lote de 16 unidades da prévia", "wait 0.5"));
            Assert.Contains("box · 6 × #4", host.Do("state"));
            Assert.Contains("label 0/16 unidades confirmadas. Viagem inconclusiva. Confira a caixa, os slots envolvidos e o depósito antes de continuar. Confira também os slots de apoio antes de continuar.", host.Screen());
            host.Run("click Gerar prévia");
            Assert.Contains("label Execução bloqueada após resultado inconclusivo. Confira a caixa, as estantes e o depósito.", host.Screen());
            Assert.DoesNotContain("Confirmar", host.Screen());
        }

        [Fact]
        public void TransfersAreRefusedWithTheReasonForEachUnsafeState()
        {
            // Each case breaks one condition on a freshly started store, and each must produce its
            // own reason. The same reason covers a box that is not empty and an equipped item
            // other than the empty box.
            var cases = new (Action Change, string Reason)[] {
                (() => NetworkServer.connections[1] = "guest", "As transferências exigem que o anfitrião esteja sozinho na loja."),
                (() => GameData.Instance.isSupermarketOpen = true, "Feche a loja antes de transferir."),
                (() => StoreBuilder.SetCustomers(1), "Aguarde a saída dos clientes."),
                (() => NPC_Manager.Instance.employeeParentOBJ = null, "Aguarde a inicialização do controle de funcionários."),
                (() => GameData.Instance.GetComponent<NetworkSpawner>().isSaving = true, "Aguarde o fim do salvamento."),
                (() => FirstPersonController.Instance.GetComponent<PlayerNetwork>().extraParameter2 = 1, "Equipe uma caixa comum vazia antes de abrir o painel."),
                (() => FirstPersonController.Instance.GetComponent<PlayerNetwork>().equippedItem = 2, "Equipe uma caixa comum vazia antes de abrir o painel."),
                (() => FirstPersonController.Instance.GetComponent<PlayerPermissions>().restockPermission = false, "O jogador não tem permissão de reposição."),
                (() => StatisticsManager.Instance = null, "Aguarde a inicialização da loja."),
            };
            foreach (var (change, reason) in cases)
            {
                Support.Start();
                change();
                Assert.Equal(reason, TransferPilot.BlockReason(out _, true));
            }
            // With false as the second argument, a missing restock permission no longer blocks.
            Support.Start();
            FirstPersonController.Instance.GetComponent<PlayerPermissions>().restockPermission = false;
            Assert.Null(TransferPilot.BlockReason(out _, false));
        }

        [Fact]
        public void DesignationAssignsOnlyAnEmptySlotAProductOffDisplay()
        {
            Support.Start();
            var shelf = GameReader.Read().Fixtures.First(fixture => fixture.Id == 102);
            (bool, string) Designate(int index, int product)
            {
                var result = default((bool, string));
                NPC_Manager.Instance.StartCoroutine(ShelfDesignation.Apply(shelf, index, product, (applied, detail) => result = (applied, detail), error => throw error));
                Engine.Frame();
                return result;
            }
            // Slot 2 of shelf 102 is empty, so product 5 is assigned with quantity 0 (5, 0 below).
            // Repeating the call gives a different message. Slot 0 is not empty and is refused.
            // Product 4 at index 5 gets the catalogue-changed refusal.
            Assert.Equal((true, "Produto atribuído à posição vazia. O repositor pode abastecê-la quando houver estoque."), Designate(2, 5));
            Assert.Equal(new[] { 5, 0 }, Slots(102).Skip(4).Take(2));
            Assert.Equal((true, "Produto atribuído à posição vazia para reposição."), Designate(2, 5));
            Assert.Equal((false, "A posição deixou de estar vazia."), Designate(0, 5));
            Assert.Equal((false, "O catálogo ou a exposição mudou. Atualize a lista e selecione o produto novamente."), Designate(5, 4));
            Assert.False(EmployeeFence.IsHeld(NPC_Manager.Instance));
        }

        [Fact]
        public void FenceSkipsOnlyTheHeldManagerUntilReleaseOrLeaseEndAndYieldsToOtherPatches()
        {
            Support.Start();
            var held = NPC_Manager.Instance;
            var free = new GameObject("Other").AddComponent<NPC_Manager>();
            Assert.True(EmployeeFence.TryAcquire(held));
            Assert.False(EmployeeFence.TryAcquire(free));
            // While held, the held manager's FixedUpdate is skipped but the other manager still
            // ticks, so only free.employeeTicks grows by one.
            int heldTicks = held.employeeTicks, freeTicks = free.employeeTicks;
            Engine.Frame();
            Assert.Equal((heldTicks, freeTicks + 1), (held.employeeTicks, free.employeeTicks));
            EmployeeFence.Release();
            Engine.Frame();
            Assert.Equal(heldTicks + 1, held.employeeTicks);
            Assert.True(EmployeeFence.TryAcquire(held));
            // Forty frames advance the stub clock by 4 seconds. The held manager is expected to
            // tick again 4 to 7 times within them, so the hold lapses on its own without a
            // Release.
            for (int frame = 0; frame < 40; frame++) Engine.Frame();
            Assert.InRange(held.employeeTicks - heldTicks - 1, 4, 7);
            EmployeeFence.Release();
            var other = new Harmony("tests.other");
            other.Patch(AccessTools.DeclaredMethod(typeof(NPC_Manager), "FixedUpdate"), postfix: new HarmonyMethod(typeof(GameTests), nameof(Nothing)));
            try
            {
                // With another patch on NPC_Manager.FixedUpdate, the fence refuses to hold, and
                // BlockReason reports it. After unpatching, the fence is available again.
                Assert.False(EmployeeFence.TryAcquire(held));
                Assert.Equal("Transferência indisponível: o controle dos funcionários não pôde ser isolado com os patches carregados.", TransferPilot.BlockReason(out _, true));
            }
            finally { other.UnpatchAll(other.Id); }
            Assert.True(EmployeeFence.Available());
        }

        [Fact]
        public void MapReadsLevelsLimitsEntrancesAndOnlyBoughtExpansions()
        {
            var store = Support.Store();
            // Limits given as {12, -1} on both axes read as a Rect from -1 to 12, that is (-1, -1,
            // 13, 13), so the order of the two values does not matter.
            store.Limits = new LimitsEntry { X = new[] { 12f, -1 }, Z = new[] { 12f, -1 } };
            store.Expansions = store.Expansions.Append(new ExpansionEntry { Center = new[] { 20f, 20 }, Size = new[] { .01f, 3 }, Bought = true }).ToArray();
            Support.Start(store);
            var map = StoreMapReader.Read(GameReader.Read());
            Assert.Equal(new Rect(-1, -1, 13, 13), map.BuildLimits);
            Assert.Equal(new Vector2(5, -1), map.Entrances.Single());
            // The appended expansion is index 2, and no entry with index 1 appears in the result.
            Assert.Equal(new[] { (0, new Rect(12, 1, 4, 8)), (2, new Rect(19.6f, 19.6f, .8f, .8f)) }, map.Expansions.Select(expansion => (expansion.Index, expansion.Area)));
            Assert.Equal(new[] { true, false, false }, map.Shelves.Select(shelf => shelf.HasPhysicalLevels));
            Assert.Equal(new[] { 1.2f, 1.2f, .6f, .6f }, map.Shelves[0].Positions.Select(position => (float)Math.Round(position.Height, 3)));
            Assert.Equal(new[] { -.3f, .3f, -.3f, .3f }, map.Shelves[0].Positions.Select(position => (float)Math.Round(position.Horizontal, 3)));
            Assert.Equal((new Vector2(6, 3), new Vector2(1.2f, .6f), 90f), (map.Shelves[2].Center, map.Shelves[2].Size, map.Shelves[2].Yaw));
            // After buildXLimit is set to (0, .5), the build limits read as null.
            LayoutReferences.Instance.buildXLimit = new Vector2(0, .5f);
            Assert.Null(StoreMapReader.Read(GameReader.Read()).BuildLimits);
        }
    }
}
