using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Глобальная шина событий игры.
/// </summary>
public static class GameEvents
{
    // ═══════════════════ Events ══════════════════════════════════════════

    // ── Карты в руке ─────────────────────────────────────────────────────

    /// <summary>Клик по карте в руке.</summary>
    public static event UnityAction<Card> OnCardClickedInHand;

    /// <summary>Карта выбрана для розыгрыша.</summary>
    public static event UnityAction<Card> OnCardSelected;

    /// <summary>Выбор карты отменён.</summary>
    public static event UnityAction OnCardDeselected;

    /// <summary>Фаза набора карт завершена.</summary>
    public static event UnityAction OnCollectionPhaseEnded;

    // ── Добор карт в руку ────────────────────────────────────────────────

    /// <summary>Карта добавлена в руку.</summary>
    public static event UnityAction<Card> OnCardAddedToHand;

    /// <summary>Курсор навёлся на карту в руке.</summary>
    public static event UnityAction<Card> OnCardHoveredInHand;

    // ── Розыгрыш карт ────────────────────────────────────────────────────

    /// <summary>Карта выложена на поле из руки.</summary>
    public static event UnityAction<Card> OnCardPlaced;

    /// <summary>Размещение карты на поле завершено.</summary>
    public static event UnityAction<Card> OnCardPlacementCompleted;

    // ── Слоты ────────────────────────────────────────────────────────────

    /// <summary>Клик по слоту на поле.</summary>
    public static event UnityAction<Slot> OnSlotClicked;

    /// <summary>Курсор навёлся на слот на поле.</summary>
    public static event UnityAction<Slot> OnSlotHoverEnter;

    /// <summary>Курсор покинул слот на поле.</summary>
    public static event UnityAction<Slot> OnSlotHoverExit;

    /// <summary>Превью урона по душам показано или скрыто.</summary>
    public static event UnityAction<bool> OnSoulDamagePreviewChanged;

    // ── Существа ─────────────────────────────────────────────────────────

    /// <summary>Автоматический бой разрешён.</summary>
    public static event UnityAction OnAutoBattleResolved;

    /// <summary>Смерть существа. Второй аргумент — карта, нанёсшая смертельный урон (может быть null).</summary>
    public static event UnityAction<Card, Card> OnCardDied;

    /// <summary>Момент удара атакующей карты.</summary>
    public static event UnityAction<Card> OnCardAttackImpact;

    /// <summary>Карта получила урон.</summary>
    public static event UnityAction<Card, int> OnCardDamaged;

    // ── Души ─────────────────────────────────────────────────────────────

    /// <summary>Игроку не хватает душ для розыгрыша карты.</summary>
    public static event UnityAction OnInsufficientSouls;

    /// <summary>Игрок вытянул карту из основной колоды.</summary>
    public static event UnityAction OnPlayerDrawMain;

    /// <summary>Игрок вытянул карту из колоды Душ.</summary>
    public static event UnityAction OnPlayerDrawSoul;

    /// <summary>Карта-заклинание сыграна.</summary>
    public static event UnityAction<Card> OnSpellCast;

    /// <summary>Получатель награды получил души.</summary>
    public static event UnityAction<Damagable, int, Card> OnSoulRewardGained;

    // ── Модули ───────────────────────────────────────────────────────────

    /// <summary>Модуль хода завершил свой сегмент.</summary>
    public static event UnityAction<TurnsModule, int> OnModuleAdvanced;

    /// <summary>Подготовка хода завершена.</summary>
    public static event UnityAction OnTurnPreparationCompleted;

    /// <summary>Запрошено начало хода.</summary>
    public static event UnityAction OnTurnStartRequested;

    /// <summary>Действие хода выполнено.</summary>
    public static event UnityAction OnTurnActionCompleted;
    
    // ── Бой ──────────────────────────────────────────────────────────────

    /// <summary>Бой начался.</summary>
    public static event UnityAction OnBattleStarted;

    /// <summary>Запрошен мелиган.</summary>
    public static event UnityAction<GameObject> OnMulliganStarted;

    /// <summary>Завершён мелиган.</summary>
    public static event UnityAction OnMulliganEnded;

    /// <summary>Новый ход начался.</summary>
    public static event UnityAction OnTurnStarted;

    /// <summary>Началась подготовка хода.</summary>
    public static event UnityAction OnTurnPreparationStarted;

    /// <summary>Номер текущего хода изменился.</summary>
    public static event UnityAction<int> OnTurnChanged;

    /// <summary>Режим после боя включён или выключен.</summary>
    public static event UnityAction<bool> OnPostBattleModeChanged;

    /// <summary>
    /// Raised only through InvokeBattleStateChanged, which passes the new state.
    /// </summary>
    public static event UnityAction<BattleState> OnBattleStateChanged;

    // ── Здоровье ─────────────────────────────────────────────────────────

    /// <summary>HP или MaxHP конкретного существа изменились.</summary>
    public static event UnityAction<Damagable, int, int> OnUnitHealthChanged;

    /// <summary>Существо вылечено.</summary>
    public static event UnityAction<Damagable, int> OnUnitHealed;

    // ── Сдача ────────────────────────────────────────────────────────────

    /// <summary>Предложена сдача боя.</summary>
    public static event UnityAction OnConcedeOffered;

    /// <summary>Сдача боя отклонена.</summary>
    public static event UnityAction OnConcedeRejected;

    /// <summary>Фаза босса изменилась.</summary>
    public static event UnityAction<int> OnBossPhaseChanged;



    // ═══════════════════ Invokers ═══════════════════════════════════════

    /// <summary>Клик по карте в руке.</summary>
    public static void InvokeCardClickedInHand(Card card) => OnCardClickedInHand?.Invoke(card);

    /// <summary>Выбор карты из руки.</summary>
    public static void InvokeCardSelected(Card card) => OnCardSelected?.Invoke(card);

    /// <summary>Добавление карты в руку.</summary>
    public static void InvokeCardAddedToHand(Card card) => OnCardAddedToHand?.Invoke(card);

    /// <summary>Наведение курсора на карту в руке.</summary>
    public static void InvokeCardHoveredInHand(Card card) => OnCardHoveredInHand?.Invoke(card);

    /// <summary>Карта выложена на поле из руки.</summary>
    public static void InvokeCardPlaced(Card card) => OnCardPlaced?.Invoke(card);

    /// <summary>Размещение карты на поле завершено.</summary>
    public static void InvokeCardPlacementCompleted(Card card) => OnCardPlacementCompleted?.Invoke(card);

    /// <summary>Клик по слоту на поле.</summary>
    public static void InvokeSlotClicked(Slot slot) => OnSlotClicked?.Invoke(slot);

    /// <summary>Смерть существа. killer = карта, нанёсшая смертельный урон (может быть null).</summary>
    public static void InvokeCardDied(Card card, Card killer = null) => OnCardDied?.Invoke(card, killer);

    /// <summary>Курсор навёлся на слот.</summary>
    public static void InvokeSlotHoverEnter(Slot slot) => OnSlotHoverEnter?.Invoke(slot);

    /// <summary>Курсор покинул слот.</summary>
    public static void InvokeSlotHoverExit(Slot slot) => OnSlotHoverExit?.Invoke(slot);

    /// <summary>Мелиган: сброс руки и перетасовка.</summary>
    public static void InvokeMulliganStarted(GameObject buttonThatStartedMulligan = null) =>
        OnMulliganStarted?.Invoke(buttonThatStartedMulligan);

    /// <summary>Завершение мелигана.</summary>
    public static void InvokeMulliganEnded() => OnMulliganEnded?.Invoke();

    /// <summary>Подготовка хода завершена.</summary>
    public static void InvokeTurnPreparationCompleted() => OnTurnPreparationCompleted?.Invoke();

    /// <summary>Запрос начала хода.</summary>
    public static void InvokeTurnStartRequested() => OnTurnStartRequested?.Invoke();

    /// <summary>Действие хода выполнено.</summary>
    public static void InvokeTurnActionCompleted() => OnTurnActionCompleted?.Invoke();

    /// <summary>Бой начался.</summary>
    public static void InvokeBattleStarted() => OnBattleStarted?.Invoke();

    /// <summary>Отмена выбора карты.</summary>
    public static void InvokeCardDeselected() => OnCardDeselected?.Invoke();

    /// <summary>Фаза набора завершена.</summary>
    public static void InvokeCollectionPhaseEnded() => OnCollectionPhaseEnded?.Invoke();

    /// <summary>Новый ход начался.</summary>
    public static void InvokeTurnStarted() => OnTurnStarted?.Invoke();

    /// <summary>Началась подготовка хода.</summary>
    public static void InvokeTurnPreparationStarted() => OnTurnPreparationStarted?.Invoke();

    /// <summary>
    /// The value is forwarded as given, with no sign check or clamping.
    /// </summary>
    public static void InvokeCardDamaged(Card card, int healthDelta) { OnCardDamaged?.Invoke(card, healthDelta); }

    /// <summary>Сообщить, что не хватает душ.</summary>
    public static void InvokeInsufficientSouls() => OnInsufficientSouls?.Invoke();

    /// <summary>Игрок вытянул карту из основной колоды.</summary>
    public static void InvokePlayerDrawMain() => OnPlayerDrawMain?.Invoke();

    /// <summary>Игрок вытянул карту из колоды Душ.</summary>
    public static void InvokePlayerDrawSoul() => OnPlayerDrawSoul?.Invoke();

    /// <summary>Карта-заклинание сыграна.</summary>
    public static void InvokeSpellCast(Card spellCard) => OnSpellCast?.Invoke(spellCard);

    /// <summary>Получатель награды получил души.</summary>
    public static void InvokeSoulRewardGained(Damagable recipient, int amount, Card source)
        => OnSoulRewardGained?.Invoke(recipient, amount, source);

    /// <summary>Модуль хода завершил сегмент.</summary>
    public static void InvokeModuleAdvanced(TurnsModule module, int intensity) => OnModuleAdvanced?.Invoke(module, intensity);

    /// <summary>Номер хода изменился.</summary>
    public static void InvokeTurnChanged(int turnNumber) => OnTurnChanged?.Invoke(turnNumber);

    /// <summary>Предложение сдаться.</summary>
    public static void InvokeConcedeOffered() => OnConcedeOffered?.Invoke();

    /// <summary>Отказ от сдачи.</summary>
    public static void InvokeConcedeRejected() => OnConcedeRejected?.Invoke();

    /// <summary>Новая фаза босса.</summary>
    public static void InvokeBossPhaseChanged(int phase) => OnBossPhaseChanged?.Invoke(phase);

    /// <summary>Включение или выключение режима после боя.</summary>
    public static void InvokePostBattleModeChanged(bool isPostBattleMode) => OnPostBattleModeChanged?.Invoke(isPostBattleMode);

    /// <summary>
    /// Invokers are no-ops without subscribers; listeners run synchronously in subscription order,
    /// and an exception in one stops the ones after it.
    /// </summary>
    public static void InvokeBattleStateChanged(BattleState state) => OnBattleStateChanged?.Invoke(state);
    public static void InvokeAutoBattleResolved() => OnAutoBattleResolved?.Invoke();
    /// <summary>
    /// Arguments go current HP first, then max HP, in the same order as the event.
    /// </summary>
    public static void InvokeUnitHealthChanged(Damagable unit, int currentHealth, int maxHealth)
        => OnUnitHealthChanged?.Invoke(unit, currentHealth, maxHealth);
    public static void InvokeUnitHealed(Damagable unit, int amount) => OnUnitHealed?.Invoke(unit, amount);

    /// <summary>
    /// The camera events are declared further down; declaration order does not matter for static
    /// events.
    /// </summary>
    public static void InvokeCameraChanged(CameraManager.CameraView view) => OnCameraChanged?.Invoke(view);
    public static void InvokeCameraSwitchInput() => OnCameraSwitchInput?.Invoke();
    public static void InvokeManualCameraSwitched(CameraManager.CameraView view) =>
        OnManualCameraSwitched?.Invoke(view);
    /// <summary>
    /// True shows the preview, false hides it.
    /// </summary>
    public static void SetSoulDamagePreview(bool visible) => OnSoulDamagePreviewChanged?.Invoke(visible);

    /// <summary>Момент удара атакующей карты.</summary>
    public static void InvokeCardAttackImpact(Card attacker) => OnCardAttackImpact?.Invoke(attacker);
    public static event UnityAction<CameraManager.CameraView> OnCameraChanged;
    public static event UnityAction OnCameraSwitchInput;
    public static event UnityAction<CameraManager.CameraView> OnManualCameraSwitched;
    /// <summary>
    /// Raised only from SetTableViewActive, and only when the value actually changes.
    /// </summary>
    public static event UnityAction<bool> OnTableViewChanged;

    /// <summary>Активен ли вид на стол.</summary>
    public static bool IsTableViewActive { get; private set; }

    /// <summary>
    /// With notifyListeners false the flag still changes silently, so a later call with the same
    /// value will not notify anyone.
    /// </summary>
    public static void SetTableViewActive(bool isActive, bool notifyListeners = true)
    {
        bool changed = IsTableViewActive != isActive;
        IsTableViewActive = isActive;
        if (notifyListeners && changed)
            OnTableViewChanged?.Invoke(isActive);
    }

    /// <summary>
    /// SubsystemRegistration runs before the first scene loads, resetting the flag when domain
    /// reload is off; event subscriber lists are not reset here.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState() => IsTableViewActive = false;

}
