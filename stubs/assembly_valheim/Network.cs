// Plain stand-in for the game's networking (ZNet, ZDO, ZDOID, ZDOMan, ZNetView, ZNetScene, ZRoutedRpc,
// ZSyncAnimation, StringExtensionMethods): only what the plugin calls. One process stands in for
// every peer: this process is peer ZDOMan.GetSessionID(); a ZDO whose owner is another id is one this
// peer does not run, and routed RPCs call the handlers registered in this process.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // A fixed hash (FNV-1a) that is the same on every run, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        uint hash = 2166136261u;
        foreach (char ch in str)
        {
            hash = (hash ^ ch) * 16777619u;
        }
        return (int)hash;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool Equals(ZDOID other)
    {
        return UserID == other.UserID && ID == other.ID;
    }

    public override bool Equals(object obj)
    {
        return obj is ZDOID other && Equals(other);
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() * 397 ^ ID.GetHashCode();
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.Equals(b);
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !a.Equals(b);
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();

    public ZDO(ZDOID id, long owner, int prefab)
    {
        m_uid = id;
        m_owner = owner;
        m_prefab = prefab;
    }

    // Bumps on every change of a stored value.
    public uint DataRevision { get; private set; }

    public float GetFloat(int hash, float defaultValue = 0f)
    {
        return m_floats.TryGetValue(hash, out float value) ? value : defaultValue;
    }

    public float GetFloat(string name, float defaultValue = 0f)
    {
        return GetFloat(name.GetStableHashCode(), defaultValue);
    }

    public int GetInt(int hash, int defaultValue = 0)
    {
        return m_ints.TryGetValue(hash, out int value) ? value : defaultValue;
    }

    public long GetLong(int hash, long defaultValue = 0L)
    {
        return m_longs.TryGetValue(hash, out long value) ? value : defaultValue;
    }

    public void Set(int hash, float value)
    {
        Store(m_floats, hash, value);
    }

    public void Set(string name, float value)
    {
        Set(name.GetStableHashCode(), value);
    }

    public void Set(int hash, long value)
    {
        Store(m_longs, hash, value);
    }

    public void Set(int hash, int value, bool okForNotOwner = false)
    {
        Store(m_ints, hash, value);
    }

    public void RemoveFloat(int hash)
    {
        Drop(m_floats, hash);
    }

    public void RemoveInt(int hash)
    {
        Drop(m_ints, hash);
    }

    public void RemoveLong(int hash)
    {
        Drop(m_longs, hash);
    }

    public int GetPrefab()
    {
        return m_prefab;
    }

    public bool IsOwner()
    {
        return m_owner == ZDOMan.GetSessionID();
    }

    // Hands the ZDO to a peer (this one: ZDOMan.GetSessionID(), or any other id).
    public void SetOwner(long uid)
    {
        if (m_owner != uid)
        {
            SetOwnerInternal(uid);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid)
    {
        m_owner = uid;
    }

    private void Store<T>(Dictionary<int, T> values, int hash, T value)
    {
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
        {
            return;
        }
        values[hash] = value;
        DataRevision++;
    }

    private void Drop<T>(Dictionary<int, T> values, int hash)
    {
        if (values.Remove(hash))
        {
            DataRevision++;
        }
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    // The peer id of this process.
    public static long GetSessionID()
    {
        return s_sessionID;
    }

    // A new ZDO owned by this peer.
    internal ZDO CreateNewZDO(int prefab)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), s_sessionID, prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    internal void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public class ZNetPeer
{
    public long m_uid;

    public ZNetPeer(long uid)
    {
        m_uid = uid;
    }
}

// Host: add to a GameObject (with ZNetScene beside it) before the characters; it makes ZDOMan and
// ZRoutedRpc. Other peers are entries the host adds to GetPeers().
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
        new ZDOMan(1L);
        new ZRoutedRpc(true);
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
            ZDOMan.instance = null;
            ZRoutedRpc.instance = null;
        }
    }

    public double GetTimeSeconds()
    {
        return Time.time;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this)
        {
            instance = null;
        }
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = ZDOMan.instance != null ? FindInstance(ZDOMan.instance.GetZDO(id)) : null;
        return view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
    }

    internal void RemoveInstance(ZDO zdo)
    {
        m_instances.Remove(zdo);
    }
}

// Host: add to a character's GameObject before the Character; Awake makes a new ZDO owned by this
// peer, whose prefab is the GameObject's name ("Player" for players).
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        string prefab = gameObject.name.Replace("(Clone)", "").Trim();
        m_zdo = ZDOMan.instance.CreateNewZDO(prefab.GetStableHashCode());
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo == null)
        {
            return;
        }
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.RemoveInstance(m_zdo);
        }
        if (ZDOMan.instance != null)
        {
            ZDOMan.instance.DestroyZDO(m_zdo);
        }
        m_zdo = null;
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZRoutedRpc(bool server)
    {
        instance = this;
    }

    // A name registered twice throws ArgumentException.
    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, args) => f(sender, (T)args[0]));
    }

    public void Register<T, U>(string name, Action<long, T, U> f)
    {
        m_functions.Add(name.GetStableHashCode(), (sender, args) => f(sender, (T)args[0], (U)args[1]));
    }

    // Every peer is this process, so the handler runs once here, with this peer as the sender.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> f))
        {
            f(ZDOMan.GetSessionID(), parameters);
        }
    }
}

public class ZSyncAnimation : MonoBehaviour
{
    public static int GetHash(string name)
    {
        return Animator.StringToHash(name);
    }
}
