/*
 * Resolves one creature card's attack as a coroutine. It screens the attacker, lets its tags
 * cancel the attack, then picks one of three modes: a sweep over every non-allied card in the
 * attacker's column, a piercing strike that spends damage from the nearest card outward, or
 * repeated single hits aimed by FindTarget. Each hit plays a DOTween lunge before
 * Damagable.TakeDamage runs, and the tag service runs OnKill after lethal hits and OnAttack once
 * damage has landed. Rows come from the slot service: 3 and 4 are the player's front and back
 * lines, 2 and 1 the enemy's.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

public class AttackService : IAttackService
{
    /// <summary>
    /// Supplies row and column numbers and slot lookups by coordinates; every targeting rule in
    /// this class depends on its numbering.
    /// </summary>
    private readonly ISlotService _slotService;
    /// <summary>
    /// The two hero health pools. They are hit directly only when a front-line attacker finds no
    /// card to strike in its column.
    /// </summary>
    private readonly Damagable _playerDamagable;
    private readonly Damagable _botDamagable;
    /// <summary>
    /// Pause in seconds between consecutive hits, waited with WaitForSeconds, so it follows scaled
    /// game time.
    /// </summary>
    private readonly float _delayBetweenAttacks;
    /// <summary>
    /// Length of each leg of AttackAnimation; one full lunge-and-return takes twice this value.
    /// </summary>
    private readonly float _attackAnimationDuration;

    /// <summary>
    /// Runs OnKill and OnAttack tag processing; those calls are yielded, so their coroutines finish
    /// before the attack continues.
    /// </summary>
    private readonly ITagService _tagService;
    public Damagable GetPlayerDamagable() => _playerDamagable;
    public Damagable GetBotDamagable() => _botDamagable;

    public AttackService(
        ISlotService slotService,
        Damagable playerDamagable,
        Damagable botDamagable,
        float delayBetweenAttacks,
        float attackAnimationDuration,
        ITagService tagService)
    {
        _slotService = slotService;
        _playerDamagable = playerDamagable;
        _botDamagable = botDamagable;
        _delayBetweenAttacks = delayBetweenAttacks;
        _attackAnimationDuration = attackAnimationDuration;
        _tagService = tagService;
    }

    /// <summary>
    /// Must run as a coroutine, either yielded or started with StartCoroutine. Non-creatures, cards
    /// without a Damagable, and dead cards end it at once without any tag processing.
    /// </summary>
    public IEnumerator PerformAttackForCard(Card attacker, Slot attackerSlot)
    {
        if (attacker == null || attacker.Data.Type != CardType.Creature)
            yield break;

        if (attacker.Damagable == null)
            yield break;

        // A card at zero health may still attack when HasDelayedDeath is set.
        if (attacker.Damagable.CurrentHealth <= 0 && !attacker.HasDelayedDeath)
            yield break;

        // Action tags may cancel an attack before targeting resolves; it is not registered as completed.
        bool canAttack = true;
        // Damage is read before the OnBeforeAttack hooks run, so a change they make to Data.Damage
        // does not affect this attack.
        int initialDamage = attacker.Data.Damage;

        // The first binding whose OnBeforeAttack returns false stops the loop, and later bindings'
        // hooks never run.
        foreach (var binding in attacker.TagBindings)
        {
            if (!binding.tag.OnBeforeAttack(attacker, binding.ResolveValue(attacker)))
            {
                canAttack = false;
                break;
            }
        }

        if (!canAttack)
        {
            Debug.Log($"{attacker.name} атака отменена.");
            yield break;
        }

        // The column sweep outranks piercing, and both replace the single-target path below, so
        // only one mode runs per attack.
        bool attackAllInColumn = attacker.HasTag("AttackAllAvailableCardsInfront");
        bool hasPierce = attacker.HasTag("Piercing");
        int multipleAttacksCount = GetMultipleAttacksCount(attacker);
        // Clamped to at least 1. For example, no MultipleAttacks tag gives 0, which becomes a
        // single attack; a resolved value of 3 gives three.
        int attackCount = Mathf.Max(1, multipleAttacksCount);

        // Обработка AttackAllAvailableCardsInfront - приоритет выше чем Piercing
        if (attackAllInColumn)
        {
            yield return PerformAttackAllInColumn(attacker, attackerSlot, initialDamage);
            yield break;
        }

        // Обработка Piercing и множественных атак
        if (hasPierce)
        {
            // Each pass rebuilds its target list. Only the last pass may register OnAttack, and
            // only if that pass itself dealt damage.
            for (int i = 0; i < attackCount; i++)
                yield return PerformPiercingAttack(attacker, attackerSlot, initialDamage, i == attackCount - 1);
            yield break;
        }

        // Обычная атака одиночной карты
        Damagable attackTarget = null;
        bool hasAttacked = false;

        for (int i = 0; i < attackCount; i++)
        {
            // A living target is hit again on the next iteration. A null or dead one triggers a
            // fresh FindTarget, and a null result ends the hits early. With attackCount 3 and a
            // kill on the first hit, the second hit retargets.
            if (attackTarget == null || attackTarget.CurrentHealth <= 0)
            {
                attackTarget = FindTarget(attacker, attackerSlot);
                if (attackTarget == null)
                    break;
            }

            // The lunge finishes before damage is applied, so the impact event fires before health
            // drops.
            yield return AttackAnimation(attacker, attackTarget);

            attackTarget.TakeDamage(initialDamage, attacker);

            Debug.Log($"{attacker.name} атакует {attackTarget.name} на {initialDamage} урона.");

            hasAttacked = true;

            if (attackTarget.CurrentHealth <= 0)
            {
                // OnKill runs only when the dead target's GameObject has a Card component.
                if (attackTarget.GetComponent<Card>() != null)
                    yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnKill);

                // Clearing the reference forces the next iteration to look up a new target.
                attackTarget = null;
            }

            // The final hit has no trailing delay.
            if (i < attackCount - 1)
                yield return new WaitForSeconds(_delayBetweenAttacks);
        }

        // OnAttack runs once after all hits, and not at all when the first FindTarget returned
        // null.
        if (hasAttacked)
            yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnAttack);
    }

    /// <summary>
    /// Returns the Damagable to hit, or null. Targeting depends only on the attacker's row and
    /// column and on the cards in that column. Back-row attackers never reach a hero; front-row
    /// attackers fall through to the enemy hero when the column is empty.
    /// </summary>
    public Damagable FindTarget(Card attacker, Slot attackerSlot)
    {
        bool isPlayerCreature = attackerSlot.TypeOfSlot == BattleManager.Type.Player;
        BattleManager.Type enemyType = isPlayerCreature ? BattleManager.Type.Enemy : BattleManager.Type.Player;
        // Enemy rows as seen from the attacker's side: a player creature faces row 2 in front and
        // row 1 behind, and an enemy creature faces rows 3 and 4.
        int frontRow = isPlayerCreature ? 2 : 3;
        int backRow = isPlayerCreature ? 1 : 4;

        int currentRow = _slotService.GetLineNumber(attackerSlot);
        int column = _slotService.GetColumnNumber(attackerSlot);

        // An attacker in any row other than its own side's front or back row matches neither flag
        // and gets null at the end.
        bool isFrontRowAttacker = isPlayerCreature
            ? currentRow == 3
            : currentRow == 2;

        bool isBackRowAttacker = isPlayerCreature
            ? currentRow == 4
            : currentRow == 1;

        // === Атакующий в ЗАДНЕМ ряду ===
        if (isBackRowAttacker)
        {
            // The attacker's own front row. A neutral (Type.None) card there sits in front of a
            // back-row attacker and takes the hit; the slot's side is not checked.
            int otherRow = isPlayerCreature ? 3 : 2;

            // Проверка: нейтральная карта в своём ПЕРЕДНЕМ ряду этой же колонки
            Slot backRowBlockerSlot = _slotService.FindSlotByCoordinates(column, otherRow);
            if (backRowBlockerSlot != null && backRowBlockerSlot.IsOccupied)
            {
                Card backRowBlocker = backRowBlockerSlot.CurrentCard;
                if (backRowBlocker != null && backRowBlocker.TypeOfCard == BattleManager.Type.None)
                {
                    return backRowBlocker.Damagable;
                }
            }
        }

        // An enemy front-row card tagged BlockLane is hit before the enemy back row is checked.
        if (isBackRowAttacker)
        {
            // Проверка: враг в ПЕРЕДНЕМ ряду этой же колонки с тегом BlockLane
            Slot frontRowBlockerSlot = _slotService.FindSlotByCoordinates(column, frontRow);
            if (frontRowBlockerSlot != null && frontRowBlockerSlot.IsOccupied)
            {
                Card blocker = frontRowBlockerSlot.CurrentCard;
                if (blocker != null &&
                    frontRowBlockerSlot.TypeOfSlot == enemyType &&
                    blocker.HasTag("BlockLane"))
                {
                    // Если есть блокирующая карта - атакуем только её
                    return blocker.Damagable;
                }
            }
            // Если нет блокирующей карты - ищем цели в этой колонке, сначала в ЗАДНЕМ, потом в ПЕРЕДНЕМ
            Slot targetSlot = _slotService.FindSlotByCoordinates(column, backRow);
            if (targetSlot != null && targetSlot.IsOccupied && targetSlot.TypeOfSlot == enemyType)
            {
                Card targetCard = targetSlot.CurrentCard;
                // The slot must be on the enemy side and the card must be an enemy or neutral. A
                // card of any other type in that slot is passed over.
                if (targetCard != null && (targetCard.TypeOfCard == enemyType || targetCard.TypeOfCard == BattleManager.Type.None))
                {
                    return targetCard.Damagable;
                }
            }
            targetSlot = _slotService.FindSlotByCoordinates(column, frontRow); 
            if (targetSlot != null && targetSlot.IsOccupied && targetSlot.TypeOfSlot == enemyType)
            {
                Card targetCard = targetSlot.CurrentCard;
                if (targetCard != null && (targetCard.TypeOfCard == enemyType || targetCard.TypeOfCard == BattleManager.Type.None))
                {
                    return targetCard.Damagable;
                }
            }
            return null;
        }

        // A front-row attacker hits the enemy front row, then the enemy back row. Only when both
        // are empty or ineligible does it strike the opposing hero.
        if (isFrontRowAttacker)
        {
            // Проверка ПЕРЕДНЕГО ряда (для атак вниз/вверх в той же колонке)
            Slot frontRowSlot = _slotService.FindSlotByCoordinates(column, frontRow);
            if (frontRowSlot != null && frontRowSlot.IsOccupied && frontRowSlot.TypeOfSlot == enemyType)
            {
                Card targetCard = frontRowSlot.CurrentCard;
                if (targetCard != null && (targetCard.TypeOfCard == enemyType || targetCard.TypeOfCard == BattleManager.Type.None))
                {
                    return targetCard.Damagable;
                }
            }

            // Проверка ЗАДНЕГО ряда
            Slot backRowSlot = _slotService.FindSlotByCoordinates(column, backRow);
            if (backRowSlot != null && backRowSlot.IsOccupied && backRowSlot.TypeOfSlot == enemyType)
            {
                Card targetCard = backRowSlot.CurrentCard;
                if (targetCard != null && (targetCard.TypeOfCard == enemyType || targetCard.TypeOfCard == BattleManager.Type.None))
                {
                    return targetCard.Damagable;
                }
            }

            // Прямая атака в лицо (если все линии пусты)
            return isPlayerCreature ? _botDamagable : _playerDamagable;
        }

        // Reached only by attackers outside their side's two rows.
        return null;
    }

    /// <summary>
    /// Uses the first MultipleAttacksTagSO binding found. A positive per-card value wins, otherwise
    /// the asset's AttacksCount is used. Returns 0 when no such tag is bound, which callers clamp
    /// to 1.
    /// </summary>
    private int GetMultipleAttacksCount(Card attacker)
    {
        foreach (var binding in attacker.TagBindings)
        {
            // Проверяем что тег — множественные атаки
            if (binding.tag is MultipleAttacksTagSO multiTag)
            {
                // Если cardValues назначено — берём значение из binding
                int resolved = binding.ResolveValue(attacker);
                // Если binding вернул 0 — значит cardValues не заполнено, берём из SO
                return resolved > 0 ? resolved : multiTag.AttacksCount;
            }
        }
        return 0;
    }

    /// <summary>
    /// Получает список всех целей в колонке, исключая союзные карты (симметрично обычной атаке).
    /// </summary>
    private List<Card> GetTargetsInColumn(Card attacker, Slot attackerSlot)
    {
        // A column of -1 means the slot could not be placed on the grid, so no targets are
        // returned.
        int column = _slotService.GetColumnNumber(attackerSlot);
        if (column == -1)
            return new List<Card>();

        BattleManager.Type attackerType = attackerSlot.TypeOfSlot;
        List<Card> targets = new List<Card>();

        // Проверяем все строки в колонке (1-4)
        for (int row = 1; row <= 4; row++)
        {
            // Rows are visited 1 to 4, so the list is in row order. The piercing mode re-sorts it
            // by distance.
            Slot slot = _slotService.FindSlotByCoordinates(column, row);
            if (slot == null || !slot.IsOccupied)
                continue;

            Card card = slot.CurrentCard;
            if (card == null)
                continue;

            // Симметрия с обычной атакой: не атакуем союзных
            if (card.TypeOfCard == attackerType && slot.TypeOfSlot == attackerType)
                continue;

            targets.Add(card);
        }

        return targets;
    }

    /// <summary>
    /// Выполняет атаку по всем доступным целям в колонке.
    /// </summary>
    private IEnumerator PerformAttackAllInColumn(Card attacker, Slot attackerSlot, int damage)
    {
        // The list is taken once and reused by every pass. Cards that die are skipped by health
        // check rather than removed.
        List<Card> targets = GetTargetsInColumn(attacker, attackerSlot);
        bool anyDamageDealt = false;
        
        // Если на линии нет карт — атака идёт в лицо
        if (targets.Count == 0)
        {
            int currentRow = _slotService.GetLineNumber(attackerSlot);
            bool isPlayerCreature = attackerSlot.TypeOfSlot == BattleManager.Type.Player;

            // На передней линии бьём в лицо
            bool isFrontLine = isPlayerCreature ? currentRow == 3 : currentRow == 2;
            if (isFrontLine)
            {
                Damagable directTarget = isPlayerCreature ? _botDamagable : _playerDamagable;
                if (directTarget != null && directTarget.CurrentHealth > 0)
                {
                    yield return AttackAnimation(attacker, directTarget);
                    directTarget.TakeDamage(damage, attacker);
                    anyDamageDealt = true;
                }
            }

            // Вызвываем регистрацию атаки лишь если была проделана прямая атака в лицо
            if (anyDamageDealt)
            {
                yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnAttack);
            }
            yield break;
        }
        
        // Обработка множественных атак (каждый раз атакуем ВСЕ цели)
        int multipleAttacksCount = GetMultipleAttacksCount(attacker);
        int attackCount = Mathf.Max(1, multipleAttacksCount);
        
        // Every pass hits every living target. With 2 targets and an attackCount of 2 that is 4
        // hits, each followed by a delay, plus one extra delay between the passes.
        for (int attackIndex = 0; attackIndex < attackCount; attackIndex++)
        {
            // Атакуем ВСЕ цели в колонке
            foreach (var target in targets)
            {
                if (target == null || target.Damagable == null || target.Damagable.CurrentHealth <= 0)
                    continue;

                yield return AttackAnimation(attacker, target.Damagable);
                target.Damagable.TakeDamage(damage, attacker);
                anyDamageDealt = true;

                // Проверяем, была ли убита цель.
                if (target.Damagable.CurrentHealth <= 0)
                {
                    // Every entry here is a Card, so each lethal hit triggers OnKill.
                    yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnKill);
                }

                yield return new WaitForSeconds(_delayBetweenAttacks);
            }

            // Если есть ещё атаки - ждём между ними
            if (attackIndex < attackCount - 1)
            {
                yield return new WaitForSeconds(_delayBetweenAttacks);
            }
        }

        // Регистрируем атаку лишь если оная существовала
        if (anyDamageDealt)
        {
            yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnAttack);
        }
    }

    /// <summary>
    /// Выполняет пронзающую атаку.
    /// </summary>
    private IEnumerator PerformPiercingAttack(Card attacker, Slot attackerSlot, int damage, bool registerAttack = true)
    {
        // One piercing strike: the damage budget is spent on column targets in order of row
        // distance from the attacker. Anything left reaches the hero only when the column had no
        // targets at all.
        List<Card> targets = GetTargetsInColumn(attacker, attackerSlot);
        int attackerLine = _slotService.GetLineNumber(attackerSlot);

        // Ближайшие к атакующему цели получают урон первыми
        targets.Sort((first, second) =>
        {
            Slot firstSlot = _slotService.GetSlotOfCard(first);
            Slot secondSlot = _slotService.GetSlotOfCard(second);
            int firstLine = firstSlot != null ? _slotService.GetLineNumber(firstSlot) : 999;
            int secondLine = secondSlot != null ? _slotService.GetLineNumber(secondSlot) : 999;
            int firstDistance = Mathf.Abs(firstLine - attackerLine);
            int secondDistance = Mathf.Abs(secondLine - attackerLine);
            return firstDistance.CompareTo(secondDistance);
        });

        int remainingDamage = damage;
        bool anyDamageDealt = false;

        foreach (var target in targets)
        {
            if (remainingDamage <= 0)
                break;

            if (target == null || target.Damagable == null || target.Damagable.CurrentHealth <= 0)
                continue;

            // Each target absorbs at most its current health. With 5 damage and targets at 3 and 4
            // health, the first takes 3 and dies, and the second takes the remaining 2 and is left
            // at 2.
            int damageToDeal = Mathf.Min(remainingDamage, target.Damagable.CurrentHealth);
            yield return AttackAnimation(attacker, target.Damagable);
            target.Damagable.TakeDamage(damageToDeal, attacker);
            anyDamageDealt = true;

            if (target.Damagable.CurrentHealth <= 0)
            {
                yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnKill);
            }

            remainingDamage -= damageToDeal;
            yield return new WaitForSeconds(_delayBetweenAttacks);
        }

        // Если на линии нет карт — оставшийся урон идёт в лицо
        if (remainingDamage > 0 && targets.Count == 0)
        {
            bool isPlayerCreature = attackerSlot.TypeOfSlot == BattleManager.Type.Player;
            bool isFrontLine = isPlayerCreature ? attackerLine == 3 : attackerLine == 2;
            if (isFrontLine)
            {
                Damagable directTarget = isPlayerCreature ? _botDamagable : _playerDamagable;
                if (directTarget != null)
                {
                    yield return AttackAnimation(attacker, directTarget);
                    directTarget.TakeDamage(remainingDamage, attacker);
                    anyDamageDealt = true;
                }
            }
        }

        // Multi-pass callers pass false for every pass but the last, so OnAttack is registered at
        // most once per attack.
        if (registerAttack && anyDamageDealt)
        {
            yield return _tagService.ProcessTagsForCard(attacker, TagTrigger.OnAttack);
        }
    }

    /// <summary>
    /// Анимация атаки карты.
    /// </summary>
    private IEnumerator AttackAnimation(Card attacker, Damagable target)
    {
        // Moves the attacker to the target and back over two equal legs. The impact event fires at
        // the midpoint.
        if (attacker == null || target == null)
            yield break;

        Vector3 originalPos = attacker.transform.position;
        Vector3 targetPos = target.transform.position;
        
        // Анимация движения к цели
        attacker.transform
            .DOMove(targetPos, _attackAnimationDuration)
            .SetEase(Ease.OutQuad);

        // Timing comes from a scaled wait of the tween's length, not from tween completion, so
        // callers resume after a fixed duration.
        yield return new WaitForSeconds(_attackAnimationDuration);

        // Анимация возврата
        if (attacker != null)
        {
            GameEvents.InvokeCardAttackImpact(attacker);

            attacker.transform
                .DOMove(originalPos, _attackAnimationDuration)
                .SetEase(Ease.InQuad);

            yield return new WaitForSeconds(_attackAnimationDuration);
        }
    }
}
