/*
 * Waits until the item database and Photon's default prefab pool exist, registers items and
 * networking once, then ticks each system every frame in a fixed order.
 */
using System.Collections;
using Photon.Pun;
using Zorro.Core;
using UnityEngine;
using NightCamp.Items;
using NightCamp.Net;
using NightCamp.Systems;
using NightCamp.World;

namespace NightCamp
{
    internal class Runner : MonoBehaviour
    {
        IEnumerator Start()
        {
            while (SingletonAsset<ItemDatabase>.Instance == null || !(PhotonNetwork.PrefabPool is DefaultPool))
                yield return null;
            ItemRegistry.RegisterAll();
            ModNet.Init();
        }

        void Update()
        {
            // Nothing ticks until item registration reports ready.
            if (!ItemRegistry.Ready) return;
            NightController.Tick();
            SleepManager.Tick();
            Cozy.Tick();
            Bushes.Tick();
            BranchScatter.Tick();
            DevKeys.Tick();
            Hud.Tick();
        }
    }
}
