/*
 * Picks which Cinemachine camera is live by giving one camera priority 10 and every other managed
 * camera priority 0, and sets the brain's default blend from a battle or flow profile. Views map
 * straight to indices in the active camera array, which is either the normal set or the
 * post-battle set. The candles close-up sits outside both arrays and is raised on its own. Moves
 * through MoveNext, MovePrevious and MoveTo are gated by CanSwitchView, while the Force methods
 * and the mode switches are not. Every camera change goes through SetActiveCamera or
 * SetCandlesCamera, which update the table-view flag and raise GameEvents notifications.
 */
using UnityEngine;
using Unity.Cinemachine;
using UnityEngine.Serialization;

public class CameraManager : MonoBehaviour
{
    /// <summary>
    /// Hand, Return and Table equal indices 0 to 2 of the active camera array. Candles is never
    /// used as an index and is routed to the separate close-up camera.
    /// </summary>
    public enum CameraView
    {
        Hand,
        Return,
        Table,
        Candles
    }

    public enum TransitionProfile
    {
        Battle,
        Flow
    }

    [Header("Normal Mode Cameras (Order: Hand, Return, Table)")]
    [Tooltip("Обычный список камер в порядке: Hand, Return, Table.")]
    [FormerlySerializedAs("_cameras")]
    [SerializeField] private CinemachineCamera[] _normalCameras;
    
    /// <summary>
    /// Indices line up with CameraView, so while this set is active index 1 (Cards) is reported as
    /// Return and index 2 (Battlefield) as Table.
    /// </summary>
    [Header("Post-Battle Mode Cameras (Order: Hand, Cards, Battlefield)")]
    [Tooltip("Список камер для обязательного добора в порядке: Hand, Cards, Battlefield.")]
    [SerializeField] private CinemachineCamera[] _postBattleCameras;

    [Header("Special Cameras")]
    [Tooltip("Close-up used while a Sinfulness flame is being extinguished.")]
    [SerializeField] private CinemachineCamera _candlesCamera;

    [Header("Transition Speeds")]
    [Tooltip("Cinemachine Brain whose default blend is controlled by this manager.")]
    [SerializeField] private CinemachineBrain _brain;
    [Tooltip("Fast transitions used while combat is active.")]
    [SerializeField] private CinemachineBlendDefinition _battleBlend =
        new(CinemachineBlendDefinition.Styles.EaseInOut, 0.4f);
    [Tooltip("Slower transitions used by intro, map and node-event flow.")]
    [SerializeField] private CinemachineBlendDefinition _flowBlend =
        new(CinemachineBlendDefinition.Styles.EaseInOut, 1.2f);

    /// <summary>
    /// Index into _activeCameras of the last indexed camera selected. It stays unchanged while the
    /// candles camera is live, so later moves start from it.
    /// </summary>
    private int _currentIndex = 0;
    private bool _isPostBattleMode = false;
    
    private CinemachineCamera[] _activeCameras; 

    private CameraView _currentView = CameraView.Return;
    public CameraView CurrentView => _currentView;
    /// <summary>
    /// Gates only MoveNext, MovePrevious and MoveTo; the Force methods and the mode switches ignore
    /// it.
    /// </summary>
    public bool CanSwitchView { get; set; } = true; 
    public bool IsPostBattleMode => _isPostBattleMode;
    /// <summary>
    /// False when no brain was assigned or found on this GameObject.
    /// </summary>
    public bool IsTransitioning => _brain != null && _brain.IsBlending;
    public TransitionProfile CurrentTransitionProfile { get; private set; }
    public float BattleBlendDuration => _battleBlend.Time;
    public float FlowBlendDuration => _flowBlend.Time;

    private void Awake()
    {
        if (_brain == null)
        {
            _brain = GetComponent<CinemachineBrain>();
        }

        ValidateCameras();
        _activeCameras = _normalCameras;
        ApplyTransitionProfile(TransitionProfile.Battle);
        // Selects Hand without raising the camera-changed event; Start then re-applies the current
        // index with events raised.
        SetActiveCamera(0, false);
    }

    private void Start()
    {
        SetActiveCamera(_currentIndex, true);
    }

    public void MoveNext()
    {
        if (!CanSwitchView) return;
        // There is no wrap-around: at the last camera the call is ignored. Example: in normal mode
        // from Return (1), a move lands on index 2 and reports Table.
        if (_currentIndex >= _activeCameras.Length - 1) return;
        
        SetActiveCamera(_currentIndex + 1);
        GameEvents.InvokeManualCameraSwitched(CurrentView);
    }

    public void MovePrevious()
    {
        if (!CanSwitchView) return;
        if (_currentIndex <= 0) return;
        
        SetActiveCamera(_currentIndex - 1);
        GameEvents.InvokeManualCameraSwitched(CurrentView);
    }

    public void MoveTo(CameraView view)
    {
        if (!CanSwitchView) return;
        
        if (view == CameraView.Candles)
        {
            // Candles raises CameraChanged but not the manual-switch event.
            SetCandlesCamera(true);
            return;
        }

        int targetIndex = (int)view;
        if (targetIndex >= 0 && targetIndex < _activeCameras.Length)
        {
            // Re-selecting the current camera is skipped, except when the candles camera is live,
            // because _currentIndex still points at the camera shown before it.
            if (targetIndex == _currentIndex && _currentView != CameraView.Candles) return;
            SetActiveCamera(targetIndex);
            GameEvents.InvokeManualCameraSwitched(CurrentView);
        }
        else
        {
            Debug.LogError($"Camera view {view} not available in current mode!");
        }
    }

    public void MoveToTable() => MoveTo(CameraView.Table);
    public void MoveToHand() => MoveTo(CameraView.Hand);
    public void MoveToReturn() => MoveTo(CameraView.Return);

    public void ForceMoveTo(CameraView view)
    {
        if (view == CameraView.Candles)
        {
            SetCandlesCamera(true);
            return;
        }

        int targetIndex = (int)view;
        if (targetIndex >= 0 && targetIndex < _activeCameras.Length)
        {
            // Unlike MoveTo, this re-selects even the current index, which resets all priorities
            // and raises CameraChanged again, with no manual-switch event.
            SetActiveCamera(targetIndex);
        }
        else
        {
            Debug.LogError($"Camera view {view} not available for force move!");
        }
    }

    public void ForceMoveToTable() => ForceMoveTo(CameraView.Table);
    public void ForceMoveToHand() => ForceMoveTo(CameraView.Hand);
    public void ForceMoveToReturn() => ForceMoveTo(CameraView.Return);
    public void ForceMoveToCandles() => ForceMoveTo(CameraView.Candles);

    public void UseBattleTransitions() => ApplyTransitionProfile(TransitionProfile.Battle);
    public void UseFlowTransitions() => ApplyTransitionProfile(TransitionProfile.Flow);

    public bool IsHandModeActive => CurrentView == CameraView.Hand;

    public void SwitchToPostBattleMode()
    {
        // Repeat calls do nothing, so PostBattleModeChanged is raised only on an actual change.
        if (_isPostBattleMode) return;
        
        _isPostBattleMode = true;
        _activeCameras = _postBattleCameras;
        // Index 1 is the Cards camera of the post-battle set, reported as the Return view.
        SetActiveCamera(1);
        
        GameEvents.InvokePostBattleModeChanged(true);
        Debug.Log("CameraManager: переключен в режим пост-бой (обязательный добор)");
    }

    public void SwitchToNormalMode()
    {
        if (!_isPostBattleMode) return;
        
        _isPostBattleMode = false;
        _activeCameras = _normalCameras;
        // Lands on index 1, the Return camera of the normal set.
        SetActiveCamera(1);
        
        GameEvents.InvokePostBattleModeChanged(false);
        Debug.Log("CameraManager: возвращён в обычный режим");
    }

    private void ValidateCameras()
    {
        if (_normalCameras == null || _normalCameras.Length == 0)
        {
            Debug.LogError("Normal cameras not assigned!");
            return;
        }

        if (_postBattleCameras == null || _postBattleCameras.Length == 0)
        {
            // With no post-battle set, both modes share the normal array, so a mode switch changes
            // only the flag, the event and the selected index.
            _postBattleCameras = _normalCameras;
        }

        foreach (var cam in _normalCameras)
        {
            // Disabled camera components are switched on so that the live camera is chosen by
            // priority rather than by enabling.
            if (cam != null && !cam.isActiveAndEnabled) cam.enabled = true;
        }

        foreach (var cam in _postBattleCameras)
        {
            if (cam != null && !cam.isActiveAndEnabled) cam.enabled = true;
        }

        if (_candlesCamera != null && !_candlesCamera.isActiveAndEnabled)
        {
            _candlesCamera.enabled = true;
        }
    }

    private void ApplyTransitionProfile(TransitionProfile profile)
    {
        // The profile is recorded even when there is no brain to apply it to.
        CurrentTransitionProfile = profile;
        if (_brain == null)
        {
            Debug.LogError("Cinemachine Brain not assigned!", this);
            return;
        }

        _brain.DefaultBlend = profile == TransitionProfile.Battle ? _battleBlend : _flowBlend;
    }

    private void SetActiveCamera(int index, bool invokeEvent = true)
    {
        // Out-of-range indices and a missing array are ignored without logging.
        if (_activeCameras == null || index < 0 || index >= _activeCameras.Length) return;

        _currentIndex = index;
        _currentView = (CameraView)index;

        // Both sets and the candles camera are reset, because a camera from the set not in use
        // could otherwise keep priority 10 and stay live.
        foreach (var cam in _normalCameras)
        {
            if (cam != null) cam.Priority = 0;
        }
        foreach (var cam in _postBattleCameras)
        {
            if (cam != null) cam.Priority = 0;
        }
        if (_candlesCamera != null) _candlesCamera.Priority = 0;

        if (_activeCameras[index] != null)
        {
            _activeCameras[index].Priority = 10;
        }

        // The table flag is updated on every selection, and invokeEvent is passed through so
        // silent selections stay silent.
        GameEvents.SetTableViewActive(CurrentView == CameraView.Table, invokeEvent);

        if (invokeEvent)
        {
            GameEvents.InvokeCameraChanged(CurrentView);
        }
    }

    /// <summary>
    /// Leaves _currentIndex untouched, so a later MoveTo to the previous view still switches, and
    /// MoveNext or MovePrevious steps from that index.
    /// </summary>
    private void SetCandlesCamera(bool invokeEvent)
    {
        if (_candlesCamera == null)
        {
            Debug.LogError("Candles camera not assigned!", this);
            return;
        }

        foreach (var cam in _normalCameras)
        {
            if (cam != null) cam.Priority = 0;
        }
        foreach (var cam in _postBattleCameras)
        {
            if (cam != null) cam.Priority = 0;
        }

        // Only the two arrays are zeroed above. The candles camera then takes priority 10, and
        // table view is reported inactive.
        _candlesCamera.Priority = 10;
        _currentView = CameraView.Candles;
        GameEvents.SetTableViewActive(false, invokeEvent);

        if (invokeEvent)
        {
            GameEvents.InvokeCameraChanged(CurrentView);
        }
    }
}
