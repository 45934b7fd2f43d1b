// Stand-in for the game (assembly_valheim): a shield generator.
using System.Collections.Generic;
using UnityEngine;

public class ShieldGenerator : MonoBehaviour
{
    public Switch m_addFuelSwitch;
    public List<ItemDrop> m_fuelItems = new List<ItemDrop>();
    public int m_maxFuel = 10;
    public float m_radius = 10f;
    private static readonly List<ShieldGenerator> s_generators = new List<ShieldGenerator>();

    public void Awake() => s_generators.Add(this);

    public void OnDestroy() => s_generators.Remove(this);

    // A projectile inside a running shield's dome, shot by someone outside it, is stopped there.
    public static bool CheckProjectile(Projectile projectile)
    {
        foreach (ShieldGenerator shield in s_generators)
        {
            Vector3 center = shield.transform.position;
            bool ownerInside = projectile.m_owner != null && Vector3.Distance(center, projectile.m_owner.transform.position) < shield.m_radius;
            if (shield.isActiveAndEnabled && !ownerInside && Vector3.Distance(center, projectile.transform.position) < shield.m_radius)
            {
                return true;
            }
        }
        return false;
    }
}
