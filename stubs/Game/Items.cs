// Stand-in for the game: items (Item, ItemGroup, GrabbableObject, PhysicsProp) and scan nodes.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject
{
    public string itemSpawnTypeName;
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
    public int creditsWorth;
    public float weight = 1f;
    public bool twoHanded;
    public bool twoHandedAnimation;
    public string grabAnim;
    public float grabAnimationTime;
    public bool requiresBattery;
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
    public Sprite itemIcon;
    public bool canBeGrabbedBeforeGameStart;
    public Vector3 positionOffset;
    public Vector3 rotationOffset;
    public Vector3 restingRotation;
    public float verticalOffset;
    public bool itemSpawnsOnGround;
    public int minValue;
    public int maxValue;
    public string[] toolTips;
    public GameObject spawnPrefab;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public bool grabbable = true;
    public bool grabbableToEnemies = true;
    public bool isHeld;
    public bool isInFactory;
    public bool isInShipRoom;
    public bool isInElevator;
    public PlayerControllerB playerHeldBy;
    public int scrapValue;
    public MeshRenderer mainObjectRenderer;

    /// <summary>Writes the value and the scan node's text, as the game does.</summary>
    public void SetScrapValue(int setValueTo)
    {
        scrapValue = setValueTo;
        ScanNodeProperties node = GetComponentInChildren<ScanNodeProperties>();
        if (node == null) return;
        node.scrapValue = setValueTo;
        node.subText = "Value: $" + setValueTo;
    }

    public void UseItemOnClient(bool buttonDown = true)
    {
        ItemActivate(true, buttonDown);
    }

    public virtual void ItemActivate(bool used, bool buttonDown = true)
    {
    }

    public virtual void GrabItem()
    {
    }

    public virtual void DiscardItem()
    {
        isHeld = false;
        playerHeldBy = null;
    }

    public virtual void LateUpdate()
    {
        // A held item rides in front of its holder at hand height.
        if (isHeld && playerHeldBy != null)
            transform.position = playerHeldBy.transform.position + playerHeldBy.transform.forward * 0.45f + Vector3.up * 1.1f;
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int scrapValue;
    public int minRange;
    public int maxRange = 20;
    public int nodeType;
    public bool requiresLineOfSight = true;
    public int creatureScanID = -1;
}
