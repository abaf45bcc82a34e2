// Stand-in for the game's BaseAI and MonsterAI: a creature's mind. It follows nothing on its own;
// it lets a rider steer through the saddle, else it goes for a hostile character close by.
using System.Collections.Generic;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidWater = true;
    public float m_jumpInterval;

    protected Character m_character;
    protected ZNetView m_nview;
    private bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_character == null || m_character.IsDead()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual void UpdateAI(float dt)
    {
    }

    // Stands still where it is, turning no further.
    public void StopMoving()
    {
        m_character.SetMoveDir(Vector3.zero);
        m_character.SetRun(false);
        m_character.SetLookDir(m_character.transform.forward);
    }

    public void SetAlerted(bool alert) => m_alerted = alert;

    // Players and tame creatures stand on one side, wild creatures on the other.
    public static bool IsEnemy(Character a, Character b)
    {
        return (a.IsPlayer() || a.IsTamed()) != (b.IsPlayer() || b.IsTamed());
    }
}

public class MonsterAI : BaseAI
{
    public float m_alertRange = 9f;
    public float m_circleTargetInterval;
    public float m_minAttackInterval = 2f;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    private Tameable m_tamable;
    private GameObject m_follow;
    private float m_lastAttack = -10f;

    protected override void Awake()
    {
        base.Awake();
        m_tamable = GetComponent<Tameable>();
    }

    // Nothing here follows anyone; the target is only kept.
    public void SetFollowTarget(GameObject go) => m_follow = go;

    protected override void UpdateAI(float dt)
    {
        // A ridden mount does what its rider says, and nothing else this tick.
        if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt)) return;

        // Only a creature with a weapon goes for anyone.
        var humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        Character enemy = weapon != null ? NearestEnemy() : null;
        if (enemy == null)
        {
            StopMoving();
            return;
        }
        Vector3 to = enemy.transform.position - transform.position;
        to.y = 0f;
        if (to.magnitude > weapon.m_shared.m_aiAttackRange)
        {
            m_character.SetLookDir(to);
            m_character.SetMoveDir(to.normalized);
            m_character.SetRun(true);
            return;
        }
        StopMoving();
        m_character.SetLookDir(to);
        if (Time.time - m_lastAttack > m_minAttackInterval && humanoid.StartAttack(enemy, false))
            m_lastAttack = Time.time;
    }

    private Character NearestEnemy()
    {
        Character nearest = null;
        float best = m_alertRange;
        foreach (Character c in Character.s_characters)
        {
            if (c == m_character || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float distance = Vector3.Distance(c.transform.position, transform.position);
            if (distance > best) continue;
            best = distance;
            nearest = c;
        }
        return nearest;
    }
}
