// Stand-in for Unity's Sprite (UnityEngine): a plain picture asset, kept by reference.
namespace UnityEngine
{
    public sealed class Sprite : Object { }
}
