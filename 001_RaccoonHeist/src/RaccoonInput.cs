using UnityEngine;
using UnityEngine.InputSystem;

namespace RaccoonHeist {
  /// <summary>
  /// Unity Input System front-end for the deterministic racoon. It deliberately does not read the old
  /// Input Manager, so the project does not have to remain on the compatibility backend.
  /// </summary>
  [DefaultExecutionOrder(-200)]
  [DisallowMultipleComponent]
  public sealed class RaccoonInput : MonoBehaviour {
    [SerializeField] private InputActionAsset actions;
    [SerializeField] private bool captureCursor = true;

    private bool focused = true;

    [System.NonSerialized] private InputActionAsset instance;
    [System.NonSerialized] private InputActionMap player;
    [System.NonSerialized] private InputAction move;
    [System.NonSerialized] private InputAction look;
    [System.NonSerialized] private InputAction jump;
    [System.NonSerialized] private InputAction sprint;
    [System.NonSerialized] private InputAction sneak;
    [System.NonSerialized] private InputAction cycleCamera;
    private CursorLockMode previousLock;
    private bool previousVisibility;
    private bool ownsCursor;
    private bool menuOpen;

    public Vector2 Move { get; private set; }
    /// <summary>Keyboard direction after per-axis sign quantization. Pressing Left and Up therefore
    /// produces quantized (-1, 1), not only the dominant axis. Gamepad magnitude is preserved.</summary>
    public Vector2 Drive { get; private set; }
    /// <summary>Camera device delta. Mouse and stick both flow here.</summary>
    public Vector2 Look { get; private set; }
    /// <summary>True for a pointer/mouse delta; false for keyboard or gamepad camera control.</summary>
    public bool LookIsPointer { get; private set; }
    public bool JumpPressed { get; private set; }
    public bool JumpHeld { get; private set; }
    public bool SprintHeld { get; private set; }
    public bool SneakHeld { get; private set; }
    public bool RecenterPressed { get; private set; }
    public bool CycleCameraPressed { get; private set; }
    /// <summary>
    /// With cursor capture on, gameplay also requires this component to hold the lock.
    /// </summary>
    public bool GameplayActive => enabled && !menuOpen && focused && (!captureCursor || ownsCursor);

    public void SetMenuOpen(bool value) {
      menuOpen = value;
      ClearFrame();
      // Closing the menu recaptures only while the window has focus.
      if (value) Release(); else if (focused && captureCursor) Capture();
    }

    private bool CreateActions() {
      if (actions == null) {
        Debug.LogError("RaccoonInput needs the game's InputActionAsset.", this);
        enabled = false;
        return false;
      }

      // Keep the authored Unity asset immutable, including after play-mode exit. Bind and apply the
      // separate working copy, allowing rebinding to stay in memory without dirtying project settings.
      instance = InputActionAsset.FromJson(actions.ToJson());
      instance.LoadBindingOverridesFromJson(actions.SaveBindingOverridesAsJson());
      player = instance.FindActionMap("Player", true);
      move = player.FindAction("Move", true);
      look = player.FindAction("Look", true);
      jump = player.FindAction("Jump", true);
      sprint = player.FindAction("Sprint", true);
      sneak = player.FindAction("Crouch", true);
      cycleCamera = player.FindAction("CycleCamera", true);
      return true;
    }

    private void OnEnable() {
      // Outside play mode nothing is created, so player stays null and Update does nothing.
      if (!Application.isPlaying || !CreateActions()) return;
      player.Enable();
      // Focus is read on enable because OnApplicationFocus may not fire before the first Update.
      focused = Application.isFocused;
      if (focused && captureCursor) Capture();
    }

    private void Update() {
      // Outputs are cleared every frame, so any early return below leaves all input at zero.
      ClearFrame();
      if (menuOpen || !focused || player == null || Time.timeScale <= 0f) return;

      if (captureCursor) {
        // Escape releases and skips the rest of the frame so the same press cannot also reach
        // gameplay.
        if (Keyboard.current?.escapeKey.wasPressedThisFrame == true) {
          Release();
          return;
        }

        // The cursor can be unlocked without OnDisable running; drop stale ownership in that case.
        if (ownsCursor && Cursor.lockState != CursorLockMode.Locked) ownsCursor = false;

        // Mouse left click or gamepad Start captures the cursor again.
        if (!ownsCursor) {
          if (Mouse.current?.leftButton.wasPressedThisFrame == true ||
              Gamepad.current?.startButton.wasPressedThisFrame == true) Capture();
          // The capturing click or Start press is consumed here and never becomes a jump or other
          // action.
          return;
        }
      }

      // Clamped so diagonal keyboard or stick input never exceeds length 1.
      Move = Vector2.ClampMagnitude(move.ReadValue<Vector2>(), 1f);
      // WASD supplies digital intent rather than exploiting stick magnitude as a skill shortcut.
      Drive = move.activeControl?.device is Keyboard
        ? new Vector2(Move.x == 0f ? 0f : Mathf.Sign(Move.x), Move.y == 0f ? 0f : Mathf.Sign(Move.y))
        : Move;
      Look = look.ReadValue<Vector2>();
      LookIsPointer = look.activeControl?.device is Pointer;
      JumpPressed = jump.WasPressedThisFrame();
      JumpHeld = jump.IsPressed();
      SprintHeld = sprint.IsPressed();
      SneakHeld = sneak.IsPressed();
      CycleCameraPressed = cycleCamera.WasPressedThisFrame();
      // Recenter reads devices directly, so it ignores rebinding and the action asset.
      RecenterPressed = Keyboard.current?.rKey.wasPressedThisFrame == true ||
                        Gamepad.current?.rightStickButton.wasPressedThisFrame == true;
    }

    private void ClearFrame() {
      Move = Drive = Look = Vector2.zero;
      JumpPressed = JumpHeld = SprintHeld = SneakHeld = RecenterPressed = CycleCameraPressed = false;
    }

    private void Capture() {
      // The pre-capture cursor state is saved only on the first capture, so repeated captures
      // cannot overwrite it with the locked state.
      if (!ownsCursor) { previousLock = Cursor.lockState; previousVisibility = Cursor.visible; }
      Cursor.lockState = CursorLockMode.Locked;
      Cursor.visible = false;
      ownsCursor = true;
    }

    private void Release() {
      if (!ownsCursor) return;
      Cursor.lockState = previousLock;
      Cursor.visible = previousVisibility;
      ownsCursor = false;
    }

    private void OnApplicationFocus(bool hasFocus) {
      focused = hasFocus;
      ClearFrame();
      if (!hasFocus) Release();
    }

    private void OnDisable() {
      player?.Disable();
      ClearFrame();
      Release();
      // The working copy is destroyed here, and again in OnDestroy if it still exists, so every
      // copy made by CreateActions is freed.
      if (instance != null) Destroy(instance);
      instance = null;
      player = null;
      move = look = jump = sprint = sneak = cycleCamera = null;
    }

    private void OnDestroy() { if (instance != null) Destroy(instance); }
  }
}
