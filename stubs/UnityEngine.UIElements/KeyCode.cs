// Stand-in for Unity's KeyCode (UnityEngine): the keys the game's UI Toolkit key handlers test;
// None for every other key.
namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        KeypadEnter = 271
    }
}
