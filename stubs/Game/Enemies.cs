// Stand-in for the game: enemies hold HP, a behaviour state and a target, with no AI beyond what the code reads;
// the collision-detect component that tells an enemy it touches a player.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public bool isOutsideEnemy;
}

public class EnemyAI : NetworkBehaviour, INoiseListener
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;
    public Transform eye;
    public Animator creatureAnimator;
    public bool isOutside;
    public bool ventAnimationFinished = true;
    /// <summary>Counts down while stunned; below zero when not stunned.</summary>
    public float stunNormalizedTimer = -1f;
    public bool movingTowardsTargetPlayer;

    /// <summary>Living players within range whose direction is within the width (degrees) of the eye's forward, or
    /// within the proximity, with no room or default collider in between.</summary>
    public PlayerControllerB[] GetAllPlayersInLineOfSight(float width = 45f, int range = 60, Transform eyeObject = null, float proximityCheck = -1f, int layerMask = -1)
    {
        Transform from = eyeObject != null ? eyeObject : eye != null ? eye : transform;
        System.Collections.Generic.List<PlayerControllerB> seen = new System.Collections.Generic.List<PlayerControllerB>();
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            if (player == null || player.isPlayerDead || !player.isPlayerControlled) continue;
            Vector3 at = player.gameplayCamera != null ? player.gameplayCamera.transform.position : player.transform.position;
            float distance = Vector3.Distance(from.position, at);
            if (distance > range) continue;
            if (Physics.Linecast(from.position, at, layerMask == -1 ? LayerMask.GetMask("Room", "Default") : layerMask, QueryTriggerInteraction.Ignore)) continue;
            if (Vector3.Angle(from.forward, at - from.position) <= width || distance < proximityCheck) seen.Add(player);
        }
        return seen.Count > 0 ? seen.ToArray() : null;
    }

    /// <summary>The first player in line of sight.</summary>
    public PlayerControllerB CheckLineOfSightForPlayer(float width = 45f, int range = 60, int proximityAwareness = -1)
    {
        PlayerControllerB[] seen = GetAllPlayersInLineOfSight(width, range, null, proximityAwareness);
        return seen != null ? seen[0] : null;
    }

    /// <summary>The nearest player in line of sight.</summary>
    public PlayerControllerB CheckLineOfSightForClosestPlayer(float width = 45f, int range = 60, int proximityAwareness = -1, float bufferDistance = 0f)
    {
        PlayerControllerB[] seen = GetAllPlayersInLineOfSight(width, range, null, proximityAwareness);
        return seen != null ? System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(seen, p => Vector3.Distance(transform.position, p.transform.position))) : null;
    }

    /// <summary>The nearest targetable player.</summary>
    public PlayerControllerB GetClosestPlayer(bool requireLineOfSight = false, bool cannotBeInShip = false, bool cannotBeNearShip = false)
    {
        PlayerControllerB closest = null;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
            if (PlayerIsTargetable(player, cannotBeInShip) && (closest == null || Vector3.Distance(transform.position, player.transform.position) < Vector3.Distance(transform.position, closest.transform.position)))
                closest = player;
        return closest;
    }

    /// <summary>A living, controlled player on the enemy's side of the factory door (and out of the ship if asked).</summary>
    public bool PlayerIsTargetable(PlayerControllerB playerScript, bool cannotBeInShip = false, bool overrideInsideFactoryCheck = false)
    {
        if (playerScript == null || playerScript.isPlayerDead || !playerScript.isPlayerControlled) return false;
        if (cannotBeInShip && playerScript.isInHangarShipRoom) return false;
        return overrideInsideFactoryCheck || playerScript.isInsideFactory != isOutside;
    }

    /// <summary>The player the collider belongs to, if targetable and the enemy is not busy killing.</summary>
    public PlayerControllerB MeetsStandardPlayerCollisionConditions(Collider other, bool inKillAnimation = false, bool overrideIsInsideFactoryCheck = false)
    {
        if (isEnemyDead || inKillAnimation) return null;
        PlayerControllerB player = other.gameObject.GetComponent<PlayerControllerB>();
        return PlayerIsTargetable(player, false, overrideIsInsideFactoryCheck) ? player : null;
    }

    public void HitEnemyOnLocalClient(int force = 1, Vector3 hitDirection = default, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        HitEnemy(force, playerWhoHit, playHitSFX, hitID);
    }

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemy();
    }

    /// <summary>Called while the enemy touches a player; a plain enemy does nothing.</summary>
    public virtual void OnCollideWithPlayer(Collider other)
    {
    }

    /// <summary>Hears a noise the round manager plays; a plain enemy pays it no mind.</summary>
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Destroy(gameObject);
    }
}

/// <summary>On an enemy's trigger collider: tells the enemy while a player's collider is inside it.</summary>
public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;

    private void OnTriggerStay(Collider other)
    {
        if (mainScript != null && other.gameObject.CompareTag("Player")) mainScript.OnCollideWithPlayer(other);
    }
}

public class NutcrackerEnemyAI : EnemyAI
{
    public ShotgunItem gun;
    public Transform gunPoint;
    public GameObject gunPrefab;
    public GameObject shotgunShellPrefab;

    /// <summary>The server spawns the nutcracker's shotgun in its hand: a loose item that follows the gun point (its parent object).</summary>
    private void Start()
    {
        if (!IsServer || gunPrefab == null || gun != null) return;
        GameObject held = Instantiate(gunPrefab, gunPoint.position, gunPoint.rotation);
        held.GetComponent<NetworkObject>().Spawn();
        gun = held.GetComponent<ShotgunItem>();
        (gun.heldByEnemy, gun.parentObject) = (this, gunPoint);
    }

    /// <summary>Lets go of the held shotgun at the position: it falls to the floor below, as an item let go.</summary>
    public void DropGunClientRpc(Vector3 gunPosition)
    {
        if (gun == null) return;
        (gun.heldByEnemy, gun.parentObject) = (null, null);
        gun.transform.position = gunPosition;
        gun.FallTo(gun.FloorBelow(gunPosition) ?? gunPosition);
        gun = null;
    }
}
public class HoarderBugAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class CentipedeAI : EnemyAI
{
    /// <summary>Waiting on the ceiling (state 1), the flea drops onto the first living player below it on its side of the factory door.</summary>
    private void Update()
    {
        if (isEnemyDead || currentBehaviourStateIndex != 1) return;
        foreach (PlayerControllerB player in StartOfRound.Instance.allPlayerScripts)
        {
            Vector3 below = transform.position - player.transform.position;
            if (player.isPlayerDead || !player.isPlayerControlled || player.isInsideFactory == isOutside || below.y < 0f || below.y > 8f || new Vector2(below.x, below.z).magnitude > 1.5f) continue;
            targetPlayer = player;
            transform.position = player.gameplayCamera.transform.position;
            currentBehaviourStateIndex = 2;
            return;
        }
    }
}
public class BaboonBirdAI : EnemyAI { private void Update() { } public override void OnCollideWithPlayer(Collider other) { } }
public class CrawlerAI : EnemyAI
{
    private float nextHit;

    /// <summary>A charge that touches a player hurts them, once a second while they touch.</summary>
    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
        if (player == null || Time.time < nextHit) return;
        nextHit = Time.time + 1f;
        player.DamagePlayer(40);
    }
}
public class FlowermanAI : EnemyAI { private void Update() { } }
public class ButlerEnemyAI : EnemyAI { public static AudioSource murderMusicAudio; }
public class MaskedPlayerEnemy : EnemyAI { }
public class CaveDwellerAI : EnemyAI { public GameObject babyContainer; public GameObject adultContainer; }
public class StingrayAI : EnemyAI { }
public class CadaverBloomAI : EnemyAI { }
public class BushWolfEnemy : EnemyAI { }
public class PumaAI : EnemyAI { private void Update() { } }
public class DoublewingAI : EnemyAI { }
public class FlowerSnakeEnemy : EnemyAI { }
public class GiantKiwiAI : EnemyAI { public override void OnCollideWithPlayer(Collider other) { } }
public class RadMechAI : EnemyAI { private void Update() { } }
public class ClaySurgeonAI : EnemyAI { }
public class ForestGiantAI : EnemyAI { }
public class SpringManAI : EnemyAI { }
public class JesterAI : EnemyAI { }
/// <summary>The eyeless dog hunts by ear: a noise it hears sends it there. Its touch kills a player.</summary>
public class MouthDogAI : EnemyAI
{
    public override void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
        if (!isEnemyDead && agent != null && agent.isOnNavMesh) agent.SetDestination(noisePosition);
    }

    public override void OnCollideWithPlayer(Collider other)
    {
        PlayerControllerB player = MeetsStandardPlayerCollisionConditions(other);
        if (player != null) player.KillPlayer(Vector3.zero);
    }
}

/// <summary>Something an enemy can see as a threat.</summary>
public interface IVisibleThreat
{
    float GetVisibility();
}
