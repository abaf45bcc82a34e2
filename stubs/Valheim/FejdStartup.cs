// Stand-in for the game's FejdStartup: the start menu. The members src/Dev uses to start or join a
// world are only compiled; starting the stand-in game is StandInGame.Start.
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;

    public World m_world;
    public bool m_startingWorld;

    public void Awake() => instance = this;

    public void TransitionToMainScene() { }

    public void SetServerToJoin(ServerJoinData serverJoinData) { }

    public void JoinServer() { }
}

public class ServerJoinData
{
    public ServerJoinData(ServerJoinDataDedicated server) { }
}

public class ServerJoinDataDedicated
{
    public ServerJoinDataDedicated(string address) { }
}
