using System;
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnboundLib.Networking;

namespace URLFaceItemsPlus
{
    /// <summary>
    /// Fetches an upload that another player uses and this machine lacks from that player.
    /// </summary>
    internal static class ImageSync
    {
        // Callbacks waiting on each hash; one request goes out per hash while it is pending.
        private static readonly Dictionary<string, List<Action>> pending = new Dictionary<string, List<Action>>();

        public static void Request(int ownerActor, string hash, Action onReceived)
        {
            if (pending.TryGetValue(hash, out List<Action> waiting))
            {
                waiting.Add(onReceived);
                return;
            }

            pending[hash] = new List<Action> { onReceived };
            NetworkingManager.RPC(typeof(ImageSync), nameof(RPCS_RequestImage),
                new RaiseEventOptions { TargetActors = new[] { ownerActor } },
                PhotonNetwork.LocalPlayer.ActorNumber, hash);
        }

        [UnboundRPC]
        private static void RPCS_RequestImage(int requestingActor, string hash)
        {
            // An empty answer tells the requester that this machine lacks the upload too.
            NetworkingManager.RPC(typeof(ImageSync), nameof(RPCA_ReceiveImage),
                new RaiseEventOptions { TargetActors = new[] { requestingActor } },
                hash, ImageStore.ReadUpload(hash) ?? new byte[0]);
        }

        [UnboundRPC]
        private static void RPCA_ReceiveImage(string hash, byte[] bytes)
        {
            if (!pending.TryGetValue(hash, out List<Action> waiting))
            {
                return;
            }
            pending.Remove(hash);

            // Only bytes that hash to what was asked for are kept.
            if (ImageStore.Hash(bytes) != hash)
            {
                Plugin.LogError($"The uploaded image {hash} could not be received from its owner.");
                return;
            }

            ImageStore.SaveUpload(bytes);
            foreach (Action callback in waiting)
            {
                callback();
            }
        }
    }
}
