/*
 * Reads the running store into a `Snapshot` and keeps per-save XML notes about its fixtures.
 * `GameReader.Read` walks the product catalog, the display shelves under `shelvesOBJ` and the
 * storage shelves under `storageOBJ`, and copies each fixture's slot array. `FixtureLinks` matches
 * saved `FixtureNote`s to live fixtures by the text from `GameReader.Locator`. `NotesFile` picks a
 * file from the save name that `NoteIdentity` checks, or a random draft, and writes it with a
 * backup. `EmployeeFence` patches `NPC_Manager.FixedUpdate` so one manager can be paused under a
 * lease that lapses on its own, and `PilotObservation` classifies slot counts seen while that
 * happens.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using HutongGames.PlayMaker;
using Mirror;
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text;
using System.Reflection;
using System.Globalization;
using System.Xml.Serialization;
using StarterAssets;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StoreOrganizer
{
    /// <summary>
    /// One fixture as captured by `GameReader.Read`; display fixtures get `Number` and `Locator`,
    /// while storage ones leave them at their defaults and set `IsDepot`.
    /// </summary>
    internal sealed class Fixture
    {
        public Data_Container Container;
        public uint Id;
        /// <summary>
        /// 1-based child index under `shelvesOBJ`, also used for ordering and messages.
        /// </summary>
        public int Number;
        public string Locator;
        public string Description;
        /// <summary>
        /// A clone of `productInfoArray` taken at read time, so later game changes do not alter it;
        /// `Read` only accepts even lengths.
        /// </summary>
        public int[] Stock;
        public bool IsDepot;
    }

    /// <summary>
    /// Filled by `GameReader.Read`. It stays empty when the store is not loaded, and skipped
    /// entries leave a bilingual message in `Issues`.
    /// </summary>
    internal sealed class Snapshot
    {
        public readonly List<Fixture> Fixtures = new List<Fixture>();
        public readonly List<Fixture> Depot = new List<Fixture>();
        /// <summary>
        /// Keyed by catalog position, which `Read` guarantees equals the product's ID.
        /// </summary>
        public readonly Dictionary<int, Product> Products = new Dictionary<int, Product>();
        /// <summary>
        /// Sorted, so categories enumerate in ascending group number.
        /// </summary>
        public readonly SortedDictionary<int, string> Categories = new SortedDictionary<int, string>();
        public readonly List<string> Issues = new List<string>();
    }

    /// <summary>
    /// A lease on a single `NPC_Manager`: while it is held and `expires` has not passed, the
    /// Harmony prefix skips that manager's `FixedUpdate`. A lease lasts 3.5 real-time seconds from
    /// `TryAcquire` or `Renew`, so ticks resume on their own if the holder stops renewing.
    /// </summary>
    internal static class EmployeeFence
    {
        // Only the parameterless NPC_Manager.FixedUpdate is patched.
        // A different method or signature must fail closed.
        private static readonly MethodInfo Target = AccessTools.DeclaredMethod(
            typeof(NPC_Manager), "FixedUpdate", Type.EmptyTypes);
        /// <summary>
        /// Harmony id for the patch; `Available` also uses it to tell this patch apart from other
        /// owners.
        /// </summary>
        private const string Owner = "com.storeorganizer.supermarkettogether.pilot";
        private static Harmony harmony;
        private static NPC_Manager manager;
        private static float expires;

        internal static void Install()
        {
            // `Target` is null when no matching method exists, and a second call is a no-op while
            // the patch is installed.
            if (Target == null || harmony != null) return;
            Harmony patch = new Harmony(Owner);
            HarmonyMethod prefix = new HarmonyMethod(
                AccessTools.DeclaredMethod(typeof(EmployeeFence), "AllowTick")) { priority = 800 };
            patch.Patch(
                Target,
                prefix: prefix);
            harmony = patch;
        }

        internal static bool Available()
        {
            if (harmony == null || Target == null) return false;
            Patches patches = Harmony.GetPatchInfo(Target);
            // The fence counts as usable only if this prefix is present and no other Harmony owner
            // has any patch on the method; if another mod patches it, `TryAcquire` and `Renew`
            // fail.
            return patches != null
                && patches.Prefixes.Any(p => p.owner == Owner)
                && patches.Owners.All(owner => owner == Owner);
        }

        internal static bool TryAcquire(NPC_Manager npc)
        {
            // Only one manager can be held at a time. An expired lease still blocks a new acquire
            // until `Release` is called, unless the held manager was destroyed, because Unity's
            // null check then treats it as null.
            if (!npc || manager || !Available()) return false;
            expires = Time.realtimeSinceStartup + 3.5f;
            manager = npc;
            return true;
        }

        internal static bool Renew(NPC_Manager npc)
        {
            // Renewal needs a lease that has not yet expired; once `expires` passes, `Renew` fails
            // and the caller has to acquire again.
            if (!IsHeld(npc) || !Available()) return false;
            expires = Time.realtimeSinceStartup + 3.5f;
            return true;
        }

        internal static bool IsHeld(NPC_Manager npc)
        {
            return manager && manager == npc && Time.realtimeSinceStartup < expires;
        }

        internal static void Release()
        {
            manager = null;
        }

        internal static void Uninstall()
        {
            Release();
            // `UnpatchSelf` removes only the patches made under this Harmony id.
            harmony?.UnpatchSelf();
            harmony = null;
        }

        // While the fence is held and not expired, the held manager's
        // FixedUpdate is skipped; every other instance runs normally.
        private static bool AllowTick(NPC_Manager __instance)
        {
            // A false return makes Harmony skip the original `FixedUpdate`. For example, with
            // manager M held and 2 s left, M's tick is skipped, while other instances, and M after
            // expiry, run.
            return !manager || __instance != manager
                || Time.realtimeSinceStartup >= expires;
        }
    }

    internal static class GameReader
    {
        /// <summary>
        /// True only when the game data, the NPC manager with its shelves object and the product
        /// listing all exist and a network client is active.
        /// </summary>
        public static bool InStore
        {
            get
            {
                return GameData.Instance && NPC_Manager.Instance
                    && NPC_Manager.Instance.shelvesOBJ
                    && ProductListing.Instance && NetworkClient.active;
            }
        }

        public static string SaveName()
        {
            // Only the host gets a name. Clients and unloaded stores return null, and the raw FSM
            // filename still has to pass `NoteIdentity.SaveSlot`.
            if (!NetworkServer.active || !InStore) return null;
            FsmString open =
                FsmVariables.GlobalVariables?.GetFsmString("CurrentFilename");
            return NoteIdentity.SaveSlot(open?.Value,
                Application.persistentDataPath);
        }

        /// <summary>
        /// Typing counts when the chat flag is set or when the selected UI object, or any parent of
        /// it, holds a focused TMP or legacy input field.
        /// </summary>
        public static bool IsTyping()
        {
            FsmBool chat =
                FsmVariables.GlobalVariables?.FindFsmBool("InChat");
            if (chat != null && chat.Value) return true;
            GameObject selected = EventSystem.current
                ? EventSystem.current.currentSelectedGameObject
                : null;
            if (!selected) return false;
            TMPro.TMP_InputField tmp =
                selected.GetComponentInParent<TMPro.TMP_InputField>();
            UnityEngine.UI.InputField legacy =
                selected.GetComponentInParent<
                    UnityEngine.UI.InputField>();
            return (tmp && tmp.isFocused) || (legacy && legacy.isFocused);
        }

        // A cursor action is allowed only while the cursor is visible,
        // released, and no chat or text field is focused.
        public static bool CanUseCursor()
        {
            return InStore && Cursor.visible
                && Cursor.lockState == CursorLockMode.None
                && !IsTyping();
        }

        /// <summary>
        /// Returns the live `InOptions` FSM flag only while the cursor is locked, no field is
        /// focused, the player accepts input and that flag is currently false; otherwise it returns
        /// null.
        /// </summary>
        public static FsmBool GameplayInputGate()
        {
            if (Cursor.lockState != CursorLockMode.Locked || IsTyping()) {
                return null;
            }
            FirstPersonController player =
                FirstPersonController.Instance;
            FsmBool options =
                FsmVariables.GlobalVariables?.FindFsmBool("InOptions");
            return player && player.allowPlayerInput && options != null
                && !options.Value ? options : null;
        }

        /// <summary>
        /// Builds products and categories first, because the set of equipment classes they use
        /// decides which shelves are read, and display fixtures come before storage so storage can
        /// skip their IDs.
        /// </summary>
        public static Snapshot Read()
        {
            Snapshot shot = new Snapshot();
            if (!InStore) return shot;
            ProductListing listing = ProductListing.Instance;
            HashSet<int> available = new HashSet<int>(
                listing.availableProducts ?? new List<int>());
            ProductListing.ProductData[] products =
                listing.productsData ?? Array.Empty<ProductListing.ProductData>();
            // A product is identified by its catalog position; entries whose
            // ID disagrees with the position are reported and skipped.
            for (int position = 0; position < products.Length; position++) {
                ProductListing.ProductData data = products[position];
                if (data == null) continue;
                // For example, position 5 holding ID 7 is reported and skipped, so every
                // `Products` key equals its product's `Id`.
                if (data.productID != position) {
                    shot.Issues.Add(InterfaceLanguage.T(
                        $"Catálogo inconsistente no índice {position} (ID {data.productID}).",
                        $"Catalog mismatch at index {position} (ID {data.productID})."));
                    continue;
                }
                int tier = data.productTier;
                // The category comes from `productGroups` indexed by tier; a missing array or
                // out-of-range tier gives -1, which is never added to `Categories`.
                int category = listing.productGroups != null
                    && tier >= 0 && tier < listing.productGroups.Length
                    ? listing.productGroups[tier] : -1;
                if (category >= 0 && !shot.Categories.ContainsKey(category)) {
                    shot.Categories.Add(category,
                        Translate("productGroup" + category,
                            InterfaceLanguage.T("Categoria ", "Category ") + category));
                }
                shot.Products.Add(position, new Product {
                    Id = position,
                    Name = Translate("product" + position,
                        InterfaceLanguage.T("Produto #", "Product #") + position),
                    Brand = data.productBrand,
                    Category = category,
                    Equipment = data.productContainerClass,
                    Price = listing.productPlayerPricing != null
                        && position < listing.productPlayerPricing.Length
                        ? listing.productPlayerPricing[position] : null,
                    Available = available.Contains(position),
                    Stackable = data.isStackable,
                    X = data.colliderSize.x,
                    Y = data.colliderSize.y,
                    Z = data.colliderSize.z
                });
            }

            Transform shelves = NPC_Manager.Instance.shelvesOBJ.transform;
            // Equipment classes used by at least one product; shelves of any other class are
            // ignored.
            HashSet<int> accepted = new HashSet<int>(
                shot.Products.Values.Select(p => p.Equipment));
            List<Fixture> sales = new List<Fixture>();
            for (int i = 0; i < shelves.childCount; i++) {
                Data_Container data =
                    shelves.GetChild(i).GetComponent<Data_Container>();
                // Inactive fixtures and classes no product uses are skipped.
                if (!data || !data.isActiveAndEnabled ||
                    data.containerClass == 69 ||
                    data.containerClass == 99 ||
                    !accepted.Contains(data.containerClass)) continue;
                // A shelf without a network ID, or with an empty or odd-length slot array, is
                // reported by its 1-based number and left out.
                if (data.netId == 0 || data.productInfoArray == null
                    || data.productInfoArray.Length == 0
                    || data.productInfoArray.Length % 2 != 0) {
                    shot.Issues.Add(InterfaceLanguage.T(
                        $"Expositor {i + 1} indisponível ou com slots inválidos.",
                        $"Fixture {i + 1} unavailable or has invalid slots."));
                    continue;
                }
                string saved = Locator(data);
                sales.Add(new Fixture { Container = data, Id = data.netId,
                    Number = i + 1,
                    Locator = saved,
                    Description = InterfaceLanguage.T(
                        $"{i + 1:D2} · {Translate(data.buildableTag, data.gameObject.name)} (tipo {data.containerClass})",
                        $"{i + 1:D2} · {Translate(data.buildableTag, data.gameObject.name)} (type {data.containerClass})"),
                    Stock = (int[])data.productInfoArray.Clone() });
            }
            // All fixtures that share a network ID are dropped with a single message, and none of
            // them is kept. Groups are ordered by their lowest `Number`, so fixtures keep shelf
            // order.
            foreach (var group in sales.GroupBy(f => f.Id).OrderBy(g => g.Min(f => f.Number))) {
                if (group.Count() == 1) shot.Fixtures.Add(group.First());
                else shot.Issues.Add(InterfaceLanguage.T(
                    $"ID de rede duplicado {group.Key}. Expositores ignorados.",
                    $"Duplicate network ID {group.Key}. Fixtures skipped."));
            }

            GameObject containerRoot = NPC_Manager.Instance.storageOBJ;
            if (containerRoot) {
                foreach (Transform child in containerRoot.transform) {
                    Data_Container shelf = child.GetComponent<Data_Container>();
                    // Storage shelves need a BoxContainer child; empty
                    // positions are kept as candidates too.
                    if (!shelf || !shelf.isActiveAndEnabled || shelf.netId == 0
                        || shelf.containerClass != 69
                        || shelf.productInfoArray == null
                        || shelf.productInfoArray.Length % 2 != 0
                        || !shelf.transform.Find("BoxContainer")
                        || shot.Fixtures.Any(f => f.Id == shelf.netId)
                        || shot.Depot.Any(f => f.Id == shelf.netId)) continue;
                    shot.Depot.Add(new Fixture {
                        Container = shelf, Id = shelf.netId, IsDepot = true,
                        Description = InterfaceLanguage.T(
                            $"Depósito · estante {child.GetSiblingIndex() + 1}",
                            $"Storage · shelf {child.GetSiblingIndex() + 1}"),
                        Stock = (int[])shelf.productInfoArray.Clone() });
                }
            }
            return shot;
        }

        /// <summary>
        /// True only when `BoxContainer` exists, `index` is within its children and that child has
        /// children of its own; a negative or too-large index gives false.
        /// </summary>
        internal static bool HasStorageBox(Data_Container shelf, int index)
        {
            Transform boxes = shelf.transform.Find("BoxContainer");
            return boxes && index >= 0 && index < boxes.childCount
                && boxes.GetChild(index).childCount > 0;
        }

        /// <summary>
        /// Builds the key that `FixtureLinks` matches notes on, from class, `containerID`, world
        /// position and yaw. Invariant culture keeps the decimal point fixed, so class 3, ID 12 at
        /// (1.5, 0, -2.25) facing 90° gives "3/12 · 1.50, 0.00, -2.25 · 90.0°". Moving or rotating
        /// a shelf changes its key.
        /// </summary>
        public static string Locator(Data_Container shelf)
        {
            Vector3 p = shelf.transform.position;
            return string.Format(CultureInfo.InvariantCulture,
                "{0}/{1} · {2:F2}, {3:F2}, {4:F2} · {5:F1}°",
                shelf.containerClass, shelf.containerID, p.x, p.y, p.z,
                shelf.transform.eulerAngles.y);
        }

        // Names come from the game's own localization dictionary, with the
        // given fallback when the key is missing or empty.
        public static string Translate(string key, string fallback)
        {
            LocalizationManager source = LocalizationManager.instance;
            if (!source || string.IsNullOrEmpty(key)
                || source.LocalizationDictionary == null) {
                return fallback;
            }
            string value;
            return source.LocalizationDictionary.TryGetValue(key, out value)
                && !string.IsNullOrEmpty(value) ? value : fallback;
        }

        public static Data_Container Aim()
        {
            Camera camera = Camera.main;
            RaycastHit hit;
            // Casts 8 units along the camera's forward axis; it returns null with no main camera,
            // no hit, or a hit with no `Data_Container` among its parents.
            return camera && Physics.Raycast(camera.transform.position,
                camera.transform.forward, out hit, 8f)
                ? hit.collider.GetComponentInParent<Data_Container>() : null;
        }
    }

    internal static class InterfaceLanguage
    {
        // The interface language is decided by the caller.
        internal const string Portuguese = "pt-BR";
        internal const string English = "en";

        /// <summary>
        /// Defaults to false, so text is Portuguese until a caller sets it.
        /// </summary>
        internal static bool UseEnglish { get; set; }

        internal static string T(string portuguese, string english)
        {
            return UseEnglish ? english : portuguese;
        }
    }

    /// <summary>
    /// Serialized by `XmlSerializer` as part of `StoreNotes`. `NotesFile` rejects empty names and
    /// names that repeat ignoring case.
    /// </summary>
    public sealed class Sector
    {
        public string Name = "";
        public int Priority;
        public int Color;
        public List<int> Categories = new List<int>();
    }

    public sealed class SlotPreference
    {
        public int Slot;
        public int ProductId;
        public bool MapOnly;
    }

    /// <summary>
    /// Linked to a live fixture through `Locator`; `Restorable` ignores notes marked `Archived`.
    /// </summary>
    public sealed class FixtureNote
    {
        public string Locator = "";
        public string Name = "";
        public string Sector = "";
        public bool Excluded;
        public bool HideLabel;
        public bool Archived;
        public List<int> LockedSlots = new List<int>();
        public List<SlotPreference> SlotPreferences =
            new List<SlotPreference>();
        public List<int> Categories = new List<int>();
    }

    public sealed class StoreNotes
    {
        /// <summary>
        /// `NotesFile` refuses any value other than 1 when loading.
        /// </summary>
        public int Schema = 1;
        public List<Sector> Sectors = new List<Sector>();
        public List<FixtureNote> Fixtures = new List<FixtureNote>();
    }

    internal static class FixtureLinks
    {
        /// <summary>
        /// Maps each live locator to its note only where the match is one-to-one. For example, with
        /// live locators A, A, B and notes for A, B, B, A is dropped as a duplicate live key and B
        /// as having two notes, so the result is empty.
        /// </summary>
        internal static Dictionary<string, FixtureNote> Restorable(
            IEnumerable<FixtureNote> notes, IEnumerable<string> liveLocators)
        {
            HashSet<string> unique = new HashSet<string>(liveLocators
                .GroupBy(value => value, StringComparer.Ordinal)
                .Where(group => group.Count() == 1).Select(group => group.Key),
                StringComparer.Ordinal);
            Dictionary<string, FixtureNote> result =
                new Dictionary<string, FixtureNote>(StringComparer.Ordinal);
            // Duplicate live locators are ambiguous, and so are several
            // active notes for the same locator.
            foreach (IGrouping<string, FixtureNote> group in notes
                .Where(note => !note.Archived
                    && !string.IsNullOrWhiteSpace(note.Locator)
                    && unique.Contains(note.Locator))
                .GroupBy(note => note.Locator, StringComparer.Ordinal)) {
                FixtureNote[] candidates = group.ToArray();
                if (candidates.Length == 1) result.Add(group.Key, candidates[0]);
            }
            return result;
        }

        /// <summary>
        /// Assigns the locator to `note` and archives every other note that holds the same locator,
        /// so `Restorable` then finds just one. If `note` is itself in `notes`, its `Archived` flag
        /// is cleared, because its locator now matches.
        /// </summary>
        internal static void Confirm(IEnumerable<FixtureNote> notes,
            FixtureNote note, string locator)
        {
            note.Locator = locator;
            foreach (FixtureNote candidate in notes) {
                if (string.Equals(candidate.Locator, locator,
                    StringComparison.Ordinal)) {
                    candidate.Archived = !ReferenceEquals(candidate, note);
                }
            }
        }
    }

    // A save is identified only by a StoreFile slot name, either bare or
    // directly under the save directory; anything else yields no identity.
    internal static class NoteIdentity
    {
        /// <summary>
        /// Matches names such as "StoreFile3" or "storefile3.ES3", ignoring case.
        /// </summary>
        private static readonly Regex StoreSlot = new Regex(
            @"^StoreFile[0-9]+(?:\.es3)?$",
            RegexOptions.IgnoreCase |
            RegexOptions.CultureInvariant);

        /// <summary>
        /// "StoreFile2" and "StoreFile2.es3" both give "StoreFile2.es3" with the input's casing
        /// kept. A rooted path is accepted only if its folder equals `directory`, and a relative
        /// path with folders gives null.
        /// </summary>
        internal static string SaveSlot(string value, string directory)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            value = value.Trim();
            string file = Path.GetFileName(value);
            if (!StoreSlot.IsMatch(file)) return null;
            if (value != file) {
                if (!Path.IsPathRooted(value)) return null;
                // `GetFullPath` resolves segments such as "..", so a path that climbs out of the
                // save folder fails the comparison below.
                string folder = Path.GetDirectoryName(Path.GetFullPath(value));
                if (!string.Equals(folder,
                    Path.GetFullPath(directory).TrimEnd(
                        Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase)) return null;
            }
            return Path.GetFileNameWithoutExtension(file) + ".es3";
        }
    }

    internal static class PilotObservation
    {
        /// <summary>
        /// Checks current slot readings against the originals for one product. The source slot must
        /// keep `product` and, once anything changed, hold exactly one fewer. For example, with
        /// product 7, source 10 and destination 2, readings of source 9, destination 3 with ID 7
        /// and box 0 give `Delivered`; source 9, box 1 with ID 7 and an unchanged destination give
        /// `InBox`.
        /// </summary>
        internal static PilotState Classify(int product,
            int originalSource, int originalDestinationId,
            int originalDestination, int sourceId, int source,
            int destinationId, int destination, int boxId, int box,
            bool depotDispatched = false)
        {
            // Checked first, so a changed source product is `Unexpected` in every state, even if
            // the counts are unchanged.
            if (sourceId != product) return PilotState.Unexpected;
            bool sameDestination = destination == originalDestination
                && destinationId == originalDestinationId;
            if (source == originalSource && sameDestination && box == 0) {
                return PilotState.Original;
            }
            if (source != originalSource - 1) return PilotState.Unexpected;
            if (sameDestination && box == 1 && boxId == product) {
                return PilotState.InBox;
            }
            if (depotDispatched && sameDestination && box == 0) {
                return PilotState.WaitingForLabel;
            }
            // Past this point the destination must have grown by exactly one with an empty box; it
            // counts as delivered only if the destination slot now holds `product`.
            if (destination != originalDestination + 1 || box != 0)
                return PilotState.Unexpected;
            if (destinationId == product) return PilotState.Delivered;
            return destinationId == originalDestinationId
                ? PilotState.WaitingForLabel : PilotState.Unexpected;
        }
    }

    /// <summary>
    /// Per-save note files are named by the SHA-256 of the upper-cased save name in uppercase hex,
    /// so "storefile2.es3" and "STOREFILE2.ES3" share one file.
    /// </summary>
    internal sealed class NotesFile
    {
        private static readonly XmlSerializer Serializer =
            new XmlSerializer(typeof(StoreNotes));
        private readonly string path;

        public NotesFile(string directory, string saveName)
        {
            if (string.IsNullOrWhiteSpace(saveName))
                throw new ArgumentException("saveName");
            using (SHA256 sha = SHA256.Create()) {
                path = Path.Combine(directory,
                    BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(
                        saveName.ToUpperInvariant()))).Replace("-", "") + ".xml");
            }
        }

        // Notes for a store without a known save name are kept in a draft
        // file identified by a random id.
        private NotesFile(string draftPath)
        {
            path = draftPath;
            IsDraft = true;
        }

        public bool IsDraft { get; }
        /// <summary>
        /// For a draft, the file name without ".xml", which is "rascunho-" plus 32 hex digits;
        /// empty for per-save files.
        /// </summary>
        public string DraftId => IsDraft
            ? Path.GetFileNameWithoutExtension(path) : "";

        public static NotesFile NewDraft(string directory)
        {
            return new NotesFile(Path.Combine(directory,
                "rascunho-" + Guid.NewGuid().ToString("N") + ".xml"));
        }

        /// <summary>
        /// With neither file present, this returns empty notes. A missing main file or one that
        /// fails to parse or validate falls back to ".bak", while a schema mismatch
        /// (`NotSupportedException`) is not caught and propagates.
        /// </summary>
        public StoreNotes Load()
        {
            if (!File.Exists(path) && !File.Exists(path + ".bak")) return new StoreNotes();
            try { return Read(path); }
            catch (Exception ex) when (ex is InvalidOperationException
                || ex is IOException) {
                if (!File.Exists(path + ".bak")) throw;
                return Read(path + ".bak");
            }
        }

        private static StoreNotes Read(string source)
        {
            using (FileStream input = File.OpenRead(source)) {
                StoreNotes notes = (StoreNotes)Serializer.Deserialize(input);
                if (notes.Schema != 1)
                    throw new NotSupportedException("Versão de metadados incompatível.");
                // Sector names are compared ignoring case, so "Frios" and "frios" count as
                // duplicates.
                if (notes.Sectors.Any(s => string.IsNullOrEmpty(s.Name))
                    || notes.Sectors.GroupBy(
                        s => s.Name, StringComparer.OrdinalIgnoreCase)
                        .Any(g => g.Count() > 1)) {
                    throw new IOException("Corredores duplicados ou inválidos.");
                }
                return notes;
            }
        }

        /// <summary>
        /// The pattern also matches ".bak" and ".tmp" leftovers. Backups are folded into their main
        /// path, so each draft appears once, newest first by whichever file exists. Names that do
        /// not end in ".xml" or lack a 32-digit GUID are skipped, and the directory is only read
        /// when the sequence is enumerated.
        /// </summary>
        public static IEnumerable<NotesFile> FindDrafts(string directory)
        {
            if (!Directory.Exists(directory)) yield break;
            foreach (string candidate in Directory.GetFiles(directory, "rascunho-*.xml*")
                .Select(p => p.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
                    ? p.Substring(0, p.Length - 4) : p)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderByDescending(p => File.GetLastWriteTimeUtc(
                    File.Exists(p) ? p : p + ".bak"))) {
                string file = Path.GetFileName(candidate);
                if (!file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)
                    || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(file)
                        .Substring("rascunho-".Length), "N", out _)) continue;
                yield return new NotesFile(candidate);
            }
        }

        // The record is written to a temp file and swapped in whole, keeping
        // the previous copy as a backup.
        public void Save(StoreNotes notes)
        {
            // `CreateNew` with a fresh GUID name keeps the temp file from colliding with an
            // existing one, and `Flush(true)` pushes it to disk before the swap.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temp = path + "." +
                Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (FileStream output = new FileStream(temp,
                    FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    Serializer.Serialize(output, notes);
                    output.Flush(true);
                }
                if (File.Exists(path)) {
                    // `File.Replace` needs an existing target, so the first save moves the temp
                    // file into place instead.
                    File.Replace(temp, path, path + ".bak");
                } else {
                    File.Move(temp, path);
                }
            }
            finally {
                // Removes the temp file if serialization or the swap failed and left it behind.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
