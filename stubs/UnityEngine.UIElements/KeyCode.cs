// Stand-in for Unity's KeyCode (UnityEngine): the keys the game's UI Toolkit key handlers test.
namespace UnityEngine
{
    public enum KeyCode
    {
        Return = 13,
        KeypadEnter = 271
    }
}
