// Stand-in for LethalLib: a plugin the loader starts first, network prefabs kept under an inactive holder, and the shop list.
using System.Collections.Generic;
using BepInEx;
using StandIn;
using Unity.Netcode;
using UnityEngine;
namespace LethalLib
{
    [BepInPlugin("evaisa.lethallib", "LethalLib", "1.2.0")]
    public sealed class Plugin : BaseUnityPlugin { }
}
namespace LethalLib.Modules
{
    public static class NetworkPrefabs
    {
        static GameObject holder;
        /// <summary>A prefab with a NetworkObject, under an inactive kept holder so its behaviours never run, registered for network spawning.</summary>
        public static GameObject CreateNetworkPrefab(string name)
        {
            if (!holder) { holder = new GameObject("LethalLib prefabs"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
            var prefab = new GameObject(name); prefab.transform.SetParent(holder.transform, false); prefab.AddComponent<NetworkObject>();
            Session.Prefabs.Add(prefab); return prefab;
        }
    }
    public sealed class ShopItem { public Item item; public int price; }
    public static class Items
    {
        public static readonly List<ShopItem> shopItems = new List<ShopItem>();
        public static void RegisterShopItem(Item shopItem, int price) => shopItems.Add(new ShopItem { item = shopItem, price = price });
    }
}
