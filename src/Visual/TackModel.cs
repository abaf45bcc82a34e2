/*
 * Builds wolf tack meshes (saddle, saddlebags, cloth coats and barding) by measuring the wolf's
 * rest-pose body, then hangs them on a live rig or on a standalone item object. Compose turns a
 * kind and quality into a Build that holds skinned cloth shells plus rigid mesh builders grouped
 * by bone, and TackRules decides which pieces are built. Bake turns a Build into finished meshes
 * once per rest body, kind and quality and keeps them in Looks for BuildOnWolf to reuse; BuildItem
 * composes afresh on every call and keeps its geometry unskinned. Pieces are placed by casting
 * rays against the rest body through Surf and RestBody.Cast. Slab, Grid, Face and Tube then emit
 * geometry whose faces turn outward.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;
using WolfRiding.Core;

namespace WolfRiding.Visual
{
    // ===================================================================
    //  Wolf tack geometry, measured off the wolf's rest-pose body.
    //
    //  Rigid pieces (saddle, bags, plates, studs, girths) are built per
    //  bone and ride on that bone.  Cloth pieces (coat, pads) are shells
    //  cut from the body mesh itself, pushed out along the welded vertex
    //  normals, hemmed along their open edges and skinned with the body.
    //
    //  Material tiers are TierMats only -- pelt/leather/cloth/plate/metal.
    // ===================================================================
    internal static class TackModel
    {
        // Body-local seat span along Z.
        private const float SeatBack = -0.38f;
        private const float SeatFront = 0.06f;
        // Body-local Z the saddlebags hang at.
        private const float BagZ = -0.5f;

        /// <summary>
        /// Rest body of the Wolf prefab, filled by the first WolfRest call that finds the prefab. A
        /// failed lookup stores nothing, so later calls try again.
        /// </summary>
        private static RestBody _wolfRest;

        /// <summary>
        /// IsLeg treats a vertex as a leg vertex when its dominant bone appears here. The tail
        /// bones are listed as well, so tail vertices are held back from coats, pads and studs in
        /// the same way as legs.
        /// </summary>
        private static readonly string[] LegBones =
        {
            "L Thigh", "R Thigh", "L Calf", "R Calf", "L HorseLink", "R HorseLink",
            "L Foot", "R Foot", "L UpperArm", "R UpperArm", "L Forearm", "R Forearm",
            "L Hand", "R Hand", "Tail", "Tail1", "Tail2", "Tail3"
        };

        /// <summary>
        /// NearestSpine searches these bones in this order. On an exact tie in distance the earlier
        /// entry wins, because only a strictly smaller distance replaces the current best.
        /// </summary>
        private static readonly string[] SpineBones = { "Neck", "Spine2", "Spine1", "Spine", "Pelvis" };

        /// <summary>
        /// Cache of baked meshes keyed by rest body, tack kind and quality. Entries are added and
        /// never removed, so a baked look lasts as long as the process and every wolf with the same
        /// key shares its meshes.
        /// </summary>
        private static readonly Dictionary<(RestBody, TackKind, int), Baked> Looks =
            new Dictionary<(RestBody, TackKind, int), Baked>();

        /// <summary>
        /// Returns the cached look for this key, or composes one and bakes it. Rigid meshes carry
        /// the bone they belong to. Each shell is built skinned, and a shell whose Include selects
        /// no whole triangle comes back null and is dropped. Each kept shell stores two materials,
        /// one for submesh 0 (the outer surface) and one for submesh 1 (the hem).
        /// </summary>
        private static Baked Bake(RestBody rest, TackKind kind, int quality)
        {
            if (Looks.TryGetValue((rest, kind, quality), out Baked baked))
                return baked;

            Build build = Compose(rest, kind, quality);
            baked = new Baked();
            foreach (KeyValuePair<string, PartSet> part in build.Rigid)
            {
                // The bone key travels with each mesh so that BuildOnWolf can parent it to that
                // bone's frame. The name prefix makes baked meshes identifiable per kind and bone.
                foreach ((Mesh mesh, Material mat) in part.Value.Bake("WolfRiding_" + kind.ToString() + "_" + part.Key))
                    baked.Rigid.Add((part.Key, mesh, mat));
            }
            foreach (Shell shell in build.Shells)
            {
                // Passing true puts the vertices into the body mesh's space and gives the mesh
                // bone weights and bind poses, which the SkinnedMeshRenderer below needs.
                Mesh mesh = MakeShell(rest, shell, true);
                if (mesh != null)
                    baked.Shells.Add((shell.Name, mesh, new[] { shell.Mat, shell.Hem }));
            }
            Looks[(rest, kind, quality)] = baked;
            return baked;
        }

        /// <summary>
        /// Puts a look on a live wolf and returns its root, or null when the rig is missing or
        /// invalid or the kind is None. Rigid parts go under per-bone frames from rig.Frame, so
        /// they follow those bones without skinning. Shells become SkinnedMeshRenderers driven by
        /// the body's own bones. Every part is registered with LookParts and takes the body's
        /// layer.
        /// </summary>
        public static GameObject BuildOnWolf(BodyRig rig, TackKind kind, int quality)
        {
            if (rig == null || !rig.Valid || kind == TackKind.None) return null;

            // The rig's rest body is the cache key, so rigs that share a RestBody share meshes.
            Baked baked = Bake(rig.Rest, kind, quality);
            GameObject go = new GameObject("WolfRiding_Look");
            go.transform.SetParent(rig.Root, false);
            LookParts parts = go.AddComponent<LookParts>();
            int layer = rig.Body.gameObject.layer;

            foreach ((string bone, Mesh mesh, Material mat) in baked.Rigid)
            {
                MeshRenderer part = MeshKit.Part(rig.Frame(bone, "WolfRiding_" + bone), "WolfRiding_Part", mesh, mat, true);
                part.gameObject.layer = layer;
                parts.Add(part.gameObject);
            }

            // Shells sit beside the body renderer and share its skeleton.
            Transform body = rig.Body.transform;
            foreach ((string name, Mesh mesh, Material[] mats) in baked.Shells)
            {
                GameObject shellGo = new GameObject("WolfRiding_" + name);
                shellGo.layer = layer;
                // Giving the shell the body renderer's parent and local transform puts it in the
                // same frame as the body, which matches the mesh space its vertices were converted
                // into.
                shellGo.transform.SetParent(body.parent, false);
                shellGo.transform.localPosition = body.localPosition;
                shellGo.transform.localRotation = body.localRotation;
                shellGo.transform.localScale = body.localScale;
                SkinnedMeshRenderer skin = shellGo.AddComponent<SkinnedMeshRenderer>();
                skin.sharedMesh = mesh;
                // The shell's bone weights come from the rest body's weights, so their indices
                // only make sense against this same bone array.
                skin.bones = rig.Body.bones;
                skin.rootBone = rig.Body.rootBone;
                skin.sharedMaterials = mats;
                // The shell sits only a few hundredths of a unit outside the body, so it reuses
                // the body's bounds instead of computing its own.
                skin.localBounds = rig.Body.localBounds;
                skin.shadowCastingMode = ShadowCastingMode.On;
                parts.Add(shellGo);
            }

            parts.JoinLod(rig.Root);
            return go;
        }

        /// <summary>
        /// Builds a free-standing, unskinned copy of the tack, for example for item display.
        /// Nothing is cached here. When the Wolf prefab cannot be found, the method still returns
        /// an empty, named object.
        /// </summary>
        public static GameObject BuildItem(TackKind kind, int quality)
        {
            RestBody rest = WolfRest();
            GameObject go = new GameObject("WolfRiding_Item_" + kind.ToString());
            if (rest == null) return go;

            Build build = Compose(rest, kind, quality);
            foreach (KeyValuePair<string, PartSet> part in build.Rigid)
                part.Value.Emit(go.transform, "tack");
            foreach (Shell shell in build.Shells)
            {
                // false keeps the shell in the same root-relative space as the rigid parts, so the
                // two line up without any bones.
                Mesh mesh = MakeShell(rest, shell, false);
                if (mesh == null) continue;
                // Part is given the outer material first, then the array is widened so that
                // submesh 1 (the hem) gets its own material.
                MeshKit.Part(go.transform, shell.Name, mesh, shell.Mat, true).sharedMaterials =
                    new[] { shell.Mat, shell.Hem };
            }
            // Recentres the item on its combined bounds, so where the pieces sat on the body does
            // not offset the item.
            MeshKit.CenterOnBounds(go);
            return go;
        }

        /// <summary>
        /// Returns the shared rest body measured from the Wolf prefab, or null while the prefab is
        /// unavailable.
        /// </summary>
        internal static RestBody WolfRest()
        {
            if (_wolfRest != null) return _wolfRest;

            GameObject prefab = null;
            // Any exception from the prefab lookup is swallowed and treated as a missing prefab.
            try
            {
                prefab = PrefabManager.Instance.GetPrefab("Wolf");
            }
            catch (Exception)
            {
            }
            if (prefab == null) return null;

            _wolfRest = RestBody.For(RestBody.BodyRenderer(prefab.transform), prefab.transform);
            return _wolfRest;
        }

        /// <summary>
        /// Chooses pieces in a fixed order: coat, saddle, bags, then plates or studs. Each later
        /// piece reads the same flags to avoid the pieces before it. The saddle pad rides higher
        /// over a coat. Bag clearance grows with the barding. Plates leave a gap under the saddle.
        /// Studs skip both the saddle footprint and the bag band. For a rideable kind with bags and
        /// heavy barding: coat, saddle with a 0.036 pad lift, bags with 0.07 clearance, then
        /// plates.
        /// </summary>
        private static Build Compose(RestBody rest, TackKind kind, int quality)
        {
            Build build = new Build { Rest = rest, Materials = Mats.For(quality), Quality = quality };
            bool ride = TackRules.IsRideable(kind);
            bool bags = TackRules.HasBags(kind);
            Barding bard = TackRules.BardingOf(kind);

            if (bard != Barding.None) Coat(build, bard);
            if (ride) Saddle(build, bard);
            if (bags) Bags(build, ride, bard);
            if (bard == Barding.Heavy) Plates(build, ride, bags);
            else if (bard == Barding.Light) Studs(build, ride, bags);
            return build;
        }

        /// <summary>
        /// A vertex counts as a leg (or tail) vertex when its dominant bone name is in LegBones.
        /// </summary>
        private static bool IsLeg(RestBody r, int v) =>
            Array.IndexOf(LegBones, r.DominantBoneName(v)) >= 0;

        // ---------------------------------------------------------------
        //  Cloth coat over back, flanks and the top of the neck.
        // ---------------------------------------------------------------
        private static void Coat(Build b, Barding bard)
        {
            // The coat is a shell 0.024 out with a 0.03 hem. MakeShell keeps a body triangle only
            // when Include accepts all three of its vertices.
            RestBody r = b.Rest;
            b.Shells.Add(new Shell
            {
                Name = "Coat",
                Offset = 0.024f,
                Mat = b.Materials.Cloth,
                Hem = b.Materials.Strap,
                HemDepth = 0.03f,
                UvTiles = 5f,
                Include = v =>
                {
                    Vector3 p = r.Verts[v];
                    string bone = r.DominantBoneName(v);
                    // Neck vertices are kept only close to the back line at their z and behind z
                    // 0.66. Heavy barding lets the coat reach 0.2 down the neck instead of 0.15.
                    if (bone == "Neck")
                        return p.y > r.TopAt(p.z) - (bard == Barding.Heavy ? 0.2f : 0.15f) && p.z < 0.66f;
                    // Head parts are excluded by bone name. Contains matches any bone whose name
                    // includes Ear, Cheek or Eye.
                    if (bone == "Head" || bone == "Jaw" || bone.Contains("Ear") || bone.Contains("Cheek")
                        || bone.Contains("Eye") || bone == "Tongue")
                        return false;
                    // Outside this z window, roughly from rump to shoulders, nothing is covered.
                    if (p.z < -0.66f || p.z > 0.44f) return false;
                    // Leg and tail vertices stay only above y 0.86, which lets the coat drape a
                    // little onto the tops of the legs.
                    if (IsLeg(r, v) && p.y < 0.86f) return false;
                    // Any other vertex is kept when it is above the 0.7 height line.
                    return p.y > 0.7f;
                }
            });
        }

        // ---------------------------------------------------------------
        //  Pad, seat, pommel, cantle, side flaps, stirrups and girth.
        // ---------------------------------------------------------------
        private static void Saddle(Build b, Barding bard)
        {
            RestBody r = b.Rest;
            TierMats m = b.Materials;
            // Over barding the pad sits 0.036 out so that it clears the coat at 0.024. On a bare
            // wolf it sits at 0.024.
            float padLift = bard != Barding.None ? 0.036f : 0.024f;
            b.Shells.Add(new Shell
            {
                Name = "Pad",
                Offset = padLift,
                Mat = m.Pelt,
                Hem = m.Strap,
                HemDepth = 0.025f,
                UvTiles = 3f,
                Include = v =>
                {
                    Vector3 p = r.Verts[v];
                    // The pad spans z from -0.48 to 0.14, slightly beyond the seat span from
                    // SeatBack to SeatFront.
                    if (p.z < -0.48f || p.z > 0.14f) return false;
                    if (IsLeg(r, v)) return false;
                    return p.y > r.TopAt(p.z) - 0.27f;
                }
            });

            // Every rigid saddle piece starts 0.012 beyond the pad surface.
            float lift = padLift + 0.012f;

            // Seat: dished towards its middle, thinner towards the flanks.
            Vector3[,] seatIn = new Vector3[9, 15];
            Vector3[,] seatOut = new Vector3[9, 15];
            // The 9 rows step 0.055 from SeatBack to SeatFront, and the 15 columns step about 9.1
            // degrees across ±64 degrees.
            for (int row = 0; row < 9; row++)
            {
                float z = Mathf.Lerp(SeatBack, SeatFront, row / 8f);
                for (int col = 0; col < 15; col++)
                {
                    float theta = Mathf.Lerp(-64f, 64f, col / 14f);
                    Vector3 at = Surf(r, z, theta, out Vector3 n, 0.24f);
                    // dish is 0 at z -0.16 and reaches 1 at 0.22 either side. At the top centre
                    // the seat is 0.035 thick at z -0.16 and 0.055 at SeatBack. At ±64 degrees it
                    // loses 0.015 more, so the seat is thickest at front and back on the spine
                    // line, which gives its dished shape.
                    float dish = Mathf.Abs((z - -0.16f) / 0.22f);
                    seatIn[row, col] = at + n * lift;
                    seatOut[row, col] = at + n * (lift + 0.035f + 0.02f * dish * dish - 0.015f * Mathf.Abs(theta) / 64f);
                }
            }
            // The seat and every other saddle piece ride on Spine1.
            Slab(b.On("Spine1", m.Leather), seatIn, seatOut, 3f);

            // Pommel roll with a knob on top.
            List<Vector3> pommel = new List<Vector3>();
            // Steps of 7.6 degrees from -46 give 13 points. The 46.1 bound leaves room for float
            // drift so the loop does not add or lose a point.
            for (float theta = -46f; theta <= 46.1f; theta += 7.6f)
            {
                Vector3 at = Surf(r, 0.07f, theta, out Vector3 n, 0.24f);
                // The roll stands 0.12 above the lift at the top (cos 0 = 1) and about 0.077 at
                // ±46 degrees, where cos(73.6 degrees) is about 0.28.
                pommel.Add(at + n * (lift + 0.06f + 0.06f * Mathf.Cos(theta * Mathf.Deg2Rad * 1.6f)));
            }
            Tube(b.On("Spine1", m.Leather), pommel, 0.03f, 8);
            // With 13 points, index 6 lies at about -0.4 degrees, so the knob sits almost exactly
            // on top of the back.
            Vector3 knob = pommel[pommel.Count / 2];
            MeshKit.Ellipsoid(b.On("Spine1", m.Metal), knob + Vector3.up * 0.012f,
                              new Vector3(0.035f, 0.025f, 0.035f), Quaternion.identity, 10, 6);

            // Cantle, leaning back and tallest in the middle.
            Vector3[,] cantleFront = new Vector3[2, 13];
            Vector3[,] cantleBack = new Vector3[2, 13];
            // The cantle profile is 0.12 tall at the centre and about 0.049 at ±52 degrees, where
            // cos(78 degrees) is about 0.21.
            for (int col = 0; col < 13; col++)
            {
                float theta = Mathf.Lerp(-52f, 52f, col / 12f);
                Vector3 root = Surf(r, SeatBack, theta, out Vector3 n, 0.24f) + n * (lift + 0.03f);
                float height = 0.03f + 0.09f * Mathf.Cos(theta * Mathf.Deg2Rad * 1.5f);
                // Adding 0.35 backwards to the surface normal before normalising tilts each tip
                // behind its root.
                Vector3 tip = root + (n + Vector3.back * 0.35f).normalized * height;
                // The front and back grids lie 0.024 apart in z, which gives the cantle its
                // thickness.
                cantleFront[0, col] = root + Vector3.forward * 0.012f;
                cantleFront[1, col] = tip + Vector3.forward * 0.012f;
                cantleBack[0, col] = root - Vector3.forward * 0.012f;
                cantleBack[1, col] = tip - Vector3.forward * 0.012f;
            }
            Slab(b.On("Spine1", m.Leather), cantleFront, cantleBack, 3f);

            foreach (int side in new[] { -1, 1 })
            {
                // Side flap with a row of rivets.
                Vector3[,] flapIn = new Vector3[6, 6];
                Vector3[,] flapOut = new Vector3[6, 6];
                for (int row = 0; row < 6; row++)
                {
                    // Flap rows run from z -0.33 to -0.01, just inside the seat span. The columns
                    // cover 56 to 98 degrees, mirrored by side.
                    float z = Mathf.Lerp(SeatBack + 0.05f, SeatFront - 0.07f, row / 5f);
                    for (int col = 0; col < 6; col++)
                    {
                        float theta = side * Mathf.Lerp(56f, 98f, col / 5f);
                        Vector3 at = Surf(r, z, theta, out Vector3 n, 0.24f);
                        // The flap is 0.014 thick, straddling the lift height.
                        flapIn[row, col] = at + n * (lift - 0.004f);
                        flapOut[row, col] = at + n * (lift + 0.01f);
                    }
                }
                Slab(b.On("Spine1", m.Leather), flapIn, flapOut, 3f);

                // This gives rivets at z -0.3, -0.225, -0.15 and -0.075, four per side; the next
                // step lands at about 0, past the bound.
                for (float z = -0.3f; z < -0.02f; z += 0.075f)
                {
                    Vector3 at = Surf(r, z, side * 60f, out Vector3 n, 0.24f);
                    MeshKit.Sphere(b.On("Spine1", m.Metal), at + n * (lift + 0.03f), 0.011f, 8, 5);
                }

                // Stirrup leather, ring and tread.
                Vector3 hang = Surf(r, -0.17f, side * 92f, out Vector3 hangN, 0.24f) + hangN * (lift + 0.02f);
                // The stirrup hangs at a fixed body-local height, not relative to the hang point.
                float stirrupY = 0.58f;
                // The leather is centred halfway between the hang point and the stirrup, raised
                // 0.04, and moved 0.012 outward.
                Vector3 leather = new Vector3(hang.x + side * 0.012f, (hang.y + stirrupY) * 0.5f + 0.04f, hang.z);
                MeshKit.Box(b.On("Spine1", m.Strap), leather,
                            new Vector3(0.008f, hang.y - stirrupY - 0.08f, 0.032f), Quaternion.identity, 6f);
                // The ring is turned 90 degrees about Z so that it hangs in the plane across the
                // body, just above the tread.
                MeshKit.Torus(b.On("Spine1", m.Metal), new Vector3(leather.x, stirrupY + 0.035f, hang.z),
                              Quaternion.Euler(0f, 0f, 90f), 0.045f, 0.008f, 14, 6, 1f, 1f);
                MeshKit.Box(b.On("Spine1", m.Metal), new Vector3(leather.x, stirrupY - 0.005f, hang.z),
                            new Vector3(0.06f, 0.01f, 0.06f), Quaternion.identity, 2f);
            }

            // The girth circles the barrel at the seat's z, tucked 0.01 under the saddle lift.
            Girth(b, "Spine1", 0f, lift - 0.01f, m.Strap, m.Metal);
        }

        // ---------------------------------------------------------------
        //  Saddlebags on both flanks, held by a band over the back.
        // ---------------------------------------------------------------
        private static void Bags(Build b, bool ride, Barding bard)
        {
            RestBody r = b.Rest;
            TierMats m = b.Materials;
            // Clearance of 0.07 under heavy barding, 0.045 under light and 0.025 bare keeps the
            // bags and band outside the coat and plates.
            float clear = bard == Barding.Heavy ? 0.07f : bard == Barding.Light ? 0.045f : 0.025f;

            // A pack with no saddle and no barding has nothing under the band, so it gets its own
            // pad and a girth near the bags.
            if (!ride && bard == Barding.None)
            {
                b.Shells.Add(new Shell
                {
                    Name = "BagPad",
                    Offset = 0.022f,
                    Mat = m.Pelt,
                    Hem = m.Strap,
                    UvTiles = 3f,
                    Include = v =>
                    {
                        Vector3 p = r.Verts[v];
                        return p.z > -0.66f && p.z < -0.3f && !IsLeg(r, v) && p.y > r.TopAt(p.z) - 0.2f;
                    }
                });
                Girth(b, "Spine", -0.34f, 0.01f, m.Strap, m.Metal);
            }

            float top = r.TopAt(BagZ);
            foreach (int side in new[] { -1, 1 })
            {
                // Only the x of this flank point is used, to find how far out the body reaches at
                // BagZ.
                Vector3 flank = Surf(r, BagZ, side * 96f, out _, 0.24f);
                // Bags grow with quality. At quality 3 they measure 0.13 wide, 0.295 tall and 0.36
                // long.
                float width = 0.1f + 0.01f * b.Quality;
                float height = 0.25f + 0.015f * b.Quality;
                float length = 0.3f + 0.02f * b.Quality;
                // The bag centre is pushed out by the clearance plus half its width. Its top
                // starts 0.1 below the back line.
                Vector3 centre = new Vector3(flank.x + side * (clear + width * 0.5f), top - 0.1f - height * 0.5f, BagZ);
                // The tilt is mirrored per side so that both bags lean the same way relative to
                // the body.
                Quaternion tilt = Quaternion.Euler(0f, 0f, -side * 6f);

                MeshBuilder bag = b.On("Spine", m.Leather);
                Pillow(bag, centre, new Vector3(width, height, length), tilt);
                // The flap box covers the upper part of the bag and is a little larger than the
                // bag, so it shows over its surface.
                Vector3 flap = centre + tilt * new Vector3(side * 0.006f, height * 0.3f, 0f);
                MeshKit.Box(bag, flap, new Vector3(width + 0.016f, height * 0.42f, length + 0.02f), tilt, 3f);

                // The strap runs down the outer face, and the buckle sits just outside it.
                Vector3 strap = centre + tilt * new Vector3(side * (width * 0.5f + 0.012f), height * 0.1f, 0f);
                MeshKit.Box(b.On("Spine", m.Strap), strap, new Vector3(0.006f, height * 0.55f, 0.04f), tilt, 6f);
                MeshKit.Box(b.On("Spine", m.Metal), strap + tilt * new Vector3(side * 0.004f, -height * 0.05f, 0f),
                            new Vector3(0.008f, 0.032f, 0.05f), tilt, 2f);
            }

            // The band uses 17 columns over ±96 degrees, and its two edges lie 0.07 apart in z
            // around BagZ.
            Vector3[,] bandIn = new Vector3[2, 17];
            Vector3[,] bandOut = new Vector3[2, 17];
            for (int edge = 0; edge < 2; edge++)
            {
                float z = BagZ + (edge == 0 ? -0.035f : 0.035f);
                for (int col = 0; col < 17; col++)
                {
                    float theta = Mathf.Lerp(-96f, 96f, col / 16f);
                    Vector3 at = Surf(r, z, theta, out Vector3 n, 0.24f);
                    bandIn[edge, col] = at + n * (clear - 0.004f);
                    bandOut[edge, col] = at + n * (clear + 0.006f);
                }
            }
            Slab(b.On("Spine", m.Strap), bandIn, bandOut, 6f);
        }

        // ---------------------------------------------------------------
        //  Heavy barding: lames down the back and neck, a plate on the face.
        // ---------------------------------------------------------------
        private static void Plates(Build b, bool ride, bool bags)
        {
            RestBody r = b.Rest;
            TierMats m = b.Materials;

            // Stepping from z 0.4 by -0.105 gives 11 lames, down to -0.65. With a saddle, the six
            // between -0.43 and 0.11 are skipped. With bags, lames behind z -0.3 spread only ±62
            // degrees so they stop above the bags.
            for (float z = 0.4f; z > -0.66f; z -= 0.105f)
            {
                // The saddle covers the back where it sits.
                if (!ride || z <= -0.43f || z >= 0.11f)
                    Lame(b, NearestSpine(r, z), z, 0.06f, bags && z < -0.3f ? 62f : 80f, 0.24f, m);
            }
            // The two neck lames wrap a thinner body, so they cast toward an axis only 0.17 deep.
            foreach (float z in new[] { 0.47f, 0.555f })
                Lame(b, "Neck", z, 0.05f, 66f, 0.17f, m);

            Vector3[,] faceIn = new Vector3[6, 7];
            Vector3[,] faceOut = new Vector3[6, 7];
            for (int row = 0; row < 6; row++)
            {
                // The face plate's 6 rows run from z 0.95 to 1.15 and narrow from a half-width of
                // 0.075 to 0.045.
                float z = Mathf.Lerp(0.95f, 1.15f, row / 5f);
                float halfWidth = Mathf.Lerp(0.075f, 0.045f, row / 5f);
                for (int col = 0; col < 7; col++)
                {
                    float x = Mathf.Lerp(-halfWidth, halfWidth, col / 6f);
                    // When the downward cast misses, a sloping fallback line stands in for the
                    // face surface.
                    if (!r.Cast(new Vector3(x, 1.8f, z), Vector3.down, out Vector3 hit, out _, 2f))
                        hit = new Vector3(x, 1.18f - (z - 0.95f) * 0.5f, z);
                    // The plate is lifted straight up rather than along the surface normal, so it
                    // stays 0.014 thick.
                    faceIn[row, col] = hit + Vector3.up * 0.018f;
                    faceOut[row, col] = hit + Vector3.up * 0.032f;
                }
            }
            Slab(b.On("Head", m.Plate), faceIn, faceOut, 4f);
            // A ridge runs along the centre column, from the first row to the last.
            Tube(b.On("Head", m.Metal), new List<Vector3>
            {
                faceOut[0, 3] + Vector3.up * 0.004f,
                faceOut[5, 3] + Vector3.up * 0.004f
            }, 0.007f, 6);
        }

        /// <summary>
        /// One curved plate band around station zc, with 3 rows at zc-half, zc and zc+half and 13
        /// columns over ±spread. The rows lift from 0.048 to 0.058 so the back edge stands proud,
        /// and every plate is 0.012 thick. Rivets go on the middle row at columns 1, 6 and 11,
        /// where column 6 is the top centre.
        /// </summary>
        private static void Lame(Build b, string bone, float zc, float half, float spread, float axisDepth, TierMats m)
        {
            RestBody r = b.Rest;
            Vector3[,] inner = new Vector3[3, 13];
            Vector3[,] outer = new Vector3[3, 13];
            for (int row = 0; row < 3; row++)
            {
                float z = zc - half + 2f * half * row / 2f;
                for (int col = 0; col < 13; col++)
                {
                    float theta = Mathf.Lerp(-spread, spread, col / 12f);
                    Vector3 at = Surf(r, z, theta, out Vector3 n, axisDepth);
                    float lift = 0.048f + 0.01f * row / 2f;
                    inner[row, col] = at + n * lift;
                    outer[row, col] = at + n * (lift + 0.012f);
                }
            }
            Slab(b.On(bone, m.Plate), inner, outer, 4f);

            MeshBuilder rivets = b.On(bone, m.Metal);
            foreach (int col in new[] { 1, 6, 11 })
                MeshKit.Sphere(rivets, outer[1, col], 0.01f, 8, 5);
        }

        // ---------------------------------------------------------------
        //  Light barding: studs spread over the coat, kept apart.
        // ---------------------------------------------------------------
        private static void Studs(Build b, bool ride, bool bags)
        {
            // Walks the rest vertices in index order and places studs greedily, so vertex order
            // decides which candidates win. Each stud rides on its vertex's dominant bone, pushed
            // 0.034 out along the vertex normal.
            RestBody r = b.Rest;
            List<Vector3> placed = new List<Vector3>();
            for (int v = 0; v < r.Verts.Length; v++)
            {
                Vector3 p = r.Verts[v];
                string bone = r.DominantBoneName(v);
                if (p.z < -0.6f || p.z > 0.4f || p.y < 0.78f || IsLeg(r, v) || bone == "Neck" || bone == "Head")
                    continue;
                // Skips the saddle footprint: z from -0.5 to 0.16 within 0.3 of the back line.
                if (ride && p.z > -0.5f && p.z < 0.16f && p.y > r.TopAt(p.z) - 0.3f)
                    continue;
                // Skips a z band 0.24 either side of the saddlebags.
                if (bags && Mathf.Abs(p.z - BagZ) < 0.24f)
                    continue;

                bool crowded = false;
                foreach (Vector3 other in placed)
                {
                    // 0.0144 is 0.12 squared, so two studs are never closer than 0.12.
                    if ((other - p).sqrMagnitude < 0.0144f)
                    {
                        crowded = true;
                        break;
                    }
                }
                if (crowded) continue;

                placed.Add(p);
                MeshKit.Sphere(b.On(bone, b.Materials.Metal), p + r.Normals[v] * 0.034f, 0.013f, 8, 5);
            }
        }

        // Band all the way round the barrel at `z`, with a buckle on one side.
        private static void Girth(Build b, string bone, float z, float offset, Material strap, Material metal)
        {
            RestBody r = b.Rest;
            Vector3[,] inner = new Vector3[2, 25];
            Vector3[,] outer = new Vector3[2, 25];
            float axisY = (r.TopAt(z) + 0.62f) * 0.5f;
            for (int edge = 0; edge < 2; edge++)
            {
                float ez = z + (edge == 0 ? -0.025f : 0.025f);
                for (int i = 0; i < 25; i++)
                {
                    float angle = i * 360f / 24f;
                    Vector3 dir = new Vector3(Mathf.Sin(angle * Mathf.Deg2Rad), Mathf.Cos(angle * Mathf.Deg2Rad), 0f);
                    Vector3 centre = new Vector3(0f, axisY, ez);
                    if (!r.Cast(centre + dir * 1.2f, -dir, out Vector3 hit, out Vector3 n, 2f))
                    {
                        hit = centre + Vector3.Scale(dir, new Vector3(0.22f, 0.26f, 0f));
                        n = dir;
                    }
                    inner[edge, i] = hit + n * (offset + 0.004f);
                    outer[edge, i] = hit + n * (offset + 0.012f);
                }
            }
            Slab(b.On(bone, strap), inner, outer, 6f);

            // Column 6 lies at 90 degrees, where dir is +x, so the buckle sits on the +x flank
            // midway between the two edges.
            Vector3 buckle = outer[0, 6] * 0.5f + outer[1, 6] * 0.5f;
            MeshKit.Box(b.On(bone, metal), buckle + Vector3.right * 0.006f,
                        new Vector3(0.012f, 0.05f, 0.06f), Quaternion.identity, 2f);
        }

        /// <summary>
        /// Picks the spine bone whose rest position is closest in z to the station, so each lame
        /// follows the part of the back it covers.
        /// </summary>
        private static string NearestSpine(RestBody r, float z)
        {
            string best = "Spine1";
            float bestDist = float.MaxValue;
            foreach (string bone in SpineBones)
            {
                float dist = Mathf.Abs(r.BonePosition(bone).z - z);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = bone;
                }
            }
            return best;
        }

        /// Point on the body at station `z`, `thetaDeg` round from the top of the back,
        /// found by casting in towards an axis `axisDepth` below the back line.
        private static Vector3 Surf(RestBody r, float z, float thetaDeg, out Vector3 normal, float axisDepth = 0.24f)
        {
            float rad = thetaDeg * Mathf.Deg2Rad;
            Vector3 dir = new Vector3(Mathf.Sin(rad), Mathf.Cos(rad), 0f);
            Vector3 axis = new Vector3(0f, r.TopAt(z) - axisDepth, z);
            if (r.Cast(axis + dir * 1.2f, -dir, out Vector3 hit, out normal, 2f))
            {
                normal = (normal * 0.4f + dir * 0.6f).normalized;
                return hit;
            }
            // On a miss the point falls on an ellipse round the axis. At theta 0 it lands at
            // axis.y + axisDepth, which is exactly the back line TopAt(z).
            normal = dir;
            return axis + Vector3.Scale(dir, new Vector3(0.21f, axisDepth, 0f));
        }

        // ---------------------------------------------------------------
        //  Mesh helpers
        // ---------------------------------------------------------------

        /// Closed slab between two matching grids: both faces plus the rim.
        private static void Slab(MeshBuilder mb, Vector3[,] inner, Vector3[,] outer, float uvPerMeter)
        {
            int rows = inner.GetLength(0);
            int cols = inner.GetLength(1);

            Vector3 Mid(int row, int col) => (inner[row, col] + outer[row, col]) * 0.5f;

            // A point one step in from the rim, so each rim face can tell which way is out.
            Vector3 Inside(int row, int col)
            {
                // For a grid only two rows deep, row 0 maps to row 1 and row 1 to row 0, so the
                // inside point is the middle of the opposite edge.
                int inRow = rows < 2 ? row : row == 0 ? 1 : row == rows - 1 ? rows - 2 : row;
                int inCol = cols < 2 ? col : col == 0 ? 1 : col == cols - 1 ? cols - 2 : col;
                return Mid(inRow, inCol);
            }

            // Each face is built with the other grid as its reference, so both sets of normals
            // point away from the slab's middle.
            Grid(mb, outer, inner, uvPerMeter);
            Grid(mb, inner, outer, uvPerMeter);

            // Walks the border once: the top row forward, down the last column, the bottom row
            // backward, then up the first column. A 2 by 13 grid gives 26 rim cells, 2 times (rows
            // + cols) minus 4.
            List<(int, int)> rim = new List<(int, int)>();
            for (int c = 0; c < cols; c++) rim.Add((0, c));
            for (int rr = 1; rr < rows; rr++) rim.Add((rr, cols - 1));
            for (int c = cols - 2; c >= 0; c--) rim.Add((rows - 1, c));
            for (int rr = rows - 2; rr > 0; rr--) rim.Add((rr, 0));

            for (int k = 0; k < rim.Count; k++)
            {
                (int r0, int c0) = rim[k];
                (int r1, int c1) = rim[(k + 1) % rim.Count];
                Vector3 outA = outer[r0, c0];
                Vector3 outB = outer[r1, c1];
                Vector3 inB = inner[r1, c1];
                Vector3 inA = inner[r0, c0];
                Vector3 n = Vector3.Cross(outB - outA, inA - outA).normalized;
                Vector3 centre = (outA + outB + inB + inA) * 0.25f;
                Vector3 inside = (Inside(r0, c0) + Inside(r1, c1)) * 0.5f;
                // Flips the rim normal to point from the slab's interior out through the rim face.
                if (Vector3.Dot(n, centre - inside) < 0f) n = -n;
                Face(mb, outA, outB, inB, inA, n, uvPerMeter);
            }
        }

        /// One face of a slab; normals point away from `other`.
        private static void Grid(MeshBuilder mb, Vector3[,] p, Vector3[,] other, float uvPerMeter)
        {
            int rows = p.GetLength(0);
            int cols = p.GetLength(1);
            int[,] idx = new int[rows, cols];
            float[] down = new float[cols];
            for (int i = 0; i < rows; i++)
            {
                float across = 0f;
                for (int j = 0; j < cols; j++)
                {
                    Vector3 du = p[Mathf.Min(i + 1, rows - 1), j] - p[Mathf.Max(i - 1, 0), j];
                    Vector3 dv = p[i, Mathf.Min(j + 1, cols - 1)] - p[i, Mathf.Max(j - 1, 0)];
                    Vector3 n = Vector3.Cross(du, dv).normalized;
                    if (Vector3.Dot(n, p[i, j] - other[i, j]) < 0f) n = -n;
                    if (i > 0) down[j] += (p[i, j] - p[i - 1, j]).magnitude;
                    if (j > 0) across += (p[i, j] - p[i, j - 1]).magnitude;
                    idx[i, j] = mb.Add(p[i, j], n, new Vector2(down[j], across) * uvPerMeter);
                }
            }
            for (int i = 0; i + 1 < rows; i++)
            {
                for (int j = 0; j + 1 < cols; j++)
                {
                    int a = idx[i, j];
                    int b = idx[i, j + 1];
                    int c = idx[i + 1, j + 1];
                    int d = idx[i + 1, j];
                    Vector3 winding = Vector3.Cross(p[i, j + 1] - p[i, j], p[i + 1, j + 1] - p[i, j]);
                    Vector3 facing = mb.Normals[a] + mb.Normals[c];
                    // Chooses the quad's index order so that its winding agrees with the averaged
                    // vertex normals at opposite corners.
                    if (Vector3.Dot(winding, facing) >= 0f) mb.Quad(a, b, c, d);
                    else mb.Quad(a, d, c, b);
                }
            }
        }

        /// <summary>
        /// Flat quad with one shared normal. Its UV size comes from the lengths of the a to b and a
        /// to d edges. The winding is flipped when the a, b, c triangle faces away from n.
        /// </summary>
        private static void Face(MeshBuilder mb, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 n, float uvPerMeter)
        {
            float u = (b - a).magnitude * uvPerMeter;
            float v = (d - a).magnitude * uvPerMeter;
            int ia = mb.Add(a, n, new Vector2(0f, 0f));
            int ib = mb.Add(b, n, new Vector2(u, 0f));
            int ic = mb.Add(c, n, new Vector2(u, v));
            int id = mb.Add(d, n, new Vector2(0f, v));
            if (Vector3.Dot(Vector3.Cross(b - a, c - a), n) >= 0f)
            {
                mb.Quad(ia, ib, ic, id);
                return;
            }
            mb.Quad(ia, id, ic, ib);
        }

        /// Round tube along `path` with spherical end caps.
        private static void Tube(MeshBuilder mb, List<Vector3> path, float radius, int seg)
        {
            if (path.Count < 2) return;

            int count = path.Count;
            int[,] idx = new int[count, seg + 1];
            Vector3 lastSide = Vector3.zero;
            float length = 0f;
            for (int i = 0; i < count; i++)
            {
                Vector3 fwd = (path[Mathf.Min(i + 1, count - 1)] - path[Mathf.Max(i - 1, 0)]).normalized;
                Vector3 side = i == 0
                    ? Vector3.Cross(fwd, Mathf.Abs(fwd.y) < 0.9f ? Vector3.up : Vector3.right).normalized
                    : Vector3.Cross(Vector3.Cross(fwd, lastSide), fwd).normalized;
                // Falls back to a side vector built from Vector3.forward when the projection
                // collapses.
                if (side.sqrMagnitude < 0.5f)
                    side = Vector3.Cross(fwd, Vector3.forward).normalized;
                lastSide = side;
                Vector3 up = Vector3.Cross(side, fwd);
                if (i > 0) length += (path[i] - path[i - 1]).magnitude;
                // The loop makes seg + 1 columns, so the last repeats the first at angle 2π and
                // lets U run from 0 to 1 without wrapping.
                for (int j = 0; j <= seg; j++)
                {
                    float angle = j * Mathf.PI * 2f / seg;
                    Vector3 n = side * Mathf.Cos(angle) + up * Mathf.Sin(angle);
                    idx[i, j] = mb.Add(path[i] + n * radius, n, new Vector2((float)j / seg, length * 4f));
                }
            }
            for (int i = 0; i + 1 < count; i++)
            {
                for (int j = 0; j < seg; j++)
                {
                    int a = idx[i, j];
                    int b = idx[i, j + 1];
                    int c = idx[i + 1, j + 1];
                    int d = idx[i + 1, j];
                    Vector3 pa = mb.Vertices[a];
                    Vector3 pb = mb.Vertices[b];
                    Vector3 pc = mb.Vertices[c];
                    if (Vector3.Dot(Vector3.Cross(pb - pa, pc - pa), mb.Normals[a] + mb.Normals[c]) >= 0f)
                        mb.Quad(a, b, c, d);
                    else
                        mb.Quad(a, d, c, b);
                }
            }
            // Spheres of the same radius at both ends close the open rings.
            MeshKit.Sphere(mb, path[0], radius, seg, 4);
            MeshKit.Sphere(mb, path[count - 1], radius, seg, 4);
        }

        private static void Pillow(MeshBuilder mb, Vector3 c, Vector3 size, Quaternion rot)
        {
            // A narrower box inside a slightly oversized ellipsoid gives a soft, rounded bag
            // shape.
            MeshKit.Box(mb, c, new Vector3(size.x * 0.82f, size.y, size.z * 0.94f), rot, 3f);
            MeshKit.Ellipsoid(mb, c, size * 0.53f, rot, 14, 8);
        }

        /// Cuts the triangles `s.Include` accepts out of the body, pushes them out by
        /// `s.Offset` and folds a hem back under every open edge (submesh 1).
        private static Mesh MakeShell(RestBody r, Shell s, bool skinned)
        {
            // Include is asked once per source vertex, and a triangle is kept only when all three
            // of its vertices pass.
            int count = r.Verts.Length;
            bool[] included = new bool[count];
            for (int v = 0; v < count; v++)
                included[v] = s.Include(v);

            // Weld split vertices by position so seams share one normal and one edge.
            int[] key = new int[count];
            Dictionary<Vector3Int, int> weld = new Dictionary<Vector3Int, int>();
            Dictionary<int, Vector3> normalSum = new Dictionary<int, Vector3>();
            for (int v = 0; v < count; v++)
            {
                Vector3 p = r.Verts[v];
                // Cells are 1/2000 of a unit, so split copies of a vertex land in one cell.
                // normalSum adds up the normals in each cell, which gives every copy the same
                // averaged normal.
                Vector3Int cell = new Vector3Int(Mathf.RoundToInt(p.x * 2000f), Mathf.RoundToInt(p.y * 2000f),
                                                 Mathf.RoundToInt(p.z * 2000f));
                if (!weld.TryGetValue(cell, out int first))
                    weld[cell] = first = v;
                key[v] = first;
                normalSum[first] = (normalSum.TryGetValue(first, out Vector3 sum) ? sum : Vector3.zero) + r.Normals[v];
            }

            List<int> picked = new List<int>();
            for (int t = 0; t + 2 < r.Tris.Length; t += 3)
            {
                int a = r.Tris[t];
                int b = r.Tris[t + 1];
                int c = r.Tris[t + 2];
                if (included[a] && included[b] && included[c])
                {
                    picked.Add(a);
                    picked.Add(b);
                    picked.Add(c);
                }
            }
            // null means this shell covers nothing on this body, and callers skip it.
            if (picked.Count == 0) return null;

            List<Vector3> verts = new List<Vector3>();
            List<Vector3> norms = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<BoneWeight> weights = new List<BoneWeight>();
            Dictionary<int, int> map = new Dictionary<int, int>();

            // Outer vertices at the full offset are shared per source vertex through map. Any
            // other push adds a new vertex on each call, so hem inner edges never share vertices.
            // UVs wrap around an axis 0.24 below the back line: u follows z and v follows the
            // angle. Missing weights fall back to default.
            int Vert(int src, float push, bool outerSide)
            {
                int slot = outerSide ? src : -1 - src;
                if (push == s.Offset && map.TryGetValue(slot, out int known))
                    return known;
                Vector3 dir = normalSum[key[src]].normalized;
                Vector3 pos = r.Verts[src] + dir * push;
                verts.Add(pos);
                norms.Add(dir);
                float axisY = r.TopAt(pos.z) - 0.24f;
                uvs.Add(new Vector2(pos.z * s.UvTiles, Mathf.Atan2(pos.x, pos.y - axisY) * 0.25f * s.UvTiles));
                weights.Add(r.Weights == null || src >= r.Weights.Length ? default(BoneWeight) : r.Weights[src]);
                if (push == s.Offset)
                    map[slot] = verts.Count - 1;
                return verts.Count - 1;
            }

            List<int> faces = new List<int>();
            Dictionary<long, int> edgeUse = new Dictionary<long, int>();
            for (int t = 0; t < picked.Count; t += 3)
            {
                faces.Add(Vert(picked[t], s.Offset, true));
                faces.Add(Vert(picked[t + 1], s.Offset, true));
                faces.Add(Vert(picked[t + 2], s.Offset, true));
                for (int k = 0; k < 3; k++)
                {
                    // Edges are keyed on welded vertices, so a seam edge between split copies
                    // still counts as used twice and is not treated as open.
                    long edge = EdgeKey(key[picked[t + k]], key[picked[t + (k + 1) % 3]]);
                    edgeUse[edge] = (edgeUse.TryGetValue(edge, out int uses) ? uses : 0) + 1;
                }
            }

            List<int> hem = new List<int>();
            for (int t = 0; t < picked.Count; t += 3)
            {
                for (int k = 0; k < 3; k++)
                {
                    int a = picked[t + k];
                    int b = picked[t + (k + 1) % 3];
                    // An edge used by exactly one kept triangle borders the cut-out.
                    if (edgeUse[EdgeKey(key[a], key[b])] != 1) continue;

                    int outA = Vert(a, s.Offset, true);
                    int outB = Vert(b, s.Offset, true);
                    int inA = Vert(a, s.Offset - s.HemDepth, false);
                    int inB = Vert(b, s.Offset - s.HemDepth, false);
                    // The two triangle pairs cover the same quad with opposite windings, which
                    // makes the hem strip visible from both sides.
                    hem.AddRange(new[] { outA, inB, outB, outA, inA, inB, outA, outB, inB, outA, inB, inA });
                }
            }

            if (skinned)
            {
                for (int v = 0; v < verts.Count; v++)
                {
                    // RootToMesh carries the root-relative measurements into the body mesh's
                    // space, which is where the bind poses expect the vertices.
                    verts[v] = r.RootToMesh.MultiplyPoint3x4(verts[v]);
                    norms[v] = r.RootToMesh.MultiplyVector(norms[v]).normalized;
                }
            }

            Mesh mesh = new Mesh { name = "WolfRiding_" + s.Name };
            // Above 65000 vertices the mesh switches to 32-bit indices, because 16-bit indices
            // reach only 65535.
            if (verts.Count > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            mesh.SetUVs(0, uvs);
            mesh.subMeshCount = 2;
            // Submesh 0 is the outer surface and submesh 1 is the hem, matching the order of the
            // shell's two materials.
            mesh.SetTriangles(faces, 0, true);
            mesh.SetTriangles(hem, 1, true);
            if (skinned)
            {
                mesh.boneWeights = weights.ToArray();
                mesh.bindposes = r.BindPoses;
            }
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Order-independent key for an edge: the smaller index goes in the high 32 bits. Both (5,
        /// 3) and (3, 5) give 3 &lt;&lt; 32 | 5.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            if (a >= b) return ((long)b << 32) | (uint)a;
            return ((long)a << 32) | (uint)b;
        }

        /// <summary>
        /// Recipe for one cloth shell. Include decides per rest vertex. Offset is the outward push.
        /// HemDepth is how far the hem folds back under the edge, 0.02 unless set. UvTiles scales
        /// the wrapped UVs.
        /// </summary>
        private sealed class Shell
        {
            public Func<int, bool> Include;
            public float Offset;
            public Material Mat;
            public Material Hem;
            public string Name;
            public float HemDepth = 0.02f;
            public float UvTiles = 4f;
        }

        /// <summary>
        /// Everything Compose collects before baking. On returns one builder per bone and material
        /// pair, creating the bone's PartSet on first use, so pieces with the same bone and
        /// material merge into one mesh.
        /// </summary>
        private sealed class Build
        {
            public RestBody Rest;
            public TierMats Materials;
            public int Quality;
            public readonly Dictionary<string, PartSet> Rigid = new Dictionary<string, PartSet>();
            public readonly List<Shell> Shells = new List<Shell>();

            public MeshBuilder On(string bone, Material mat)
            {
                if (!Rigid.TryGetValue(bone, out PartSet set))
                    Rigid[bone] = set = new PartSet();
                return set[mat];
            }
        }

        /// <summary>
        /// Finished meshes for one cache key. Rigid entries are bone, mesh and material; shell
        /// entries are name, mesh and the outer and hem materials.
        /// </summary>
        private sealed class Baked
        {
            public readonly List<(string, Mesh, Material)> Rigid = new List<(string, Mesh, Material)>();
            public readonly List<(string, Mesh, Material[])> Shells = new List<(string, Mesh, Material[])>();
        }
    }
}
