// The start: part of the scene (see Scene.cs).
using UnityEngine;

namespace WeldeRia.Example
{
    public sealed partial class Scene
    {
        private void BuildNetwork()
        {
        }
    }
}
