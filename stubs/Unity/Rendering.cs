// Stand-in for UnityEngine's rendering, physics, animation and audio types (Camera, Sprite, Texture,
// Material, Shader, Light, Renderer, ParticleSystem, Animator, Collider, Physics, AudioSource, AudioClip,
// AudioMixer): plain data holders. Nothing is drawn or heard; Physics.Raycast answers with the collider
// under the stand-in's pointer (Pointer.Hovered).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Plain data holders standing in for Unity's rendering, physics, animation and audio classes:
    /// little here computes anything, and several members return fixed values or ignore arguments
    /// where Unity would project, hit-test, copy or play.
    /// </summary>
    public class Camera : Behaviour
    {
        /// <summary>
        /// Falls back to any Camera when none is tagged MainCamera, where Unity returns null.
        /// </summary>
        public static Camera main => Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault(c => c.CompareTag("MainCamera")) ?? Object.FindAnyObjectByType<Camera>();
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float fieldOfView { get; set; } = 60f;
        public float aspect => (float)Screen.width / Screen.height;
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        /// <summary>
        /// Ignores the camera's transform and projection and only shifts by half the screen, so
        /// (0,0,0) gives (960,540,0) at the default 1920x1080.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 p) => new Vector3(Screen.width / 2f + p.x, Screen.height / 2f + p.y, p.z);
        public Vector3 ScreenToWorldPoint(Vector3 p) => new Vector3(p.x - Screen.width / 2f, p.y - Screen.height / 2f, p.z);
        /// <summary>
        /// Always the viewport centre, whatever the point.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p) => new Vector3(0.5f, 0.5f, p.z);
        /// <summary>
        /// The screen point is ignored: the ray starts at the camera and runs along its forward
        /// axis, where Unity aims through that pixel.
        /// </summary>
        public Ray ScreenPointToRay(Vector3 p) => new Ray(transform.position, transform.forward);
    }

    public struct Ray
    {
        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    [Serializable]
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
        /// <summary>
        /// Every bit is set whatever the names, where Unity sets only the named layers' bits.
        /// </summary>
        public static int GetMask(params string[] layerNames) => ~0;
        /// <summary>
        /// Always layer 0, where Unity returns -1 for an undefined name.
        /// </summary>
        public static int NameToLayer(string layerName) => 0;
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit) => Raycast(ray, out hit, float.PositiveInfinity, ~0);
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) => Raycast(ray, out hit, maxDistance, ~0);
        /// <summary>
        /// The ray and maxDistance are ignored, hit.distance stays 0, and hit.point is the hovered
        /// object's position, not a surface point.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            var go = Pointer.Hovered;
            if (go == null || !go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) return false;
            var c = go.GetComponents<Collider>().FirstOrDefault(x => x.enabled);
            if (c == null) return false;
            hit = new RaycastHit { collider = c, point = go.transform.position };
            return true;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        /// <summary>
        /// A unit cube at the object's position, whatever the collider's shape or size.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; }
    public class MeshCollider : Collider { }
    public class Collider2D : Behaviour { }
    public class BoxCollider2D : Collider2D { public Vector2 size { get; set; } = Vector2.one; public Vector2 offset { get; set; } }

    [Serializable]
    public struct Bounds
    {
        public Vector3 center, extents;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;
    }

    public class Texture : Object
    {
        public int width { get; set; } = 1;
        public int height { get; set; } = 1;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        /// <summary>
        /// The format and mipChain are ignored.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public static Texture2D whiteTexture => new Texture2D(1, 1) { name = "white" };
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => _pixels[y * width + x];
        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();
        public void Apply() { }
    }

    public class RenderTexture : Texture { }

    /// <summary>A named blank placeholder: there is no art.</summary>
    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 100, 100);
        public Rect textureRect => rect;
        public Vector2 pivot { get; set; } = new Vector2(50, 50);
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(rect.width / 100f, rect.height / 100f, 0));
        public float pixelsPerUnit { get; set; } = 100f;
        public Vector4 border { get; set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit, name = texture?.name ?? "" };
        /// <summary>Stand-in: a blank sprite with a name.</summary>
        public static Sprite Blank(string name) => new Sprite { name = name, texture = new Texture2D(1, 1) { name = name } };
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> _ids = new Dictionary<string, int>();
        /// <summary>
        /// Never null: an unknown name still yields a new shader, where Unity returns null.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name)
        {
            if (!_ids.TryGetValue(name, out int id)) _ids[name] = id = _ids.Count + 1;
            return id;
        }
        internal static string NameOf(int id) => _ids.FirstOrDefault(p => p.Value == id).Key;
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> _props = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
        public Material(Material source) { shader = source.shader; name = source.name; foreach (var p in source._props) _props[p.Key] = p.Value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public int renderQueue { get; set; }
        public string[] shaderKeywords { get; set; }
        /// <summary>
        /// Always true, whatever the shader declares.
        /// </summary>
        public bool HasProperty(string name) => true;
        public bool HasProperty(int id) => true;
        public void SetFloat(string name, float v) => _props[name] = v;
        public void SetFloat(int id, float v) => SetFloat(Shader.NameOf(id), v);
        public float GetFloat(string name) => _props.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(Shader.NameOf(id));
        public void SetInt(string name, int v) => _props[name] = (float)v;
        public void SetInt(int id, int v) => SetInt(Shader.NameOf(id), v);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color c) => _props[name] = c;
        public void SetColor(int id, Color c) => SetColor(Shader.NameOf(id), c);
        public Color GetColor(string name) => _props.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public Color GetColor(int id) => GetColor(Shader.NameOf(id));
        public void SetVector(string name, Vector4 v) => _props[name] = v;
        public void SetVector(int id, Vector4 v) => SetVector(Shader.NameOf(id), v);
        public Vector4 GetVector(string name) => _props.TryGetValue(name, out var v) && v is Vector4 x ? x : Vector4.zero;
        public Vector4 GetVector(int id) => GetVector(Shader.NameOf(id));
        public void SetTexture(string name, Texture t) => _props[name] = t;
        public void SetTexture(int id, Texture t) => SetTexture(Shader.NameOf(id), t);
        public Texture GetTexture(string name) => _props.TryGetValue(name, out var v) ? v as Texture : null;
        public Texture GetTexture(int id) => GetTexture(Shader.NameOf(id));
        /// <summary>
        /// Keyword calls do nothing and leave shaderKeywords unchanged, unlike Unity.
        /// </summary>
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> _props = new Dictionary<int, object>();
        public void Clear() => _props.Clear();
        public void SetFloat(int id, float v) => _props[id] = v;
        public void SetFloat(string name, float v) => SetFloat(Shader.PropertyToID(name), v);
        public void SetColor(int id, Color v) => _props[id] = v;
        public void SetColor(string name, Color v) => SetColor(Shader.PropertyToID(name), v);
        public void SetVector(int id, Vector4 v) => _props[id] = v;
        public void SetTexture(int id, Texture v) => _props[id] = v;
        public float GetFloat(int id) => _props.TryGetValue(id, out var v) && v is float f ? f : 0f;
    }

    public class Renderer : Component
    {
        private Material _material;
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get; set; }
        public Material material { get => _material ??= sharedMaterial != null ? new Material(sharedMaterial) : null; set => _material = value; }
        public Material[] sharedMaterials { get; set; } = new Material[0];
        /// <summary>
        /// Returns the shared array itself, where Unity hands out per-renderer copies of the
        /// materials.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public int sortingOrder { get; set; }
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public Bounds bounds => new Bounds(transform.position, Vector3.one);
        private MaterialPropertyBlock _block;
        public void SetPropertyBlock(MaterialPropertyBlock block) => _block = block;
        /// <summary>
        /// Leaves the block unchanged, where Unity copies the renderer's stored values into it.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock block) { }
    }
    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
    }
    public class LineRenderer : Renderer
    {
        public int positionCount { get; set; }
        public void SetPosition(int i, Vector3 p) { }
    }
    public class Mesh : Object
    {
        public int subMeshCount { get; private set; }
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => subMeshCount = mergeSubMeshes ? 1 : combine.Length;
    }
    public struct CombineInstance { public Mesh mesh { get; set; } public Matrix4x4 transform { get; set; } }
    public class MeshFilter : Component { public Mesh mesh { get; set; } public Mesh sharedMesh { get; set; } }

    public enum LightType { Spot, Directional, Point }
    public class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public Color color { get; set; } = Color.white;
        public LightType type { get; set; } = LightType.Point;
    }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public class ParticleSystem : Component
    {
        public bool isPlaying { get; private set; }
        public bool isEmitting => isPlaying;
        public struct MainModule
        {
            internal ParticleSystem ps;
            public float duration { get; set; }
            public bool loop { get; set; }
            public MinMaxGradient startColor { get; set; }
            public MinMaxCurve startLifetime { get; set; }
            public bool prewarm { get; set; }
            public float simulationSpeed { get; set; }
        }
        public struct EmissionModule
        {
            internal ParticleSystem ps;
            public bool enabled { get => ps._emission; set => ps._emission = value; }
            public MinMaxCurve rateOverTime { get; set; }
            public int burstCount { get; set; }
        }
        private bool _emission = true;
        /// <summary>
        /// Each read gives a fresh struct, so settings written to it are dropped, whereas in Unity
        /// setting a module property changes the system; only EmissionModule.enabled writes through
        /// here.
        /// </summary>
        public MainModule main => new MainModule { ps = this };
        public EmissionModule emission => new EmissionModule { ps = this };
        public void Play() => isPlaying = true;
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => isPlaying = false;
        public void Stop(bool withChildren) => isPlaying = false;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
        public void Clear() { }
        public void Clear(bool withChildren) { }
        /// <summary>
        /// No particles exist, so Clear, Emit and Simulate do nothing.
        /// </summary>
        public void Emit(int count) { }
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { }
        [Serializable]
        public struct MinMaxGradient { public Color color; public MinMaxGradient(Color c) { color = c; } public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c); }
        [Serializable]
        public struct MinMaxCurve { public float constant; public MinMaxCurve(float c) { constant = c; } public float constantMax => constant; public static implicit operator MinMaxCurve(float c) => new MinMaxCurve(c); }
    }
    public class ParticleSystemRenderer : Renderer { }

    public class Motion : Object { }
    public class AnimationClip : Motion { public float length { get; set; } }
    public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips { get; set; } = new AnimationClip[0]; }

    public struct AnimatorStateInfo
    {
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public int fullPathHash { get; internal set; }
        public int shortNameHash { get; internal set; }
        public bool loop { get; internal set; }
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash;
    }

    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> _params = new Dictionary<string, object>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public float speed { get; set; } = 1f;
        /// <summary>
        /// Uses string.GetHashCode, so hashes differ from Unity's and need not match across runs.
        /// </summary>
        public static int StringToHash(string name) => name?.GetHashCode() ?? 0;
        public void SetTrigger(string name) => _params[name] = true;
        /// <summary>
        /// The int overloads of SetTrigger and Play are ignored.
        /// </summary>
        public void SetTrigger(int id) { }
        public void ResetTrigger(string name) => _params.Remove(name);
        public void SetBool(string name, bool v) => _params[name] = v;
        public bool GetBool(string name) => _params.TryGetValue(name, out var v) && v is bool b && b;
        public void SetFloat(string name, float v) => _params[name] = v;
        public void SetInteger(string name, int v) => _params[name] = v;
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) => _state = stateName;
        public void Play(int hash, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFade(string stateName, float duration) => _state = stateName;
        public void Rebind() { }
        public void Update(float dt) { }
        private string _state;
        /// <summary>
        /// The layer is ignored, normalizedTime is always 1 and length 0, and the hash comes from
        /// the last name passed to Play or CrossFade.
        /// </summary>
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { normalizedTime = 1f, shortNameHash = StringToHash(_state) };
    }

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>A blank sound placeholder with a length.</summary>
    public class AudioClip : Object
    {
        public float length { get; set; } = 1f;
        public static AudioClip Blank(string name, float length) => new AudioClip { name = name, length = length };
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float time { get; set; }
        public float spatialBlend { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool ignoreListenerVolume { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public int priority { get; set; } = 128;
        public float panStereo { get; set; }
        public bool spatialize { get; set; }
        public bool spatializePostEffects { get; set; }
        public float reverbZoneMix { get; set; } = 1f;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioVelocityUpdateMode velocityUpdateMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        private bool _playing;
        private float _startedAt;
        /// <summary>Plays in real time; a clip that doesn't loop stops at its end.</summary>
        public bool isPlaying => _playing && clip != null && (loop || Time.unscaledTime - _startedAt < clip.length);
        /// <summary>Stand-in: the one-shot clips played, in order.</summary>
        public List<AudioClip> PlayedOneShots { get; } = new List<AudioClip>();
        public void Play() { _playing = clip != null; _startedAt = Time.unscaledTime; time = 0f; }
        /// <summary>
        /// The delay is ignored and playback starts at once.
        /// </summary>
        public void PlayDelayed(float delay) => Play();
        public void Stop() => _playing = false;
        public void Pause() { time = Time.unscaledTime - _startedAt; _playing = false; }
        public void UnPause() { _playing = clip != null; _startedAt = Time.unscaledTime - time; }
        /// <summary>
        /// Only records the clip: it doesn't change isPlaying, and volumeScale is ignored.
        /// </summary>
        public void PlayOneShot(AudioClip c) { if (c != null) PlayedOneShots.Add(c); }
        public void PlayOneShot(AudioClip c, float volumeScale) => PlayOneShot(c);
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioVelocityUpdateMode { Auto, Fixed, Dynamic }

    public static class ScreenCapture
    {
        /// <summary>Nothing is drawn: a blank 1x1 texture.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(1, 1) { name = "Screenshot" };
    }

    public class AudioListener : Behaviour { public static bool pause { get; set; } public static float volume { get; set; } = 1f; }

    public class InspectorNameAttribute : PropertyAttribute { public readonly string displayName; public InspectorNameAttribute(string displayName) { this.displayName = displayName; } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        public RuntimeInitializeLoadType loadType { get; }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { public AudioMixer audioMixer { get; set; } }

    public class AudioMixer : Object
    {
        private readonly Dictionary<string, float> _floats = new Dictionary<string, float>();
        /// <summary>Stand-in: a mixer whose exposed parameters are these names.</summary>
        public AudioMixer(params string[] exposed) { foreach (var p in exposed) _floats[p] = 0f; }
        public bool SetFloat(string name, float value) { if (!_floats.ContainsKey(name)) return false; _floats[name] = value; return true; }
        public bool GetFloat(string name, out float value) => _floats.TryGetValue(name, out value);
        /// <summary>
        /// Only reports whether the name is exposed and keeps the stored value, where Unity resets
        /// the parameter.
        /// </summary>
        public bool ClearFloat(string name) => _floats.ContainsKey(name);
        /// <summary>Stand-in: the mixer's groups (the host adds them).</summary>
        public System.Collections.Generic.List<AudioMixerGroup> Groups { get; } = new System.Collections.Generic.List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) => Groups.FindAll(g => subPath == null || g.name.Contains(subPath)).ToArray();
    }
}

namespace UnityEngine.Sprites
{
    public static class DataUtility
    {
        /// <summary>
        /// Always the full 0..1 rectangle, whatever the sprite's rect within its texture.
        /// </summary>
        public static Vector4 GetOuterUV(Sprite sprite) => new Vector4(0, 0, 1, 1);
    }
}

namespace Unity.Cinemachine
{
    using UnityEngine;

    [Serializable]
    public struct CinemachineBlendDefinition
    {
        public enum Styles { Cut, EaseInOut, EaseIn, EaseOut, HardIn, HardOut, Linear, Custom }
        public Styles Style;
        public float Time;
        public CinemachineBlendDefinition(Styles style, float time) { Style = style; Time = time; }
        public float BlendTime => Style == Styles.Cut ? 0f : Time;
    }

    public class CinemachineCamera : MonoBehaviour
    {
        public int Priority { get; set; }
        public Transform Follow { get; set; }
        public Transform LookAt { get; set; }
    }

    /// <summary>Stand-in: the live camera is the enabled CinemachineCamera with the highest Priority; a blend lasts DefaultBlend's time.</summary>
    public class CinemachineBrain : MonoBehaviour
    {
        public CinemachineBlendDefinition DefaultBlend = new CinemachineBlendDefinition(CinemachineBlendDefinition.Styles.EaseInOut, 2f);
        private CinemachineCamera _live;
        private float _blendEnd;
        public bool IsBlending => Time.unscaledTime < _blendEnd;
        public CinemachineCamera ActiveVirtualCamera => _live;

        private void LateUpdate()
        {
            var best = Object.FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled).OrderByDescending(c => c.Priority).FirstOrDefault();
            if (best == _live) return;
            if (_live != null) _blendEnd = Time.unscaledTime + DefaultBlend.BlendTime;
            _live = best;
        }
    }
}
