/*
 * Takes over the scene while a node event runs. On start it spawns the event's world prefab under
 * an anchor, hides the player hand, saves the camera view and switch permission, and asks for the
 * dialogue UI. Later dialogue and interaction events re-request their UI and move the camera, but
 * only while this controller owns the presentation. Close or disable undoes all of it once,
 * through Restore.
 */
using UnityEngine;

public sealed class NodeEventPresentationController : MonoBehaviour
{
    [SerializeField] private CameraManager _cameraManager;
    [SerializeField] private GameObject _playerHand;
    [SerializeField] private CameraManager.CameraView _intermissionCameraView = CameraManager.CameraView.Return;
    [Tooltip("Сценовая точка, в которой создаётся 3D prefab оформления текущего события.")]
    [SerializeField] private Transform _eventWorldPresentationAnchor;
    [SerializeField] private NodeEventView _eventView;

    private CameraManager.CameraView _previousView;
    private bool _previousCanSwitch;
    private bool _handWasActive;
    private bool _ownsPresentation;
    private GameObject _spawnedWorldPresentation;

    private void OnEnable()
    {
        NodeEventEvents.OnStarted += HandleStarted;
        NodeEventEvents.OnDialogueStarted += HandleDialogueStarted;
        NodeEventEvents.OnInteractionStarted += HandleInteractionStarted;
        NodeEventEvents.OnClosed += Restore;
    }

    private void OnDisable()
    {
        NodeEventEvents.OnStarted -= HandleStarted;
        NodeEventEvents.OnDialogueStarted -= HandleDialogueStarted;
        NodeEventEvents.OnInteractionStarted -= HandleInteractionStarted;
        NodeEventEvents.OnClosed -= Restore;
        // Restoring on disable means an event still running when this object turns off does not
        // leave the hand hidden or the camera moved.
        Restore();
    }

    private void HandleStarted(NodeEventDefinitionSO definition)
    {
        // A second start restores first, so the saved hand and camera state come from before any
        // event rather than from the one in progress.
        if (_ownsPresentation)
            Restore();

        _ownsPresentation = true;
        SpawnWorldPresentation(definition);

        if (_playerHand != null)
        {
            _handWasActive = _playerHand.activeSelf;
            _playerHand.SetActive(false);
        }

        if (_cameraManager != null)
        {
            _previousView = _cameraManager.CurrentView;
            _previousCanSwitch = _cameraManager.CanSwitchView;
            _cameraManager.SwitchToNormalMode();
            _cameraManager.CanSwitchView = true;
        }

        LocationEvents.InvokeNodeDialogueShowRequested();
    }

    private void HandleDialogueStarted(NodeEventDefinitionSO definition)
    {
        if (_ownsPresentation == false || definition == null)
            return;

        LocationEvents.InvokeNodeDialogueShowRequested();
    }

    private void HandleInteractionStarted(NodeEventDefinitionSO definition)
    {
        if (_ownsPresentation == false || definition == null)
            return;

        LocationEvents.InvokeNodeInteractionShowRequested();

        if (_cameraManager == null)
            return;

        // Table events move the camera to the table view, and any other presentation uses the
        // configurable intermission view.
        bool inTable = definition.Presentation == NodeEventPresentation.Table;
        _cameraManager.ForceMoveTo(inTable
            ? CameraManager.CameraView.Table
            : _intermissionCameraView);
    }

    private void Restore()
    {
        if (_ownsPresentation == false)
            return;

        // The flag is cleared first so a repeated close or a later OnDisable does nothing.
        _ownsPresentation = false;
        ClearWorldPresentation();
        DialogueEvents.SetPresentationAvailable(false);

        if (_playerHand != null)
            _playerHand.SetActive(_handWasActive);

        if (_cameraManager == null)
            return;

        _cameraManager.ForceMoveTo(_previousView);
        _cameraManager.CanSwitchView = _previousCanSwitch;
    }

    private void SpawnWorldPresentation(NodeEventDefinitionSO definition)
    {
        ClearWorldPresentation();
        if (definition == null || definition.WorldPresentationPrefab == null)
            return;

        if (_eventWorldPresentationAnchor == null)
        {
            Debug.LogWarning("[NodeEventPresentation] Event World Presentation Anchor не назначен.", this);
            return;
        }

        _spawnedWorldPresentation = Instantiate(
            definition.WorldPresentationPrefab,
            _eventWorldPresentationAnchor,
            false);
        // Zeroing the local pose puts the prefab exactly on the anchor, whatever its own root
        // transform holds.
        _spawnedWorldPresentation.transform.SetLocalPositionAndRotation(
            Vector3.zero,
            Quaternion.identity);

        // The world choice view is searched for among inactive children as well. The entrance
        // animation plays only if the prefab root carries that component.
        _eventView?.SetWorldChoiceView(
            _spawnedWorldPresentation.GetComponentInChildren<NodeEventWorldChoiceView>(true));
        _spawnedWorldPresentation.GetComponent<NodeEventWorldEntranceAnimation>()?.Play();
    }

    private void ClearWorldPresentation()
    {
        // The event view is detached before the object is destroyed, so it holds no reference to
        // the removed world choice view.
        _eventView?.SetWorldChoiceView(null);
        if (_spawnedWorldPresentation == null)
            return;

        Destroy(_spawnedWorldPresentation);
        _spawnedWorldPresentation = null;
    }
}
