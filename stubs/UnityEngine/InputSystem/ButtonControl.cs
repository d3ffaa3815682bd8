// Stand-in for the Input System's button controls (keys and mouse buttons).
namespace UnityEngine.InputSystem.Controls;

public class ButtonControl
{
    private int pressedFrame = -1;

    public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

    // Pressed for the next frame the host runs.
    internal void Press() => pressedFrame = Time.frameCount + 1;
}

public class KeyControl : ButtonControl
{
}
