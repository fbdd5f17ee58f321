/*
 * Runs the concession offer during a battle. When GameEvents.OnConcedeOffered fires and
 * TurnManager reports it is awaiting a concession, it saves the camera state, locks the camera on
 * a dialogue view and disables hand interaction. It can play an offer dialogue first, then it
 * opens a two-option choice panel whose answer resolves the concession on TurnManager. _isActive
 * blocks a second offer while one is running, and it turns late dialogue, choice and battle-end
 * callbacks into no-ops once the offer is finished. A battle end or OnDisable closes the dialogue
 * subscription, the panel and the hand lock without calling ResolveConcession.
 */
using UnityEngine;

public sealed class BattleConcessionController : MonoBehaviour
{
    [Header("Services")]
    [SerializeField] private TurnManager _turnManager;
    /// <summary>
    /// Typed as MonoBehaviour so it can be set in the Inspector. ResolveReferences casts it to
    /// IDialogueSystem.
    /// </summary>
    [SerializeField] private MonoBehaviour _dialogueSystemRef;
    [SerializeField] private CameraManager _cameraManager;
    [SerializeField] private HandManager _handManager;
    [SerializeField] private PlayerChoicePanel _playerChoiceView;

    [Header("Content")]
    [SerializeField] private string _offerDialogueId = "lim_tut_concession_01";
    /// <summary>
    /// The order matters: ShowChoices passes accept as index 0, and ResolveChoice treats only index
    /// 0 as acceptance.
    /// </summary>
    [SerializeField] private string _acceptLabel = "Согласиться";
    [SerializeField] private string _rejectLabel = "Продолжить бой";

    [Header("Camera")]
    [SerializeField] private CameraManager.CameraView _dialogueView = CameraManager.CameraView.Return;

    private IDialogueSystem _dialogueSystem;
    /// <summary>
    /// Filled by CaptureCameraState and read only when the player rejects the offer.
    /// </summary>
    private CameraManager.CameraView _previousView;
    private CameraManager.TransitionProfile _previousTransitionProfile;
    private bool _previousCanSwitch;
    /// <summary>
    /// True from the start of an offer until it is resolved, the battle ends or the component is
    /// disabled.
    /// </summary>
    private bool _isActive;

    private void Awake()
    {
        ResolveReferences();
    }

    private void OnEnable()
    {
        GameEvents.OnConcedeOffered += HandleConcedeOffered;
        MapEvents.OnBattleWon += HandleBattleEnded;
        MapEvents.OnBattleLost += HandleBattleEnded;
        MapEvents.OnBattleConceded += HandleBattleEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnConcedeOffered -= HandleConcedeOffered;
        MapEvents.OnBattleWon -= HandleBattleEnded;
        MapEvents.OnBattleLost -= HandleBattleEnded;
        MapEvents.OnBattleConceded -= HandleBattleEnded;
        // The teardown unlocks the hand but leaves the camera and TurnManager as they are.
        StopWaitingForDialogue();
        CloseChoices();
        SetHandInteraction(true);
        _isActive = false;
    }

    private void HandleConcedeOffered()
    {
        if (_isActive)
        {
            return;
        }

        // References are resolved again here because the scene objects may appear after Awake.
        ResolveReferences();
        if (_turnManager == null || !_turnManager.IsAwaitingConcession)
        {
            Debug.LogWarning("[Concession] TurnManager не ожидает решения по ничьей.", this);
            return;
        }

        if (_playerChoiceView == null)
        {
            Debug.LogError("[Concession] Player Choice View не назначен; бой будет продолжен.", this);
            // Without a panel no choice can be made, so the offer is resolved as declined right
            // away.
            _turnManager.ResolveConcession(false);
            return;
        }

        _isActive = true;
        // This must run before ShowDialogueView so that a rejection restores the view from before
        // the offer, not the dialogue view.
        CaptureCameraState();
        ShowDialogueView();
        SetHandInteraction(false);

        DialogueEvents.SetPresentationAvailable(true);

        if (_dialogueSystem == null || string.IsNullOrWhiteSpace(_offerDialogueId))
        {
            ShowChoices();
            return;
        }

        // The handler is added before StartDialogue, so a completion raised while StartDialogue
        // runs is still caught.
        _dialogueSystem.OnDialogueCompleted += HandleDialogueCompleted;
        _dialogueSystem.StartDialogue(_offerDialogueId);
    }

    private void HandleDialogueCompleted(string dialogueId)
    {
        if (!_isActive ||
            !string.Equals(dialogueId, _offerDialogueId,
                System.StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The handler is removed before the choices open, so a later completion of the same id
        // cannot reopen the panel.
        StopWaitingForDialogue();
        ShowChoices();
    }

    private void ShowChoices()
    {
        if (!_isActive)
        {
            return;
        }

        // The camera lock is applied again in case the dialogue moved the camera. ForceMoveTo is
        // called only when the view differs.
        KeepDialogueView();
        GameEvents.SetTableViewActive(false, true);
        _playerChoiceView.Open(new[] { _acceptLabel, _rejectLabel }, ResolveChoice);
    }

    private void ResolveChoice(int index)
    {
        if (!_isActive)
        {
            return;
        }

        // Any index other than 0 counts as rejection, for example 1 from the second label.
        bool accepted = index == 0;
        // The flag is cleared before any outside call. When InvokeBattleConceded then reaches
        // HandleBattleEnded, that handler does nothing.
        _isActive = false;
        StopWaitingForDialogue();
        CloseChoices();
        SetHandInteraction(true);

        if (accepted)
        {
            // The conceded event is raised only when TurnManager accepts the resolution. On
            // acceptance the camera is not restored.
            if (_turnManager != null && _turnManager.ResolveConcession(true))
            {
                MapEvents.InvokeBattleConceded();
            }
        }
        else
        {
            // The camera is restored before TurnManager resumes the battle.
            RestoreCameraState();
            _turnManager?.ResolveConcession(false);
        }
    }

    private void HandleBattleEnded()
    {
        if (!_isActive)
        {
            return;
        }

        _isActive = false;
        StopWaitingForDialogue();
        CloseChoices();
        SetHandInteraction(true);
    }

    private void CaptureCameraState()
    {
        if (_cameraManager == null)
        {
            return;
        }

        _previousView = _cameraManager.CurrentView;
        _previousCanSwitch = _cameraManager.CanSwitchView;
        _previousTransitionProfile = _cameraManager.CurrentTransitionProfile;
    }

    private void ShowDialogueView()
    {
        if (_cameraManager == null)
        {
            return;
        }

        _cameraManager.UseFlowTransitions();
        _cameraManager.CanSwitchView = false;
        _cameraManager.ForceMoveTo(_dialogueView);
    }

    private void KeepDialogueView()
    {
        if (_cameraManager == null)
        {
            return;
        }

        _cameraManager.UseFlowTransitions();
        _cameraManager.CanSwitchView = false;
        if (_cameraManager.CurrentView != _dialogueView)
        {
            _cameraManager.ForceMoveTo(_dialogueView);
        }
    }

    private void RestoreCameraState()
    {
        if (_cameraManager == null)
        {
            return;
        }

        // Only the Battle profile is told apart; every other saved profile comes back as flow
        // transitions.
        if (_previousTransitionProfile == CameraManager.TransitionProfile.Battle)
        {
            _cameraManager.UseBattleTransitions();
        }
        else
        {
            _cameraManager.UseFlowTransitions();
        }

        _cameraManager.ForceMoveTo(_previousView);
        // CanSwitchView is restored only after the forced move, so the move happens while view
        // switching is still locked.
        _cameraManager.CanSwitchView = _previousCanSwitch;
    }

    private void StopWaitingForDialogue()
    {
        if (_dialogueSystem != null)
        {
            // Removing a handler that was never added is a no-op in C#, so this is safe to call
            // more than once.
            _dialogueSystem.OnDialogueCompleted -= HandleDialogueCompleted;
        }
    }

    private void CloseChoices()
    {
        if (_playerChoiceView != null)
        {
            _playerChoiceView.Close();
        }
    }

    private void SetHandInteraction(bool enabled)
    {
        if (_handManager != null)
        {
            _handManager.SetInteractionEnabled(enabled);
        }
    }

    private void ResolveReferences()
    {
        // The cast is redone on each call, and an unfit reference gives null. Only null fields are
        // searched, and the hand and panel searches include inactive objects.
        _dialogueSystem = _dialogueSystemRef as IDialogueSystem;
        if (_turnManager == null)
        {
            _turnManager = FindAnyObjectByType<TurnManager>();
        }
        if (_cameraManager == null)
        {
            _cameraManager = FindAnyObjectByType<CameraManager>();
        }
        if (_handManager == null)
        {
            _handManager = FindAnyObjectByType<HandManager>(
                FindObjectsInactive.Include);
        }
        if (_playerChoiceView == null)
        {
            _playerChoiceView = FindAnyObjectByType<PlayerChoicePanel>(
                FindObjectsInactive.Include);
        }
        if (_dialogueSystemRef != null && _dialogueSystem == null)
        {
            Debug.LogError("[Concession] Dialogue System Ref должен реализовывать IDialogueSystem.", this);
        }
    }
}
