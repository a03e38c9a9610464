// Stand-in for Netcode's [Rpc] and RpcParams (Unity.Netcode): an RPC is an ordinary method on the host; the sender is client 0.
using System;

namespace Unity.Netcode
{
    /// Who an RPC runs on.
    public enum SendTo
    {
        Owner,
        Server,
        NotServer,
        Everyone
    }

    public enum RpcDelivery
    {
        Reliable,
        Unreliable
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RpcAttribute : Attribute
    {
        public RpcDelivery Delivery = RpcDelivery.Reliable;

        public RpcAttribute(SendTo target)
        {
        }
    }

    public struct RpcReceiveParams
    {
        /// Zero by default: the host's own client.
        public ulong SenderClientId;
    }

    public struct RpcParams
    {
        public RpcReceiveParams Receive;
    }
}
