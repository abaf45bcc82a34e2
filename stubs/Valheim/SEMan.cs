// Stand-in for the game's SEMan: a character's status effects. There are none here, so speed
// passes through unchanged (the plugin's patch is what changes it).
using UnityEngine;

public class SEMan
{
    public Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
    }
}
