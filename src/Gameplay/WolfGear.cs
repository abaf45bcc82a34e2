/*
 * Lets a tamed wolf wear tack, be ridden, carry bags, leap and bite, with the worn tack kept in
 * the wolf's ZDO. Attach adds the component to a matching wolf, and Init builds a saddle and a bag
 * container under it and registers the RPCs. Equipping and unequipping go through RPCs that only
 * the wolf's owner acts on, while other clients get the item back or a message. Each frame, Update
 * compares the ZDO kind and quality with what the scene shows and calls Show to rebuild stats and
 * model when they differ. Update also restores air control after a leap, sets body interpolation
 * while ridden, and recomputes appetite every two seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Visual;

namespace WolfRiding.Gameplay
{
    /// <summary>
    /// Everything a worn tack brings with it: the saddle you can ride, the bags you can
    /// pack, the leap and the bite. Stored on the wolf as a few ZDO keys.
    /// </summary>
    public class WolfGear : MonoBehaviour
    {
        /// <summary>
        /// Attach animation the rider plays while seated; BuildSaddle assigns it to the saddle.
        /// </summary>
        public const string RideAnimation = "attach_asksvin";

        /// <summary>
        /// Tack model built by TackModel.BuildOnWolf. BuildLook destroys it and builds a new one
        /// whenever the shown tack changes.
        /// </summary>
        private GameObject _look;

        /// <summary>
        /// Holds the Sadle. Show keeps it active only while the current tack is rideable.
        /// </summary>
        private GameObject _saddleGo;

        /// <summary>
        /// Hover target for the bags. BuildLook creates it only for kinds with bags and destroys it
        /// on every rebuild.
        /// </summary>
        private TackPart _bagsPart;

        /// <summary>
        /// Hover target for barding. It exists only while the tack has a barding other than None.
        /// </summary>
        private TackPart _bardingPart;

        /// <summary>
        /// Until when this wolf is mid-way through a heavy attack. Zero when it is not one.
        /// </summary>
        internal float m_heavyUntil;

        /// <summary>
        /// Time of the last heavy bite. Update waits 0.3 s past this before it may clear
        /// m_heavyUntil.
        /// </summary>
        private float m_heavyStart;

        public WolfGear() { }
        /// <summary>
        /// Alternates between 0 and 1 on each light bite to pick the wolf's first or second default
        /// item; heavy bites always ask for index 2.
        /// </summary>
        private int _biteAlt;

        /// <summary>
        /// Fed duration read from the Tameable in Init, before appetite ever changes it;
        /// UpdateAppetite always divides this base and never the current value, so repeated updates
        /// do not compound.
        /// </summary>
        private float _baseFed;
        /// <summary>
        /// Time of the next appetite update. It starts at zero, so the first Update with a valid
        /// view runs it.
        /// </summary>
        private float _appetiteAt;
        /// <summary>
        /// First component on the wolf whose type is named WolfbornCompanion, or null. Its level is
        /// read through reflection.
        /// </summary>
        private MonoBehaviour _wolfborn;
        /// <summary>
        /// Field named wolfLevel on that component, found with AccessTools; null when there is no
        /// such component or field.
        /// </summary>
        private System.Reflection.FieldInfo _wolfbornLevel;

        /// <summary>
        /// Air control a wolfborn has while airborne after a leap.
        /// </summary>
        public const float WolfbornAirControl = 0.04f;
        /// <summary>When the last leap started.</summary>
        private float _leapAt;

        /// <summary>
        /// Every live WolfGear. Init adds to it and OnDestroy removes from it.
        /// </summary>
        public static readonly List<WolfGear> All = new List<WolfGear>();

        /// <summary>
        /// Local position of the rider's attach point inside the seat frame.
        /// </summary>
        public static readonly Vector3 SeatRest = new Vector3(0f, 1.13f, -0.16f);

        /// <summary>
        /// Hover boxes rebuilt by BuildLook; Kneel searches them for the left bag box.
        /// </summary>
        internal readonly List<HoverBox> Boxes = new List<HoverBox>();

        /// <summary>
        /// These references are set once in Init and stay null on a component that Init never ran
        /// on.
        /// </summary>
        public Character Character { get; private set; }
        public Humanoid Humanoid { get; private set; }
        public Tameable Tameable { get; private set; }
        public ZNetView NView { get; private set; }
        public MonsterAI AI { get; private set; }
        public Sadle Saddle { get; private set; }
        public Container Bags { get; private set; }
        public BodyRig Rig { get; private set; }

        // What the scene actually carries, versus what the wolf's own nview says.
        public TackKind ShownKind { get; private set; } = (TackKind)(-1);
        /// <summary>
        /// Starts at zero and ShownKind at -1, so the first Update with a valid view always differs
        /// from the ZDO and calls Show.
        /// </summary>
        public int ShownQuality { get; private set; }

        /// <summary>
        /// Zero or any past time makes this false.
        /// </summary>
        public bool HeavyBiteActive { get { return Time.time < m_heavyUntil; } }

        /// <summary>
        /// Levels that count towards appetite: the tame level plus a wolfborn's own level.
        /// </summary>
        public int FoodLevels
        {
            get
            {
                // Levels above 1 count. For example, a level 3 tame with a wolfborn level of 2
                // gives 2 + 1 = 3.
                int tame = Character != null ? Mathf.Max(0, Character.GetLevel() - 1) : 0;
                int wolfborn = 0;
                // Counts only when the reflected value is an int; any other value or a null result
                // adds nothing.
                if (_wolfborn != null && _wolfbornLevel != null && _wolfbornLevel.GetValue(_wolfborn) is int level)
                    wolfborn = Mathf.Max(0, level - 1);
                return tame + wolfborn;
            }
        }

        /// <summary>
        /// What it currently takes to keep it fed; the fed duration is divided by it.
        /// </summary>
        public float Appetite { get; private set; } = 1f;

        /// <summary>
        /// Searches the component's own object and its parents, so a hit on a child such as the
        /// saddle or a tack part finds its wolf.
        /// </summary>
        public static WolfGear Of(Component c)
        {
            return c == null ? null : c.GetComponentInParent<WolfGear>();
        }

        /// <summary>
        /// Set in Init, from the prefab name or from a WolfbornCompanion component.
        /// </summary>
        public bool IsWolfborn { get; private set; }

        /// <summary>
        /// A wolfborn's own air control, held during a leap and given back on landing.
        /// Negative when nothing is held.
        /// </summary>
        private float _ownAirControl = -1f;
        /// <summary>
        /// Cast of -1 marks that no interpolation setting is saved.
        /// </summary>
        private RigidbodyInterpolation _ownInterpolation = (RigidbodyInterpolation)(-1);

        /// <summary>True while somebody sits in the saddle.</summary>
        public bool IsRidden
        {
            get
            {
                // Uses the saddle's cached user check; HasRider recalculates it instead.
                return Saddle != null && Saddle.isActiveAndEnabled && Saddle.HaveValidUser();
            }
        }

        public TackKind Kind
        {
            get
            {
                if (NView == null || !NView.IsValid())
                {
                    return TackKind.None;
                }

                // An unset key reads as 0. Clear and OnDeath write 0 here to remove the tack.
                return (TackKind)NView.GetZDO().GetInt(Keys.Kind, 0);
            }
        }

        public int Quality
        {
            get
            {
                if (NView == null || !NView.IsValid())
                {
                    return 1;
                }

                // An unset key reads as quality 1; any stored value passes through ClampQuality.
                return TackRules.ClampQuality(NView.GetZDO().GetInt(Keys.Quality, 1));
            }
        }

        public TackStats Stats
        {
            // Recomputed from the current config on every read; nothing is cached.
            get { return TackRules.For(Kind, Quality, Cfg.Current); }
        }

        /// <summary>
        /// Fits gear to a tameable once. It skips objects that already have gear, prefabs not
        /// matched by the configured wolf list, objects without a ZDO and characters that are not
        /// Humanoid. Exceptions are logged as warnings and never thrown.
        /// </summary>
        internal static void Attach(Tameable t)
        {
            try
            {
                if (t == null || t.GetComponent<WolfGear>() != null) return;
                if (!RecipeText.Matches(Utils.GetPrefabName(t.gameObject), Cfg.Wolves.Value)) return;
                ZNetView view = t.GetComponent<ZNetView>();
                if (view == null || view.GetZDO() == null) return;
                if (!(t.GetComponent<Character>() is Humanoid)) return;
                t.gameObject.AddComponent<WolfGear>().Init(t, view);
            }
            catch (Exception e)
            {
                WolfRidingPlugin.Log.LogWarning("Could not fit tack to " + (t != null ? t.name : "?") + ": " + e);
            }
        }

        private void Init(Tameable t, ZNetView nview)
        {
            Tameable = t;
            NView = nview;
            Character = GetComponent<Character>();
            Humanoid = Character as Humanoid;
            AI = GetComponent<MonsterAI>();
            Rig = new BodyRig(transform);
            // A wolf counts as wolfborn when its prefab name starts with "Wolfborn", ignoring
            // case, or when it carries a WolfbornCompanion component.
            IsWolfborn = Utils.GetPrefabName(gameObject).StartsWith("Wolfborn", System.StringComparison.OrdinalIgnoreCase)
                         || System.Linq.Enumerable.Any(GetComponents<MonoBehaviour>(),
                                m => m != null && m.GetType().Name == "WolfbornCompanion");

            if (Character != null) Climbers.Add(Character);
            // Read before the first UpdateAppetite, which overwrites m_fedDuration.
            _baseFed = t.m_fedDuration;
            _wolfborn = System.Linq.Enumerable.FirstOrDefault(GetComponents<MonoBehaviour>(),
                            m => m != null && m.GetType().Name == "WolfbornCompanion");
            _wolfbornLevel = _wolfborn != null ? AccessTools.Field(_wolfborn.GetType(), "wolfLevel") : null;
            // Saddle and Bags must exist before the Tameable fields below are pointed at them.
            BuildSaddle();
            BuildBags();

            t.m_saddle = Saddle;
            var saddleItem = Items.Prefab(TackKind.Saddle);
            if (saddleItem != null) t.m_saddleItem = saddleItem.GetComponent<ItemDrop>();
            // The Tameable does not drop a saddle on death because OnDeath drops the worn tack and
            // the bag contents itself.
            t.m_dropSaddleOnDeath = false;

            Character.m_onDeath += OnDeath;

            // Each RPC is sent by name to the same ZNetView. Senders in this class rely on these
            // handlers existing on every client.
            NView.Register<ZPackage>(Keys.RpcEquip, RPC_Equip);
            NView.Register<Vector3>(Keys.RpcUnequip, RPC_Unequip);
            NView.Register<ZPackage>(Keys.RpcReturn, RPC_Return);
            NView.Register<string>(Keys.RpcMessage, RPC_Message);

            // Joins All only after setup has finished without an exception.
            All.Add(this);
        }

        /// <summary>
        /// Builds the Sadle the rider mounts, borrowing the Lox saddle's drown effects.
        /// </summary>
        private void BuildSaddle()
        {
            _saddleGo = new GameObject("WolfRiding_Saddle");
            // The object stays inactive while its components are configured. Unity then runs their
            // Awake only on activation, after every field is set.
            _saddleGo.SetActive(false);
            _saddleGo.transform.SetParent(transform, false);
            _saddleGo.layer = gameObject.layer;

            // BuildLook asks Rig.Frame for the same Spine1 seat frame, so the seat hover box and
            // the attach point share one frame.
            Transform socket = Rig.Frame("Spine1", "WolfRiding_Seat");
            Transform attachPoint = new GameObject("attachpoint").transform;
            attachPoint.SetParent(socket, false);
            attachPoint.localPosition = SeatRest;
            attachPoint.localRotation = Quaternion.identity;

            Sadle s = _saddleGo.AddComponent<Sadle>();
            s.m_attachPoint = attachPoint;
            s.m_attachAnimation = RideAnimation;
            s.m_detachOffset = new Vector3(-0.85f, -0.35f, 0f);
            s.m_maxUseRange = 4f;
            s.m_hoverText = "$" + Lang.Token(TackKind.Saddle);
            s.m_maxStamina = 120f;
            s.m_runStaminaDrain = 1f;
            s.m_swimStaminaDrain = 3f;
            s.m_staminaRegen = 1f;
            s.m_staminaRegenHungry = 0.5f;

            Sadle loxSaddle = LoxSaddle();
            // Drown effects come from the Lox prefab's saddle when the scene has one; otherwise
            // the field stays at its default.
            if (loxSaddle != null) s.m_drownEffects = loxSaddle.m_drownEffects;

            var wolfTrophy = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("TrophyWolf") : null;
            // Mount icon is the TrophyWolf item's icon when ObjectDB and the prefab exist.
            if (wolfTrophy != null) s.m_mountIcon = wolfTrophy.GetComponent<ItemDrop>().m_itemData.GetIcon();

            Saddle = s;
            _saddleGo.SetActive(true);
        }

        /// <summary>
        /// Returns null when there is no scene, no Lox prefab, no Tameable on it or no saddle.
        /// </summary>
        private static Sadle LoxSaddle()
        {
            var lox = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Lox") : null;
            var tameable = lox != null ? lox.GetComponent<Tameable>() : null;
            return tameable != null ? tameable.m_saddle : null;
        }

        private void BuildBags()
        {
            var go = new GameObject("WolfRiding_Bags");
            go.SetActive(false);
            go.transform.SetParent(transform, false);

            Container c = go.AddComponent<Container>();
            // The bags use the wolf's own ZNetView and ZDO.
            c.m_rootObjectOverride = NView;
            c.m_name = "$" + Lang.Token(TackKind.Saddlebags);
            // Starting size only; Show resizes the container and its inventory to the tack's bag
            // width and height.
            c.m_width = 4;
            c.m_height = 4;

            // The bags borrow the wooden chest's background and open and close effects; without
            // that prefab they keep the defaults.
            var reference = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("piece_chest_wood") : null;
            var chest = reference != null ? reference.GetComponent<Container>() : null;
            if (chest != null)
            {
                c.m_bkg = chest.m_bkg;
                c.m_openEffects = chest.m_openEffects;
                c.m_closeEffects = chest.m_closeEffects;
            }

            go.SetActive(true);

            Bags = c;
        }

        /// <summary>
        /// Undoes the registrations made in Init.
        /// </summary>
        private void OnDestroy()
        {
            All.Remove(this);
            if (Character != null) Climbers.Remove(Character);
        }

        /// <summary>
        /// Characters registered by Init and removed in OnDestroy.
        /// </summary>
        internal static readonly HashSet<Character> Climbers = new HashSet<Character>();

        private void Update()
        {
            if (NView == null || !NView.IsValid())
            {
                return;
            }

            // A change to the ZDO, local or from another client, shows up here and causes a
            // rebuild on the next frame.
            TackKind kind = Kind;
            int quality = Quality;
            if (kind != ShownKind || quality != ShownQuality)
            {
                Show(kind, quality);
            }

            if (Bags != null)
            {
                GuardBags(kind);
            }

            // The heavy window closes once the attack has ended.
            if (m_heavyUntil > 0f && Time.time > m_heavyStart + 0.3f && !Character.InAttack())
            {
                // The 0.3 s wait after m_heavyStart stops this from clearing the window before
                // InAttack reports the attack Bite just started.
                m_heavyUntil = 0f;
            }

            if (Saddle != null)
            {
                SmoothWhileRidden();
            }
            LandLeap();

            // Appetite is updated at most once every two seconds.
            if (Time.time >= _appetiteAt)
            {
                UpdateAppetite();
            }
        }

        internal void UpdateAppetite()
        {
            // The next time is scheduled first, so a call that returns early also waits two
            // seconds.
            _appetiteAt = Time.time + 2f;
            if (Tameable == null || _baseFed <= 0f)
            {
                return;
            }

            Appetite = TackRules.Appetite(Rig != null ? Rig.Size : 1f, FoodLevels, Cfg.FoodBySize.Value, Cfg.FoodPerLevel.Value);
            // For example, a base of 600 s with appetite 1.5 gives a fed duration of 400 s.
            Tameable.m_fedDuration = _baseFed / Appetite;
        }

        /// <summary>
        /// The unscaled fed duration captured in Init.
        /// </summary>
        internal float BaseFedDuration { get { return _baseFed; } }

        /// <summary>
        /// Gives back a wolfborn's own air control once it is on the ground again, or after
        /// four seconds at the latest.
        /// </summary>
        private void LandLeap()
        {
            // Nothing is held unless a wolfborn leap saved its air control.
            if (_ownAirControl < 0f) return;
            // Waits a quarter second, because the wolf may still count as on the ground right at
            // take-off.
            if (Time.time - _leapAt < 0.25f) return;
            // For a leap at t = 10, control returns on the first grounded frame after 10.25, or at
            // 14 at the latest.
            if (!Character.IsOnGround() && Time.time - _leapAt <= 4f) return;
            Character.m_airControl = _ownAirControl;
            _ownAirControl = -1f;
        }

        /// <summary>
        /// Turns the wolf's body to interpolate for as long as the local player rides it,
        /// and back to its old setting afterwards.
        /// </summary>
        private void SmoothWhileRidden()
        {
            Rigidbody body = Character != null ? Character.m_body : null;
            if (body == null) return;

            // Counts as ridden only on the client that owns the wolf and whose local player is
            // steering this very saddle.
            bool ridden = NView.IsOwner() && Player.m_localPlayer != null &&
                          Player.m_localPlayer.GetDoodadController() is Sadle mine && mine == Saddle;

            if (ridden && body.interpolation != RigidbodyInterpolation.Interpolate)
            {
                // The old setting is saved only when it differs from Interpolate, and it is
                // restored once, after which the sentinel is set again.
                _ownInterpolation = body.interpolation;
                body.interpolation = RigidbodyInterpolation.Interpolate;
            }
            else if (!ridden && _ownInterpolation != (RigidbodyInterpolation)(-1))
            {
                body.interpolation = _ownInterpolation;
                _ownInterpolation = (RigidbodyInterpolation)(-1);
            }
        }

        /// <summary>
        /// Releases the bags on a client that does not own the wolf, and hides them once the
        /// tack has no bags.
        /// </summary>
        private void GuardBags(TackKind kind)
        {
            // True when this client's inventory screen is showing these bags.
            bool open = InventoryGui.instance != null &&
                        InventoryGui.IsVisible() &&
                        InventoryGui.instance.m_currentContainer == Bags;

            // A client that no longer owns the wolf drops its hold on the bags. The reset revision
            // marks the inventory as stale, and any open window is closed.
            if (Bags.m_inUse && !NView.IsOwner())
            {
                Bags.m_inUse = false;
                Bags.m_lastRevision = uint.MaxValue;
                if (open) InventoryGui.instance.Hide();
                return;
            }

            // Switching to a tack without bags closes the bag window if it is open.
            if (open && !TackRules.HasBags(kind))
            {
                InventoryGui.instance.Hide();
            }
        }

        internal bool BagsOpen
        {
            get
            {
                // Counts both another user's hold on the container and this client's open window.
                return Bags != null &&
                       (Bags.IsInUse() ||
                        (InventoryGui.instance != null && InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == Bags));
            }
        }

        /// <summary>
        /// Reloads the bags from the ZDO unless they are in use.
        /// </summary>
        internal void ReloadBags()
        {
            // Skipped while the bags are in use, so local changes are not replaced by the stored
            // copy.
            if (Bags == null || Bags.m_inUse) return;
            // Resetting the revision makes Load read the stored inventory again.
            Bags.m_lastRevision = uint.MaxValue;
            Bags.Load();
        }

        internal bool HasRider()
        {
            if (Saddle == null || NView == null || !NView.IsValid())
            {
                return false;
            }

            // Returns false early when the ZDO records no user.
            if (NView.GetZDO().GetLong(ZDOVars.s_user, 0L) == 0L)
            {
                return false;
            }

            // Rechecks the user instead of trusting the cached result that IsRidden reads.
            Saddle.CalculateHaveValidUser();
            return Saddle.HaveValidUser();
        }

        /// <summary>
        /// Applies a kind and quality to the scene. It sets the saddle's stamina values and hover
        /// text, resizes the bags, updates the ZDO saddle flag when this client owns the wolf,
        /// activates or hides the saddle, and rebuilds the look.
        /// </summary>
        private void Show(TackKind kind, int quality)
        {
            ShownKind = kind;
            ShownQuality = quality;

            TackStats s = TackRules.For(kind, quality, Cfg.Current);

            if (Saddle != null)
            {
                // Max stamina is at least 1. Hungry regen is half the normal rate, so a regen of 2
                // gives 1.
                Saddle.m_maxStamina = Mathf.Max(1f, s.MountStamina);
                Saddle.m_staminaRegen = s.MountStaminaRegen;
                Saddle.m_staminaRegenHungry = s.MountStaminaRegen * 0.5f;
                Saddle.m_runStaminaDrain = Cfg.RunStaminaDrain.Value;
                // With no tack the hover text falls back to the saddle's token.
                Saddle.m_hoverText = "$" + Lang.Token(kind == TackKind.None ? TackKind.Saddle : kind);
            }

            // Tack without bag slots leaves the last size in place; both the container and its
            // live inventory get the new size.
            if (Bags != null && s.BagSlots > 0)
            {
                Bags.m_width = s.BagWidth;
                Bags.m_height = s.BagHeight;
                var inventory = Bags.GetInventory();
                if (inventory != null)
                {
                    inventory.m_width = s.BagWidth;
                    inventory.m_height = s.BagHeight;
                }
            }

            // Only the owner writes the saddle flag and tells everybody about it.
            if (NView.IsOwner() && NView.GetZDO().GetBool(ZDOVars.s_haveSaddleHash, false) != s.Rideable)
            {
                NView.GetZDO().Set(ZDOVars.s_haveSaddleHash, s.Rideable);
                NView.InvokeRPC(ZNetView.Everybody, "SetSaddle", s.Rideable);
            }

            // The saddle object is only switched when its state differs, so repeated calls do
            // nothing.
            if (_saddleGo != null && _saddleGo.activeSelf != s.Rideable)
            {
                _saddleGo.SetActive(s.Rideable);
            }

            BuildLook(kind, quality);
        }

        private void BuildLook(TackKind kind, int quality)
        {
            // Each call first removes the model, boxes and parts from the previous call, so None
            // leaves nothing behind.
            if (_look != null) Destroy(_look);
            _look = null;
            Boxes.Clear();
            if (_bagsPart != null) Destroy(_bagsPart.gameObject);
            if (_bardingPart != null) Destroy(_bardingPart.gameObject);
            _bagsPart = _bardingPart = null;

            if (kind == TackKind.None)
            {
                return;
            }

            // Headless instances build no model. A failed build is logged, and the hover boxes and
            // parts are still created.
            if (!GUIManagerHeadless())
            {
                try
                {
                    _look = TackModel.BuildOnWolf(Rig, kind, quality);
                }
                catch (Exception e)
                {
                    WolfRidingPlugin.Log.LogWarning("Tack model failed: " + e);
                }
            }

            if (TackRules.IsRideable(kind))
            {
                // Seat box around the saddle, in the same frame as the attach point.
                Boxes.Add(new HoverBox(_saddleGo, Rig.Frame("Spine1", "WolfRiding_Seat"),
                    new Bounds(new Vector3(0f, 1.15f, -0.17f), new Vector3(0.46f, 0.26f, 0.62f))));
            }

            if (TackRules.HasBags(kind))
            {
                _bagsPart = TackPart.Create(this, TackPart.Role.Bags);
                Transform loins = Rig.Frame("Spine", "WolfRiding_Loins");
                // Two bag boxes, mirrored at x = 0.27 and x = -0.27; Kneel takes the one with
                // negative x as the left bag.
                Boxes.Add(new HoverBox(_bagsPart.gameObject, loins,
                    new Bounds(new Vector3(0.27f, 0.87f, -0.45f), new Vector3(0.16f, 0.34f, 0.38f))));
                Boxes.Add(new HoverBox(_bagsPart.gameObject, loins,
                    new Bounds(new Vector3(-0.27f, 0.87f, -0.45f), new Vector3(0.16f, 0.34f, 0.38f))));
            }

            if (TackRules.BardingOf(kind) != Barding.None)
            {
                _bardingPart = TackPart.Create(this, TackPart.Role.Barding);
                // Barding hover box in front of the neck.
                Boxes.Add(new HoverBox(_bardingPart.gameObject, Rig.Frame("Neck", "WolfRiding_Neck"),
                    new Bounds(new Vector3(0f, 1f, 0.42f), new Vector3(0.5f, 0.6f, 0.42f))));
            }
            else if (!TackRules.IsRideable(kind) && kind == TackKind.Saddlebags)
            {
                // Saddlebags that are neither rideable nor barded also get a box over the seat
                // that targets the bags part.
                Boxes.Add(new HoverBox(_bagsPart.gameObject, Rig.Frame("Spine1", "WolfRiding_Seat"),
                    new Bounds(new Vector3(0f, 1.1f, -0.3f), new Vector3(0.4f, 0.2f, 0.5f))));
            }
        }

        /// <summary>
        /// A world point to aim at on the left bag: the centre of its hover box. The wolf's own
        /// position when it wears no bags.
        /// </summary>
        public Vector3 Kneel()
        {
            foreach (HoverBox box in Boxes)
            {
                // Returns the first box that targets the bags part and has a centre with negative
                // x.
                if (_bagsPart != null && box.Target == _bagsPart.gameObject && box.Box.center.x < 0f)
                {
                    return box.Frame.TransformPoint(box.Box.center);
                }
            }

            return transform.position;
        }

        /// <summary>
        /// A world point to aim at on the wolf's left flank, behind the neck box, below the seat box
        /// and ahead of the bag boxes, so it hovers the wolf itself.
        /// </summary>
        public Vector3 Flank()
        {
            // Uses the wolf's root transform and not a rig frame, so the point does not follow the
            // pose of the spine.
            return transform.TransformPoint(new Vector3(-0.2f, 0.8f, 0f));
        }

        private static bool GUIManagerHeadless()
        {
            return GUIManager.IsHeadless();
        }

        /// <summary>
        /// Returns false only when the item is not tack. Every other path returns true, even when
        /// equipping is refused, because the item has been dealt with here.
        /// </summary>
        public bool TryEquip(Humanoid user, ItemDrop.ItemData item)
        {
            TackKind kind = Items.KindOf(item);
            if (kind == TackKind.None)
            {
                return false;
            }

            if (!NView.IsValid())
            {
                // An invalid view does nothing and still returns true.
                return true;
            }

            if (!Character.IsTamed())
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_wild"));
                return true;
            }

            TackKind worn = Kind;
            if (worn != TackKind.None)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_already", Tameable.GetHoverName(), Lang.Name(worn, Quality)));
                return true;
            }

            if (!NView.GetZDO().HasOwner())
            {
                // Claims an unowned wolf so that some client will handle the equip RPC.
                NView.ClaimOwnership();
            }

            // Payload order is kind, quality, crafter name and crafter id; RPC_Equip and
            // RPC_Return read the same order.
            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_crafterName ?? "");
            pkg.Write(item.m_crafterID);
            // The item leaves the inventory before the RPC. If the owner refuses, RPC_Return gives
            // it back.
            user.GetInventory().RemoveItem(item, 1);
            NView.InvokeRPC(Keys.RpcEquip, pkg);
            user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_on", Tameable.GetHoverName(), Lang.Name(kind, item.m_quality)));
            return true;
        }

        private void RPC_Equip(long sender, ZPackage pkg)
        {
            // A client that does not own the wolf sends the unread package back so the sender gets
            // the item again.
            if (!NView.IsOwner())
            {
                NView.InvokeRPC(sender, Keys.RpcReturn, pkg);
                return;
            }

            int kind = pkg.ReadInt();
            int quality = pkg.ReadInt();
            string crafter = pkg.ReadString();
            long crafterId = pkg.ReadLong();

            // Refuses when tack is already worn, when the kind is not a defined TackKind, or when
            // the kind is 0.
            if (Kind != TackKind.None || !Enum.IsDefined(typeof(TackKind), kind) || kind == 0)
            {
                // The reads above moved the package position, so it is rewound before the package
                // is sent back.
                pkg.SetPos(0);
                NView.InvokeRPC(sender, Keys.RpcReturn, pkg);
                return;
            }

            // Max health is read before the ZDO keys change, so ScaleHealth gets both the old and
            // the new maximum.
            float oldMax = Character.GetMaxHealth();
            ZDO zdo = NView.GetZDO();
            zdo.Set(Keys.Kind, kind);
            zdo.Set(Keys.Quality, TackRules.ClampQuality(quality));
            zdo.Set(Keys.CrafterName, crafter);
            zdo.Set(Keys.CrafterId, crafterId);
            Character.SetHealth(TackRules.ScaleHealth(Character.GetHealth(), oldMax, Character.GetMaxHealth()));
            Show(Kind, Quality);
        }

        /// <summary>
        /// Runs on the client that tried to equip and gives the refused item back to its local
        /// player.
        /// </summary>
        private void RPC_Return(long sender, ZPackage pkg)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            TackKind kind = (TackKind)pkg.ReadInt();
            int quality = pkg.ReadInt();
            string crafter = pkg.ReadString();
            long crafterId = pkg.ReadLong();

            GameObject prefab = Items.Prefab(kind);
            if (prefab == null)
            {
                return;
            }

            // When AddItem returns null, the item is dropped one unit above the player instead.
            if (player.GetInventory().AddItem(prefab.name, 1, quality, 0, crafterId, crafter, false, false) == null)
            {
                DropPiece(kind, quality, crafter, crafterId, player.transform.position + Vector3.up, Vector3.zero);
            }

            // Only a wolf seen wearing tack explains the return; an unknown kind or a lost owner has no message.
            if (Kind != TackKind.None)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_already", Tameable.GetHoverName(), Lang.Name(Kind, Quality)));
            }
        }

        /// <summary>
        /// Checks done on the requesting client. RPC_Unequip runs them again on the owner, where
        /// the state may differ.
        /// </summary>
        public void RequestUnequip(Humanoid user)
        {
            if (Kind == TackKind.None)
            {
                return;
            }

            if (Bags != null && TackRules.HasBags(Kind) && Bags.GetInventory().NrOfItems() > 0)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_bags_full"));
                return;
            }

            if (IsRidden)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_ridden"));
                return;
            }

            if (BagsOpen)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_bags_open"));
                return;
            }

            // Sends the user's position so the dropped tack can be pushed toward the user.
            NView.InvokeRPC(Keys.RpcUnequip, user.transform.position);
        }

        /// <summary>
        /// Runs only on the owner. Each refusal is sent back to the sender as a message key.
        /// </summary>
        private void RPC_Unequip(long sender, Vector3 userPoint)
        {
            if (!NView.IsOwner())
            {
                return;
            }

            TackKind kind = Kind;
            if (kind == TackKind.None)
            {
                return;
            }

            if (BagsOpen)
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "wt_msg_bags_open");
                return;
            }

            // Loads the stored bags before counting, so items added by others count, unless the
            // bags are in use.
            ReloadBags();
            if (TackRules.HasBags(kind) && Bags != null && Bags.GetInventory().NrOfItems() > 0)
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "wt_msg_bags_full");
                return;
            }

            if (HasRider())
            {
                NView.InvokeRPC(sender, Keys.RpcMessage, "wt_msg_ridden");
                return;
            }

            int quality = Quality;
            ZDO zdo = NView.GetZDO();
            // Crafter data is read before Clear wipes it.
            string crafter = zdo.GetString(Keys.CrafterName, "");
            long crafterId = zdo.GetLong(Keys.CrafterId, 0L);
            Clear();
            DropPiece(kind, quality, crafter, crafterId, transform.TransformPoint(Tameable.m_dropSaddleOffset), userPoint - transform.position);
            // Key and tack token joined by '|', which RPC_Message splits.
            NView.InvokeRPC(sender, Keys.RpcMessage, "wt_msg_off|" + Lang.Token(kind));
        }

        private void RPC_Message(long sender, string text)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }

            // "wt_msg_off|X" becomes T("wt_msg_off", L("$X")); a text without '|' is a plain key.
            string[] parts = text.Split('|');
            player.Message(MessageHud.MessageType.Center,
                parts.Length > 1 ? Lang.T(parts[0], Lang.L("$" + parts[1])) : Lang.T(parts[0]));
        }

        /// <summary>
        /// Resets all four ZDO keys, rescales health against the new maximum and shows no tack.
        /// </summary>
        private void Clear()
        {
            float oldMax = Character.GetMaxHealth();
            ZDO zdo = NView.GetZDO();
            zdo.Set(Keys.Kind, 0);
            zdo.Set(Keys.Quality, 1);
            zdo.Set(Keys.CrafterName, "");
            zdo.Set(Keys.CrafterId, 0L);
            Character.SetHealth(TackRules.ScaleHealth(Character.GetHealth(), oldMax, Character.GetMaxHealth()));
            Show(TackKind.None, 1);
        }

        /// <summary>
        /// Spawns a tack item with the given quality and crafter, or returns null when the kind has
        /// no prefab.
        /// </summary>
        internal static ItemDrop DropPiece(TackKind kind, int quality, string crafter, long crafterId, Vector3 at, Vector3 toward)
        {
            GameObject prefab = Items.Prefab(kind);
            if (prefab == null)
            {
                return null;
            }

            GameObject go = Instantiate(prefab, at, Quaternion.identity);
            ItemDrop drop = go.GetComponent<ItemDrop>();
            drop.m_itemData.m_quality = TackRules.ClampQuality(quality);
            drop.m_itemData.m_crafterName = crafter ?? "";
            drop.m_itemData.m_crafterID = crafterId;
            // Saves after the item data is set, so the spawned drop keeps the quality and crafter.
            drop.Save();

            Rigidbody body = go.GetComponent<Rigidbody>();
            if (body != null)
            {
                Vector3 push = Vector3.up;
                // Only the horizontal direction counts. Toward (3, 1, 4) becomes (0.6, 0, 0.8),
                // giving push (0.6, 1, 0.8) × 4 = (2.4, 4, 3.2).
                toward.y = 0f;
                // A near-zero direction leaves a straight upward toss.
                if (toward.magnitude > 0.1f)
                {
                    push += toward.normalized;
                }
                body.AddForce(push * 4f, ForceMode.VelocityChange);
            }

            return drop;
        }

        private void OnDeath()
        {
            try
            {
                // Only the owner drops anything, so each death produces one set of drops.
                if (!NView.IsValid() || !NView.IsOwner())
                {
                    return;
                }

                TackKind kind = Kind;
                ZDO zdo = NView.GetZDO();
                if (kind != TackKind.None)
                {
                    DropPiece(kind, Quality, zdo.GetString(Keys.CrafterName, ""), zdo.GetLong(Keys.CrafterId, 0L),
                        transform.TransformPoint(Tameable.m_dropSaddleOffset), Vector3.zero);
                }

                // Refreshes the bags from the stored state before their items are spilled.
                ReloadBags();
                if (Bags != null && Bags.GetInventory().NrOfItems() > 0)
                {
                    foreach (ItemDrop.ItemData item in Bags.GetInventory().GetAllItems())
                    {
                        // Each item lands within 0.3 units of a point 0.6 above the wolf, with a
                        // random yaw.
                        ItemDrop.DropItem(item, 0,
                            transform.position + Vector3.up * 0.6f + UnityEngine.Random.insideUnitSphere * 0.3f,
                            Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f));
                    }
                    Bags.GetInventory().RemoveAll();
                }

                // Marks the tack as removed. Only the kind key is reset here.
                zdo.Set(Keys.Kind, 0);
            }
            catch (Exception e)
            {
                // Errors here are logged with the message only.
                WolfRidingPlugin.Log.LogWarning("Dropping tack on death failed: " + e.Message);
            }
        }

        /// <summary>
        /// Starts a bite from the rider's input on the owner. Stamina comes from the saddle and is
        /// spent only after StartAttack succeeds, and a failed check returns false.
        /// </summary>
        public bool Bite(bool heavy, Vector3 lookDir)
        {
            if (Humanoid == null || !NView.IsOwner() || Character.IsDead())
            {
                return false;
            }

            if (Character.InAttack() || Character.IsStaggering())
            {
                return false;
            }

            float cost = heavy ? Cfg.HeavyBiteStamina.Value : Cfg.BiteStamina.Value;
            if (Saddle.GetStamina() < cost)
            {
                Tired();
                return false;
            }

            // Heavy bites use default item 2; light bites alternate between items 0 and 1.
            ItemDrop.ItemData weapon = Weapon(heavy ? 2 : _biteAlt);
            if (weapon == null)
            {
                return false;
            }

            // The look direction is flattened, and the wolf turns to it only when something
            // meaningful is left.
            lookDir.y = 0f;
            if (lookDir.sqrMagnitude > 0.01f)
            {
                lookDir.Normalize();
                Character.SetLookDir(lookDir, 0f);
                transform.rotation = Quaternion.LookRotation(lookDir);
            }

            if (Humanoid.GetCurrentWeapon() != weapon)
            {
                Humanoid.EquipItem(weapon, false);
            }

            if (!Humanoid.StartAttack(null, false))
            {
                return false;
            }

            Saddle.UseStamina(cost);
            if (heavy)
            {
                m_heavyStart = Time.time;
                // The heavy window lasts 1.5 s, or ends sooner when Update finds the attack over.
                m_heavyUntil = Time.time + 1.5f;
            }
            else
            {
                // A light bite closes any heavy window and flips the alternation.
                m_heavyUntil = 0f;
                _biteAlt = 1 - _biteAlt;
            }

            return true;
        }

        private ItemDrop.ItemData Weapon(int index)
        {
            Inventory inventory = Humanoid.GetInventory();
            if (inventory == null || Humanoid.m_defaultItems == null || Humanoid.m_defaultItems.Length == 0)
            {
                return null;
            }

            // The index is clamped to the default item list. With only two default items, a heavy
            // bite's index 2 becomes 1.
            index = Mathf.Clamp(index, 0, Humanoid.m_defaultItems.Length - 1);
            GameObject prefab = Humanoid.m_defaultItems[index];
            if (prefab == null)
            {
                return null;
            }

            string name = prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            // Returns the first inventory item whose shared name matches the default prefab's
            // name, or null when none does.
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_shared != null && item.m_shared.m_name == name)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Jumps with leap forces that are set only for this call. Stamina is spent only when the
        /// jump actually lifted the wolf.
        /// </summary>
        public bool Leap()
        {
            if (!NView.IsOwner() || Character.IsDead() || !Character.IsOnGround() || Character.InAttack())
            {
                return false;
            }

            float cost = Cfg.LeapStamina.Value;
            if (Saddle.GetStamina() < cost)
            {
                Tired();
                return false;
            }

            float ownForward = Character.m_jumpForceForward;
            float ownUp = Character.m_jumpForce;
            float speed = Character.GetVelocity().magnitude;
            float scale = TackRules.LeapScale(Rig.Size);
            float up = IsWolfborn ? Cfg.WolfbornLeapUp.Value : 1f;
            float ahead = IsWolfborn ? Cfg.WolfbornLeapAhead.Value : 1f;

            // The speed factor is 0.35 when standing, 0.85 at 3 m/s and reaches 1 at 3.9 m/s.
            Character.m_jumpForceForward = Cfg.LeapForward.Value * ahead * scale * Mathf.Clamp01(0.35f + speed / 6f);
            Character.m_jumpForce = Cfg.LeapUp.Value * up * scale;
            Vector3 before = Character.GetVelocity();
            // The wolf's own jump forces are restored right after the call, so normal jumps are
            // unchanged.
            Character.Jump(true);
            Character.m_jumpForceForward = ownForward;
            Character.m_jumpForce = ownUp;

            // Counts as a leap only when vertical speed rose by more than 0.5, which covers a Jump
            // call that did nothing.
            bool leapt = Character.GetVelocity().y > before.y + 0.5f;
            if (leapt)
            {
                Saddle.UseStamina(cost);
            }

            // Air control is saved only when nothing is already held, so the wolf's original value
            // is never overwritten by the leap value.
            if (leapt && IsWolfborn && _ownAirControl < 0f)
            {
                _ownAirControl = Character.m_airControl;
                Character.m_airControl = WolfbornAirControl;
                _leapAt = Time.time;
            }

            return leapt;
        }

        /// <summary>
        /// Shows the local player the tired message with the wolf's name.
        /// </summary>
        private void Tired()
        {
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                player.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_tired", Tameable.GetHoverName()));
            }
        }
    }
}
