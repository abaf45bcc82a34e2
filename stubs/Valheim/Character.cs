// Stand-in for the game's Character: a creature or player with its health in the ZDO, walking on
// flat ground at height 0, and taking hits through RPC_Damage.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction
    {
        Players,
        AnimalsVeg,
        ForestMonsters,
        MountainMonsters,
        PlainsMonsters
    }

    private static readonly int s_forwardSpeed = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int s_sidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
    private static readonly int s_onGround = ZSyncAnimation.GetHash("onGround");

    // A maximum health set outright, in place of the level's.
    private static readonly int s_maxHealth = "max_health".GetStableHashCode();

    // A slope too steep to stand on is slid down at this pace.
    private const float SlideSpeed = 3f;

    // Every live character, for attacks and the AI to look through.
    internal static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;

    public float m_speed = 4f;
    public float m_walkSpeed = 1.5f;
    public float m_runSpeed = 7f;
    public float m_turnSpeed = 300f;
    public float m_runTurnSpeed = 300f;
    // m/s gained or lost per second on the ground.
    public float m_acceleration = 20f;
    public float m_jumpForce = 8f;
    public float m_jumpForceForward = 2f;
    public float m_jumpStaminaUsage = 10f;
    // The share of the wanted pace that takes hold each step in the air.
    public float m_airControl = 0.1f;
    public bool m_canSwim = true;
    public float m_swimSpeed = 2f;
    public float m_swimDepth = 1f;

    public Action m_onDeath;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public ZSyncAnimation m_zanim;
    public SEMan m_seman;

    public Vector3 m_moveDir;
    public Vector3 m_lookDir;
    public Vector3 m_currentVel;
    public bool m_run;
    public bool m_walk;
    public bool m_running;
    public bool m_sliding;
    // No terrain: the ground faces up unless a test tilts it.
    public Vector3 m_groundNormal = Vector3.up;
    public Vector3 m_groundTiltNormal = Vector3.up;

    private bool m_groundContact;
    private float m_jumpTime = -1f;
    private bool m_dead;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_seman = new SEMan(this);
        m_lookDir = transform.forward;
        s_characters.Add(this);
        UpdateGroundContact();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || IsDead()) return;
        float dt = Time.fixedDeltaTime;
        UpdateGroundTilt(dt);
        UpdateMotion(dt);
    }

    public bool IsPlayer() => this is Player;

    public virtual bool IsAttached() => false;

    public bool IsOnGround() => m_groundContact;

    public bool IsDead() => m_dead;

    // Nothing staggers here.
    public bool IsStaggering() => false;

    public virtual bool InAttack() => false;

    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed, false);

    public string GetHoverName() => Localization.instance.Localize(m_name);

    // Level 1 has no stars.
    public int GetLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 1) : 1;

    // A creature raised to a level is at the full health of that level.
    public void SetLevel(int level)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set(ZDOVars.s_level, Mathf.Max(1, level));
        SetHealth(GetMaxHealth());
        GetComponentInChildren<LevelEffects>()?.SetupLevelVisualization(GetLevel());
    }

    // Each level adds the base health once more, unless a maximum was set outright.
    public float GetMaxHealth()
    {
        float max = m_health * GetLevel();
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(s_maxHealth, max) : max;
    }

    public void SetMaxHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_maxHealth, health);
    }

    // Full health until something is stored.
    public float GetHealth()
    {
        return m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, GetMaxHealth()) : GetMaxHealth();
    }

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Clamp(health, 0f, GetMaxHealth()));
    }

    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;

    public SEMan GetSEMan() => m_seman;

    public Vector3 GetVelocity() => m_body != null ? m_body.linearVelocity : Vector3.zero;

    public virtual void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude > 1e-6f) m_lookDir = dir.normalized;
    }

    public void SetMoveDir(Vector3 dir)
    {
        m_moveDir = dir.sqrMagnitude > 1f ? dir.normalized : dir;
    }

    public void SetRun(bool run) => m_run = run;

    public void SetWalk(bool walk) => m_walk = walk;

    // Only from the ground; force also jumps in the middle of an attack.
    public void Jump(bool force = false)
    {
        if (m_body == null || IsDead() || !IsOnGround() || (!force && InAttack())) return;
        Vector3 v = m_body.linearVelocity;
        v.y = m_jumpForce;
        v += transform.forward * m_jumpForceForward;
        m_body.linearVelocity = v;
        m_currentVel = v;
        m_groundContact = false;
        m_jumpTime = Time.time;
    }

    // Only players override it; in the game a creature gets no messages.
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
    }

    // The hit goes to the owner of the character, who applies it.
    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || !m_nview.IsOwner() || IsDead() || IsImmortal()) return;
        hit.ApplyResistance(GetDamageModifiers(), out _);
        hit.ApplyArmor(GetBodyArmor());
        float health = GetHealth() - hit.GetTotalDamage();
        SetHealth(health);
        // The game's floating damage number, printed.
        var attacker = hit.GetAttacker();
        Console.WriteLine($"DAMAGE {Utils.GetPrefabName(gameObject)} takes {hit.GetTotalDamage():0.##}" +
                          (attacker != null ? $" from {Utils.GetPrefabName(attacker.gameObject)}" : "") +
                          (health <= 0f ? " and dies" : $", health {health:0.##}"));
        if (health <= 0f) OnDeath();
    }

    protected virtual bool IsImmortal() => false;

    // Creatures wear no armour; a player's comes from what it wears.
    protected virtual float GetBodyArmor() => 0f;

    protected virtual void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    // 38 degrees for a player on foot, 45 for any creature.
    public float GetSlideAngle() => IsPlayer() ? 38f : 45f;

    public void UpdateMotion(float dt)
    {
        UpdateGroundContact();
        if (IsAttached())
        {
            UpdateAttach(dt);
        }
        else
        {
            UpdateWalking(dt);
            UpdateRotation(dt);
        }

        if (m_zanim != null)
        {
            Vector3 v = GetVelocity();
            m_zanim.SetFloat(s_forwardSpeed, Vector3.Dot(v, transform.forward));
            m_zanim.SetFloat(s_sidewaySpeed, Vector3.Dot(v, transform.right));
            m_zanim.SetBool(s_onGround, IsOnGround());
        }
    }

    protected virtual void UpdateAttach(float dt)
    {
    }

    public void UpdateWalking(float dt)
    {
        if (m_body == null) return;
        float speed = m_run ? m_runSpeed : m_walk ? m_walkSpeed : m_speed;
        m_seman.ApplyStatusEffectSpeedMods(ref speed, m_moveDir);
        Vector3 wanted = m_moveDir * speed;
        m_running = m_run && m_groundContact && m_moveDir.magnitude > 0.1f;

        if (m_groundContact)
        {
            // The pace follows the ground, so on a slope part of it goes up or down.
            if (wanted.sqrMagnitude > 0f)
                wanted = Vector3.ProjectOnPlane(wanted, m_groundNormal).normalized * wanted.magnitude;
            m_sliding = Vector3.Angle(m_groundNormal, Vector3.up) > GetSlideAngle();
            if (m_sliding)
                wanted = Vector3.ProjectOnPlane(Vector3.down, m_groundNormal).normalized * SlideSpeed;
            m_currentVel = Vector3.MoveTowards(m_currentVel, wanted, m_acceleration * dt);

            // The game holds every creature to 3 m/s on a climb.
            Vector3 v = m_currentVel;
            v.y = Mathf.Min(v.y, 3f);
            m_body.linearVelocity = v;
        }
        else
        {
            m_sliding = false;
            Vector3 v = m_body.linearVelocity;
            Vector3 flat = Vector3.Lerp(new Vector3(v.x, 0f, v.z), new Vector3(wanted.x, 0f, wanted.z), m_airControl);
            // Characters fall at twice the pull of gravity: a push of 7 m/s up clears about 1.2 m.
            m_currentVel = new Vector3(flat.x, v.y - 9.81f * dt, flat.z);
            m_body.linearVelocity = m_currentVel;
        }
    }

    // Eases the tilt toward the ground normal taken into the body's axes and back out through its
    // scale, so a scaled body gets a longer normal.
    public void UpdateGroundTilt(float dt)
    {
        Vector3 target = transform.TransformVector(transform.InverseTransformDirection(m_groundNormal));
        m_groundTiltNormal = Vector3.Lerp(m_groundTiltNormal, target, dt * 10f);
    }

    // Turns toward where it faces, at its turn speed.
    private void UpdateRotation(float dt)
    {
        Vector3 face = FaceDir();
        face.y = 0f;
        if (face.sqrMagnitude < 0.01f) return;
        float turn = m_running ? m_runTurnSpeed : m_turnSpeed;
        transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(face), turn * dt);
    }

    protected virtual Vector3 FaceDir() => m_lookDir;

    // No terrain: the ground is flat at height 0, or right under the feet where a test tilts
    // m_groundNormal. Just after a jump nothing counts as ground.
    private void UpdateGroundContact()
    {
        bool tilted = Vector3.Angle(m_groundNormal, Vector3.up) > 0.5f;
        m_groundContact = Time.time - m_jumpTime > 0.3f && (tilted || transform.position.y <= 0.05f);
    }
}
