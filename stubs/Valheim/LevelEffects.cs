// Stand-in for the game's LevelEffects: per-level looks of a creature's visual; a starred creature
// is drawn larger.
using System;
using System.Collections.Generic;
using UnityEngine;

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
        public float m_hue;
        public float m_saturation;
        public float m_value;
        public GameObject m_enableObject;
    }

    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();

    // Level 2 takes the first setup's scale, level 3 the second's.
    public void SetupLevelVisualization(int level)
    {
        if (level >= 2 && level - 2 < m_levelSetups.Count) transform.localScale = Vector3.one * m_levelSetups[level - 2].m_scale;
    }
}
