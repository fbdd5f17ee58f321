/// <summary>Подсветка выбранной карты в событии: нейтральная, замена (входящая) или заменяемая.</summary>
public enum CardSelectionHighlight
{
    Neutral,
    Replacement,
    Replaced
}
