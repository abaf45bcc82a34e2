/*
 * Owns the visual tack objects added to a creature and adds their renderers to the creature's LOD
 * group, so they change detail level along with it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WolfRiding.Visual
{
    internal sealed class LookParts : MonoBehaviour
    {
        private readonly List<GameObject> _parts = new List<GameObject>();
        private LODGroup _lod;

        public void Add(GameObject go) => _parts.Add(go);

        /// <summary>
        /// Call this after the parts are added; renderers of parts added later are not joined.
        /// </summary>
        public void JoinLod(Transform root)
        {
            _lod = root.GetComponentInChildren<LODGroup>();
            if (_lod == null) return;
            var mine = new List<Renderer>();
            foreach (var part in _parts)
                if (part != null) mine.AddRange(part.GetComponentsInChildren<Renderer>(true));
            SetLod(mine, true);
        }

        /// <summary>
        /// Rebuilds each LOD level without this component's renderers, then adds them back when add
        /// is true, so repeated joins never create duplicate entries.
        /// </summary>
        private void SetLod(List<Renderer> mine, bool add)
        {
            if (_lod == null) return;
            var lods = _lod.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                var list = new List<Renderer>();
                foreach (var r in lods[i].renderers)
                    if (r != null && !mine.Contains(r)) list.Add(r);
                if (add) list.AddRange(mine);
                lods[i].renderers = list.ToArray();
            }
            _lod.SetLODs(lods);
        }

        public void ClearTints()
        {
            foreach (var part in _parts)
                if (part != null)
                    foreach (var r in part.GetComponentsInChildren<Renderer>(true))
                        r.SetPropertyBlock(null);
        }

        /// <summary>
        /// Takes the parts' renderers out of the LOD group before destroying the parts, so the
        /// group does not keep entries for destroyed renderers.
        /// </summary>
        private void OnDestroy()
        {
            if (_lod != null)
            {
                var mine = new List<Renderer>();
                foreach (var part in _parts)
                    if (part != null) mine.AddRange(part.GetComponentsInChildren<Renderer>(true));
                SetLod(mine, false);
            }
            foreach (var part in _parts)
                if (part != null) Destroy(part);
            _parts.Clear();
        }
    }
}
