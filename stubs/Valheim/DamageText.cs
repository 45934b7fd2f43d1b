// Stand-in for the game (assembly_valheim): the numbers that float up from hits.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Received texts are only added to a list as type and text, with the player flag read and dropped,
/// where the game draws floating numbers.
/// </summary>
public class DamageText : MonoBehaviour
{
    public enum TextType
    {
        Normal,
        Immune,
        Blocked,
        Bonus
    }

    public static DamageText instance;
    public float m_maxTextDistance = 30f;
    private List<string> m_shown = new List<string>();

    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance.Register<ZPackage>("RPC_DamageText", RPC_DamageText);
    }

    public void ShowText(TextType type, Vector3 pos, float dmg, bool player = false)
    {
        ShowText(type, pos, dmg.ToString("0"), player);
    }

    public void ShowText(TextType type, Vector3 pos, string text, bool player = false)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write((int)type);
        pkg.Write(pos);
        pkg.Write(text);
        pkg.Write(player);
        ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, "RPC_DamageText", pkg);
    }

    public void RPC_DamageText(long sender, ZPackage pkg)
    {
        Camera camera = Utils.GetMainCamera();
        if (!camera)
        {
            return;
        }
        TextType type = (TextType)pkg.ReadInt();
        Vector3 pos = pkg.ReadVector3();
        string text = pkg.ReadString();
        pkg.ReadBool();
        if (Vector3.Distance(camera.transform.position, pos) <= m_maxTextDistance)
        {
            m_shown.Add(type + " " + text);
        }
    }
}
