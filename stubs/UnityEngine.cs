// Stand-in for UnityEngine, the engine, which can't be had here: what the plug-in, example and tests use, with no
// state machine or rendering. Real asset bundles are built in the Unity Editor, so LoadFromFile reads this stand-in's
// text form of a one-clip bundle: a line "<clip name> <length>", then a line "<time> <function name>" per event.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object { public string name; }

    public class Component : Object
    {
        public GameObject gameObject;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class MonoBehaviour : Component { }

    public class GameObject : Object
    {
        readonly List<Component> components = new List<Component>();

        public GameObject(string name) { this.name = name; }

        // As the engine does, the new component is sent Awake at once.
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            components.Add(component);
            // Only a non-public Awake that T declares or inherits as protected is found. Unity
            // also calls a private Awake of a base class and a public one.
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class AnimationEvent { public string functionName; }

    public class AnimationClip : Object { public float length; public AnimationEvent[] events; }

    public class AssetBundle
    {
        AnimationClip clip;

        public static AssetBundle LoadFromFile(string path)
        {
            string[][] lines = File.ReadAllLines(path).Where(l => l != "").Select(l => l.Split(' ')).ToArray();
            return new AssetBundle { clip = new AnimationClip { name = lines[0][0], length = float.Parse(lines[0][1], CultureInfo.InvariantCulture),
                events = lines.Skip(1).Select(l => new AnimationEvent { functionName = l[1] }).ToArray() } };
        }

        public T LoadAsset<T>(string name) where T : Object => clip.name == name ? clip as T : null;
    }

    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips = new AnimationClip[0]; }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        readonly Dictionary<AnimationClip, AnimationClip> overrides = new Dictionary<AnimationClip, AnimationClip>();
        public RuntimeAnimatorController runtimeAnimatorController;

        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        // Gives the clip that plays in place of the original; null clears the override.
        public AnimationClip this[AnimationClip original]
        {
            get => overrides.TryGetValue(original, out AnimationClip clip) ? clip : original;
            set { if (value == null) overrides.Remove(original); else overrides[original] = value; }
        }

        public int overridesCount => runtimeAnimatorController.animationClips.Length;

        public void GetOverrides(List<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            list.Clear();
            list.AddRange(runtimeAnimatorController.animationClips.Select(clip => new KeyValuePair<AnimationClip, AnimationClip>(
                clip, overrides.TryGetValue(clip, out AnimationClip o) ? o : null)));
        }

        public void ApplyOverrides(IList<KeyValuePair<AnimationClip, AnimationClip>> list)
        {
            foreach (KeyValuePair<AnimationClip, AnimationClip> pair in list) this[pair.Key] = pair.Value;
        }
    }

    public enum AnimatorControllerParameterType { Float, Int, Bool, Trigger }

    public class AnimatorControllerParameter { public AnimatorControllerParameterType type; public int nameHash; }

    public struct AnimatorStateInfo { public int fullPathHash; public float normalizedTime; }

    // Keeps its controller, parameters, layer states and weights and speed; nothing plays.
    public class Animator : Component
    {
        RuntimeAnimatorController controller;
        readonly Dictionary<int, float> values = new Dictionary<int, float>(), weights = new Dictionary<int, float>();
        readonly Dictionary<int, AnimatorStateInfo> states = new Dictionary<int, AnimatorStateInfo>();
        public AnimatorControllerParameter[] parameters = new AnimatorControllerParameter[0];
        public int layerCount = 1;
        public float speed = 1f;

        // As in Unity, a new controller starts over from the defaults.
        public RuntimeAnimatorController runtimeAnimatorController
        {
            get => controller;
            set { controller = value; values.Clear(); weights.Clear(); states.Clear(); speed = 1f; }
        }

        /// <summary>
        /// Always false here, and the next state is always default; Unity reports real transitions.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => states.TryGetValue(layer, out AnimatorStateInfo s) ? s : default;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
        public void Play(int stateNameHash, int layer, float normalizedTime) =>
            states[layer] = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = normalizedTime };
        public void Update(float deltaTime) { }
        /// <summary>
        /// Triggers are dropped in this stub, unlike Unity, which sets them on the controller.
        /// </summary>
        public void SetTrigger(string name) { }
        public float GetLayerWeight(int layer) => weights.TryGetValue(layer, out float w) ? w : 0f;
        public void SetLayerWeight(int layer, float weight) => weights[layer] = weight;
        public float GetFloat(int id) => values.TryGetValue(id, out float v) ? v : 0f;
        /// <summary>
        /// Integers and bools share the float table by id, unlike Unity, which keeps parameters by
        /// type.
        /// </summary>
        public int GetInteger(int id) => (int)GetFloat(id);
        public bool GetBool(int id) => GetFloat(id) != 0f;
        public void SetFloat(int id, float value) => values[id] = value;
        public void SetInteger(int id, int value) => values[id] = value;
        public void SetBool(int id, bool value) => values[id] = value ? 1f : 0f;
    }
}
