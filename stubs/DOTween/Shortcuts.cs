// Stand-in for DOTween's shortcut extensions (DG.Tweening.ShortcutExtensions), not DOTween's source: a small
// working replacement whose tweens really move the stand-in's Transform / RectTransform values over its frames
// (see DOTween.cs). Each start value is read when the tween starts; DOKill kills the tweens targeting a component.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false) => DOTween.Kill(target, complete);

        private static TweenerCore<Vector3, Vector3, VectorOptions> Vector(Transform t, float duration, System.Func<Vector3> get, System.Action<Vector3> set, System.Func<Vector3, Vector3> end) =>
            DOTween.Make<Vector3, Vector3, VectorOptions>(t, duration, () =>
            {
                Vector3 a = get(), b = end(a);
                return x => set(Vector3.LerpUnclamped(a, b, x));
            });

        /// <summary>
        /// The snapping argument is ignored in this stub, here and in the other move and
        /// DOAnchorPos shortcuts, unlike DOTween, which rounds tweened values to whole numbers when
        /// snapping is true.
        /// </summary>
        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector(target, duration, () => target.position, v => target.position = v, a => endValue);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Vector(target, duration, () => target.position, v => { var p = target.position; p.y = v.y; target.position = p; }, a => new Vector3(a.x, endValue, a.z));

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false) =>
            Vector(target, duration, () => target.localPosition, v => target.localPosition = v, a => endValue);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false) =>
            Vector(target, duration, () => target.localPosition, v => { var p = target.localPosition; p.y = v.y; target.localPosition = p; }, a => new Vector3(a.x, endValue, a.z));

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, Vector3 endValue, float duration) =>
            Vector(target, duration, () => target.localScale, v => target.localScale = v, a => endValue);

        public static TweenerCore<Vector3, Vector3, VectorOptions> DOScale(this Transform target, float endValue, float duration) =>
            target.DOScale(new Vector3(endValue, endValue, endValue), duration);

        // Fast takes the shortest way to each end angle; FastBeyond360 turns by the full difference (e.g. 0 -> 360).
        private static TweenerCore<Quaternion, Vector3, QuaternionOptions> Euler(Transform t, Vector3 end, float duration, RotateMode mode, bool local) =>
            DOTween.Make<Quaternion, Vector3, QuaternionOptions>(t, duration, () =>
            {
                Vector3 a = (local ? t.localRotation : t.rotation).eulerAngles;
                // Every mode other than FastBeyond360 goes the shortest way to the absolute end
                // angles in this stub. In DOTween, WorldAxisAdd and LocalAxisAdd instead add
                // endValue to the current rotation.
                Vector3 d = mode == RotateMode.FastBeyond360 ? end - a
                    : new Vector3(Mathf.DeltaAngle(a.x, end.x), Mathf.DeltaAngle(a.y, end.y), Mathf.DeltaAngle(a.z, end.z));
                return x => { var q = Quaternion.Euler(a + d * x); if (local) t.localRotation = q; else t.rotation = q; };
            });

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Euler(target, endValue, duration, mode, false);

        public static TweenerCore<Quaternion, Vector3, QuaternionOptions> DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast) =>
            Euler(target, endValue, duration, mode, true);

        public static TweenerCore<Quaternion, Quaternion, NoOptions> DORotateQuaternion(this Transform target, Quaternion endValue, float duration) =>
            DOTween.Make<Quaternion, Quaternion, NoOptions>(target, duration, () =>
            {
                Quaternion a = target.rotation;
                return x => target.rotation = Quaternion.LerpUnclamped(a, endValue, x);
            });

        public static TweenerCore<Quaternion, Quaternion, NoOptions> DOLocalRotateQuaternion(this Transform target, Quaternion endValue, float duration) =>
            DOTween.Make<Quaternion, Quaternion, NoOptions>(target, duration, () =>
            {
                Quaternion a = target.localRotation;
                return x => target.localRotation = Quaternion.LerpUnclamped(a, endValue, x);
            });

        public static TweenerCore<Vector2, Vector2, VectorOptions> DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false) =>
            DOTween.Make<Vector2, Vector2, VectorOptions>(target, duration, () =>
            {
                Vector2 a = target.anchoredPosition;
                return x => target.anchoredPosition = Vector2.LerpUnclamped(a, endValue, x);
            });
    }
}
