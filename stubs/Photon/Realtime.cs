// Stand-in for Photon Realtime and the Photon client library (Photon.Realtime, ExitGames.Client.Photon):
// players, event options and data. Plain code written from the plug-in's callers.
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        public Player(string nickName, int actorNumber, bool isLocal)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
        }

        // There is one copy of each player here, so every client sees the change at once.
        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null)
        {
            foreach (var kv in propertiesToSet) CustomProperties[kv.Key] = kv.Value;
            return true;
        }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }

    public class LoadBalancingClient
    {
        public event Action<EventData> EventReceived;

        public void OnEvent(EventData photonEvent) => EventReceived?.Invoke(photonEvent);
    }
}

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
    }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public bool Reliability;
    }

    public class Hashtable : Dictionary<object, object>
    {
    }
}
