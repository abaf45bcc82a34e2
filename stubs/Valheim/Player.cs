// Stand-in for the game's Player: the local player's controls, look, hover and use, riding
// (doodad control and attaching to a seat) and crafting requirements.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the local player's look, hover target, mount control and seat attachment, and checks and
/// spends crafting materials from its inventory. Update refreshes look and hover each frame for the
/// local player only, while LateUpdate and UpdateAttach hold an attached player on its seat.
/// </summary>
public class Player : Humanoid
{
    public static Player m_localPlayer;
    internal static readonly List<Player> s_players = new List<Player>();
    private static long s_nextID = 1;

    public Transform m_eye;
    public float m_maxInteractDistance = 5f;
    public Quaternion m_lookYaw = Quaternion.identity;
    public float m_lookPitch;

    private long m_playerID;
    private string m_playerName = "Player";
    private bool m_godMode;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private CraftingStation m_currentStation;
    private IDoodadController m_doodadController;
    private bool m_attached;
    private Transform m_attachPoint;
    private Rigidbody m_attachBody;
    private Vector3 m_detachOffset;
    private string m_attachAnimation = "";

    // The first player to wake is the local one.
    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextID++;
        s_players.Add(this);
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        if (this != m_localPlayer) return;
        // A mount that is gone can't be ridden on.
        if (m_doodadController is Object controlled && controlled == null) StopDoodadControl();
        UpdateEyeRotation();
        FindHoverObject(out m_hovering, out m_hoveringCreature);
    }

    private void LateUpdate()
    {
        if (m_attached && m_attachPoint != null)
            transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    public long GetPlayerID() => m_playerID;

    public string GetPlayerName() => m_playerName;

    public void SetGodMode(bool godMode) => m_godMode = godMode;

    protected override bool IsImmortal() => m_godMode;

    protected override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.m_equipped) armor += item.m_shared.m_armor + item.m_shared.m_armorPerLevel * (item.m_quality - 1);
        return armor;
    }

    // The player is never removed: it gets up again at full health.
    protected override void OnDeath()
    {
        Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_youdied"));
        // In the game a dead player leaves a tombstone and respawns elsewhere. This stub only
        // refills health where the player stands.
        SetHealth(GetMaxHealth());
    }

    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // Moves the player at once and always reports success. In the game, TeleportTo starts a
        // timed teleport and refuses while one is under way. Here IsTeleporting is always false.
        transform.SetPositionAndRotation(pos, rot);
        return true;
    }

    public bool IsTeleporting() => false;

    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation;

    // Everything counts as known here.
    public void AddKnownItem(ItemDrop.ItemData item)
    {
    }

    public void AddKnownRecipe(Recipe recipe)
    {
    }

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // On foot the controls move the player, jump and attack; while riding they go to the mount.
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
                            bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        if (m_doodadController != null)
        {
            m_doodadController.ApplyControlls(movedir, GetLookDir(), run, autoRun, blockHold);
            SetMoveDir(Vector3.zero);
            return;
        }
        if (IsAttached())
        {
            SetMoveDir(Vector3.zero);
            return;
        }
        movedir.y = 0f;
        SetMoveDir(m_lookYaw * movedir);
        SetRun(run);
        if (jump) Jump(false);
        if (attack || secondaryAttack) StartAttack(null, secondaryAttack);
    }

    // On foot the player faces where it walks.
    protected override Vector3 FaceDir() => m_moveDir;

    // The look is a yaw and a pitch; the eye turns with them.
    public override void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        dir.Normalize();
        m_lookYaw = Quaternion.Euler(0f, Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg, 0f);
        m_lookPitch = -Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg;
        UpdateEyeRotation();
    }

    public void UpdateEyeRotation()
    {
        if (m_eye != null) m_eye.rotation = m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f);
    }

    public Vector3 GetLookDir() => m_eye != null ? m_eye.forward : m_lookYaw * Quaternion.Euler(m_lookPitch, 0f, 0f) * Vector3.forward;

    public Vector3 GetHeadPoint() => m_eye != null ? m_eye.position : transform.position;

    public GameObject GetHoverObject() => m_hovering;

    // The nearest collider, not the player's own, whose bounds the camera's forward ray crosses
    // within reach of the eye.
    public void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        if (GameCamera.instance == null) return;
        Transform cam = GameCamera.instance.transform;
        Ray ray = new Ray(cam.position, cam.forward);
        float best = float.MaxValue;
        // The game finds the hover object with physics raycasts against colliders. This stub tests
        // the bounding box of each enabled collider instead, so a hit lands on the box and not on
        // the collider's real shape, and the distance is measured to that box.
        foreach (Collider collider in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
        {
            if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
            if (collider.GetComponentInParent<Player>() == this) continue;
            if (!collider.bounds.IntersectRay(ray, out float distance) || distance >= best) continue;
            if (Vector3.Distance(GetHeadPoint(), ray.origin + ray.direction * distance) > m_maxInteractDistance) continue;
            best = distance;
            hover = collider.gameObject;
        }
        if (hover != null) hoverCreature = hover.GetComponentInParent<Character>();
    }

    // E while riding gets off; otherwise (Shift+E too) the object's own Interact.
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        if (m_doodadController != null && !alt)
        {
            if (hold) return false;
            StopDoodadControl();
            return true;
        }
        Interactable interactable = go != null ? go.GetComponentInParent<Interactable>() : null;
        return interactable != null && interactable.Interact(this, hold, alt);
    }

    // Uses the item on what the player hovers.
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        if (item == null) return;
        Interactable target = m_hovering != null ? m_hovering.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item)) return;
        Message(MessageHud.MessageType.Center, Localization.instance.Localize("$msg_nothinghappens"));
    }

    public void StartDoodadControl(IDoodadController shipControl)
    {
        m_doodadController = shipControl;
    }

    // Lets go of the mount and gets off it.
    public void StopDoodadControl()
    {
        IDoodadController controller = m_doodadController;
        m_doodadController = null;
        if (controller != null && !(controller is Object gone && gone == null)) controller.OnUseStop(this);
        AttachStop();
    }

    public IDoodadController GetDoodadController() => m_doodadController;

    public bool IsRiding() => m_doodadController is Sadle;

    public override bool IsAttached() => m_attached;

    public Transform GetAttachPoint() => m_attachPoint;

    // The player sits on the point and moves with it; physics leaves it alone meanwhile.
    public void AttachStart(Transform attachPoint, GameObject colliderRoot, bool hideWeapons, bool isBed, bool onShip,
                            string attachAnimation, Vector3 detachOffset, Transform cameraPos = null)
    {
        if (attachPoint == null) return;
        m_attached = true;
        m_attachPoint = attachPoint;
        m_attachBody = attachPoint.GetComponentInParent<Rigidbody>();
        m_detachOffset = detachOffset;
        m_attachAnimation = attachAnimation ?? "";
        SetMoveDir(Vector3.zero);
        if (m_body != null)
        {
            m_body.isKinematic = true;
            m_body.linearVelocity = Vector3.zero;
        }
        transform.SetPositionAndRotation(attachPoint.position, attachPoint.rotation);
        if (m_zanim != null) m_zanim.SetBool(ZSyncAnimation.GetHash(m_attachAnimation), true);
    }

    // Gets off at the detach offset from the seat, turned with it.
    public void AttachStop()
    {
        if (!m_attached) return;
        if (m_attachPoint != null)
        {
            Vector3 at = m_attachPoint.position + m_attachPoint.rotation * m_detachOffset;
            at.y = Mathf.Max(0f, at.y);
            transform.position = at;
        }
        if (m_zanim != null) m_zanim.SetBool(ZSyncAnimation.GetHash(m_attachAnimation), false);
        m_attached = false;
        m_attachPoint = null;
        m_attachBody = null;
        if (m_body != null)
        {
            m_body.isKinematic = false;
            m_body.linearVelocity = Vector3.zero;
        }
    }

    // On the seat: the player moves with what it sits on.
    protected override void UpdateAttach(float dt)
    {
        if (m_attachPoint == null)
        {
            AttachStop();
            return;
        }
        if (m_body != null) m_body.linearVelocity = m_attachBody != null ? m_attachBody.linearVelocity : Vector3.zero;
        transform.SetPositionAndRotation(m_attachPoint.position, m_attachPoint.rotation);
    }

    public bool HaveRequirements(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && piece.m_craftingStation != null)
        {
            CraftingStation station = m_currentStation;
            if (station == null || station.m_name != piece.m_craftingStation.m_name
                || station.GetLevel() < piece.GetRequiredStationLevel(qualityLevel)) return false;
        }
        return HaveRequirementItems(piece, discover, qualityLevel, amount);
    }

    // The inventory holds enough of every resource.
    public bool HaveRequirementItems(Recipe piece, bool discover, int qualityLevel, int amount = 1)
    {
        foreach (Piece.Requirement req in piece.m_resources)
        {
            if (req.m_resItem == null) continue;
            int need = req.GetAmount(qualityLevel) * amount;
            if (need > 0 && m_inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < need) return false;
        }
        return true;
    }

    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        foreach (Piece.Requirement req in requirements)
        {
            if (req.m_resItem == null) continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }
}
