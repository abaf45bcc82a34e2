// Stand-in for the game's GameCamera: each frame it sits m_distance behind the local player's eye
// along the player's look, looking along it.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;

    public float m_distance = 4f;
    public float m_smoothness = 0.1f;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        Vector3 dir = player.GetLookDir();
        transform.SetPositionAndRotation(GetOffsetedEyePos() - dir * m_distance, Quaternion.LookRotation(dir));
    }

    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return transform.position;
        return player.transform.position + GetCameraBaseOffset(player) + GetCameraOffset(player);
    }

    // The eye's height over the player's feet.
    public Vector3 GetCameraBaseOffset(Player player) => player.GetHeadPoint() - player.transform.position;

    // No over-the-shoulder shift here.
    public Vector3 GetCameraOffset(Player player) => Vector3.zero;
}
