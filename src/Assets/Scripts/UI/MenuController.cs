/*
 * Drives both the main menu and the in-game pause menu, and _enableEscapeMenu chooses which. In
 * pause mode Awake takes the panels and buttons from an EscapeMenuView in the scene. The
 * Gameplay/Escape action then closes the topmost open layer before toggling the pause menu. In
 * main-menu mode it finds the authors button and builds a credits panel from it. Opening the pause
 * menu saves the time scale and cursor state, freezes time and shows the cursor, and every exit
 * path restores them once through _ownsPauseState.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed class MenuController : MonoBehaviour
{
    [Header("Mode")]
    [SerializeField]
    private bool _enableEscapeMenu;

    [Header("Panels")]
    [SerializeField]
    private EscapeMenuView _escapeMenuView;

    [SerializeField]
    private GameObject _escapeMenu;

    [SerializeField]
    private GameObject _settingsPanel;

    [SerializeField]
    private TutorialPanelController _tutorialPanel;

    [Header("Buttons (optional)")]
    [SerializeField]
    private Button _startButton;

    [SerializeField]
    private Button _resumeButton;

    [SerializeField]
    private Button _restartButton;

    [SerializeField]
    private Button _tutorialButton;

    [SerializeField]
    private Button _settingsButton;

    [SerializeField]
    private Button _authorsButton;

    [SerializeField]
    private Button _mainMenuButton;

    [SerializeField]
    private Button _exitButton;

    [Header("Input")]
    [Tooltip("Asset с Input Actions.")]
    [SerializeField]
    private InputActionAsset _inputActionAsset;

    [SerializeField]
    private string _gameSceneName = "MapDialogueSystems_Sandbox";

    [SerializeField]
    private string _mainMenuSceneName = "Menu";

    private float _timeScaleBeforePause = 1f;
    private CursorLockMode _cursorLockBeforePause;
    private bool _cursorVisibleBeforePause;
    /// <summary>
    /// True only between CapturePauseState and RestorePauseState. Without it a second pause would
    /// save the frozen time scale of 0 and later restore 0 instead of the original 1.
    /// </summary>
    private bool _ownsPauseState;
    private InputAction _escapeAction;
    private CreditsPanelController _creditsPanel;

    /// <summary>
    /// References are resolved before validation and binding because in pause mode
    /// ResolveEscapeMenuReferences replaces the panel and button fields that BindButtons reads.
    /// </summary>
    private void Awake()
    {
        ResolveEscapeMenuReferences();
        ResolveCreditsReferences();
        ValidateReferences();
        BindButtons();

        if (_tutorialPanel != null)
        {
            _tutorialPanel.Close();
        }

        if (_enableEscapeMenu && _escapeMenu != null)
        {
            _escapeMenu.SetActive(false);
        }

        if (_inputActionAsset != null)
        {
            // Looked up by map and action path. If it is missing, the Escape key does nothing but
            // the buttons still work.
            _escapeAction = _inputActionAsset.FindAction("Gameplay/Escape");

            if (_escapeAction == null)
            {
                Debug.LogWarning("Action Gameplay/Escape not found!");
            }
        }
        else
        {
            Debug.LogWarning("InputActionAsset not assigned.");
        }
    }

    private void OnDestroy()
    {
        UnbindButtons();
        // Restores time and cursor if the controller is destroyed while it still holds the pause.
        RestorePauseState();
    }

    private void OnEnable()
    {
        // _escapeAction is set in Awake, which runs before the first OnEnable, so the subscription
        // made here is matched by the removal in OnDisable.
        if (_escapeAction != null)
        {
            _escapeAction.performed += HandleEscape;
            _escapeAction.Enable();
        }
    }

    private void OnDisable()
    {
        // Disabling the controller while paused closes the menu so time is not left frozen.
        if (_ownsPauseState)
        {
            CloseEscapeMenu();
        }

        if (_escapeAction != null)
        {
            _escapeAction.performed -= HandleEscape;
            _escapeAction.Disable();
        }
    }

    public void StartGame()
    {
        LoadScene(_gameSceneName);
    }

    public void RestartGame()
    {
        LoadScene(SceneManager.GetActiveScene().name);
    }

    public void ReturnToMainMenu()
    {
        LoadScene(_mainMenuSceneName);
    }

    public void ExitGame()
    {
        Application.Quit();
    }

    /// <summary>
    /// Credits and settings are closed first so only the tutorial is shown.
    /// </summary>
    public void OpenTutorial()
    {
        _creditsPanel?.CloseImmediately();

        if (_settingsPanel != null)
        {
            _settingsPanel.SetActive(false);
        }

        if (_tutorialPanel != null)
        {
            _tutorialPanel.Open();
        }
    }

    public void ToggleSettings()
    {
        if (_settingsPanel == null)
        {
            return;
        }

        _creditsPanel?.CloseImmediately();

        if (_tutorialPanel != null)
        {
            _tutorialPanel.Close();
        }

        _settingsPanel.SetActive(!_settingsPanel.activeSelf);
    }

    /// <summary>
    /// Ignored in pause mode, where no credits panel is built.
    /// </summary>
    public void OpenCredits()
    {
        if (_enableEscapeMenu)
        {
            return;
        }

        if (_tutorialPanel != null)
        {
            _tutorialPanel.Close();
        }

        if (_settingsPanel != null)
        {
            _settingsPanel.SetActive(false);
        }

        _creditsPanel?.Open();
    }

    /// <summary>
    /// Ignored when pause mode is off or the menu is missing or already open. The view is reset
    /// first so the menu opens on its main page, not on settings.
    /// </summary>
    public void OpenEscapeMenu()
    {
        if (!_enableEscapeMenu || _escapeMenu == null || _escapeMenu.activeSelf)
        {
            return;
        }

        _escapeMenuView?.ResetMenuState();
        CapturePauseState();
        _escapeMenu.SetActive(true);
    }

    private void CapturePauseState()
    {
        if (_ownsPauseState)
        {
            return;
        }

        _timeScaleBeforePause = Time.timeScale;
        _cursorLockBeforePause = Cursor.lockState;
        _cursorVisibleBeforePause = Cursor.visible;
        _ownsPauseState = true;

        // Time stops and the cursor is unlocked and shown so the menu can be clicked.
        Time.timeScale = 0f;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        GamePauseEvents.SetPaused(true);
    }

    public void CloseEscapeMenu()
    {
        _creditsPanel?.CloseImmediately();

        if (_tutorialPanel != null)
        {
            _tutorialPanel.Close();
        }

        if (_settingsPanel != null)
        {
            _settingsPanel.SetActive(false);
        }

        if (_escapeMenu != null)
        {
            _escapeMenu.SetActive(false);
        }

        RestorePauseState();
    }

    private void RestorePauseState()
    {
        if (!_ownsPauseState)
        {
            return;
        }

        // The flag is cleared before anything is restored, so a second call returns at once.
        _ownsPauseState = false;
        GamePauseEvents.SetPaused(false);
        Time.timeScale = _timeScaleBeforePause;
        Cursor.lockState = _cursorLockBeforePause;
        Cursor.visible = _cursorVisibleBeforePause;
    }

    public void ToggleEscapeMenu()
    {
        if (_escapeMenu != null && _escapeMenu.activeSelf)
        {
            CloseEscapeMenu();
            return;
        }

        OpenEscapeMenu();
    }

    /// <summary>
    /// Each press closes one layer, in priority order. A registered dismissable goes first, an
    /// active mulligan blocks Escape entirely, then the tutorial, then settings. For example, with
    /// settings open over the pause menu, the first press closes settings and the second closes the
    /// menu.
    /// </summary>
    private void HandleEscape(InputAction.CallbackContext context)
    {
        if (!_enableEscapeMenu)
        {
            return;
        }

        if (EscapeDismissRegistry.TryDismissTop())
        {
            return;
        }

        // Searched on every press rather than cached.
        MulliganManager mulliganManager = FindAnyObjectByType<MulliganManager>();

        if (mulliganManager != null && mulliganManager.IsActive)
        {
            return;
        }

        if (_tutorialPanel != null && _tutorialPanel.IsOpen)
        {
            _tutorialPanel.Close();
            return;
        }

        if (_settingsPanel != null && _settingsPanel.activeSelf)
        {
            _settingsPanel.SetActive(false);
            return;
        }

        ToggleEscapeMenu();
    }

    private void LoadScene(string sceneName)
    {
        // A blank name only logs an error and leaves the pause in place.
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            Debug.LogError("[MenuController] Scene name is empty.", this);
            return;
        }

        // Time.timeScale persists across scene loads, so without restoring here the new scene
        // would start at 0.
        RestorePauseState();
        SceneManager.LoadScene(sceneName);
    }

    private void BindButtons()
    {
        BindIfUnassigned(_startButton, StartGame);
        BindIfUnassigned(_resumeButton, CloseEscapeMenu);
        BindIfUnassigned(_restartButton, RestartGame);
        BindIfUnassigned(_tutorialButton, OpenTutorial);
        BindIfUnassigned(_settingsButton, ToggleSettings);
        BindIfUnassigned(_authorsButton, OpenCredits);
        BindIfUnassigned(_mainMenuButton, ReturnToMainMenu);
        BindIfUnassigned(_exitButton, ExitGame);
    }

    /// <summary>
    /// GetPersistentEventCount counts only listeners set in the Inspector, so buttons already wired
    /// there get no duplicate code listener.
    /// </summary>
    private static void BindIfUnassigned(Button button, UnityAction action)
    {
        if (button != null && button.onClick.GetPersistentEventCount() == 0)
        {
            button.onClick.AddListener(action);
        }
    }

    /// <summary>
    /// Removing a listener that was never added to a button has no effect, so every non-null button
    /// is handled alike.
    /// </summary>
    private void UnbindButtons()
    {
        if (_startButton != null)
        {
            _startButton.onClick.RemoveListener(StartGame);
        }

        if (_resumeButton != null)
        {
            _resumeButton.onClick.RemoveListener(CloseEscapeMenu);
        }

        if (_restartButton != null)
        {
            _restartButton.onClick.RemoveListener(RestartGame);
        }

        if (_tutorialButton != null)
        {
            _tutorialButton.onClick.RemoveListener(OpenTutorial);
        }

        if (_settingsButton != null)
        {
            _settingsButton.onClick.RemoveListener(ToggleSettings);
        }

        if (_authorsButton != null)
        {
            _authorsButton.onClick.RemoveListener(OpenCredits);
        }

        if (_mainMenuButton != null)
        {
            _mainMenuButton.onClick.RemoveListener(ReturnToMainMenu);
        }

        if (_exitButton != null)
        {
            _exitButton.onClick.RemoveListener(ExitGame);
        }
    }

    private void ValidateReferences()
    {
        if (_tutorialPanel == null)
        {
            Debug.LogError("[MenuController] Tutorial panel is not assigned.", this);
        }

        if (_enableEscapeMenu && _escapeMenu == null)
        {
            Debug.LogError("[MenuController] Escape menu is not assigned.", this);
        }
    }

    /// <summary>
    /// In pause mode the view's fields overwrite any Inspector values, including with null where
    /// the view has none. Inactive objects are searched as well, because the menu object is kept
    /// inactive until it is opened.
    /// </summary>
    private void ResolveEscapeMenuReferences()
    {
        if (!_enableEscapeMenu)
        {
            return;
        }

        if (_escapeMenuView == null)
        {
            _escapeMenuView =
                FindFirstObjectByType<EscapeMenuView>(
                    FindObjectsInactive.Include);
        }

        if (_escapeMenuView == null)
        {
            return;
        }

        _escapeMenu = _escapeMenuView.gameObject;
        _settingsPanel = _escapeMenuView.SettingsPanel;
        _resumeButton = _escapeMenuView.ContinueButton;
        _restartButton = _escapeMenuView.RestartButton;
        _settingsButton = _escapeMenuView.SettingsButton;
        _mainMenuButton = _escapeMenuView.MainMenuButton;
        _exitButton = _escapeMenuView.ExitButton;
    }

    /// <summary>
    /// Only in main-menu mode. If no button is assigned, it searches all buttons, including
    /// inactive ones, for the name AuthorsBTN, and the first match in unspecified order wins.
    /// </summary>
    private void ResolveCreditsReferences()
    {
        if (_enableEscapeMenu)
        {
            return;
        }

        if (_authorsButton == null)
        {
            Button[] buttons = FindObjectsByType<Button>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None);

            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i].name == "AuthorsBTN")
                {
                    _authorsButton = buttons[i];
                    break;
                }
            }
        }

        if (_authorsButton != null)
        {
            // If no authors button is found, _creditsPanel stays null and every credits call is
            // skipped through the null-conditional operator.
            _creditsPanel = CreditsPanelController.Create(_authorsButton);
        }
        else
        {
            Debug.LogWarning(
                "[MenuController] AuthorsBTN was not found; credits screen is unavailable.",
                this);
        }
    }
}
