// Stand-in for the Input System package: keyboard, mouse and gamepad fed by the host, and JSON-defined actions.
namespace UnityEngine.InputSystem
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text;
    using System.Text.Json;
    using UnityEngine.InputSystem.Controls;

    /// <summary>
    /// Only a subset of keys, numbered in this order, so their integer values do not match the
    /// package's Key enum. Casts between Key and int therefore give other keys than in the package.
    /// </summary>
    public enum Key
    {
        None,
        Space,
        Tab,
        LeftBracket,
        RightBracket,
        A,
        C,
        D,
        E,
        O,
        R,
        S,
        V,
        W,
        LeftShift,
        LeftCtrl,
        Escape,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow,
    }

    public enum InputActionType
    {
        Value,
        Button,
    }

    public abstract class InputControl
    {
        internal readonly Dictionary<string, InputControl> children = new(StringComparer.OrdinalIgnoreCase);

        public string name { get; internal set; }
        public InputDevice device => this as InputDevice ?? parent?.device;
        public InputControl parent { get; internal set; }
        public string path => parent == null ? "/" + name : parent.path + "/" + name;

        internal T Add<T>(string childName, T control) where T : InputControl
        {
            control.name = childName;
            control.parent = this;
            children[childName] = control;
            return control;
        }

        // Magnitude used to pick the strongest of several bound controls.
        internal abstract float Actuation { get; }

        internal abstract object BoxedValue { get; }

        internal InputControl Child(string childPath)
        {
            var control = this;
            foreach (var part in childPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
            {
                if (!control.children.TryGetValue(part, out var next))
                {
                    return null;
                }

                control = next;
            }

            return control;
        }

        public override string ToString() => path;
    }

    public abstract class InputControl<TValue> : InputControl
        where TValue : struct
    {
        public abstract TValue ReadValue();

        internal override object BoxedValue => ReadValue();
    }

    public abstract class InputDevice : InputControl<float>
    {
        public override float ReadValue() => 0f;
        internal override float Actuation => 0f;
    }

    public class Pointer : InputDevice
    {
        public Pointer()
        {
            position = Add("position", new Vector2Control());
            delta = Add("delta", new Vector2Control());
        }

        public Vector2Control position { get; }
        public Vector2Control delta { get; }
    }

    public sealed class Mouse : Pointer
    {
        public Mouse()
        {
            leftButton = Add("leftButton", new ButtonControl());
        }

        /// <summary>
        /// Null until the host sends its first mouse movement, since the device is made on demand.
        /// The package sets it whenever a mouse is present.
        /// </summary>
        public static Mouse current { get; internal set; }
        public ButtonControl leftButton { get; }
    }

    public sealed class Keyboard : InputDevice
    {
        readonly Dictionary<Key, KeyControl> keys = new();

        public Keyboard()
        {
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None)
                {
                    keys[k] = Add(ControlName(k), new KeyControl());
                }
            }
        }

        // Key.LeftShift -> "leftShift" (the engine's control names).
        internal static string ControlName(Key k)
        {
            var s = k.ToString();
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Null until the host sends its first key, since the device is made on demand. The package
        /// sets it whenever a keyboard is present.
        /// </summary>
        public static Keyboard current { get; internal set; }
        public KeyControl this[Key key] => keys[key];

        public KeyControl escapeKey => keys[Key.Escape];
        public KeyControl leftBracketKey => keys[Key.LeftBracket];
        public KeyControl rightBracketKey => keys[Key.RightBracket];
        public KeyControl eKey => keys[Key.E];
        public KeyControl oKey => keys[Key.O];
        public KeyControl rKey => keys[Key.R];
    }

    // The host feeds no gamepad, so none is ever connected: current stays null and the game's gamepad reads find nothing.
    public sealed class Gamepad : InputDevice
    {
        public static Gamepad current { get; internal set; }
        public DpadControl dpad { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl rightStickButton { get; }
        public ButtonControl startButton { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
    }

    // Device state: the host's changes are queued and applied at the start of the next frame.
    internal static class InputState
    {
        static readonly List<Action> queued = new();
        static Vector2 mouseDelta;

        static Keyboard KeyboardDevice => Keyboard.current ??= new Keyboard();
        static Mouse MouseDevice => Mouse.current ??= new Mouse();

        internal static void Reset()
        {
            queued.Clear();
            mouseDelta = Vector2.zero;
            Keyboard.current = null;
            Mouse.current = null;
            Gamepad.current = null;
        }

        internal static void SetKey(Key key, bool down)
        {
            var k = KeyboardDevice[key];
            queued.Add(() => k.Set(down ? 1f : 0f));
        }

        internal static void AddMouseDelta(Vector2 d)
        {
            _ = MouseDevice;
            mouseDelta += d;
        }

        static IEnumerable<ButtonControl> Buttons()
        {
            foreach (var device in new InputDevice[] { Keyboard.current, Mouse.current, Gamepad.current })
            {
                if (device == null)
                {
                    continue;
                }

                foreach (var c in All(device))
                {
                    if (c is ButtonControl b)
                    {
                        yield return b;
                    }
                }
            }

            static IEnumerable<InputControl> All(InputControl c)
            {
                foreach (var child in c.children.Values)
                {
                    yield return child;
                    foreach (var grand in All(child))
                    {
                        yield return grand;
                    }
                }
            }
        }

        internal static void BeginFrame()
        {
            foreach (var b in Buttons())
            {
                b.BeginFrame();
            }

            foreach (var a in queued)
            {
                a();
            }

            queued.Clear();
            if (Mouse.current != null)
            {
                Mouse.current.delta.Set(mouseDelta);
                // The position is the running sum of the deltas the host has fed, starting at
                // zero, not a pointer position reported by the system.
                Mouse.current.position.Set(Mouse.current.position.ReadValue() + mouseDelta);
                mouseDelta = Vector2.zero;
            }
        }

        internal static void EndFrame()
        {
        }
    }

    public sealed class InputBinding
    {
        public string name { get; set; } = string.Empty;
        public string id { get; set; } = Guid.NewGuid().ToString();
        public string path { get; set; } = string.Empty;
        public string overridePath { get; set; }
        public string interactions { get; set; } = string.Empty;
        public string processors { get; set; } = string.Empty;
        public string overrideProcessors { get; set; }
        public string groups { get; set; } = string.Empty;
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        /// <summary>
        /// An empty override falls back to the binding's own path here. In the package, an empty
        /// override path disables the binding.
        /// </summary>
        public string effectivePath => string.IsNullOrEmpty(overridePath) ? path : overridePath;
        public string effectiveProcessors => overrideProcessors ?? processors;
    }

    public sealed class InputAction
    {
        internal readonly List<InputBinding> bindingList = new();

        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name ?? string.Empty;
            this.type = type;
            this.expectedControlType = expectedControlType ?? string.Empty;
            this.processors = processors ?? string.Empty;
            this.interactions = interactions ?? string.Empty;
            if (!string.IsNullOrEmpty(binding))
            {
                bindingList.Add(new InputBinding { path = binding });
            }
        }

        public string name { get; internal set; }
        public string id { get; internal set; } = Guid.NewGuid().ToString();
        public InputActionType type { get; internal set; }
        public string expectedControlType { get; internal set; }
        public string processors { get; internal set; }
        public string interactions { get; internal set; }
        public InputActionMap actionMap { get; internal set; }
        /// <summary>
        /// An action created without a map always reports disabled and reads as default here. The
        /// package can enable such a standalone action on its own.
        /// </summary>
        public bool enabled => actionMap?.enabled ?? false;

        /// <summary>The control that currently drives the action (the strongest one).</summary>
        public InputControl activeControl => enabled ? Evaluate().control : null;

        public TValue ReadValue<TValue>()
            where TValue : struct
        {
            if (!enabled)
            {
                return default;
            }

            var value = Evaluate().value;
            // Mismatched types are converted or zeroed: a float becomes (f, 0), a Vector2 becomes
            // its length, and anything else gives default. The package throws
            // InvalidOperationException when the requested type does not match the control's value
            // type.
            return value switch
            {
                TValue t => t,
                float f when typeof(TValue) == typeof(Vector2) => (TValue)(object)new Vector2(f, 0f),
                Vector2 v when typeof(TValue) == typeof(float) => (TValue)(object)v.magnitude,
                _ => default,
            };
        }

        public bool IsPressed() => enabled && Evaluate().actuation >= ButtonControl.PressPoint;

        /// <summary>
        /// True when any bound button, composite parts included, went down this frame, whatever the
        /// action's own actuation, type or interactions. The package reports a press only when the
        /// action's value crosses the press point.
        /// </summary>
        public bool WasPressedThisFrame() => enabled && AnyButton(b => b.wasPressedThisFrame);

        bool AnyButton(Func<ButtonControl, bool> test)
        {
            foreach (var (_, controls) in Resolve())
            {
                foreach (var c in controls)
                {
                    if (c is ButtonControl b && test(b))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        // Bindings resolved to controls; a composite contributes its part controls.
        IEnumerable<(InputBinding binding, List<InputControl> controls)> Resolve()
        {
            foreach (var b in bindingList)
            {
                if (b.isComposite)
                {
                    continue;
                }

                var list = new List<InputControl>();
                var c = InputControlPath.Find(b.effectivePath);
                if (c != null)
                {
                    list.Add(c);
                }

                yield return (b, list);
            }
        }

        (object value, float actuation, InputControl control) Evaluate()
        {
            object best = null;
            var bestActuation = -1f;
            InputControl bestControl = null;
            for (var i = 0; i < bindingList.Count; i++)
            {
                var b = bindingList[i];
                if (b.isComposite)
                {
                    var parts = new Dictionary<string, (float value, InputControl control)>(StringComparer.OrdinalIgnoreCase);
                    var j = i + 1;
                    for (; j < bindingList.Count && bindingList[j].isPartOfComposite; j++)
                    {
                        var part = bindingList[j];
                        var c = InputControlPath.Find(part.effectivePath);
                        var v = c == null ? 0f : ToFloat(c.BoxedValue);
                        if (!parts.TryGetValue(part.name, out var have) || v > have.value)
                        {
                            parts[part.name] = (v, v > 0f ? c : have.control);
                        }
                    }

                    var composite = Composite(b.effectivePath, parts, out var compositeActuation, out var driver);
                    composite = Processors.Apply(Processors.Apply(composite, b.effectiveProcessors), processors);
                    if (compositeActuation > bestActuation)
                    {
                        best = composite;
                        bestActuation = compositeActuation;
                        bestControl = driver;
                    }

                    i = j - 1;
                    continue;
                }

                if (b.isPartOfComposite)
                {
                    continue;
                }

                var control = InputControlPath.Find(b.effectivePath);
                if (control == null)
                {
                    continue;
                }

                var value = Processors.Apply(Processors.Apply(control.BoxedValue, b.effectiveProcessors), processors);
                var actuation = control.Actuation;
                if (actuation > bestActuation)
                {
                    best = value;
                    bestActuation = actuation;
                    bestControl = control;
                }
            }

            if (bestActuation <= 0f)
            {
                return (best ?? (expectedControlType == "Vector2" ? Vector2.zero : 0f), 0f, null);
            }

            return (best, bestActuation, bestControl);
        }

        static float ToFloat(object v) => v switch
        {
            float f => f,
            Vector2 v2 => v2.magnitude,
            _ => 0f,
        };

        static object Composite(string kind, Dictionary<string, (float value, InputControl control)> parts, out float actuation, out InputControl driver)
        {
            float Part(string n) => parts.TryGetValue(n, out var p) ? p.value : 0f;
            driver = null;
            foreach (var p in parts.Values)
            {
                if (p.value > 0f && p.control != null)
                {
                    driver = p.control;
                    break;
                }
            }

            // Only the start of the composite's name is checked, and any parameters after it are
            // ignored. A name starting with 1D or Axis gives positive minus negative, so both
            // sides held give 0. Every other composite, whatever its kind, is read as a 2D vector
            // and clamped to length 1: right plus up gives (1, 1), which becomes about (0.71,
            // 0.71).
            if (kind.StartsWith("1D", StringComparison.OrdinalIgnoreCase) || kind.StartsWith("Axis", StringComparison.OrdinalIgnoreCase))
            {
                var axis = Part("positive") - Part("negative");
                actuation = MathF.Abs(axis);
                return axis;
            }

            var v = new Vector2(Part("right") - Part("left"), Part("up") - Part("down"));
            if (v.sqrMagnitude > 1f)
            {
                v = v.normalized;
            }

            actuation = v.magnitude;
            return v;
        }
    }

    public sealed class InputActionMap
    {
        internal readonly List<InputAction> actionList = new();

        public InputActionMap(string name = null) => this.name = name ?? string.Empty;

        public string name { get; internal set; }
        public string id { get; internal set; } = Guid.NewGuid().ToString();
        public bool enabled { get; private set; }

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;

        public InputAction AddAction(string actionName, InputActionType type = InputActionType.Value, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            var a = new InputAction(actionName, type, binding, interactions, processors, expectedControlType) { actionMap = this };
            actionList.Add(a);
            return a;
        }

        public InputAction FindAction(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (var a in actionList)
            {
                if (string.Equals(a.name, nameOrId, StringComparison.OrdinalIgnoreCase) || a.id == nameOrId)
                {
                    return a;
                }
            }

            if (throwIfNotFound)
            {
                throw new ArgumentException($"No action '{nameOrId}' in map '{name}'");
            }

            return null;
        }
    }

    // Reads and writes the Input System's .inputactions JSON (maps, actions, bindings, composites).
    public sealed class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> maps = new();

        public InputActionMap AddActionMap(string mapName)
        {
            var m = new InputActionMap(mapName);
            maps.Add(m);
            return m;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            foreach (var m in maps)
            {
                if (string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase) || m.id == nameOrId)
                {
                    return m;
                }
            }

            if (throwIfNotFound)
            {
                throw new ArgumentException($"Cannot find action map '{nameOrId}' in '{name}'");
            }

            return null;
        }

        public static InputActionAsset FromJson(string json)
        {
            var asset = CreateInstance<InputActionAsset>();
            asset.LoadFromJson(json);
            return asset;
        }

        public void LoadFromJson(string json)
        {
            maps.Clear();
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            name = Str(root, "name") ?? name;
            if (!root.TryGetProperty("maps", out var mapsElement))
            {
                return;
            }

            foreach (var m in mapsElement.EnumerateArray())
            {
                var map = AddActionMap(Str(m, "name") ?? string.Empty);
                map.id = Str(m, "id") ?? map.id;
                if (m.TryGetProperty("actions", out var actionsElement))
                {
                    foreach (var a in actionsElement.EnumerateArray())
                    {
                        var type = Enum.TryParse<InputActionType>(Str(a, "type") ?? "Value", true, out var t) ? t : InputActionType.Value;
                        var action = map.AddAction(Str(a, "name"), type, null, Str(a, "interactions"), Str(a, "processors"), Str(a, "expectedControlType"));
                        action.id = Str(a, "id") ?? action.id;
                    }
                }

                if (m.TryGetProperty("bindings", out var bindingsElement))
                {
                    foreach (var b in bindingsElement.EnumerateArray())
                    {
                        var actionName = Str(b, "action") ?? string.Empty;
                        var action = map.FindAction(actionName);
                        if (action == null)
                        {
                            continue;
                        }

                        action.bindingList.Add(new InputBinding
                        {
                            name = Str(b, "name") ?? string.Empty,
                            id = Str(b, "id") ?? Guid.NewGuid().ToString(),
                            path = Str(b, "path") ?? string.Empty,
                            interactions = Str(b, "interactions") ?? string.Empty,
                            processors = Str(b, "processors") ?? string.Empty,
                            groups = Str(b, "groups") ?? string.Empty,
                            isComposite = Bool(b, "isComposite"),
                            isPartOfComposite = Bool(b, "isPartOfComposite"),
                        });
                    }
                }
            }
        }

        static string Str(JsonElement e, string key) => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        static bool Bool(JsonElement e, string key) => e.TryGetProperty(key, out var v) && (v.ValueKind == JsonValueKind.True || (v.ValueKind == JsonValueKind.String && v.GetString() == "true"));

        public string ToJson()
        {
            var maps = new List<object>();
            foreach (var m in this.maps)
            {
                var actions = new List<object>();
                var bindings = new List<object>();
                foreach (var a in m.actionList)
                {
                    actions.Add(new Dictionary<string, object>
                    {
                        ["name"] = a.name, ["type"] = a.type.ToString(), ["id"] = a.id, ["expectedControlType"] = a.expectedControlType,
                        ["processors"] = a.processors, ["interactions"] = a.interactions,
                    });
                    foreach (var b in a.bindingList)
                    {
                        bindings.Add(new Dictionary<string, object>
                        {
                            ["name"] = b.name, ["id"] = b.id, ["path"] = b.path, ["interactions"] = b.interactions, ["processors"] = b.processors,
                            ["groups"] = b.groups, ["action"] = a.name, ["isComposite"] = b.isComposite, ["isPartOfComposite"] = b.isPartOfComposite,
                        });
                    }
                }

                maps.Add(new Dictionary<string, object> { ["name"] = m.name, ["id"] = m.id, ["actions"] = actions, ["bindings"] = bindings });
            }

            return JsonSerializer.Serialize(new Dictionary<string, object> { ["name"] = name, ["maps"] = maps, ["controlSchemes"] = new List<object>() });
        }

        public string SaveBindingOverridesAsJson()
        {
            var list = new List<object>();
            foreach (var m in maps)
            {
                foreach (var a in m.actionList)
                {
                    foreach (var b in a.bindingList)
                    {
                        if (b.overridePath != null || b.overrideProcessors != null)
                        {
                            // The entries written here carry no interactions field, unlike the
                            // package's binding-override JSON.
                            list.Add(new Dictionary<string, object> { ["action"] = m.name + "/" + a.name, ["id"] = b.id, ["path"] = b.overridePath ?? string.Empty, ["processors"] = b.overrideProcessors ?? string.Empty });
                        }
                    }
                }
            }

            return JsonSerializer.Serialize(new Dictionary<string, object> { ["bindings"] = list });
        }

        public void LoadBindingOverridesFromJson(string json, bool removeExisting = true)
        {
            if (removeExisting)
            {
                foreach (var m in maps)
                {
                    foreach (var a in m.actionList)
                    {
                        foreach (var b in a.bindingList)
                        {
                            b.overridePath = null;
                            b.overrideProcessors = null;
                        }
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("bindings", out var bindings))
            {
                return;
            }

            foreach (var o in bindings.EnumerateArray())
            {
                var id = Str(o, "id");
                foreach (var m in maps)
                {
                    foreach (var a in m.actionList)
                    {
                        foreach (var b in a.bindingList)
                        {
                            if (b.id == id)
                            {
                                b.overridePath = Str(o, "path");
                                var p = Str(o, "processors");
                                b.overrideProcessors = string.IsNullOrEmpty(p) ? null : p;
                            }
                        }
                    }
                }
            }
        }
    }

    // "<Keyboard>/w", "<Gamepad>/leftStick", "<Mouse>/delta", "<Pointer>/delta" ...
    internal static class InputControlPath
    {
        internal static InputControl Find(string path)
        {
            if (string.IsNullOrEmpty(path) || path[0] != '<')
            {
                return null;
            }

            var close = path.IndexOf('>');
            if (close < 0)
            {
                return null;
            }

            var layout = path.Substring(1, close - 1);
            var rest = path.Substring(close + 1);
            // Only these four layouts with exact child names resolve. Wildcards, usages and any
            // other layout give null, so bindings that use them never act.
            InputDevice device = layout.ToLowerInvariant() switch
            {
                "keyboard" => Keyboard.current,
                "mouse" => Mouse.current,
                "pointer" => (InputDevice)Mouse.current,
                "gamepad" => Gamepad.current,
                _ => null,
            };
            return device?.Child(rest);
        }
    }

    // The processors named in bindings: scale, invert, normalize (others leave the value as it is).
    internal static class Processors
    {
        internal static object Apply(object value, string list)
        {
            if (string.IsNullOrWhiteSpace(list))
            {
                return value;
            }

            foreach (var raw in SplitTop(list))
            {
                var p = raw.Trim();
                var open = p.IndexOf('(');
                var name = (open < 0 ? p : p.Substring(0, open)).Trim();
                var args = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
                if (open >= 0)
                {
                    foreach (var kv in p.Substring(open + 1).TrimEnd(')').Split(','))
                    {
                        var parts = kv.Split('=');
                        if (parts.Length == 2 && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
                        {
                            args[parts[0].Trim()] = f;
                        }
                    }
                }

                float Arg(string key, float fallback) => args.TryGetValue(key, out var v) ? v : fallback;
                value = (name.ToLowerInvariant(), value) switch
                {
                    ("scalevector2", Vector2 v) => new Vector2(v.x * Arg("x", 1f), v.y * Arg("y", 1f)),
                    ("invertvector2", Vector2 v) => new Vector2(Arg("invertX", 1f) != 0f ? -v.x : v.x, Arg("invertY", 1f) != 0f ? -v.y : v.y),
                    ("normalizevector2", Vector2 v) => v.normalized,
                    ("scale", float f) => f * Arg("factor", 1f),
                    ("invert", float f) => -f,
                    ("clamp", float f) => Mathf.Clamp(f, Arg("min", 0f), Arg("max", 1f)),
                    _ => value,
                };
            }

            return value;
        }

        static IEnumerable<string> SplitTop(string s)
        {
            var depth = 0;
            var sb = new StringBuilder();
            foreach (var ch in s)
            {
                depth += ch == '(' ? 1 : ch == ')' ? -1 : 0;
                if (ch == ',' && depth == 0)
                {
                    yield return sb.ToString();
                    sb.Clear();
                }
                else
                {
                    sb.Append(ch);
                }
            }

            if (sb.Length > 0)
            {
                yield return sb.ToString();
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    using System;

    public class ButtonControl : InputControl<float>
    {
        internal const float PressPoint = 0.5f;
        float value;
        bool pressedThisFrame;

        public bool isPressed => value >= PressPoint;
        public bool wasPressedThisFrame => pressedThisFrame;

        public override float ReadValue() => value;

        internal override float Actuation => MathF.Abs(value);

        internal void BeginFrame()
        {
            pressedThisFrame = false;
        }

        internal void Set(float v)
        {
            var was = isPressed;
            value = v;
            if (!was && isPressed)
            {
                pressedThisFrame = true;
            }
        }
    }

    public sealed class KeyControl : ButtonControl
    {
    }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 value;

        public override Vector2 ReadValue() => value;

        internal override float Actuation => value.magnitude;

        internal virtual void Set(Vector2 v)
        {
            value = v;
        }
    }

    public sealed class DpadControl : Vector2Control
    {
        /// <summary>
        /// Never assigned, so always null, unlike the package's d-pad, whose left and right are
        /// real button controls.
        /// </summary>
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}
