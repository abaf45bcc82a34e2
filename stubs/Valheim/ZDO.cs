// Stand-in for the game's ZDO: one networked object's values by hashed key, and who owns it.
using System.Collections.Generic;

public class ZDO
{
    public ZDOID m_uid;

    // Bumped on every change, so a reader can tell whether anything moved since it last looked.
    public uint DataRevision;

    private long m_owner;
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    private static uint s_nextID;

    public ZDO()
    {
        m_uid = new ZDOID(ZDOMan.GetSessionID(), ++s_nextID);
    }

    public void Set(int hash, int value) => SetValue(hash, value);
    public void Set(int hash, float value) => SetValue(hash, value);
    public void Set(int hash, long value) => SetValue(hash, value);
    public void Set(int hash, string value) => SetValue(hash, value);
    public void Set(int hash, bool value) => SetValue(hash, value);
    public void Set(int hash, byte[] value) => SetValue(hash, value);

    public int GetInt(int hash, int defaultValue = 0) => GetValue(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => GetValue(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => GetValue(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => GetValue(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetValue(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => GetValue(hash, defaultValue);

    public bool HasOwner() => m_owner != 0L;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        m_owner = uid;
        DataRevision++;
    }

    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private void SetValue(int hash, object value)
    {
        // Setting the value a key already holds is no change.
        if (m_values.TryGetValue(hash, out object old) && Equals(old, value)) return;
        m_values[hash] = value;
        DataRevision++;
    }

    // A key stored with another type reads as missing, as each type keeps its own values.
    private T GetValue<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T typed ? typed : defaultValue;
}

// The id of a ZDO: the peer that made it and a running number.
public struct ZDOID
{
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
}
