using System;
using UnityEngine;

/// <summary>Состояние программного курсора: имя и спрайты 64/128 px, обычные и нажатые.</summary>
[Serializable]
public struct CursorStateData
{
    public string stateName;
    public Sprite sprite64;
    public Sprite sprite128;
    public Sprite pressedSprite64;
    public Sprite pressedSprite128;
}
