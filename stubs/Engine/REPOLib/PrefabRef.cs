// Stand-in for the game's PrefabRef (global namespace, used by REPOLib): plain, a named Resources path; not the real class.
using UnityEngine;

public class PrefabRef<T> where T : Object
{
    // Set by REPOLib's NetworkPrefabs for a prefab registered from an object rather than a path.
    internal T heldPrefab;

    public string PrefabName { get; set; }
    public string ResourcePath { get; set; }
    public T Prefab => heldPrefab ?? (string.IsNullOrEmpty(ResourcePath) ? null : Resources.Load<T>(ResourcePath));

    public bool IsValid()
    {
        return Prefab != null;
    }
}

public class PrefabRef : PrefabRef<GameObject>
{
}
