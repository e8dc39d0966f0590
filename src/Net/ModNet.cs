/*
 * Routes gameplay requests from any client to the Photon master client, which checks and carries
 * them out, and relays bush-search results to every client. The request methods raise reliable
 * events aimed only at the master client. OnEvent, registered once by Init, handles the
 * searched-bush broadcast on every client and ignores the other codes unless this client is
 * master. Init must run before any of these events are received, and later calls do nothing.
 */
using ExitGames.Client.Photon;
using NightCamp.Items;
using NightCamp.World;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace NightCamp.Net
{
    /// <summary>
    /// Clients send requests to the host, which validates and executes them.
    /// </summary>
    internal static class ModNet
    {
        const byte EvPlaceBranch = 173;
        const byte EvPitchTent = 174;
        const byte EvSearchBush = 175;
        const byte EvBushSearched = 176;

        /// <summary>
        /// Prevents OnEvent from being subscribed twice, which would handle each event twice.
        /// </summary>
        static bool initialized;

        public static void Init()
        {
            if (initialized)
            {
                return;
            }
            initialized = true;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
        }

        public static void RequestPlaceBranch(Vector3 position, Quaternion rotation)
        {
            // Position and rotation travel as a two-element object array, and OnEvent checks the
            // length before casting.
            ToHost(EvPlaceBranch, new object[] { position, rotation });
        }

        public static void RequestPitchTent(int tentItemViewId)
        {
            ToHost(EvPitchTent, tentItemViewId);
        }

        public static void RequestSearchBush(Vector3 center, float radius)
        {
            ToHost(EvSearchBush, new object[] { center, radius });
        }

        public static void BroadcastBushSearched(Vector3 center)
        {
            // ReceiverGroup.All includes the sender, so the host also marks the bush on its own
            // side through OnEvent.
            PhotonNetwork.RaiseEvent(EvBushSearched, center,
                new RaiseEventOptions { Receivers = ReceiverGroup.All }, SendOptions.SendReliable);
        }

        static void ToHost(byte code, object content)
        {
            PhotonNetwork.RaiseEvent(code, content,
                new RaiseEventOptions { Receivers = ReceiverGroup.MasterClient }, SendOptions.SendReliable);
        }

        static void OnEvent(EventData e)
        {
            if (e.Code == EvBushSearched)
            {
                if (e.CustomData is Vector3 center)
                {
                    Bushes.MarkSearched(center);
                }
                return;
            }

            // Only the master client carries out requests; on other clients they are dropped here.
            if (!PhotonNetwork.IsMasterClient)
            {
                return;
            }

            switch (e.Code)
            {
                case EvPlaceBranch:
                    // Payloads with the wrong shape are ignored instead of throwing.
                    if (e.CustomData is object[] p && p.Length == 2)
                    {
                        FirePit.HostPlaceBranch((Vector3)p[0], (Quaternion)p[1]);
                    }
                    break;
                case EvPitchTent:
                    if (e.CustomData is int viewId)
                    {
                        HostPitchTent(viewId);
                    }
                    break;
                case EvSearchBush:
                    if (e.CustomData is object[] s && s.Length == 2)
                    {
                        Bushes.HostSearch((Vector3)s[0], (float)s[1]);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs on the master client. It checks that the view is a tent item lying on the ground,
        /// then replaces it with a placed-tent room object at the same spot.
        /// </summary>
        static void HostPitchTent(int viewId)
        {
            var view = PhotonView.Find(viewId);
            if (view == null || !view.TryGetComponent(out Item item) || !ItemRegistry.IsTent(item))
            {
                return;
            }
            if (item.itemState != ItemState.Ground)
            {
                return; // already held
            }

            Vector3 position = item.transform.position;
            // Casts down up to 5 units from 1 unit above the item against the terrain layer;
            // without a hit, the item's own position is kept.
            if (Physics.Raycast(position + Vector3.up, Vector3.down, out RaycastHit hit, 5f,
                HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap)))
            {
                position = hit.point;
            }
            Vector3 forward = Vector3.ProjectOnPlane(item.transform.forward, Vector3.up);
            // The item's forward, flattened onto the ground plane, sets the facing. When it points
            // nearly straight up or down (squared length at most 0.01), the tent uses the identity
            // rotation.
            Quaternion rotation = forward.sqrMagnitude > 0.01f
                ? Quaternion.LookRotation(forward)
                : Quaternion.identity;

            // A room object belongs to the room rather than to a player, so the tent stays when
            // the requesting player leaves.
            PhotonNetwork.InstantiateRoomObject(ItemRegistry.PlacedTentName, position, rotation, 0, null);
            PhotonNetwork.Destroy(view.gameObject);
        }
    }
}
