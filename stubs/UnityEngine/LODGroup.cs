// Stand-in for UnityEngine's LODGroup: the detail levels and their renderers, as plain data.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        [SerializeField]
        private LOD[] m_LODs = new LOD[0];

        public LOD[] GetLODs() => (LOD[])m_LODs.Clone();

        public void SetLODs(LOD[] lods) => m_LODs = (LOD[])lods.Clone();
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }
}
