// Stand-in for Netcode's NetworkTransform (Unity.Netcode.Components): nothing to synchronise on one machine; Teleport sets the transform.
using Unity.Netcode;
using UnityEngine;

namespace Unity.Netcode.Components
{
    public class NetworkTransform : NetworkBehaviour
    {
        /// Moves the object at once to a world position and rotation, with a local scale.
        public void Teleport(Vector3 newPosition, Quaternion newRotation, Vector3 newScale)
        {
            transform.SetPositionAndRotation(newPosition, newRotation);
            transform.localScale = newScale;
        }
    }
}
