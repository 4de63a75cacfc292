// Stand-in for the game's network objects (a game server is not rebuilt): the world's clock, the
// ZDOs that carry an object's saved values and owner, and the ZNetView that joins an object to its
// ZDO. The world keeps the ZDOs of placed persistent objects and can re-create them.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class ZDO
{
    /// <summary>This peer's id; a new ZDO is owned here.</summary>
    public const long LocalPeer = 1;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public long Owner = LocalPeer;

    public bool IsOwner() => Owner == LocalPeer;
    public void SetOwner(long peer) => Owner = peer;
    public void Set(string key, string value) => values[key] = value;
    public void Set(string key, bool value) => values[key] = value;
    public void Set(string key, float value) => values[key] = value;
    public string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => values.TryGetValue(key, out var v) && v is bool b ? b : defaultValue;
    public float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    internal static ZDO initZDO;
    public bool m_persistent;
    private ZDO zdo;

    private void Awake()
    {
        zdo = initZDO ?? new ZDO();
    }

    public bool IsValid() => zdo != null;
    public ZDO GetZDO() => zdo;
    public bool IsOwner() => zdo.IsOwner();
    public void ClaimOwnership() => zdo.SetOwner(ZDO.LocalPeer);
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private double clock;
    private readonly List<(ZDO zdo, GameObject prefab, GameObject obj)> placed = new List<(ZDO, GameObject, GameObject)>();

    private void Awake()
    {
        instance = this;
    }

    private void Update()
    {
        clock += Time.deltaTime;
    }

    public double GetTimeSeconds() => clock;

    /// <summary>Places a copy of a prefab in the world; a persistent one keeps its ZDO.</summary>
    public GameObject Spawn(GameObject prefab)
    {
        var obj = Object.Instantiate(prefab);
        var view = obj.GetComponent<ZNetView>();
        if (view != null && view.m_persistent)
            placed.Add((view.GetZDO(), prefab, obj));
        return obj;
    }

    /// <summary>
    /// Destroys the placed objects and re-creates each from its saved ZDO, as loading the world
    /// again does; gives them in the order they were placed.
    /// </summary>
    public List<GameObject> Reload()
    {
        foreach (var (_, _, obj) in placed)
            Object.Destroy(obj);
        for (int i = 0; i < placed.Count; i++)
        {
            var (zdo, prefab, _) = placed[i];
            ZNetView.initZDO = zdo;
            placed[i] = (zdo, prefab, Object.Instantiate(prefab));
            ZNetView.initZDO = null;
        }
        return placed.Select(p => p.obj).ToList();
    }
}
