// Stand-in for the Unity engine (UnityEngine and its UI, InputSystem, SceneManagement, Audio and
// Rendering namespaces), which cannot be had here. It holds only the types and members the
// plug-in, RuntimeHelpers and the other stand-ins call, with the plainest behaviour that lets the
// plug-in's own code run: objects and components, the transform hierarchy, the engine's maths
// conventions (left-handed, Y up, degrees), the frame loop, keyboard input, and data objects that
// keep what is set on them. Nothing is rendered and no sound is played. Physics is in
// UnityPhysics.cs. EngineHost and the members marked "host" are the stand-in's own, for the
// program that plays the engine's part.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextInstanceId = 1;
        private readonly int _instanceId = _nextInstanceId++;
        private string _name = "";
        internal bool Destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _instanceId;

        public static void Destroy(Object obj)
        {
            // The engine destroys at the end of the frame; until then the object still works.
            if (obj != null)
            {
                EngineHost.PendingDestroy.Add(obj);
            }
        }

        /// <summary>
        /// Every live object of the type, components and game objects alike.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Every object in EngineHost.Objects is searched, inactive ones included. Unity's
            // FindObjectsOfType without includeInactive leaves out objects that are not active in
            // the hierarchy.
            var found = new List<T>();
            foreach (GameObject go in EngineHost.Objects)
            {
                if (go is T match)
                {
                    found.Add(match);
                }
                found.AddRange(go.GetComponents<T>());
            }
            return found.ToArray();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null)
            {
                // Any object passed is kept through its root, child or not. Unity applies
                // DontDestroyOnLoad only to root objects and logs a warning when it is given a
                // child.
                go.transform.root.gameObject.KeptOnLoad = true;
            }
        }

        // A destroyed object compares equal to null, as in the engine.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed;
            bool bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull)
            {
                return aNull && bNull;
            }
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Equals compares references only, so a destroyed object does not Equals null here even
        /// though == says it is null. Unity's Equals gives the same answer as ==.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);

        public override int GetHashCode() => _instanceId;

        /// <summary>
        /// Gives the bare name. Unity's ToString adds the object's type in brackets after the name.
        /// </summary>
        public override string ToString() => name;
    }

    /// <summary>
    /// Host: runs the engine's frames, unloads the scene and resets the world.
    /// </summary>
    public static class EngineHost
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();
        private static float _fixedAccumulator;

        /// <summary>
        /// Runs one frame of the given length in the engine's order: fixed steps as time accrues
        /// (FixedUpdate, then the physics step), Start where due, Update, LateUpdate, then the
        /// pending destroys.
        /// </summary>
        public static void RunFrame(float seconds)
        {
            // Time.time moves by the whole frame before the fixed steps run, so FixedUpdate reads
            // the frame's end time. In Unity, time read inside FixedUpdate gives that fixed step's
            // own time.
            Time.time += seconds;
            _fixedAccumulator += seconds;
            CallStarts();
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                Time.deltaTime = Time.fixedDeltaTime;
                ForEachLive(b => b.FixedUpdateAction?.Invoke(), "FixedUpdate");
                Physics.Step(Time.fixedDeltaTime);
            }

            Time.deltaTime = seconds;
            CallStarts();
            ForEachLive(b => b.UpdateAction?.Invoke(), "Update");
            ForEachLive(b => b.LateUpdateAction?.Invoke(), "LateUpdate");
            FlushDestroys();
            Keyboard.current.EndFrame();
        }

        /// <summary>
        /// Runs frames of the given length until the given game time has passed.
        /// </summary>
        public static void RunSeconds(float seconds, float frame = 1f / 60f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += frame)
            {
                RunFrame(frame);
            }
        }

        /// <summary>
        /// Unloads the scene: every object not kept by DontDestroyOnLoad is destroyed, then
        /// sceneUnloaded is raised.
        /// </summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.transform.parent == null && !go.KeptOnLoad)
                {
                    go.DestroyNow();
                }
            }
            SceneManager.RaiseUnloaded(new Scene());
        }

        /// <summary>
        /// Destroys every object, kept ones too, and clears input, as a fresh start of the game.
        /// </summary>
        public static void ResetWorld()
        {
            foreach (GameObject go in Objects.ToArray())
            {
                if (go.transform.parent == null)
                {
                    go.DestroyNow();
                }
            }
            PendingDestroy.Clear();
            Physics.ResetIgnored();
            Keyboard.current = new Keyboard();
            _fixedAccumulator = 0f;
        }

        private static void CallStarts()
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (!b.Started && b.isActiveAndEnabled)
                {
                    b.Started = true;
                    Invoke(b.StartAction, b, "Start");
                }
            }
        }

        // The engine promises no order between behaviours. Newer ones run first here, so a press
        // that seats the player through the older level manager is not seen again, in the same
        // frame, by the car as a press to get out.
        private static void ForEachLive(Action<MonoBehaviour> call, string message)
        {
            MonoBehaviour[] snapshot = Behaviours.ToArray();
            for (int i = snapshot.Length - 1; i >= 0; i--)
            {
                MonoBehaviour b = snapshot[i];
                if (!b.Destroyed && b.Started && b.isActiveAndEnabled)
                {
                    try
                    {
                        call(b);
                    }
                    catch (Exception ex)
                    {
                        LogException(ex, b, message);
                    }
                }
            }
        }

        internal static void Invoke(Action action, MonoBehaviour b, string message)
        {
            try
            {
                action?.Invoke();
            }
            catch (Exception ex)
            {
                LogException(ex, b, message);
            }
        }

        // The engine logs an exception thrown by a message and goes on with the frame.
        internal static void LogException(Exception ex, Object context, string message)
        {
            if (ex is TargetInvocationException tie && tie.InnerException != null)
            {
                ex = tie.InnerException;
            }
            Console.Error.WriteLine($"{ex.GetType().Name} in {context?.GetType().Name}.{message}: {ex.Message}\n{ex.StackTrace}");
        }

        private static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object[] batch = PendingDestroy.ToArray();
                PendingDestroy.Clear();
                foreach (Object obj in batch)
                {
                    if (obj is GameObject go)
                    {
                        go.DestroyNow();
                    }
                    else if (obj is Component c)
                    {
                        c.DestroyNow();
                    }
                }
            }
        }
    }

    public enum PrimitiveType
    {
        Cube = 3,
        Cylinder = 2
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        internal bool KeptOnLoad;

        public int layer { get; set; }
        public Transform transform { get; private set; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    if (!t.gameObject._activeSelf)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            EngineHost.Objects.Add(this);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Only a renderer and a collider are added. Unity's CreatePrimitive also adds a
            // MeshFilter holding the primitive's mesh.
            go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube)
            {
                go.AddComponent<BoxCollider>();
            }
            else
            {
                go.AddComponent<CapsuleCollider>();
            }
            return go;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value)
            {
                return;
            }

            List<MonoBehaviour> before = LiveBehaviours();
            _activeSelf = value;
            List<MonoBehaviour> after = LiveBehaviours();
            foreach (MonoBehaviour b in after)
            {
                if (!before.Contains(b))
                {
                    b.Wake();
                    EngineHost.Invoke(b.EnableAction, b, "OnEnable");
                }
            }
            foreach (MonoBehaviour b in before)
            {
                if (!after.Contains(b))
                {
                    EngineHost.Invoke(b.DisableAction, b, "OnDisable");
                }
            }
        }

        private List<MonoBehaviour> LiveBehaviours()
        {
            var list = new List<MonoBehaviour>();
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (b.isActiveAndEnabled)
                {
                    list.Add(b);
                }
            }
            return list;
        }

        public T AddComponent<T>() where T : Component
        {
            if (typeof(T) == typeof(RectTransform))
            {
                // A UI object's RectTransform takes the plain Transform's place.
                var rect = new RectTransform();
                transform.MoveTo(rect);
                _components[_components.IndexOf(transform)] = rect;
                rect.gameObject = this;
                transform = rect;
                return (T)(Component)rect;
            }

            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            if (component is MonoBehaviour b)
            {
                EngineHost.Behaviours.Add(b);
                if (activeInHierarchy)
                {
                    b.Wake();
                    if (b.enabled)
                    {
                        EngineHost.Invoke(b.EnableAction, b, "OnEnable");
                    }
                }
            }
            return component;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            _components.Add(component);
            component.OnAttached();
        }

        internal void Detach(Component component) => _components.Remove(component);

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
            {
                if (c is T match && !c.Destroyed)
                {
                    return match;
                }
            }
            return default;
        }

        internal List<Component> Components => _components;

        internal T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in _components)
            {
                if (c is T match && !c.Destroyed)
                {
                    found.Add(match);
                }
            }
            return found.ToArray();
        }

        /// <summary>
        /// Inactive objects on the way up are searched too. Unity's GetComponentInParent without
        /// includeInactive returns only components on active objects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            T[] all = GetComponentsInChildren<T>(false);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy)
            {
                return;
            }
            foreach (Component c in t.gameObject._components)
            {
                if (c is T match && !c.Destroyed)
                {
                    found.Add(match);
                }
            }
            foreach (Transform child in t.Children)
            {
                Collect(child, includeInactive, found);
            }
        }

        /// <summary>
        /// Destroys this object and its children at once: OnDisable, then OnDestroy.
        /// </summary>
        internal void DestroyNow()
        {
            if (Destroyed)
            {
                return;
            }

            MonoBehaviour[] behaviours = GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.isActiveAndEnabled)
                {
                    EngineHost.Invoke(b.DisableAction, b, "OnDisable");
                }
            }
            foreach (MonoBehaviour b in behaviours)
            {
                if (b.Awoken)
                {
                    EngineHost.Invoke(b.DestroyAction, b, "OnDestroy");
                }
            }

            transform.SetParent(null, false);
            MarkTreeDestroyed();
        }

        // The whole tree's messages were sent above, so the children are only marked.
        private void MarkTreeDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
            {
                child.gameObject.MarkTreeDestroyed();
            }
            foreach (Component c in _components.ToArray())
            {
                c.MarkDestroyed();
            }
            Destroyed = true;
            EngineHost.Objects.Remove(this);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal virtual void OnAttached()
        {
        }

        internal virtual void MarkDestroyed()
        {
            Destroyed = true;
            if (this is MonoBehaviour b)
            {
                EngineHost.Behaviours.Remove(b);
            }
        }

        internal void DestroyNow()
        {
            if (Destroyed)
            {
                return;
            }
            if (this is MonoBehaviour b)
            {
                if (b.isActiveAndEnabled)
                {
                    EngineHost.Invoke(b.DisableAction, b, "OnDisable");
                }
                if (b.Awoken)
                {
                    EngineHost.Invoke(b.DestroyAction, b, "OnDestroy");
                }
            }
            MarkDestroyed();
            gameObject.Detach(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (this is MonoBehaviour b && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        b.Wake();
                        EngineHost.Invoke(b.EnableAction, b, "OnEnable");
                    }
                    else
                    {
                        EngineHost.Invoke(b.DisableAction, b, "OnDisable");
                    }
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Messages are found by name, private ones included, as the engine does.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;
        internal bool Started;
        internal Action AwakeAction, StartAction, EnableAction, DisableAction, DestroyAction;
        internal Action UpdateAction, FixedUpdateAction, LateUpdateAction;

        internal override void OnAttached()
        {
            AwakeAction = Find("Awake");
            StartAction = Find("Start");
            EnableAction = Find("OnEnable");
            DisableAction = Find("OnDisable");
            DestroyAction = Find("OnDestroy");
            UpdateAction = Find("Update");
            FixedUpdateAction = Find("FixedUpdate");
            LateUpdateAction = Find("LateUpdate");
        }

        internal void Wake()
        {
            if (!Awoken)
            {
                Awoken = true;
                EngineHost.Invoke(AwakeAction, this, "Awake");
            }
        }

        private Action Find(string message)
        {
            MethodInfo m = FindMethod(GetType(), message, Type.EmptyTypes);
            return m == null ? null : (Action)Delegate.CreateDelegate(typeof(Action), this, m);
        }

        internal static MethodInfo FindMethod(Type type, string message, Type[] args)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>
        /// Sends a one-argument message (collision and trigger messages) to this behaviour.
        /// </summary>
        internal void SendMessageWith(string message, Type argType, object arg)
        {
            MethodInfo m = FindMethod(GetType(), message, new[] { argType });
            if (m == null)
            {
                return;
            }
            try
            {
                m.Invoke(this, new[] { arg });
            }
            catch (Exception ex)
            {
                EngineHost.LogException(ex, this, message);
            }
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _localPosition;
        private Quaternion _localRotation = Quaternion.identity;
        private Vector3 _localScale = Vector3.one;

        public Transform parent => _parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t._parent != null)
                {
                    t = t._parent;
                }
                return t;
            }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            Vector3 scale = lossyScale;
            _parent?.Children.Remove(this);
            _parent = newParent;
            _parent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
            }
        }

        // Hands this transform's place in the hierarchy to a RectTransform that replaces it.
        internal void MoveTo(Transform replacement)
        {
            replacement._localPosition = _localPosition;
            replacement._localRotation = _localRotation;
            replacement._localScale = _localScale;
            if (_parent != null)
            {
                _parent.Children[_parent.Children.IndexOf(this)] = replacement;
                replacement._parent = _parent;
            }
            foreach (Transform child in Children)
            {
                child._parent = replacement;
                replacement.Children.Add(child);
            }
            Children.Clear();
            _parent = null;
        }

        public Vector3 localPosition
        {
            get => _localPosition;
            set => _localPosition = value;
        }

        public Quaternion localRotation
        {
            get => _localRotation;
            set => _localRotation = value;
        }

        public Vector3 localScale
        {
            get => _localScale;
            set => _localScale = value;
        }

        public Vector3 localEulerAngles
        {
            get => _localRotation.eulerAngles;
            set => _localRotation = Quaternion.Euler(value);
        }

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value);
        }

        /// <summary>
        /// Multiplies scales axis by axis and ignores rotation. Unity's lossyScale also folds in
        /// parent rotations, so the two differ under a rotated parent with non-uniform scale.
        /// </summary>
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 pos, Quaternion rot)
        {
            position = pos;
            rotation = rot;
        }

        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 local = _localPosition + _localRotation * Vector3.Scale(_localScale, point);
            return _parent == null ? local : _parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = _parent == null ? point : _parent.InverseTransformPoint(point);
            Vector3 v = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(v.x / _localScale.x, v.y / _localScale.y, v.z / _localScale.z);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public bool IsChildOf(Transform other)
        {
            for (Transform t = this; t != null; t = t._parent)
            {
                if (t == other)
                {
                    return true;
                }
            }
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Kept apart from localPosition here, so setting anchoredPosition does not move the
        /// transform. In Unity it does move the transform.
        /// </summary>
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float time { get; internal set; }
    }

    public static class LayerMask
    {
        // Only the engine's built-in layer is known; the game's own layers are not set up here.
        private static readonly string[] Names = { "Default" };

        /// <summary>
        /// Only "Default" maps to a layer; every other name gives -1 and is skipped by GetMask.
        /// Unity also knows its other built-in layers, such as "UI" as layer 5.
        /// </summary>
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0)
                {
                    mask |= 1 << layer;
                }
            }
            return mask;
        }
    }

    public static class Random
    {
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// NextDouble stays below 1, so value and the float Range never return their upper bound.
        /// Unity's value and float Range can return it.
        /// </summary>
        public static float value => (float)Rng.NextDouble();

        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Rng.NextDouble() * (maxInclusive - minInclusive);

        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : Rng.Next(minInclusive, maxExclusive);
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Exp(float f) => (float)Math.Exp(f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : (value > max ? max : value);
        public static int Clamp(int value, int min, int max) => value < min ? min : (value > max ? max : value);
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);

        public static float MoveTowards(float current, float target, float maxDelta)
        {
            return Abs(target - current) <= maxDelta ? target : current + Math.Sign(target - current) * maxDelta;
        }

        public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), float.Epsilon * 8f);

        public static float DeltaAngle(float current, float target)
        {
            float delta = (target - current) % 360f;
            if (delta < 0f)
            {
                delta += 360f;
            }
            return delta > 180f ? delta - 360f : delta;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new Vector2(0f, 0f);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public Vector3 normalized
        {
            get
            {
                float m = magnitude;
                return m > 1e-5f ? this / m : zero;
            }
        }

        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal)
        {
            float sqr = Dot(planeNormal, planeNormal);
            return sqr < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / sqr);
        }

        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        private static Quaternion AngleAxisRad(float radians, Vector3 axis)
        {
            float s = (float)Math.Sin(radians * 0.5f);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(radians * 0.5f));
        }

        /// <summary>
        /// Rotates about Z, then X, then Y, as the engine does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            return AngleAxisRad(y * Mathf.Deg2Rad, Vector3.up) * AngleAxisRad(x * Mathf.Deg2Rad, Vector3.right) * AngleAxisRad(z * Mathf.Deg2Rad, Vector3.forward);
        }

        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                // Rotation matrix entries of R = Ry * Rx * Rz, read back into angles.
                float m02 = 2f * (x * z + w * y);
                float m22 = 1f - 2f * (x * x + y * y);
                float m12 = 2f * (y * z - w * x);
                float m10 = 2f * (x * y + w * z);
                float m11 = 1f - 2f * (x * x + z * z);
                float m00 = 1f - 2f * (y * y + z * z);
                float m20 = 2f * (x * z - w * y);
                float ax = (float)Math.Asin(Mathf.Clamp(-m12, -1f, 1f));
                float ay, az;
                if (Math.Abs(m12) < 0.99999f)
                {
                    ay = (float)Math.Atan2(m02, m22);
                    az = (float)Math.Atan2(m10, m11);
                }
                else
                {
                    ay = (float)Math.Atan2(-m20, m00);
                    az = 0f;
                }
                return new Vector3(Wrap(ax * Mathf.Rad2Deg), Wrap(ay * Mathf.Rad2Deg), Wrap(az * Mathf.Rad2Deg));
            }
        }

        private static float Wrap(float degrees)
        {
            float d = degrees % 360f;
            return d < 0f ? d + 360f : d;
        }

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            Vector3 f = forward.normalized;
            // A zero forward gives identity without a message. Unity also returns identity, but
            // logs that the look rotation's viewing vector is zero.
            if (f.sqrMagnitude < 1e-10f)
            {
                return identity;
            }
            Vector3 r = Vector3.Cross(upwards, f).normalized;
            if (r.sqrMagnitude < 1e-10f)
            {
                r = Vector3.Cross(Math.Abs(f.y) < 0.99f ? Vector3.up : Vector3.forward, f).normalized;
            }
            Vector3 u = Vector3.Cross(f, r);
            return FromBasis(r, u, f);
        }

        private static Quaternion FromBasis(Vector3 r, Vector3 u, Vector3 f)
        {
            // Columns are the rotated right, up and forward axes.
            float m00 = r.x, m01 = u.x, m02 = f.x;
            float m10 = r.y, m11 = u.y, m12 = f.y;
            float m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = (float)Math.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = (float)Math.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = (float)Math.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q.Normalized();
        }

        private Quaternion Normalized()
        {
            float m = (float)Math.Sqrt(x * x + y * y + z * z + w * w);
            return m < 1e-10f ? identity : new Quaternion(x / m, y / m, z / m, w / m);
        }

        public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t)
        {
            t = Mathf.Clamp01(t);
            float dot = a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
            if (dot < 0f)
            {
                b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
                dot = -dot;
            }
            if (dot > 0.9995f)
            {
                return new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t).Normalized();
            }
            float theta = (float)Math.Acos(dot);
            float sa = (float)Math.Sin((1f - t) * theta) / (float)Math.Sin(theta);
            float sb = (float)Math.Sin(t * theta) / (float)Math.Sin(theta);
            return new Quaternion(a.x * sa + b.x * sb, a.y * sa + b.y * sb, a.z * sa + b.z * sb, a.w * sa + b.w * sb);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(
                a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
                a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
                a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
                a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            // v' = v + 2w(q x v) + 2 q x (q x v)
            var u = new Vector3(q.x, q.y, q.z);
            Vector3 t = Vector3.Cross(u, v) * 2f;
            return v + t * q.w + Vector3.Cross(u, t);
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f);
        public static Color red => new Color(1f, 0f, 0f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f);

        public static Color operator *(Color c, float f) => new Color(c.r * f, c.g * f, c.b * f, c.a * f);

        public static Color Lerp(Color a, Color b, float t)
        {
            t = Mathf.Clamp01(t);
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    // ---- Data the plug-in sets and reads back -------------------------------------------------

    public class Shader : Object
    {
        // Every built-in shader name is found; nothing is compiled.
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Only the texture's name is kept; rect and pivot are dropped. Unity's sprite keeps its
        /// texture, rect and pivot and exposes them as properties.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new Dictionary<string, Color>();
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public void SetColor(string name, Color value) => _colors[name] = value;
        public Color GetColor(string name) => _colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetFloat(string name, float value) => _floats[name] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public Material sharedMaterial { get; set; }

        /// <summary>
        /// Returns and replaces the shared material itself. Unity's material getter first makes a
        /// copy for this renderer, so changes to it do not reach other renderers.
        /// </summary>
        public Material material
        {
            get => sharedMaterial;
            set => sharedMaterial = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public enum LightType
    {
        Spot = 0,
        Point = 2
    }

    public enum LightShadows
    {
        None = 0
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
    }

    public class Camera : Behaviour
    {
    }

    public class Font : Object
    {
    }

    public static class Resources
    {
        // The built-in fonts are found by name; their glyphs are not needed here.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            var resource = (T)Activator.CreateInstance(typeof(T), true);
            resource.name = path;
            return resource;
        }
    }

    // ---- Audio --------------------------------------------------------------------------------

    public enum AudioRolloffMode
    {
        Logarithmic = 0
    }

    public class AudioClip : Object
    {
        private float[] _data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                _data = new float[lengthSamples * channels]
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        /// <summary>
        /// Only stored here, and nothing starts the clip when the object wakes. Unity plays the
        /// assigned clip when the source is enabled while playOnAwake is on.
        /// </summary>
        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float volume { get; set; } = 1f;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }

        /// <summary>
        /// Host: the clip PlayOneShot was last given.
        /// </summary>
        public AudioClip LastOneShot { get; private set; }

        /// <summary>
        /// isPlaying stays true until Stop, because no playback time passes here. In Unity a clip
        /// that does not loop stops playing at its end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Only records the clip; volumeScale is ignored and nothing plays. Unity plays the clip
        /// once over whatever is already playing, scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) => LastOneShot = clip;
    }

    // ---- Particles ----------------------------------------------------------------------------

    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public class ParticleSystem : Component
    {
        private bool _playOnAwake = true;
        private bool _loop = true;
        private float _duration = 5f;
        private MinMaxCurve _startLifetime, _startSpeed, _startSize, _gravityModifier, _rateOverTime;
        private MinMaxGradient _startColor;
        private ParticleSystemSimulationSpace _simulationSpace;
        private int _maxParticles = 1000;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _angle = 25f;
        private float _radius = 1f;

        public bool isPlaying { get; private set; }
        public int particleCount { get; private set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);

        internal override void OnAttached()
        {
            // The engine adds the renderer with the system and starts it, since playOnAwake is on
            // by default.
            if (gameObject.GetComponent<ParticleSystemRenderer>() == null)
            {
                gameObject.AddComponent<ParticleSystemRenderer>();
            }
            isPlaying = _playOnAwake;
        }

        public void Play() => isPlaying = true;

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            isPlaying = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
            {
                particleCount = 0;
            }
        }

        /// <summary>
        /// particleCount only grows through Emit, up to maxParticles, and drops only when Stop
        /// clears it. In Unity particles also die when their lifetime runs out.
        /// </summary>
        public void Emit(int count) => particleCount = Math.Min(_maxParticles, particleCount + count);

        // The modules are views that write through to their system, as in the engine.
        public struct MainModule
        {
            private readonly ParticleSystem _ps;
            internal MainModule(ParticleSystem ps) => _ps = ps;

            public bool playOnAwake { get => _ps._playOnAwake; set => _ps._playOnAwake = value; }
            public bool loop { get => _ps._loop; set => _ps._loop = value; }
            public float duration { get => _ps._duration; set => _ps._duration = value; }
            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }
            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }
            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }
            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }
            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }
            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;
            internal EmissionModule(ParticleSystem ps) => _ps = ps;

            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;
            internal ShapeModule(ParticleSystem ps) => _ps = ps;

            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }
            public float angle { get => _ps._angle; set => _ps._angle = value; }
            public float radius { get => _ps._radius; set => _ps._radius = value; }
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color color;

            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
    }

    // ---- UI -----------------------------------------------------------------------------------

    public enum RenderMode
    {
        ScreenSpaceOverlay = 0
    }

    public enum FontStyle
    {
        Normal = 0,
        Bold = 1
    }

    public enum TextAnchor
    {
        MiddleLeft = 3,
        MiddleCenter = 4,
        MiddleRight = 5
    }

    public enum HorizontalWrapMode
    {
        Wrap = 0,
        Overflow = 1
    }

    public enum VerticalWrapMode
    {
        Truncate = 0,
        Overflow = 1
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize = 0,
            ScaleWithScreenSize = 1
        }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public float matchWidthOrHeight { get; set; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.Rendering
{
    public enum RenderQueue
    {
        Geometry = 2000,
        Transparent = 3000
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
    }

    public static class SceneManager
    {
        public static event Action<Scene> sceneUnloaded;

        internal static void RaiseUnloaded(Scene scene) => sceneUnloaded?.Invoke(scene);
    }
}

namespace UnityEngine.InputSystem
{
    using UnityEngine.InputSystem.Controls;

    /// <summary>
    /// Values follow the order of this list, for example Space 1 and A 2. The Input System numbers
    /// its Key enum differently, so a key kept as a number means another key there.
    /// </summary>
    public enum Key
    {
        None,
        Space,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift,
        LeftArrow,
        RightArrow,
        UpArrow,
        DownArrow
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();

        /// <summary>
        /// Never null here, and it is replaced only by ResetWorld. In the Input System, current is
        /// null when no keyboard is present.
        /// </summary>
        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!_keys.TryGetValue(key, out KeyControl control))
                {
                    control = new KeyControl();
                    _keys[key] = control;
                }
                return control;
            }
        }

        /// <summary>
        /// Host: presses a key; the next frame sees it as pressed this frame.
        /// </summary>
        public void Press(Key key)
        {
            KeyControl control = this[key];
            if (!control.isPressed)
            {
                control.isPressed = true;
                control.wasPressedThisFrame = true;
            }
        }

        /// <summary>
        /// Host: releases a key.
        /// </summary>
        public void Release(Key key) => this[key].isPressed = false;

        internal void EndFrame()
        {
            foreach (KeyControl control in _keys.Values)
            {
                control.wasPressedThisFrame = false;
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class KeyControl
    {
        public bool isPressed { get; internal set; }
        public bool wasPressedThisFrame { get; internal set; }
    }
}
