// Stand-in for the game's ZSyncAnimation: the animator parameters a character sets, kept by hash
// so they can be read back.
using System.Collections.Generic;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, bool> m_bools = new Dictionary<int, bool>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetFloat(int hash, float value) => m_floats[hash] = value;

    public void SetBool(int hash, bool value) => m_bools[hash] = value;

    public float GetFloat(int hash) => m_floats.TryGetValue(hash, out float value) ? value : 0f;
}
