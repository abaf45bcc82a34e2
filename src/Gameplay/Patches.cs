/*
 * Hooks the game's taming, saddle, damage, movement, hover and camera code with Harmony so a tamed
 * creature carrying a WolfGear component can wear tack, be ridden and fight with its rider. Most
 * patches first look up WolfGear on the instance, or through WolfGear.Of on the saddle, and leave
 * the original untouched when none is found, so other creatures keep vanilla behaviour. Barding
 * armour is handed from the RPC_Damage prefix to the ApplyResistance postfix through one static
 * field. Three camera patches share the per-frame eye point cached by RiderEye.
 * PatchSoftDependencies hooks two other mods by name, and only when their types can be found.
 */
using System;
using HarmonyLib;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Visual;

namespace WolfRiding.Gameplay
{
    public static class Patches
    {
        /// <summary>
        /// Targets are found by name at runtime, so a mod that is not installed is skipped instead
        /// of being needed at build time.
        /// </summary>
        public static void PatchSoftDependencies(Harmony harmony)
        {
            TryPatch(harmony, "BetterRiding.Behaviour.MountAttackController", "Update",
                    "SkipBetterRidingOnWolves", prefix: true);

            TryPatch(harmony, "Wolfborn.WolfbornCompanion", "ApplyVisuals",
                    "AfterWolfbornTint", prefix: false);
        }

        /// <summary>
        /// If the type or method cannot be found it returns quietly without logging. Any exception
        /// from resolving or patching is caught and logged as a warning, so startup goes on. The
        /// patch method is found on this class by its name string.
        /// </summary>
        private static void TryPatch(Harmony harmony, string typeName, string method,
                                     string patch, bool prefix)
        {
            try
            {
                var type = AccessTools.TypeByName(typeName);
                var target = type != null ? AccessTools.Method(type, method) : null;
                if (target == null) return;
                var mine = new HarmonyMethod(typeof(Patches), patch);
                if (prefix) harmony.Patch(target, prefix: mine);
                else harmony.Patch(target, postfix: mine);
                WolfRidingPlugin.Log.LogInfo($"Compatibility: patched {typeName}.{method}");
            }
            catch (Exception e)
            {
                WolfRidingPlugin.Log.LogWarning($"Compatibility patch for {typeName}.{method} failed: {e.Message}");
            }
        }

        /// <summary>
        /// Returning false skips the other mod's Update while the local player sits on a geared
        /// wolf's saddle, whose attacks go through RiderControls instead. Every other case runs the
        /// original.
        /// </summary>
        private static bool SkipBetterRidingOnWolves()
        {
            var player = Player.m_localPlayer;
            if (player != null && player.GetDoodadController() is Sadle saddle)
                return WolfGear.Of(saddle) == null;
            return true;
        }

        /// <summary>
        /// Runs after the other mod's visual step and clears the material property blocks on every
        /// tack part under the companion, inactive ones included, so any per-renderer colours set
        /// there are removed from the tack.
        /// </summary>
        private static void AfterWolfbornTint(MonoBehaviour __instance)
        {
            if (__instance == null) return;
            foreach (var parts in __instance.GetComponentsInChildren<LookParts>(true))
                parts.ClearTints();
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Awake))]
        private static class FitWolves
        {
            /// <summary>
            /// Runs before Awake, so Attach sees each tameable as it starts. Later patches get null
            /// gear on tameables that Attach leaves without one.
            /// </summary>
            private static void Prefix(Tameable __instance) => WolfGear.Attach(__instance);
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.UseItem))]
        private static class UseTackOnWolf
        {
            /// <summary>
            /// Items that are not tack fall through to vanilla UseItem. Tack offered to a tameable
            /// without WolfGear is refused with a centre message, but it is still reported as used
            /// and vanilla is skipped. Otherwise TryEquip's answer becomes the result.
            /// </summary>
            private static bool Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                var gear = __instance.GetComponent<WolfGear>();
                if (Items.KindOf(item) == TackKind.None) return true;

                if (gear == null)
                {
                    user.Message(MessageHud.MessageType.Center, Lang.T("wt_msg_notwolf", Lang.L(item.m_shared.m_name)));
                    __result = true;
                    return false;
                }
                __result = gear.TryEquip(user, item);
                return false;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.UseItem))]
        private static class UseTackOnSaddle
        {
            /// <summary>
            /// Steps in only when vanilla saddle handling did not use the item. It lets TryEquip
            /// take tack that is offered to a geared wolf's saddle.
            /// </summary>
            private static void Postfix(Sadle __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
            {
                if (__result) return;
                var gear = WolfGear.Of(__instance);
                if (gear != null) __result = gear.TryEquip(user, item);
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.Interact))]
        private static class SaddleTakeOff
        {
            /// <summary>
            /// Takes over only a fresh alt press, not a held repeat, on a geared wolf's saddle
            /// within use distance. It asks the gear to unequip and reports the interaction as
            /// handled. A plain use still runs vanilla mounting.
            /// </summary>
            private static bool Prefix(Sadle __instance, Humanoid character, bool repeat, bool alt, ref bool __result)
            {
                if (!alt || repeat) return true;
                var gear = WolfGear.Of(__instance);
                if (gear == null) return true;
                if (!__instance.InUseDistance(character)) return true;
                gear.RequestUnequip(character);
                __result = true;
                return false;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.RPC_RequestControl))]
        private static class MountOnlyWhenFree
        {
            /// <summary>
            /// Only the owner of the saddle's network view decides. Mounting goes on to vanilla
            /// when the bags are shut and the kind is rideable. Otherwise the requester gets a
            /// false control response and the original never grants control.
            /// </summary>
            private static bool Prefix(Sadle __instance, long sender)
            {
                if (!__instance.m_nview.IsOwner()) return true;
                var gear = WolfGear.Of(__instance);
                if (gear == null) return true;
                if (!gear.BagsOpen && TackRules.IsRideable(gear.Kind)) return true;
                __instance.m_nview.InvokeRPC(sender, "RequestRespons", false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.RPC_RequestOpen))]
        private static class BagsShutWhileRidden
        {
            /// <summary>
            /// Guards only the gear's own bag container, and only on the owner. Opening goes ahead
            /// when the kind has bags and nobody is riding; otherwise the requester gets a false
            /// open response. Together with MountOnlyWhenFree this means open bags block mounting
            /// and a rider blocks the bags.
            /// </summary>
            private static bool Prefix(Container __instance, long uid)
            {
                var gear = __instance.GetComponentInParent<WolfGear>();
                if (gear == null || gear.Bags != __instance || !gear.NView.IsOwner()) return true;
                if (TackRules.HasBags(gear.Kind) && !gear.HasRider()) return true;
                gear.NView.InvokeRPC(uid, "RPC_OpenResponse", false);
                return false;
            }
        }

        [HarmonyPatch(typeof(Tameable), "DropSaddle")]
        private static class NoVanillaSaddleDrop
        {
            /// <summary>
            /// For geared wolves the vanilla DropSaddle is skipped and reports false; tack comes
            /// off through RequestUnequip instead.
            /// </summary>
            private static bool Prefix(Tameable __instance, ref bool __result)
            {
                if (__instance.GetComponent<WolfGear>() == null) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Sadle), nameof(Sadle.GetHoverText))]
        private static class SaddleHover
        {
            /// <summary>
            /// Replaces the saddle text only for a geared wolf within use distance of the local
            /// player. The take-off keys shown follow the gamepad layout in non-classic input mode
            /// and the keyboard alt key otherwise. The $KEY_ and $ tokens are resolved by the final
            /// Localize call.
            /// </summary>
            private static void Postfix(Sadle __instance, ref string __result)
            {
                var gear = WolfGear.Of(__instance);
                if (gear == null || Player.m_localPlayer == null
                                 || !__instance.InUseDistance(Player.m_localPlayer)) return;
                var kind = gear.Kind;

                string keys = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? "$KEY_AltKeys + $KEY_Use"
                    : "$KEY_AltPlace + $KEY_Use";

                string text = $"{gear.Tameable.GetHoverName()} – {Lang.Name(kind, gear.Quality)}"
                              + $"\n[<color=yellow><b>$KEY_Use</b></color>] {Lang.T("wt_ride")}"
                              + $"\n[<color=yellow><b>{keys}</b></color>] "
                              + Lang.T("wt_takeoff", Lang.L("$" + Lang.Token(kind)));

                __result = Localization.instance.Localize(text);
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.GetHoverText))]
        private static class WolfHover
        {
            /// <summary>
            /// Inserts the worn-tack line after the first line of the vanilla text, so "Wolf" then
            /// "[E] Pet" becomes "Wolf", then "Wears …", then "[E] Pet". A single-line text gets
            /// the line added at the end. Empty text or no tack leaves the result untouched.
            /// </summary>
            private static void Postfix(Tameable __instance, ref string __result)
            {
                var gear = __instance.GetComponent<WolfGear>();
                if (gear == null || gear.Kind == TackKind.None || string.IsNullOrEmpty(__result)) return;
                int nl = __result.IndexOf('\n');
                string line = "\n" + Lang.T("wt_wears", Lang.Name(gear.Kind, gear.Quality));
                __result = nl < 0 ? __result + line : __result.Insert(nl, line);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.FindHoverObject))]
        private static class HoverTack
        {
            /// <summary>
            /// When the hovered object belongs to a geared wolf, casts the camera's forward ray
            /// through each tack box. The hover switches to the target of the nearest hit. Negative
            /// distances count as misses, and with no hit the vanilla hover stays.
            /// </summary>
            private static void Postfix(ref GameObject hover)
            {
                if (hover == null || GameCamera.instance == null) return;
                var gear = hover.GetComponentInParent<WolfGear>();
                if (gear == null || gear.Boxes.Count == 0) return;

                var ray = new Ray(GameCamera.instance.transform.position,
                                  GameCamera.instance.transform.forward);
                float best = float.MaxValue;
                GameObject target = null;
                foreach (var box in gear.Boxes)
                {
                    float d = box.Hit(ray);
                    if (d >= 0f && d < best) { best = d; target = box.Target; }
                }
                if (target != null) hover = target;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class BardingArmour
        {
            /// <summary>
            /// Armour of the creature whose damage RPC is running, handed to ArmourAfterResistance;
            /// zero means there is none to apply.
            /// </summary>
            internal static float _armourNow;

            /// <summary>
            /// Cleared first so a value left from another hit cannot leak into this one. It is set
            /// only for owned, non-player creatures that carry gear.
            /// </summary>
            private static void Prefix(Character __instance)
            {
                _armourNow = 0f;
                if (__instance.m_nview == null || !__instance.m_nview.IsOwner() || __instance.IsPlayer()) return;
                if (__instance.GetComponent<WolfGear>() is WolfGear gear)
                    _armourNow = gear.Stats.Armor;
            }

            /// <summary>
            /// Harmony finalizers run after the method even when it throws, so the field is cleared
            /// once RPC_Damage ends, whether or not resistance was applied.
            /// </summary>
            internal static void Finalizer() => _armourNow = 0f;
        }

        [HarmonyPatch(typeof(HitData), nameof(HitData.ApplyResistance))]
        private static class ArmourAfterResistance
        {
            /// <summary>
            /// Depends on ApplyResistance being called inside RPC_Damage after the prefix above.
            /// Armour is applied after resistances, and the field is zeroed so a second
            /// ApplyResistance in the same hit cannot apply it twice.
            /// </summary>
            private static void Postfix(HitData __instance)
            {
                if (BardingArmour._armourNow <= 0f) return;
                __instance.ApplyArmor(BardingArmour._armourNow);
                BardingArmour._armourNow = 0f;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class HeavyBite
        {
            /// <summary>
            /// Before the damage lands, a hit whose attacker has gear with HeavyBiteActive has its
            /// damage scaled by 1.5, so 20 becomes 30. Null hits and null attackers are ignored.
            /// </summary>
            private static void Prefix(HitData hit)
            {
                var attacker = hit?.GetAttacker();
                if (attacker == null) return;
                var gear = attacker.GetComponent<WolfGear>();
                if (gear != null && gear.HeavyBiteActive) hit.m_damage.Modify(1.5f);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetMaxHealth))]
        private static class BardingHealth
        {
            /// <summary>
            /// Low priority makes this postfix run after normal-priority ones, so the bonus
            /// multiplies their result; a bonus of 0.25 turns 200 max health into 250. Players and
            /// bonuses of zero or less are left alone.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Character __instance, ref float __result)
            {
                if (__instance.IsPlayer()) return;
                if (__instance.GetComponent<WolfGear>() is not WolfGear gear) return;
                float bonus = gear.Stats.HealthBonus;
                if (bonus > 0f) __result *= 1f + bonus;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetDamageModifiers))]
        private static class FlametalKeepsEmbersOff
        {
            /// <summary>
            /// Fire is raised to Resistant only when it was Normal, Weak or VeryWeak; stronger
            /// modifiers such as Immune are kept. Players and gear without FireResistant are
            /// skipped.
            /// </summary>
            private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
            {
                if (__instance.IsPlayer()) return;
                var gear = __instance.GetComponent<WolfGear>();
                if (gear == null || !gear.Stats.FireResistant) return;
                if (__result.m_fire == HitData.DamageModifier.Normal ||
                    __result.m_fire == HitData.DamageModifier.Weak   ||
                    __result.m_fire == HitData.DamageModifier.VeryWeak)
                    __result.m_fire = HitData.DamageModifier.Resistant;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ApplyStatusEffectSpeedMods))]
        private static class HeavyPlatesSlow
        {
            /// <summary>
            /// For non-player creatures with gear, the final status-effect speed is multiplied by
            /// one plus SpeedModifier, so -0.15 leaves 85% speed. A modifier of zero skips the
            /// multiply.
            /// </summary>
            private static void Postfix(SEMan __instance, ref float speed)
            {
                var character = __instance.m_character;
                if (character == null || character.IsPlayer()) return;
                var gear = character.GetComponent<WolfGear>();
                if (gear == null) return;
                float mod = gear.Stats.SpeedModifier;
                if (mod != 0f) speed *= 1f + mod;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class RiderControls
        {
            /// <summary>
            /// First priority means later SetControls prefixes already see the cleared inputs. It
            /// only affects the local player on a geared wolf's saddle. Jump triggers Leap; primary
            /// attack calls Bite(false), and secondary calls Bite(true) only when primary is not
            /// pressed, both aimed along the look direction. Then every attack, jump and dodge
            /// input is zeroed, so the rider's own actions never fire.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance,
                                       ref bool attack, ref bool attackHold,
                                       ref bool secondaryAttack, ref bool secondaryAttackHold,
                                       ref bool jump, ref bool dodge)
            {
                if (__instance != Player.m_localPlayer) return;
                if (__instance.GetDoodadController() is not Sadle saddle) return;
                var gear = WolfGear.Of(saddle);
                if (gear == null) return;

                var dir = __instance.GetLookDir();

                if (jump) gear.Leap();
                if (attack) gear.Bite(false, dir);
                else if (secondaryAttack) gear.Bite(true, dir);

                attack = attackHold = secondaryAttack = secondaryAttackHold = jump = dodge = false;
            }
        }

        [HarmonyPatch(typeof(Sadle), "UpdateRiding")]
        private static class MountObeys
        {
            /// <summary>
            /// Walk mode is set on the creature every update. It is on only while a valid user
            /// rides a tamed mount at Speed.Walk. If vanilla already handled riding, nobody rides,
            /// or the config lets the mount fight alone, nothing more happens. Otherwise the AI
            /// stops moving unless it is mid-attack, and the update is reported as handled.
            /// </summary>
            private static void Postfix(Sadle __instance, ref bool __result)
            {
                var gear = WolfGear.Of(__instance);
                if (gear == null || gear.AI == null) return;

                bool active = __instance.isActiveAndEnabled && __instance.HaveValidUser()
                              && gear.Character.IsTamed();

                gear.Character.SetWalk(active && __instance.m_speed == Sadle.Speed.Walk);

                if (__result || !active || Cfg.MountFightsOnItsOwn.Value) return;

                if (!gear.Character.InAttack()) gear.AI.StopMoving();
                __result = true;
            }
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
        private static class SnapRiderBeforeCamera
        {
            /// <summary>
            /// Before the camera updates, the local rider on a geared wolf is placed exactly on the
            /// seat transform and eye rotation is refreshed, so the camera reads this frame's seat
            /// pose.
            /// </summary>
            private static void Prefix()
            {
                var player = Player.m_localPlayer;
                if (player == null || !player.IsAttached()
                    || player.GetDoodadController() is not Sadle saddle
                    || WolfGear.Of(saddle) == null) return;
                var seat = saddle.m_attachPoint;
                if (seat == null || player.GetAttachPoint() != seat) return;
                player.transform.SetPositionAndRotation(seat.position, seat.rotation);
                player.UpdateEyeRotation();
            }
        }

        internal static class RiderEye
        {
            /// <summary>
            /// Returns the smoothed eye point for the local player riding a geared wolf. Otherwise
            /// it returns false and forgets the seat. The result is cached per frame and seat
            /// because three camera patches call it each frame, and a second pass would advance the
            /// easing again.
            /// </summary>
            public static bool Point(Player player, out Vector3 point)
            {
                point = Vector3.zero;
                var gear = player != null && player == Player.m_localPlayer
                           && player.IsAttached()
                           && player.GetDoodadController() is Sadle saddle
                    ? WolfGear.Of(saddle) : null;
                var seat = gear != null ? player.GetAttachPoint() : null;
                if (seat == null)
                {
                    _seat = null;
                    return false;
                }
                if (_frame == Time.frameCount && _seat == seat)
                {
                    point = _point;
                    return true;
                }

                // For one second after a new seat, the head's offset from the player is sampled
                // every frame; after that it stays frozen in _head, so later head movement does
                // not move the eye.
                var local = player.transform.InverseTransformPoint(player.GetHeadPoint());
                var mount = gear.transform;
                bool fresh = seat != _seat;
                if (fresh) { _seat = seat; _since = Time.time; }
                if (Time.time - _since < 1f) _head = local;
                // The frozen head point is turned into mount space and eased there. With dt 0.016
                // s the blend factor 1 - exp(-0.016/0.3) is about 0.052 per frame, and the factor
                // scales with dt so the easing speed does not depend on frame rate.
                var anchor = mount.InverseTransformPoint(player.transform.TransformPoint(_head));
                _eased = fresh ? anchor
                    : Vector3.Lerp(_eased, anchor, 1f - Mathf.Exp(-Time.deltaTime / EaseSeconds));
                _point = mount.TransformPoint(_eased) + Vector3.up * EyeGap;

                float smooth = GameCamera.instance != null
                    ? GameCamera.instance.m_smoothness : 0.1f;
                // A new seat, or a jump of more than 5 m, snaps the smoothing and zeroes its
                // velocity. Otherwise SmoothDamp follows using the camera's own smoothness (0.1 if
                // there is no camera), with a speed cap too high to limit it.
                if (fresh || Vector3.Distance(_smooth, _point) > 5f)
                {
                    _smooth = _point;
                    _smoothVel = Vector3.zero;
                }
                else _smooth = Vector3.SmoothDamp(_smooth, _point, ref _smoothVel, smooth, MaxSpeed, Time.deltaTime);
                _point = _smooth;
                _frame = Time.frameCount;
                point = _point;
                return true;
            }

            /// <summary>
            /// -1 never matches a real frame count, so the first call always computes.
            /// </summary>
            private static int _frame = -1;
            /// <summary>
            /// Seat that the cache and easing belong to; it is null after any call that finds no
            /// geared seat.
            /// </summary>
            private static Transform _seat;
            private static Vector3 _head;
            private static Vector3 _eased;
            private const float EaseSeconds = 0.3f;
            private const float EyeGap = 0.3f;
            private const float MaxSpeed = 999f;
            private static Vector3 _point;
            private static Vector3 _smooth;
            private static Vector3 _smoothVel;
            private static float _since;
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
        private static class UprightCameraOnWolf
        {
            /// <summary>
            /// After the camera runs, removes roll by rebuilding its rotation from the forward
            /// vector and world up. Nearly vertical forward vectors are skipped because
            /// LookRotation has no defined roll there.
            /// </summary>
            private static void Postfix(GameCamera __instance)
            {
                if (!RiderEye.Point(Player.m_localPlayer, out _)) return;
                var tf = __instance.transform;
                var forward = tf.forward;
                if (Mathf.Abs(forward.y) < 0.999f)
                    tf.rotation = Quaternion.LookRotation(forward, Vector3.up);
            }
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetCameraBaseOffset))]
        private static class SteadyCameraOnWolf
        {
            /// <summary>
            /// Redirects the camera base offset to the rider eye point, measured from the player's
            /// position; other players and players not riding keep the vanilla offset.
            /// </summary>
            private static bool Prefix(Player player, ref Vector3 __result)
            {
                if (!RiderEye.Point(player, out var point)) return true;
                __result = point - player.transform.position;
                return false;
            }
        }

        [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.GetOffsetedEyePos))]
        private static class EyeOnWolf
        {
            /// <summary>
            /// Builds the eye position from the rider eye point plus the vanilla camera offset,
            /// instead of from the player's own eye.
            /// </summary>
            private static bool Prefix(GameCamera __instance, ref Vector3 __result)
            {
                var player = Player.m_localPlayer;
                if (!RiderEye.Point(player, out var point)) return true;
                __result = point + __instance.GetCameraOffset(player);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "UpdateGroundTilt")]
        private static class GroundTiltOfAGrownWolf
        {
            /// <summary>
            /// Only climbers whose scale differs from 1 by more than 0.01 are affected: their
            /// ground tilt normal is rescaled to unit length, and a near-zero normal is left as it
            /// is.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (Mathf.Abs(__instance.transform.localScale.x - 1f) < 0.01f) return;
                if (!WolfGear.Climbers.Contains(__instance)) return;
                var normal = __instance.m_groundTiltNormal;
                if (normal.sqrMagnitude > 1e-6f) __instance.m_groundTiltNormal = normal.normalized;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateWalking))]
        private static class MountainRunner
        {
            /// <summary>
            /// Climbers that stand on the ground, are not attached and want to move upward faster
            /// than 3 get their body's vertical speed raised to min(wanted, max(3, ClimbSpeed)).
            /// For example, wanted 6, ClimbSpeed 4 and body 1 give 4. A body already moving faster
            /// is never slowed.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (!WolfGear.Climbers.Contains(__instance)) return;
                if (!__instance.IsOnGround() || __instance.m_body == null || __instance.IsAttached()) return;
                float vy = __instance.m_currentVel.y;
                if (vy <= 3f) return;
                var v = __instance.m_body.linearVelocity;
                float climb = Mathf.Min(vy, Mathf.Max(3f, Cfg.ClimbSpeed.Value));
                if (v.y < climb) __instance.m_body.linearVelocity = new Vector3(v.x, climb, v.z);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
        private static class RiderSitsStill
        {
            private static readonly int ForwardSpeed = ZSyncAnimation.GetHash("forward_speed");
            private static readonly int SidewaySpeed = ZSyncAnimation.GetHash("sideway_speed");
            private static readonly int OnGround = ZSyncAnimation.GetHash("onGround");
            /// <summary>
            /// Limit for the forward_speed value that the rider's animator receives.
            /// </summary>
            public const float PosePace = 1f;

            /// <summary>
            /// Overrides the local rider's movement animation on a geared wolf. Forward speed is
            /// the body's speed along its facing, clamped to ±PosePace (a 5 m/s pace reads 1);
            /// sideways speed is zero and the rider always counts as grounded.
            /// </summary>
            private static void Postfix(Character __instance)
            {
                if (__instance is not Player player || player != Player.m_localPlayer
                                                     || !player.IsAttached()) return;
                if (player.GetDoodadController() is not Sadle saddle || WolfGear.Of(saddle) == null) return;

                var anim = player.m_zanim;
                if (anim == null) return;
                float pace = Vector3.Dot(player.m_body.linearVelocity, player.transform.forward);
                anim.SetFloat(ForwardSpeed, Mathf.Clamp(pace, -PosePace, PosePace));
                anim.SetFloat(SidewaySpeed, 0f);
                anim.SetBool(OnGround, true);
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetSlideAngle))]
        private static class SureFooted
        {
            /// <summary>
            /// Raises a climbing creature's slide angle to at least RiddenSlideAngle. Values of 90
            /// or more are kept, and players are skipped.
            /// </summary>
            private static void Postfix(Character __instance, ref float __result)
            {
                if (__result >= 90f || __instance.IsPlayer() || !WolfGear.Climbers.Contains(__instance)) return;
                __result = Mathf.Max(__result, Cfg.RiddenSlideAngle.Value);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.StartDoodadControl))]
        private static class RidingHint
        {
            /// <summary>
            /// Shows a top-left hint when the local player starts controlling a geared wolf's
            /// saddle and hints are enabled in the config.
            /// </summary>
            private static void Postfix(Player __instance, IDoodadController shipControl)
            {
                if (__instance != Player.m_localPlayer || !Cfg.ShowHints.Value) return;
                if (shipControl is not Sadle saddle || WolfGear.Of(saddle) == null) return;
                MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft,
                    Localization.instance.Localize(Lang.T("wt_hint")));
            }
        }
    }
}
