// Stand-in for the game's Sadle: the seat on a tame mount. A player asks its owner for control,
// steers through ApplyControlls, and the mount's AI hands it the reins through UpdateRiding.
using UnityEngine;

public class Sadle : MonoBehaviour, Interactable, Hoverable, IDoodadController
{
    public enum Speed
    {
        Stop,
        Walk,
        Run,
        Back
    }

    public string m_hoverText = "";
    public float m_hoverOffset;
    public float m_maxUseRange = 10f;
    public Transform m_attachPoint;
    public Vector3 m_detachOffset = new Vector3(0f, 0.5f, 0f);
    public string m_attachAnimation = "attach_lox";
    public float m_maxStamina = 100f;
    public float m_runStaminaDrain = 10f;
    public float m_swimStaminaDrain = 10f;
    public float m_staminaRegen = 10f;
    public float m_staminaRegenHungry = 10f;
    public EffectList m_drownEffects = new EffectList();
    public Sprite m_mountIcon;

    public ZNetView m_nview;
    public Character m_character;
    public Tameable m_tameable;
    public Speed m_speed;

    private bool m_haveValidUser;
    // Where the rider looks, flat, and how far a side key bends the way.
    private Vector3 m_controlDir;
    private float m_turn;
    private float m_lastStaminaUse = -10f;

    public void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_tameable = GetComponentInParent<Tameable>();
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestControl", RPC_RequestControl);
        m_nview.Register<long>("ReleaseControl", RPC_ReleaseControl);
        m_nview.Register<bool>("RequestRespons", RPC_RequestRespons);
    }

    // The owner keeps the user up to date and the stamina going.
    private void FixedUpdate()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        if (!m_haveValidUser && GetUser() != 0L) m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        UpdateStamina(Time.fixedDeltaTime);
    }

    public string GetHoverText()
    {
        if (Player.m_localPlayer == null || !InUseDistance(Player.m_localPlayer))
            return Localization.instance.Localize("<color=grey>$piece_toofar</color>");
        return Localization.instance.Localize(m_hoverText + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_ride");
    }

    public string GetHoverName() => Localization.instance.Localize(m_hoverText);

    public bool InUseDistance(Humanoid human)
    {
        return m_attachPoint != null && Vector3.Distance(human.transform.position, m_attachPoint.position) < m_maxUseRange;
    }

    // E asks the owner for the reins.
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || m_nview == null || !m_nview.IsValid() || !InUseDistance(character)) return false;
        if (!(character is Player player)) return false;
        m_nview.InvokeRPC("RequestControl", player.GetPlayerID());
        return true;
    }

    // Nothing is used on the seat itself.
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // On the owner: a free seat goes to whoever asks.
    public void RPC_RequestControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        CalculateHaveValidUser();
        if (!m_haveValidUser || GetUser() == playerID)
        {
            m_nview.GetZDO().Set(ZDOVars.s_user, playerID);
            m_nview.InvokeRPC(sender, "RequestRespons", true);
        }
        else
        {
            m_nview.InvokeRPC(sender, "RequestRespons", false);
        }
    }

    // On the asking peer: granted, the local player takes the reins and sits down.
    public void RPC_RequestRespons(long sender, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_inuse"));
            return;
        }
        m_nview.ClaimOwnership();
        m_controlDir = m_character.transform.forward;
        m_speed = Speed.Stop;
        player.StartDoodadControl(this);
        player.AttachStart(m_attachPoint, m_character.gameObject, false, false, false, m_attachAnimation, m_detachOffset);
        CalculateHaveValidUser();
    }

    public void OnUseStop(Player player)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("ReleaseControl", player.GetPlayerID());
    }

    // On the owner: the rider let go, so the seat is free and the mount stops running.
    public void RPC_ReleaseControl(long sender, long playerID)
    {
        if (!m_nview.IsOwner() || GetUser() != playerID) return;
        m_nview.GetZDO().Set(ZDOVars.s_user, 0L);
        m_speed = Speed.Stop;
        if (m_character != null) m_character.SetRun(false);
        m_haveValidUser = false;
    }

    private long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_user, 0L) : 0L;

    public bool HaveValidUser() => m_haveValidUser;

    // Valid while the stored user is a player sitting on this seat.
    public void CalculateHaveValidUser()
    {
        m_haveValidUser = false;
        long user = GetUser();
        if (user == 0L) return;
        foreach (Player player in Player.s_players)
            if (player.GetPlayerID() == user && player.IsAttached() && player.GetAttachPoint() == m_attachPoint)
                m_haveValidUser = true;
    }

    // The rider's keys: forward walks, with run it runs, back backs off, nothing stops.
    public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
    {
        lookDir.y = 0f;
        if (lookDir.sqrMagnitude > 0.01f) m_controlDir = lookDir.normalized;
        m_turn = Mathf.Clamp(moveDir.x, -1f, 1f);
        if (moveDir.z > 0.1f) m_speed = run ? Speed.Run : Speed.Walk;
        else if (moveDir.z < -0.1f) m_speed = Speed.Back;
        else m_speed = Speed.Stop;
    }

    // Drives the mount where its rider steers; false when there is no rider or nothing to do,
    // so the AI goes on with its own business.
    public bool UpdateRiding(float dt)
    {
        if (!isActiveAndEnabled || m_character == null || !HaveValidUser()) return false;
        if (m_speed == Speed.Stop && Mathf.Abs(m_turn) < 0.1f) return false;

        // The mount heads where its rider looks; a side key bends that by up to 45 degrees.
        Vector3 heading = Quaternion.Euler(0f, m_turn * 45f, 0f) * m_controlDir;
        m_character.SetLookDir(heading);
        m_character.SetRun(m_speed == Speed.Run && GetStamina() > 0f);
        Vector3 move = m_speed == Speed.Walk || m_speed == Speed.Run ? heading
                     : m_speed == Speed.Back ? -heading * 0.5f : Vector3.zero;
        m_character.SetMoveDir(move);
        return true;
    }

    public float GetMaxStamina() => m_maxStamina;

    public float GetStamina()
    {
        if (m_nview == null || !m_nview.IsValid()) return GetMaxStamina();
        return Mathf.Min(m_nview.GetZDO().GetFloat(ZDOVars.s_stamina, GetMaxStamina()), GetMaxStamina());
    }

    public void SetStamina(float stamina)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_stamina, Mathf.Clamp(stamina, 0f, GetMaxStamina()));
    }

    public void UseStamina(float stamina)
    {
        SetStamina(GetStamina() - stamina);
        m_lastStaminaUse = Time.time;
    }

    // A ridden, running mount drains stamina each second; a second after the last use it
    // comes back, more slowly while the mount is hungry.
    private void UpdateStamina(float dt)
    {
        if (m_haveValidUser && m_character != null && m_character.m_running)
        {
            UseStamina(m_runStaminaDrain * dt);
        }
        else if (Time.time - m_lastStaminaUse > 1f)
        {
            bool hungry = m_tameable != null && m_tameable.IsHungry();
            SetStamina(GetStamina() + (hungry ? m_staminaRegenHungry : m_staminaRegen) * dt);
        }
    }
}
