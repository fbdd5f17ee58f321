// Stand-in for DOTween (DG.Tweening), not DOTween's source: a small working replacement written from how src/
// calls it. Tweens really move values over the stand-in's frames: a static manager advances every top-level
// tween once a frame on UnityEngine.Player.Ticked (scaled or unscaled time); a sequence drives its nested tweens.
// Start values are captured when a tween starts (for a nested tween: when its sequence reaches it).
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening.Core;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DG.Tweening.Plugins.Options
{
    /// <summary>
    /// Runs tweens and sequences with eases, loops and links, each advanced once a frame by elapsed
    /// time. These option structs hold no fields, while DOTween's carry plugin settings;
    /// FloatOptions, for example, has a snapping flag.
    /// </summary>
    public struct FloatOptions { }
    public struct VectorOptions { }
    public struct QuaternionOptions { }
    public struct ColorOptions { }
    public struct NoOptions { }
}

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();
    public delegate void DOSetter<in T>(T value);

    /// <summary>A tween of a T1 value towards a T2 end value; the generic arguments only name its kind.</summary>
    public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct { }
}

namespace DG.Tweening
{
    public delegate void TweenCallback();
    public delegate void TweenCallback<in T>(T value);

    // Numbered as in DOTween, so that an unset serialized field (0) means the default ease.
    public enum Ease { Unset = 0, Linear, InSine, OutSine, InOutSine, InQuad, OutQuad, InOutQuad, InCubic, OutCubic, InOutCubic, InBack = 26, OutBack = 27 }
    /// <summary>
    /// Only Restart and Yoyo are defined. DOTween also has Incremental, which adds the change again
    /// on each loop.
    /// </summary>
    public enum LoopType { Restart, Yoyo }
    /// <summary>
    /// Only Fast and FastBeyond360 are defined. DOTween also has WorldAxisAdd and LocalAxisAdd.
    /// </summary>
    public enum RotateMode { Fast, FastBeyond360 }
    /// <summary>
    /// Only the two kill behaviours are defined, and SetLink always needs one of them. DOTween also
    /// has pause, play, restart, complete and rewind variants. Its one-argument SetLink defaults to
    /// KillOnDestroy.
    /// </summary>
    public enum LinkBehaviour { KillOnDisable, KillOnDestroy }

    public abstract class Tween
    {
        public TweenCallback onComplete, onKill;
        public bool active { get; private set; } = true;
        public object target;
        internal Sequence parent;
        internal float duration, overshoot = 1.70158f, elapsed, lastPos = -1f;
        internal int loops = 1, lastLoop;
        internal LoopType loopType;
        internal Ease ease;
        internal AnimationCurve curve;
        internal bool unscaled, started, completed;
        internal GameObject link;
        internal LinkBehaviour linkBehaviour;

        internal abstract void Startup();
        internal abstract void Render(float frac, bool restarted);

        /// <summary>Puts the tween at <paramref name="pos"/> seconds from its start (loops included).</summary>
        internal void Goto(float pos)
        {
            if (!started) { started = true; Startup(); }
            float full = Duration();
            bool done = pos >= full - 1e-4f;
            int loop = done ? Math.Max(loops, 1) - 1 : (int)(pos / duration);
            float frac = done || duration <= 0f ? 1f : (pos - loop * duration) / duration;
            if (loopType == LoopType.Yoyo && loop % 2 == 1) frac = 1f - frac;
            bool restarted = loop != lastLoop && loopType == LoopType.Restart;
            lastLoop = loop;
            lastPos = done ? full : pos;
            Render(frac, restarted);
            if (!done || completed) return;
            completed = true;
            onComplete?.Invoke();
            if (parent == null) Kill();
        }

        internal float Eased(float x)
        {
            if (curve != null) return curve.length == 0 ? x : curve.Evaluate(x * curve[curve.length - 1].time);
            float s = overshoot, y = 1f - x;
            switch (ease)
            {
                case Ease.Linear: return x;
                case Ease.InSine: return 1f - Mathf.Cos(x * Mathf.PI / 2f);
                case Ease.OutSine: return Mathf.Sin(x * Mathf.PI / 2f);
                case Ease.InOutSine: return (1f - Mathf.Cos(Mathf.PI * x)) / 2f;
                case Ease.InQuad: return x * x;
                case Ease.InOutQuad: return x < 0.5f ? 2f * x * x : 1f - 2f * y * y;
                case Ease.InCubic: return x * x * x;
                case Ease.OutCubic: return 1f - y * y * y;
                case Ease.InOutCubic: return x < 0.5f ? 4f * x * x * x : 1f - 4f * y * y * y;
                case Ease.InBack: return (s + 1f) * x * x * x - s * x * x;
                case Ease.OutBack: return 1f - (s + 1f) * y * y * y + s * y * y;
                default: return 1f - y * y; // OutQuad, DOTween's default ease
            }
        }

        /// <summary>Length in seconds; infinite when it loops forever.</summary>
        public float Duration(bool includeLoops = true) =>
            !includeLoops ? duration : duration <= 0f ? 0f : loops < 0 ? float.PositiveInfinity : duration * loops;

        public void Kill(bool complete = false)
        {
            if (!active || parent != null) return; // like DOTween, a nested tween is controlled by its sequence
            if (complete) Complete();
            if (!active) return;
            Stop();
        }

        internal virtual void Stop()
        {
            if (!active) return;
            active = false;
            onKill?.Invoke();
        }

        internal void Drop() => active = false;

        public void Complete()
        {
            if (active && parent == null && loops >= 0) Goto(Duration());
        }

        public CustomYieldInstruction WaitForCompletion() => new WaitUntil(() => !active || completed);
    }

    public abstract class Tweener : Tween
    {
        internal Func<Action<float>> startup; // reads the start value, returns the setter of an eased 0..1 position
        private Action<float> _apply;
        internal override void Startup() => _apply = startup();
        internal override void Render(float frac, bool restarted)
        {
            if (target is Object o && o == null) return;
            _apply(Eased(frac));
        }
    }

    public sealed class Sequence : Tween
    {
        private sealed class Item { public float at; public Tween tween; public TweenCallback callback; }
        private readonly List<Item> _items = new List<Item>();
        private float _lastStart, _lastTime = -1f;

        internal Sequence() { ease = Ease.Linear; }

        private Sequence Add(float at, Tween t, TweenCallback callback)
        {
            if (t != null)
            {
                if (t.parent != null || !t.active) return this;
                t.parent = this;
                if (t.loops < 0) t.loops = 1;
                duration = Math.Max(duration, at + t.Duration());
                _lastStart = at;
            }
            else duration = Math.Max(duration, at);
            _items.Add(new Item { at = at, tween = t, callback = callback });
            return this;
        }

        public Sequence Append(Tween t) => Add(duration, t, null);
        public Sequence Join(Tween t) => Add(_lastStart, t, null);
        public Sequence Insert(float atPosition, Tween t) => Add(atPosition, t, null);
        public Sequence AppendInterval(float interval) { duration += interval; return this; }
        public Sequence AppendCallback(TweenCallback callback) => Add(duration, null, callback);
        public Sequence InsertCallback(float atPosition, TweenCallback callback) => Add(atPosition, null, callback);

        internal override void Startup() { }

        internal override void Render(float frac, bool restarted)
        {
            float time = Mathf.Clamp(Eased(frac) * duration, 0f, duration);
            if (restarted) _lastTime = -1f;
            var items = _items.OrderBy(i => i.at).ToList();
            // rewound nested tweens go back to their start, last ones first
            for (int i = items.Count - 1; i >= 0; i--)
                if (items[i].tween != null && items[i].tween.started && time < items[i].at) items[i].tween.Goto(0f);
            foreach (var item in items)
            {
                if (item.tween == null)
                {
                    if (item.at > _lastTime && item.at <= time) item.callback?.Invoke();
                    continue;
                }
                float local = time - item.at, full = item.tween.Duration();
                if (local < 0f || (local >= full && item.tween.lastPos >= full)) continue;
                item.tween.Goto(Math.Min(local, full));
            }
            _lastTime = Math.Max(_lastTime, time);
        }

        internal override void Stop()
        {
            if (!active) return;
            foreach (var item in _items) item.tween?.Stop();
            base.Stop();
        }
    }

    public static class DOTween
    {
        private static readonly List<Tween> _tweens = new List<Tween>();
        private static bool _hooked;

        internal static T Add<T>(T t) where T : Tween
        {
            if (!_hooked) { _hooked = true; Player.Ticked += Update; }
            _tweens.Add(t);
            return t;
        }

        internal static TweenerCore<T1, T2, O> Make<T1, T2, O>(object target, float duration, Func<Action<float>> startup) where O : struct =>
            Add(new TweenerCore<T1, T2, O> { target = target, duration = duration, startup = startup });

        private static void Update()
        {
            foreach (var t in _tweens.ToArray())
            {
                if (!t.active || t.parent != null) continue;
                try
                {
                    if ((t.target is Object o && o == null) || (!ReferenceEquals(t.link, null)
                        && (t.link == null || (t.linkBehaviour == LinkBehaviour.KillOnDisable && !t.link.activeInHierarchy))))
                    { t.Kill(); continue; }
                    t.elapsed += t.unscaled ? Time.unscaledDeltaTime : Time.deltaTime;
                    t.Goto(t.elapsed);
                }
                catch (Exception e) { Debug.LogException(e); t.Drop(); }
            }
            _tweens.RemoveAll(t => !t.active || t.parent != null);
        }

        /// <summary>Kills the top-level tweens whose target is <paramref name="target"/>; returns how many.</summary>
        internal static int Kill(object target, bool complete)
        {
            var hits = _tweens.Where(t => t.active && t.parent == null && ReferenceEquals(t.target, target)).ToList();
            foreach (var t in hits) t.Kill(complete);
            return hits.Count;
        }

        public static Sequence Sequence() => Add(new Sequence());

        public static TweenerCore<float, float, Plugins.Options.FloatOptions> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration) =>
            Make<float, float, Plugins.Options.FloatOptions>(null, duration, () => { float a = getter(); return x => setter(a + (endValue - a) * x); });
    }

    public static class DOVirtual
    {
        public static Tweener Float(float from, float to, float duration, TweenCallback<float> onVirtualUpdate) =>
            DOTween.Make<float, float, Plugins.Options.FloatOptions>(null, duration, () => x => onVirtualUpdate(from + (to - from) * x));
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; t.curve = null; return t; }
        public static T SetEase<T>(this T t, Ease ease, float overshoot) where T : Tween { t.overshoot = overshoot; return t.SetEase(ease); }
        public static T SetEase<T>(this T t, AnimationCurve curve) where T : Tween { t.curve = curve; return t; }
        public static T SetLoops<T>(this T t, int loops) where T : Tween { t.loops = loops == 0 ? 1 : loops; return t; }
        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween { t.loopType = loopType; return t.SetLoops(loops); }
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween { t.unscaled = isIndependentUpdate; return t; }
        public static T SetLink<T>(this T t, GameObject gameObject, LinkBehaviour behaviour) where T : Tween { t.link = gameObject; t.linkBehaviour = behaviour; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { t.onKill = action; return t; }
    }
}
