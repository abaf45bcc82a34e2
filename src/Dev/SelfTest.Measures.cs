using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Gameplay;

namespace WolfRiding.Dev;

/// <summary>
/// Everything the mod does, driven through its own functions and judged against what is really there.
/// </summary>
public partial class SelfTest : MonoBehaviour
{
  private readonly List<string> _report = new();
  private static readonly List<(Character victim, Character attacker, float damage)> Hits = new();
  private float _footJolt = 3f, _footTurn = 0.1f;

  /// <summary>The space of the character's visual mesh: the LevelEffects transform if there is one, else "Visual",
  ///     else the character's root.</summary>
  private static Matrix4x4 Space(Character c)
  {
    var fx = c.GetComponentInChildren<LevelEffects>();
    var t = fx != null ? fx.transform : c.transform.Find("Visual");
    if (t == null) { t = c.transform; }
    // The matrix is inverted so that it maps world points into the mesh's space; scale is left
    // out.
    return Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
  }

  /// <summary>Rebind the animator, evaluate it once and switch it off, so the pose stays as it is.</summary>
  private static void Freeze(Character c)
  {
    var a = c != null ? c.GetComponentInChildren<Animator>() : null;
    if (a == null) { return; }
    // The animator is enabled only long enough to evaluate once, then disabled so nothing moves
    // the pose.
    a.enabled = true; a.Rebind(); a.Update(0f); a.enabled = false;
  }

  /// <summary>A wolf tamed the usual way, or any other prefab set on the ground and kept from wandering or growing up;
  ///     with stars, raised to that level.</summary>
  private Character StarWolf(string prefab, Vector3 at, float yaw, int stars)
  {
    Character c;
    if (prefab == "Wolf")
    {
      c = TameWolf(at, yaw, "Wolf").Character;
    }
    else
    {
      at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
      var go = Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.Euler(0f, yaw, 0f));
      c = go.GetComponent<Character>();
      if (go.GetComponent<BaseAI>() is MonsterAI ai)
      {
        ai.m_randomMoveInterval = 9999f;
        ai.m_randomMoveRange = 0f;
      }
      var grow = go.GetComponent<Growup>();
      grow?.CancelInvoke();
      if (grow != null) { grow.m_growTime = 1e9f; }
    }
    // Level 1 has no stars, so 2 stars means level 3.
    if (stars > 0) { c.SetLevel(stars + 1); }
    return c;
  }

  /// <summary>The scale of the character's visual mesh, 1 if it has none.</summary>
  private static float VisualScale(Character c)
  {
    var fx = c.GetComponentInChildren<LevelEffects>();
    var t = fx != null ? fx.transform : c.transform.Find("Visual");
    return t != null ? t.localScale.x : 1f;
  }

  /// <summary>The steepest even slope below maxDeg within reach of c: rings every 6 m, sixteen headings each,
  ///     eight directions from every point, each judged over a 15 m run.</summary>
  private static Vector3 Uphill(Vector3 c, out Vector3 dir, out float slopeDeg, float maxDeg = 26f, float reach = 60f)
  {
    var wg = WorldGenerator.instance;
    var best = c;
    dir = Vector3.forward;
    slopeDeg = 0f;
    for (var d = 0f; d <= reach; d += 6f)
    {
      for (var k = 0; k < 16; k++)
      {
        var at = c + Quaternion.Euler(0f, k * 22.5f, 0f) * Vector3.forward * d;
        for (var s = 0; s < 8; s++)
        {
          var h = Quaternion.Euler(0f, s * 45f, 0f) * Vector3.forward;
          var y0 = wg.GetHeight(at.x, at.z);
          var y1 = wg.GetHeight(at.x + h.x * 15f, at.z + h.z * 15f);
          // an even run: the midpoint lies near the line between its ends, and the start is above the water
          if (Mathf.Abs(wg.GetHeight(at.x + h.x * 7.5f, at.z + h.z * 7.5f) - (y0 + y1) * 0.5f) > 0.6f
              || y0 < ZoneSystem.instance.m_waterLevel + 1f) { continue; }
          // A 5 m rise over the 15 m run gives about 18.4°.
          var slope = Mathf.Atan2(y1 - y0, 15f) * Mathf.Rad2Deg;
          // Downhill runs never beat the starting 0°. If nothing qualifies, c and forward are
          // returned.
          if (slope > slopeDeg && slope < maxDeg)
          {
            slopeDeg = slope;
            best = at;
            dir = h;
          }
        }
      }
    }
    return best;
  }

  private IEnumerator RecordRide(List<RideFrame> frames, WolfGear g, float seconds,
      Vector3 move, bool run)
  {
    var p = Player.m_localPlayer;
    var cam = Utils.GetMainCamera();
    // The heading is taken once, so the rider keeps the starting direction for the whole run.
    var look = g.transform.forward; // facing along the mount
    var t0 = Time.time;
    while (Time.time - t0 < seconds && g != null)
    {
      p.SetLookDir(look);
      Ride(p, move, run, false, false, false);
      yield return new WaitForEndOfFrame(); // after LateUpdate — where the camera mixer writes
      // The camera can vanish during the yield, and the recording stops then.
      if (cam == null) { break; }
      frames.Add(new RideFrame
      {
        T = Time.time - t0, Dt = Time.deltaTime,
        Cam = cam.transform.position, CamRot = cam.transform.rotation,
        Wolf = g.transform.position, Rider = p.transform.position, Up = g.transform.up, Fwd = g.transform.forward,
        Hip = HipOverSeat(p, g)
      });
    }
  }

  /// <summary>How high the hips hang over the wolf's seat, in metres — the rider's own body,
  ///     read off the armature: at 0 he is in the saddle, above it he is lifted off.</summary>
  private static float HipOverSeat(Player p, WolfGear g)
  {
    var seat = g != null && g.Saddle != null ? g.Saddle.m_attachPoint : null;
    var anim = p.GetComponentInChildren<Animator>();
    var hip = anim != null && anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
    if (hip == null) { hip = p.transform.Find("Visual/Armature/Hips"); }
    // NaN marks frames without a seat, hips or attachment; these are dropped before the hip
    // statistics.
    if (seat == null || hip == null || !p.IsAttached()) { return float.NaN; }
    // InverseTransformPoint works in the seat's scaled units, so multiplying by the scale gives
    // metres.
    return seat.InverseTransformPoint(hip.position).y * seat.lossyScale.y;
  }

  /// <summary>One hit of the wolf's bite (the lunge's with secondary) on the victim, dealt at once through
  ///     Character.Damage as an attack deals it; the damage that reached the victim, or 0 when none did.
  ///     The rider is never the victim.</summary>
  private static float Measure(Player p, WolfGear g, Character victim, bool secondary)
  {
    var bites = g.Humanoid.m_defaultItems;
    if (victim == null || victim == p || bites == null || bites.Length == 0) { return 0f; }
    var bite = bites[secondary ? bites.Length - 1 : 0].GetComponent<ItemDrop>().m_itemData;
    var hit = new HitData { m_damage = bite.m_shared.m_damages, m_point = victim.transform.position, m_dir = g.transform.forward };
    hit.SetAttacker(g.Character);
    var count = Hits.Count;
    victim.Damage(hit);
    // RecordHit notes what reached RPC_Damage, after the lunge's bonus.
    return Hits.Count > count ? Hits[Hits.Count - 1].damage : 0f;
  }

  private float RideJitter(string what, List<RideFrame> f, bool check = true)
  {
    float Rms(IEnumerable<float> t) { var a = t.ToList(); return a.Count == 0 ? 0f : Mathf.Sqrt(a.Average(x => x * x)); }
    // For 40 samples this picks index 38. The index is always below Count because 0.95 × Count <
    // Count.
    float P95(IEnumerable<float> t) { var a = t.OrderBy(x => x).ToList(); return a.Count == 0 ? 0f : a.ElementAt((int)(a.Count * 0.95f)); }
    if (f.Count < 10) { _report.Add($"jitter {what}: only {f.Count} frames"); return 0f; }

    // Each sample is measured against where it would be if the path between its neighbours went on
    // at a steady rate, weighted by the measured frame times on either side.
    var jolt = new List<float>();    // mm of the camera's centre off the straight line between its neighbours
    var turnJolt = new List<float>();    // degrees of its aim off a straight turn
    var riderShake = new List<float>(); // the rider's body: a frame ago stepped into its own saddle's space,
                                        // where a step of the mount paints the body its distance again
    var mountShake = new List<float>(); // the base's own curve
    // Each sample needs a neighbour on both sides, so the first and last frames are never judged.
    for (var i = 1; i + 1 < f.Count; i++)
    {
      var before = f[i].Dt;    // time since the sample drawn before
      var after = f[i + 1].Dt; // time until the one after
      // A zero frame time would give no usable weighting, and two zeros would divide by zero in
      // Mid.
      if (before <= 0f || after <= 0f) { continue; }
      // where the centre stands a frame on, but reached in the time the step actually took
      Vector3 Mid(Vector3 p0, Vector3 p2) => p0 + (p2 - p0) * (before / (before + after));
      jolt.Add((f[i].Cam - Mid(f[i - 1].Cam, f[i + 1].Cam)).magnitude * 1000f);
      turnJolt.Add(Quaternion.Angle(f[i].CamRot, Quaternion.Slerp(f[i - 1].CamRot, f[i + 1].CamRot, before / (before + after))));
      // a frame ago measured in the space the wolf is in now — what is left now, not the constant offset
      var a = Quaternion.Inverse(Quaternion.LookRotation(f[i].Fwd, f[i].Up));
      var b = Quaternion.Inverse(Quaternion.LookRotation(f[i - 1].Fwd, f[i - 1].Up));
      // Both offsets are turned into their own frame's mount space, so the constant seat offset
      // cancels and only the rider's shift remains.
      riderShake.Add((a * (f[i].Rider - f[i].Wolf) - b * (f[i - 1].Rider - f[i - 1].Wolf)).magnitude * 1000f);
      mountShake.Add((f[i].Wolf - Mid(f[i - 1].Wolf, f[i + 1].Wolf)).magnitude * 1000f);
    }
    // The 0.01 s floor keeps a recording whose frames share one time from dividing by zero.
    var rate = f.Count / Mathf.Max(0.01f, f[f.Count - 1].T - f[0].T);
    _report.Add($"jitter {what}: {f.Count} frames at {rate:0} fps; camera jolt rms {Rms(jolt):0.0} mm (95% {P95(jolt):0.0}), turn jolt {Rms(turnJolt):0.00}°, rider on the back moves {Rms(riderShake):0.0} mm a frame (95% {P95(riderShake):0.0}), wolf jolt {Rms(mountShake):0.0} mm");
    _lastTurn = Rms(turnJolt);

    // The hips, read off the armature that the player animates: how far the rider
    // stands over the saddle.
    var hips = f.Where(x => !float.IsNaN(x.Hip)).Select(x => x.Hip).OrderBy(x => x).ToList();
    if (hips.Count > 10)
    {
      var lo = hips[hips.Count / 20]; // 5th percentile
      // With 40 hips, Count / 20 = 2, so lo is hips[2] and hi is hips[37].
      var hi = hips[hips.Count - 1 - hips.Count / 20];
      var mid = hips[hips.Count / 2];
      _report.Add($"hips {what}: {mid * 100:0.0} cm over the seat, from {lo * 100:0.0} to {hi * 100:0.0} cm (5–95 %), top {hips[hips.Count - 1] * 100:0.0} cm");
      // gallop lifts the rider off by design, so this is a seated-pose check
      if (check) { Check(hi - _seatedHip < 0.05f, $"hips {what}: the rider stays in the saddle (rises {(hi - _seatedHip) * 100:0.0} cm over the seated pose)"); }
      if (what.Contains("seated")) { _seatedHip = mid; }
    }
    var seated = what.Contains("seated");
    // Seated runs get the fixed 3 mm limit. Other runs get 10 % over the foot baseline, never
    // below 3 mm; a baseline of 4 mm gives 4.4 mm.
    var footLimit = seated ? 3f : Mathf.Max(3f, _footJolt * 1.1f);
    var footTurn = seated ? 0.1f : Mathf.Max(0.1f, _footTurn * 1.1f);
    if (check)
    {
      Check(Rms(jolt) < footLimit && Rms(turnJolt) < footTurn,
        $"jitter {what}: the picture stays still (camera jolt {Rms(jolt):0.0} mm, limit {footLimit:0.0}; turn {Rms(turnJolt):0.00}°, limit {footTurn:0.00})");
    }
    return Rms(jolt);
  }
}
