using UnityEngine;

/// <summary>Общие цвета оформления экранов меню и итогов.</summary>
public static class UIThemePalette
{
    /// <summary>Цвет текста.</summary>
    public static readonly Color Text = new Color(0.92f, 0.89f, 0.84f, 1f);

    /// <summary>Цвет подложки окон.</summary>
    public static readonly Color Backdrop = new Color(0.05f, 0.04f, 0.05f, 1f);

    public static Color WithAlpha(Color color, float alpha)
    {
        color.a = alpha;
        return color;
    }
}
