// Stand-in for DOTween's UI shortcuts (DG.Tweening.DOTweenModuleUI), not DOTween's source: a small working
// replacement whose tweens really fade the stand-in's CanvasGroup.alpha and Image.color alpha over its frames
// (see DOTween.cs). The start alpha is read when the tween starts.
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTweenModuleUI
    {
        public static TweenerCore<float, float, FloatOptions> DOFade(this CanvasGroup target, float endValue, float duration) =>
            DOTween.Make<float, float, FloatOptions>(target, duration, () =>
            {
                float a = target.alpha;
                return x => target.alpha = a + (endValue - a) * x;
            });

        public static TweenerCore<Color, Color, ColorOptions> DOFade(this Image target, float endValue, float duration) =>
            DOTween.Make<Color, Color, ColorOptions>(target, duration, () =>
            {
                float a = target.color.a;
                return x => { var c = target.color; c.a = a + (endValue - a) * x; target.color = c; };
            });
    }
}
