using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Gameplay;

namespace WolfRiding.Dev
{
    /// <summary>
    /// Self-verification hook, used only when the game is started with WOLFRIDING_SELFTEST set to the
    /// directory that should receive the results, and with a scratch save folder given by -savedir.
    /// It boots a throwaway world, exercises the mod, writes screenshots and numbers, and quits.
    /// Nothing in here runs during normal play.
    ///
    /// Errors and exceptions logged during the run, and every check, go to report.txt in the
    /// results directory.
    /// </summary>
    public partial class SelfTest : MonoBehaviour
    {
        private string _out;
        private int _pass;
        private int _fail;
        private Vector3 _spawn;
        private Vector3 _spot;                 // the flat spot the spectacle scenes play out on
        private const string ServerSaddleRecipe = "Wood:3";

        private static bool _holdOwners;
        private static HarmonyLib.Harmony _testHarmony;
        private const string StarbornGuid = "zap.starbornbreeding";
        private float _lastTurn;
        private float _seatedHip;

        public static void TryStart(GameObject host)
        {
            var path = Environment.GetEnvironmentVariable("WOLFRIDING_SELFTEST");
            if (string.IsNullOrEmpty(path)) return;
            Application.runInBackground = true;

            // Keep this run's saves away from the player's own: the test only starts when the game
            // is handed a scratch save folder on the command line (-savedir).
            var args = Environment.GetCommandLineArgs();
            bool redirected = false;
            // Stopping at Length - 1 guarantees args[i + 1] exists, so a trailing -savedir with no
            // value is ignored. If -savedir is given twice, the last one sets the save path.
            for (int i = 0; i < args.Length - 1; i++)
                if (args[i] == "-savedir" && !string.IsNullOrEmpty(args[i + 1])) { Directory.CreateDirectory(args[i + 1]); Utils.SetSaveDataPath(args[i + 1]); redirected = true; }
            if (!redirected) { WolfRidingPlugin.Log.LogError("Self test needs -savedir <scratch folder>; not starting it."); return; }

            // _out has to be set before Start runs on a later frame, since Start creates that
            // directory.
            host.AddComponent<SelfTest>()._out = path;
        }

        private static bool Flag(string name)
        {
            // Only the exact string "1" enables a flag. "true" or "yes" leave it off.
            return (Environment.GetEnvironmentVariable("WOLFRIDING_SELFTEST_" + name) ?? "") == "1";
        }

        private void Start()
        {
            Directory.CreateDirectory(_out);
            // The handler is hooked before Run starts, so errors from the very first step are
            // caught.
            Application.logMessageReceived += OnLog;
            StartCoroutine(Run());
        }

        private void OnLog(string condition, string stackTrace, LogType type)
        {
            // Warnings and plain log lines are not recorded.
            if (type != LogType.Exception && type != LogType.Error) return;
            _report.Add(string.Format("[{0}] {1}\n{2}", type, condition, stackTrace));
        }

        private IEnumerator Run()
        {
            // After the 600 s timeout the run goes on anyway, and EnterWorld then reports the
            // missing FejdStartup.
            var deadline = Time.realtimeSinceStartup + 600f;
            while ((FejdStartup.instance == null || ObjectDB.instance == null) && Time.realtimeSinceStartup < deadline)
                yield return null;
            yield return new WaitForSecondsRealtime(4f);

            // A joined-server visit, when asked, instead of the world test: this game joins the
            // server named in WOLFRIDING_SELFTEST_JOIN.
            var join = Environment.GetEnvironmentVariable("WOLFRIDING_SELFTEST_JOIN");
            // A join takes precedence over WORLD. With neither set, the run writes only "RESULT
            // pass 0 fail 0" and quits.
            if (!string.IsNullOrEmpty(join))
            {
                yield return StartCoroutine(Safe(EnterServer(join)));
                if (Player.m_localPlayer != null) yield return StartCoroutine(Safe(Multiplayer()));
            }
            else if (Flag("WORLD"))
            {
                yield return StartCoroutine(Safe(EnterWorld()));
                if (Player.m_localPlayer != null)
                {
                    yield return StartCoroutine(Safe(WorldTest()));
                }
            }

            _report.Add("RESULT pass " + _pass + " fail " + _fail);
            // The whole report is written in one go here. Lines added after the handler is removed
            // below are not saved.
            Flush();
            Application.logMessageReceived -= OnLog;
            yield return new WaitForSecondsRealtime(0.5f);
            Application.Quit();
        }

        private void Flush()
        {
            // WriteAllLines replaces any report.txt already in the directory.
            File.WriteAllLines(Path.Combine(_out, "report.txt"), _report);
        }

        private void Check(bool ok, string what)
        {
            if (ok) _pass++; else _fail++;
            _report.Add((ok ? "PASS " : "FAIL ") + what);
        }

        /// <summary>
        /// Boots a fresh world with a throwaway profile, as a local server, and waits for the player
        /// to spawn in it.
        /// </summary>
        private IEnumerator EnterWorld()
        {
            var startup = FejdStartup.instance;
            if (startup == null) { _report.Add("world: no FejdStartup"); yield break; }

            var profile = new PlayerProfile("wolfridingtester", FileHelpers.FileSource.Local);
            profile.SetName("Rider");
            profile.m_firstSpawn = false;
            // The profile is saved before SetProfile so the game can load it by name from disk.
            profile.Save();
            Game.SetProfile("wolfridingtester", FileHelpers.FileSource.Local);

            // A fixed seed string keeps the terrain the same on every run, so FlatSpot and the
            // scenes land on the same ground.
            var world = new World("WolfRidingTest", "HQ7GnTiegh") { m_fileSource = FileHelpers.FileSource.Local };
            // The world's metadata is written to disk before the server is started on it.
            world.SaveWorldFWLData(DateTime.Now);
            startup.m_world = world;
            startup.m_startingWorld = true;
            ZNet.SetServer(true, false, false, world.m_name, "", world);
            ZNet.ResetServerHost();
            startup.TransitionToMainScene();
            _report.Add("world: loading " + world.m_name + " seed " + world.m_seedName);

            float timeout = Time.realtimeSinceStartup + 300f;
            // The wait lasts up to 300 s, until the player and the scene both exist and no
            // teleport is in progress.
            while ((Player.m_localPlayer == null || ZNetScene.instance == null || Player.m_localPlayer.IsTeleporting()) && Time.realtimeSinceStartup < timeout)
                yield return null;
            if (Player.m_localPlayer == null) { _report.Add("world: player never spawned"); yield break; }
            yield return new WaitForSecondsRealtime(6f);
            _report.Add("world: spawned at " + Player.m_localPlayer.transform.position);
        }

        private IEnumerator WorldTest()
        {
            // Each flag is independent; the scenes that are enabled always run in this order.
            if (Flag("RESEARCH")) yield return StartCoroutine(Safe(Research()));
            if (Flag("BODY")) yield return StartCoroutine(Safe(BodyResearch()));
            if (Flag("LOOK")) yield return StartCoroutine(Safe(LookScene()));
            if (Flag("RIDE")) yield return StartCoroutine(Safe(RideScene()));
            if (Flag("BAGS")) yield return StartCoroutine(Safe(BagsScene()));
            if (Flag("STATS")) yield return StartCoroutine(Safe(StatsScene()));
            if (Flag("CRAFT")) yield return StartCoroutine(Safe(CraftScene()));
            if (Flag("WOLFBORN")) yield return StartCoroutine(Safe(WolfbornScene()));
            if (Flag("SHOTS")) yield return StartCoroutine(Safe(ShotsScene()));
            if (Flag("SIZES")) yield return StartCoroutine(Safe(SizesScene()));
            if (Flag("MOUNTAIN")) yield return StartCoroutine(Safe(MountainScene()));
        }

        private static void Stand(Player p, Vector3 at)
        {
            // The extra 0.1 m keeps the feet above the terrain rather than inside it.
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            p.transform.position = at;
            // The rigid body is moved and stopped as well, so physics neither drags the player
            // back nor keeps an old fall speed.
            p.m_body.position = at;
            p.m_body.linearVelocity = Vector3.zero;
        }

        private void ClearArea(Vector3 c, float r)
        {
            int n = 0;
            foreach (var o in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (o == null || !o.IsValid()) continue;
                if (o.GetComponent<Player>() != null) continue;                       // the player is not scenery
                if (Utils.DistanceXZ(o.transform.position, c) > r) continue;
                // Only trees, logs, destructibles, rocks, pickables and untamed characters go, so
                // tamed wolves from earlier scenes survive.
                if (o.GetComponent<TreeBase>() || o.GetComponent<TreeLog>() || o.GetComponent<Destructible>()
                    || o.GetComponent<MineRock>() || o.GetComponent<MineRock5>() || o.GetComponent<Pickable>()
                    || (o.GetComponent<Character>() != null && !o.GetComponent<Character>().IsTamed()))
                { o.Destroy(); n++; }
            }
            _report.Add("scene: cleared " + n + " objects");
        }

        /// <summary>
        /// The flattest meadow around a point, judged from the world generator's terrain data.
        ///
        /// Candidates lie on rings from 40 m outward; each is checked in twelve directions out to
        /// 24 m, and only counts when all of that is meadow above the water. The candidate with the
        /// smallest height spread wins.
        /// </summary>
        private Vector3 FlatSpot(Vector3 from)
        {
            float water = ZoneSystem.instance.m_waterLevel;
            var gen = WorldGenerator.instance;
            // The fallback when no candidate qualifies is 40 m east of the start at its height,
            // and the reported spread then stays at float.MaxValue.
            var best = from + new Vector3(40f, 0f, 0f);
            float bestWorst = float.MaxValue;

            // Rings run from 40 m to 896 m in 8 m steps, 36 points each, so 108 × 36 = 3888
            // candidates, each sampling up to 48 points (12 directions × 4 distances).
            for (float radius = 40f; radius < 900f; radius += 8f)
            for (int i = 0; i < 36; i++)
            {
                float angle = i * Mathf.PI * 2f / 36f;
                var c = new Vector3(from.x + Mathf.Cos(angle) * radius, 0f, from.z + Mathf.Sin(angle) * radius);
                if (gen.GetBiome(c) != Heightmap.Biome.Meadows) continue;
                float ch = gen.GetHeight(c.x, c.z);                    // biome and height have the same source of truth
                float min = ch, max = ch;
                // The centre needs 2 m above water while ring samples need only 1.5 m.
                if (ch < water + 2f) continue;

                bool ok = true;
                // The loop stops at the first direction with a failing sample, but the four
                // distances within that direction are still all taken.
                for (int k = 0; ok && k < 12; k++)
                {
                    float a = k * Mathf.PI / 6f;
                    foreach (float d in new[] { 5f, 10f, 16f, 24f })
                    {
                        var p = c + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * d;
                        float h = gen.GetHeight(p.x, p.z);
                        ok &= h > water + 1.5f && gen.GetBiome(p) == Heightmap.Biome.Meadows;
                        if (h < min) min = h;
                        if (h > max) max = h;
                    }
                }
                // The strict comparison keeps the earlier candidate on a tie. The stored height is
                // the generator's, which Scene replaces with real ground once the zone is loaded.
                if (ok && max - min < bestWorst) { bestWorst = max - min; best = new Vector3(c.x, ch, c.z); }
            }
            _report.Add(string.Format("scene: flattest meadow at {0} (height spread {1:0.00} m over 24 m)", best, bestWorst));
            return best;
        }

        private IEnumerator GoTo(Player p, Vector3 at)
        {
            p.TeleportTo(at + Vector3.up * 2f, p.transform.rotation, true);
            float until = Time.realtimeSinceStartup + 60f;
            while ((p.IsTeleporting() || !ZoneSystem.instance.IsZoneLoaded(at)) && Time.realtimeSinceStartup < until) yield return null;
            yield return new WaitForSecondsRealtime(3f);
        }

        /// <summary>
        /// The compass heading, in steps of 22.5 degrees, along which the ground from 12 m behind the
        /// point to <paramref name="length"/> ahead of it has the least height spread.
        /// </summary>
        private static float FlatHeading(Vector3 c, float length)
        {
            var gen = WorldGenerator.instance;
            float best = 0f, bestWorst = float.MaxValue;
            // Sixteen headings cover 0 to 337.5 degrees, with 0 along +z. A strict comparison
            // keeps the earlier heading on a tie.
            for (int d = 0; d < 16; d++)
            {
                var dir = Quaternion.Euler(0f, d * 22.5f, 0f) * Vector3.forward;
                float min = float.MaxValue, max = float.MinValue;
                // Samples are taken every 2 m; for a length of 20 that is 17 samples, from -12 to
                // 20.
                for (float t = -12f; t <= length; t += 2f)
                { float h = gen.GetHeight(c.x + dir.x * t, c.z + dir.z * t); min = Mathf.Min(min, h); max = Mathf.Max(max, h); }
                if (max - min < bestWorst) { bestWorst = max - min; best = d * 22.5f; }
            }
            return best;
        }

        private static Pose Look(Vector3 target, float bearing, float dist, float height)
        {
            // From the target outward along its own bearing, a little above, looking back at it: the
            // animation is shown head-on and in full rather than along its axis.
            var at = target + Quaternion.Euler(0f, bearing, 0f) * Vector3.forward * dist + Vector3.up * height;
            return new Pose(at, Quaternion.LookRotation(target - at));
        }

        /// <summary>
        /// One frame from the main camera, GameCamera out of the way and the HUD hidden for it.
        /// Leaves the camera where it was put and restores its field of view, GameCamera and the HUD.
        /// </summary>
        private IEnumerator MainShot(string name, Pose pose)
        {
            var main = Utils.GetMainCamera();
            var gc = GameCamera.instance;
            if (main == null) { _report.Add("mainshot: no camera"); yield break; }
            if (gc != null) gc.enabled = false;
            if (Hud.instance != null) Hud.instance.m_userHidden = true;

            main.transform.SetPositionAndRotation(pose.position, pose.rotation);
            float fov = main.fieldOfView;
            // The same field of view for every shot keeps the frames comparable.
            main.fieldOfView = 50f;
            // Two frames let the camera move and the hidden HUD take effect, and the end of frame
            // makes sure the image is fully rendered.
            yield return null;
            yield return null;
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            // Two more frames pass before the camera and HUD are restored, so they stay out of the
            // captured frame.
            yield return null;
            yield return null;

            main.fieldOfView = fov;
            if (gc != null) gc.enabled = true;
            if (Hud.instance != null) Hud.instance.m_userHidden = false;
        }

        private IEnumerator Shot(string name)
        {
            yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(Path.Combine(_out, name + ".png"));
            yield return null;
            yield return null;
        }

        private static void SavePng(Texture tex, string path)
        {
            // Blitting into an ARGB32 render texture lets ReadPixels read back any texture,
            // including one that is not CPU-readable.
            var rt = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(tex, rt);
            var prev = RenderTexture.active; RenderTexture.active = rt;
            var copy = new Texture2D(tex.width, tex.height, TextureFormat.RGBA32, false);
            copy.ReadPixels(new Rect(0, 0, tex.width, tex.height), 0, 0); copy.Apply();
            // The previously active render texture is restored before the temporary one is
            // released.
            RenderTexture.active = prev; RenderTexture.ReleaseTemporary(rt);
            File.WriteAllBytes(path, EncodePng(copy));
            UnityEngine.Object.Destroy(copy);
        }

        private static byte[] EncodePng(Texture2D tex)
        {
            // Through reflection, since the encoder lives in an optional module on some builds. No
            // render texture is ever passed here -- the caller reads it back first.
            var type = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var m = type?.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });
            // When the encoder is not found, a zero-byte file is written instead of throwing.
            return m != null ? (byte[])m.Invoke(null, new object[] { tex }) : new byte[0];
        }

        /// <summary>Flattens a diagnostics listing onto one line for the report file.</summary>
        private static string Flat(string s) { return s == null ? "null" : s.Replace('\n', '|'); }

        /// <summary>
        /// Union of the bounds of every enabled renderer in an object, particle systems left out.
        /// </summary>
        private static Bounds RendererBounds(GameObject go)
        {
            var b = new Bounds();
            // With no enabled renderer, the result is an empty Bounds at the origin.
            bool any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (r is ParticleSystemRenderer || !r.enabled) continue;
                if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
            }
            return b;
        }

        private IEnumerator Scene(Player p)
        {
            p.SetGodMode(true);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.38f;        // morning, good light
            EnvMan.instance.m_debugEnv = "Clear";

            // The spawn is recorded once, so every scene searches from the same point and gets the
            // same spot.
            if (_spawn == Vector3.zero) _spawn = p.transform.position;
            // The flattest meadow around the spawn, from the world generator's terrain data.
            _spot = FlatSpot(_spawn);
            yield return StartCoroutine(GoTo(p, _spot));
            // The generator's height is swapped for the loaded ground height now that the zone is
            // present.
            _spot.y = ZoneSystem.instance.GetGroundHeight(_spot);

            // The 45 m radius reaches beyond the 24 m that FlatSpot checked.
            ClearArea(_spot, 45f);

            // The player stands a few metres back from the spot.
            Stand(p, _spot + new Vector3(0f, 0f, -6f));
            yield return new WaitForSecondsRealtime(1.5f);
        }

        /// <summary>
        /// A wolf from the game's own prefab, tamed on the spot and kept from wandering off or
        /// following the player; returns its <see cref="WolfGear"/>.
        /// </summary>
        private WolfGear TameWolf(Vector3 at, float yaw, string prefab = "Wolf")
        {
            var src = ZNetScene.instance.GetPrefab(prefab);
            at.y = ZoneSystem.instance.GetGroundHeight(at) + 0.1f;
            var wolf = UnityEngine.Object.Instantiate(src, at, Quaternion.Euler(0f, yaw, 0f));
            // Marked as already evaluated.
            if (prefab == "Wolf") wolf.GetComponent<ZNetView>().GetZDO().Set(
                "WB_Evaluated".GetStableHashCode(), true);
            wolf.GetComponent<Tameable>().Tame();
            var ai = wolf.GetComponent<MonsterAI>();
            // A 9999 s interval and zero range keep the wolf from roaming.
            ai.m_randomMoveInterval = 9999f;
            ai.m_randomMoveRange = 0f;
            ai.SetFollowTarget(null);       // a tame wolf follows the player by default; the test stands still
            return wolf.GetComponent<WolfGear>();
        }

        /// <summary>
        /// Counts renderers within 2.5 m of a point whose geometry reaches more than 3 m from it, and
        /// lists each of them in the report with its path in the hierarchy.
        /// </summary>
        private int Stretched(Vector3 c, string when)
        {
            int n = 0;
            // One scratch mesh is reused for every skinned renderer and destroyed at the end.
            var mesh = new Mesh();
            foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r is ParticleSystemRenderer) continue;
                // Candidates are chosen by their transform's pivot, not by where their geometry
                // lies.
                if (Vector3.Distance(r.transform.position, c) > 2.5f) continue;

                float d = 0f;
                if (r is SkinnedMeshRenderer smr && smr.sharedMesh != null)
                {
                    smr.BakeMesh(mesh, true);
                    foreach (var v in mesh.vertices) d = Mathf.Max(d, Vector3.Distance(
                        smr.transform.TransformPoint(v), c));
                }
                else if (r is LineRenderer lr)
                {
                    var p = new Vector3[lr.positionCount];
                    lr.GetPositions(p);
                    foreach (var v in p) d = Mathf.Max(d, Vector3.Distance(
                        lr.useWorldSpace ? v : lr.transform.TransformPoint(v), c));
                }
                else d = Vector3.Distance(r.bounds.center, c) + r.bounds.extents.magnitude;
                if (d <= 3f) continue;

                n++;
                var path = r.name;
                // Builds the path from the root down, e.g. "Wolf/Visual/Body".
                for (var t = r.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                _report.Add(string.Format("  stretched ({0}): {1} {2} reaches {3:0.0} m", when, r.GetType().Name, path, d));
            }
            UnityEngine.Object.Destroy(mesh);
            return n;
        }

        /// <summary>
        /// Puts one tack piece of the given kind and quality into the player's inventory, crafted by
        /// the player.
        /// </summary>
        private ItemDrop.ItemData GiveTack(Player p, TackKind kind, int quality)
        {
            // The player's ID and name are passed as the crafter, so the item counts as made by
            // them.
            return p.GetInventory().AddItem(Items.PrefabName(kind), 1, quality, 0, p.GetPlayerID(), p.GetPlayerName(), false, false);
        }
    }
}
