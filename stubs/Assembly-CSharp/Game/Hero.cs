/* Stand-in for the game: the hero (HeroController), enemies' health (HealthManager), hits and
   damage, the cheat invincibility, and the boss-fight helpers (BossSceneController, BattleScene). */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GlobalEnums;
using UnityEngine;

public class HeroControllerStates
{
    public bool dead, transitioning, onGround;
}

/// <summary>The player's character. Health lives in PlayerData, position in its transform.</summary>
public class HeroController : MonoBehaviour
{
    public static HeroController instance;

    public HeroControllerStates cState = new HeroControllerStates();
    public bool acceptingInput = true, isHeroInPosition;
    public float move_input;
    public float RUN_SPEED = 10f, WALK_SPEED = 6f, JUMP_SPEED = 20f;
    public int JUMP_STEPS = 10;
    public event Action OnTakenDamage;
    public Rigidbody2D Body { get; private set; }

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
        Body = GetComponent<Rigidbody2D>() ?? gameObject.AddComponent<Rigidbody2D>();
        if (GetComponent<Collider2D>() == null) gameObject.AddComponent<BoxCollider2D>().size = new Vector2(0.9f, 2.6f);
    }

    private void Update()
    {
        var body = GetComponent<Collider2D>();
        cState.onGround = body != null && Physics2D.Raycast(new Vector2(transform.position.x, body.bounds.min.y + 0.05f), Vector2.down, 0.2f, 1 << 8).collider != null;
        if (!acceptingInput || cState.dead) return;
        UpdateMoveInput();
        if (move_input != 0f) transform.position += new Vector3(move_input * RUN_SPEED * Time.deltaTime, 0f, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateMoveInput() => move_input = 0f;

    public void RelinquishControl() => acceptingInput = false;
    public void RegainControl() => acceptingInput = true;
    public void AffectedByGravity(bool gravityApplies) => Body.bodyType = gravityApplies ? RigidbodyType2D.Dynamic : RigidbodyType2D.Kinematic;
    public void SetHeroParent(Transform newParent)
    {
        transform.SetParent(newParent, true);
        if (newParent == null) DontDestroyOnLoad(gameObject);
    }
    public void AddSilk(int amount, bool heroEffect) => PlayerData.instance.silk = Mathf.Min(PlayerData.instance.silk + amount, PlayerData.instance.silkMax);
    public void RefreshSilk() => PlayerData.instance.silk = Mathf.Min(PlayerData.instance.silk, PlayerData.instance.silkMax);
    public void ResetSaltEffect() { }

    /// <summary>A hit: nothing while invincible, all health at boss level 2 (Radiant), and never below 1 under PreventDeath.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(GameObject go, CollisionSide damageSide, int damageAmount, HazardType hazardType,
        DamagePropertyFlags damagePropertyFlags = DamagePropertyFlags.None, bool ignoreCooldown = false)
    {
        var pd = PlayerData.instance;
        var cheat = CheatManager.Invincibility;
        if (cState.dead || pd.isInvincible || cheat == CheatManager.InvincibilityStates.Invincible
            || cheat == CheatManager.InvincibilityStates.FullInvincible || cheat == CheatManager.InvincibilityStates.Shielded) return;
        OnTakenDamage?.Invoke();
        if (BossSceneController.Instance != null && BossSceneController.Instance.BossLevel == 2) damageAmount = pd.health;
        pd.health = Mathf.Max(cheat == CheatManager.InvincibilityStates.PreventDeath ? 1 : 0, pd.health - damageAmount);
        if (pd.health == 0) StartCoroutine(Die(false, HeroDeathType.Normal));
    }

    /// <summary>Dies, then comes back: at the non-lethal respawn point, else where GetRespawnInfo says.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator Die(bool nonLethal, HeroDeathType deathType)
    {
        if (cState.dead) yield break;
        cState.dead = true;
        acceptingInput = false;
        yield return new WaitForSeconds(1f);
        var pd = PlayerData.instance;
        var gm = GameManager.instance;
        string scene, marker;
        if (nonLethal) { scene = pd.nonLethalRespawnScene; marker = pd.nonLethalRespawnMarker; }
        else { pd.HeroCorpseScene = gm.sceneName; gm.GetRespawnInfo(out scene, out marker); }
        pd.health = pd.CurrentMaxHealth;
        gm.BeginSceneTransition(new GameManager.SceneLoadInfo { SceneName = scene, EntryGateName = marker });
    }

    /// <summary>Puts the hero in the new scene at the gate, standing on its bottom edge; without a gate it stays where it was placed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator EnterScene(TransitionPoint enterGate, float delayBeforeEnter)
    {
        if (enterGate != null)
        {
            var box = enterGate.GetComponent<BoxCollider2D>();
            float y = box != null ? box.bounds.min.y + 1.3f : enterGate.transform.position.y;
            transform.position = new Vector3(enterGate.transform.position.x, y, transform.position.z);
        }
        if (delayBeforeEnter > 0f) yield return new WaitForSeconds(delayBeforeEnter);
        cState.dead = false;
        cState.transitioning = false;
        isHeroInPosition = true;
        acceptingInput = true;
    }

    internal void PlaceAt(string markerName)
    {
        var marker = FindObjectsByType<RespawnMarker>(FindObjectsSortMode.None).FirstOrDefault(m => m.name == markerName);
        if (marker != null) transform.position = new Vector3(marker.transform.position.x, marker.transform.position.y, transform.position.z);
    }
}

public static class CheatManager
{
    public enum InvincibilityStates { Off, Invincible, PreventDeath, FullInvincible, Shielded }
    public static InvincibilityStates Invincibility { get; set; }
}

public class HitInstance
{
    public GameObject Source;
    public bool IsFirstHit;
    public AttackTypes AttackType;
    public SpecialTypes SpecialType;
    public int DamageDealt, StunDamage;
    public float Direction, MagnitudeMultiplier = 1f, Multiplier = 1f;
}

public interface IHitResponder
{
    void Hit(HitInstance damageInstance);
}

/// <summary>An enemy's health: hits take it down, at zero it dies.</summary>
public class HealthManager : MonoBehaviour, IHitResponder
{
    public int hp = 10;
    public bool isDead, IsInvincible;
    public int InvincibleFromDirection;
    private int initHp;
    private bool piercable;

    private void Start() => initHp = hp;

    public void Hit(HitInstance hitInstance)
    {
        if (isDead || (IsInvincible && !(piercable && hitInstance.SpecialType == SpecialTypes.Sharp))) return;
        hp -= Mathf.RoundToInt(hitInstance.DamageDealt * hitInstance.Multiplier);
        if (hp <= 0) Die();
    }

    /// <summary>
    /// The stub's Die only zeroes hp and sets isDead. The game's Die also plays out the enemy's
    /// death, such as its corpse and drops.
    /// </summary>
    public void Die()
    {
        if (isDead) return;
        hp = 0;
        isDead = true;
    }
}

/// <summary>A part of an enemy that passes the hits it gets to the enemy's health.</summary>
public class ReceivedDamageProxy : MonoBehaviour, IHitResponder
{
    void IHitResponder.Hit(HitInstance damageInstance) => GetComponentInParent<HealthManager>()?.Hit(damageInstance);
}

/// <summary>Hurts the hero on contact.</summary>
public class DamageHero : MonoBehaviour
{
    public int damageDealt = 1;
}

public class NPCControlBase : MonoBehaviour { }

public class TestGameObjectActivator : MonoBehaviour { }

/// <summary>Runs a boss fight: its level, its bosses, and whether the hero was hurt.</summary>
public class BossSceneController : MonoBehaviour
{
    public static BossSceneController Instance { get; private set; }
    public static Action<BossSceneController> SetupEvent;

    public HealthManager[] bosses = Array.Empty<HealthManager>();
    public bool doTransitionIn = true, doTransitionOut = true;
    public int BossLevel { get; set; }
    private bool knightDamaged, doTransition = true, restoreBindingsOnDestroy = true;

    private void Awake()
    {
        Instance = this;
        SetupEvent?.Invoke(this);
    }

    private void Start()
    {
        if (HeroController.instance != null) HeroController.instance.OnTakenDamage += SetKnightDamaged;
    }

    private void SetKnightDamaged() => knightDamaged = true;

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
        if (HeroController.instance != null) HeroController.instance.OnTakenDamage -= SetKnightDamaged;
    }

    /// <summary>Tells the fight that a boss's health changed from <paramref name="before"/> to <paramref name="after"/>.</summary>
    public static void ReportHealth(HealthManager healthManager, int before, int after, bool forceAdd)
    {
        if (Instance != null && forceAdd && !Instance.bosses.Contains(healthManager))
            Instance.bosses = Instance.bosses.Append(healthManager).ToArray();
    }
}

/// <summary>An arena fight in waves; it starts when the hero crosses into its box.</summary>
public class BattleScene : MonoBehaviour
{
    public int currentWave, currentEnemies;
    public string setPDBoolOnEnd = "", setExtraPDBoolOnEnd = "";
    private bool started, completed, heroInside;
    private int loopsUntilDeactivate;

    public void StartBattle()
    {
        if (started) return;
        started = true;
        currentWave = 1;
        currentEnemies = GetComponentsInChildren<HealthManager>(true).Count(h => !h.isDead);
    }

    private void Update()
    {
        var hero = HeroController.instance;
        var box = GetComponent<Collider2D>();
        if (hero == null || box == null || !box.enabled) return;
        var p = hero.transform.position;
        bool inside = box.bounds.Contains(new Vector3(p.x, p.y, box.bounds.center.z));
        if (inside && !heroInside) StartBattle();
        heroInside = inside;
        if (!started || completed) return;
        currentEnemies = GetComponentsInChildren<HealthManager>(true).Count(h => !h.isDead);
        if (currentEnemies > 0) return;
        completed = true;
        foreach (var flag in new[] { setPDBoolOnEnd, setExtraPDBoolOnEnd }.Where(f => !string.IsNullOrEmpty(f)))
            PlayerData.instance.SetBool(flag, true);
    }
}
