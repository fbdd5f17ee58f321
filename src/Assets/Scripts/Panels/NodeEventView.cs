/*
 * Presents an interactive event panel in two forms: labelled choices (shown by an attached world
 * choice view, by spawned option prefabs, or by fixed buttons) and card fields where the player
 * picks one card, a pair, several cards, a ritual card, or one demon plus one player card. Every
 * Show* path first calls ClearContent, which resets all selection state and destroys spawned
 * views. Card clicks update selection fields that UpdateCardConfirmation reads, and the shared
 * complete button hands the chosen indices to stored callbacks through ConsumeAction, which lets
 * only the first action fire. The Animate* methods lock input and chain DOTween sequences that end
 * in AnimateCardsToContainerCenters, which invokes the completion callback.
 */
using System.Collections.Generic;
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Роль: единое представление любого интерактивного события.
/// Назначение: обычные кнопки выбора и крупные карточные события используют один root
/// и одну кнопку отказа.
/// </summary>
public sealed class NodeEventView : MonoBehaviour
{
    /// <summary>
    /// Seconds per full turn of the ritual circle in ShowRitualSlotVisual; also the serialized
    /// default below.
    /// </summary>
    private const float DefaultRitualCircleRotationDuration = 12f;

    [Header("Presentation Roots")]
    [SerializeField] private GameObject _tableRoot;
    [SerializeField] private GameObject _intermissionRoot;

    [Header("Runtime Content Root")]
    [SerializeField] private RectTransform _contentRoot;
    /// <summary>
    /// The former serialized name keeps values saved in scenes and prefabs. This container holds
    /// the demon field in reward exchange, the chosen ritual card and the ritual slot visual, and
    /// it is the stack target for demon-side cards.
    /// </summary>
    [SerializeField, FormerlySerializedAs("_demonCardContainer")]
    private RectTransform _upperCardContainer;

    [Header("Fallback Prefabs")]
    [SerializeField] private NodeEventCardFieldView _cardFieldPrefab;
    [SerializeField] private NodeEventCardChoiceView _cardChoicePrefab;
    [SerializeField] private NodeEventOptionChoiceView _optionChoicePrefab;

    [Header("Actions")]
    [SerializeField] private Button[] _choiceButtons;
    [SerializeField] private Button _declineButton;
    [SerializeField] private Button _completeButton;
    [SerializeField] private TMP_Text _completeButtonText;
    [SerializeField, Tooltip("Hide the common decline action when the event already displays explicit choices.")]
    private bool _hideDeclineWhenShowingChoices;
    [Header("Card Transitions")]
    [SerializeField, Min(0f)] private float _cardMoveToUpperDuration = 0.6f;
    [SerializeField, Tooltip("Длительность возврата выбранной карты ритуала в исходный слот."), Min(0f)]
    private float _ritualCardReturnDuration = 0.45f;
    [SerializeField, Tooltip("График движения карты ритуала в верхний контейнер и обратно.")]
    private AnimationCurve _ritualCardMoveEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [Header("Ritual Slot Visual")]
    [SerializeField, Tooltip("Local scale of the ritual particle prefab inside UpperCardContainer."), Min(0.01f)]
    private float _ritualSlotVisualScale = 20f;
    [SerializeField, Tooltip("Local depth of the ritual particle prefab relative to the selected card.")]
    private float _ritualSlotVisualDepth = -2f;
    /// <summary>
    /// Added to the parent canvas sortingOrder. For example, a canvas order of 10 with -1 gives the
    /// particles order 9, so they draw under the card.
    /// </summary>
    [SerializeField, Tooltip("Particle sorting offset relative to the NodeEventView canvas. Keep it below zero so the card stays above the circle.")]
    private int _ritualSlotSortingOffset = -1;
    [SerializeField, Min(0.1f)]
    private float _ritualCircleRotationDuration = DefaultRitualCircleRotationDuration;
    [SerializeField, Tooltip("Длительность сборки отображаемых карт в стопку по центру их контейнера."), Min(0f)]
    private float _cardsGatherDuration = 0.5f;
    [SerializeField, Tooltip("График движения карт при сборке в стопку.")]
    private AnimationCurve _cardsGatherEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// Card i in _spawnedCards starts gathering at i × stagger. Skipped inactive cards still count
    /// toward i.
    /// </summary>
    [SerializeField, Tooltip("Задержка старта между соседними картами при сборке стопки."), Min(0f)]
    private float _cardsGatherStagger = 0.025f;
    [SerializeField, Tooltip("Пауза после формирования стопки перед её движением к владельцу."), Min(0f)]
    private float _stackExitDelay = 0.1f;
    [SerializeField, Tooltip("Длительность движения собранной стопки к игроку или демону."), Min(0f)]
    private float _stackExitDuration = 0.4f;
    [SerializeField, Tooltip("График движения собранной стопки к владельцу.")]
    private AnimationCurve _stackExitEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    /// <summary>
    /// The anchored position a gathered stack moves to, relative to its container's centre, during
    /// the exit phase.
    /// </summary>
    [SerializeField, Tooltip("Смещение нижней стопки от центра CardContainer в сторону игрока.")]
    private Vector2 _playerStackExitOffset = new Vector2(0f, -80f);
    [SerializeField, Tooltip("Смещение верхней стопки от центра UpperCardContainer в сторону демона.")]
    private Vector2 _demonStackExitOffset = new Vector2(0f, 80f);
    [Header("Exchange Resolution")]
    [SerializeField, Tooltip("Длительность исчезновения заменяемой карты после победы."), Min(0f)]
    private float _rewardRemovedCardDuration = 0.25f;
    [SerializeField, Tooltip("График исчезновения заменяемой карты.")]
    private AnimationCurve _rewardRemovedCardEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField, Tooltip("Длительность перемещения выбранной карты демона на место карты игрока."), Min(0f)]
    private float _rewardCardMoveDuration = 0.45f;
    [SerializeField, Tooltip("График перемещения наградной карты.")]
    private AnimationCurve _rewardCardMoveEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField, Tooltip("Пауза после исчезновения карты игрока и до начала движения карты демона."), Min(0f)]
    private float _rewardAfterRemovalDelay = 0.15f;
    [SerializeField, Tooltip("Пауза после перемещения награды и до начала сборки карт."), Min(0f)]
    private float _rewardBeforeGatherDelay = 0.2f;
    /// <summary>
    /// Split into two equal halves: one half turns the card edge-on, the other turns it back.
    /// </summary>
    [SerializeField, Tooltip("Полная длительность переворота карты в Теневом зеркале."), Min(0f)]
    private float _mirrorFlipDuration = 0.5f;
    [SerializeField, Tooltip("График первой половины переворота карты до положения ребром.")]
    private AnimationCurve _mirrorFlipInEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField, Tooltip("График второй половины переворота карты.")]
    private AnimationCurve _mirrorFlipOutEase =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
    [SerializeField, Tooltip("Пауза, пока карта стоит ребром перед заменой визуала."), Min(0f)]
    private float _mirrorMidpointDelay = 0.12f;
    [SerializeField, Tooltip("Пауза после переворота и до начала сборки карт."), Min(0f)]
    private float _mirrorBeforeGatherDelay = 0.2f;

    /// <summary>
    /// Every card view spawned for the current event, in spawn order. In reward exchange the demon
    /// cards come first and the player cards follow from _rewardPlayerOffset. SetCardSelected and
    /// TryGetCard look cards up by this index.
    /// </summary>
    private readonly List<NodeEventCardChoiceView> _spawnedCards = new List<NodeEventCardChoiceView>();
    private readonly List<NodeEventOptionChoiceView> _spawnedOptions = new List<NodeEventOptionChoiceView>();
    /// <summary>
    /// Demon cards that AnimateRewardExchange moved into a player slot. The gather sends these
    /// cards to _contentRoot even though their index is below the demon count.
    /// </summary>
    private readonly HashSet<NodeEventCardChoiceView> _playerGroupOverrides =
        new HashSet<NodeEventCardChoiceView>();
    /// <summary>
    /// A set, so clicking a card that is already chosen removes it instead of adding it twice.
    /// </summary>
    private readonly HashSet<int> _multiCardIndices = new HashSet<int>();

    /// <summary>
    /// Set by ApplyVisualProfile, or filled by OpenStandalone; ClearContent does not reset them.
    /// </summary>
    private NodeEventCardFieldView _activeCardFieldPrefab;
    private NodeEventCardChoiceView _activeCardChoicePrefab;
    private NodeEventOptionChoiceView _activeOptionChoicePrefab;
    private NodeEventCardFieldView _spawnedField;
    private NodeEventCardFieldView _spawnedDemonField;
    /// <summary>
    /// Reward selections are local indices within each group, with -1 meaning none. Adding
    /// _rewardPlayerOffset to a player-local index gives its _spawnedCards index.
    /// </summary>
    private int _rewardDemonIndex = -1;
    private int _rewardPlayerIndex = -1;
    private int _rewardPlayerOffset;
    /// <summary>
    /// When this is non-null, reward mode is on. Card click lambdas read it at click time to pick
    /// the reward handler, and the gather uses it to treat the first _rewardPlayerOffset cards as
    /// demon cards.
    /// </summary>
    private Action<int, int> _rewardExchangeConfirmed;

    /// <summary>
    /// Indices into _spawnedCards, with -1 for no selection. In pair mode the primary card is the
    /// source and the secondary card is the one replaced; the Shadow Mirror animation reads them
    /// that way.
    /// </summary>
    private int _primaryCardIndex = -1;
    private int _secondaryCardIndex = -1;
    /// <summary>
    /// 0 after ClearContent, 1 for single and ritual selection, 2 for exchange, and at least 1 for
    /// multi-selection.
    /// </summary>
    private int _requiredCardSelections;
    /// <summary>
    /// A null list allows every card; see IsAllowed.
    /// </summary>
    private IReadOnlyList<bool> _primaryAllowed;
    private IReadOnlyList<bool> _secondaryAllowed;
    private Action<int> _singleCardConfirmed;
    private Action<int, int> _cardPairConfirmed;
    private Action<int> _primaryCardSelected;
    private Action _cardPairReady;
    private Action<int> _singleCardSelected;
    private Action<IReadOnlyList<int>> _multiCardConfirmed;
    /// <summary>
    /// Ritual mode flag: a selected card flies to the upper container instead of only being pinned.
    /// </summary>
    private bool _animateSingleSelectionToUpper;
    /// <summary>
    /// Captured in Awake before any text change, and restored by ClearContent when a ritual or
    /// other caller has replaced it.
    /// </summary>
    private string _defaultCompleteButtonText;

    /// <summary>
    /// Snapshot of the ritual card's pose taken before it moved up. AnimateRitualCardBack tweens
    /// the card back to it.
    /// </summary>
    private RectTransform _ritualCard;
    private NodeEventCardChoiceView _ritualCardView;
    private Transform _ritualCardOriginalParent;
    private Vector2 _ritualCardOriginalPosition;
    private Quaternion _ritualCardOriginalRotation;
    private Vector3 _ritualCardOriginalScale;
    private int _ritualCardOriginalSiblingIndex;
    /// <summary>
    /// While true, ritual clicks are ignored so that a card in flight cannot be chosen or released
    /// a second time.
    /// </summary>
    private bool _ritualCardIsMoving;
    private GameObject _ritualSlotPrefab;
    private GameObject _ritualSlotInstance;
    private Tween _ritualCircleRotationTween;
    private NodeEventWorldChoiceView _worldChoiceView;
    /// <summary>
    /// A one-shot guard shared by choices, decline, complete and card confirmation. Open,
    /// ShowChoices, PrepareCardConfirmation and ShowComplete clear it.
    /// </summary>
    private bool _actionConsumed;

    private void Awake()
    {
        // Read before anything can overwrite the label, so ClearContent can restore the prefab's
        // own text later.
        if (_completeButtonText != null)
            _defaultCompleteButtonText = _completeButtonText.text;
        // The panel starts hidden and appears only through Open, OpenStandalone or
        // OpenStandaloneChoices.
        gameObject.SetActive(false);
    }

    public void Open(NodeEventDefinitionSO definition)
    {
        _actionConsumed = false;
        // Prefabs must be chosen before any Show* call, because SpawnCards and ShowChoices read
        // the active prefabs.
        ApplyVisualProfile(definition.VisualProfile);
        bool intermission = definition.Presentation == NodeEventPresentation.Intermission;

        if (_tableRoot != null)
            _tableRoot.SetActive(!intermission);
        if (_intermissionRoot != null)
            _intermissionRoot.SetActive(intermission);

        if (_declineButton != null)
        {
            _declineButton.gameObject.SetActive(definition.CanDecline);
            // ConsumeAction and PrepareResolutionAnimation leave decline non-interactable, so it
            // is re-enabled for the new event.
            _declineButton.interactable = true;
        }

        // Removes leftovers from the previous event. HideActions hides the choice buttons and the
        // complete button but leaves decline as set above.
        ClearContent();
        HideActions();
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Replaces every earlier listener; a null action leaves the button with none. Decline goes
    /// through ConsumeAction, so it and any choice or confirmation share one shot.
    /// </summary>
    public void SetDeclineAction(Action action)
    {
        if (_declineButton == null) return;
        _declineButton.onClick.RemoveAllListeners();
        if (action != null)
            _declineButton.onClick.AddListener(() => ConsumeAction(action));
    }

    /// <summary>
    /// Clears content and hides the choice and complete buttons, but keeps the roots, the prefabs
    /// and the decline button as they are.
    /// </summary>
    public void ResetInteraction()
    {
        ClearContent();
        HideChoiceButtons();
    }

    public void SetWorldChoiceView(NodeEventWorldChoiceView worldChoiceView)
    {
        // The previous view is cleared before it is replaced, so its labels do not stay visible.
        _worldChoiceView?.Clear();
        _worldChoiceView = worldChoiceView;
    }

    public void OpenStandaloneChoices(IReadOnlyList<string> labels, Action<int> selected)
    {
        // A null profile makes every active prefab fall back to the serialized ones.
        ApplyVisualProfile(null);
        _worldChoiceView?.Clear();
        // Dropping the world view forces the choices into this panel's own option prefabs or
        // buttons.
        _worldChoiceView = null;
        gameObject.SetActive(true);
        // If the table root is this object, it was just activated above, so only a separate root
        // is switched on.
        if (_tableRoot != null && _tableRoot != gameObject)
            _tableRoot.SetActive(true);
        if (_intermissionRoot != null)
            _intermissionRoot.SetActive(false);
        ClearContent();
        HideActions();
        ShowChoices(labels, selected);
    }

    public void ShowChoices(IReadOnlyList<string> labels, Action<int> selected)
    {
        ShowChoices(labels, null, selected);
    }

    /// <summary>
    /// Tries the world choice view first, then spawned option prefabs, then the fixed buttons. A
    /// missing or short interactable list enables the extra labels: with 3 labels and [false],
    /// index 0 is disabled and indices 1 and 2 are enabled.
    /// </summary>
    public void ShowChoices(IReadOnlyList<string> labels, IReadOnlyList<bool> interactable, Action<int> selected)
    {
        ClearContent();
        HideChoiceButtons();
        if (_hideDeclineWhenShowingChoices && _declineButton != null)
            _declineButton.gameObject.SetActive(false);
        // Выбор срабатывает один раз: повторный клик во время реплики не применяет его снова.
        _actionConsumed = false;
        // Every source calls this wrapper, so only the first click across all sources reaches
        // selected.
        Action<int> choose = index => ConsumeAction(() => selected?.Invoke(index));

        if (_worldChoiceView != null && _worldChoiceView.TryShowChoices(labels, interactable, choose))
        {
            // The world view shows the choices, so the outer horizontal layout is switched off.
            SetContentLayoutEnabled(false);
            return;
        }

        SetContentLayoutEnabled(true);

        if (_contentRoot != null && _activeOptionChoicePrefab != null)
        {
            for (int i = 0; i < labels.Count; i++)
            {
                // A per-iteration copy, so each lambda reports its own index rather than the final
                // loop value.
                int choiceIndex = i;
                NodeEventOptionChoiceView option = Instantiate(_activeOptionChoicePrefab, _contentRoot);
                bool allowed = interactable == null || i >= interactable.Count || interactable[i];
                option.Bind(labels[i], allowed, () => choose(choiceIndex));
                _spawnedOptions.Add(option);
            }
            return;
        }

        Button[] buttons = _choiceButtons ?? Array.Empty<Button>();
        // Buttons beyond the label count stay hidden, because HideChoiceButtons ran above.
        for (int i = 0; i < buttons.Length && i < labels.Count; i++)
        {
            int choiceIndex = i;
            Button button = buttons[i];
            if (button == null) continue;
            button.gameObject.SetActive(true);
            button.interactable = interactable == null || i >= interactable.Count || interactable[i];
            // Drops handlers from an earlier ShowChoices so that one click cannot fire several
            // callbacks.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => choose(choiceIndex));
        }
    }

    public void ShowCards(IReadOnlyList<CardDataSO> cards, Action<int> selected)
    {
        ShowCards(cards, null, selected);
    }

    /// <summary>
    /// A non-null fieldPrefab overrides the profile's field prefab for this call only.
    /// </summary>
    public void ShowCards(
        IReadOnlyList<CardDataSO> cards,
        NodeEventCardFieldView fieldPrefab,
        Action<int> selected)
    {
        SpawnCards(cards, fieldPrefab);
        _requiredCardSelections = 1;
        _singleCardConfirmed = selected;
        // Shows the complete button disabled; UpdateCardConfirmation enables it once one card is
        // chosen.
        PrepareCardConfirmation();
    }

    public void ShowCardExchange(
        IReadOnlyList<CardDataSO> cards,
        IReadOnlyList<bool> primaryAllowed,
        IReadOnlyList<bool> secondaryAllowed,
        Action<int, int> confirmed,
        Action<int> primarySelected = null,
        Action pairReady = null)
    {
        // The first card is chosen from primaryAllowed and the second from secondaryAllowed.
        // primarySelected fires when the first card is set, and pairReady fires each time a second
        // card is set.
        SpawnCards(cards, null);
        _requiredCardSelections = 2;
        _primaryAllowed = primaryAllowed;
        _secondaryAllowed = secondaryAllowed;
        _cardPairConfirmed = confirmed;
        _primaryCardSelected = primarySelected;
        _cardPairReady = pairReady;
        PrepareCardConfirmation();
    }

    public void ShowRitualCards(
        IReadOnlyList<CardDataSO> cards,
        string confirmationText,
        Action<int> selected,
        GameObject selectionSlotPrefab = null,
        Action<int> cardSelected = null)
    {
        SpawnCards(cards, null);
        // Ритуал показывает визуальный слот для выбранной карты в верхнем контейнере.
        _ritualSlotPrefab = selectionSlotPrefab;
        ShowRitualSlotVisual();
        // _primaryAllowed stays null here, so any spawned card can be chosen as the ritual card.
        _requiredCardSelections = 1;
        _singleCardConfirmed = selected;
        _singleCardSelected = cardSelected;
        _animateSingleSelectionToUpper = true;
        PrepareCardConfirmation();
        // Set last, because ClearContent inside SpawnCards restores the default label.
        SetCompleteButtonText(confirmationText);
    }

    public void ShowCardMultiSelection(
        IReadOnlyList<CardDataSO> cards,
        NodeEventCardFieldView fieldPrefab,
        int requiredSelections,
        Action<IReadOnlyList<int>> confirmed)
    {
        SpawnCards(cards, fieldPrefab);
        // A request of 0 or less becomes 1.
        _requiredCardSelections = Mathf.Max(1, requiredSelections);
        _multiCardConfirmed = confirmed;
        PrepareCardConfirmation();
    }

    public void ShowRewardExchange(
        IReadOnlyList<CardDataSO> demonCards,
        NodeEventCardFieldView demonFieldPrefab,
        IReadOnlyList<CardDataSO> playerCards,
        Action<int, int> confirmed)
    {
        ClearContent();
        HideChoiceButtons();
        // If a required reference is missing, the method returns with no cards and no complete
        // button, and reward mode stays off because the callback is assigned only after this
        // check.
        SetContentLayoutEnabled(false);
        if (_upperCardContainer == null || _contentRoot == null ||
            demonFieldPrefab == null || _activeCardFieldPrefab == null ||
            _activeCardChoicePrefab == null)
            return;

        _rewardExchangeConfirmed = confirmed;
        _spawnedDemonField = SpawnCardsInto(demonCards, _upperCardContainer,
            demonFieldPrefab, 0, demonGroup: true);
        // Counts the cards actually spawned. With 3 demon cards the offset is 3, so 4 player cards
        // get indices 3 to 6.
        _rewardPlayerOffset = _spawnedCards.Count;
        _spawnedField = SpawnCardsInto(playerCards, _contentRoot, _activeCardFieldPrefab,
            _rewardPlayerOffset, demonGroup: false);
        PrepareCardConfirmation();
    }

    public void OpenStandalone()
    {
        // ??= keeps prefabs that an earlier ApplyVisualProfile chose and fills only those still
        // null.
        _activeCardFieldPrefab ??= _cardFieldPrefab;
        _activeCardChoicePrefab ??= _cardChoicePrefab;
        _activeOptionChoicePrefab ??= _optionChoicePrefab;
        // Демо-сценарии и служебные события намеренно открываются из общего prefab-root.
        if (_tableRoot != null) _tableRoot.SetActive(true);
        if (_intermissionRoot != null) _intermissionRoot.SetActive(false);
        if (_declineButton != null) _declineButton.gameObject.SetActive(false);
        ClearContent();
        HideActions();
        gameObject.SetActive(true);
    }

    private void SpawnCards(IReadOnlyList<CardDataSO> cards, NodeEventCardFieldView fieldPrefab = null)
    {
        ClearContent();
        HideChoiceButtons();
        // Card fields lay out their own slots, so the outer horizontal layout is turned off. When
        // a reference is missing, nothing is spawned, but callers still store callbacks and show
        // the complete button.
        SetContentLayoutEnabled(false);
        NodeEventCardFieldView prefab = fieldPrefab != null ? fieldPrefab : _activeCardFieldPrefab;
        if (_contentRoot == null || prefab == null || _activeCardChoicePrefab == null)
            return;
        _spawnedField = SpawnCardsInto(cards, _contentRoot, prefab,
            0, demonGroup: false);
    }

    private NodeEventCardFieldView SpawnCardsInto(
        IReadOnlyList<CardDataSO> cards,
        RectTransform root,
        NodeEventCardFieldView fieldPrefab,
        int indexOffset,
        bool demonGroup)
    {
        NodeEventCardFieldView field = Instantiate(fieldPrefab, root);
        // Extra cards are dropped with a warning: 7 cards in a field with capacity 5 shows the
        // first 5.
        int visibleCount = Mathf.Min(cards.Count, field.Capacity);
        if (cards.Count > field.Capacity)
        {
            Debug.LogWarning(
                $"[NodeEventView] Карточек {cards.Count}, а мест в prefab поля только {field.Capacity}.",
                this);
        }

        field.Configure(visibleCount);
        field.RebuildLayout();

        for (int localIndex = 0; localIndex < visibleCount; localIndex++)
        {
            int clickedLocalIndex = localIndex;
            // The global index used for selection; clickedLocalIndex is kept separately because
            // reward selection is stored per group.
            int cardIndex = indexOffset + localIndex;
            RectTransform slot = field.GetSlot(localIndex);
            if (slot == null) continue;

            NodeEventCardChoiceView choice = Instantiate(_activeCardChoicePrefab, field.transform);
            RectTransform card = choice.transform as RectTransform;
            // Positions, rotates and scales the card over its slot while it stays a child of the
            // field, not of the slot.
            FitToSlot(card, slot);
            // Сохраняем позу layout-слота: из этого состояния аниматоры
            // движутся к текущим центрам CardContainer и UpperCardContainer.
            choice.CaptureLayoutPose();
            choice.Bind(cards[localIndex], clicked =>
            {
                // Reward mode is checked when the click happens, not when the card is bound.
                if (_rewardExchangeConfirmed != null)
                    HandleRewardCardClicked(clickedLocalIndex, cardIndex, demonGroup);
                else
                    HandleCardClicked(cardIndex, clicked);
            });
            _spawnedCards.Add(choice);
        }

        return field;
    }

    private void PrepareCardConfirmation()
    {
        if (_completeButton == null) return;
        // Each new confirmation round reopens the one-shot guard.
        _actionConsumed = false;
        _completeButton.gameObject.SetActive(true);
        _completeButton.interactable = false;
        _completeButton.onClick.RemoveAllListeners();
        // The button stays disabled until a selection handler enables it; the listener confirms
        // through the one-shot guard.
        _completeButton.onClick.AddListener(() => ConsumeAction(ConfirmCardSelection));
    }

    /// <summary>
    /// Shows an immediately clickable complete button for complete and hides decline. The spawned
    /// content is not cleared.
    /// </summary>
    public void ShowComplete(Action complete)
    {
        HideChoiceButtons();
        if (_declineButton != null)
            _declineButton.gameObject.SetActive(false);
        if (_completeButton == null) return;
        _actionConsumed = false;
        _completeButton.gameObject.SetActive(true);
        _completeButton.interactable = true;
        _completeButton.onClick.RemoveAllListeners();
        _completeButton.onClick.AddListener(() => ConsumeAction(complete));
    }

    public void Close()
    {
        ClearContent();
        HideActions();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Moves each active card to the centre of its container with a stagger, waits, then moves each
    /// group to its exit offset. The sequence ignores the time scale. With 5 cards, a stagger of
    /// 0.025, a gather of 0.5 and an exit delay of 0.1, the last card starts at 0.1, gathering ends
    /// at 0.6, and the exit runs from 0.7 to 1.1.
    /// </summary>
    public void AnimateCardsToContainerCenters(Action completed)
    {
        PrepareResolutionAnimation();
        Sequence sequence = DOTween.Sequence().SetUpdate(true);
        // The demon count is nonzero only in reward mode, where it equals the number of demon
        // cards.
        int demonCardCount = _rewardExchangeConfirmed != null ? _rewardPlayerOffset : 0;
        var stackExitCards = new List<(RectTransform Card, bool Demon)>();
        float lastGatherCompletion = 0f;
        for (int i = 0; i < _spawnedCards.Count; i++)
        {
            NodeEventCardChoiceView choice = _spawnedCards[i];
            // Skips the player card that AnimateRewardExchange hid.
            if (choice == null || !choice.gameObject.activeSelf) continue;
            RectTransform card = choice != null ? choice.transform as RectTransform : null;
            if (card == null) continue;

            // Preserve a ritual selection that has already completed its own movement into
            // UpperCardContainer. New groups still start from the player CardContainer.
            bool moveToDemonContainer = (demonCardCount > 0 && i < demonCardCount &&
                                         !_playerGroupOverrides.Contains(choice)) ||
                                        (_animateSingleSelectionToUpper && card == _ritualCard);
            RectTransform targetParent = moveToDemonContainer ? _upperCardContainer : _contentRoot;
            if (targetParent == null) targetParent = _contentRoot;
            if (targetParent == null) continue;

            card.DOKill();
            // Keeps the world position, so the tween starts from where the card is now rather than
            // jumping.
            card.SetParent(targetParent, true);
            card.SetAsLastSibling();

            float start = i * _cardsGatherStagger;
            // Общая стопка сохраняет ту же форму, что была во время раздачи:
            // только центры слотов смещаются к центру CardContainer локальными координатами.
            sequence.Insert(start, card.DOAnchorPos(Vector2.zero, _cardsGatherDuration)
                .SetEase(TweenEaseUtility.Resolve(_cardsGatherEase)));
            sequence.Insert(start, card.DOLocalRotate(Vector3.zero, _cardsGatherDuration)
                .SetEase(TweenEaseUtility.Resolve(_cardsGatherEase)));
            stackExitCards.Add((card, moveToDemonContainer));
            lastGatherCompletion = Mathf.Max(lastGatherCompletion, start + _cardsGatherDuration);
        }

        float exitStart = lastGatherCompletion + _stackExitDelay;
        foreach ((RectTransform card, bool demon) in stackExitCards)
        {
            Vector2 exitOffset = demon ? _demonStackExitOffset : _playerStackExitOffset;
            sequence.Insert(exitStart, card.DOAnchorPos(exitOffset, _stackExitDuration)
                .SetEase(TweenEaseUtility.Resolve(_stackExitEase)));
        }

        // When no card was inserted or the total duration is zero, the sequence is killed and
        // completed runs at once, in the same call.
        if (!sequence.active || sequence.Duration(true) <= 0f)
        {
            sequence.Kill();
            completed?.Invoke();
            return;
        }

        sequence.OnComplete(() => completed?.Invoke());
    }

    /// <summary>
    /// «Награды»: выбранная карта демона занимает место карты игрока,
    /// а карта игрока убирается с поля. После этого выполняется обычная
    /// сборка обеих карточных групп.
    /// </summary>
    public void AnimateRewardExchange(Action completed)
    {
        // The player index becomes global: an offset of 3 with local index 1 gives 4. If either
        // card is missing, the method falls back to the plain gather so the flow still completes.
        int demonIndex = _rewardDemonIndex;
        int playerIndex = _rewardPlayerOffset + _rewardPlayerIndex;
        if (!TryGetCard(demonIndex, out NodeEventCardChoiceView demonChoice, out RectTransform demonCard) ||
            !TryGetCard(playerIndex, out NodeEventCardChoiceView playerChoice, out RectTransform playerCard))
        {
            // Защитный fallback: инвариант Confirm нарушен, но UI не должен замереть.
            AnimateCardsToContainerCenters(completed);
            return;
        }

        PrepareResolutionAnimation();
        // The pose is captured before the player card shrinks, so the demon card takes the slot's
        // full scale.
        Vector3 demonPosition = playerCard.localPosition;
        Quaternion demonRotation = playerCard.localRotation;
        Vector3 demonScale = playerCard.localScale;
        Transform targetParent = playerCard.parent;
        // Stops hover or pose tweens still running on both cards before the scripted sequence
        // takes over.
        playerCard.DOKill();
        demonCard.DOKill();

        Sequence sequence = DOTween.Sequence().SetUpdate(true);
        // 1) Карта игрока исчезает.
        sequence.Append(playerCard.DOScale(Vector3.zero, _rewardRemovedCardDuration)
            .SetEase(TweenEaseUtility.Resolve(_rewardRemovedCardEase)));
        sequence.AppendCallback(() => playerChoice.gameObject.SetActive(false));
        sequence.AppendInterval(_rewardAfterRemovalDelay);
        // 2) Карта демона занимает освободившийся слот.
        sequence.AppendCallback(() =>
        {
            demonCard.SetParent(targetParent, true);
            demonCard.SetAsLastSibling();
        });
        // Move, rotation and scale are joined in a nested sequence, so one ease curve drives all
        // three together.
        sequence.Append(DOTween.Sequence()
            .Join(demonCard.DOLocalMove(demonPosition, _rewardCardMoveDuration))
            .Join(demonCard.DOLocalRotateQuaternion(demonRotation, _rewardCardMoveDuration))
            .Join(demonCard.DOScale(demonScale, _rewardCardMoveDuration))
            .SetEase(TweenEaseUtility.Resolve(_rewardCardMoveEase)));
        sequence.AppendInterval(_rewardBeforeGatherDelay);
        sequence.OnComplete(() =>
        {
            // Перемещённая карта демона теперь относится к группе игрока.
            _playerGroupOverrides.Add(demonChoice);
            demonChoice.CaptureLayoutPose();
            AnimateCardsToContainerCenters(completed);
        });
    }

    /// <summary>
    /// «Теневое зеркало»: заменяемая карта переворачивается и на середине переворота
    /// получает изображение исходной карты. После паузы карты движутся
    /// к соответствующим центрам контейнеров.
    /// </summary>
    public void AnimateShadowMirrorExchange(Action completed)
    {
        // The primary card is the source and the secondary card is the one replaced. Only the
        // replaced card rotates; the source card is not touched. If either card or the source data
        // is missing, the plain gather runs instead.
        if (!TryGetCard(_primaryCardIndex, out NodeEventCardChoiceView sourceChoice, out RectTransform _)
            || !TryGetCard(_secondaryCardIndex, out NodeEventCardChoiceView replacedChoice,
                out RectTransform replacedCard)
            || sourceChoice.DisplayedData == null)
        {
            AnimateCardsToContainerCenters(completed);
            return;
        }

        PrepareResolutionAnimation();
        Quaternion visibleRotation = replacedCard.localRotation;
        // Ребро к игроку: поворот на 90° по Y, затем возврат в исходный ракурс.
        Quaternion edgeRotation = visibleRotation * Quaternion.Euler(0f, 90f, 0f);
        // With a flip of 0.5, each half takes 0.25, and the 0.12 pause at the edge-on point hides
        // the visual swap.
        float halfDuration = _mirrorFlipDuration * 0.5f;
        // Stops any running tween on the card so it cannot fight the flip rotation.
        replacedCard.DOKill();

        Sequence sequence = DOTween.Sequence().SetUpdate(true);
        sequence.Append(replacedCard.DOLocalRotateQuaternion(edgeRotation, halfDuration)
            .SetEase(TweenEaseUtility.Resolve(_mirrorFlipInEase)));
        sequence.AppendInterval(_mirrorMidpointDelay);
        sequence.AppendCallback(() => replacedChoice.ReplaceDisplayedCard(sourceChoice.DisplayedData));
        sequence.Append(replacedCard.DOLocalRotateQuaternion(visibleRotation, halfDuration)
            .SetEase(TweenEaseUtility.Resolve(_mirrorFlipOutEase)));
        sequence.AppendInterval(_mirrorBeforeGatherDelay);
        sequence.OnComplete(() => AnimateCardsToContainerCenters(completed));
    }

    /// <summary>
    /// «Ритуал»: выбранная карта показывает изменение характеристики, возвращается
    /// в CardContainer, после чего карты собираются.
    /// </summary>
    public void AnimateRitualResolution(
        CardRuntimeStat stat,
        int previousValue,
        int currentValue,
        Action completed)
    {
        // Input is locked before the stat animation starts. The card's return runs with
        // restoreInteraction false, so its preview stays suppressed through the gather.
        PrepareResolutionAnimation();
        if (_ritualCardView != null)
        {
            _ritualCardView.AnimateStatChange(
                stat,
                previousValue,
                currentValue,
                () =>
                {
                    // After the return, ResetRitualCardTransition has cleared _ritualCard, so the
                    // gather sends the card to _contentRoot along with the others.
                    if (_ritualCard != null && _ritualCardOriginalParent != null)
                        AnimateRitualCardBack(
                            () => AnimateCardsToContainerCenters(completed),
                            false);
                    else
                        AnimateCardsToContainerCenters(completed);
                });
            return;
        }

        if (_ritualCard != null && _ritualCardOriginalParent != null)
            AnimateRitualCardBack(() => AnimateCardsToContainerCenters(completed), false);
        else
            AnimateCardsToContainerCenters(completed);
    }

    private void ApplyVisualProfile(NodeEventVisualProfileSO profile)
    {
        // Each prefab falls back independently, so a profile may override only some of them.
        _activeCardFieldPrefab = profile != null && profile.CardFieldPrefab != null
            ? profile.CardFieldPrefab
            : _cardFieldPrefab;
        _activeCardChoicePrefab = profile != null && profile.CardChoicePrefab != null
            ? profile.CardChoicePrefab
            : _cardChoicePrefab;
        _activeOptionChoicePrefab = profile != null && profile.OptionChoicePrefab != null
            ? profile.OptionChoicePrefab
            : _optionChoicePrefab;
    }

    /// <summary>
    /// Dispatches multi-selection first, then ritual selection, then single and pair selection. In
    /// single mode, once a primary card is set, clicking another card does nothing until the first
    /// is deselected. In pair mode, clicking 2 sets the primary card, clicking 5 sets the secondary
    /// card, and clicking 6 moves the secondary card from 5 to 6.
    /// </summary>
    private void HandleCardClicked(int index, NodeEventCardChoiceView card)
    {
        if (_multiCardConfirmed != null)
        {
            HandleMultiCardClicked(index);
            return;
        }
        if (_animateSingleSelectionToUpper)
        {
            HandleRitualCardClicked(index, card);
            return;
        }
        if (index == _primaryCardIndex)
        {
            // Deselecting the primary card leaves any secondary card in place.
            SetCardSelected(_primaryCardIndex, false, CardSelectionHighlight.Neutral);
            _primaryCardIndex = -1;
            UpdateCardConfirmation();
            return;
        }
        if (index == _secondaryCardIndex)
        {
            // Cards are identified by their unique physical deck index, not by a visible label.
            SetCardSelected(_secondaryCardIndex, false, CardSelectionHighlight.Neutral);
            _secondaryCardIndex = -1;
            UpdateCardConfirmation();
            return;
        }

        if (_primaryCardIndex < 0)
        {
            // A disallowed card cannot become the primary card; the click returns before the
            // confirmation state changes.
            if (!IsAllowed(_primaryAllowed, index)) return;
            _primaryCardIndex = index;
            SetCardSelected(index, true,
                _requiredCardSelections > 1
                    ? CardSelectionHighlight.Replacement
                    : CardSelectionHighlight.Neutral);
            _primaryCardSelected?.Invoke(index);
        }
        else if (_requiredCardSelections > 1 && IsAllowed(_secondaryAllowed, index))
        {
            // SetCardSelected ignores -1, so this is a no-op when no secondary card was set.
            SetCardSelected(_secondaryCardIndex, false, CardSelectionHighlight.Neutral);
            _secondaryCardIndex = index;
            SetCardSelected(index, true, CardSelectionHighlight.Replaced);
            _cardPairReady?.Invoke();
        }
        UpdateCardConfirmation();
    }

    private void HandleMultiCardClicked(int index)
    {
        // With 2 required and {1, 4} chosen, clicking 7 is ignored and clicking 4 removes it.
        if (_multiCardIndices.Remove(index))
        {
            SetCardSelected(index, false, CardSelectionHighlight.Neutral);
        }
        else if (_multiCardIndices.Count < _requiredCardSelections)
        {
            _multiCardIndices.Add(index);
            SetCardSelected(index, true, CardSelectionHighlight.Neutral);
        }
        UpdateCardConfirmation();
    }

    private void HandleRitualCardClicked(int index, NodeEventCardChoiceView item)
    {
        // Clicks are ignored while a card is flying, and a different card is ignored while one is
        // already up.
        if (_ritualCardIsMoving || item == null || !IsAllowed(_primaryAllowed, index)) return;

        if (index == _primaryCardIndex)
        {
            // Повторный выбор той же карты снимает выбор и возвращает её вниз.
            item.SetPreviewSuppressed(true);
            SetCardSelected(index, false, CardSelectionHighlight.Neutral);
            _primaryCardIndex = -1;
            UpdateCardConfirmation();
            AnimateRitualCardBack(null, restoreInteraction: true);
            return;
        }

        if (_primaryCardIndex >= 0) return;

        RectTransform card = item.transform as RectTransform;
        if (card == null || _upperCardContainer == null) return;

        _primaryCardIndex = index;
        _ritualCard = card;
        _ritualCardView = item;
        item.SetPreviewSuppressed(true);
        _ritualCardOriginalParent = card.parent;
        _ritualCardOriginalPosition = card.anchoredPosition;
        _ritualCardOriginalRotation = card.localRotation;
        _ritualCardOriginalScale = card.localScale;
        _ritualCardOriginalSiblingIndex = card.GetSiblingIndex();
        // The complete button stays disabled during the flight; the completion handler
        // re-evaluates it.
        _ritualCardIsMoving = true;
        if (_completeButton != null) _completeButton.interactable = false;
        card.DOKill();
        // The card is reparented with its world pose kept, then tweened to the container centre
        // and zero rotation.
        card.SetParent(_upperCardContainer, true);
        card.SetAsLastSibling();

        Sequence sequence = DOTween.Sequence()
            .Join(card.DOAnchorPos(Vector2.zero, _cardMoveToUpperDuration))
            .Join(card.DOLocalRotate(Vector3.zero, _cardMoveToUpperDuration))
            .SetEase(TweenEaseUtility.Resolve(_ritualCardMoveEase))
            .SetUpdate(true);
        sequence.OnComplete(() =>
        {
            _ritualCardIsMoving = false;
            // Records the upper-container pose as the card's rest pose for later pose-based
            // animations.
            item.CaptureLayoutPose();
            SetCardSelected(index, true, CardSelectionHighlight.Neutral);
            item.SetPreviewSuppressed(false);
            UpdateCardConfirmation();
            _singleCardSelected?.Invoke(index);
        });
    }

    private void AnimateRitualCardBack(Action completed, bool restoreInteraction)
    {
        if (_ritualCard == null || _ritualCardOriginalParent == null)
        {
            ResetRitualCardTransition();
            completed?.Invoke();
            return;
        }

        RectTransform card = _ritualCard;
        _ritualCardIsMoving = true;
        card.DOKill();
        card.SetParent(_ritualCardOriginalParent, true);
        // The sibling index is clamped because the parent's children may have changed. A saved
        // index of 4 under a parent that now has 3 children, the card included, becomes 2.
        card.SetSiblingIndex(Mathf.Clamp(_ritualCardOriginalSiblingIndex,
            0, card.parent.childCount - 1));

        Sequence sequence = DOTween.Sequence()
            .Join(card.DOAnchorPos(_ritualCardOriginalPosition, _ritualCardReturnDuration))
            .Join(card.DOLocalRotateQuaternion(
                _ritualCardOriginalRotation, _ritualCardReturnDuration))
            .Join(card.DOScale(_ritualCardOriginalScale, _ritualCardReturnDuration))
            .SetEase(TweenEaseUtility.Resolve(_ritualCardMoveEase))
            .SetUpdate(true);
        sequence.OnComplete(() =>
        {
            // The returned slot pose becomes the card's rest pose again before the ritual state is
            // reset.
            if (_ritualCardView != null)
                _ritualCardView.CaptureLayoutPose();
            if (restoreInteraction && _ritualCardView != null)
                _ritualCardView.SetPreviewSuppressed(false);
            ResetRitualCardTransition();
            completed?.Invoke();
        });
    }

    private void PrepareResolutionAnimation()
    {
        if (_completeButton != null)
        {
            _completeButton.interactable = false;
            // Removing listeners blocks any further confirmation during the animation.
            _completeButton.onClick.RemoveAllListeners();
        }
        if (_declineButton != null)
            _declineButton.interactable = false;

        // Freeze hover feedback before the coordinated gameplay swap.
        foreach (NodeEventCardChoiceView card in _spawnedCards)
        {
            // Called on every spawned card, including cards that will not move.
            if (card != null)
                card.PrepareForResolutionAnimation();
        }
    }

    private void ConfirmCardSelection()
    {
        if (_rewardExchangeConfirmed != null &&
            _rewardDemonIndex >= 0 && _rewardPlayerIndex >= 0)
        {
            // Reward indices are passed as local indices within each group, not as _spawnedCards
            // indices.
            _rewardExchangeConfirmed(_rewardDemonIndex, _rewardPlayerIndex);
        }
        else if (_multiCardConfirmed != null && _multiCardIndices.Count == _requiredCardSelections)
        {
            // Подтверждение отдаёт карты владельцу через физический порядок:
            // это важно, когда в UI дважды изображена одна и та же карта.
            List<int> indices = new List<int>(_multiCardIndices);
            // For example, a selection made in the order 5, 1, 3 is passed as [1, 3, 5].
            indices.Sort();
            _multiCardConfirmed(indices);
        }
        else if (_requiredCardSelections == 1 && _primaryCardIndex >= 0)
        {
            _singleCardConfirmed?.Invoke(_primaryCardIndex);
        }
        else if (_requiredCardSelections == 2 && _primaryCardIndex >= 0 && _secondaryCardIndex >= 0)
        {
            _cardPairConfirmed?.Invoke(_primaryCardIndex, _secondaryCardIndex);
        }
    }

    /// <summary>
    /// The first call wins until the guard is reopened. Both buttons are hidden before action runs,
    /// so the action can show them again, as ShowComplete does.
    /// </summary>
    private void ConsumeAction(Action action)
    {
        if (_actionConsumed)
            return;

        _actionConsumed = true;
        if (_completeButton != null)
        {
            _completeButton.interactable = false;
            _completeButton.gameObject.SetActive(false);
        }
        if (_declineButton != null)
        {
            _declineButton.interactable = false;
            _declineButton.gameObject.SetActive(false);
        }

        action?.Invoke();
    }

    private void UpdateCardConfirmation()
    {
        if (_completeButton == null) return;
        // Multi-selection needs the exact count. Otherwise one selection enables single mode and
        // both selections enable pair mode. Reward mode sets the button directly in
        // HandleRewardCardClicked.
        _completeButton.interactable = _multiCardConfirmed != null
            ? _multiCardIndices.Count == _requiredCardSelections
            : _requiredCardSelections == 1
                ? _primaryCardIndex >= 0
                : _primaryCardIndex >= 0 && _secondaryCardIndex >= 0;
    }

    /// <summary>
    /// Keeps one selection per group. Clicking the selected card clears it, and clicking another
    /// card moves the pin. With an offset of 3 and player local index 1 selected (global 4),
    /// clicking player local index 2 unpins 4 and pins 5.
    /// </summary>
    private void HandleRewardCardClicked(int localIndex, int cardIndex, bool demonGroup)
    {
        int current = demonGroup ? _rewardDemonIndex : _rewardPlayerIndex;
        if (current == localIndex)
        {
            SetCardSelected(cardIndex, false, CardSelectionHighlight.Neutral);
            if (demonGroup) _rewardDemonIndex = -1;
            else _rewardPlayerIndex = -1;
        }
        else
        {
            if (current >= 0)
                SetCardSelected((demonGroup ? 0 : _rewardPlayerOffset) + current, false,
                    CardSelectionHighlight.Neutral);
            if (demonGroup) _rewardDemonIndex = localIndex;
            else _rewardPlayerIndex = localIndex;
            SetCardSelected(cardIndex, true,
                demonGroup ? CardSelectionHighlight.Replacement : CardSelectionHighlight.Replaced);
        }
        if (_completeButton != null)
            _completeButton.interactable = _rewardDemonIndex >= 0 && _rewardPlayerIndex >= 0;
    }

    private void SetCardSelected(
        int index,
        bool selected,
        CardSelectionHighlight highlight = CardSelectionHighlight.Neutral)
    {
        // A -1 or out-of-range index does nothing, so callers may pass an unset selection.
        if (index >= 0 && index < _spawnedCards.Count && _spawnedCards[index] != null)
            _spawnedCards[index].SetPinned(selected, highlight);
    }

    private static bool IsAllowed(IReadOnlyList<bool> allowed, int index)
    {
        // A null list, a negative index or an index past the list counts as allowed: with a list
        // of length 2, index 3 is allowed.
        return allowed == null || index < 0 || index >= allowed.Count || allowed[index];
    }

    private static void FitToSlot(RectTransform card, RectTransform slot)
    {
        if (card == null || slot == null)
            return;

        // Fit the prefab size into the layout slot.
        float scale = Mathf.Min(
            slot.rect.width / Mathf.Max(1f, card.rect.width),
            slot.rect.height / Mathf.Max(1f, card.rect.height));
        card.anchorMin = card.anchorMax = card.pivot = new Vector2(0.5f, 0.5f);
        // Converts the slot's world position and rotation into the card's parent space, so the
        // card overlays the slot without becoming its child.
        card.localPosition = card.parent.InverseTransformPoint(slot.position);
        card.localRotation = Quaternion.Inverse(card.parent.rotation) * slot.rotation;
        card.localScale = Vector3.one * scale;
    }

    private void ClearContent()
    {
        // Resets every mode flag, callback and selection, then destroys the spawned views and
        // fields. It does not reset _actionConsumed or the active prefabs.
        _worldChoiceView?.Clear();
        _primaryCardIndex = -1;
        _secondaryCardIndex = -1;
        _requiredCardSelections = 0;
        _primaryAllowed = null;
        _secondaryAllowed = null;
        _singleCardConfirmed = null;
        _cardPairConfirmed = null;
        _primaryCardSelected = null;
        _cardPairReady = null;
        _singleCardSelected = null;
        _multiCardConfirmed = null;
        _multiCardIndices.Clear();
        _animateSingleSelectionToUpper = false;
        // Only this path removes the slot visual; the other resets keep the ritual circle visible.
        ResetRitualCardTransition(clearSlotVisual: true);
        SetCompleteButtonText(_defaultCompleteButtonText);
        _rewardDemonIndex = -1;
        _rewardPlayerIndex = -1;
        _rewardPlayerOffset = 0;
        _rewardExchangeConfirmed = null;
        _playerGroupOverrides.Clear();

        foreach (NodeEventCardChoiceView card in _spawnedCards)
            if (card != null) Destroy(card.gameObject);
        foreach (NodeEventOptionChoiceView option in _spawnedOptions)
            if (option != null) Destroy(option.gameObject);
        _spawnedCards.Clear();
        _spawnedOptions.Clear();
        if (_spawnedField != null) Destroy(_spawnedField.gameObject);
        if (_spawnedDemonField != null) Destroy(_spawnedDemonField.gameObject);
        _spawnedField = null;
        _spawnedDemonField = null;
    }

    private bool TryGetCard(int index, out NodeEventCardChoiceView choice, out RectTransform card)
    {
        // Fails for -1 or out-of-range indices and for destroyed views.
        choice = index >= 0 && index < _spawnedCards.Count ? _spawnedCards[index] : null;
        card = choice != null ? choice.transform as RectTransform : null;
        return choice != null && card != null;
    }

    private void ResetRitualCardTransition(bool clearSlotVisual = false)
    {
        // The default keeps the slot visual and prefab, so a returning card can still be selected
        // again over the circle.
        if (clearSlotVisual)
        {
            ClearRitualSlotVisual();
            _ritualSlotPrefab = null;
        }
        _ritualCardIsMoving = false;
        _ritualCard = null;
        _ritualCardView = null;
        _ritualCardOriginalParent = null;
        _ritualCardOriginalPosition = default;
        _ritualCardOriginalRotation = Quaternion.identity;
        _ritualCardOriginalScale = Vector3.one;
        _ritualCardOriginalSiblingIndex = 0;
    }

    private void ShowRitualSlotVisual()
    {
        ClearRitualSlotVisual();
        if (_ritualSlotPrefab == null || _upperCardContainer == null) return;

        // Spawned under the upper container with its local transform replaced, so the prefab's own
        // offsets do not matter.
        _ritualSlotInstance = Instantiate(_ritualSlotPrefab, _upperCardContainer, false);
        Transform slotRoot = _ritualSlotInstance.transform;
        // Own the prefab root transform so the visual sits right behind the selected card.
        slotRoot.localPosition = new Vector3(0f, 0f, _ritualSlotVisualDepth);
        slotRoot.localRotation = Quaternion.identity;
        slotRoot.localScale = Vector3.one * _ritualSlotVisualScale;

        // Particle sorting follows the nearest parent canvas with an offset; without a canvas,
        // layer 0 and order 0 are used.
        Canvas canvas = GetComponentInParent<Canvas>();
        int sortingLayerId = canvas != null ? canvas.sortingLayerID : 0;
        int sortingOrder = (canvas != null ? canvas.sortingOrder : 0) + _ritualSlotSortingOffset;
        foreach (ParticleSystemRenderer renderer in
                 _ritualSlotInstance.GetComponentsInChildren<ParticleSystemRenderer>(true))
        {
            renderer.sortingLayerID = sortingLayerId;
            renderer.sortingOrder = sortingOrder;
        }

        // Rotate only the inner circle to retain the prefab's continuous rune rhythm.
        Transform circle = slotRoot.Find("Magic circle");
        if (circle != null)
        {
            // FastBeyond360 makes the 360° target a full turn rather than a zero change. The
            // infinite restart loop ignores the time scale and is stored so ClearRitualSlotVisual
            // can kill it.
            _ritualCircleRotationTween = circle
                .DOLocalRotate(new Vector3(0f, 0f, 360f), _ritualCircleRotationDuration, RotateMode.FastBeyond360)
                .SetEase(Ease.Linear)
                .SetLoops(-1, LoopType.Restart)
                .SetUpdate(true);
        }

        foreach (ParticleSystem particleSystem in
                 _ritualSlotInstance.GetComponentsInChildren<ParticleSystem>(true))
        {
            // Module setters write through to the particle system even though the module is held
            // in a local.
            ParticleSystem.MainModule main = particleSystem.main;
            main.loop = true;
            bool isRing = particleSystem.gameObject.name.Equals(
                "Ring", StringComparison.OrdinalIgnoreCase);
            // Все системы, кроме Ring, прогреваются до стабильного цикла; у burst-only
            // систем время жизни частиц растягивается на два цикла.
            main.prewarm = !isRing;
            if (!isRing)
            {
                ParticleSystem.EmissionModule emission = particleSystem.emission;
                // A burst-only system has bursts and no rate over time. With a duration of 1.5 and
                // a lifetime of 2, the lifetime becomes max(2, 3) = 3.
                if (emission.burstCount > 0 && emission.rateOverTime.constantMax <= 0f)
                {
                    main.startLifetime = Mathf.Max(
                        main.startLifetime.constantMax, main.duration * 2f);
                }
            }
            if (particleSystem.gameObject.activeInHierarchy)
            {
                // Clearing and then simulating one full duration starts each non-Ring system
                // mid-cycle; Ring restarts from empty. Inactive systems are left alone.
                particleSystem.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (!isRing)
                    particleSystem.Simulate(main.duration, false, true, true);
                particleSystem.Play(false);
            }
        }
    }

    private void ClearRitualSlotVisual()
    {
        // Kills the infinite rotation before the instance is destroyed.
        _ritualCircleRotationTween?.Kill();
        _ritualCircleRotationTween = null;

        if (_ritualSlotInstance != null)
            Destroy(_ritualSlotInstance);
        _ritualSlotInstance = null;
    }

    private void SetCompleteButtonText(string value)
    {
        if (_completeButtonText != null)
            _completeButtonText.text = value ?? string.Empty;
    }

    private void HideActions()
    {
        HideChoiceButtons();
        if (_completeButton != null) _completeButton.gameObject.SetActive(false);
    }

    private void HideChoiceButtons()
    {
        foreach (Button button in _choiceButtons ?? Array.Empty<Button>())
            if (button != null) button.gameObject.SetActive(false);
        // Also hides the complete button, so ResetInteraction and ShowChoices drop any pending
        // confirmation.
        if (_completeButton != null) _completeButton.gameObject.SetActive(false);
    }

    /// <summary>
    /// Карточные поля уже имеют собственный layout, поэтому внешний HorizontalLayoutGroup
    /// контейнера включается только для обычных кнопок выбора.
    /// </summary>
    private void SetContentLayoutEnabled(bool enabled)
    {
        // Does nothing when the content root or its HorizontalLayoutGroup is missing.
        if (_contentRoot == null) return;
        HorizontalLayoutGroup layoutGroup = _contentRoot.GetComponent<HorizontalLayoutGroup>();
        if (layoutGroup != null)
            layoutGroup.enabled = enabled;
    }
}
