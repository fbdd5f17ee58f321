/// <summary>Откуда экземпляр карты попал в колоду забега.</summary>
public enum CardInstanceOrigin
{
    DeckGeneration,
    EventGenerated,
    ShadowMirror
}
