// Stand-in for Unity's Input System (UnityEngine.InputSystem): a keyboard and a mouse whose buttons the host
// presses and releases by hand. Plain code written from the plug-in's callers.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        // A press shows in the frame that follows it.
        int pressedFrame = -1;

        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        public void Press()
        {
            if (!isPressed) pressedFrame = Time.frameCount + 1;
            isPressed = true;
        }

        public void Release() => isPressed = false;
    }

    public class KeyControl : ButtonControl { }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        readonly Dictionary<string, KeyControl> keys = new(StringComparer.OrdinalIgnoreCase);

        public Keyboard()
        {
            foreach (var k in new[] { "F6", "F7", "F8", "F9", "F10", "Space", "E", "W", "A", "S", "D" }) keys[k] = new KeyControl();
        }

        // Null when there is no keyboard; a host may set it so.
        public static Keyboard current { get; set; } = new Keyboard();

        // The key by name ("F6".."F10", "Space", "E", "W", "A", "S", "D"; any case), or null.
        public KeyControl this[string name] => keys.TryGetValue(name, out var k) ? k : null;

        public KeyControl f6Key => keys["F6"];
        public KeyControl f7Key => keys["F7"];
        public KeyControl f8Key => keys["F8"];
        public KeyControl f9Key => keys["F9"];
        public KeyControl f10Key => keys["F10"];
        public KeyControl spaceKey => keys["Space"];
        public KeyControl eKey => keys["E"];
        public KeyControl wKey => keys["W"];
        public KeyControl aKey => keys["A"];
        public KeyControl sKey => keys["S"];
        public KeyControl dKey => keys["D"];
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl();
        // How far the mouse moved this frame, in degrees of turn; the host sets it.
        public Vector2 delta { get; set; }
    }
}
