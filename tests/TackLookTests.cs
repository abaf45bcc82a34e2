using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WolfRiding.Core;
using WolfRiding.Example;
using WolfRiding.Gameplay;
using WolfRiding.Visual;
using Xunit;

namespace WolfRiding.Tests
{
    // The geometry the tack is measured off and built from: casts on the rest body, cloth shells cut
    // with their hems, and a body that a shell finds nothing on.
    [Collection("plugin")]
    public class TackLookTests
    {
        [Fact]
        public void CastsOnTheRestBodyHitTheBackAndMissBesideIt()
        {
            var rest = TackModel.WolfRest();
            Assert.True(rest.Cast(new Vector3(0f, 3f, -0.1f), Vector3.down, out var hit, out var normal, 5f));
            // The stand-in wolf's back line runs at 1.0 to 1.1 m.
            Assert.InRange(hit.y, 0.95f, 1.15f);
            Assert.True(normal.y > 0.5f, $"the back faces up: {normal}");
            // Beside the body, and short of it.
            Assert.False(rest.Cast(new Vector3(2f, 3f, -0.1f), Vector3.down, out _, out _, 5f));
            Assert.False(rest.Cast(new Vector3(0f, 3f, -0.1f), Vector3.down, out _, out _, 1f));
        }

        [Fact]
        public void TheCoatIsCutFromTheBodyWithAHemAndSkinnedWithIt()
        {
            Play.Fresh();
            Play.Commands("spawn Wolf", "tame", "give WolfRiding_LightBarding 1", "use WolfRiding_LightBarding");
            var body = RestBody.BodyRenderer(Host.Target.transform);
            var coat = Host.Target.GetComponentsInChildren<SkinnedMeshRenderer>().Single(r => r.name == "WolfRiding_Coat");
            var mesh = coat.sharedMesh;
            Assert.Equal(2, mesh.subMeshCount);
            Assert.Equal(body.bones, coat.bones);
            Assert.Equal(body.sharedMesh.bindposes, mesh.bindposes);
            Assert.Equal(mesh.vertexCount, mesh.boneWeights.Length);
            // Each open edge gets a quad twice (both faces): outer A, inner B, outer B / outer A,
            // inner A, inner B ...; the inner edge lies the hem's depth under the outer one.
            var hem = mesh.GetTriangles(1);
            Assert.True(hem.Length > 0 && hem.Length % 12 == 0, $"hem indices {hem.Length}");
            var v = mesh.vertices;
            Assert.Equal(0.03f, Vector3.Distance(v[hem[0]], v[hem[4]]), 3);
        }

        [Fact]
        public void ABodyTheShellFindsNothingOnGetsOnlyRigidParts()
        {
            // A small body well ahead of where the bag pad is cut (z -0.66 to -0.3).
            var root = new GameObject("Tiny");
            var skin = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
            skin.transform.SetParent(root.transform, false);
            var mesh = new Mesh();
            mesh.SetVertices(new List<Vector3> { new Vector3(0f, 1f, 1.9f), new Vector3(0.1f, 1f, 2f), new Vector3(-0.1f, 1f, 2f) });
            mesh.SetNormals(new List<Vector3> { Vector3.up, Vector3.up, Vector3.up });
            mesh.SetTriangles(new List<int> { 0, 1, 2 }, 0);
            skin.sharedMesh = mesh;
            skin.bones = new Transform[0];
            try
            {
                var look = TackModel.BuildOnWolf(new BodyRig(root.transform), TackKind.Saddlebags, 1);
                Assert.Equal(new[] { skin }, root.GetComponentsInChildren<SkinnedMeshRenderer>(true));
                Assert.NotEmpty(root.GetComponentsInChildren<MeshRenderer>(true));
                Assert.Null(TackModel.BuildOnWolf(new BodyRig(root.transform), TackKind.None, 1));
            }
            finally { Object.DestroyImmediate(root); }
        }
    }
}
