/*
 * Holds a card's per-instance state on the scene: the design asset, the live health and armor
 * taken from it, and the kill bounty with its block flag. Initialize resets the generated,
 * deletion and block flags, and later calls update health, mark the card for deletion or adjust
 * the bounty.
 */
using UnityEngine;

/// <summary>
/// Данные карты на сцене: дизайн, тип, текущие характеристики для отображения, награда за убийство.
/// </summary>
public class CardData : MonoBehaviour
{
    [SerializeField] private CardDataSO _data;
    [SerializeField, Tooltip("Души, которые получает убившая сторона.")] private int _bounty = 1;

    private bool _bountyBlocked;
    private bool _markedForDeletion;

    public CardDataSO Data => _data;
    public CardType Type => _data != null ? _data.cardType : CardType.Creature;
    public bool IsGenerated { get; private set; }
    public int Bounty => _bounty;
    /// <summary>
    /// A bounty of 0 and a blocked bounty both mean the killing side gets nothing.
    /// </summary>
    public bool CanGiveBounty => !_bountyBlocked && _bounty > 0;
    public int Damage => _data != null ? _data.damage : 0;
    public int CurrentHealth { get; private set; }
    public int MaxHealth => _data != null ? _data.maxHealth : 0;
    public int Armor { get; private set; }
    public bool GeneratedCanBeDeleted => IsGenerated && _markedForDeletion;

    public void Initialize(CardDataSO data, bool generated)
    {
        _data = data;
        IsGenerated = generated;
        _markedForDeletion = false;
        _bountyBlocked = false;
        // With null data, health and armor start at 0 and Type falls back to Creature.
        CurrentHealth = data != null ? data.maxHealth : 0;
        Armor = data != null ? data.armor : 0;
    }

    public void UpdateHealth(int currentHealth) => CurrentHealth = currentHealth;

    /// <summary>Сгенерированная карта удаляется из руки в конце следующего автобоя.</summary>
    public void MarkForDeletion() => _markedForDeletion = true;

    public bool CanBeDeletedNow() => GeneratedCanBeDeleted;

    public void SetBounty(int value) => _bounty = Mathf.Max(0, value);

    /// <summary>
    /// Clamps at 0: for example, bounty 1 reduced by 3 gives 0, not -2.
    /// </summary>
    public void ReduceBounty(int amount) => _bounty = Mathf.Max(0, _bounty - amount);

    public void BlockBounty() => _bountyBlocked = true;
}
