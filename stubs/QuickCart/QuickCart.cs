// Stand-in for the QuickCart plug-in: a key that attaches the nearest cart to the local player, or
// detaches the cart the player pulls.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace QuickCart
{
    [BepInPlugin("Searica.Valheim.QuickCart", "QuickCart", "1.0.1")]
    public class QuickCart : BaseUnityPlugin
    {
        public static ConfigEntry<KeyCode> AttachToggleKey;
        public static ConfigEntry<float> AttachDistance;

        private static readonly AccessTools.FieldRef<List<Vagon>> Carts = AccessTools.StaticFieldRefAccess<List<Vagon>>(AccessTools.Field(typeof(Vagon), "m_instances"));

        public void Awake()
        {
            AttachToggleKey = Config.Bind("Controls", "Attach toggle key", KeyCode.G, "Attaches the nearest cart or detaches the current one.");
            AttachDistance = Config.Bind("Controls", "Attach distance", 5f, "How far a cart may be to be attached.");
        }

        public void Update()
        {
            if (Input.GetKeyDown(AttachToggleKey.Value))
                ToggleAttach();
        }

        public void ToggleAttach()
        {
            if (!PlayerCanAttach() || !TryGetClosestVagon(out Vagon cart))
                return;
            Player player = Player.m_localPlayer;
            if (cart.IsAttached(player))
                AccessTools.Method(typeof(Vagon), "Detach").Invoke(cart, null);
            else
                cart.AttachTo(player.gameObject);
        }

        // The local player may attach a cart while alive and not in build mode.
        public bool PlayerCanAttach()
        {
            Player player = Player.m_localPlayer;
            return player != null && !player.IsDead() && !player.InPlaceMode();
        }

        // The nearest free cart within the attach distance.
        public bool TryGetClosestVagon(out Vagon closest)
        {
            closest = null;
            Player player = Player.m_localPlayer;
            float best = AttachDistance.Value;
            foreach (Vagon cart in Carts())
            {
                if (cart == null)
                    continue;
                float distance = Vector3.Distance(cart.transform.position, player.transform.position);
                if (distance <= best)
                {
                    best = distance;
                    closest = cart;
                }
            }
            return closest != null;
        }
    }
}
