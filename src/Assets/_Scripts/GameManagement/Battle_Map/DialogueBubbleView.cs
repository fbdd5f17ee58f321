/*
 * Shows dialogue in a screen-space bubble, one fragment per line of text, typing each fragment out
 * character by character before it advances on click or after a delay. Configure must run first:
 * it sets the typing speed, applies canvas scaling and layout, and hides the bubble. Show then
 * builds the fragments and starts the chain PresentCurrentFragment → TypeCurrentFragment →
 * AutoAdvanceAfterDelay → AdvanceFragment. All timing goes through one coroutine slot and an
 * unscaled, pause-aware wait, so SetPaused freezes typing and delays without touching
 * Time.timeScale.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Serialization;
using UnityEngine.UI;

[RequireComponent(typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster))]
public class DialogueBubbleView : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// ReplaceDashes wraps each dash glyph in this tag pair. TMP does not count rich-text tags as
    /// visible characters, so the tags add no typing time.
    /// </summary>
    private const string DashFontOpenTag = "<font=\"LiberationSans SDF\"><size=72.9%>";
    private const string DashFontCloseTag = "</size></font>";

    [Header("References")]
    [SerializeField] private Canvas _canvas;
    [SerializeField] private GraphicRaycaster _raycaster;
    [SerializeField] private GameObject _bubbleVisual;
    [SerializeField] private TMP_Text _text;

    [Header("Resolution Scaling")]
    [Tooltip("Resolution in which the dialogue prefab layout and font sizes are authored.")]
    [SerializeField] private Vector2 _referenceResolution = new Vector2(1920f, 1080f);
    [Tooltip("Use height for stable text size across standard and ultrawide monitors.")]
    [SerializeField, Range(0f, 1f)] private float _matchWidthOrHeight = 1f;

    [Header("Screen Layout")]
    [Tooltip("Normalized screen anchor. (0.5, 1) is the exact top-center of the screen.")]
    [SerializeField] private Vector2 _screenAnchor = new Vector2(0.5f, 1f);
    [Tooltip("Pixel offset from the selected screen anchor.")]
    [SerializeField] private Vector2 _screenOffset = new Vector2(0f, -70f);
    [Tooltip("Equal empty space at the left and right edges of the screen.")]
    [SerializeField, Min(0f)] private float _horizontalScreenPadding = 80f;
    [Tooltip("Height of the visible text area in pixels.")]
    [SerializeField, Min(1f)] private float _textAreaHeight = 180f;
    [Tooltip("Text color used by this demon's dialogue prefab.")]
    [SerializeField] private Color _fontColor = Color.white;
    [Tooltip("Outer shadow color for dialogue text.")]
    [SerializeField] private Color _textShadowColor = new Color(0f, 0f, 0f, 0.75f);
    [Tooltip("Outer shadow offset in reference-resolution pixels.")]
    [SerializeField] private Vector2 _textShadowDistance = new Vector2(4f, -4f);

    [Header("Typography")]
    [Tooltip("Optional font-size override at the reference resolution. Set to 0 to use the TMP component's editable Font Size.")]
    [FormerlySerializedAs("_fontSize")]
    [SerializeField, Min(0f)] private float _fontSizeOverride;

    [Header("Advance")]
    [Tooltip("Delay used by regular authored dialogue.")]
    [SerializeField, Min(0.1f)] private float _autoAdvanceDelaySeconds = 3.5f;
    [Tooltip("Advance each fragment automatically after its typing animation.")]
    [SerializeField] private bool _autoAdvance;
    [Tooltip("Shorter delay used by optional Low/Disposable chatter.")]
    [SerializeField, Min(0.1f)] private float _optionalAutoAdvanceDelaySeconds = 2.75f;

    /// <summary>
    /// Holds one entry per non-empty trimmed line, with dashes already wrapped in tags.
    /// BuildFragments falls back to an ellipsis, so the list is never empty after Show.
    /// </summary>
    private readonly List<string> _fragments = new List<string>();

    // Runtime state.
    private Coroutine _presentation;
    /// <summary>
    /// Configure replaces this default with a value clamped to at least 1, which keeps the
    /// per-character wait 1 / speed finite and at most 1 s.
    /// </summary>
    private float _charactersPerSecond = 35f;
    private string _currentText;
    private int _fragmentIndex;
    private bool _isTyping;
    private bool _isPaused;
    /// <summary>
    /// SetPaused(true) records this, so resuming restores only a canvas that was visible before the
    /// pause.
    /// </summary>
    private bool _wasCanvasVisibleBeforePause;
    private bool _currentAutoAdvance;
    private float _currentAutoAdvanceDelay;

    public event Action OnAdvanced;
    public event Action OnTypingStarted;
    public event Action OnTypingCompleted;
    public event Action<char> OnCharacterRevealed;

    private void Awake()
    {
        ConfigureTextShadow();
    }

    public void Configure(float charactersPerSecond, Camera eventCamera)
    {
        _charactersPerSecond = Mathf.Max(1f, charactersPerSecond);

        ApplyResolutionScaling();
        ApplyScreenLayout();

        // Overlay canvases ignore worldCamera. Other render modes need it so the raycaster can map
        // pointer positions.
        if (_canvas != null && _canvas.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            _canvas.worldCamera = eventCamera;
        }

        // Configure leaves the bubble hidden and without fragments until Show is called.
        HideImmediate();
    }

    public bool Show(string text, DialogueEmotion emotion, bool optionalChatter = false)
    {
        if (_text == null || _bubbleVisual == null)
        {
            Debug.LogError("[DialogueBubble] Prefab is missing Bubble Visual or TMP Text reference.");
            return false;
        }

        // StartCoroutine cannot run on an inactive object, so Show refuses here before changing
        // any state.
        if (!isActiveAndEnabled)
        {
            Debug.LogWarning("[DialogueBubble] Show skipped because the bubble hierarchy is inactive.");
            return false;
        }

        // Null or whitespace-only text becomes a single ellipsis fragment. Example:
        // "Hello\r\n\r\nWorld" splits into "Hello", "" and "World", and dropping the empty line
        // leaves two fragments.
        BuildFragments(string.IsNullOrWhiteSpace(text) ? "…" : text.Trim());
        // Example: optionalChatter true with _autoAdvance false still auto-advances, after 2.75 s
        // by default instead of 3.5 s.
        _currentAutoAdvance = _autoAdvance || optionalChatter;
        _currentAutoAdvanceDelay = optionalChatter
            ? _optionalAutoAdvanceDelaySeconds
            : _autoAdvanceDelaySeconds;
        _fragmentIndex = 0;

        if (_canvas != null)
        {
            _canvas.enabled = true;
        }

        _bubbleVisual.SetActive(true);
        PresentCurrentFragment();

        return true;
    }

    public void HideImmediate()
    {
        // The coroutine stops before the list is cleared, so no pending step reads cleared
        // fragments. OnAdvanced is not raised on this path.
        StopPresentation();
        _fragments.Clear();
        _fragmentIndex = 0;

        if (_bubbleVisual != null)
        {
            _bubbleVisual.SetActive(false);
        }
        if (_canvas != null)
        {
            _canvas.enabled = false;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Clicks are ignored while paused or while the bubble is hidden; the raycaster is also
        // disabled while paused.
        if (_isPaused || _bubbleVisual == null || !_bubbleVisual.activeSelf)
        {
            return;
        }

        // A click during typing completes the fragment at once, and the next click advances.
        // Auto-advance then restarts its full delay, counted from the reveal.
        if (_isTyping)
        {
            StopPresentation();
            RevealCurrentFragment();

            if (_currentAutoAdvance)
            {
                _presentation = StartCoroutine(AutoAdvanceAfterDelay());
            }

            return;
        }

        AdvanceFragment();
    }

    private void BuildFragments(string source)
    {
        _fragments.Clear();

        // Dashes are wrapped before splitting. The tags contain no line breaks, so fragment
        // boundaries are unchanged.
        string escapedSource = ReplaceDashes(source);
        string[] split = escapedSource
            .Replace("\r\n", "\n")
            .Replace('\r', '\n')
            .Split('\n');

        foreach (string rawFragment in split)
        {
            string fragment = rawFragment.Trim();
            if (!string.IsNullOrEmpty(fragment))
            {
                _fragments.Add(fragment);
            }
        }

        if (_fragments.Count == 0)
        {
            _fragments.Add("…");
        }
    }

    /// <summary>
    /// Hyphens are replaced first. The inserted tags contain no dash characters, so the later
    /// replacements never wrap earlier output again.
    /// </summary>
    private static string ReplaceDashes(string source)
    {
        return source
            .Replace("-", DashFontOpenTag + "-" + DashFontCloseTag)
            .Replace("–", DashFontOpenTag + "–" + DashFontCloseTag)
            .Replace("—", DashFontOpenTag + "—" + DashFontCloseTag);
    }

    private void PresentCurrentFragment()
    {
        StopPresentation();
        // The index is in range here, because Show resets it to 0 on a non-empty list and
        // AdvanceFragment checks the bound first.
        _currentText = _fragments[_fragmentIndex];
        _presentation = StartCoroutine(TypeCurrentFragment());
    }

    private IEnumerator TypeCurrentFragment()
    {
        _isTyping = true;
        OnTypingStarted?.Invoke();

        _text.text = _currentText;
        _text.maxVisibleCharacters = 0;
        // Forcing the mesh update makes textInfo.characterCount describe this text and not the
        // previous one. The count excludes tags.
        _text.ForceMeshUpdate();

        int totalCharacters = _text.textInfo.characterCount;

        // The wait follows every character, including the last. Example: 7 characters at 35 per
        // second take 7 × 1/35 = 0.2 s. Each step also lasts at least one frame, so at 120 per
        // second and 60 fps the real rate drops to 60 per second.
        for (int visible = 1; visible <= totalCharacters; visible++)
        {
            _text.maxVisibleCharacters = visible;
            OnCharacterRevealed?.Invoke(_text.textInfo.characterInfo[visible - 1].character);
            yield return WaitForUnpausedSeconds(1f / _charactersPerSecond);
        }

        _isTyping = false;
        // Cleared before the auto-advance coroutine starts, so the slot ends up holding the new
        // coroutine.
        _presentation = null;
        OnTypingCompleted?.Invoke();

        if (_currentAutoAdvance)
        {
            _presentation = StartCoroutine(AutoAdvanceAfterDelay());
        }
    }

    private IEnumerator AutoAdvanceAfterDelay()
    {
        yield return WaitForUnpausedSeconds(_currentAutoAdvanceDelay);

        // Cleared so that the StopPresentation inside AdvanceFragment does not target this
        // coroutine while it is still executing.
        _presentation = null;
        AdvanceFragment();
    }

    private void AdvanceFragment()
    {
        StopPresentation();
        _fragmentIndex++;

        // Past the last fragment the index equals the count. The bubble hides and OnAdvanced fires
        // once for the whole text.
        if (_fragmentIndex < _fragments.Count)
        {
            PresentCurrentFragment();
            return;
        }

        _bubbleVisual.SetActive(false);

        if (_canvas != null)
        {
            _canvas.enabled = false;
        }

        OnAdvanced?.Invoke();
    }

    private void RevealCurrentFragment()
    {
        _text.text = _currentText;
        _text.maxVisibleCharacters = int.MaxValue;

        _isTyping = false;
        OnTypingCompleted?.Invoke();
    }

    private void StopPresentation()
    {
        if (_presentation != null)
        {
            StopCoroutine(_presentation);
        }

        _presentation = null;
        _isTyping = false;
    }

    public void SetPaused(bool paused)
    {
        // Repeating the same value returns early. Without this, a second pause would overwrite the
        // remembered visibility with false.
        if (_isPaused == paused)
        {
            return;
        }

        _isPaused = paused;

        if (_raycaster != null)
        {
            _raycaster.enabled = !paused;
        }

        if (_canvas == null)
        {
            return;
        }

        if (paused)
        {
            _wasCanvasVisibleBeforePause = _canvas.enabled;
            _canvas.enabled = false;
        }
        else
        {
            // The canvas comes back only if it was visible before the pause and the bubble is
            // still active. A bubble hidden during the pause stays hidden.
            _canvas.enabled = _wasCanvasVisibleBeforePause
                              && _bubbleVisual != null
                              && _bubbleVisual.activeSelf;
            _wasCanvasVisibleBeforePause = false;
        }
    }

    private IEnumerator WaitForUnpausedSeconds(float seconds)
    {
        float elapsed = 0f;

        // Only unscaled time spent unpaused accumulates, so Time.timeScale neither stalls nor
        // speeds the wait.
        while (elapsed < seconds)
        {
            if (!_isPaused)
            {
                elapsed += Time.unscaledDeltaTime;
            }

            yield return null;
        }
    }

    private void ApplyScreenLayout()
    {
        if (_bubbleVisual == null)
        {
            return;
        }

        RectTransform bubbleRect = _bubbleVisual.GetComponent<RectTransform>();

        if (bubbleRect == null)
        {
            return;
        }

        // Anchoring from x 0 to 1 stretches the bubble across the canvas at the chosen height. The
        // top-centre pivot makes _screenOffset move the top edge; (0, -70) puts it 70 reference
        // pixels below the anchor line.
        bubbleRect.anchorMin = new Vector2(0f, _screenAnchor.y);
        bubbleRect.anchorMax = new Vector2(1f, _screenAnchor.y);
        bubbleRect.pivot = new Vector2(0.5f, 1f);
        bubbleRect.anchoredPosition = _screenOffset;
        // A negative width in a stretched rect is subtracted from the parent width. At a 1920
        // reference width, padding 80 leaves 1920 − 160 = 1760.
        bubbleRect.sizeDelta = new Vector2(
            -2f * _horizontalScreenPadding,
            _textAreaHeight);

        if (_text != null)
        {
            _text.horizontalAlignment = HorizontalAlignmentOptions.Center;
            _text.verticalAlignment = VerticalAlignmentOptions.Top;
            _text.margin = Vector4.zero;
            _text.enableAutoSizing = false;

            if (_fontSizeOverride > 0f)
            {
                _text.fontSize = _fontSizeOverride;
            }

            _text.color = _fontColor;
        }
    }

    private void ApplyResolutionScaling()
    {
        CanvasScaler canvasScaler = GetComponent<CanvasScaler>();

        if (canvasScaler == null)
        {
            return;
        }

        canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // Each component is clamped to 1, so a zero entered in the inspector cannot produce a zero
        // reference resolution.
        canvasScaler.referenceResolution = new Vector2(
            Mathf.Max(1f, _referenceResolution.x),
            Mathf.Max(1f, _referenceResolution.y));
        canvasScaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
        canvasScaler.matchWidthOrHeight = Mathf.Clamp01(_matchWidthOrHeight);
    }

    private void ConfigureTextShadow()
    {
        if (_text == null)
        {
            return;
        }

        // Reuses a Shadow already on the text object instead of adding a second one.
        Shadow shadow = _text.GetComponent<Shadow>();

        if (shadow == null)
        {
            shadow = _text.gameObject.AddComponent<Shadow>();
        }

        shadow.effectColor = _textShadowColor;
        shadow.effectDistance = _textShadowDistance;
        shadow.useGraphicAlpha = true;
    }
}
