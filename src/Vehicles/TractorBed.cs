using UnityEngine;

namespace WeldeRia.Vehicles
{
    /// <summary>
    /// Marks the colliders of the tractor's bed: E aimed at them puts a bucket in or takes the
    /// nearest one out, where E anywhere else on the tractor climbs into the seat.
    /// </summary>
    public class TractorBed : MonoBehaviour
    {
    }
}
