/*
 * Assigns a product to an empty shelf slot through the game's array command, which is invoked by
 * reflection, and then waits up to two seconds for the shelf's product array to show the change.
 * Apply is a coroutine that reports its outcome through the result callback. SlotWatch holds the
 * objects captured at the start so that StillValid can tell whether any of them has been replaced.
 * When TransferPilot says it is needed, an EmployeeFence is acquired around the command and
 * released in a finally block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Mirror;
using StarterAssets;
using UnityEngine;

namespace StoreOrganizer
{
    /* Sends the game's own array-assignment command to give an empty slot a
       product. A product already exposed elsewhere is not duplicated. */
    internal static class ShelfDesignation
    {
        /// <summary>
        /// Stock is read as pairs of product id and quantity. The method returns true as soon as
        /// any fixture has a pair for this product with a quantity above zero, and the offset + 1
        /// bound skips a trailing unpaired entry.
        /// </summary>
        private static bool HasExposedProduct(Snapshot inventory, int product)
        {
            foreach (Fixture fixture in inventory.Fixtures)
                for (int offset = 0; offset + 1 < fixture.Stock.Length; offset += 2)
                    if (fixture.Stock[offset] == product && fixture.Stock[offset + 1] > 0) return true;
            return false;
        }

        /// <summary>
        /// This is resolved once. It stays null if the game has no such method with three int
        /// parameters, and Apply reports that case instead of invoking it.
        /// </summary>
        private static readonly MethodInfo AssignSlot = AccessTools.DeclaredMethod(
            typeof(Data_Container),
            "CmdUpdateArrayValues",
            new Type[] { typeof(int), typeof(int), typeof(int) });

        /// <summary>
        /// Holds the objects captured when Apply starts, so that later checks notice if the game
        /// data, the manager or the shelf has been replaced.
        /// </summary>
        private struct SlotWatch
        {
            public GameData game;
            public NPC_Manager npc;
            public Data_Container shelf;
            public Fixture target;
            public int offset;
        }

        // The same owner/shelf/array predicate is used while waiting and for the final confirmation.
        private static bool StillValid(ref SlotWatch watch)
        {
            return GameReader.InStore && GameData.Instance == watch.game && NPC_Manager.Instance == watch.npc &&
                NetworkServer.active && NetworkServer.connections.Count == 1 && watch.shelf && watch.shelf.isServer &&
                watch.shelf.netId == watch.target.Id && watch.npc.shelvesOBJ && watch.shelf.transform.parent == watch.npc.shelvesOBJ.transform &&
                watch.shelf.productInfoArray != null && watch.offset >= 0 && watch.offset + 1 < watch.shelf.productInfoArray.Length;
        }

        /// <summary>
        /// Each early exit passes false and a localized reason to result. Only an exception thrown
        /// by the assignment command goes to log.
        /// </summary>
        internal static IEnumerator Apply(Fixture target, int index, int productId, Action<bool, string> result, Action<Exception> log,
            bool requireDepotStock = false)
        {
            FirstPersonController player = FirstPersonController.Instance;
            PlayerPermissions permissions = player ? player.GetComponent<PlayerPermissions>() : null;
            PlayerNetwork network = player ? player.GetComponent<PlayerNetwork>() : null;
            Data_Container shelf = target.Container;
            NPC_Manager npc = NPC_Manager.Instance;
            // Requires an active server with a single connection, the local player's network
            // component, restock permission from RequestRP, a server-side shelf, and a fixture
            // that is not a depot.
            if (!GameReader.InStore || !NetworkServer.active || NetworkServer.connections.Count != 1 || !network ||
                !network.isLocalPlayer || !permissions || !permissions.RequestRP() || !shelf || !shelf.isServer ||
                target.IsDepot || !npc.employeeParentOBJ)
            {
                result(false, InterfaceLanguage.T("A atribuição exige o anfitrião sozinho e com permissão de reposição.", "Assignment requires a solo host with restocking permission."));
                yield break;
            }
            SlotWatch watch;
            watch.target = target;
            watch.shelf = shelf;
            watch.npc = npc;
            watch.game = GameData.Instance;
            // Each slot uses two array entries: index 3 gives offset 6 for the product id and
            // offset 7 for the quantity.
            watch.offset = index * 2;
            // A nonzero quantity means the slot already holds stock, so it no longer counts as
            // empty.
            if (!StillValid(ref watch) || shelf.productInfoArray[watch.offset + 1] != 0)
            {
                result(false, InterfaceLanguage.T("A posição deixou de estar vazia.", "The slot is no longer empty."));
                yield break;
            }
            Snapshot inventory = GameReader.Read();
            // A fresh snapshot catches catalog changes made since the caller's selection. It also
            // stops a product that is already displayed with stock elsewhere from being placed
            // again.
            if (!inventory.Products.TryGetValue(productId, out Product product) || !product.Available ||
                HasExposedProduct(inventory, productId))
            {
                result(false, InterfaceLanguage.T("O catálogo ou a exposição mudou. Atualize a lista e selecione o produto novamente.", "The catalog or display changed. Refresh the list and select the product again."));
                yield break;
            }
            // When this is requested, the product must also appear in what UnexposedStock.Find
            // returns from the fixture and depot stock.
            if (requireDepotStock && !UnexposedStock.Find(inventory.Fixtures.Select(f => f.Stock),
                    inventory.Depot.Select(f => f.Stock)).ContainsKey(productId))
            {
                result(false, InterfaceLanguage.T("O produto não está mais disponível no depósito. Atualize a lista.", "The product is no longer in storage. Refresh the list."));
                yield break;
            }
            // The slot already names this product, so success is reported without sending the
            // command.
            if (shelf.productInfoArray[watch.offset] == productId)
            {
                result(true, InterfaceLanguage.T("Produto atribuído à posição vazia para reposição.", "Product assigned to the empty slot for restocking."));
                yield break;
            }
            if (AssignSlot == null)
            {
                result(false, InterfaceLanguage.T("Esta versão do jogo não oferece o comando de atribuição esperado.", "This game version does not provide the expected assignment command."));
                yield break;
            }
            bool fence = TransferPilot.NeedsFence(npc);
            // If the fence cannot be acquired, nothing is sent, and the finally below is never
            // entered, so no release is attempted.
            if (fence && !EmployeeFence.TryAcquire(npc))
            {
                result(false, InterfaceLanguage.T("Não foi possível pausar brevemente a reposição para atribuir a posição.", "Could not briefly pause restocking to assign the slot."));
                yield break;
            }
            try
            {
                try
                {
                    // Passes the offset, the product id and 0. The checks below then expect the
                    // product id at offset and 0 at offset + 1.
                    AssignSlot.Invoke(shelf, new object[] { watch.offset, productId, 0 });
                }
                catch (Exception error)
                {
                    log(error);
                    result(false, InterfaceLanguage.T("O jogo não confirmou a atribuição da posição.", "The game did not confirm the slot assignment."));
                    yield break;
                }
                // Real time is used so that the two-second limit does not depend on
                // Time.timeScale.
                float deadline = Time.realtimeSinceStartup + 2f;
                // Waits one frame at a time until the product id appears, the slot gains stock,
                // validity or the fence is lost, or the deadline passes.
                while (StillValid(ref watch) && shelf.productInfoArray[watch.offset + 1] == 0 && shelf.productInfoArray[watch.offset] != productId &&
                       Time.realtimeSinceStartup < deadline && (!fence || EmployeeFence.IsHeld(npc)))
                    yield return null;
                // The assignment is confirmed only when the slot is still valid, names the product
                // and still has zero quantity. A timeout or a slot that was filled in the meantime
                // reports failure.
                bool applied = StillValid(ref watch) && shelf.productInfoArray[watch.offset] == productId && shelf.productInfoArray[watch.offset + 1] == 0;
                result(applied, applied
                    ? InterfaceLanguage.T("Produto atribuído à posição vazia. O repositor pode abastecê-la quando houver estoque.", "Product assigned to the empty slot. Restockers can fill it when stock is available.")
                    : InterfaceLanguage.T("O jogo não confirmou a atribuição da posição. Atualize o inventário para conferir.", "The game did not confirm the slot assignment. Refresh the inventory to check."));
            }
            finally
            {
                if (fence)
                    EmployeeFence.Release();
            }
        }
    }
}
