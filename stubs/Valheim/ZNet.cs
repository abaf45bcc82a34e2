// Stand-in for the game's ZNet: the one local peer, which is also the server, and the world's clock.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public void Awake() => instance = this;

    public bool IsServer() => true;

    // World time: it starts with the world and runs with game time.
    public DateTime GetTime() => new DateTime(0L) + TimeSpan.FromSeconds(Time.time);

    // No other peers here.
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>();

    public ZNetPeer GetServerPeer() => null;

    // Only compiled: src/Dev starts a world server in the real game.
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }

    public static void ResetServerHost() { }
}

public class ZNetPeer
{
    public long m_uid;
}
