/*
 * Gives a chest or table a lasting identity on its ZDO, so a request made against it is only
 * carried out on that same object: an id reused by another object, or one of another prefab, is
 * not found. The owner writes the identity the first time one is asked for.
 */
using System;

namespace EpicLootProgressionFix;

internal static class WorldObjectIdentity
{
    private static readonly int Key = "valheim.epiclootprogressionfix.identity".GetStableHashCode();

    // Null for an invalid view, or while a view this peer doesn't own has no identity yet.
    internal static string Get(ZNetView view)
    {
        if (view == null || !view.IsValid()) return null;
        ZDO data = view.GetZDO();
        string identity = data.GetString(Key, "");
        if (identity.Length == 0 && view.IsOwner()) data.Set(Key, identity = Guid.NewGuid().ToString("N"));
        return identity.Length == 0 ? null : identity;
    }

    // A null identity (an object that had none when the request was made) matches on id and prefab.
    internal static ZDO Find(ZDOID id, string identity, int prefab)
    {
        ZDO data = id.IsNone() ? null : ZDOMan.instance.GetZDO(id);
        return data != null && data.GetPrefab() == prefab && (identity == null || data.GetString(Key, "") == identity) ? data : null;
    }
}
