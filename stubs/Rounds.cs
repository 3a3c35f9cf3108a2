// Stand-in for the ROUNDS game classes (global namespace): players, health, block, gun and bullets,
// movement, card stats and the card choice, only the members the mod calls. Every method the mod
// patches with Harmony is a real method the game loop calls, kept out of inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnboundLib.Cards;
using UnityEngine;

/// <summary>
/// Imitates the ROUNDS player and its parts so the mod can run offline. PlayerManager.CreatePlayer
/// builds one object holding the character data, health, block, movement and a child gun. Per-frame
/// Update and FixedUpdate methods then read GeneralInput to move, jump, block and fire. Gun.Attack
/// makes bare bullets whose MoveTransform sweeps ahead and hands hits to ProjectileHit, which
/// damages through HealthHandler. CardChoice deals cards whose ApplyCardStats multiply or add their
/// template stats onto the live gun and stats.
/// </summary>
public class Player : MonoBehaviour
{
    public int playerID;
    public int teamID;
    public CharacterData data;
    public PlayerSkin GetTeamColors() => PlayerSkin.For(teamID);
}

public class PlayerSkin
{
    public Color color;
    internal static PlayerSkin For(int team)
    {
        // Team 0 gets orange and every other team shares the same blue, whereas the game gives
        // each team its own colour from its skins.
        return new PlayerSkin { color = team == 0 ? new Color(1f, 0.45f, 0.1f) : new Color(0.2f, 0.5f, 1f) };
    }
}

public class PlayerManager : MonoBehaviour
{
    public static PlayerManager instance;
    public List<Player> players = new List<Player>();
    private void Awake() => instance = this;
    public Player[] GetPlayersInTeam(int teamID) => players.Where(p => p != null && p.teamID == teamID).ToArray();
    public Player GetPlayerWithID(int id) => players.FirstOrDefault(p => p != null && p.playerID == id);

    /// <summary>Makes a player as the game's spawner does: body, health, block, gun, movement and input.</summary>
    public Player CreatePlayer(int teamID, Vector2 position)
    {
        // The game spawns a player from a prefab with many more parts. Here the body is a bare
        // object with a 0.5-radius circle collider, assembled one component at a time.
        var go = new GameObject("Player" + players.Count);
        go.layer = LayerMask.NameToLayer("Player");
        go.transform.position = position;
        go.AddComponent<CircleCollider2D>().radius = 0.5f;
        go.AddComponent<PhotonView>();
        var data = go.AddComponent<CharacterData>();
        var player = go.AddComponent<Player>();
        player.playerID = players.Count;
        player.teamID = teamID;
        player.data = data;
        data.player = player;
        data.view = go.GetComponent<PhotonView>();
        data.input = go.AddComponent<GeneralInput>();
        data.stats = go.AddComponent<CharacterStatModifiers>();
        data.healthHandler = go.AddComponent<HealthHandler>();
        data.playerVel = go.AddComponent<PlayerVelocity>();
        go.AddComponent<Gravity>();
        data.movement = go.AddComponent<PlayerMovement>();
        data.jump = go.AddComponent<PlayerJump>();
        data.block = go.AddComponent<Block>();
        data.silenceHandler = go.AddComponent<SilenceHandler>();
        go.AddComponent<PlayerCollision>();
        go.AddComponent<Holding>();
        var hands = new GameObject("Hands");
        hands.transform.SetParent(go.transform, false);
        data.weaponHandler = go.AddComponent<WeaponHandler>();
        var gunObj = new GameObject("Gun");
        gunObj.transform.SetParent(hands.transform, false);
        Gun gun = gunObj.AddComponent<Gun>();
        gun.player = player;
        gun.attackSpeed = 0.3f;
        gunObj.AddComponent<GunAmmo>();
        var shoot = new GameObject("ShootPosition");
        shoot.transform.SetParent(gunObj.transform, false);
        shoot.transform.localPosition = new Vector3(0.8f, 0f, 0f);
        gun.shootPosition = shoot.transform;
        data.weaponHandler.gun = gun;
        players.Add(player);
        data.isPlaying = true;
        return player;
    }
}

public class CharacterData : MonoBehaviour
{
    public Player player;
    public PhotonView view;
    public GeneralInput input;
    public CharacterStatModifiers stats;
    public HealthHandler healthHandler;
    public PlayerVelocity playerVel;
    public PlayerMovement movement;
    public PlayerJump jump;
    public Block block;
    public WeaponHandler weaponHandler;
    public SilenceHandler silenceHandler;
    public float health = 100f;
    public float maxHealth = 100f;
    public bool dead;
    public bool isPlaying;
    public bool isGrounded;
    public bool isWallGrab;
    public bool isStunned;
    public float sinceGrounded;
    public float sinceJump;
    public float sinceWallGrab;
    public int currentJumps = 1;
    public Vector3 aimDirection = Vector3.right;
    public List<CardInfo> currentCards = new List<CardInfo>();

    private void Update()
    {
        sinceGrounded = isGrounded ? 0f : sinceGrounded + Time.deltaTime;
        sinceJump += Time.deltaTime;
        sinceWallGrab = isWallGrab ? 0f : sinceWallGrab + Time.deltaTime;
        if (isGrounded && sinceJump > 0.1f) currentJumps = stats.numberOfJumps;
        if (input != null && input.aimDirection != Vector3.zero) aimDirection = input.aimDirection;
    }
}

public class GeneralInput : MonoBehaviour
{
    public Vector3 direction;
    public Vector3 aimDirection = Vector3.right;
    public Vector3 lastAimDirection = Vector3.right;
    public bool jumpWasPressed, jumpIsPressed;
    public bool shieldWasPressed;
    public bool shootWasPressed, shootIsPressed, shootWasReleased;
    public bool stunnedInput;
    public bool silencedInput;

    private void Update() { if (aimDirection != Vector3.zero) lastAimDirection = aimDirection; }
}

public class CharacterStatModifiers : MonoBehaviour
{
    public float health = 1f;
    public float movementSpeed = 1f;
    public float jump = 1f;
    public float gravity = 1f;
    public float sizeMultiplier = 1f;
    public float regen;
    public float lifeSteal;
    public float slow;
    public int numberOfJumps;
    public Action<Vector2, bool> WasDealtDamageAction;
    public Action<Vector2, bool> DealtDamageAction;
    private CharacterData data;

    /// <summary>Slow from bullets that hit (Gun.slow), fading over about a second.</summary>
    public float slowSlow;
    private void Awake() => data = GetComponent<CharacterData>();
    private void Update() => slowSlow = Mathf.MoveTowards(slowSlow, 0f, Time.deltaTime * 0.3f);
    public void RPCA_AddSlow(float slowAmount, bool isFastSlow = false) => slowSlow = Mathf.Max(slowSlow, slowAmount);

    internal void ConfigureMassAndSize()
    {
        float size = Mathf.Pow((data != null ? data.maxHealth : 100f) / 100f, 0.2f) * sizeMultiplier;
        transform.localScale = Vector3.one * size;
    }

    public void DealtDamage(Vector2 damage, bool selfDamage, Player damagedPlayer = null)
    {
        if (lifeSteal != 0f && !selfDamage && data != null) data.healthHandler.Heal(damage.magnitude * lifeSteal);
        DealtDamageAction?.Invoke(damage, selfDamage);
    }
}

public class HealthHandler : MonoBehaviour
{
    private CharacterData data;
    public float flyingFor;
    public bool isRespawning;
    public float regeneration;
    /// <summary>Host hooks: damage, heal, death, revive (what the example prints).</summary>
    public static Action<Player, Player, float> OnDamaged;
    public static Action<Player, float> OnHealed;
    public static Action<Player> OnDied, OnRevived;

    private void Awake() => data = GetComponent<CharacterData>();

    private void Update()
    {
        flyingFor -= Time.deltaTime;
        float regen = regeneration + data.stats.regen;
        if (regen > 0f && !data.dead) Heal(regen * Time.deltaTime);
    }

    /// <summary>
    /// In the game this call goes out as a network RPC. Here it runs DoDamage at once on this
    /// machine, after dropping a zero vector.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CallTakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
    {
        if (damage == Vector2.zero) return;
        DoDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, false, lethal, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDamage(Vector2 damage, Vector2 position, Color blinkColor, GameObject damagingWeapon = null, Player damagingPlayer = null,
        bool healthRemoval = false, bool lethal = true, bool ignoreBlock = false)
    {
        if (damage == Vector2.zero || data.dead || isRespawning) return;
        if (!ignoreBlock && data.block != null && data.block.IsBlocking()) return;
        float amount = damage.magnitude;
        data.health -= amount;
        OnDamaged?.Invoke(damagingPlayer, data.player, amount);
        data.stats.WasDealtDamageAction?.Invoke(damage, damagingPlayer == data.player);
        if (damagingPlayer != null) damagingPlayer.data.stats.DealtDamage(damage, damagingPlayer == data.player, data.player);
        if (data.health <= 0f)
        {
            if (lethal) Die(damage, damagingPlayer);
            else data.health = 1f;
        }
    }

    public void TakeDamage(Vector2 damage, Vector2 position, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true, bool ignoreBlock = false)
        => DoDamage(damage, position, Color.white, damagingWeapon, damagingPlayer, false, lethal, ignoreBlock);

    /// <summary>Spreads the damage over time in ticks of interval seconds.</summary>
    public void TakeDamageOverTime(Vector2 damage, Vector2 position, float time, float interval, Color color, GameObject damagingWeapon = null, Player damagingPlayer = null, bool lethal = true)
        => StartCoroutine(DamageOverTime(damage, position, time, interval, damagingWeapon, damagingPlayer, lethal));

    private System.Collections.IEnumerator DamageOverTime(Vector2 damage, Vector2 position, float time, float interval, GameObject weapon, Player by, bool lethal)
    {
        int ticks = Mathf.Max(1, Mathf.RoundToInt(time / Mathf.Max(interval, 0.01f)));
        for (int i = 0; i < ticks; i++)
        {
            yield return new WaitForSeconds(interval);
            DoDamage(damage / ticks, position, Color.white, weapon, by, false, lethal, true);
        }
    }

    public void CallTakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
        => TakeForce(force, forceMode, forceIgnoreMass, ignoreBlock, setFlying);

    public void Heal(float healAmount)
    {
        if (healAmount <= 0f || data.dead) return;
        float before = data.health;
        data.health = Mathf.Min(data.health + healAmount, data.maxHealth);
        if (data.health > before) OnHealed?.Invoke(data.player, data.health - before);
    }

    public void TakeForce(Vector2 force, ForceMode2D forceMode = ForceMode2D.Impulse, bool forceIgnoreMass = false, bool ignoreBlock = false, float setFlying = 0f)
    {
        if (!ignoreBlock && data.block.IsBlocking()) return;
        if (setFlying > flyingFor) flyingFor = setFlying;
        data.playerVel.AddForce(force, forceMode);
    }

    public void RPCA_Die(Vector2 deathDirection) => Die(deathDirection, null);

    /// <summary>
    /// Dying here only sets health to 0, flags the player dead and fires OnDied, with no death
    /// effect played as the game does.
    /// </summary>
    private void Die(Vector2 direction, Player killer)
    {
        if (data.dead) return;
        data.health = 0f;
        data.dead = true;
        OnDied?.Invoke(data.player);
    }

    public void Revive(bool isFullRevive = true)
    {
        data.dead = false;
        data.health = data.maxHealth;
        isRespawning = false;
        flyingFor = 0f;
        if (data.block != null) data.block.ResetCD(false);
        OnRevived?.Invoke(data.player);
    }
}

public class BlockTrigger : MonoBehaviour
{
    public enum BlockTriggerType { Default, Echo, ShieldCharge, Empower, None }
}

public class Block : MonoBehaviour
{
    public Action<BlockTrigger.BlockTriggerType> BlockAction;
    public float cooldown = 4f;
    public float cdMultiplier = 1f;
    public float counter = 1000f;
    public float sinceBlock = 1000f;
    public float blockDuration = 0.3f;
    private CharacterData data;

    private void Awake() => data = GetComponent<CharacterData>();

    private void Update()
    {
        counter += Time.deltaTime;
        sinceBlock += Time.deltaTime;
        if (data != null && data.input != null && data.input.shieldWasPressed && !data.dead && !data.input.stunnedInput) TryBlock();
    }

    public float Cooldown() => cooldown * cdMultiplier;
    public bool IsBlocking() => sinceBlock < blockDuration;
    public bool IsOnCD() => counter < Cooldown();
    public void ResetCD(bool soundPlay) => counter = Cooldown();

    public void TryBlock()
    {
        if (IsOnCD()) return;
        RPCA_DoBlock(false);
    }

    public void RPCA_DoBlock(bool firstBlock, bool dontSetCD = false, BlockTrigger.BlockTriggerType triggerType = BlockTrigger.BlockTriggerType.Default)
    {
        sinceBlock = 0f;
        if (!dontSetCD) counter = 0f;
        BlockAction?.Invoke(triggerType);
    }
}

/// <summary>Silence: the gun and block stay quiet while it lasts.</summary>
public class SilenceHandler : MonoBehaviour
{
    private float until;
    public bool IsSilenced => Time.time < until;
    public void RPCA_AddSilence(float duration)
    {
        until = Mathf.Max(until, Time.time + duration);
        GetComponent<CharacterData>().input.silencedInput = true;
    }
    private void Update() { if (until > 0f && !IsSilenced) { until = 0f; GetComponent<CharacterData>().input.silencedInput = false; } }
}

/// <summary>What the player holds: the gun object.</summary>
public class Holding : MonoBehaviour
{
    public Holdable holdable;
    private void Start() { Gun g = GetComponent<CharacterData>().weaponHandler.gun; if (g != null) holdable = g.GetComponent<Holdable>() ?? g.gameObject.AddComponent<Holdable>(); }
}
public class Holdable : MonoBehaviour { }

/// <summary>Movement sync of a remote player; offline there is none to pause.</summary>
public class SyncPlayerMovement : MonoBehaviour
{
    private float pausedUntil;
    public void SetDontSyncFor(float seconds) => pausedUntil = Time.time + seconds;
}

/// <summary>A bullet's trail that casts between frames.</summary>
public class RayCastTrail : MonoBehaviour { }

public class WeaponHandler : MonoBehaviour
{
    public Gun gun;
}

public class GunAmmo : MonoBehaviour { }

public class Gun : MonoBehaviour
{
    public Player player;
    public bool lockGunToDefault;
    public Transform shootPosition;
    public float damage = 1f;
    public float bulletDamageMultiplier = 1f;
    public float attackSpeed = 1f;
    public float attackSpeedMultiplier = 1f;
    public float projectileSpeed = 1f;
    public float projectielSimulatonSpeed = 1f;
    public float gravity = 1f;
    public float knockback = 1f;
    public float slow;
    public int reflects;
    public int numberOfProjectiles = 1;
    public float damageAfterDistanceMultiplier = 1f;
    public float size;
    public Action<GameObject> ShootPojectileAction;
    public float sinceAttack = 1000f;
    /// <summary>Base damage of one bullet, as the game's default bullet carries.</summary>
    public const float BaseDamage = 55f;

    private void Update()
    {
        sinceAttack += Time.deltaTime;
        CharacterData data = player != null ? player.data : null;
        if (data != null && data.aimDirection != Vector3.zero) transform.rotation = Quaternion.FromToRotation(Vector3.right, data.aimDirection);
        if (data == null || data.dead || data.input == null || data.input.stunnedInput || data.input.silencedInput) return;
        if (data.input.shootWasPressed || data.input.shootIsPressed) Attack(0f);
    }

    public bool IsReady(float readuIn = 0f) => sinceAttack + readuIn >= attackSpeed * attackSpeedMultiplier;

    /// <summary>
    /// The game spawns its bullet prefab for each projectile. Here each bullet is an empty object
    /// with a PhotonView, ProjectileHit and MoveTransform, so it has no sprite or trail. The charge
    /// and recoil arguments are ignored, and useAmmo is passed on but never read.
    /// </summary>
    public bool Attack(float charge, bool forceAttack = false, float damageM = 1f, float recoilMultiplier = 1f, bool useAmmo = true)
    {
        if (!forceAttack && !IsReady()) return false;
        sinceAttack = 0f;
        for (int i = 0; i < Mathf.Max(1, numberOfProjectiles); i++)
        {
            Vector3 aim = player.data.aimDirection.normalized;
            var bullet = new GameObject("Bullet_Base(Clone)");
            bullet.layer = LayerMask.NameToLayer("Projectile");
            bullet.transform.position = shootPosition != null ? shootPosition.position : player.transform.position + aim;
            bullet.transform.rotation = Quaternion.FromToRotation(Vector3.right, aim);
            bullet.AddComponent<PhotonView>();
            bullet.AddComponent<ProjectileHit>();
            bullet.AddComponent<MoveTransform>();
            BulletInit(bullet, Mathf.Max(1, numberOfProjectiles), damageM, UnityEngine.Random.value, useAmmo);
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void BulletInit(GameObject bullet, int usedNrOfProjectiles, float damageM, float randomSeed, bool useAmmo = true)
    {
        ApplyProjectileStats(bullet, usedNrOfProjectiles, damageM, randomSeed);
        ShootPojectileAction?.Invoke(bullet);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyProjectileStats(GameObject obj, int numOfProj = 1, float damageM = 1f, float randomSeed = 0f)
    {
        var hit = obj.GetComponent<ProjectileHit>();
        hit.ownPlayer = player;
        hit.ownWeapon = gameObject;
        hit.damage = BaseDamage * damage * bulletDamageMultiplier * damageM / Mathf.Max(1, numOfProj);
        hit.force = knockback;
        hit.reflects = reflects;
        var move = obj.GetComponent<MoveTransform>();
        move.velocity = obj.transform.right * 55f * projectileSpeed;
        move.gravity = 10f * gravity;
        move.simulationSpeed = projectielSimulatonSpeed;
    }
}

public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;
    public float gravity = 10f;
    public float distanceTravelled;
    internal float simulationSpeed = 1f;
    private ProjectileHit hit;

    private void Start() => hit = GetComponent<ProjectileHit>();

    private void Update()
    {
        float dt = Time.deltaTime * simulationSpeed;
        velocity += Vector3.down * gravity * dt;
        Vector3 from = transform.position;
        Vector3 step = velocity * dt;
        if (hit != null && hit.Sweep(from, step)) return;
        transform.position = from + step;
        distanceTravelled += step.magnitude;
        if (step.sqrMagnitude > 0f) transform.rotation = Quaternion.FromToRotation(Vector3.right, velocity);
        if (distanceTravelled > 400f || Mathf.Abs(transform.position.y) > 200f) Destroy(gameObject);
    }
}

public class HitInfo
{
    public Vector2 point;
    public Vector2 normal;
    public Collider2D collider;
    public Transform transform;

    public static HitInfo GetHitInfo(RaycastHit2D h)
        => new HitInfo { point = h.point, normal = h.normal, collider = h.collider, transform = h.transform };
}

public class ProjectileHit : MonoBehaviour
{
    public Player ownPlayer;
    public GameObject ownWeapon;
    public float damage = 55f;
    public float dealDamageMultiplierr = 1f;
    public float force;
    public int reflects;
    public PhotonView view;
    internal bool hasControl = true;
    private bool done;

    private void Awake() => view = GetComponent<PhotonView>();

    /// <summary>A default bullet spawned for effects that need one.</summary>
    public static GameObject CreateDefaultBullet()
    {
        var bullet = new GameObject("Bullet_Base(Clone)");
        bullet.AddComponent<PhotonView>();
        bullet.AddComponent<ProjectileHit>();
        bullet.AddComponent<MoveTransform>();
        return bullet;
    }

    // Casts the step ahead against players and terrain; a hit runs Hit.
    internal bool Sweep(Vector2 from, Vector2 step)
    {
        if (done) return true;
        float len = step.magnitude;
        if (len <= 0f) return false;
        foreach (RaycastHit2D h in Physics2D.RaycastAll(from, step, len, LayerMask.GetMask("Default", "Player")))
        {
            Player p = h.collider.GetComponentInParent<Player>();
            if (p != null && (p == ownPlayer || p.data.dead)) continue;
            if (h.collider.isTrigger) continue;
            transform.position = h.point;
            Hit(HitInfo.GetHitInfo(h), false);
            // A hit on a player that Hit let through (the bullet lives on) keeps it flying.
            if (!done && p != null) { transform.position = from; continue; }
            return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(HitInfo hit, bool forceCall = false)
    {
        int viewID = -1;
        Player p = hit.transform != null ? hit.transform.GetComponentInParent<Player>() : null;
        if (p != null) viewID = p.data.view.ViewID;
        Vector2 vel = GetComponent<MoveTransform>() != null ? (Vector2)GetComponent<MoveTransform>().velocity : Vector2.zero;
        bool blocked = p != null && p.data.block.IsBlocking();
        RPCA_DoHit(hit.point, hit.normal, vel, viewID, -1, blocked);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_DoHit(Vector2 hitPoint, Vector2 hitNormal, Vector2 vel, int viewID = -1, int colliderID = -1, bool wasBlocked = false)
    {
        PhotonView target = viewID >= 0 ? PhotonView.Find(viewID) : null;
        Player p = target != null ? target.GetComponent<Player>() : null;
        if (p != null && !wasBlocked)
        {
            Vector2 dir = vel.sqrMagnitude > 0f ? vel.normalized : -hitNormal;
            p.data.healthHandler.CallTakeDamage(dir * damage * dealDamageMultiplierr, hitPoint, ownWeapon, ownPlayer);
            if (force != 0f) p.data.healthHandler.TakeForce(dir * force * 10f, ForceMode2D.Impulse, false, false, 0.1f);
            Gun g = ownWeapon != null ? ownWeapon.GetComponent<Gun>() : null;
            if (g != null && g.slow > 0f) p.data.stats.RPCA_AddSlow(g.slow);
        }
        var move = GetComponent<MoveTransform>();
        if (p == null && reflects > 0 && move != null)
        {
            reflects--;
            move.velocity = Vector2.Reflect(vel, hitNormal);
            transform.position = hitPoint + hitNormal * 0.05f;
            return;
        }
        done = true;
        Destroy(gameObject);
    }
}

public class PlayerVelocity : MonoBehaviour
{
    private Vector2 velocity;
    private bool simulated = true;
    private CharacterData data;
    public float mass = 100f;
    private static int groundMask = -1;

    private void Awake() => data = GetComponent<CharacterData>();
    public Vector2 Velocity => velocity;

    public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
    {
        if (mode == ForceMode2D.Force) force *= Time.fixedDeltaTime;
        velocity += force / mass * 100f / 100f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!simulated || data.dead) return;
        // Out of the map's bounds: the game kills a player who falls out.
        if (transform.position.y < -60f) { data.healthHandler.RPCA_Die(Vector2.down); return; }
        float dt = Time.fixedDeltaTime;
        velocity.x -= velocity.x * Mathf.Clamp01((data.isGrounded ? 8f : 1.5f) * dt);
        Vector2 pos = (Vector2)transform.position + velocity * dt;
        if (groundMask < 0) groundMask = LayerMask.GetMask("Default");
        float r = 0.5f * Mathf.Abs(transform.localScale.x);
        data.isGrounded = false;
        data.isWallGrab = false;
        foreach (Collider2D c in Physics2D.OverlapCircleAll(pos, r, groundMask))
        {
            if (c.isTrigger) continue;
            c.Distance(pos, out Vector2 closest);
            Vector2 n = pos - closest;
            n = n.sqrMagnitude > 1e-8f ? n.normalized : Vector2.up;
            pos = closest + n * r;
            float into = Vector2.Dot(velocity, n);
            if (into < 0f) velocity -= n * into;
            if (n.y > 0.6f) data.isGrounded = true;
            else if (Mathf.Abs(n.x) > 0.6f) data.isWallGrab = true;
        }
        transform.position = pos;
    }
}

public class Gravity : MonoBehaviour
{
    public float gravityForce = 40f;
    private CharacterData data;

    private void Awake() => data = GetComponent<CharacterData>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (data.dead || data.isGrounded) return;
        data.playerVel.AddForce(Vector2.down * gravityForce * data.stats.gravity * data.playerVel.mass, ForceMode2D.Force);
    }
}

public class PlayerMovement : MonoBehaviour
{
    public float force = 1200f;
    private CharacterData data;

    private void Awake() => data = GetComponent<CharacterData>();

    private void FixedUpdate()
    {
        if (data.dead || data.input == null || data.input.stunnedInput || data.isStunned) return;
        if (data.input.direction.x != 0f) Move(data.input.direction);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(Vector2 direction)
    {
        float speed = 10f * data.stats.movementSpeed * (1f - Mathf.Clamp01(data.stats.slow + data.stats.slowSlow));
        Vector2 v = data.playerVel.Velocity;
        float wanted = direction.x * speed;
        float dx = Mathf.Clamp(wanted - v.x, -force * Time.fixedDeltaTime / 10f, force * Time.fixedDeltaTime / 10f);
        data.playerVel.AddForce(new Vector2(dx, 0f) * data.playerVel.mass, ForceMode2D.Impulse);
    }
}

public class PlayerJump : MonoBehaviour
{
    public float upForce = 20f;
    public Action JumpAction;
    private CharacterData data;

    private void Awake() => data = GetComponent<CharacterData>();

    private void Update()
    {
        if (data.dead || data.input == null || data.input.stunnedInput || data.isStunned) return;
        if (data.input.jumpWasPressed) Jump();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool forceJump = false, float multiplier = 1f)
    {
        if (!forceJump && !data.isGrounded && data.currentJumps <= 0) return;
        if (!forceJump && !data.isGrounded) data.currentJumps--;
        data.sinceJump = 0f;
        data.isGrounded = false;
        Vector2 v = data.playerVel.Velocity;
        float up = upForce * data.stats.jump * multiplier;
        data.playerVel.AddForce(new Vector2(0f, up - v.y) * data.playerVel.mass, ForceMode2D.Impulse);
        transform.position += Vector3.up * 0.05f;
        JumpAction?.Invoke();
    }
}

public class PlayerCollision : MonoBehaviour
{
    public LayerMask mask = LayerMask.GetMask("Default");
    private Vector2 lastPos;
    private int ignoreWallFor;
    private void FixedUpdate() { lastPos = transform.position; if (ignoreWallFor > 0) ignoreWallFor--; }
    public void IgnoreWallForFrames(int frames) => ignoreWallFor = frames;
}

// ---------------------------------------------------------------- cards
public class CardCategory : ScriptableObject { }


public class CardInfoStat
{
    public enum SimpleAmount { notAssigned, aLittleBitOf, Some, aLotOf, aHugeAmountOf, slightlyLower, lower, aLotLower, slightlySmaller, smaller }
    public bool positive;
    public string amount;
    public string stat;
    public SimpleAmount simepleAmount;
}

public class CardThemeColor
{
    public enum CardThemeColorType { FireRed, DefensiveWhite, DestructiveRed, FirepowerYellow, DefensiveBlue, TechWhite, EvilPurple, PoisonGreen, NatureBrown, ColdBlue, MagicPink }
}

public class CardInfo : MonoBehaviour
{
    public enum Rarity { Common, Uncommon, Rare }
    public string cardName = "";
    public string cardDestription = "";
    public CardInfoStat[] cardStats = new CardInfoStat[0];
    public Rarity rarity;
    public CardThemeColor.CardThemeColorType colorTheme;
    public GameObject cardArt;
    public bool allowMultiple = true;
    public CardCategory[] categories = new CardCategory[0];
    public CardCategory[] blacklistedCategories = new CardCategory[0];
    public CardInfo sourceCard;
}

/// <summary>Picking a card: adds it to the player's cards and applies the card's template stats.</summary>
public class ApplyCardStats : MonoBehaviour
{
    public static Action<Player, CardInfo> OnPicked;

    public void Pick(int pickerID, bool forcePick = false, PickerType pickerType = PickerType.Player)
    {
        Player p = PlayerManager.instance.GetPlayerWithID(pickerID);
        if (p != null) ApplyStats(p);
    }

    /// <summary>
    /// Only the fields below are merged, and for Block only the cooldown multiplier. The game's
    /// ApplyCardStats carries many more gun, ammo, block and character stats.
    /// </summary>
    internal void ApplyStats(Player player)
    {
        CharacterData data = player.data;
        CardInfo card = GetComponent<CardInfo>();
        Gun g = GetComponent<Gun>(), live = data.weaponHandler.gun;
        if (g != null)
        {
            live.damage *= g.damage;
            live.bulletDamageMultiplier *= g.bulletDamageMultiplier;
            live.attackSpeed *= g.attackSpeed;
            live.projectileSpeed *= g.projectileSpeed;
            live.projectielSimulatonSpeed *= g.projectielSimulatonSpeed;
            live.gravity *= g.gravity;
            live.knockback *= g.knockback;
            live.damageAfterDistanceMultiplier *= g.damageAfterDistanceMultiplier;
            live.slow += g.slow;
            live.reflects += g.reflects;
            live.numberOfProjectiles += g.numberOfProjectiles - 1;
            live.size += g.size;
        }
        CharacterStatModifiers s = GetComponent<CharacterStatModifiers>(), ls = data.stats;
        if (s != null)
        {
            ls.movementSpeed *= s.movementSpeed;
            ls.jump *= s.jump;
            ls.gravity *= s.gravity;
            ls.sizeMultiplier *= s.sizeMultiplier;
            ls.regen += s.regen;
            ls.lifeSteal += s.lifeSteal;
            ls.slow += s.slow;
            ls.numberOfJumps += s.numberOfJumps;
            if (s.health != 1f)
            {
                data.maxHealth *= s.health;
                data.health *= s.health;
            }
            ls.ConfigureMassAndSize();
        }
        Block b = GetComponent<Block>(), lb = data.block;
        if (b != null)
        {
            lb.cdMultiplier *= b.cdMultiplier;
        }
        CardInfo source = card.sourceCard != null ? card.sourceCard : card;
        data.currentCards.Add(source);
        OnPicked?.Invoke(player, source);
        CustomCard custom = source.GetComponent<CustomCard>();
        custom?.OnAddCard(player, live, live.GetComponent<GunAmmo>(), data, data.healthHandler, player.GetComponent<Gravity>(), data.block, data.stats);
    }
}

public enum PickerType { Team, Player }

/// <summary>Deals a hand: SpawnUniqueCard for each slot, GetRanomCard for each draw.</summary>
public class CardChoice : MonoBehaviour
{
    public static CardChoice instance;
    public CardInfo[] cards = new CardInfo[0];
    public int pickrID = -1;
    private PickerType pickerType = PickerType.Player;
    private List<GameObject> spawnedCards = new List<GameObject>();
    private Transform[] children = new Transform[0];

    private void Awake()
    {
        instance = this;
        // The list starts as the nine cards BaseCards builds, rather than the game's full set of
        // base cards.
        cards = BaseCards.Make();
    }

    /// <summary>Deals a hand of handSize cards to a picker and returns the spawned cards' infos.</summary>
    public List<CardInfo> DealHand(int pickerID, int handSize = 5, PickerType type = PickerType.Player)
    {
        foreach (GameObject old in spawnedCards) if (old != null) DestroyImmediate(old);
        spawnedCards.Clear();
        foreach (Transform t in children) if (t != null) DestroyImmediate(t.gameObject);
        children = new Transform[handSize];
        for (int i = 0; i < handSize; i++)
        {
            var slot = new GameObject("Slot" + i);
            slot.transform.SetParent(transform, false);
            slot.transform.localPosition = new Vector3(i * 4f - handSize * 2f, 0f, 0f);
            children[i] = slot.transform;
        }
        pickrID = pickerID;
        pickerType = type;
        for (int i = 0; i < handSize; i++) spawnedCards.Add(SpawnUniqueCard(children[i].position, Quaternion.identity));
        return spawnedCards.Where(c => c != null).Select(c => c.GetComponent<CardInfo>()).ToList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject GetRanomCard()
    {
        float total = 0f;
        foreach (CardInfo c in cards) total += Weight(c);
        float roll = UnityEngine.Random.Range(0f, total);
        foreach (CardInfo c in cards)
        {
            roll -= Weight(c);
            if (roll <= 0f) return c.gameObject;
        }
        return cards.Length > 0 ? cards[cards.Length - 1].gameObject : null;
    }

    private static float Weight(CardInfo c) => c.rarity == CardInfo.Rarity.Common ? 1f : c.rarity == CardInfo.Rarity.Uncommon ? 0.4f : 0.1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject SpawnUniqueCard(Vector3 pos, Quaternion rot)
    {
        GameObject pick = GetRanomCard();
        for (int tries = 0; pick != null && tries < 200 && !IsUnique(pick); tries++) pick = GetRanomCard();
        if (pick == null) return null;
        GameObject spawned = Instantiate(pick, pos, rot);
        spawned.GetComponent<CardInfo>().sourceCard = pick.GetComponent<CardInfo>();
        return spawned;
    }

    private bool IsUnique(GameObject card)
    {
        string n = card.GetComponent<CardInfo>().cardName;
        return !spawnedCards.Any(s => s != null && s.GetComponent<CardInfo>().cardName == n);
    }
}

/// <summary>A few plain base-game cards, each a card object with its template stats.</summary>
internal static class BaseCards
{
    internal static CardInfo[] Make() => new[]
    {
        Card("Big Bullet", CardInfo.Rarity.Common, g => g.damage = 1.3f),
        Card("Quick Reload", CardInfo.Rarity.Common, g => g.attackSpeed = 0.7f),
        Card("Bouncy", CardInfo.Rarity.Common, g => g.reflects = 2),
        Card("Buckshot", CardInfo.Rarity.Uncommon, g => g.numberOfProjectiles = 4),
        Card("Huge", CardInfo.Rarity.Common, null, s => s.health = 2f),
        Card("Fast Forward", CardInfo.Rarity.Common, g => g.projectileSpeed = 2f),
        Card("Leech", CardInfo.Rarity.Uncommon, null, s => s.lifeSteal = 0.75f),
        Card("Double Jump", CardInfo.Rarity.Uncommon, null, s => s.numberOfJumps = 1),
        Card("Parasite", CardInfo.Rarity.Rare, g => g.damage = 1.25f, s => s.lifeSteal = 0.5f),
    };

    private static CardInfo Card(string name, CardInfo.Rarity rarity, Action<Gun> gun, Action<CharacterStatModifiers> stats = null)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        CardInfo info = go.AddComponent<CardInfo>();
        info.cardName = name;
        info.rarity = rarity;
        gun?.Invoke(go.AddComponent<Gun>());
        stats?.Invoke(go.AddComponent<CharacterStatModifiers>());
        go.AddComponent<Block>();
        go.AddComponent<ApplyCardStats>();
        return info;
    }
}

// ---------------------------------------------------------------- the rest of the scene
public class TimeHandler : MonoBehaviour
{
    public static float timeScale = 1f;
    public static float deltaTime => Time.deltaTime;
}

public class GamefeelManager : MonoBehaviour
{
    /// <summary>Screen shake; nothing is drawn here.</summary>
    public static void GameFeel(Vector2 force) { }
}

public class MainCam : MonoBehaviour
{
    public static MainCam instance;
    public Camera cam;
    private void Awake() { instance = this; cam = GetComponent<Camera>() ?? gameObject.AddComponent<Camera>(); }
}
