using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    // The network half of DigCube: players' digs reaching the server, and the op list reaching
    // the clients.
    public partial class DigCube
    {
        /// <summary>
        /// A player's dig, checked and applied by the server. Only digs that changed the field
        /// enter the op list, which then carries them to every client.
        /// </summary>
        [Rpc(SendTo.Server)]
        private void DigRpc(DigOp op, RpcParams rpcParams = default)
        {
            ulong sender = rpcParams.Receive.SenderClientId;
            if (!NetworkManager.ConnectedClients.TryGetValue(sender, out var client))
                return;
            var playerObject = client.PlayerObject;
            Vector3 center = transform.TransformPoint(op.Center);
            // Server-side reach check against the sender's own player object. Senders with no
            // player object are ignored.
            if (playerObject == null
                || Vector3.Distance(playerObject.transform.position, center) > maxDigDistance)
                return;
            // Once the list reaches maxOperations, players dig nothing more, like machines.
            if (m_Ops.Count >= maxOperations)
                return;

            int changed = Apply(op);
            if (changed == 0)
                return;

            // As with machine digs, only an op that changed the field is recorded.
            m_Ops.Add(op);
            // On a host the digging player may have shown this dig already.
            if (!ConsumePrediction(center))
                PlayDigEffect(op);

            // An op for any rock has no debt slot to pay pieces from; players' tools always name
            // a rock.
            if (op.AnyRock)
                return;
            // The pieces tumble out of the hole towards the digger.
            Vector3 toward = (playerObject.transform.position - center).normalized;
            SpawnPieces(op.Rock, center, toward, changed);
        }

        /// <summary>
        /// A client follows the server's op list. Single ops are applied as they arrive; during a
        /// reload the list is cleared and refilled, and nothing is applied until it holds the
        /// count ReloadingRpc announced, when the whole list is replayed at once.
        /// </summary>
        private void OnOpsChanged(NetworkListEvent<DigOp> change)
        {
            // The server applied each op before adding it.
            if (IsServer)
                return;

            if (m_AwaitedOps >= 0)
            {
                // The ops before the Clear belong to the old state. Without seeing the Clear, a
                // list that happens to hold the awaited count is not yet the new one.
                if (change.Type == NetworkListEvent<DigOp>.EventType.Clear)
                    m_AwaitedCleared = true;
                if (!m_AwaitedCleared || m_Ops.Count != m_AwaitedOps)
                    return;
                m_AwaitedOps = -1;
                ReplayAll();
                return;
            }

            if (change.Type != NetworkListEvent<DigOp>.EventType.Add)
                return;

            DigOp op = change.Value;
            Apply(op);
            // A dig this client showed when it was made is not shown a second time.
            if (!ConsumePrediction(transform.TransformPoint(op.Center)))
                PlayDigEffect(op);
        }
    }
}
