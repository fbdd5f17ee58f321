/*
 * Runs the soul trial node event. It plays one of two intro dialogues at random, then shows the
 * mechanic's choices. A choice is enabled only when the contract manager exists and can acquire
 * that choice's contract. Resolving a choice acquires its contract and ends the event with the
 * choice's result dialogue. The second choice instead plays its result dialogue first and then
 * finishes with a fixed follow-up dialogue.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class SoulTrialEventHandler : INodeEventHandler
{
    private readonly NodeEventContext _context;
    private readonly SoulTrialMechanicSO _mechanic;

    public SoulTrialEventHandler(NodeEventContext context, SoulTrialMechanicSO mechanic)
    {
        _context = context;
        _mechanic = mechanic;
    }

    public void Start()
    {
        string dialogueId = Random.value < 0.5f
            ? "limba.event.soul_trial.before_choice.01"
            : "limba.event.soul_trial.before_choice.02";

        _context.RunDialogue(dialogueId, ShowChoices, true);
    }

    private void ShowChoices()
    {
        List<string> labels = new();
        List<bool> enabledStates = new();

        foreach (NodeEventChoice choice in _mechanic.Choices)
        {
            labels.Add(choice.Label);
            enabledStates.Add(_context.Contracts != null && _context.Contracts.CanAcquire(choice.Contract));
        }

        // If the mechanic defines no choices, the event ends at once instead of showing an empty
        // menu.
        if (labels.Count == 0)
        {
            Debug.LogWarning("[SoulTrial] В механике события не заданы варианты выбора.");
            _context.Finish();
            return;
        }

        _context.View.ResetInteraction();
        _context.View.ShowChoices(labels, enabledStates, Resolve);
    }

    private void Resolve(int index)
    {
        // An out-of-range index is ignored without finishing, so the choice view stays open.
        if (index < 0 || index >= _mechanic.Choices.Length) return;

        NodeEventChoice choice = _mechanic.Choices[index];
        // If the contract is missing or acquiring it fails, the method returns without calling
        // Finish, and the event waits for another pick.
        if (choice.Contract == null || _context.Contracts == null || !_context.Contracts.Acquire(choice.Contract)) return;

        // Only index 1 chains a second dialogue; every other index finishes directly with its
        // result dialogue.
        if (index == 1)
        {
            _context.RunDialogue(choice.ResultDialogueId, () => _context.Finish("limba.event.soul_trial.soul_bag"), true);
            return;
        }

        _context.Finish(choice.ResultDialogueId);
    }
}
