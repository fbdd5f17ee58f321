using System;
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Менеджер автоматического боя. Управляет порядком атак и применением тегов для всех карт на поле.
/// </summary>
public class AutoBattleManager : MonoBehaviour
{
    /// <summary>
    /// Структура для хранения отложенного заклинания (карта + целевой слот).
    /// </summary>
    private struct SpellPending
    {
        /// <summary>
        /// Карта заклинания, находящаяся в отложенном состоянии.
        /// </summary>
        public Card spellCard;

        /// <summary>
        /// Целевой слот для отложенного заклинания.
        /// </summary>
        public Slot targetSlot;
    }
    [Header("Settings"), Tooltip("Длительность перемещения карты между слотами (сек.).")]
    [SerializeField] private float _moveAnimationDuration = 0.3f;
    [Tooltip("Задержка между фазами хода (сек).")]
    [SerializeField] private float _phaseDelay = 0.25f;
    [Tooltip("Задержка перед завершением боя после смертельного урона (сек).")]
    [SerializeField] private float _endBattleDelay = 0.5f;
    [Tooltip("Длительность фазы выставления карт ботом.")]
    [SerializeField] private float _botPlacementDuration = 1.0f;
    [Header("References"), Tooltip("Damagable игрока.")]
    [SerializeField] private Damagable _playerDamagable;
    [Tooltip("Damagable врага.")]
    [SerializeField] private Damagable _botDamagable;
    [Tooltip("Менеджер ходов.")]
    [SerializeField] private TurnManager _turnManager;

    private ISlotService _slotService;
    private ITagService _tagService;
    private IAttackService _attackService;
    private IDeathService _deathService;
    private List<SpellPending> _pendingSpells = new List<SpellPending>();

    private bool _battleEnded = false;
    private bool _battleReady = true;
    private Coroutine _autoBattleRoutine;

    private void Awake()
    {
        _slotService = ServiceLocator.Get<ISlotService>();
        _tagService = ServiceLocator.Get<ITagService>();
        _attackService = ServiceLocator.Get<IAttackService>();
        _deathService = ServiceLocator.Get<IDeathService>();

        // This only logs the problem. The handler is still subscribed, and StartAutoBattle refuses
        // to run later.
        if (_slotService == null || _tagService == null || _attackService == null || _deathService == null)
        {
            Debug.LogError("AutoBattleManager: Один или несколько сервисов не зарегистрированы в ServiceLocator!");
        }

        // Subscribed in Awake and removed in OnDestroy, so the handler also runs while the
        // component is disabled.
        GameEvents.OnUnitHealthChanged += OnUnitHealthChanged;
    }

    private void OnDestroy()
    {
        if (_autoBattleRoutine != null)
        {
            StopCoroutine(_autoBattleRoutine);
        }

        _autoBattleRoutine = null;
        GameEvents.OnUnitHealthChanged -= OnUnitHealthChanged;
    }

    /// <summary>
    /// Запускает сценарий автоматического боя, если он ещё не запущен и бой разрешён.
    /// </summary>
    public void StartAutoBattle()
    {
        // Blocks a second concurrent run, a start before CompleteBattleReset, and a start after
        // the battle has ended.
        if (_autoBattleRoutine != null || !_battleReady || _battleEnded)
        {
            return;
        }

        if (_slotService == null || _tagService == null || _attackService == null || _deathService == null)
        {
            Debug.LogError("[AutoBattle] Cannot start because combat services are unavailable.", this);
            return;
        }

        _autoBattleRoutine = StartCoroutine(RunAutoBattle());
    }

    /// <summary>
    /// Добавляет заклинание в отложенное состояние для последующего применения в фазе боя.
    /// </summary>
    /// <param name="spellCard">Карта заклинания, которую нужно отложить.</param>
    /// <param name="targetSlot">Целевой слот, на который применится заклинание.</param>
    public void AddPendingSpell(Card spellCard, Slot targetSlot)
    {
        _pendingSpells.Add(new SpellPending { spellCard = spellCard, targetSlot = targetSlot });
    }

    /// <summary>
    /// Сбрасывает состояние менеджера перед инициализацией нового боя без уничтожения UI-виджета.
    /// </summary>
    public void ResetForNewBattle()
    {
        // While this is false, StartAutoBattle, OnUnitHealthChanged and CheckBattleEnd all do
        // nothing, so health changes during setup cannot end the battle.
        _battleReady = false;
        _battleEnded = false;
        if (_autoBattleRoutine != null)
        {
            StopCoroutine(_autoBattleRoutine);
        }

        _autoBattleRoutine = null;

        // Уничтожаем отложенные заклинания, оставшиеся со прошлого боя
        foreach (var entry in _pendingSpells)
        {
            if (entry.spellCard != null)
            {
                // Destroy only takes effect at the end of the frame. Deactivating first hides the
                // card right away.
                entry.spellCard.gameObject.SetActive(false);
                Destroy(entry.spellCard.gameObject);
            }
        }
        _pendingSpells.Clear();
    }

    /// <summary>
    /// Помечает инициализацию боя как завершённую и разрешает старт автобоя.
    /// </summary>
    public void CompleteBattleReset()
    {
        _battleReady = true;
    }

    /// <summary>
    /// Запускает корутину выполнения одного хода автобоя.
    /// </summary>
    /// <returns>Итератор корутины автобоя.</returns>
    private IEnumerator RunAutoBattle()
    {
        yield return AutoBattleSequence();
        // Clearing this lets StartAutoBattle run the next turn. A yield break in the sequence
        // still reaches this line, but StopCoroutine does not, so callers that stop the routine
        // clear the field themselves.
        _autoBattleRoutine = null;
    }

    /// <summary>
    /// Последовательно выполняет фазы автобоя для игрока, врага и бота.
    /// </summary>
    private IEnumerator AutoBattleSequence()
    {
        yield return new WaitForSeconds(0.5f);
        yield return ProcessPlayerTurn();
        if (_battleEnded) yield break;

        yield return ProcessEnemyTurn();
        if (_battleEnded) yield break;

        // Repositioning runs only after both sides have attacked. Deaths are then processed before
        // immortality is cleared, so immortality lasts through both attack phases.
        yield return PerformRepositionForBothSides();
        _deathService.ProcessDeaths();

        ResetAllImmortality();

        var handManager = FindAnyObjectByType<HandManager>();
        if (handManager != null) handManager.ProcessGeneratedCards();

        yield return new WaitForSeconds(_phaseDelay);
        // When a hero has died, the bot turn and the resolved event are both skipped.
        if (CheckBattleEnd()) yield break;
        
        var botManager = FindAnyObjectByType<BotManager>();
        if (botManager != null)
        {
            // The bot's own coroutine is awaited first, then a fixed placement pause follows.
            yield return botManager.PerformBotTurnCoroutine();
            yield return new WaitForSeconds(_botPlacementDuration);
        }
        else
        {
            Debug.LogWarning("BotManager не найден, пропускаем ход бота.");
        }

        // Raised only when the full sequence completes, not when the battle ends partway through.
        GameEvents.InvokeAutoBattleResolved();
    }

    /// <summary>
    /// Обрабатывает ход игрока, включая применение отложенных заклинаний и атаки своих существ.
    /// </summary>
    private IEnumerator ProcessPlayerTurn()
    {
        return ProcessTurnForSide(BattleManager.Type.Player);
    }

    /// <summary>
    /// Обрабатывает ход врага, включая применение отложенных заклинаний и атаки своих существ.
    /// </summary>
    private IEnumerator ProcessEnemyTurn()
    {
        return ProcessTurnForSide(BattleManager.Type.Enemy);
    }

    /// <summary>
    /// Each living card on this side acts at most once per call. After every card the list is
    /// fetched and sorted again and the scan restarts at index 0, because deaths and moves can
    /// change the order. processedCards stops a card from acting twice. Skipped cards (null, dead,
    /// or without a slot) are not recorded, so every pass skips them again.
    /// </summary>
    private IEnumerator ProcessTurnForSide(BattleManager.Type side)
    {
        // ---------- ЭТАП 1: Отложенные заклинания боевого слота ----------
        if (HasPendingSpellsForSide(side))
        {
            yield return ExecutePendingSpellsForSide(side);
            yield return new WaitForSeconds(_phaseDelay);
        }

        // ---------- ЭТАП 2: Обычные атаки существ ----------
        HashSet<Card> processedCards = new HashSet<Card>();
        var cards = _slotService.GetCardsOnSideSlots(side);

        // Определяем номера линий атаки: для игрока третья (3), для врага вторая (2)
        int frontLine = (side == BattleManager.Type.Player) ? 3 : 2;
        // Номера заднего ряда: для игрока 4, для врага 1
        int backLine = (side == BattleManager.Type.Player) ? 4 : 1;
                
        // Сортировка карт по порядку обработки
        SortCards(cards, frontLine, backLine);
        
        int index = 0;
        while (index < cards.Count && !_battleEnded)
        {
            Card card = cards[index];

            // Проверка на null и существование Damagable
            if (card == null || card.Damagable == null)
            {
                index++;
                continue;
            }

            // Пропускаем мёртвые карты, если не в режиме отложенной смерти
            if (card.Damagable.CurrentHealth <= 0 && !card.HasDelayedDeath)
            {
                index++;
                continue;
            }

            if (processedCards.Contains(card))
            {
                index++;
                continue;
            }

            Slot slot = _slotService.GetSlotOfCard(card);
            if (slot == null)
            {
                index++;
                continue;
            }

            // --- ОnStart ---
            if (HasTagForTrigger(card, TagTrigger.OnTurnStart))
            {
                yield return _tagService.ProcessTagsForCard(card, TagTrigger.OnTurnStart, null, null);
                yield return new WaitForSeconds(_phaseDelay);
            }

            // --- Проверка смерти ДО атаки ---
            yield return ProcessDeathsForSide(side);

            // Проверяем, жива ли карта и не пропущена ли она (ПРЯМАЯ ПРОВЕРКА)
            if (card.Data.Type == CardType.Creature &&
                (card.Damagable.CurrentHealth > 0 || card.HasDelayedDeath) &&
                !_battleEnded)
            {
                yield return _attackService.PerformAttackForCard(card, slot);
                yield return new WaitForSeconds(_phaseDelay);
            }

            // --- Проверка смерти ПОСЛЕ атаки ---
            yield return ProcessDeathsForSide(side);

            // --- OnEnd теги ---
            bool hasOnEndTag = HasTagForTrigger(card, TagTrigger.OnTurnEnd);
            if ((card.Damagable.CurrentHealth > 0 || card.HasDelayedDeath) && !_battleEnded && hasOnEndTag)
            {
                yield return _tagService.ProcessTagsForCard(card, TagTrigger.OnTurnEnd, null, null);
                yield return new WaitForSeconds(_phaseDelay);
            }

            // --- Проверка отложенной смерти (если HP ещё <= 0) ---
            if (card.HasDelayedDeath && card.Damagable.CurrentHealth <= 0)
            {
                _deathService.ProcessDelayedDeathForCard(card);

                yield return new WaitForSeconds(_phaseDelay);
            }

            // --- Финальная проверка смерти ---
            yield return ProcessDeathsForSide(side);

            processedCards.Add(card);

            // Пересортируем карты, так как очереди могли измениться из-за смертей
            cards = _slotService.GetCardsOnSideSlots(side);
            SortCards(cards, frontLine, backLine);
            // Restarting at 0 means each card costs a full rescan. With n cards that is up to n
            // passes, which is acceptable for a board-sized list.
            index = 0;
        }
    }    

    private IEnumerator ProcessDeathsForSide(BattleManager.Type side)
    {
        _deathService.ProcessDeaths();
        yield return new WaitForSeconds(0.1f); // небольшая задержка для анимации смерти
    }

    /// <summary>
    /// Сортирует карты для обработки: сначала по столбцу, затем передняя линия, затем задняя.
    /// </summary>
    /// <param name="cards">Список карт для сортировки.</param>
    /// <param name="frontLine">Номер линии боя (передней очереди).</param>
    /// <param name="backLine">Номер запасной линии (задней очереди).</param>
    private void SortCards(List<Card> cards, int frontLine, int backLine)
    {
        cards.Sort((a, b) =>
        {
            Slot slotA = _slotService.GetSlotOfCard(a);
            Slot slotB = _slotService.GetSlotOfCard(b);
            if (slotA == null && slotB == null) return 0;
            if (slotA == null) return -1;
            if (slotB == null) return 1;

            int colA = _slotService.GetColumnNumber(slotA);
            int colB = _slotService.GetColumnNumber(slotB);
            if (colA != colB) return colA.CompareTo(colB);

            int lineA = _slotService.GetLineNumber(slotA);
            int lineB = _slotService.GetLineNumber(slotB);
            // Приоритет: боевая линия (frontLine) > резерв (backLine) > остальное
            int priorityA = (lineA == frontLine) ? 0 : (lineA == backLine) ? 1 : 2;
            int priorityB = (lineB == frontLine) ? 0 : (lineB == backLine) ? 1 : 2;
            return priorityA.CompareTo(priorityB);
        });
    }    

    /// <summary>
    /// Обработчик события изменения здоровья юнита. Проверяет, не закончился ли бой.
    /// </summary>
    private void OnUnitHealthChanged(Damagable unit, int currentHealth, int maxHealth)
    {
        // Any unit's health change checks the heroes again, so the battle can end in the middle of
        // a turn. The turn loops then stop through _battleEnded.
        if (!_battleReady || _battleEnded)
        {
            return;
        }

        CheckBattleEnd();
    }

    /// <summary>
    /// Проверяет условия окончания боя (смерть игрока или бота).
    /// </summary>
    /// <returns>True, если бой завершён, иначе false.</returns>
    private bool CheckBattleEnd()
    {
        if (!_battleReady)
        {
            return false;
        }

        // Keeps returning true after the end without starting EndBattleAfterDelay again.
        if (_battleEnded)
        {
            return true;
        }

        bool playerDead = _playerDamagable != null && _playerDamagable.CurrentHealth <= 0;
        bool botDead = _botDamagable != null && _botDamagable.CurrentHealth <= 0;

        // If both heroes are at zero at once, botDead is true and the battle counts as won.
        if (playerDead || botDead)
        {
            _battleEnded = true;
            _turnManager.StopTurns();
            StartCoroutine(EndBattleAfterDelay(botDead));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Завершает бой после задержки, вызывая событие победы или поражения.
    /// </summary>
    /// <param name="botDead">True, если бот уничтожен (победа игрока).</param>
    /// <returns>Итератор корутины завершения боя.</returns>
    private IEnumerator EndBattleAfterDelay(bool botDead)
    {
        yield return new WaitForSeconds(_endBattleDelay);
        if (botDead)
            MapEvents.InvokeBattleWon();
        else
            MapEvents.InvokeBattleLost();
    }

    /// <summary>
    /// Выполняет переборку карт на заднем ряду в передний ряд для обеих сторон (игрок и враг).
    /// </summary>
    private IEnumerator PerformRepositionForBothSides()
    {
        // Both checks run before any move. The phase delay is only paid for a side that has
        // back-line candidates.
        bool playerHasCards = HasCardsForReposition(BattleManager.Type.Player);
        bool enemyHasCards = HasCardsForReposition(BattleManager.Type.Enemy);

        if (playerHasCards)
        {
            yield return PerformRepositionForSide(BattleManager.Type.Player);
            yield return new WaitForSeconds(_phaseDelay);
        }

        if (enemyHasCards)
        {
            yield return PerformRepositionForSide(BattleManager.Type.Enemy);
            yield return new WaitForSeconds(_phaseDelay);
        }
    }

    /// <summary>
    /// Снимает неуязвимость со всех существ на поле (сбрасывает флаги).
    /// </summary>
    private void ResetAllImmortality()
    {
        var slotsMap = _slotService.GetSlotsMap();
        // Covers every slot on both sides.
        foreach (var cell in slotsMap.Map)
        {
            Slot slot = cell.SlotInCell;
            if (slot.IsOccupied && slot.CurrentCard != null)
            {
                CardDamagable cd = slot.CurrentCard.Damagable;
                if (cd is not null)
                    cd.SetImmortality(false);
            }
        }
    }

    /// <summary>
    /// Переносит карты с заднего ряда (линия 4 для игрока, линия 1 для врага) в передний ряд (линия 3 для игрока,
    /// линия 2 для врага), если в переднем слоте нет существ.
    /// </summary>
    /// <param name="side">Сторона, для которой выполняется перенос.</param>
    /// <returns>Итератор корутины переноса карт.</returns>
    private IEnumerator PerformRepositionForSide(BattleManager.Type side)
    {
        // Линии: игрок – 4 (задний) → 3 (передний), бот – 1 (задний) → 2 (передний)
        var slotsMap = _slotService.GetSlotsMap();
        foreach (var cell in slotsMap.Map)
        {
            Slot backSlot = cell.SlotInCell;
            if (backSlot.TypeOfSlot != side) continue;
            if (!backSlot.IsOccupied) continue;

            Card card = backSlot.CurrentCard;
            if (card == null) continue;
            if (card.Data.Type == CardType.Spell || card.Data.Type == CardType.Landscape) continue;
            if (card.HasTag("SwapPosition")) continue;

            int line = _slotService.GetLineNumber(backSlot);
            int backLine = (side == BattleManager.Type.Player) ? 4 : 1;
            if (line != backLine) continue;

            int col = _slotService.GetColumnNumber(backSlot);
            int frontLine = (side == BattleManager.Type.Player) ? 3 : 2;
            Slot frontSlot = _slotService.FindSlotByCoordinates(col, frontLine);
            // Any occupant of the front slot blocks the move, not only a creature. The lookup uses
            // only the column and line number.
            if (frontSlot == null || frontSlot.IsOccupied) continue;

            // The slot data changes only after the tween has finished. While the card is moving,
            // it is still recorded in its back slot.
            Tween moveTween = card.AnimateToSlot(frontSlot, _moveAnimationDuration);
            if (moveTween != null)
                yield return moveTween.WaitForCompletion();

            backSlot.Clear();
            frontSlot.Occupy(card);
        }
    }

    /// <summary>
    /// Проверяет, есть ли на задней линии подходящие для переноса карты (без заклинаний, ландшафтов и тегов SwapPosition).
    /// </summary>
    /// <param name="side">Сторона, для которой выполняется проверка.</param>
    /// <returns>True, если есть карты, которые нужно перенести, иначе false.</returns>
    private bool HasCardsForReposition(BattleManager.Type side)
    {
        // The filters here must match PerformRepositionForSide. This check does not look at the
        // front slot, so it can return true when nothing will actually move.
        var slotsMap = _slotService.GetSlotsMap();
        foreach (var cell in slotsMap.Map)
        {
            Slot backSlot = cell.SlotInCell;
            if (backSlot.TypeOfSlot != side) continue;
            if (!backSlot.IsOccupied) continue;

            Card card = backSlot.CurrentCard;
            if (card == null) continue;
            if (card.Data.Type == CardType.Spell || card.Data.Type == CardType.Landscape) continue;
            if (card.HasTag("SwapPosition")) continue;

            int line = _slotService.GetLineNumber(backSlot);
            int backLine = (side == BattleManager.Type.Player) ? 4 : 1;
            if (line != backLine) continue;

            return true;
        }
        return false;
    }

    /// <summary>
    /// Проверяет, есть ли на ожидании заклинания, предназначенные для указанной стороны.
    /// </summary>
    /// <param name="side">Сторона, для которой выполняется проверка.</param>
    /// <returns>True, если есть отложенные заклинания для данной стороны, иначе false.</returns>
    private bool HasPendingSpellsForSide(BattleManager.Type side)
    {
        foreach (var entry in _pendingSpells)
        {
            if (entry.spellCard == null) continue;
            if (entry.spellCard.TypeOfCard == side) return true;
        }
        return false;
    }

    /// <summary>
    /// Выполняет все отложенные заклинания для указанной стороны, сортировку по столбцу и линии.
    /// </summary>
    /// <param name="side">Сторона, для которой выполняется применение отложенных заклинаний.</param>
    /// <returns>Итератор корутины применения отложенных заклинаний.</returns>
    private IEnumerator ExecutePendingSpellsForSide(BattleManager.Type side)
    {
        // Собираем все отложенные заклинания нужной стороны
        List<SpellPending> sideSpells = new List<SpellPending>();
        foreach (var entry in _pendingSpells)
        {
            if (entry.spellCard == null) continue;
            if (entry.spellCard.TypeOfCard == side)
                sideSpells.Add(entry);
        }

        if (sideSpells.Count == 0) yield break;

        // Сортируем по столбцу (A→D) и по линии в зависимости от стороны
        sideSpells.Sort((a, b) =>
        {
            int colA = _slotService.GetColumnNumber(a.targetSlot);
            int colB = _slotService.GetColumnNumber(b.targetSlot);
            if (colA != colB) return colA.CompareTo(colB);

            int lineA = _slotService.GetLineNumber(a.targetSlot);
            int lineB = _slotService.GetLineNumber(b.targetSlot);
            // Игрок: линия с меньшим номером → раньше
            // Бот: линия с большим номером → раньше
            return (side == BattleManager.Type.Player) ? lineA.CompareTo(lineB) : lineB.CompareTo(lineA);
        });

        // Сохраняем карты для удаления после обработки (чтобы не менять коллекцию во время итерации)
        List<SpellPending> toRemove = new List<SpellPending>();
        foreach (var pending in sideSpells)
        {
            // Entries with a null target slot are skipped without being removed, so they stay
            // pending until ResetForNewBattle.
            if (pending.spellCard == null || pending.targetSlot == null) continue;
            Card target = pending.targetSlot.CurrentCard;
            // A spell whose target slot is empty or whose target is dead is discarded rather than
            // kept for later.
            if (target == null || target.Damagable.CurrentHealth <= 0)
            {
                Debug.Log($"Цель для заклинания {pending.spellCard.Data.Data.cardName} мертва, пропускаем.");
                // Отбрасываем карту заклинания
                TryDiscardPlayerCard(pending.spellCard);
                Destroy(pending.spellCard.gameObject);
                toRemove.Add(pending);
                continue;
            }

            // Проверяем spellTargetType
            SpellTargetType spellTarget = pending.spellCard.Data.Data.spellTargetType;
            bool targetMatches;
            // A target with no side (None) accepts Any or EnemyOnly spells, never PlayerOnly.
            if (target.TypeOfCard == BattleManager.Type.None)
            {
                // Ландшафт – только Any или EnemyOnly
                targetMatches = (spellTarget == SpellTargetType.Any || spellTarget == SpellTargetType.EnemyOnly);
            }
            else
            {
                switch (spellTarget)
                {
                    case SpellTargetType.Any:
                        targetMatches = true;
                        break;
                    case SpellTargetType.PlayerOnly:
                        targetMatches = target.TypeOfCard == BattleManager.Type.Player;
                        break;
                    case SpellTargetType.EnemyOnly:
                        targetMatches = target.TypeOfCard == BattleManager.Type.Enemy;
                        break;
                    default:
                        targetMatches = false;
                        break;
                }
            }
            if (!targetMatches)
            {
                Debug.Log($"Цель {target.name} не подходит для заклинания {pending.spellCard.Data.Data.cardName} (spellTarget={spellTarget})");
                // Отбрасываем карту заклинания
                TryDiscardPlayerCard(pending.spellCard);
                Destroy(pending.spellCard.gameObject);
                toRemove.Add(pending);
                continue;
            }

            // Применяем теги заклинания к цели
            GameEvents.InvokeSpellCast(pending.spellCard);
            yield return _tagService.ProcessTagsForCard(pending.spellCard, TagTrigger.OnSpellCast, target, pending.spellCard);
            Debug.Log($"Заклинание {pending.spellCard.Data.Data.cardName} применено на {target.name}.");
            yield return new WaitForSeconds(0.2f);

            // Отбрасываем карту
            TryDiscardPlayerCard(pending.spellCard);

            // Уничтожаем объект карты в мире
            Destroy(pending.spellCard.gameObject);
            toRemove.Add(pending);
        }

        // Удаляем из отложенных
        foreach (var item in toRemove)
            _pendingSpells.Remove(item);
    }    

    /// <summary>
    /// Looked up on every call. If there is no DiscardPileManager, the caller still destroys the
    /// card.
    /// </summary>
    private static void TryDiscardPlayerCard(Card card)
    {
        var discardManager = FindAnyObjectByType<DiscardPileManager>();
        if (discardManager != null)
            discardManager.TryAddPlayerCardToDiscard(card);
    }

    /// <summary>
    /// Проверяет наличие тега с заданным триггером у карты.
    /// </summary>
    /// <param name="card">Карта, у которой проверяется наличие тега.</param>
    /// <param name="trigger">Тип триггера, который нужно найти.</param>
    /// <returns>True, если тег с указанным триггером или триггером AlwaysExecute присутствует, иначе false.</returns>
    private bool HasTagForTrigger(Card card, TagTrigger trigger)
    {
        if (card == null || card.TagBindings == null) return false;
        foreach (var binding in card.TagBindings)
        {
            // AlwaysExecute bindings match every trigger, so such a card goes through both the
            // start and end tag steps.
            if (binding.trigger == trigger || binding.trigger == TagTrigger.AlwaysExecute)
                return true;
        }
        return false;
    }
}
