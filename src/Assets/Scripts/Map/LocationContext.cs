/// <summary>Состояние текущей локации в забеге.</summary>
public sealed class LocationContext
{
    public string LocationID { get; private set; }
    public string KeyContractID { get; private set; }
    public int MapSeed { get; private set; }
    public bool IsFirstLocation { get; private set; }
    /// <summary>
    /// The only settable property, so the location flow can move it on after creation.
    /// </summary>
    public LocationFlowState CurrentState { get; set; }

    /// <summary>
    /// Copies the IDs from the definition but stores the seed that is passed in rather than the
    /// definition's MapSeed; every context starts in LoadingLocation.
    /// </summary>
    public static LocationContext Create(LocationDefinition definition, int seed, bool isFirstLocation) => new LocationContext
    {
        LocationID = definition.LocationID,
        KeyContractID = definition.KeyContractID,
        MapSeed = seed,
        IsFirstLocation = isFirstLocation,
        CurrentState = LocationFlowState.LoadingLocation
    };
}
