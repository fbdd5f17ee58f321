/*
 * Slides the main menu block, and a sibling named "Game Title" if one is found, down and out of
 * view while the settings content drops in from above. Close plays the reverse. Both use DOTween
 * sequences on unscaled time. Open resets the visuals and reorders siblings. It then either
 * animates at once or first hides the menus and cursor, waits for end of frame, and screenshots
 * the screen into the backdrop RawImage. Every move is measured from layout origins recorded once.
 * The _isOpen, _isClosing and _openRoutine fields guard against re-entry, and ResetImmediately
 * snaps everything back and frees the screenshot texture.
 */
using System.Collections;
using DG.Tweening;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Показывает отдельный локальный блок настроек и блюрит весь экран.
/// </summary>
public sealed class SettingsMenuTransition : MonoBehaviour
{
    [Header("Blocks")]
    [SerializeField] private RectTransform _mainMenuBlock;
    [SerializeField] private CanvasGroup _mainMenuCanvasGroup;
    [SerializeField] private RectTransform _settingsContent;
    [SerializeField] private CanvasGroup _settingsCanvasGroup;

    [Header("Backdrop")]
    [SerializeField] private RawImage _blurredBackdrop;
    [SerializeField] private CanvasGroup _backdropCanvasGroup;
    /// <summary>
    /// When false, or when either backdrop reference is missing, Open skips the screenshot and
    /// animates at once.
    /// </summary>
    [SerializeField] private bool _captureBackdropOnOpen = true;
    /// <summary>
    /// When true, ArrangeLayers puts the backdrop last among siblings and the backdrop is faded;
    /// when false, it is moved first. Fades happen only when no EscapeMenuView parent was found.
    /// </summary>
    [SerializeField] private bool _manageBackdropVisibility = true;

    [Header("Motion")]
    [SerializeField] private float _duration = 0.42f;
    /// <summary>
    /// Minimum drop of the main block; GetMainExitPosition uses the larger of this and 1.05 × the
    /// block's height.
    /// </summary>
    [SerializeField] private float _mainExitDistance = 300f;
    /// <summary>
    /// Offset above _settingsOrigin that the settings content slides down from on open and back up
    /// to on close.
    /// </summary>
    [SerializeField] private float _settingsEnterDistance = 230f;
    [SerializeField] private float _backdropOpacity = 1f;

    /// <summary>
    /// Resting anchored positions recorded once by CaptureLayoutOrigins; every animation returns to
    /// them or offsets from them.
    /// </summary>
    private Vector2 _mainOrigin;
    private Vector2 _settingsOrigin;
    private Vector2 _titleOrigin;
    /// <summary>
    /// Screenshot texture owned by this component until ReleaseCapture destroys it.
    /// </summary>
    private Texture2D _capturedFrame;
    /// <summary>
    /// In the capture path, this is set from the coroutine start until the open sequence completes
    /// or StopOpenRoutine runs, so Open will not start a second capture.
    /// </summary>
    private Coroutine _openRoutine;
    private Sequence _transitionSequence;
    private bool _isOpen;
    private bool _isClosing;
    /// <summary>
    /// True only while this component has hidden the cursor visual, so a later show call only
    /// undoes its own hide.
    /// </summary>
    private bool _cursorHiddenForCapture;
    private bool _originsCaptured;
    /// <summary>
    /// When present, the backdrop alpha is set directly after capture instead of faded, and Close
    /// hands the backdrop back through RestorePauseBackdrop.
    /// </summary>
    private EscapeMenuView _escapeMenuView;
    /// <summary>
    /// Found by name rather than serialized and may stay null, so every use is null-checked.
    /// </summary>
    private RectTransform _mainTitle;
    private CanvasGroup _mainTitleCanvasGroup;

    private void Awake()
    {
        // The true argument includes inactive parents, so a menu that starts disabled is still
        // found.
        _escapeMenuView = GetComponentInParent<EscapeMenuView>(true);
        EnsureLayoutOriginsCaptured();
    }

    public void Open()
    {
        // Ignores repeated calls while already open or while the capture coroutine is pending.
        if (_isOpen || _openRoutine != null)
        {
            return;
        }

        // Forces layout so that origins captured here, if not yet recorded, match the current
        // layout.
        Canvas.ForceUpdateCanvases();
        EnsureLayoutOriginsCaptured();
        // Stops any running transition, including a Close in progress, before the settings are
        // restored to rest.
        KillTweens();
        _settingsContent.anchoredPosition = _settingsOrigin;
        _settingsCanvasGroup.alpha = 1f;
        ResetMainTitleVisual();
        // Reorders siblings on every open so the backdrop, title, main block and this panel draw
        // in a fixed order.
        ArrangeLayers();
        // _isOpen becomes true only in AnimateOpen's completion callback.
        _isOpen = false;
        _isClosing = false;

        if (!_captureBackdropOnOpen || _blurredBackdrop == null || _backdropCanvasGroup == null)
        {
            PrepareWithoutCapture();
            AnimateOpen();
            return;
        }

        // The menus are hidden first so the end-of-frame screenshot shows only what lies behind
        // them.
        PrepareForCapture();
        _openRoutine = StartCoroutine(OpenAfterFrameCapture());
    }

    public void Close()
    {
        // Only _isClosing guards here. A Close during an unfinished open stops the coroutine and
        // the sequence; settings then animate from wherever they are, while the main block snaps
        // to its exit position.
        if (_isClosing)
        {
            return;
        }

        EnsureLayoutOriginsCaptured();
        _isClosing = true;
        // Stopping the coroutine also restores the cursor if the capture had hidden it.
        StopOpenRoutine();
        KillTweens();

        // With an escape menu, the screenshot is freed immediately and the pause backdrop is
        // handed back to it.
        if (_escapeMenuView != null)
        {
            ReleaseCapture();
            _escapeMenuView.RestorePauseBackdrop();
        }

        // The main block restarts below and invisible. Input stays off here; ResetImmediately is
        // the path that turns it back on.
        _mainMenuBlock.gameObject.SetActive(true);
        _mainMenuBlock.anchoredPosition = GetMainExitPosition();
        _mainMenuCanvasGroup.alpha = 0f;
        _mainMenuCanvasGroup.interactable = false;
        _mainMenuCanvasGroup.blocksRaycasts = false;
        SetMainTitleAtExit();

        // SetUpdate(true) runs the sequence on unscaled time, so it still plays while
        // Time.timeScale is 0.
        _transitionSequence = DOTween.Sequence().SetUpdate(true);
        // Settings rise to the enter offset over 82% of _duration and fade out over 65%; with 0.42
        // that is about 0.34 s and 0.27 s.
        _transitionSequence.Join(_settingsContent
            .DOAnchorPos(GetSettingsEnterPosition(), _duration * 0.82f)
            .SetEase(Ease.InCubic));

        _transitionSequence.Join(_settingsCanvasGroup.DOFade(0f, _duration * 0.65f));
        if (_escapeMenuView == null && _manageBackdropVisibility && _backdropCanvasGroup != null)
        {
            _transitionSequence.Join(_backdropCanvasGroup.DOFade(0f, _duration));
        }

        // The main block and title start returning at 12% and finish at 100%; their fade-ins run
        // from 18% to 90% (0.18 + 0.72).
        _transitionSequence.Insert(_duration * 0.12f, _mainMenuBlock
            .DOAnchorPos(_mainOrigin, _duration * 0.88f)
            .SetEase(Ease.OutCubic));
        _transitionSequence.Insert(_duration * 0.18f, _mainMenuCanvasGroup.DOFade(1f, _duration * 0.72f));

        if (_mainTitle != null)
        {
            _transitionSequence.Insert(_duration * 0.12f, _mainTitle
                .DOAnchorPos(_titleOrigin, _duration * 0.88f)
                .SetEase(Ease.OutCubic));
        }

        if (_mainTitleCanvasGroup != null)
        {
            _transitionSequence.Insert(_duration * 0.18f, _mainTitleCanvasGroup.DOFade(1f, _duration * 0.72f));
        }

        // Deactivating this object ends the close; settings go back to rest so the next Open
        // begins from the origin.
        _transitionSequence.OnComplete(() =>
        {
            _transitionSequence = null;
            _settingsContent.anchoredPosition = _settingsOrigin;
            gameObject.SetActive(false);
        });
    }

    public void HandlePanelDisabled()
    {
        ResetImmediately();
    }

    /// <summary>
    /// Cancels every transition and snaps the main menu, title and settings to their resting,
    /// interactive state without animation, destroying any screenshot texture.
    /// </summary>
    public void ResetImmediately()
    {
        EnsureLayoutOriginsCaptured();
        StopOpenRoutine();
        KillTweens();
        ReleaseCapture();
        _isOpen = false;
        _isClosing = false;

        _mainMenuBlock.gameObject.SetActive(true);
        _mainMenuBlock.anchoredPosition = _mainOrigin;
        _mainMenuCanvasGroup.alpha = 1f;
        _mainMenuCanvasGroup.interactable = true;
        _mainMenuCanvasGroup.blocksRaycasts = true;
        ResetMainTitleVisual();

        _settingsContent.anchoredPosition = _settingsOrigin;
        _settingsCanvasGroup.alpha = 1f;
        _settingsCanvasGroup.interactable = true;
        _settingsCanvasGroup.blocksRaycasts = true;

        // With an escape menu, the backdrop is left to RestorePauseBackdrop rather than hidden
        // here.
        if (_escapeMenuView != null)
        {
            _escapeMenuView.RestorePauseBackdrop();
            return;
        }

        if (_manageBackdropVisibility && _backdropCanvasGroup != null && _blurredBackdrop != null)
        {
            _backdropCanvasGroup.alpha = 0f;
            _blurredBackdrop.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Callers must ensure _blurredBackdrop and _backdropCanvasGroup are non-null; Open checks both
    /// before calling.
    /// </summary>
    private void PrepareForCapture()
    {
        KillTweens();
        ReleaseCapture();
        // Hides the cursor visual so it does not appear in the screenshot; OpenAfterFrameCapture
        // or StopOpenRoutine shows it again.
        SetCursorVisibleForCapture(false);
        _mainMenuBlock.gameObject.SetActive(true);
        _mainMenuBlock.anchoredPosition = _mainOrigin;
        _mainMenuCanvasGroup.alpha = 0f;
        _mainMenuCanvasGroup.interactable = false;
        _mainMenuCanvasGroup.blocksRaycasts = false;
        PrepareMainTitleForCapture();
        _settingsContent.anchoredPosition = GetSettingsEnterPosition();
        _settingsCanvasGroup.alpha = 0f;
        _settingsCanvasGroup.interactable = false;
        _settingsCanvasGroup.blocksRaycasts = false;

        // Without an escape menu, the previous backdrop is hidden so it is not captured into the
        // new screenshot.
        if (_escapeMenuView == null)
        {
            _backdropCanvasGroup.alpha = 0f;
            _blurredBackdrop.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// WaitForEndOfFrame is needed because CaptureScreenshotAsTexture must read a fully rendered
    /// frame.
    /// </summary>
    private IEnumerator OpenAfterFrameCapture()
    {
        yield return new WaitForEndOfFrame();

        _capturedFrame = ScreenCapture.CaptureScreenshotAsTexture();
        SetCursorVisibleForCapture(true);
        _capturedFrame.name = "Menu Backdrop Capture";
        // Clamp stops edge pixels wrapping around when the image is sampled near its borders.
        _capturedFrame.wrapMode = TextureWrapMode.Clamp;
        _blurredBackdrop.texture = _capturedFrame;
        _blurredBackdrop.gameObject.SetActive(true);

        // The main menu and title reappear at once over the new backdrop, so AnimateOpen starts
        // them from full opacity.
        _mainMenuCanvasGroup.alpha = 1f;
        if (_mainTitleCanvasGroup != null)
        {
            _mainTitleCanvasGroup.alpha = 1f;
        }

        // With an escape menu, the backdrop is set instantly, since AnimateOpen fades it only when
        // there is none.
        if (_escapeMenuView != null)
        {
            _backdropCanvasGroup.alpha = _backdropOpacity;
        }

        AnimateOpen();
    }

    /// <summary>
    /// The main menu stays visible but takes no input, and settings wait above their origin,
    /// transparent, for AnimateOpen.
    /// </summary>
    private void PrepareWithoutCapture()
    {
        KillTweens();
        _mainMenuBlock.gameObject.SetActive(true);
        _mainMenuBlock.anchoredPosition = _mainOrigin;
        _mainMenuCanvasGroup.alpha = 1f;
        _mainMenuCanvasGroup.interactable = false;
        _mainMenuCanvasGroup.blocksRaycasts = false;
        ResetMainTitleVisual();
        if (_mainTitleCanvasGroup != null)
        {
            _mainTitleCanvasGroup.interactable = false;
            _mainTitleCanvasGroup.blocksRaycasts = false;
        }

        _settingsContent.anchoredPosition = GetSettingsEnterPosition();
        _settingsCanvasGroup.alpha = 0f;
        _settingsCanvasGroup.interactable = false;
        _settingsCanvasGroup.blocksRaycasts = false;
    }

    /// <summary>
    /// The main block slides down over the full _duration and fades out from 45% of it. Settings
    /// slide in from 12% to 104% of _duration and fade in from 18% to 90%.
    /// </summary>
    private void AnimateOpen()
    {
        _transitionSequence = DOTween.Sequence().SetUpdate(true);

        _transitionSequence.Join(_mainMenuBlock
            .DOAnchorPos(GetMainExitPosition(), _duration)
            .SetEase(Ease.InCubic));
        _transitionSequence.Insert(_duration * 0.45f, _mainMenuCanvasGroup.DOFade(0f, _duration * 0.55f));

        if (_mainTitle != null)
        {
            _transitionSequence.Join(_mainTitle
                .DOAnchorPos(GetTitleExitPosition(), _duration)
                .SetEase(Ease.InCubic));
        }

        if (_mainTitleCanvasGroup != null)
        {
            _transitionSequence.Insert(_duration * 0.45f, _mainTitleCanvasGroup.DOFade(0f, _duration * 0.55f));
        }

        if (_escapeMenuView == null && _manageBackdropVisibility && _backdropCanvasGroup != null)
        {
            _transitionSequence.Join(_backdropCanvasGroup.DOFade(_backdropOpacity, _duration * 0.82f));
        }

        _transitionSequence.Insert(_duration * 0.12f, _settingsContent
            .DOAnchorPos(_settingsOrigin, _duration * 0.92f)
            .SetEase(Ease.OutCubic));
        _transitionSequence.Insert(_duration * 0.18f, _settingsCanvasGroup.DOFade(1f, _duration * 0.72f));

        // The open counts as finished only here: the main block is deactivated, settings get
        // input, and _openRoutine is cleared.
        _transitionSequence.OnComplete(() =>
        {
            _transitionSequence = null;
            _isOpen = true;
            _openRoutine = null;
            _mainMenuBlock.gameObject.SetActive(false);
            _settingsContent.anchoredPosition = _settingsOrigin;
            _settingsCanvasGroup.interactable = true;
            _settingsCanvasGroup.blocksRaycasts = true;
        });
    }

    /// <summary>
    /// Restores the cursor if this component hid it, whether or not a coroutine was running.
    /// </summary>
    private void StopOpenRoutine()
    {
        if (_openRoutine == null)
        {
            SetCursorVisibleForCapture(true);
            return;
        }

        StopCoroutine(_openRoutine);
        _openRoutine = null;
        SetCursorVisibleForCapture(true);
    }

    /// <summary>
    /// Hiding is skipped when no CursorManager exists, leaving the flag false so nothing is
    /// restored later.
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

    /// <summary>
    /// Reparents the backdrop under this panel's parent and stretches it to fill it with 0–1
    /// anchors and zero offsets. Siblings end in the order backdrop (unless moved first), title,
    /// main block, then this panel on top.
    /// </summary>
    private void ArrangeLayers()
    {
        Transform parent = transform.parent;
        if (parent == null)
        {
            return;
        }

        RectTransform backdrop = _blurredBackdrop != null ? _blurredBackdrop.rectTransform : null;
        if (backdrop != null && backdrop.parent != parent)
        {
            backdrop.SetParent(parent, false);
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.anchoredPosition = Vector2.zero;
            backdrop.sizeDelta = Vector2.zero;
        }

        if (backdrop != null && _manageBackdropVisibility)
        {
            backdrop.SetAsLastSibling();
        }
        else if (backdrop != null)
        {
            backdrop.SetAsFirstSibling();
        }

        if (_mainTitle != null)
        {
            _mainTitle.SetAsLastSibling();
        }
        _mainMenuBlock.SetAsLastSibling();
        transform.SetAsLastSibling();
    }

    /// <summary>
    /// Example: with _mainExitDistance 300 and a block 400 high, max(300, 420) = 420, so the block
    /// ends 420 units below its origin.
    /// </summary>
    private Vector2 GetMainExitPosition()
    {
        float exitDistance = Mathf.Max(_mainExitDistance, _mainMenuBlock.rect.height * 1.05f);
        return _mainOrigin + Vector2.down * exitDistance;
    }

    private Vector2 GetSettingsEnterPosition()
    {
        return _settingsOrigin + Vector2.up * _settingsEnterDistance;
    }

    /// <summary>
    /// The title moves by the same offset as the main block, so the two stay aligned.
    /// </summary>
    private Vector2 GetTitleExitPosition()
    {
        return _titleOrigin + (GetMainExitPosition() - _mainOrigin);
    }

    /// <summary>
    /// Reads the current anchored positions as resting positions, so it must run before any
    /// animation moves them; _originsCaptured makes it run only once.
    /// </summary>
    private void CaptureLayoutOrigins()
    {
        ResolveMainTitle();
        _mainOrigin = _mainMenuBlock.anchoredPosition;
        _settingsOrigin = _settingsContent.anchoredPosition;
        if (_mainTitle != null)
        {
            _titleOrigin = _mainTitle.anchoredPosition;
        }

        _originsCaptured = true;
    }

    /// <summary>
    /// Returns early while either required rect is missing, so capture is retried on the next call.
    /// </summary>
    private void EnsureLayoutOriginsCaptured()
    {
        if (_originsCaptured || _mainMenuBlock == null || _settingsContent == null)
        {
            return;
        }

        CaptureLayoutOrigins();
    }

    /// <summary>
    /// Looks for a child of this panel's parent named "Game Title" and adds a CanvasGroup if it has
    /// none, so its fades can apply.
    /// </summary>
    private void ResolveMainTitle()
    {
        if (_mainTitle != null)
        {
            return;
        }

        _mainTitle = transform.parent?.Find("Game Title") as RectTransform;
        if (_mainTitle == null)
        {
            return;
        }

        _mainTitleCanvasGroup = _mainTitle.GetComponent<CanvasGroup>();
        if (_mainTitleCanvasGroup == null)
        {
            _mainTitleCanvasGroup = _mainTitle.gameObject.AddComponent<CanvasGroup>();
        }
    }

    private void PrepareMainTitleForCapture()
    {
        if (_mainTitle == null || _mainTitleCanvasGroup == null)
        {
            return;
        }

        _mainTitle.anchoredPosition = _titleOrigin;
        _mainTitleCanvasGroup.alpha = 0f;
        _mainTitleCanvasGroup.interactable = false;
        _mainTitleCanvasGroup.blocksRaycasts = false;
    }

    private void SetMainTitleAtExit()
    {
        if (_mainTitle == null || _mainTitleCanvasGroup == null)
        {
            return;
        }

        _mainTitle.anchoredPosition = GetTitleExitPosition();
        _mainTitleCanvasGroup.alpha = 0f;
        _mainTitleCanvasGroup.interactable = false;
        _mainTitleCanvasGroup.blocksRaycasts = false;
    }

    private void ResetMainTitleVisual()
    {
        if (_mainTitle == null || _mainTitleCanvasGroup == null)
        {
            return;
        }

        _mainTitle.anchoredPosition = _titleOrigin;
        _mainTitleCanvasGroup.alpha = 1f;
        _mainTitleCanvasGroup.interactable = true;
        _mainTitleCanvasGroup.blocksRaycasts = true;
    }

    /// <summary>
    /// Kill(false) stops tweens without jumping to their end values. Per-target DOKill also stops
    /// tweens started outside the sequence.
    /// </summary>
    private void KillTweens()
    {
        if (_transitionSequence != null)
        {
            _transitionSequence.Kill(false);
            _transitionSequence = null;
        }

        _mainMenuBlock?.DOKill(false);
        _settingsContent?.DOKill(false);
        _mainMenuCanvasGroup?.DOKill(false);
        _mainTitle?.DOKill(false);
        _mainTitleCanvasGroup?.DOKill(false);
        _settingsCanvasGroup?.DOKill(false);
        _backdropCanvasGroup?.DOKill(false);
    }

    /// <summary>
    /// Clears the RawImage only if it still shows this texture, then destroys the texture.
    /// </summary>
    private void ReleaseCapture()
    {
        if (_capturedFrame == null)
        {
            return;
        }

        if (_blurredBackdrop != null && _blurredBackdrop.texture == _capturedFrame)
        {
            _blurredBackdrop.texture = null;
        }

        Destroy(_capturedFrame);
        _capturedFrame = null;
    }
}
