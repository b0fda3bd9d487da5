/*
 * Builds a flat X/Z map of the store from a fixture inventory: shelf footprints with per-slot
 * level positions, build limits, active entrances and purchased expansion areas. It also checks
 * whether a product transfer may start and runs one box trip as a coroutine that yields null while
 * it waits for the game to apply each step. A trip removes units one at a time from a source slot
 * and adds them to a destination slot through the container's row methods. After each step it
 * checks the slot counts, the held box, funds, prices and stock totals against expected values,
 * and puts unplaced units back at the source when a trip is cut short. Run takes the player that
 * BlockReason hands back, and it holds the employee fence from start to finish unless the caller
 * keeps it with retainFence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror;
using StarterAssets;
using UnityEngine;

namespace StoreOrganizer {
	/// <summary>
	/// One shelf on the map: Center and Size are world X/Z values in metres, and Yaw is the shelf's
	/// world Y rotation in degrees. Size is not rotated, so Yaw must be applied to it.
	/// </summary>
	internal sealed class MapShelf {
		public uint Id;
		public Vector2 Center;
		public Vector2 Size;
		public float Yaw;
		public bool HasPhysicalLevels;
		/// <summary>
		/// One entry per slot, where a slot is an id/count pair in the fixture's Stock array.
		/// </summary>
		public ShelfPosition[] Positions;
	}
	internal sealed class MapExpansion {
		public Rect Area;
		public int Index;
	}
	internal sealed class MapSnapshot {
		public readonly List<MapShelf> Shelves = new List<MapShelf>();
		public readonly List<MapExpansion> Expansions = new List<MapExpansion>();
		public readonly List<Vector2> Entrances = new List<Vector2>();
		/// <summary>
		/// Stays null when no layout exists, or when the game's build limits are not finite or span
		/// 1 unit or less.
		/// </summary>
		public Rect? BuildLimits;
	}
	internal static class StoreMapReader {
		public static MapSnapshot Read(Snapshot inventory) {
			MapSnapshot snapshot = new MapSnapshot();
			foreach (Fixture fixture in inventory.Fixtures) {
				Data_Container container = fixture.Container;
				// Unity's bool conversion skips containers that are destroyed or missing.
				if (!container) continue;
				Transform shelfTransform = container.transform;
				// The footprint is in shelf-local space, so its centre is moved to world space
				// before it is flattened.
				Bounds local = Footprint(container);
				Vector3 center = shelfTransform.TransformPoint(local.center);
				Vector3 scale = shelfTransform.lossyScale;
				Transform levels = shelfTransform.Find("ProductContainer");
				// Levels count as physical only when a ProductContainer child has at least one
				// child per slot. For example, Stock of length 8 gives 4 slots, and 3 level
				// children make it false, which leaves every position at zero.
				bool physical = levels && levels.childCount >= fixture.Stock.Length / 2;
				ShelfPosition[] positions = new ShelfPosition[fixture.Stock.Length / 2];
				for (int p = 0; p < positions.Length; p++) {
					// Level positions are in the shelf's local space, so Height and Horizontal are
					// offsets from the shelf origin and not world coordinates.
					Vector3 levelPosition = physical ? shelfTransform.InverseTransformPoint(levels.GetChild(p).position) : Vector3.zero;
					positions[p] = new ShelfPosition { Index = p, Height = levelPosition.y, Horizontal = levelPosition.x };
				}
				// Local size is scaled by the absolute lossy scale and clamped to at least 0.35 by
				// 0.30. A local x of 0.2 at scale 1 therefore becomes 0.35.
				snapshot.Shelves.Add(new MapShelf {
					Id = fixture.Id,
					Center = XZ(center),
					Yaw = shelfTransform.eulerAngles.y,
					Size = new Vector2(
						Mathf.Max(0.35f, local.size.x * Mathf.Abs(scale.x)),
						Mathf.Max(0.30f, local.size.z * Mathf.Abs(scale.z))),
					HasPhysicalLevels = physical,
					Positions = positions
				});
			}
			LayoutReferences layout = LayoutReferences.Instance;
			// Without layout references, only the shelves are returned.
			if (!layout) return snapshot;
			Vector2 limitsX = layout.buildXLimit;
			Vector2 limitsZ = layout.buildZLimit;
			// Each limit pair may come in either order, and min/max put it in order: an X pair of
			// (10, -5) gives xMin -5 and xMax 10.
			if (Finite(limitsX.x) && Finite(limitsX.y) && Finite(limitsZ.x) && Finite(limitsZ.y) && Mathf.Abs(limitsX.y - limitsX.x) > 1f && Mathf.Abs(limitsZ.y - limitsZ.x) > 1f)
				snapshot.BuildLimits = Rect.MinMaxRect(Mathf.Min(limitsX.x, limitsX.y), Mathf.Min(limitsZ.x, limitsZ.y), Mathf.Max(limitsX.x, limitsX.y), Mathf.Max(limitsZ.x, limitsZ.y));
			// Only doors active in the hierarchy count as entrances.
			if (layout.entryDoorsParent)
				foreach (Transform door in layout.entryDoorsParent)
					if (door.gameObject.activeInHierarchy) snapshot.Entrances.Add(XZ(door.position));
			SpaceAcquisition acquisition = layout.spaceAcquisitionComponent;
			UpgradesManager upgrades = acquisition ? acquisition.uManagerComponent : null;
			// If the acquisition component has no manager, it falls back to the UpgradesManager on
			// GameData.
			if (!upgrades && GameData.Instance)
				upgrades = GameData.Instance.GetComponent<UpgradesManager>();
			// Any missing piece here leaves the expansion list empty, but shelves, limits and
			// entrances are still returned.
			if (!upgrades || upgrades.storeSpaceUpgrades == null || !layout.expansionsParentOBJ || layout.expansionsParentOBJ.transform.childCount == 0)
				return snapshot;
			// Segments are the children of the first child of the expansions parent. Child i is
			// paired with upgrade flag i, and only the shorter of the two lengths is walked.
			Transform parent = layout.expansionsParentOBJ.transform.GetChild(0);
			int count = Mathf.Min(parent.childCount, upgrades.storeSpaceUpgrades.Length);
			for (int index = 0; index < count; index++) {
				// A false flag marks an upgrade that has not been bought, so that segment is
				// skipped.
				if (!upgrades.storeSpaceUpgrades[index]) continue;
				Transform segment = parent.GetChild(index);
				if (TryWorldBounds(segment, out Bounds bounds)) {
					snapshot.Expansions.Add(new MapExpansion {
						Index = index,
						Area = Rect.MinMaxRect(bounds.min.x, bounds.min.z, bounds.max.x, bounds.max.z)
					});
				} else {
					// When no usable geometry is found, a 0.8 by 0.8 square centred on the segment
					// position stands in for it.
					Vector2 p = XZ(segment.position);
					snapshot.Expansions.Add(new MapExpansion { Index = index, Area = new Rect(p - Vector2.one * .4f, Vector2.one * .8f) });
				}
			}
			return snapshot;
		}
		static Vector2 XZ(Vector3 point) {
			return new Vector2(point.x, point.z);
		}
		static bool Finite(float value) {
			return !float.IsNaN(value) && !float.IsInfinity(value);
		}
		/// <summary>
		/// Returns the union of all shelf mesh bounds in the shelf's local space. If no mesh
		/// qualifies, it returns a box centred on the origin, 1 high, with length and width from
		/// the container clamped to at least 0.4 and 0.35.
		/// </summary>
		static Bounds Footprint(Data_Container shelf) {
			Transform shelfTransform = shelf.transform;
			MeshRenderer[] renderers = shelf.mRenderersArray;
			Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
			bool found = false;
			if (renderers != null) {
				foreach (MeshRenderer renderer in renderers) {
					if (!renderer) continue;
					MeshFilter filter = renderer.GetComponent<MeshFilter>();
					if (!filter || !filter.sharedMesh) continue;
					Include(ref bounds, ref found, filter.sharedMesh.bounds, filter.transform, shelfTransform);
				}
			}
			if (found) return bounds;
			return new Bounds(Vector3.zero, new Vector3(Mathf.Max(.4f, shelf.shelfLength), 1f, Mathf.Max(.35f, shelf.shelfWidth)));
		}
		/// <summary>
		/// Unites the world bounds of every non-trigger BoxCollider and every mesh under the
		/// segment, including inactive children. It fails when nothing is found or the union is
		/// 0.05 or thinner on X or Z.
		/// </summary>
		static bool TryWorldBounds(Transform segment, out Bounds result) {
			result = default(Bounds); bool found = false;
			BoxCollider[] cols = segment.GetComponentsInChildren<BoxCollider>(true);
			foreach (BoxCollider col in cols) {
				if (col.isTrigger) continue;
				Include(ref result, ref found, new Bounds(col.center, col.size), col.transform, null);
			}
			MeshFilter[] meshes = segment.GetComponentsInChildren<MeshFilter>(true);
			foreach (MeshFilter mesh in meshes)
				if (mesh.sharedMesh) Include(ref result, ref found, mesh.sharedMesh.bounds, mesh.transform, null);
			return found && result.size.x > .05f && result.size.z > .05f;
		}
		/// <summary>
		/// Transforms all eight corners of the geometry box into world space, then into
		/// relativeTo's local space when that is given, and grows result to hold them. The first
		/// corner seeds a zero-size box, so the origin is never taken in by mistake.
		/// </summary>
		static void Include(ref Bounds result, ref bool found, Bounds geometry, Transform from, Transform relativeTo) {
			Vector3 min = geometry.min, max = geometry.max;
			for (int corner = 0; corner < 8; corner++) {
				// Bit 0 of the corner index picks x, bit 1 picks y and bit 2 picks z. Corner 5
				// (binary 101) is therefore (max.x, min.y, max.z).
				Vector3 local = from.TransformPoint(new Vector3((corner & 1) == 0 ? min.x : max.x, (corner & 2) == 0 ? min.y : max.y, (corner & 4) == 0 ? min.z : max.z));
				if (relativeTo) local = relativeTo.InverseTransformPoint(local);
				if (!found) { result = new Bounds(local, Vector3.zero); found = true; }
				else result.Encapsulate(local);
			}
		}
	}
	internal static class TransferPilot {
		/// <summary>
		/// Returns a localized message for the first failing precondition, or null when a transfer
		/// may start. player is assigned at the controller step, so it can be non-null even when a
		/// later check returns a reason.
		/// </summary>
		internal static string BlockReason(out PlayerNetwork player, bool checkPermission = true) {
			player = null;
			// A server with exactly one connection means only the host is present.
			if (!GameReader.InStore || !NetworkServer.active || NetworkServer.connections.Count != 1) return InterfaceLanguage.T("As transferências exigem que o anfitrião esteja sozinho na loja.", "Transfers require the host to be alone in the store.");
			GameData game = GameData.Instance; NPC_Manager npc = NPC_Manager.Instance;
			if (game.isSupermarketOpen) return InterfaceLanguage.T("Feche a loja antes de transferir.", "Close the store before transferring.");
			// A missing customer parent blocks the transfer just as an active customer does.
			if (!npc.customersnpcParentOBJ || npc.customersnpcParentOBJ.transform.Cast<Transform>().Any(t => t.gameObject.activeInHierarchy)) return InterfaceLanguage.T("Aguarde a saída dos clientes.", "Wait for customers to leave.");
			if (!npc.employeeParentOBJ) return InterfaceLanguage.T("Aguarde a inicialização do controle de funcionários.", "Wait for employee controls to initialize.");
			// The fence is required only when employees are hired or exist under the employee
			// parent.
			if (NeedsFence(npc) && !EmployeeFence.Available()) return InterfaceLanguage.T("Transferência indisponível: o controle dos funcionários não pôde ser isolado com os patches carregados.", "Transfer unavailable: employee actions could not be paused with the loaded patches.");
			NetworkSpawner spawner = game.GetComponent<NetworkSpawner>();
			if (!spawner || spawner.isSaving) return InterfaceLanguage.T("Aguarde o fim do salvamento.", "Wait for saving to finish.");
			FirstPersonController controller = FirstPersonController.Instance;
			player = controller ? controller.GetComponent<PlayerNetwork>() : null;
			// equippedItem must be 1 and extraParameter2 zero. Run compares extraParameter2 with
			// the number of units held, so zero means the box holds nothing.
			if (!player || !player.isLocalPlayer || player.equippedItem != 1 || player.extraParameter2 != 0 || !player.instantiatedOBJ) return InterfaceLanguage.T("Equipe uma caixa comum vazia antes de abrir o painel.", "Equip an empty standard box before opening the panel.");
			PlayerPermissions permissions = player.GetComponent<PlayerPermissions>();
			// With checkPermission false, RequestRP is skipped, but the PlayerPermissions
			// component must still exist.
			if (!permissions || (checkPermission && !permissions.RequestRP())) return InterfaceLanguage.T("O jogador não tem permissão de reposição.", "The player lacks restocking permission.");
			if (!AchievementsManager.Instance || !StatisticsManager.Instance) return InterfaceLanguage.T("Aguarde a inicialização da loja.", "Wait for the store to initialize.");
			return null;
		}
		internal static bool NeedsFence(NPC_Manager npc) {
			return npc.numberOfHiredEmployees > 0 || npc.employeeParentOBJ.transform.childCount > 0;
		}
		/// <summary>
		/// Sums the units of the product held in employee boxes, or returns -1 when there is no
		/// manager or employee parent.
		/// </summary>
		static long EmployeeStock(NPC_Manager npc, int product) {
			if (!npc || !npc.employeeParentOBJ) return -1;
			long total = 0;
			foreach (Transform child in npc.employeeParentOBJ.transform) {
				NPC_Info info = child.GetComponent<NPC_Info>();
				if (info && info.boxProductID == product) total += info.boxNumberOfProducts;
			}
			return total;
		}
		/// <summary>
		/// Sums positive counts of the product over all containers under the shelves and storage
		/// roots. Storage counts only class 69, shelves count every class except 69 and 99, and a
		/// trailing odd element in a data array is ignored.
		/// </summary>
		static long InventoryStock(int id) {
			long total = 0;
			NPC_Manager npc = NPC_Manager.Instance;
			GameObject[] roots = new GameObject[] { npc.shelvesOBJ, npc.storageOBJ };
			foreach (GameObject root in roots) {
				if (!root) continue;
				foreach (Transform child in root.transform) {
					Data_Container container = child.GetComponent<Data_Container>();
					if (!container || container.productInfoArray == null) continue;
					bool counted = root == npc.storageOBJ ? container.containerClass == 69 : (container.containerClass != 69 && container.containerClass != 99);
					if (!counted) continue;
					int[] data = container.productInfoArray;
					for (int offset = 0; offset + 1 < data.Length; offset += 2)
						if (data[offset] == id && data[offset + 1] > 0) total += data[offset + 1];
				}
			}
			return total;
		}
		/// <summary>
		/// Carries out one trip. report receives the message, a flag that is true on outcomes the
		/// player must check by hand, the units placed, and true only on full confirmation. Every
		/// exit reports exactly once.
		/// </summary>
		internal static System.Collections.IEnumerator Run(Move move, Fixture from, Fixture to, PlayerNetwork player, int remaining, Action<string, bool, int, bool> report, Action<Exception> log, bool retainFence = false) {
			// Slot index times 2 points at the product id, and the next element holds the count.
			int id = move.Product.Id, sourceOffset = move.From.Index * 2, destinationOffset = move.To.Index * 2;
			int sourceCount = move.From.Quantity, destinationCount = move.To.Quantity, destinationId = move.To.ProductId;
			bool depot = move.Purpose == MovePurpose.Depot;
			Data_Container source = from.Container, destination = to.Container;
			GameObject boxObject = player.instantiatedOBJ;
			GameData game = GameData.Instance; ProductListing listing = ProductListing.Instance;
			// Validates everything before anything changes. A depot destination must already hold
			// this product with a positive count and a storage box; any other destination must
			// accept the product through CanPlace.
			if (from.IsDepot || !source || !destination || (source == destination && sourceOffset == destinationOffset) || !source.isServer || !destination.isServer || move.From.Locked || move.To.Locked || !listing || listing.productsData == null || id < 0 || id >= listing.productsData.Length || listing.productsData[id] == null || listing.productPlayerPricing == null || (depot ? (!to.IsDepot || destinationId != id || destinationCount <= 0 || !GameReader.HasStorageBox(destination, move.To.Index)) : !move.To.CanPlace(move.Product, destinationId, destinationCount, move.UsesSwapSupport))) { report(InterfaceLanguage.T("A origem, o produto ou o destino mudou. Gere outra prévia.", "The source, product or destination changed. Generate another preview."), false, 0, false); yield break; }
			int destinationCapacity = (depot ? move.To.BoxCapacity : move.To.Capacity(move.Product)) - destinationCount;
			// The trip size comes from the units still wanted, the product's per-box maximum, the
			// source count and the free destination capacity. A size of zero ends the trip.
			int loadSize = BoxTrip.LoadSize(remaining, listing.productsData[id].maxItemsPerBox, sourceCount, destinationCapacity);
			if (loadSize == 0) { report(InterfaceLanguage.T("A caixa ou o destino ficou sem capacidade para a próxima viagem.", "The box or destination ran out of capacity for the next trip."), false, 0, false); yield break; }
			NPC_Manager npc = NPC_Manager.Instance;
			bool workers = NeedsFence(npc);
			// With retainFence the fence already held is renewed rather than acquired again.
			if (workers && !(retainFence ? EmployeeFence.Renew(npc) : EmployeeFence.TryAcquire(npc))) { report(InterfaceLanguage.T("Não foi possível isolar temporariamente as ações dos funcionários.", "Could not temporarily pause employee actions."), false, 0, false); yield break; }
			bool Alive() {
				// True only while every captured object is still live and unchanged, the same box
				// is equipped and both offsets are in range.
				return player && source && destination && game && listing && GameData.Instance == game && ProductListing.Instance == listing && NetworkServer.active && player.instantiatedOBJ == boxObject && player.equippedItem == 1 && source.productInfoArray != null && destination.productInfoArray != null && sourceOffset + 1 < source.productInfoArray.Length && destinationOffset + 1 < destination.productInfoArray.Length;
			}
			// Checks the expected state after loaded units are removed, delivered units are added
			// and held units are in the box. With sourceCount 10 and loaded 3, the source must
			// read 7. The destination keeps its old tag until the first delivery and must carry
			// the product after it, unless waitForTag allows the old tag while the game catches
			// up.
			bool IntegrityOk(int loaded, int delivered, int held, bool waitForTag = false) {
				if (!Alive()) return false;
				int actualDestination = destination.productInfoArray[destinationOffset];
				if (source.productInfoArray[sourceOffset] != id || source.productInfoArray[sourceOffset + 1] != sourceCount - loaded || destination.productInfoArray[destinationOffset + 1] != destinationCount + delivered || (delivered == 0 ? actualDestination != destinationId : actualDestination != id && !(waitForTag && actualDestination == destinationId)) || player.extraParameter2 != held) return false;
				return held == 0 || player.extraParameter1 == id;
			}
			try {
				// One 3-second real-time deadline covers every wait in the trip. WaitForTick also
				// fails as soon as the fence is no longer held.
				float deadline = Time.realtimeSinceStartup + 3f;
				bool WaitForTick() {
					return Time.realtimeSinceStartup < deadline && (!workers || EmployeeFence.IsHeld(npc));
				}
				// Exceptions are logged and count as a failed stage.
				bool ApplyStage(Action action) {
					if (!WaitForTick()) return false;
					try { action(); return true; } catch (Exception exception) { log(exception); return false; }
				}
				// Funds, a cloned price array and both stock totals are captured here so that
				// ConservationOk can prove nothing else changed.
				float funds = game.gameFunds;
				float[] prices = (float[])listing.productPlayerPricing.Clone();
				long before = InventoryStock(id), workerStock = EmployeeStock(npc, id);
				bool ConservationOk(int held) {
					// Units in the box have left the containers, so container stock plus held
					// units must equal the starting total.
					return Alive() && BoxTrip.Conserved(sourceCount, destinationCount, source.productInfoArray[sourceOffset + 1], destination.productInfoArray[destinationOffset + 1], held) && game.gameFunds.Equals(funds) && listing.productPlayerPricing != null && listing.productPlayerPricing.SequenceEqual(prices) && InventoryStock(id) + held == before && EmployeeStock(npc, id) == workerStock;
				}
				if (!IntegrityOk(0, 0, 0)) { report(InterfaceLanguage.T("Os slots ou a caixa mudaram. Gere outra prévia.", "The slots or box changed. Generate another preview."), false, 0, false); yield break; }
				int taken = 0, placed = 0;
				while (taken < loadSize) {
					// Each removal is verified before it is counted, so after a break taken equals
					// the units known to be in the box.
					if (!ApplyStage(() => source.RemoveItemFromRow(move.From.Index)) || !IntegrityOk(taken + 1, 0, taken + 1)) break;
					taken++;
				}
				if (taken == loadSize) {
					if (depot) {
						// A depot hands over the whole box at once. It waits only while the state
						// still looks untouched, and counts the units as placed only once the full
						// result is verified.
						if (GameReader.HasStorageBox(destination, move.To.Index) && ApplyStage(() => destination.GetStorageBox(move.To.Index))) {
							while (!IntegrityOk(taken, taken, 0) && WaitForTick() && Alive() && source.productInfoArray[sourceOffset + 1] == sourceCount - taken && destination.productInfoArray[destinationOffset] == destinationId && destination.productInfoArray[destinationOffset + 1] == destinationCount && player.extraParameter2 == 0)
								yield return null;
							if (IntegrityOk(taken, taken, 0)) placed = taken;
						}
					} else {
						while (placed < taken) {
							if (!ApplyStage(() => destination.AddItemToRow(move.To.Index, id))) break;
							int next = placed + 1;
							// It waits only when the sole mismatch is the destination tag lagging
							// behind. Any other difference stops delivery.
							while (!IntegrityOk(taken, next, taken - next) && IntegrityOk(taken, next, taken - next, true) && WaitForTick())
								yield return null;
							if (!IntegrityOk(taken, next, taken - next)) break;
							placed = next;
						}
					}
				}
				// On a partial trip, unplaced units go back to the source one at a time, but only
				// after the current state and conservation are both confirmed.
				if (placed != loadSize) {
					int inBox = taken - placed;
					if (IntegrityOk(taken, placed, inBox) && ConservationOk(inBox)) {
						for (; inBox > 0; inBox--) {
							if (!ApplyStage(() => source.AddItemToRow(move.From.Index, id)) || !IntegrityOk(taken - 1, placed, inBox - 1)) break;
							taken--;
						}
						// A rollback that succeeds still reports the trip as unfinished, together
						// with the units that were placed.
						if (inBox == 0 && ConservationOk(0)) {
							report(InterfaceLanguage.T("Viagem interrompida. O que restava na caixa foi preservado na origem.", "Trip interrupted. The remaining contents of the box were preserved at the source."), false, placed, false);
							yield break;
						}
					}
					// Anything that cannot be verified or undone is reported with the
					// check-by-hand flag set.
					report(InterfaceLanguage.T("Viagem inconclusiva. Confira a caixa, os slots envolvidos e o depósito antes de continuar.", "Trip inconclusive. Check the box, affected slots and storage before continuing."), true, 0, false);
					yield break;
				}
				if (!ConservationOk(0)) {
					report(InterfaceLanguage.T("A contagem do estoque mudou durante a viagem. Confira o estado antes de continuar.", "The stock count changed during the trip. Check the state before continuing."), true, 0, false);
					yield break;
				}
				// When the trip empties the source, its label is cleared. It then waits until the
				// slot reads -1 with a count of 0, which confirms the clear.
				if (sourceCount == placed) {
					if (!(IntegrityOk(placed, placed, 0) && ApplyStage(() => source.CmdContainerClear(sourceOffset)))) {
						report(InterfaceLanguage.T("Viagem confirmada, mas a etiqueta da origem não pôde ser limpa.", "Trip confirmed, but the source label could not be cleared."), true, placed, false);
						yield break;
					}
					while (Alive() && WaitForTick() && source.productInfoArray[sourceOffset] == id && source.productInfoArray[sourceOffset + 1] == 0)
						yield return null;
					if (!Alive() || source.productInfoArray[sourceOffset] != -1 || source.productInfoArray[sourceOffset + 1] != 0) {
						report(InterfaceLanguage.T("Viagem confirmada, mas o jogo não confirmou a limpeza da etiqueta.", "Trip confirmed, but the game did not confirm that the label was cleared."), true, placed, false);
						yield break;
					}
				}
				report(InterfaceLanguage.T($"Viagem confirmada: {placed} unidade(s), caixa vazia e estoque preservado.", $"Trip confirmed: {placed} unit(s), box empty and stock preserved."), false, placed, true);
			} finally {
				// finally also runs on yield break and when the coroutine is disposed. With
				// retainFence the fence stays held for the caller.
				if (workers && !retainFence) EmployeeFence.Release();
			}
		}
	}
}
