// Stand-in for the game: enemies hold HP, a behaviour state and a target, with no AI beyond what the code reads.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public int enemyHP = 3;
    public bool isEnemyDead;
    public NavMeshAgent agent;
    public PlayerControllerB targetPlayer;
    public int currentBehaviourStateIndex;

    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        enemyHP -= force;
        if (enemyHP <= 0) KillEnemy();
    }

    public virtual void KillEnemy(bool destroy = false)
    {
        isEnemyDead = true;
        if (destroy) Destroy(gameObject);
    }
}

public class NutcrackerEnemyAI : EnemyAI { }
public class HoarderBugAI : EnemyAI { }
public class SandSpiderAI : EnemyAI { }
public class CentipedeAI : EnemyAI { }
public class BaboonBirdAI : EnemyAI { }
public class CrawlerAI : EnemyAI { }
