// Stand-in for the game's Growup: a cub that would turn into the grown creature after m_growTime
// seconds. Nothing grows here; src/Dev only holds it back.
using UnityEngine;

public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
}
