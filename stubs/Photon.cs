// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): rooms live in this process, and
// PhotonNetwork.LocalPlayer says which client runs at the moment, so one process can hold several
// clients. Nothing goes over a network.
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber, string nickName)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => this == Photon.Pun.PhotonNetwork.LocalPlayer;
    }

    public class RaiseEventOptions
    {
        public int[] TargetActors;
    }

    public class Room
    {
        public Room(string name) => Name = name;

        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new();
    }
}

namespace Photon.Pun
{
    using Photon.Realtime;

    public static class PhotonNetwork
    {
        private static readonly Dictionary<string, Room> rooms = new();

        /// <summary>The client that runs now; a host switches it to act as another client.</summary>
        public static Player LocalPlayer { get; set; } = new(1, "Player 1");
        public static bool OfflineMode { get; set; }
        public static Room CurrentRoom { get; private set; }
        public static bool InRoom => CurrentRoom != null;

        public static bool JoinRoom(string roomName)
        {
            if (!rooms.TryGetValue(roomName, out Room room)) rooms[roomName] = room = new Room(roomName);
            room.Players[LocalPlayer.ActorNumber] = LocalPlayer;
            CurrentRoom = room;
            return true;
        }

        public static bool LeaveRoom(bool becomeInactive = true)
        {
            if (CurrentRoom == null) return false;
            CurrentRoom.Players.Remove(LocalPlayer.ActorNumber);
            if (CurrentRoom.Players.Count == 0) rooms.Remove(CurrentRoom.Name);
            CurrentRoom = null;
            return true;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        public int OwnerActorNr;

        public bool IsMine => PhotonNetwork.OfflineMode || OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
    }
}
