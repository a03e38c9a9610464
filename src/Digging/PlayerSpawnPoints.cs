/*
 * Hands each client a spawn pose taken from the points list of the last PlayerSpawnPoints to wake.
 */
using Unity.Netcode;
using UnityEngine;

namespace WeldeRia.Digging
{
    public class PlayerSpawnPoints : MonoBehaviour
    {
        [SerializeField] Transform[] points;
        static PlayerSpawnPoints s_Instance;
        void Awake() => s_Instance = this;
        void OnDestroy() { if (s_Instance == this) s_Instance = null; }

        public static bool TryGet(ulong clientId, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = Quaternion.identity;
            // Returns false with the defaults when no instance or points exist.
            if (s_Instance == null || s_Instance.points == null || s_Instance.points.Length == 0)
                return false;
            // Client ids wrap around the list: with three points, client 4 uses point 1.
            var point = s_Instance.points[clientId % (ulong)s_Instance.points.Length];
            if (point == null) return false;
            position = point.position;
            // Only yaw is kept, so spawns stay upright.
            rotation = Quaternion.Euler(0f, point.eulerAngles.y, 0f);
            return true;
        }
    }
}
