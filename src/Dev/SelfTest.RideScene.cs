/*
 * Runs a scripted riding test as a coroutine: it builds a scene, tames a wolf, equips a quality-2
 * saddle, mounts it, then drives the wolf through walk, run, reverse, leap, bite, lunge and
 * stand-still phases by sending Ride inputs on every physics step. Each phase records positions,
 * stamina or hits and passes a condition with a message to Check, and summary lines go to _report
 * before Flush. Hits is cleared before each attack phase so that only that phase's damage is
 * counted. Safe wraps a coroutine so that an exception thrown while stepping it is reported as a
 * failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using Jotunn.Managers;
using WolfRiding.Core;

namespace WolfRiding.Dev
{
    public partial class SelfTest : MonoBehaviour
    {
        private IEnumerator RideScene()
        {
            var p = Player.m_localPlayer;
            yield return StartCoroutine(Scene(p));
            HookDamage();

            var wolf = TameWolf(_spot, 0f, "Wolf");
            yield return new WaitForSecondsRealtime(1f);
            // The saddle is equipped one second after taming, and the check that follows expects a
            // quality-2 saddle to give the mount 150 maximum stamina.
            wolf.TryEquip(p, GiveTack(p, TackKind.Saddle, 2));
            yield return new WaitForSecondsRealtime(1f);
            Check(Mathf.Approximately(wolf.Saddle.GetMaxStamina(), 150f), $"saddle q2 mount stamina (must be 150) = {wolf.Saddle.GetMaxStamina()}");

            var pc = p.GetComponent<PlayerController>();
            if (pc != null)
            {
                // Disabling the PlayerController keeps live input out of the way of the scripted
                // Ride calls; it is turned back on after dismounting.
                pc.enabled = false;
            }
            yield return StartCoroutine(Mount(p, wolf));
            Check(p.IsRiding() && p.GetDoodadController() is Sadle, "mounted the wolf with E on the saddle");
            Check(wolf.NView.IsOwner(), "the rider owns the wolf while riding");

            // walk
            p.SetLookDir(wolf.transform.forward, 0f);
            var start = wolf.transform.position;
            var t1 = Time.time;
            // Each movement loop sends one Ride input per fixed update for 3 s of game time.
            // DistanceXZ measures horizontal travel only, so height changes on slopes do not count
            // toward walk or run distance.
            while (Time.time - t1 < 3f)
            {
                Ride(p, Vector3.forward, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            float walk = Utils.DistanceXZ(start, wolf.transform.position);
            float staminaAfterWalk = wolf.Saddle.GetStamina();

            // run
            start = wolf.transform.position;
            var t2 = Time.time;
            while (Time.time - t2 < 3f)
            {
                Ride(p, Vector3.forward, true, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            float run = Utils.DistanceXZ(start, wolf.transform.position);
            float staminaAfterRun = wolf.Saddle.GetStamina();
            _report.Add($"ride: walked {walk:0.0} m, ran {run:0.0} m in 3 s each, stamina {staminaAfterWalk:0.0} → {staminaAfterRun:0.0}");
            Check(walk > 6f, $"the wolf walks under the rider (must be > 6 m in 3 s) = {walk:0.0}");
            // Running must cover 30 % more ground than walking: with a walk of 8.0 m, the run must
            // be more than 10.4 m.
            Check(run > walk * 1.3f, $"running is faster than walking ({run:0.0} vs {walk:0.0})");
            Check(staminaAfterRun < staminaAfterWalk - 1.5f, $"running uses mount stamina ({staminaAfterWalk:0.0} → {staminaAfterRun:0.0})");
            Check(p.IsRiding(), "still riding after running");

            // reverse
            var t3 = Time.time;
            while (Time.time - t3 < 1.5f)
            {
                Ride(p, Vector3.back, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }

            // leap
            wolf.Saddle.SetStamina(wolf.Saddle.GetMaxStamina());
            var stamina0 = wolf.Saddle.GetStamina();
            var lift0 = wolf.transform.position.y;
            // The leap flag is sent for one step only. Neutral input follows while the highest y
            // position is tracked for 1.2 s.
            Ride(p, Vector3.zero, false, false, false, true);
            float peak = lift0;
            var t4 = Time.time;
            while (Time.time - t4 < 1.2f)
            {
                peak = Mathf.Max(peak, wolf.transform.position.y);
                Ride(p, Vector3.zero, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            // Lift is the peak minus the starting height: starting at 10.0 and peaking at 11.1
            // gives 1.1 m, which passes.
            Check(peak - lift0 > 0.5f && peak - lift0 < 1.8f, $"leap lifts the wolf about a metre (must be 0.5–1.8 m) = {peak - lift0:0.00}");
            // The drop in stamina must be within 3 of LeapStamina: with a cost of 20, going from
            // 150 to 131 passes and going from 150 to 125 fails.
            Check(Mathf.Abs(stamina0 - wolf.Saddle.GetStamina() - Cfg.LeapStamina.Value) < 3f, $"leap costs {Cfg.LeapStamina.Value} stamina ({stamina0:0.0} → {wolf.Saddle.GetStamina():0.0})");
            Check(p.IsRiding(), "jump leaps instead of throwing the rider off");
            yield return new WaitForSecondsRealtime(1f);

            // boars to bite, in front of the wolf
            var boars = new List<Character>();
            foreach (var side in new[] { -0.3f, 0.3f })
            {
                // Two boars are placed 1.6 m ahead, 0.3 m to each side and 0.1 m above the ground.
                // Their 5000 health keeps them alive through every bite and measurement.
                var pos = wolf.transform.position + wolf.transform.forward * 1.6f + wolf.transform.right * side;
                pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.1f;
                var spawned = Instantiate(ZNetScene.instance.GetPrefab("Boar"), pos, Quaternion.identity).GetComponent<Character>();
                spawned.SetMaxHealth(5000f);
                spawned.SetHealth(5000f);
                boars.Add(spawned);
            }
            yield return new WaitForSecondsRealtime(0.4f);

            // bite
            Hits.Clear();
            wolf.Saddle.SetStamina(wolf.Saddle.GetMaxStamina());
            var stamina = wolf.Saddle.GetStamina();
            // The bite is checked after a single fixed update, with a tighter stamina tolerance of
            // 0.5.
            Ride(p, Vector3.zero, false, true, false, false);
            yield return new WaitForFixedUpdate();
            Check(wolf.Character.InAttack(), "attack button makes the wolf bite");
            Check(p.IsRiding(), "attacking does not throw the rider off");
            Check(Mathf.Abs(stamina - wolf.Saddle.GetStamina() - Cfg.BiteStamina.Value) < 0.5f, $"bite costs {Cfg.BiteStamina.Value} stamina ({stamina:0.0} → {wolf.Saddle.GetStamina():0.0})");

            // wait for the bite to end
            var t5 = Time.time;
            // Waits until the attack ends, but for no more than 3 s, so an attack that never
            // finishes cannot stall the scene.
            while (wolf.Character.InAttack() && Time.time - t5 < 3f)
            {
                Ride(p, Vector3.zero, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            yield return new WaitForSecondsRealtime(0.5f);
            // Hits on the rider are left out of these counts. Hits is not cleared after the lunge,
            // so the later rider check also sees the lunge and measurement hits.
            var normal = Hits.Where(h => h.victim != p).ToList();
            Hits.Clear();

            Ride(p, Vector3.zero, false, false, true, false);
            yield return new WaitForFixedUpdate();
            Check(wolf.Character.InAttack(), "secondary attack makes the wolf lunge");
            var t6 = Time.time;
            while (wolf.Character.InAttack() && Time.time - t6 < 3f)
            {
                Ride(p, Vector3.zero, false, false, false, false);
                yield return new WaitForFixedUpdate();
            }
            yield return new WaitForSecondsRealtime(0.5f);
            var lunge = Hits.Where(h => h.victim != p).ToList();
            _report.Add($"bites: normal hits [{string.Join(", ", normal.Select(h => h.damage.ToString("0.0")))}], lunge hits [{string.Join(", ", lunge.Select(h => h.damage.ToString("0.0")))}]");
            Check(normal.Count > 0, "the bite hits a boar");
            Check(lunge.Count > 0, "the lunge hits a boar");

            var dummy = boars[0];
            dummy.GetComponent<BaseAI>()?.SetAlerted(true);
            float MeasureBite() => Measure(p, wolf, dummy, false);
            // A zeroed m_heavyUntil measures a plain bite, and one second ahead measures a lunge.
            // The ratio must be 1.5 within 0.01: for example 20 → 30.
            wolf.m_heavyUntil = 0f;
            var a = MeasureBite();
            wolf.m_heavyUntil = Time.time + 1f;
            var b = MeasureBite();
            wolf.m_heavyUntil = 0f;
            Check(a > 0f && Mathf.Abs(b / a - 1.5f) < 0.01f, $"the lunge hits 50 % harder ({a:0.0} → {b:0.0})");
            Check(!Hits.Any(h => h.attacker == wolf.Character && h.victim == p), "the wolf never bites its rider");

            // standing still next to enemies
            var stillPos = wolf.transform.position;
            Hits.Clear();
            float maxMove = 0f;
            var t7 = Time.time;
            while (Time.time - t7 < 3f)
            {
                Ride(p, Vector3.zero, false, false, false, false);
                yield return new WaitForFixedUpdate();
                // Records the wolf's own move input separately from its drift, so being pushed and
                // walking on its own are judged apart.
                maxMove = Mathf.Max(maxMove, wolf.Character.m_moveDir.magnitude);
            }
            var drift = Utils.DistanceXZ(stillPos, wolf.transform.position);
            var bitesTaken = Hits.Count(h => h.victim == p);
            // Own movement must stay under 0.05, and a drift of 1 m or more passes only if the
            // rider took at least one hit.
            Check(maxMove < 0.05f && (drift < 1f || bitesTaken > 0), $"a ridden wolf stays put next to enemies (own move {maxMove:0.00}, drift {drift:0.00} m, hits taken {bitesTaken})");

            foreach (var boar in boars)
            {
                // Boars that are already destroyed compare equal to null under Unity's overloaded
                // equality and are skipped.
                if (boar != null)
                {
                    boar.m_nview.Destroy();
                }
            }
            p.StopDoodadControl();
            yield return new WaitForSecondsRealtime(0.5f);
            Check(!p.IsRiding() && !p.IsAttached(), "dismounted");
            if (pc != null)
            {
                pc.enabled = true;
            }

            // Better Riding's own mount attack is skipped
            var betterRiding = AccessTools.TypeByName("BetterRiding.Behaviour.MountAttackController");
            // Better Riding is optional. When its type is found, the check requires a Harmony
            // prefix owned by this plugin's GUID on its Update method.
            if (betterRiding != null)
            {
                var info = Harmony.GetPatchInfo(AccessTools.Method(betterRiding, "Update"));
                Check(info != null && info.Prefixes.Any(x => x.owner == WolfRidingPlugin.PluginGuid), "Better Riding's mount attack is skipped on wolves");
            }
            else
            {
                _report.Add("Better Riding not loaded");
            }

            Flush();
        }

        private IEnumerator Safe(IEnumerator inner)
        {
            // MoveNext and Current are read inside the try and the value is yielded outside it,
            // because C# does not allow yield return inside a try that has a catch. An exception
            // is written in full to _report, counted in _fail, and ends the wrapped coroutine.
            while (true)
            {
                object current;
                try
                {
                    if (!inner.MoveNext())
                    {
                        yield break;
                    }
                    current = inner.Current;
                }
                catch (Exception e)
                {
                    _report.Add("step failed: " + e);
                    _fail++;
                    yield break;
                }
                yield return current;
            }
        }
    }
}
