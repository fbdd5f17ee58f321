/*
 * Represents one card owned during a run: a unique instance id, the shared design asset it was
 * built from, and how it was created. Create checks the design and gives the instance a fresh id.
 * Resolve then builds a private working copy of the design and applies the run modifiers that
 * target this design or this instance. DuplicateAbilityBindings runs last and adds extra
 * tag-trigger bindings for extra ability activations. RuntimeData stays null until Resolve runs,
 * and it is not serialized, so a deserialized instance has to be resolved again before use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class CardInstance
{
    public string CardInstanceId => _cardInstanceId;
    public string CardDesignId => _cardDesignId;
    public CardDataSO Design => _design;
    public CardInstanceOrigin CreatedBy => _createdBy;
    public CardDataSO RuntimeData => _runtimeData;
    /// <summary>
    /// A missing design makes the card non-removable instead of throwing.
    /// </summary>
    public bool Removable => _design != null && _design.removable;

    [SerializeField] private string _cardInstanceId;
    [SerializeField] private string _cardDesignId;
    [SerializeField] private CardDataSO _design;
    [SerializeField] private CardInstanceOrigin _createdBy;
    /// <summary>
    /// NonSerialized keeps the working copy out of saved data, so it is null after loading until
    /// Resolve is called.
    /// </summary>
    [NonSerialized] private CardDataSO _runtimeData;

    public static CardInstance Create(CardDataSO design, CardInstanceOrigin origin)
    {
        // Both failure paths return null, so callers must handle a null instance; only the
        // missing-DesignId path logs an error.
        if (design == null) return null;
        if (string.IsNullOrWhiteSpace(design.DesignId))
        {
            Debug.LogError(
                $"[CardInstance] Нельзя создать экземпляр карты '{design.name}': Card Design ID не заполнен.",
                design);
            return null;
        }

        return new CardInstance
        {
            _cardInstanceId = Guid.NewGuid().ToString("N"),
            _cardDesignId = design.DesignId,
            _design = design,
            _createdBy = origin
        };
    }

    /// <summary>
    /// Создает рабочий asset из неизменяемого design asset. Общий design asset здесь не меняется.
    /// </summary>
    public void Resolve(IReadOnlyList<CardRuntimeModifier> modifiers)
    {
        // Destroying the previous copy lets Resolve be called again without leaving old runtime
        // assets behind; Unity defers the actual destruction to the end of the frame.
        if (_runtimeData != null)
            UnityEngine.Object.Destroy(_runtimeData);

        if (_design == null)
        {
            _runtimeData = null;
            return;
        }

        // All later stat changes go to this clone, so the shared design asset stays unchanged for
        // every other instance.
        _runtimeData = UnityEngine.Object.Instantiate(_design);
        _runtimeData.name = _design.name + "_Runtime_" + _cardInstanceId;
        // DontSave keeps the clone from being saved with scenes or assets.
        _runtimeData.hideFlags = HideFlags.DontSave;
        // ShadowMirror instances keep the plain design stats and ignore all modifiers.
        if (_createdBy == CardInstanceOrigin.ShadowMirror) return;

        bool blocksFutureAttackIncrease = false;
        int additionalActivations = 0;
        // The modifier list is enumerated without a null check, so it must be non-null here.
        foreach (CardRuntimeModifier modifier in modifiers)
        {
            // A modifier applies only when its design id matches, ignoring case; a blank instance
            // id targets every instance of the design, and a non-blank one must equal this
            // instance's id.
            if (modifier == null
                || !string.Equals(modifier.CardDesignId, _cardDesignId, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(modifier.CardInstanceId)
                    && !string.Equals(modifier.CardInstanceId, _cardInstanceId, StringComparison.OrdinalIgnoreCase)))
                continue;

            switch (modifier.Stat)
            {
                case CardRuntimeStat.Health:
                    // Each delta is added and clamped at zero right away, so order matters: damage
                    // 3 with deltas -5 then +2 gives 0 then 2, while +2 then -5 gives 0.
                    _runtimeData.maxHealth = Mathf.Max(0, _runtimeData.maxHealth + modifier.Delta);
                    break;
                case CardRuntimeStat.Damage:
                    _runtimeData.damage = Mathf.Max(0, _runtimeData.damage + modifier.Delta);
                    break;
                case CardRuntimeStat.Cost:
                    _runtimeData.cost = Mathf.Max(0, _runtimeData.cost + modifier.Delta);
                    break;
                case CardRuntimeStat.DamageIncreaseBlocked:
                    // Any single positive delta sets the block; zero or negative deltas never
                    // clear it.
                    blocksFutureAttackIncrease |= modifier.Delta > 0;
                    break;
                case CardRuntimeStat.AbilityActivationsPerTurn:
                    // Extra activations take the largest delta, not the sum: deltas 1 and 2 give
                    // 2, and negative deltas count as 0.
                    additionalActivations = Mathf.Max(additionalActivations, Mathf.Max(0, modifier.Delta));
                    break;
            }
        }

        // The block is applied after all deltas, so damage ends at 0 whatever order the modifiers
        // came in.
        if (blocksFutureAttackIncrease)
            _runtimeData.damage = 0;

        DuplicateAbilityBindings(_runtimeData, additionalActivations);
    }

    private static void DuplicateAbilityBindings(CardDataSO data, int extraActivations)
    {
        if (data?.tagTriggers == null || data.tagTriggers.Count == 0 || extraActivations <= 0)
            return;

        // A snapshot of the list is iterated so the bindings added below are not copied again; for
        // example, 2 bindings with 2 extra activations end as 6.
        List<TagTriggerBinding> original = new List<TagTriggerBinding>(data.tagTriggers);
        for (int repetition = 0; repetition < extraActivations; repetition++)
        {
            foreach (TagTriggerBinding binding in original)
            {
                // Null entries are not copied, so they stay single while the other bindings are
                // multiplied.
                if (binding == null)
                    continue;

                // Each copy is a new binding object with the same tag, trigger, value and value
                // source as the original.
                data.tagTriggers.Add(new TagTriggerBinding
                {
                    tag = binding.tag,
                    trigger = binding.trigger,
                    tagValue = binding.tagValue,
                    valueSource = binding.valueSource
                });
            }
        }
    }
}
