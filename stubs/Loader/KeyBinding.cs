// Stand-in for the mod loader's key binding: a key plus modifier flags (Shift 1, Ctrl 2, Alt 4),
// read from the engine's input state.
using System.Collections.Generic;
using UnityEngine;

public class KeyBinding
{
    const int Shift = 1, Ctrl = 2, Alt = 4;

    public KeyCode keyCode;
    public int modifiers;

    static int HeldModifiers() =>
        (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? Shift : 0) |
        (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl) ? Ctrl : 0) |
        (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt) ? Alt : 0);

    // True only in the frame the key went down, with exactly these modifiers held.
    public bool Down() => keyCode != KeyCode.None && Input.GetKeyDown(keyCode) && HeldModifiers() == modifiers;

    public bool Held() => keyCode != KeyCode.None && Input.GetKey(keyCode) && HeldModifiers() == modifiers;

    public override string ToString()
    {
        var parts = new List<string>();
        if ((modifiers & Ctrl) != 0) parts.Add("Ctrl");
        if ((modifiers & Alt) != 0) parts.Add("Alt");
        if ((modifiers & Shift) != 0) parts.Add("Shift");
        parts.Add(keyCode.ToString());
        return string.Join("+", parts);
    }
}
