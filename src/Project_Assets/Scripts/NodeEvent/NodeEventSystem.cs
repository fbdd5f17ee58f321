/*
 * Starts node events when the map requests one and reports completion back to the map. StartEvent
 * looks up the definition, builds a NodeEventContext and the mechanic's handler, may play an intro
 * dialogue, then opens the view and starts the handler. The handler ends the event through the
 * context, whose completion callback is Complete. Complete records non-repeatable events, clears
 * per-event state, closes the view and raises the completed, closed and map-completed
 * notifications. A missing definition, mechanic or handler leads to a terminal view wired to
 * Complete.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LimbaRun
{
    public sealed class NodeEventSystem : MonoBehaviour, IEventSystem
    {
        [Header("Data")]
        [SerializeField] private NodeEventDatabaseSO _database;

        [Header("Runtime Services")]
        [SerializeField] private DeckManager _deckManager;
        [SerializeField] private RunContractManager _contractManager;
        /// <summary>
        /// Unity cannot serialize an interface field, so this is a MonoBehaviour that Awake casts.
        /// A component that does not implement IDialogueSystem logs an error and leaves dialogue
        /// unavailable.
        /// </summary>
        [SerializeField] private MonoBehaviour _dialogueSystemRef;

        [SerializeField] private NodeEventView _view;

        private IDialogueSystem _dialogueSystem;
        private NodeEventDefinitionSO _definition;
        private NodeEventContext _context;
        private INodeEventHandler _handler;
        /// <summary>
        /// Holds the technical ids of finished non-repeatable events, compared ignoring case, in
        /// memory for the component's lifetime.
        /// </summary>
        private readonly HashSet<string> _completedNonRepeatable = new(System.StringComparer.OrdinalIgnoreCase);
        private string _sourceNodeId;

        /// <summary>
        /// The contract manager and dialogue system are not required. Code elsewhere in this
        /// document checks both for null.
        /// </summary>
        public bool IsReady =>
            _database != null &&
            _deckManager != null &&
            _view != null;

        private void Awake()
        {
            _dialogueSystem = _dialogueSystemRef as IDialogueSystem;
            if (_dialogueSystemRef != null && _dialogueSystem == null)
            {
                Debug.LogError("[NodeEventSystem] Dialogue System Ref must implement IDialogueSystem.", this);
            }
        }

        private void OnEnable()
        {
            MapEvents.OnEventRequested += HandleEventRequested;
        }

        private void OnDisable()
        {
            MapEvents.OnEventRequested -= HandleEventRequested;
            // Drops both the intro subscription and any handler dialogue, so completions no longer
            // reach this component or the current event while it is disabled.
            StopWaitingForDialogue();
            _context?.CancelPendingDialogue();
        }

        public void StartEvent(string eventId, string sourceNodeId)
        {
            // A new request abandons the current event's pending dialogues without running
            // Complete, so the previous event is neither recorded nor reported to the map.
            StopWaitingForDialogue();
            _context?.CancelPendingDialogue();
            _sourceNodeId = sourceNodeId;
            _definition = _database != null ? _database.Find(eventId) : null;
            _handler = null;

            if (_definition == null)
            {
                Debug.LogError($"[NodeEventSystem] Event '{eventId}' отсутствует в базе.", this);
                ShowFallback(eventId);
                return;
            }

            if (_definition.Mechanic == null)
            {
                Debug.LogError(
                    $"[NodeEventSystem] Для события '{eventId}' не назначен MechanicSO.",
                    this);
                ShowFallback(eventId);
                return;
            }

            _view.Close();

            // A revisit to a completed non-repeatable event opens the view without starting a
            // handler and goes straight to the terminal state.
            if (!_definition.Repeatable && _completedNonRepeatable.Contains(_definition.TechnicalId))
            {
                NodeEventEvents.RaiseStarted(_definition);
                OpenInteraction(false);
                ShowTerminalState();
                return;
            }

            _context = new NodeEventContext(
                _definition,
                _deckManager,
                _contractManager,
                _view,
                _dialogueSystem,
                Complete);
            _handler = _definition.Mechanic.CreateHandler(_context);

            if (_handler == null)
            {
                Debug.LogError(
                    $"[NodeEventSystem] Для механики '{_definition.Mechanic.GetType().Name}' нет runtime-обработчика.",
                    this);
                ShowFallback(eventId);
                return;
            }

            NodeEventEvents.RaiseStarted(_definition);

            // With an intro, interaction waits for HandleIntroDialogueCompleted, and the view is
            // reset while the intro plays.
            if (_dialogueSystem != null && !string.IsNullOrWhiteSpace(_definition.IntroDialogueId))
            {
                _view.ResetInteraction();
                _dialogueSystem.OnDialogueCompleted += HandleIntroDialogueCompleted;
                _dialogueSystem.StartDialogue(_definition.IntroDialogueId);
            }
            else if (_dialogueSystem == null && !string.IsNullOrWhiteSpace(_definition.IntroDialogueId))
            {
                Debug.LogError(
                    $"[NodeEventSystem] Cannot play intro '{_definition.IntroDialogueId}': Dialogue System is not assigned.",
                    this);
            }

            // Without a dialogue system or an intro id, interaction opens immediately. A missing
            // dialogue system with an intro id logs an error and still opens.
            if (_dialogueSystem == null || string.IsNullOrWhiteSpace(_definition.IntroDialogueId))
                OpenInteraction();
        }

        private void HandleEventRequested(string nodeId, string eventId, EventType _)
        {
            StartEvent(eventId, nodeId);
        }

        private void HandleIntroDialogueCompleted(string dialogueId)
        {
            // Handler dialogues also raise OnDialogueCompleted. Only the intro id ends this wait.
            if (_definition == null || !string.Equals(dialogueId, _definition.IntroDialogueId, System.StringComparison.OrdinalIgnoreCase))
                return;

            StopWaitingForDialogue();
            OpenInteraction();
        }

        private void OpenInteraction(bool startHandler = true)
        {
            if (_definition == null || _view == null)
                return;

            _view.Open(_definition);
            // HandleDecline is passed only when CanDecline is set, and null otherwise.
            _view.SetDeclineAction(_definition.CanDecline ? HandleDecline : null);
            NodeEventEvents.RaiseInteractionStarted(_definition);

            if (startHandler)
                _handler?.Start();
        }

        private void ShowFallback(string eventId)
        {
            if (_view == null)
            {
                Complete();
                return;
            }

            _view.gameObject.SetActive(true);
            ShowTerminalState();
        }

        private void ShowTerminalState()
        {
            _view.ResetInteraction();
            _view.ShowComplete(Complete);
        }

        private void HandleDecline()
        {
            // Three technical ids map to their own decline dialogues. Any other event finishes
            // with no closing dialogue.
            var dialogueId = _definition?.TechnicalId switch
            {
                "EVENT_LIMBO_SHADOW_MIRROR" => "limba.event.shadow_mirror.decline",
                "EVENT_UNIVERSAL_DRAINING_WELL" => "limba.event.draining_well.decline",
                "EVENT_UNIVERSAL_BURNING_CHOICE" => "limba.event.burning_choice.decline",
                _ => null
            };

            // Going through the context lets the decline dialogue play before Complete runs.
            if (_context != null)
                _context.Finish(dialogueId);
            else
                Complete();
        }

        private void Complete()
        {
            StopWaitingForDialogue();
            _context?.CancelPendingDialogue();

            // Recording happens before the state is cleared, so once a definition has been found,
            // a non-repeatable event counts as completed whether it finished, was declined or
            // ended in the fallback.
            if (_definition != null && !_definition.Repeatable)
                _completedNonRepeatable.Add(_definition.TechnicalId);

            // The locals are captured and the fields cleared before any notification is raised, so
            // a listener that starts a new event right away does not have its state wiped by this
            // method.
            var completed = _definition;
            var sourceNodeId = _sourceNodeId;

            _definition = null;
            _context = null;
            _handler = null;
            _sourceNodeId = null;

            _view?.Close();

            if (completed != null)
                NodeEventEvents.RaiseCompleted(completed);

            NodeEventEvents.RaiseClosed();

            // The map is told only when the event came with a source node id.
            if (!string.IsNullOrEmpty(sourceNodeId))
                MapEvents.InvokeEventCompleted(sourceNodeId);
        }

        private void StopWaitingForDialogue()
        {
            if (_dialogueSystem != null)
                _dialogueSystem.OnDialogueCompleted -= HandleIntroDialogueCompleted;
        }
    }
}
