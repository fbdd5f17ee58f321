/*
 * Keeps the player's hand as an ordered list of cards spawned from a prefab under one parent, and
 * lays them out in a fan with DOTween. Adding, removing, placing a card (through
 * GameEvents.OnCardPlaced) and RefreshLayout all end in LayoutCards. LayoutCards spreads the cards
 * by index, sets their sorting order and hover colliders, and tweens them into place. About 0.05 s
 * after the tweens' duration, each card records its resting state. A static Instance and one
 * interaction flag are shared with every card in the hand.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Scene-wide singleton; list order is left-to-right order in the fan and also drawing order.
/// </summary>
public class HandManager : MonoBehaviour
{
    [Header("Card Prefab")]
    [Tooltip("Префаб карты, который будет инстанциироваться в руке.")]
    [SerializeField] private GameObject _cardPrefab;

    [Header("Parent")]
    [Tooltip("Родительский Transform для карт (обычно RectTransform).")]
    [SerializeField] private Transform _handParent;

    [Header("Layout")]
    [Tooltip("Желаемое расстояние между картами (в локальных единицах). " +
        "Если все карты не помещаются, расстояние уменьшается.")]
    [SerializeField] private float _cardSpacing = 1.5f;

    [Tooltip("На сколько уменьшается расстояние между картами "
        + "за каждую карту сверх пяти.")]
    [SerializeField, Min(0f)] private float _spacingReductionPerCardOverFive = 0.1f;

    [Tooltip("Минимальное расстояние между картами, чтобы они не слипались.")]
    [SerializeField] private float _minSpacing = 0.3f;

    [Tooltip("Отступы слева и справа внутри руки (в локальных единицах).")]
    [SerializeField] private float _padding = 1f;

    [Tooltip("Длительность анимации перекомпоновки (сек).")]
    [SerializeField] private float _layoutDuration = 0.3f;

    [Tooltip("График движения и вращения карт при раскладке руки.")]
    [SerializeField] private AnimationCurve _layoutEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Fan Layout")]
    [Tooltip("Maximum rotation of the outer cards in degrees.")]
    [SerializeField, Range(0f, 30f)] private float _fanMaxAngle = 8f;

    [Tooltip("How far the outer cards sit below the center of the fan.")]
    [SerializeField, Min(0f)] private float _fanArcDepth = 0.035f;

    [Tooltip("Base Canvas sorting order. Cards are layered from left to right.")]
    [SerializeField] private int _sortingOrderBase = 100;

    [Tooltip("Small gap between adjacent hover colliders that prevents pointer flicker at their boundary.")]
    [SerializeField, Min(0f)] private float _colliderSeamInset = 0.002f;

    [Header("Limits")]
    [Tooltip("Максимальное количество карт в руке.")]
    [SerializeField] private int _maxCardsInHand = 5;

    [Header("Player Reference")]
    [Tooltip("Damagable игрока (для списания стоимости).")]
    [SerializeField] private Damagable _playerDamagable;

    private List<Card> _cardsInHand = new List<Card>();
    private float _handWidth;
    private bool _interactionEnabled = true;

    // -------------------- Public API --------------------
    public static HandManager Instance { get; private set; }

    public int MaxHandSize => _maxCardsInHand;

    public IReadOnlyList<Card> CardsInHand => _cardsInHand;

    /// <summary>Whether the player's hand accepts hover, drag, and play input.</summary>
    public bool InteractionEnabled => _interactionEnabled;

    /// <summary>
    /// The first instance becomes Instance. A later one only logs a warning and keeps running with
    /// its own hand.
    /// </summary>
    private void Awake()
    {
        if (Instance == null) Instance = this;
        else Debug.LogWarning("HandManager уже существует!");

        CalculateHandWidth();
    }

    private void OnEnable()
    {
        // Subscribed here and unsubscribed in OnDisable, so a disabled manager ignores placed
        // cards.
        GameEvents.OnCardPlaced += OnCardPlacedHandler;
    }

    private void OnDisable()
    {
        GameEvents.OnCardPlaced -= OnCardPlacedHandler;
    }

    // -------------------- Добавление карт --------------------
    /// <summary>
    /// Добавляет новую карту в руку.
    /// </summary>
    public void AddCard(CardDataSO cardData, bool generated = false)
    {
        // A null data asset adds nothing and raises no event.
        if (cardData == null) return;

        GameObject cardObj = Instantiate(_cardPrefab, _handParent);
        cardObj.SetActive(true);

        Card newCard = cardObj.GetComponent<Card>();
        if (newCard == null)
        {
            Debug.LogError("Префаб карты не содержит Card!");
            Destroy(cardObj);
            return;
        }

        newCard.Initialize(cardData, generated);
        newCard.OwnerDamagable = _playerDamagable;
        newCard.TypeOfCard = BattleManager.Type.Player;
        // A new card takes the current interaction flag, so cards added while input is locked stay
        // locked.
        newCard.SetHandInteractionEnabled(_interactionEnabled);
        // Records a state right away, before any layout tween has moved the card.
        newCard.StoreInitialState();

        _cardsInHand.Add(newCard);
        LayoutCards();
        // Raised only after the card is in the list and the layout tweens have started.
        GameEvents.InvokeCardAddedToHand(newCard);
    }

    // -------------------- Удаление карты --------------------
    public void RemoveCard(Card card)
    {
        RemoveCardInternal(card);
    }

    public void RemoveCardWithDestroy(Card card)
    {
        RemoveCardInternal(card);
        // The object is destroyed even when the card was not in the hand.
        Destroy(card.gameObject);
    }

    // -------------------- Обработка сгенерированных карт при переходе хода --------------------
    public void ProcessGeneratedCards()
    {
        // 1. Удаляем карты, у которых закончилось действие
        List<Card> toRemove = new List<Card>();
        // Deletable cards are collected first, because removal edits _cardsInHand and the list
        // can't change while it is being enumerated.
        foreach (Card card in _cardsInHand)
        {
            if (card == null) continue;
            if (card.CanBeDeletedNow())
                toRemove.Add(card);
        }

        // 2. Оставшиеся сгенерированные карты помечаем как "уже прожили ход"
        foreach (Card card in _cardsInHand)
        {
            if (card == null) continue;
            if (card.IsGenerated && !card.GeneratedCanBeDeleted)
            {
                // A card marked here is not in toRemove, so it lasts until the next call.
                card.MarkForDeletion();
            }
        }

        // 3. Удаляем карты из руки (с уничтожением объекта, кроме сыгранных)
        foreach (Card card in toRemove)
        {
            // Cards already placed on the board are left alone, not destroyed.
            if (card != null && card.CurrentState != Card.State.Placed)
                RemoveCardWithDestroy(card);
        }
    }

    // -------------------- Очистка руки --------------------
    public void ClearHand()
    {
        // Cancels pending StoreStatesAfterDelay coroutines, so they can't touch destroyed cards.
        StopAllCoroutines(); // на случай, если есть анимации
        _interactionEnabled = true;
        foreach (Card card in _cardsInHand)
        {
            if (card == null)
                continue;

            // DOKill(false) stops the layout tweens without jumping them to their end values.
            card.transform.DOKill(false);
            // Destroy only takes effect at the end of the frame, so the card is hidden at once.
            card.gameObject.SetActive(false);
            Destroy(card.gameObject);
        }
        // Clearing raises no events and starts no layout.
        _cardsInHand.Clear();
    }

    // -------------------- Обновление ширины при изменении экрана --------------------
    public void RefreshLayout()
    {
        CalculateHandWidth();
        LayoutCards();
    }

    /// <summary>
    /// Enables or disables player hand interaction without disabling the game objects.
    /// </summary>
    public void SetInteractionEnabled(bool enabled)
    {
        _interactionEnabled = enabled;
        foreach (Card card in _cardsInHand)
        {
            if (card != null)
                card.SetHandInteractionEnabled(enabled);
        }
    }

    // -------------------- Внутренние методы --------------------
    private void CalculateHandWidth()
    {
        if (_handParent != null)
        {
            RectTransform rect = _handParent as RectTransform;
            if (rect != null)
            {
                // Uses the parent rect's width minus padding on both sides, in the same local
                // units as the card positions.
                _handWidth = rect.rect.width - _padding * 2;
            }
            else
            {
                // Fallback for an orthographic camera: height is 2 × orthographicSize and width is
                // height × aspect. With size 5, aspect 16/9 and padding 1, that is 17.78 − 2 =
                // 15.78. With no main camera, 10 is used.
                float screenHeight = Camera.main != null ? Camera.main.orthographicSize * 2 : 10f;
                float screenWidth = Camera.main != null ? screenHeight * Camera.main.aspect : 10f;
                _handWidth = screenWidth - _padding * 2;
                Debug.LogWarning("HandParent не RectTransform, ширина по экрану.");
            }
        }
        else
        {
            float screenHeight = Camera.main != null ? Camera.main.orthographicSize * 2 : 10f;
            float screenWidth = Camera.main != null ? screenHeight * Camera.main.aspect : 10f;
            _handWidth = screenWidth - _padding * 2;
            Debug.LogWarning("HandParent не назначен, ширина по экрану.");
        }

        // Keeps the width positive, so very large padding can't give zero or negative spacing.
        _handWidth = Mathf.Max(_handWidth, 0.1f);
        Debug.Log($"HandManager: доступная ширина руки = {_handWidth}");
    }

    private void OnCardPlacedHandler(Card card)
    {
        // Cards from other owners also raise this event, so only cards held here are removed.
        if (_cardsInHand.Contains(card))
        {
            RemoveCardInternal(card);
        }
    }

    private void RemoveCardInternal(Card card)
    {
        if (_cardsInHand.Contains(card))
        {
            _cardsInHand.Remove(card);
            // The remaining cards close the gap left by the removed one.
            LayoutCards();
        }
    }

    private void LayoutCards()
    {
        int count = _cardsInHand.Count;
        if (count == 0)
        {
            return;
        }

        float spacing;
        if (count <= 1)
        {
            spacing = 0f;
        }
        else
        {
            // For example, 7 cards with spacing 1.5, reduction 0.1 and a width of 6: reduced = 1.5
            // − 0.2 = 1.3 and available = 6 / 6 = 1.0, so spacing = 1.0 and the cards sit from −3
            // to 3.
            int extraCardsOverFive = Mathf.Max(0, count - 5);
            float reducedSpacing = Mathf.Max(
                _cardSpacing - extraCardsOverFive * _spacingReductionPerCardOverFive,
                _minSpacing);
            float availableSpacing = _handWidth / (count - 1);
            // _minSpacing wins over the available width, so a crowded hand can spread wider than
            // _handWidth.
            spacing = Mathf.Max(Mathf.Min(reducedSpacing, availableSpacing), _minSpacing);
        }

        // Centers the row on the parent's origin.
        float startX = -(count - 1) * spacing / 2f;
        for (int i = 0; i < count; i++)
        {
            Card card = _cardsInHand[i];
            if (card == null) continue;

            // Gives back normal size to a card whose scale was left at zero.
            if (card.transform.localScale == Vector3.zero)
                card.transform.localScale = Vector3.one;

            // Keeps each card's own depth rather than flattening z.
            float z = card.InitialLocalZ;
            // Runs from −1 on the leftmost card to 1 on the rightmost. With 5 cards, i = 1 gives
            // −0.5.
            float normalized = count > 1 ? Mathf.Lerp(-1f, 1f, (float)i / (count - 1)) : 0f;
            // The drop is a parabola. The center card is at 0, the cards at ±0.5 drop 0.25 ×
            // depth, and the outer cards drop the full _fanArcDepth.
            float depth = -normalized * normalized * _fanArcDepth;

            Vector3 fanPosition = new Vector3(startX + i * spacing, depth, z);
            // The leftmost card turns +_fanMaxAngle about z and the rightmost turns −_fanMaxAngle.
            // This is applied on top of the card's own base rotation.
            Quaternion fanRotation = Quaternion.AngleAxis(-normalized * _fanMaxAngle, Vector3.forward)
                * card.HandBaseLocalRotation;
            // Cards further right get a higher order, so each one draws over its left neighbour.
            card.SetHandSortingOrder(_sortingOrderBase + i);
            // Each card gets the spacing, whether it is the rightmost card, and the seam inset, so
            // it can size its hover area.
            card.ConfigureHandCollider(spacing, i == count - 1, _colliderSeamInset);

            // Use quaternion slerp instead of independent XYZ Euler angles.
            // Sampling Euler curves independently can create different rotation paths
            // for cards with different base rotations, which appears as a flip/spin.
            card.transform
                .DOLocalMove(fanPosition, _layoutDuration)
                .SetEase(TweenEaseUtility.Resolve(_layoutEase));
            // Both tweens use the same duration and curve, so position and rotation arrive
            // together.
            card.transform
                .DOLocalRotateQuaternion(fanRotation, _layoutDuration)
                .SetEase(TweenEaseUtility.Resolve(_layoutEase));
        }

        // Coroutines can't start on an inactive component, so in that case states are stored at
        // once.
        if (isActiveAndEnabled)
        {
            // The extra 0.05 s lets the tweens finish before the resting poses are recorded.
            StartCoroutine(StoreStatesAfterDelay(_layoutDuration + 0.05f));
        }
        else
        {
            StoreCardStates();
        }
    }

    private IEnumerator StoreStatesAfterDelay(float delay)
    {
        // Every layout starts its own coroutine, so overlapping layouts each store states when
        // their delay ends.
        yield return new WaitForSeconds(delay);
        StoreCardStates();
    }

    private void StoreCardStates()
    {
        foreach (Card card in _cardsInHand)
        {
            if (card != null)
                card.StoreInitialState();
        }
    }
}
