// Stand-in for the supermarket game's own classes (global namespace): the fields the plug-in reads,
// set by the host, and the behaviour of the calls it makes on shelves, the player's box, permissions
// and the employee manager.
using System.Collections.Generic;
using Mirror;
using StarterAssets;
using UnityEngine;

public class Data_Container : NetworkBehaviour
{
    /// <summary>
    /// A (product id, count) pair per slot; id -1 means none.
    /// </summary>
    public int[] productInfoArray;
    public int containerClass, containerID;
    public float shelfLength, shelfWidth, shelfHeight, productVolumeLimit;
    public bool isVolumeRestricted;
    public string buildableTag;
    public MeshRenderer[] mRenderersArray;

    static PlayerNetwork Box => FirstPersonController.Instance ? FirstPersonController.Instance.GetComponent<PlayerNetwork>() : null;

    /// <summary>
    /// One unit from the slot into the local player's box; the slot keeps its id at 0.
    /// </summary>
    public void RemoveItemFromRow(int index)
    {
        var box = Box; int id = productInfoArray[index * 2];
        if (!box || productInfoArray[index * 2 + 1] <= 0 || box.extraParameter2 > 0 && box.extraParameter1 != id) return;
        productInfoArray[index * 2 + 1]--;
        box.extraParameter1 = id; box.extraParameter2++;
    }

    /// <summary>
    /// One unit of the product from the box into a slot that is free or holds it, tagging the slot.
    /// </summary>
    public void AddItemToRow(int index, int productID)
    {
        var box = Box;
        if (!box || box.extraParameter2 <= 0 || box.extraParameter1 != productID || productInfoArray[index * 2 + 1] > 0 && productInfoArray[index * 2] != productID) return;
        box.extraParameter2--;
        productInfoArray[index * 2] = productID; productInfoArray[index * 2 + 1]++;
    }

    /// <summary>
    /// On a storage shelf: the box's units go into the storage box at that position, which holds
    /// the same product.
    /// </summary>
    public void GetStorageBox(int index)
    {
        var box = Box;
        if (!box || box.extraParameter2 <= 0 || productInfoArray[index * 2] != box.extraParameter1) return;
        productInfoArray[index * 2 + 1] += box.extraParameter2;
        box.extraParameter2 = 0;
    }

    public void CmdContainerClear(int offset)
    {
        if (productInfoArray[offset + 1] == 0) productInfoArray[offset] = -1;
    }

    public void CmdUpdateArrayValues(int offset, int id, int count)
    {
        productInfoArray[offset] = id; productInfoArray[offset + 1] = count;
    }
}

public class NPC_Manager : MonoBehaviour
{
    public static NPC_Manager Instance;
    public GameObject shelvesOBJ, storageOBJ, employeeParentOBJ, customersnpcParentOBJ;
    public int numberOfHiredEmployees;
    /// <summary>
    /// Counts the frames of employee work, so that a pause shows.
    /// </summary>
    public int employeeTicks;
    void FixedUpdate() { employeeTicks++; }
}

public class NPC_Info : MonoBehaviour { public int boxProductID, boxNumberOfProducts; }

public class GameData : MonoBehaviour
{
    public static GameData Instance;
    public bool isSupermarketOpen;
    public float gameFunds;
}

public class NetworkSpawner : MonoBehaviour { public bool isSaving; }

public class ProductListing : MonoBehaviour
{
    public static ProductListing Instance;
    public ProductData[] productsData;
    public List<int> availableProducts;
    /// <summary>
    /// The category of each product tier.
    /// </summary>
    public int[] productGroups;
    public float[] productPlayerPricing;
    public Color[] groupsColors;

    public sealed class ProductData
    {
        public int productID, productTier, productContainerClass, maxItemsPerBox;
        public string productBrand;
        public bool isStackable;
        public Vector3 colliderSize;
    }
}

public class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;
    public Dictionary<string, string> LocalizationDictionary;
}

public class LayoutReferences : MonoBehaviour
{
    public static LayoutReferences Instance;
    public Vector2 buildXLimit, buildZLimit;
    public Transform entryDoorsParent;
    public GameObject expansionsParentOBJ;
    public SpaceAcquisition spaceAcquisitionComponent;
}

public class SpaceAcquisition : MonoBehaviour { public UpgradesManager uManagerComponent; }

public class UpgradesManager : MonoBehaviour { public bool[] storeSpaceUpgrades; }

/// <summary>
/// equippedItem 1 is a standard box; extraParameter1 is its product and extraParameter2 its count.
/// </summary>
public class PlayerNetwork : NetworkBehaviour
{
    public int equippedItem, extraParameter1 = -1, extraParameter2;
    public GameObject instantiatedOBJ;
}

public class PlayerPermissions : MonoBehaviour
{
    /// <summary>
    /// The host's setting for whether this player may restock.
    /// </summary>
    public bool restockPermission = true;
    public bool RequestRP() => restockPermission;
}

public class AchievementsManager : MonoBehaviour { public static AchievementsManager Instance; }

public class StatisticsManager : MonoBehaviour { public static StatisticsManager Instance; }
