// Stand-in for the game (assembly_valheim): input bindings.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    public class ButtonDef
    {
        public string Name;
        public InputAction ButtonAction;
        public bool m_held;
        public bool m_pressed;
        public bool m_released;

        public ButtonDef(string name, string path)
        {
            Name = name;
            ButtonAction = new InputAction(name, path);
        }

        public string GetActionPath(bool isKeyboard) => ButtonAction.bindings.Count > 0 ? ButtonAction.bindings[0].effectivePath : "";

        public void Rebind(string newPath) => ButtonAction = new InputAction(Name, newPath);
    }

    public static ZInput instance;
    public static bool s_IsRebindActive;
    public static bool m_gamepadActive;
    public static bool m_touchActive;
    private readonly Dictionary<string, ButtonDef> m_buttons = new();

    public static Vector2 pointerPosition => Input.mousePosition;

    public ZInput()
    {
        instance = this;
        Load();
    }

    public void Load() => ResetKBMButtons();

    public void Reset() => ResetKBMButtons();

    public void ResetToDefault() => ResetKBMButtons();

    private void OnRebindComplete() => s_IsRebindActive = false;

    /// <summary>
    /// Only two bindings are set here, where the game sets up its whole keyboard-and-mouse layout.
    /// </summary>
    public void ResetKBMButtons()
    {
        m_buttons.Clear();
        AddButton("Jump", "<Keyboard>/space");
        AddButton("AutoPickup", KeyCodeToPath(KeyCode.V, false));
    }

    /// <summary>
    /// Only the name and path are kept; the hint, rebind and repeat options are ignored here.
    /// </summary>
    public void AddButton(string name, string path, bool altKey = false, bool showHints = true, bool rebindable = true, float repeatDelay = 0f, float repeatInterval = 0f) =>
        m_buttons[name] = new ButtonDef(name, path);

    public ButtonDef GetButtonDef(string name) => m_buttons.TryGetValue(name, out ButtonDef button) ? button : null;

    public string GetBoundKeyString(string name, bool emptyStringOnMissing = false)
    {
        string path = GetButtonDef(name)?.GetActionPath(true);
        return string.IsNullOrEmpty(path) ? (emptyStringOnMissing ? "" : "$menu_none") : path.Substring(path.LastIndexOf('/') + 1);
    }

    public static string KeyCodeToPath(KeyCode keyCode, bool isGamepad) => (isGamepad ? "<Gamepad>/" : "<Keyboard>/") + keyCode.ToString().ToLowerInvariant();

    private static ButtonDef Button(string name) => instance?.GetButtonDef(name);

    /// <summary>
    /// Nothing here updates m_held, m_pressed or m_released from input, so these read false unless
    /// a caller sets them; the game refreshes them every frame.
    /// </summary>
    public static bool GetButton(string name) => Button(name)?.m_held ?? false;

    public static bool GetButtonDown(string name) => Button(name)?.m_pressed ?? false;

    public static bool GetButtonUp(string name) => Button(name)?.m_released ?? false;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);

    public static bool GetMouseButton(int button) => Input.GetKey(KeyCode.Mouse0 + button);

    public static bool GetMouseButtonDown(int button) => Input.GetKeyDown(KeyCode.Mouse0 + button);

    public static bool IsGamepadActive() => m_gamepadActive;

    public static bool IsExclusiveGamepadActive() => m_gamepadActive && !m_touchActive;

    public static bool IsTouchActive() => m_touchActive;
}
