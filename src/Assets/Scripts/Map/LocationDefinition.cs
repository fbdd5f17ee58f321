/*
 * Read-only data asset for one location of a run, created from the Unity asset menu. Each value is
 * a serialized field set in the Inspector and exposed through a get-only property, so runtime code
 * can read it but not change it.
 */
using UnityEngine;

/// <summary>Локация забега: демон, интро, музыка, окружение, ключевой контракт и сид карты.</summary>
[CreateAssetMenu(fileName = "New_Location", menuName = "MapSystem/Location Definition")]
public class LocationDefinition : ScriptableObject
{
    [SerializeField] private string _locationId;
    [SerializeField] private string _displayName;
    [SerializeField, Tooltip("ID демона локации (например, limba).")] private string _demonId;
    [SerializeField, Tooltip("Диалог интро для демонов без своей логики старта забега.")] private string _introDialogueId;
    /// <summary>
    /// Per the tooltip, 0 requests a random seed; this asset only stores the value.
    /// </summary>
    [SerializeField, Tooltip("0 — случайный сид.")] private int _mapSeed;
    [SerializeField] private AudioClip _music;
    [SerializeField] private string _environmentId;
    [SerializeField] private string _keyContractId;

    public string LocationID => _locationId;
    public string DisplayName => _displayName;
    public string DemonID => _demonId;
    public string IntroDialogueID => _introDialogueId;
    public int MapSeed => _mapSeed;
    public AudioClip Music => _music;
    public string EnvironmentID => _environmentId;
    public string KeyContractID => _keyContractId;
}
