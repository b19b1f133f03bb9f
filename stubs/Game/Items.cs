// Stand-in for the game: items (Item, ItemGroup, GrabbableObject, PhysicsProp, the shotgun and its shells) and scan nodes.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class ItemGroup : ScriptableObject
{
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
    public float batteryUsage;
    public bool disallowUtilitySlot;
    public bool isConductiveMetal;
    public bool allowDroppingAheadOfPlayer = true;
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
    public AudioClip grabSFX;
    public AudioClip dropSFX;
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
    public bool heldByPlayerOnServer;
    public Transform parentObject;
    public int scrapValue;
    public MeshRenderer mainObjectRenderer;
    public bool isPocketed;
    public bool deactivated;
    public Battery insertedBattery;
    public bool reachedFloorTarget = true;
    public bool hasHitGround;
    public Vector3 targetFloorPosition;
    public Vector3 startFallingPosition;

    /// <summary>Shows or hides the item's meshes (hidden while pocketed).</summary>
    public void EnableItemMeshes(bool enable)
    {
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer) renderer.enabled = enable;
    }
    /// <summary>How far the fall to the floor target has come (0 to 1); 1 at rest.</summary>
    public float fallTime = 1f;

    /// <summary>Turns the item's colliders on or off (off while held).</summary>
    public void EnablePhysics(bool enable)
    {
        foreach (Collider collider in GetComponentsInChildren<Collider>(true)) collider.enabled = enable;
    }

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

    /// <summary>The holder's Q (left) or E (right) item action reaches the item.</summary>
    public void ItemInteractLeftRightOnClient(bool right)
    {
        ItemInteractLeftRight(right);
    }

    public virtual void ItemInteractLeftRight(bool right)
    {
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

    /// <summary>Plays the item's drop sound on its own audio source.</summary>
    public void PlayDropSFX()
    {
        AudioSource source = GetComponent<AudioSource>();
        if (itemProperties != null && itemProperties.dropSFX != null && source != null) source.PlayOneShot(itemProperties.dropSFX);
    }

    /// <summary>One step of the fall to the floor target: the stand-in moves straight there in 0.25 s.</summary>
    public void FallWithCurve()
    {
        fallTime = Mathf.Min(1f, fallTime + Time.deltaTime * 4f);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
    }

    /// <summary>Stand-in only: the item falls from where it is to the point, as let-go items fall (Update).</summary>
    public void FallTo(Vector3 point)
    {
        startFallingPosition = transform.localPosition;
        targetFloorPosition = transform.parent != null ? transform.parent.InverseTransformPoint(point) : point;
        fallTime = 0f;
        reachedFloorTarget = hasHitGround = false;
    }

    /// <summary>Stand-in only: the first floor straight below the point, the item's own colliders aside; null where there is none.</summary>
    public Vector3? FloorBelow(Vector3 from)
    {
        foreach (RaycastHit hit in System.Linq.Enumerable.OrderBy(Physics.RaycastAll(from, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore), h => h.distance))
            if (!hit.transform.IsChildOf(transform)) return hit.point;
        return null;
    }

    /// <summary>A new item lies where it appears.</summary>
    public virtual void Start()
    {
        startFallingPosition = targetFloorPosition = transform.localPosition;
    }

    /// <summary>An item let go falls (FallWithCurve) until its fall time reaches 1, then lies at its floor target.</summary>
    public virtual void Update()
    {
        if (isHeld) return;
        if (fallTime < 1f) { reachedFloorTarget = false; FallWithCurve(); }
        else if (!reachedFloorTarget) { reachedFloorTarget = hasHitGround = true; transform.localPosition = targetFloorPosition; }
    }

    public virtual void LateUpdate()
    {
        // A held item rides in front of its holder at hand height; one an enemy holds follows its parent object (the nutcracker's gun point).
        if (isHeld && playerHeldBy != null)
            transform.position = playerHeldBy.transform.position + playerHeldBy.transform.forward * 0.45f + Vector3.up * 1.1f;
        else if (parentObject != null)
            transform.SetPositionAndRotation(parentObject.position, parentObject.rotation);
    }
}

public class PhysicsProp : GrabbableObject
{
}

public class Battery
{
    public bool empty;
    public float charge;

    public Battery(bool isEmpty, float newCharge) { empty = isEmpty; charge = newCharge; }
}

/// <summary>The ship's charger: charges the battery of the item the local player holds.</summary>
public class ItemCharger : NetworkBehaviour
{
    public void ChargeItem()
    {
        GrabbableObject item = GameNetworkManager.Instance.localPlayerController.currentlyHeldObjectServer;
        if (item == null || !item.itemProperties.requiresBattery) return;
        item.insertedBattery = new Battery(false, 1f);
    }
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

public class Shovel : GrabbableObject
{
    public bool reelingUp;
    public AudioSource shovelAudio;

    /// <summary>A press swings: the hit lands at once, then the shovel recovers before the next swing.</summary>
    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        if (buttonDown && !reelingUp) StartCoroutine(reelUpShovel());
    }

    private System.Collections.IEnumerator reelUpShovel()
    {
        reelingUp = true;
        ReelUpSFXClientRpc();
        HitShovel();
        yield return new WaitForSeconds(0.3f);
        reelingUp = false;
    }

    public void ReelUpSFXClientRpc() { }

    /// <summary>Hits each enemy in a short sphere cast along the holder's view.</summary>
    public void HitShovel(bool cancel = false)
    {
        if (cancel || playerHeldBy == null || playerHeldBy.gameplayCamera == null) return;
        Transform eye = playerHeldBy.gameplayCamera.transform;
        HashSet<EnemyAI> hit = new HashSet<EnemyAI>();
        foreach (RaycastHit h in Physics.SphereCastAll(eye.position, 0.8f, eye.forward, 1.5f))
        {
            EnemyAI enemy = h.collider.GetComponentInParent<EnemyAI>();
            if (enemy != null && hit.Add(enemy)) enemy.HitEnemyOnLocalClient(1, eye.forward, playerHeldBy, true, 1);
        }
    }
}

public class StunGrenadeItem : GrabbableObject
{
    public AnimationCurve grenadeFallCurve;
    public AnimationCurve grenadeVerticalFallCurve;
    public AnimationCurve grenadeVerticalFallCurveNoBounce;
}

public class ShotgunItem : GrabbableObject
{
    public EnemyAI heldByEnemy;
    public bool safetyOn;

    /// <summary>Q (left) turns the safety on or off.</summary>
    public override void ItemInteractLeftRight(bool right)
    {
        if (!right) safetyOn = !safetyOn;
    }

    public void ShootGun(Vector3 shotgunPosition, Vector3 shotgunForward) { }
}

/// <summary>A shotgun shell.</summary>
public class GunAmmo : GrabbableObject
{
}
