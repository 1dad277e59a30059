// Stand-in for Unity's Input System (no Unity engine can be had here): no keyboard is attached, so
// Keyboard.current is null, as on a machine without one.
namespace UnityEngine.InputSystem
{
    public enum Key { None }

    public class KeyControl
    {
        public bool isPressed { get; }
        public bool wasPressedThisFrame { get; }
        public bool wasReleasedThisFrame { get; }
    }

    public class Keyboard
    {
        public static Keyboard current => null;
        public KeyControl this[Key key] => new KeyControl();
    }
}
