/*
 * StoreFile and its entry classes are the JSON shape of a test store; Read fills them using public
 * fields, names matched without regard to case, comments and trailing commas. StoreBuilder.Build
 * turns one into a live scene on a reset engine. It points the config and save folders under a
 * work folder, makes the session a network host and sets the PlayMaker globals. It then creates
 * game data, the product listing, names, the NPC manager with its fixtures, storage, employees and
 * customers, the layout, the player and the camera. The plug-in is created last, after everything
 * else exists. SetCustomers can also be called later to change the crowd.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using HutongGames.PlayMaker;
using Mirror;
using StarterAssets;
using UnityEngine;

namespace StoreOrganizer.Example
{
    /// <summary>
    /// A store file: the catalogue, the fixtures with their slot pairs (product id, count), the
    /// storage, the staff, the building and the player.
    /// </summary>
    public sealed class StoreFile
    {
        /// <summary>
        /// Starting value of the CurrentFilename global.
        /// </summary>
        public string Save = "";
        public bool Open;
        public float Funds;
        public int Hired, Customers;
        public string[] Categories = new string[0], GroupColors = new string[0];
        public int[] Groups = new int[0];
        public ProductEntry[] Products = new ProductEntry[0];
        public Dictionary<string, string> Tags = new Dictionary<string, string>();
        /// <summary>
        /// For both lists, Slots holds pairs of product id and count. For storage, Slots.Length / 2
        /// is the number of box positions, and Boxes needs at least that many entries.
        /// </summary>
        public FixtureEntry[] Fixtures = new FixtureEntry[0], Storage = new FixtureEntry[0];
        public EmployeeEntry[] Employees = new EmployeeEntry[0];
        public LimitsEntry Limits;
        public float[][] Entrances = new float[0][];
        public ExpansionEntry[] Expansions = new ExpansionEntry[0];
        public PlayerEntry Player = new PlayerEntry();
    }

    public sealed class ProductEntry
    {
        /// <summary>
        /// When Id is null, the product's index in Products becomes its productID.
        /// </summary>
        public int? Id;
        public string Name, Brand;
        public int Tier, Class, PerBox;
        public float[] Size;
        public bool Stackable, Unlocked;
        public float Price;
    }

    public sealed class FixtureEntry
    {
        public uint NetId;
        public int Class = 69, ContainerId;
        public string Tag;
        /// <summary>
        /// Size is length, width and height. The fixture collider takes length and width and a
        /// fixed height of 1.8.
        /// </summary>
        public float[] Position, Size = { 1, .5f, .4f };
        public float Yaw;
        /// <summary>
        /// Each level is a pair of local x and y offsets for a Level child. When Levels is null, no
        /// ProductContainer child is made.
        /// </summary>
        public float[][] Levels;
        public bool[] Boxes;
        public int[] Slots;
    }

    public sealed class EmployeeEntry { public int Product, Count; }
    public sealed class LimitsEntry { public float[] X, Z; }
    public sealed class ExpansionEntry { public float[] Center, Size; public bool Bought; }
    /// <summary>
    /// When the file gives no player, it stands at (0, 1, 0) facing yaw 0, with restocking allowed.
    /// </summary>
    public sealed class PlayerEntry { public float[] Position = { 0, 1, 0 }; public float Yaw; public bool Restock = true; }

    public static class StoreBuilder
    {
        /// <summary>
        /// IncludeFields is needed because the entry classes expose public fields, not properties;
        /// case-insensitive names let the JSON use lower-case keys.
        /// </summary>
        static readonly JsonSerializerOptions Options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, IncludeFields = true, ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

        public static StoreFile Read(string path) => JsonSerializer.Deserialize<StoreFile>(File.ReadAllText(path), Options);

        /// <summary>
        /// Builds the store on a fresh engine, with the config folder and saves under work, then
        /// adds the plug-in the way the loader does.
        /// </summary>
        public static Plugin Build(StoreFile store, string work)
        {
            // The engine is reset before any object is created.
            Engine.Reset();
            Paths.ConfigPath = Path.Combine(work, "config");
            Application.persistentDataPath = Path.Combine(work, "saves");
            // Server and client are both active with a single connection under id 0, so the
            // session acts as a host.
            NetworkServer.active = NetworkClient.active = true;
            NetworkServer.connections.Clear();
            NetworkServer.connections[0] = "host";
            // These arrays replace the global variables; Host finds InOptions and CurrentFilename
            // among them by name.
            FsmVariables.GlobalVariables.StringVariables = new[] { new FsmString { Name = "CurrentFilename", Value = store.Save } };
            FsmVariables.GlobalVariables.BoolVariables = new[] { new FsmBool { Name = "InChat" }, new FsmBool { Name = "InOptions" } };
            // The store starts in play mode: cursor locked and hidden, the same state Host's play
            // command sets.
            Cursor.lockState = CursorLockMode.Locked; Cursor.visible = false;

            var gameObject = new GameObject("GameData");
            GameData.Instance = gameObject.AddComponent<GameData>();
            GameData.Instance.isSupermarketOpen = store.Open;
            GameData.Instance.gameFunds = store.Funds;
            gameObject.AddComponent<NetworkSpawner>();
            AchievementsManager.Instance = gameObject.AddComponent<AchievementsManager>();
            StatisticsManager.Instance = gameObject.AddComponent<StatisticsManager>();

            var listing = ProductListing.Instance = gameObject.AddComponent<ProductListing>();
            // productID is Id or the index: products [{Id: null}, {Id: 40}] get ids 0 and 40.
            // Availability, prices and name keys below all go by index, not by Id.
            listing.productsData = store.Products.Select((product, index) => new ProductListing.ProductData
            {
                productID = product.Id ?? index, productTier = product.Tier, productBrand = product.Brand, productContainerClass = product.Class,
                maxItemsPerBox = product.PerBox, isStackable = product.Stackable, colliderSize = Vector(product.Size)
            }).ToArray();
            // availableProducts lists the indices of unlocked products.
            listing.availableProducts = Enumerable.Range(0, store.Products.Length).Where(index => store.Products[index].Unlocked).ToList();
            listing.productGroups = store.Groups;
            listing.productPlayerPricing = store.Products.Select(product => product.Price).ToArray();
            // Each colour is read as «#RRGGBB»: «#FF8000» gives (1, 0.502, 0), since 128 / 255 is
            // 0.502. A shorter string throws ArgumentOutOfRangeException.
            listing.groupsColors = store.GroupColors.Select(Hex).ToArray();

            // Names start as a copy of Tags. Product names go under «product» plus the index and
            // categories under «productGroup» plus the index, replacing any tag with the same key.
            var names = new Dictionary<string, string>(store.Tags);
            for (int index = 0; index < store.Products.Length; index++) names["product" + index] = store.Products[index].Name;
            for (int index = 0; index < store.Categories.Length; index++) names["productGroup" + index] = store.Categories[index];
            LocalizationManager.instance = gameObject.AddComponent<LocalizationManager>();
            LocalizationManager.instance.LocalizationDictionary = names;

            // The manager sits on its own object, with four child roots for shelves, storage,
            // employees and customers.
            var npc = NPC_Manager.Instance = new GameObject("NPC_Manager").AddComponent<NPC_Manager>();
            npc.shelvesOBJ = Make("Shelves", npc.transform);
            npc.storageOBJ = Make("Storage", npc.transform);
            npc.employeeParentOBJ = Make("Employees", npc.transform);
            npc.customersnpcParentOBJ = Make("Customers", npc.transform);
            npc.numberOfHiredEmployees = store.Hired;
            foreach (var fixture in store.Fixtures) AddFixture(fixture, npc.shelvesOBJ.transform);
            foreach (var shelf in store.Storage)
            {
                // Each storage shelf gets a BoxContainer with Position1 to PositionN, one per slot
                // pair; six slot ints give Position1 to Position3. A Position holds a Box child
                // only where Boxes is true for that position.
                var boxes = Make("BoxContainer", AddFixture(shelf, npc.storageOBJ.transform).transform).transform;
                for (int position = 0; position < shelf.Slots.Length / 2; position++)
                {
                    var place = Make("Position" + (position + 1), boxes).transform;
                    if (shelf.Boxes[position]) Make("Box", place);
                }
            }
            foreach (var employee in store.Employees)
            {
                // Every employee carries a box of the given product id and count.
                var info = Make("Employee", npc.employeeParentOBJ.transform).AddComponent<NPC_Info>();
                info.boxProductID = employee.Product; info.boxNumberOfProducts = employee.Count;
            }
            SetCustomers(store.Customers);

            var layout = LayoutReferences.Instance = new GameObject("Layout").AddComponent<LayoutReferences>();
            // Limits is optional. X and Z each give two values for the build bounds, and without
            // Limits the component keeps its defaults.
            if (store.Limits != null) { layout.buildXLimit = new Vector2(store.Limits.X[0], store.Limits.X[1]); layout.buildZLimit = new Vector2(store.Limits.Z[0], store.Limits.Z[1]); }
            layout.entryDoorsParent = Make("Doors", layout.transform).transform;
            // Each entrance is an x, z pair and is placed at ground height 0.
            foreach (var door in store.Entrances) Make("Door", layout.entryDoorsParent).transform.position = new Vector3(door[0], 0, door[1]);
            layout.expansionsParentOBJ = Make("Expansions", layout.transform);
            var segments = Make("Segments", layout.expansionsParentOBJ.transform).transform;
            foreach (var expansion in store.Expansions)
            {
                var segment = Make("Segment", segments);
                segment.transform.position = new Vector3(expansion.Center[0], 0, expansion.Center[1]);
                // A segment's floor is a 0.1-high collider spanning the expansion's x and z size.
                Make("Floor", segment.transform).AddComponent<BoxCollider>().size = new Vector3(expansion.Size[0], .1f, expansion.Size[1]);
            }
            layout.spaceAcquisitionComponent = layout.gameObject.AddComponent<SpaceAcquisition>();
            layout.spaceAcquisitionComponent.uManagerComponent = gameObject.AddComponent<UpgradesManager>();
            // storeSpaceUpgrades follows Expansions in order, one bought flag per expansion.
            layout.spaceAcquisitionComponent.uManagerComponent.storeSpaceUpgrades = store.Expansions.Select(expansion => expansion.Bought).ToArray();

            var player = new GameObject("Player");
            FirstPersonController.Instance = player.AddComponent<FirstPersonController>();
            var network = player.AddComponent<PlayerNetwork>();
            network.isLocalPlayer = true; network.equippedItem = 1; network.instantiatedOBJ = Make("StandardBox", player.transform);
            player.AddComponent<PlayerPermissions>().restockPermission = store.Player.Restock;
            // This is the only camera made here; Host's aim command moves Camera.main.
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = Vector(store.Player.Position);
            camera.transform.localEulerAngles = new Vector3(0, store.Player.Yaw, 0);

            return new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        }

        /// <summary>
        /// Keeps exactly count customers active in the store; the others wait inactive.
        /// </summary>
        public static void SetCustomers(int count)
        {
            // Customers are only ever added, never destroyed. With five children, a count of 2
            // leaves the first two active and three inactive, and a count of 7 adds two and
            // activates all. A negative count deactivates everyone.
            var parent = NPC_Manager.Instance.customersnpcParentOBJ.transform;
            while (parent.childCount < count) Make("Customer", parent);
            for (int index = 0; index < parent.childCount; index++) parent.GetChild(index).gameObject.SetActive(index < count);
        }

        /// <summary>
        /// The fixture object is named «Fixture» plus its net id and placed at Position and Yaw.
        /// Position needs three values.
        /// </summary>
        static Data_Container AddFixture(FixtureEntry entry, Transform parent)
        {
            var item = Make("Fixture" + entry.NetId, parent);
            item.transform.position = Vector(entry.Position);
            item.transform.localEulerAngles = new Vector3(0, entry.Yaw, 0);
            var container = item.AddComponent<Data_Container>();
            container.netId = entry.NetId; container.containerClass = entry.Class; container.containerID = entry.ContainerId;
            // Clone gives the container its own slot array, so slot changes in the game leave the
            // StoreFile entry as it was.
            container.buildableTag = entry.Tag; container.productInfoArray = (int[])entry.Slots.Clone();
            container.shelfLength = entry.Size[0]; container.shelfWidth = entry.Size[1]; container.shelfHeight = entry.Size[2];
            var collider = item.AddComponent<BoxCollider>();
            // The collider is raised by 0.9 so its 1.8 height spans from the floor up.
            collider.center = new Vector3(0, .9f, 0); collider.size = new Vector3(entry.Size[0], 1.8f, entry.Size[1]);
            if (entry.Levels != null)
            {
                var levels = Make("ProductContainer", item.transform).transform;
                foreach (var level in entry.Levels) Make("Level", levels).transform.localPosition = new Vector3(level[0], level[1], 0);
            }
            return container;
        }

        static GameObject Make(string name, Transform parent)
        {
            var item = new GameObject(name);
            item.transform.SetParent(parent);
            return item;
        }

        /// <summary>
        /// The array needs at least three values, else IndexOutOfRangeException.
        /// </summary>
        static Vector3 Vector(float[] values) => new Vector3(values[0], values[1], values[2]);

        /// <summary>
        /// The leading character is skipped and the six after it are read as hex pairs; there is no
        /// alpha channel.
        /// </summary>
        static Color Hex(string text) => new Color(System.Convert.ToInt32(text.Substring(1, 2), 16) / 255f, System.Convert.ToInt32(text.Substring(3, 2), 16) / 255f, System.Convert.ToInt32(text.Substring(5, 2), 16) / 255f);
    }
}
