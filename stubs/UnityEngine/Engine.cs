// Stand-in for the Unity engine's player loop and its frame-bound services (Input, Time, Screen,
// Camera, GUI, Resources, Debug). Engine is the stand-in's own driver: the host example feeds it a
// frame's input and runs frames: Update, fixed steps (FixedUpdate and a plain physics step),
// coroutines, OnGUI, then the destructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete, Insert, Home, End, PageUp, PageDown,
        UpArrow, DownArrow, LeftArrow, RightArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public static class Engine
    {
        public const float FrameSeconds = 1f / 60f;
        private const float FixedStepSeconds = 1f / 50f;

        public static readonly string[] LayerNames = new string[32];
        public static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        public static readonly HashSet<KeyCode> PressedKeys = new HashSet<KeyCode>();
        public static int PressedMouseButton = -1;
        public static Vector3 MousePosition;

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Collider> colliders = new List<Collider>();
        internal static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<string, MethodInfo> messageCache = new Dictionary<string, MethodInfo>();
        private static HashSet<long> touchingPairs = new HashSet<long>();
        internal static float clock;
        internal static int frameCount;
        private static float fixedAccumulator;

        /// <summary>Destroys every object at once and starts a new scene with Unity's built-in layers.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in gameObjects.ToArray()) DestroyNow(gameObject);
            gameObjects.Clear();
            behaviours.Clear();
            colliders.Clear();
            bodies.Clear();
            coroutines.Clear();
            pendingDestroys.Clear();
            touchingPairs.Clear();
            GUI.drawn.Clear();
            HeldKeys.Clear();
            PressedKeys.Clear();
            PressedMouseButton = -1;
            clock = 0f;
            frameCount = 0;
            fixedAccumulator = 0f;
            // Random is reseeded with 1 here, so every run draws the same numbers, whereas Unity
            // starts each launch with a different seed.
            Random.source = new System.Random(1);
            Physics.ResetLayerCollisions();
            Array.Clear(LayerNames, 0, LayerNames.Length);
            LayerNames[0] = "Default";
            LayerNames[1] = "TransparentFX";
            LayerNames[2] = "Ignore Raycast";
            LayerNames[4] = "Water";
            LayerNames[5] = "UI";
        }

        /// <summary>Runs one frame with the input set in HeldKeys, PressedKeys and PressedMouseButton.</summary>
        public static void Frame()
        {
            frameCount++;
            clock += FrameSeconds;
            // Update runs ahead of the fixed steps here, whereas in a Unity frame FixedUpdate and
            // the physics step come before Update.
            foreach (MonoBehaviour behaviour in ActiveBehaviours()) SendMessage(behaviour, "Update");

            fixedAccumulator += FrameSeconds;
            while (fixedAccumulator >= FixedStepSeconds - 1e-5f)
            {
                fixedAccumulator -= FixedStepSeconds;
                foreach (MonoBehaviour behaviour in ActiveBehaviours()) SendMessage(behaviour, "FixedUpdate");
                PhysicsStep(FixedStepSeconds);
            }

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.done && coroutine.startFrame != frameCount && coroutine.resumeAt <= clock) Advance(coroutine);
            }
            coroutines.RemoveAll(coroutine => coroutine.done);

            GUI.drawn.Clear();
            foreach (MonoBehaviour behaviour in ActiveBehaviours()) SendMessage(behaviour, "OnGUI");

            // Destructions queued while others are carried out are carried out in the same frame.
            while (true)
            {
                KeyValuePair<Object, float>[] due = pendingDestroys.Where(entry => entry.Value <= clock).ToArray();
                if (due.Length == 0) break;
                pendingDestroys.RemoveAll(entry => entry.Value <= clock);
                foreach (KeyValuePair<Object, float> entry in due) DestroyNow(entry.Key);
            }
        }

        private static MonoBehaviour[] ActiveBehaviours()
        {
            return behaviours.Where(b => !b.destroyed && b.enabled).ToArray();
        }

        internal static void Register(Component component)
        {
            if (component is Collider) colliders.Add((Collider)component);
            if (component is Rigidbody) bodies.Add((Rigidbody)component);
            if (component is MonoBehaviour)
            {
                behaviours.Add((MonoBehaviour)component);
                SendMessage(component, "Awake");
            }
        }

        internal static T[] AllComponents<T>()
        {
            return gameObjects.SelectMany(g => g.GetComponents<T>()).ToArray();
        }

        /// <summary>Calls a message method found by name, private ones included, and logs what it throws.</summary>
        internal static void SendMessage(Component target, string message, params object[] arguments)
        {
            Type type = target.GetType();
            string key = type.FullName + "." + message;
            MethodInfo method;
            if (!messageCache.TryGetValue(key, out method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    // A method must take exactly as many parameters as are passed, so an
                    // OnCollisionEnter declared without its argument is never called here, whereas
                    // Unity accepts it.
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == arguments.Length);
                }
                messageCache[key] = method;
            }

            if (method == null) return;
            try
            {
                method.Invoke(target, arguments);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogError(exception.InnerException);
            }
        }

        internal static void Destroy(Object obj, float delay)
        {
            if (!ReferenceEquals(obj, null)) pendingDestroys.Add(new KeyValuePair<Object, float>(obj, clock + delay));
        }

        private static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            GameObject gameObject = obj as GameObject;
            Component component = obj as Component;
            if (gameObject != null)
            {
                foreach (Component part in gameObject.components.ToArray()) DestroyNow(part);
                foreach (Transform child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                Transform parent = gameObject.transform.parent;
                if (parent != null) parent.children.Remove(gameObject.transform);
                gameObjects.Remove(gameObject);
            }
            else if (component != null)
            {
                // Only OnDestroy is sent here, whereas Unity first sends OnDisable to an enabled
                // behaviour.
                if (component is MonoBehaviour) SendMessage(component, "OnDestroy");
                if (!(component is Transform)) component.gameObject.components.Remove(component);
                behaviours.Remove(component as MonoBehaviour);
                colliders.Remove(component as Collider);
                bodies.Remove(component as Rigidbody);
            }
            obj.destroyed = true;
        }

        /// <summary>Runs a coroutine until it waits; a yielded IEnumerator runs nested at once.</summary>
        internal static void Advance(Coroutine coroutine)
        {
            while (!coroutine.done)
            {
                if (coroutine.owner == null)
                {
                    coroutine.done = true;
                    break;
                }

                IEnumerator top = coroutine.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogError(exception);
                    coroutine.done = true;
                    break;
                }

                if (!more)
                {
                    coroutine.stack.Pop();
                    if (coroutine.stack.Count == 0) coroutine.done = true;
                    continue;
                }

                if (top.Current is IEnumerator)
                {
                    coroutine.stack.Push((IEnumerator)top.Current);
                    continue;
                }

                WaitForSecondsRealtime wait = top.Current as WaitForSecondsRealtime;
                // Every yield except WaitForSecondsRealtime resumes on the next frame,
                // WaitForSeconds included, whereas Unity waits out WaitForSeconds in scaled time.
                coroutine.resumeAt = wait != null ? clock + wait.seconds : 0f;
                break;
            }
        }

        /// <summary>
        /// Each body that is not kinematic gains gravity, then moves along its velocity unless a
        /// ray from its centre along the move meets another collider first. A trigger on either
        /// side sends OnTriggerEnter to both and the body moves on; otherwise OnCollisionEnter goes
        /// to both, once for a pair that was not touching in the step before, and the body stops.
        /// </summary>
        private static void PhysicsStep(float step)
        {
            HashSet<long> touching = new HashSet<long>();
            foreach (Rigidbody body in bodies.ToArray())
            {
                if (body.destroyed || body.isKinematic) continue;
                if (body.useGravity) body.velocity += new Vector3(0f, -9.81f, 0f) * step;
                Vector3 move = body.velocity * step;
                if (move.sqrMagnitude < 1e-12f) continue;

                Collider own = body.GetComponent<Collider>();
                RaycastHit hit = Physics.Cast(body.transform.position, move, move.magnitude, Physics.AllLayers, QueryTriggerInteraction.Collide)
                    .FirstOrDefault(h => h.collider.attachedRigidbody != body);
                Collider other = hit.collider;
                if (other == null)
                {
                    body.transform.position += move;
                    continue;
                }

                if (other.isTrigger || (own != null && own.isTrigger))
                {
                    // This is sent on every step in which the move's ray meets the trigger,
                    // whereas Unity sends it once, when the colliders start to overlap.
                    SendToGameObject(other.gameObject, "OnTriggerEnter", own);
                    if (own != null) SendToGameObject(own.gameObject, "OnTriggerEnter", other);
                    body.transform.position += move;
                    continue;
                }

                long pair = Math.Min(body.GetInstanceID(), other.GetInstanceID()) * 1000000000L + Math.Max(body.GetInstanceID(), other.GetInstanceID());
                touching.Add(pair);
                if (!touchingPairs.Contains(pair))
                {
                    Rigidbody otherBody = other.attachedRigidbody;
                    Vector3 relative = body.velocity - (otherBody != null ? otherBody.velocity : Vector3.zero);
                    ContactPoint[] contacts = { new ContactPoint { point = hit.point } };
                    SendToGameObject(other.gameObject, "OnCollisionEnter", new Collision { collider = own, relativeVelocity = relative, contacts = contacts });
                    if (own != null)
                        SendToGameObject(own.gameObject, "OnCollisionEnter", new Collision { collider = other, relativeVelocity = relative, contacts = contacts });
                }
                body.velocity = Vector3.zero;
            }
            touchingPairs = touching;
        }

        private static void SendToGameObject(GameObject target, string message, object argument)
        {
            if (argument == null || target.destroyed) return;
            foreach (MonoBehaviour behaviour in target.GetComponents<MonoBehaviour>()) SendMessage(behaviour, message, argument);
        }
    }

    public static class Input
    {
        public static Vector3 mousePosition { get { return Engine.MousePosition; } }
        public static bool GetKeyDown(KeyCode key) { return Engine.PressedKeys.Contains(key); }
        public static bool GetKey(KeyCode key) { return Engine.HeldKeys.Contains(key) || Engine.PressedKeys.Contains(key); }
        public static bool GetMouseButtonDown(int button) { return Engine.PressedMouseButton == button; }
    }

    public static class Time
    {
        /// <summary>
        /// Inside FixedUpdate this still gives the frame's clock, whereas Unity returns
        /// Time.fixedTime there; with no time scale, both properties give the same value.
        /// </summary>
        public static float time { get { return Engine.clock; } }
        public static float unscaledTime { get { return Engine.clock; } }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed at 1920 by 1080, whereas Unity reports the actual screen or window
        /// size.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    /// <summary>A perspective camera with a vertical field of view, looking along its local +z.</summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>
        /// This is fixed at 60 degrees and cannot be set, whereas Unity's fieldOfView defaults to
        /// 60 but can be changed.
        /// </summary>
        private const float fieldOfView = 60f;

        public static Camera main
        {
            get { return Object.FindObjectsOfType<Camera>().FirstOrDefault(camera => camera.tag == "MainCamera"); }
        }

        private Vector2 HalfView
        {
            get
            {
                float halfHeight = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                return new Vector2(halfHeight * Screen.width / Screen.height, halfHeight);
            }
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Vector2 half = HalfView;
            Vector3 local = new Vector3(
                (position.x / Screen.width * 2f - 1f) * half.x,
                (position.y / Screen.height * 2f - 1f) * half.y,
                1f);
            return new Ray(transform.position, transform.rotation * local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            Vector2 half = HalfView;
            return new Vector3(
                (local.x / (local.z * half.x) + 1f) * 0.5f * Screen.width,
                (local.y / (local.z * half.y) + 1f) * 0.5f * Screen.height,
                local.z);
        }
    }

    /// <summary>
    /// Immediate-mode GUI: each frame's labels and buttons are kept in order for the host to show.
    /// A button is pressed when this frame's left click falls inside it.
    /// </summary>
    public static class GUI
    {
        public delegate void WindowFunction(int id);

        internal static readonly List<string> drawn = new List<string>();
        private static Vector2 windowOffset;

        public static IList<string> Drawn { get { return drawn.AsReadOnly(); } }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            drawn.Add("== " + text + " ==");
            windowOffset = new Vector2(clientRect.x, clientRect.y);
            func(id);
            windowOffset = new Vector2(0f, 0f);
            return clientRect;
        }

        public static void Label(Rect position, string text)
        {
            drawn.Add(text);
        }

        public static bool Button(Rect position, string text)
        {
            drawn.Add("[" + text + "]");
            // This fires on the frame of a press inside the rect, whereas Unity's button reports a
            // click on release after a press inside it.
            if (Engine.PressedMouseButton != 0) return false;
            Vector2 point = new Vector2(Engine.MousePosition.x - windowOffset.x, Screen.height - Engine.MousePosition.y - windowOffset.y);
            return position.Contains(point);
        }

        /// <summary>
        /// The empty body means windows never move, whereas in Unity this lets the user drag the
        /// window by that area.
        /// </summary>
        public static void DragWindow(Rect position)
        {
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            // This returns only components on objects in the scene, whereas Unity also returns
            // assets and other loaded objects.
            return Engine.AllComponents<T>();
        }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info: Unity] " + message); }
        public static void LogError(object message) { Console.WriteLine("[Error: Unity] " + message); }
    }
}
