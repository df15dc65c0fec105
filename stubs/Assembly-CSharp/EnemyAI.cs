// Stand-in for the game's EnemyAI (Assembly-CSharp): the base of every enemy, with the fields and
// methods PeldaRex reads or patches. Bodies do what the fixes say the game does, faults included.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public partial class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public NavMeshAgent agent;
    public Animator creatureAnimator;
    public AudioSource creatureSFX;
    public AudioSource creatureVoice;
    public GameObject[] allAINodes;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public AISearchRoutine currentSearch;
    public PlayerControllerB targetPlayer;
    public int thisEnemyIndex;
    public bool isEnemyDead;
    public bool isOutside;
    public bool isClientCalculatingAI;
    public bool moveTowardsDestination = true;
    public Vector3 destination;
    public float AIIntervalTime = 0.2f;
    public float stunNormalizedTimer;

    private float _nextAIInterval;

    // Finds the agent and animator the way the enemy starts (in its children when not set).
    public virtual void Start()
    {
        if (agent == null)
            agent = GetComponentInChildren<NavMeshAgent>();
        if (creatureAnimator == null)
            creatureAnimator = GetComponentInChildren<Animator>();
    }

    // The owner runs the AI every AIIntervalTime seconds.
    public virtual void Update()
    {
        if (isEnemyDead || !IsOwner)
            return;
        _nextAIInterval -= Time.deltaTime;
        if (_nextAIInterval > 0f)
            return;
        _nextAIInterval = AIIntervalTime;
        DoAIInterval();
    }

    // One AI step: the agent is sent towards the destination.
    public virtual void DoAIInterval()
    {
        if (moveTowardsDestination && agent != null)
            agent.SetDestination(destination);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        if (RoundManager.Instance != null && RoundManager.Instance.SpawnedEnemies != null)
            RoundManager.Instance.SpawnedEnemies.Remove(this);
    }

    // Heard noise; enemies that listen override it.
    public virtual void DetectNoise(Vector3 noisePosition, float noiseLoudness, int timesPlayedInOneSpot = 0, int noiseID = 0)
    {
    }

    // The hit sounds: body sound and the creature's cry, the cry played without checking it
    // exists.
    public virtual void HitEnemy(int force = 1, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1)
    {
        if (!playHitSFX || isEnemyDead || enemyType == null)
            return;
        creatureSFX.PlayOneShot(enemyType.hitBodySFX);
        creatureVoice.PlayOneShot(enemyType.hitEnemyVoiceSFX);
    }

    // The stun sound is played without checking it exists.
    public virtual void SetEnemyStunned(bool setToStunned, float setToStunTime = 1f, PlayerControllerB setStunnedByPlayer = null)
    {
        if (isEnemyDead)
            return;
        if (!setToStunned)
        {
            stunNormalizedTimer = 0f;
            return;
        }
        stunNormalizedTimer = setToStunTime;
        creatureVoice.PlayOneShot(enemyType.stunSFX);
    }

    // The death sound is played without checking it exists.
    public virtual void KillEnemy(bool destroy = false)
    {
        if (isEnemyDead)
            return;
        isEnemyDead = true;
        if (destroy)
        {
            Destroy(gameObject);
            return;
        }
        creatureSFX.PlayOneShot(enemyType.dieSFX);
    }

    public void KillEnemyOnOwnerClient(bool destroy = false)
    {
        KillEnemy(destroy);
    }

    // The current state's sounds are played without checking they exist.
    public void PlayAudioOfCurrentState()
    {
        if (currentBehaviourState == null)
            return;
        creatureVoice.PlayOneShot(currentBehaviourState.VoiceClip);
        creatureSFX.PlayOneShot(currentBehaviourState.SFXClip);
    }

    // Moves the enemy's AI to the outside (or inside) nodes.
    public void SetEnemyOutside(bool outside = false)
    {
        isOutside = outside;
        allAINodes = GameObject.FindGameObjectsWithTag(outside ? "OutsideAINode" : "AINode");
    }

    // A client that takes over the AI turns the agent on (and off when it stops).
    public void SetClientCalculatingAI(bool enable)
    {
        isClientCalculatingAI = enable;
        if (agent != null)
            agent.enabled = enable;
    }

    public void StopSearch(AISearchRoutine search, bool clear = true)
    {
        if (search == null)
            return;
        search.inProgress = false;
        if (clear && search.unsearchedNodes != null)
            search.unsearchedNodes.Clear();
        if (currentSearch == search)
            currentSearch = null;
    }
}
