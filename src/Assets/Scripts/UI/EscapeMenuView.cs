/*
 * Captures a screenshot of the game each time the pause menu object is enabled and shows it as a
 * backdrop behind the menu. On enable it discards any earlier capture, hides the backdrop and
 * starts a coroutine. The coroutine turns off this object's Canvas and the cursor visual, waits
 * for the end of the frame, grabs the screen, then turns both back on and shows the texture
 * through RestorePauseBackdrop. HidePauseBackdropForSettingsCapture and RestorePauseBackdrop are
 * public so other code can hide and reshow the same frame. OnDisable stops a pending capture,
 * undoes the canvas and cursor changes and destroys the texture.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class EscapeMenuView : MonoBehaviour
{
    [Header("Panels")]
    [SerializeField]
    private GameObject _settingsPanel;

    [Header("Pause Backdrop")]
    [SerializeField]
    private RawImage _blurredBackdrop;

    [SerializeField]
    private CanvasGroup _backdropCanvasGroup;

    [Header("Buttons")]
    [SerializeField]
    private Button _continueButton;

    [SerializeField]
    private Button _restartButton;

    [SerializeField]
    private Button _settingsButton;

    [SerializeField]
    private Button _mainMenuButton;

    [SerializeField]
    private Button _exitButton;

    private Canvas _rootCanvas;
    private Texture2D _pauseCapturedFrame;
    private Coroutine _pauseCaptureRoutine;
    /// <summary>
    /// Set only when the cursor visual was actually hidden, so it is shown again at most once, and
    /// not at all if no CursorManager existed at hide time.
    /// </summary>
    private bool _cursorHiddenForCapture;

    public GameObject SettingsPanel => _settingsPanel;
    public Button ContinueButton => _continueButton;
    public Button RestartButton => _restartButton;
    public Button SettingsButton => _settingsButton;
    public Button MainMenuButton => _mainMenuButton;
    public Button ExitButton => _exitButton;

    private void Awake()
    {
        ResolveBackdropReferences();
    }

    private void OnEnable()
    {
        if (!Application.isPlaying)
        {
            return;
        }

        // Stopping and releasing first means re-enabling the menu cannot leave two captures
        // running or keep the previous texture alive.
        ResolveBackdropReferences();
        StopPauseCaptureRoutine();
        ReleasePauseCapture();
        // Keeps the backdrop hidden until the new frame has been captured.
        HidePauseBackdropForSettingsCapture();
        _pauseCaptureRoutine = StartCoroutine(CapturePauseBackdropAfterFrame());
    }

    private void OnDisable()
    {
        // Undoes everything the coroutine may have changed if the menu closes before the frame
        // ends.
        StopPauseCaptureRoutine();
        SetCursorVisibleForCapture(true);

        if (_rootCanvas != null)
        {
            _rootCanvas.enabled = true;
        }

        ReleasePauseCapture();
    }

    /// <summary>
    /// The SettingsMenuTransition is looked up before the panel is deactivated, and it is reset
    /// even when the panel was already inactive.
    /// </summary>
    public void ResetMenuState()
    {
        SettingsMenuTransition settingsTransition = _settingsPanel != null
            ? _settingsPanel.GetComponent<SettingsMenuTransition>()
            : null;

        if (_settingsPanel != null && _settingsPanel.activeSelf)
        {
            _settingsPanel.SetActive(false);
        }

        settingsTransition?.ResetImmediately();
    }

    public void HidePauseBackdropForSettingsCapture()
    {
        ResolveBackdropReferences();

        if (_backdropCanvasGroup != null)
        {
            _backdropCanvasGroup.alpha = 0f;
        }

        if (_blurredBackdrop != null)
        {
            _blurredBackdrop.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Does nothing until a capture exists. SetAsFirstSibling draws the image behind the other menu
    /// children, and blocksRaycasts with interactable false makes clicks that miss the buttons stop
    /// at the image.
    /// </summary>
    public void RestorePauseBackdrop()
    {
        ResolveBackdropReferences();

        if (_pauseCapturedFrame == null || _blurredBackdrop == null)
        {
            return;
        }

        _blurredBackdrop.texture = _pauseCapturedFrame;
        _blurredBackdrop.rectTransform.SetAsFirstSibling();
        _blurredBackdrop.gameObject.SetActive(true);

        if (_backdropCanvasGroup != null)
        {
            _backdropCanvasGroup.alpha = 1f;
            _backdropCanvasGroup.interactable = false;
            _backdropCanvasGroup.blocksRaycasts = true;
        }
    }

    private IEnumerator CapturePauseBackdropAfterFrame()
    {
        // The menu canvas and cursor are hidden before the frame renders so the screenshot holds
        // only the game view.
        if (_rootCanvas != null)
        {
            _rootCanvas.enabled = false;
        }

        SetCursorVisibleForCapture(false);
        // CaptureScreenshotAsTexture has to run after the frame has finished rendering, which is
        // why it waits for end of frame.
        yield return new WaitForEndOfFrame();
        _pauseCapturedFrame = ScreenCapture.CaptureScreenshotAsTexture();

        if (_rootCanvas != null)
        {
            _rootCanvas.enabled = true;
        }

        SetCursorVisibleForCapture(true);
        // Cleared before the null check so a failed capture still counts as finished.
        _pauseCaptureRoutine = null;

        if (_pauseCapturedFrame == null)
        {
            yield break;
        }

        _pauseCapturedFrame.name = "Pause Backdrop Capture";
        // Clamp stops the edge pixels from wrapping around when the image is sampled at its
        // borders.
        _pauseCapturedFrame.wrapMode = TextureWrapMode.Clamp;
        RestorePauseBackdrop();
    }

    /// <summary>
    /// Fills only references left empty in the Inspector: the Canvas on this object, a child named
    /// BlurredBackdrop, and the CanvasGroup on that child.
    /// </summary>
    private void ResolveBackdropReferences()
    {
        if (_rootCanvas == null)
        {
            _rootCanvas = GetComponent<Canvas>();
        }

        if (_blurredBackdrop == null)
        {
            _blurredBackdrop = transform
                .Find("BlurredBackdrop")
                ?.GetComponent<RawImage>();
        }

        if (_backdropCanvasGroup == null && _blurredBackdrop != null)
        {
            _backdropCanvasGroup = _blurredBackdrop.GetComponent<CanvasGroup>();
        }
    }

    private void StopPauseCaptureRoutine()
    {
        if (_pauseCaptureRoutine == null)
        {
            return;
        }

        StopCoroutine(_pauseCaptureRoutine);
        _pauseCaptureRoutine = null;
    }

    /// <summary>
    /// Hiding needs a CursorManager instance. Showing only undoes a hide this component did itself.
    /// </summary>
    private void SetCursorVisibleForCapture(bool visible)
    {
        if (visible)
        {
            if (!_cursorHiddenForCapture)
            {
                return;
            }

            CursorManager.Instance?.SetVisualVisible(true);
            _cursorHiddenForCapture = false;
            return;
        }

        if (CursorManager.Instance == null)
        {
            return;
        }

        CursorManager.Instance.SetVisualVisible(false);
        _cursorHiddenForCapture = true;
    }

    private void ReleasePauseCapture()
    {
        if (_pauseCapturedFrame == null)
        {
            return;
        }

        // The RawImage is cleared only while it still shows this capture, so it is not left
        // holding a destroyed texture.
        if (_blurredBackdrop != null && _blurredBackdrop.texture == _pauseCapturedFrame)
        {
            _blurredBackdrop.texture = null;
        }

        Destroy(_pauseCapturedFrame);
        _pauseCapturedFrame = null;
    }
}
