using UnityEngine;

namespace WeldeRia.Digging
{
    // Something that takes a rock piece from a player's hands into its own
    // care, such as a collection bucket or a transport belt.
    public interface IPieceCollector
    {
        // Whether the collector is spawned on the network.
        bool IsSpawned { get; }

        // Where the collector's carrying socket is, in world space.
        Vector3 BucketPoint { get; }

        // Asks whether the collector would take the piece.
        bool ReceivePiece(ResourcePiece piece);

        // Tells the collector that a promised piece will not arrive.
        void CancelIncomingPiece();
    }
}
