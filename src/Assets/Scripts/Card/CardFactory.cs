/*
 * Instantiates the card prefab under the given parent, activates it and passes the design data to
 * its Card component; if any piece is missing, it returns null instead of a card.
 */
using UnityEngine;

/// <summary>Создаёт карту из префаба под родителем и инициализирует её данными.</summary>
public class CardFactory : ICardFactory
{
    private readonly GameObject _cardPrefab;

    public CardFactory(GameObject cardPrefab)
    {
        _cardPrefab = cardPrefab;
    }

    public Card CreateCard(CardDataSO data, Transform parent)
    {
        // Returns null before instantiating anything when the prefab or the data is null, so every
        // caller must handle a null card.
        if (_cardPrefab == null || data == null)
            return null;

        GameObject cardObject = Object.Instantiate(_cardPrefab, parent);
        // Activating here means a prefab that is stored inactive still produces a live card.
        cardObject.SetActive(true);
        Card card = cardObject.GetComponent<Card>();
        if (card == null)
        {
            Debug.LogError("CardFactory: префаб карты не содержит Card!");
            // Destroys the half-built object so that a prefab without Card leaves nothing in the
            // scene.
            Object.Destroy(cardObject);
            return null;
        }

        card.Initialize(data);
        return card;
    }
}
