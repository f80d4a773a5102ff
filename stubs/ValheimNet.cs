// Stand-in for Valheim's networking (ZNet, ZNetScene, ZNetView, ZDO): not the real game. There is one peer and
// it owns everything: world time runs on the frame clock, each network view gets its own ZDO of named values,
// and an RPC calls the handler registered under its name at once, with this peer as sender.
using System;
using System.Collections.Generic;
using UnityEngine;

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => (UserID, ID).GetHashCode();
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>
/// Values here are kept by name and only in memory, while the game's ZDO keys them by hashed name
/// and saves and syncs them with the world.
/// </summary>
public sealed class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

    public ZDO(ZDOID uid) => m_uid = uid;

    public ZDOID m_uid;

    public void Set(string name, string value) => _values[name] = value;
    public void Set(string name, bool value) => _values[name] = value;
    public void Set(string name, int value) => _values[name] = value;
    public void Set(string name, long value) => _values[name] = value;
    public void Set(string name, float value) => _values[name] = value;
    public string GetString(string name, string defaultValue = "") => _values.TryGetValue(name, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => _values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => _values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => _values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;
    public float GetFloat(string name, float defaultValue = 0f) => _values.TryGetValue(name, out var v) && v is float f ? f : defaultValue;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private DateTime _time = new DateTime(2000, 1, 1);
    private long _uid;

    private void Awake()
    {
        instance = this;
        _uid = new System.Random().NextInt64(1, long.MaxValue);
    }

    private void Update() => _time = _time.AddSeconds(Time.deltaTime);

    public DateTime GetTime() => _time;
    // As sleeping skips time.
    public void SetTime(DateTime time) => _time = time;
    public long GetUID() => _uid;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> _instances = new Dictionary<ZDOID, ZNetView>();
    private uint _nextId;

    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Find(prefab => prefab != null && prefab.name == name);

    public GameObject FindInstance(ZDOID id) =>
        _instances.TryGetValue(id, out var view) && view != null ? view.gameObject : null;

    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null) _instances.Remove(view.GetZDO().m_uid);
        UnityEngine.Object.Destroy(go);
    }

    internal ZDO CreateZDO(ZNetView view)
    {
        var zdo = new ZDO(new ZDOID(ZNet.instance.GetUID(), ++_nextId));
        _instances[zdo.m_uid] = view;
        return zdo;
    }
}

public class ZNetView : MonoBehaviour
{
    private readonly Dictionary<string, Delegate> _rpcs = new Dictionary<string, Delegate>();
    private ZDO m_zdo;

    private void Awake() => m_zdo = ZNetScene.instance != null ? ZNetScene.instance.CreateZDO(this) : null;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    // This peer owns every object.
    public bool IsOwner() => IsValid();

    public void Register<T>(string name, Action<long, T> f) => _rpcs[name] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => _rpcs[name] = f;

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!_rpcs.TryGetValue(method, out var handler)) return;
        var args = new object[parameters.Length + 1];
        args[0] = ZNet.instance.GetUID();
        parameters.CopyTo(args, 1);
        try
        {
            handler.DynamicInvoke(args);
        }
        catch (System.Reflection.TargetInvocationException ex)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
        }
    }
}
