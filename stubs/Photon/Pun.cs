// Stand-in for Photon PUN (Photon.Pun): one room on this machine, where this client is the master unless a
// test says otherwise. Plain code written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered }
    public enum ViewSynchronization { Off, ReliableDeltaCompressed, Unreliable, UnreliableOnChange }
    public enum OwnershipOption { Fixed, Takeover, Request }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public interface IPunPrefabPool
    {
        // Returns an inactive root copy, or null.
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            // PUN's DefaultPool loads a missing prefab with Resources.Load and adds it to
            // ResourceCache; this stub never loads anything, so only prefabs put into
            // ResourceCache beforehand can be spawned.
            if (!ResourceCache.TryGetValue(prefabId, out var template) || template == null)
            {
                Console.WriteLine($"[Error  :Photon] DefaultPool has no prefab named \"{prefabId}\".");
                return null;
            }
            // Copied under an inactive parent and made inactive itself, so no Awake runs yet.
            var staging = new GameObject("PhotonStaging");
            staging.SetActive(false);
            var go = UnityEngine.Object.Instantiate(template, staging.transform);
            go.SetActive(false);
            go.transform.SetParent(null, true);
            go.transform.position = position;
            go.transform.rotation = rotation;
            UnityEngine.Object.Destroy(staging);
            return go;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        static readonly Dictionary<int, List<(string, object[])>> buffered = new Dictionary<int, List<(string, object[])>>();

        public static bool InRoom { get; private set; }
        /// <summary>
        /// PUN's IsMasterClient is read-only and is false outside a room, as it compares the room's
        /// master id with the local actor; here tests can set it, and it is true before any room is
        /// joined.
        /// </summary>
        public static bool IsMasterClient { get; set; } = true;
        public static Photon.Realtime.Player LocalPlayer { get; private set; }
        public static LoadBalancingClient NetworkingClient { get; } = new LoadBalancingClient();
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        /// <summary>
        /// Joins at once and makes the local player actor 1 without any room options; in PUN the
        /// join is asynchronous, so InRoom turns true only after the server answers.
        /// </summary>
        public static bool JoinOrCreateRoom(string roomName)
        {
            LocalPlayer = new Photon.Realtime.Player("Player", 1, true);
            InRoom = true;
            return true;
        }

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation,
            byte group = 0, object[] data = null)
        {
            if (!IsMasterClient)
            {
                Console.WriteLine($"[Error  :Photon] InstantiateRoomObject(\"{prefabName}\") needs the master client.");
                return null;
            }
            return Spawn(prefabName, position, rotation, data);
        }

        public static GameObject InstantiateItemRoom(string itemPrefabName, Vector3 position, Quaternion rotation,
            bool warnIfNotHost = true)
        {
            if (!IsMasterClient)
            {
                if (warnIfNotHost) Console.WriteLine($"[Warning:Photon] Only the host can spawn item \"{itemPrefabName}\".");
                return null;
            }
            return Spawn("0_Items/" + itemPrefabName, position, rotation, null);
        }

        // Views get their id, data and owner before the copy goes active, so Awake already sees them.
        static GameObject Spawn(string prefabId, Vector3 position, Quaternion rotation, object[] data)
        {
            var go = PrefabPool.Instantiate(prefabId, position, rotation);
            if (go == null) return null;
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = PhotonView.LastId + 1;
                view.InstantiationData = data;
                view.Owner = LocalPlayer;
            }
            go.SetActive(true);
            return go;
        }

        /// <summary>
        /// Destroys the object whoever owns it; PUN's Destroy logs an error and does nothing unless
        /// the local client owns the view or is the master client, and it also tells the other
        /// clients.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            foreach (var view in targetGo.GetComponentsInChildren<PhotonView>(true)) RemoveRPCs(view);
            PrefabPool.Destroy(targetGo);
        }

        public static void RemoveRPCs(PhotonView targetPhotonView) => buffered.Remove(targetPhotonView.ViewID);

        // Kept only: there are no late joiners here to replay them to.
        internal static void BufferRpc(PhotonView view, string methodName, object[] parameters)
        {
            if (!buffered.TryGetValue(view.ViewID, out var list)) buffered[view.ViewID] = list = new List<(string, object[])>();
            list.Add((methodName, parameters));
        }

        /// <summary>
        /// SendOptions is ignored and the call always returns true; PUN returns false when the
        /// event cannot be sent, for example outside a room.
        /// </summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions,
            SendOptions sendOptions)
        {
            var to = raiseEventOptions?.Receivers ?? ReceiverGroup.Others;
            if (to == ReceiverGroup.All || to == ReceiverGroup.MasterClient && IsMasterClient)
            {
                NetworkingClient.OnEvent(new EventData { Code = eventCode, CustomData = eventContent });
            }
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        internal static int LastId;

        int viewId;
        public object[] InstantiationData { get; set; }
        public Photon.Realtime.Player Owner { get; set; }
        public ViewSynchronization Synchronization;
        public List<Component> ObservedComponents;
        public OwnershipOption OwnershipTransfer;

        public int ViewID
        {
            get => viewId;
            set
            {
                viewId = value;
                views[value] = this;
                LastId = Math.Max(LastId, value);
            }
        }

        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out var view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            if (target == RpcTarget.AllBuffered) PhotonNetwork.BufferRpc(this, methodName, parameters);
            // Others are not on this machine; neither is the master when this client isn't it.
            if (target == RpcTarget.Others || target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient) return;
            bool found = false;
            foreach (var c in GetComponents<MonoBehaviour>())
            {
                var method = FindRpc(c.GetType(), methodName);
                if (method == null) continue;
                found = true;
                method.Invoke(c, parameters);
            }
            if (!found) Console.WriteLine($"[Error  :Photon] No [PunRPC] method \"{methodName}\" on {name}.");
        }

        static MethodInfo FindRpc(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            for (; type != null; type = type.BaseType)
            {
                var method = type.GetMethods(flags).FirstOrDefault(m => m.Name == name && m.IsDefined(typeof(PunRPC), false));
                if (method != null) return method;
            }
            return null;
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        PhotonView view;

        public PhotonView photonView => view != null ? view : view = GetComponent<PhotonView>();
    }
}
