/*
 * Builds and runs a full-screen credits overlay on the menu Canvas. Create finds or instantiates
 * the panel, Initialize either binds an existing hierarchy or builds one in code, and
 * PopulateCredits clones a hidden entry template once per credit. Opening hides the cursor, waits
 * for the end of the frame, captures the screen into a texture shown through a blur material, then
 * fades and scales the window in with DOTween; input and the back button are enabled only when
 * that tween completes. Closing fades out, and FinishClose deactivates the object, frees the
 * capture and unregisters from the escape registry. The _isOpen and _isClosing flags gate every
 * entry point, while OnDisable and OnDestroy release the coroutine, tweens, texture and material.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Runtime UI for the credits label in the main menu.
/// It blurs the already-rendered menu frame and displays scrollable top-to-bottom credits.
/// The panel's source of truth is the prefab saved in Resources. The runtime code creates a
/// temporary fallback tree only if that prefab is missing its hierarchy; it never saves assets.
/// </summary>
[DisallowMultipleComponent]
public sealed class CreditsPanelController : MonoBehaviour, IEscapeDismissible
{
    /// <summary>
    /// Resources path of the CreditsData asset that PopulateCredits reads; the prefab path below is
    /// read only by Create.
    /// </summary>
    private const string CreditsResourcePath = "Credits/CreditsData";
    private const string CreditsPrefabResourcePath = "UI/CreditsPanel";
    /// <summary>
    /// Looked up only when CreateBlurMaterial receives no template material.
    /// </summary>
    private const string BlurShaderName = "UI/RAID Backdrop Blur";
    /// <summary>
    /// Durations in seconds. Both sequences use SetUpdate(true), so they run on unscaled time and
    /// still play when Time.timeScale is zero.
    /// </summary>
    private const float OpenDuration = 0.32f;
    private const float CloseDuration = 0.22f;

    /// <summary>
    /// Written to the _BlurSize property of every blur material this class creates.
    /// </summary>
    private const float StrongBlurSize = 18f;

    public bool IsOpen => _isOpen;

    private Canvas _canvas;
    private CanvasGroup _canvasGroup;
    private RawImage _blurredBackdrop;
    private RectTransform _window;
    private RectTransform _content;
    private RectTransform _entryTemplate;
    private ScrollRect _scrollRect;
    private TextMeshProUGUI _scrollHint;
    private Button _backButton;
    private Material _blurMaterial;
    /// <summary>
    /// Screenshot owned by this component; ReleaseCapture destroys it and clears the backdrop's
    /// reference to it.
    /// </summary>
    private Texture2D _capturedFrame;
    /// <summary>
    /// Set while CaptureAndAnimateOpen waits for the end of the frame; the coroutine clears it
    /// after the wait, or StopCaptureRoutine clears it.
    /// </summary>
    private Coroutine _captureRoutine;
    /// <summary>
    /// Current open or close sequence. KillTransition stops it before a new one starts, so two
    /// tweens never drive alpha and scale at the same time.
    /// </summary>
    private Sequence _transition;

    private bool _isOpen;
    /// <summary>
    /// True between Close and FinishClose. Update, Close and the open-completion callback all check
    /// it, so a close in progress is neither restarted nor undone.
    /// </summary>
    private bool _isClosing;
    /// <summary>
    /// Records that this instance hid the cursor, so the restore call shows it again only once, and
    /// only if it was hidden here.
    /// </summary>
    private bool _cursorHiddenForCapture;
    private bool _initialized;
    /// <summary>
    /// Prevents entries from being added twice when Create runs again on a panel that is already
    /// initialised.
    /// </summary>
    private bool _creditsPopulated;

    /// <summary>
    /// Creates the panel below the menu Canvas. This is the only entry point that populates
    /// credits, and it does so exactly once.
    /// </summary>
    public static CreditsPanelController Create(Button authorsButton)
    {
        // A null button returns null without logging anything.
        if (authorsButton == null)
        {
            return null;
        }

        Canvas canvas = authorsButton.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            Debug.LogError($"[{nameof(CreditsPanelController)}] AuthorsBTN is not under a Canvas.", authorsButton);
            return null;
        }

        // Takes the font from the first TMP_Text under the button, including inactive ones, so the
        // panel matches the menu; a null font falls back to the TMP default in Initialize.
        TMP_FontAsset font = authorsButton.GetComponentInChildren<TMP_Text>(true)?.font;
        // Reuses the material of the menu's own BlurredBackdrop image as the blur template when
        // that image exists.
        RawImage sourceBlur = canvas.transform.Find("BlurredBackdrop")?.GetComponent<RawImage>();
        Material sourceBlurMaterial = sourceBlur != null ? sourceBlur.material : null;

        // A panel left by an earlier call, or already in the scene, is reused instead of
        // duplicated; Initialize then only adds credits if they are still missing.
        Transform existing = canvas.transform.Find("CreditsPanel");
        CreditsPanelController panel = existing != null ? existing.GetComponent<CreditsPanelController>() : null;

        if (panel == null)
        {
            GameObject panelPrefab = Resources.Load<GameObject>(CreditsPrefabResourcePath);
            if (panelPrefab != null)
            {
                // worldPositionStays false keeps the prefab's anchors relative to the canvas. The
                // object is deactivated at once so it stays hidden until Open.
                GameObject panelObject = Object.Instantiate(panelPrefab, canvas.transform, false);
                panelObject.name = "CreditsPanel";
                panelObject.SetActive(false);
                panel = panelObject.GetComponent<CreditsPanelController>();
                if (panel == null)
                {
                    // A prefab without the component still works: Initialize binds its hierarchy
                    // by child names.
                    panel = panelObject.AddComponent<CreditsPanelController>();
                }
            }
            else
            {
                // Used when the prefab asset is missing. The empty stretched root has no
                // CreditsWindow child, so Initialize builds the whole view in code.
                GameObject root = CreateRoot(canvas.transform, canvas.gameObject.layer);
                panel = root.AddComponent<CreditsPanelController>();
            }
        }

        panel.Initialize(canvas, font, sourceBlurMaterial, true);
        return panel;
    }

    /// <summary>
    /// Builds a scene-ready editable layout. It deliberately does not load credits data,
    /// so opening the Unity scene cannot duplicate runtime entries.
    /// </summary>
    public static GameObject CreateEditableLayout(TMP_FontAsset font, Material blurTemplate)
    {
        // Layer 5 is Unity's built-in UI layer. The root has no parent and is activated, unlike
        // runtime panels, so the layout is visible for editing.
        GameObject root = CreateRoot(null, 5);
        CreditsPanelController panel = root.AddComponent<CreditsPanelController>();
        panel.Initialize(null, font, blurTemplate, false);
        root.SetActive(true);
        return root;
    }

    private static GameObject CreateRoot(Transform parent, int layer)
    {
        // The CanvasGroup is added here because Initialize reads it with GetComponent and
        // immediately sets its alpha.
        GameObject root = new GameObject("CreditsPanel", typeof(RectTransform), typeof(CanvasGroup));
        root.layer = layer;
        if (parent != null)
        {
            root.transform.SetParent(parent, false);
        }

        Stretch((RectTransform)root.transform);
        root.SetActive(false);
        return root;
    }

    private void Initialize(Canvas canvas, TMP_FontAsset font, Material blurTemplate, bool populateCredits)
    {
        // On a second call nothing is rebound and no second listener is added; only credits that
        // are still missing get created.
        if (_initialized)
        {
            if (populateCredits && !_creditsPopulated)
            {
                PopulateCredits(font);
            }
            return;
        }

        _initialized = true;
        _canvas = canvas;
        _canvasGroup = GetComponent<CanvasGroup>();
        // Starts transparent, non-interactive and non-blocking, so the menu behind stays usable
        // until Open.
        _canvasGroup.alpha = 0f;
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = false;

        if (font == null)
        {
            font = TMP_Settings.defaultFontAsset;
        }

        // A CreditsWindow child decides the path: bind an existing prefab or editable hierarchy,
        // or build everything from scratch.
        if (transform.Find("CreditsWindow") != null)
        {
            BindEditableView(font, blurTemplate);
        }
        else
        {
            BuildView(font, blurTemplate);
        }

        // _backButton is null only when binding failed; returning here skips both the close
        // listener and the credit entries.
        if (_backButton == null)
        {
            return;
        }

        _backButton.onClick.AddListener(Close);
        if (populateCredits)
        {
            PopulateCredits(font);
        }
    }

    public void Open()
    {
        // Ignored before Initialize and while open. A call during the fade-out is also ignored,
        // because _isOpen stays true until FinishClose.
        if (!_initialized || _isOpen)
        {
            return;
        }

        _isOpen = true;
        _isClosing = false;
        gameObject.SetActive(true);
        // As the last sibling, the panel draws above every other child of the canvas.
        transform.SetAsLastSibling();
        EscapeDismissRegistry.Register(this);
        KillTransition();
        // Drops any earlier screenshot so the new capture shows the current menu.
        ReleaseCapture();

        // The backdrop stays hidden and the panel transparent until the capture, so the
        // end-of-frame screenshot shows only the menu. blocksRaycasts is already true, so clicks
        // cannot reach the menu during the wait.
        _blurredBackdrop.gameObject.SetActive(false);
        _canvasGroup.alpha = 0f;
        _canvasGroup.interactable = false;
        _canvasGroup.blocksRaycasts = true;
        // The window starts at 96.5% scale, and the opening tween grows it to 1 with a slight
        // overshoot.
        _window.localScale = new Vector3(0.965f, 0.965f, 1f);
        _backButton.interactable = false;

        // Hides the cursor so it is not baked into the screenshot. It is restored right after the
        // capture, or on any path that cancels it.
        SetCursorVisibleForCapture(false);
        _captureRoutine = StartCoroutine(CaptureAndAnimateOpen());
    }

    public void Close()
    {
        // Repeated calls during the fade-out are ignored, for example when Escape and the back
        // button both fire.
        if (!_isOpen || _isClosing)
        {
            return;
        }

        _isClosing = true;
        // If Close runs before the capture, this stops the pending coroutine and restores the
        // cursor.
        StopCaptureRoutine();
        KillTransition();
        _canvasGroup.interactable = false;
        // Raycasts stay blocked through the fade, so clicks cannot reach the menu until
        // FinishClose deactivates the panel.
        _canvasGroup.blocksRaycasts = true;
        _backButton.interactable = false;

        _transition = DOTween.Sequence().SetUpdate(true);
        _transition.Join(_canvasGroup.DOFade(0f, CloseDuration).SetEase(Ease.InCubic));
        _transition.Join(_window.DOScale(0.98f, CloseDuration).SetEase(Ease.InCubic));
        // FinishClose runs only if the sequence completes; a Kill from KillTransition skips it.
        _transition.OnComplete(FinishClose);
    }

    public void CloseImmediately()
    {
        // Resets all state at once without a tween. It works whether the panel is open, closing or
        // already closed.
        StopCaptureRoutine();
        KillTransition();
        SetCursorVisibleForCapture(true);
        _isOpen = false;
        _isClosing = false;
        EscapeDismissRegistry.Unregister(this);
        ReleaseCapture();
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // Escape is polled only while the panel is open and not closing. Keyboard.current is null
        // when no keyboard is present.
        if (!_isOpen || _isClosing)
        {
            return;
        }

        if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            Close();
        }
    }

    private IEnumerator CaptureAndAnimateOpen()
    {
        // Waits until the frame has finished rendering, so the screenshot contains the fully drawn
        // menu.
        yield return new WaitForEndOfFrame();
        // Cleared first, so a later StopCaptureRoutine does not try to stop a coroutine that has
        // already passed its wait.
        _captureRoutine = null;

        // If the panel was closed during the wait, only the cursor is restored and nothing is
        // captured or animated.
        if (!_isOpen || _isClosing)
        {
            SetCursorVisibleForCapture(true);
            yield break;
        }

        // The capture is taken before the cursor is restored. If it returns null, the backdrop
        // stays hidden but the open animation still runs.
        _capturedFrame = ScreenCapture.CaptureScreenshotAsTexture();
        SetCursorVisibleForCapture(true);
        if (_capturedFrame != null)
        {
            _capturedFrame.name = "Credits Backdrop Capture";
            // Clamp keeps blur samples near the screen edge from wrapping around to the opposite
            // side.
            _capturedFrame.wrapMode = TextureWrapMode.Clamp;
            _blurredBackdrop.texture = _capturedFrame;
            _blurredBackdrop.gameObject.SetActive(true);
        }

        // Forces a layout rebuild so the content height includes freshly added entries before it
        // is measured.
        Canvas.ForceUpdateCanvases();
        LayoutRebuilder.ForceRebuildLayoutImmediate(_content);
        // The hint appears only when content is taller than the viewport by more than 1 unit: 900
        // against 640 shows it, 640.5 against 640 does not.
        bool canScroll = _content.rect.height > _scrollRect.viewport.rect.height + 1f;
        _scrollHint.gameObject.SetActive(canScroll);
        _scrollRect.StopMovement();
        // A normalized vertical position of 1 is the top, so every opening starts at the first
        // credit.
        _scrollRect.verticalNormalizedPosition = 1f;

        _transition = DOTween.Sequence().SetUpdate(true);
        _transition.Join(_canvasGroup.DOFade(1f, OpenDuration).SetEase(Ease.OutCubic));
        // OutBack with overshoot 1.15 lets the scale pass slightly beyond 1 on its way up from
        // 0.965 before it settles.
        _transition.Join(_window.DOScale(1f, OpenDuration).SetEase(Ease.OutBack, 1.15f));
        _transition.OnComplete(() =>
        {
            _transition = null;
            // Guards against a close that began while the tween ran; in that case input stays
            // disabled.
            if (!_isOpen || _isClosing)
            {
                return;
            }

            _canvasGroup.interactable = true;
            _canvasGroup.blocksRaycasts = true;
            _backButton.interactable = true;
        });
    }

    private void BuildView(TMP_FontAsset font, Material blurTemplate)
    {
        _blurredBackdrop = CreateRawImage(transform, "CreditsBlurredBackdrop");
        Stretch(_blurredBackdrop.rectTransform);
        // A new RawImage uses the default UI material, so the template is normally chosen; a
        // different material already on the image would be kept as the source instead.
        Material source = _blurredBackdrop.material != null && _blurredBackdrop.material != Graphic.defaultGraphicMaterial ? _blurredBackdrop.material : blurTemplate;
        _blurMaterial = CreateBlurMaterial(source);
        _blurredBackdrop.material = _blurMaterial;
        _blurredBackdrop.color = Color.white;
        // The backdrop, dimmer and window all catch raycasts, so clicks never pass through to the
        // menu underneath.
        _blurredBackdrop.raycastTarget = true;

        Image dimmer = CreateImage(transform, "CreditsDimmer");
        Stretch(dimmer.rectTransform);
        dimmer.color = new Color(0f, 0f, 0f, 0.42f);
        dimmer.raycastTarget = true;

        Image window = CreateImage(transform, "CreditsWindow");
        _window = window.rectTransform;
        // The anchors leave a 7% margin left and right and 5.5% top and bottom; SetRect zeroes the
        // offsets.
        SetRect(_window, new Vector2(0.07f, 0.055f), new Vector2(0.93f, 0.945f));
        window.sprite = null;
        window.type = Image.Type.Simple;
        window.color = new Color(0.005f, 0.005f, 0.005f, 0.82f);
        window.raycastTarget = true;

        Outline outline = window.gameObject.AddComponent<Outline>();
        outline.effectColor = new Color(0.62f, 0.62f, 0.62f, 0.26f);
        outline.effectDistance = new Vector2(2f, -2f);
        outline.useGraphicAlpha = true;

        CreateText(
            _window,
            "CreditsTitle",
            "СОЗДАТЕЛИ ИГРЫ",
            font,
            40f,
            new Vector2(0.25f, 0.875f),
            new Vector2(0.75f, 0.965f),
            UIThemePalette.Text,
            TextAlignmentOptions.Center,
            FontStyles.Bold);

        _backButton = CreateBackButton(_window, font);

        Image topRule = CreateImage(_window, "TopRule");
        SetRect(topRule.rectTransform, new Vector2(0.08f, 0.858f), new Vector2(0.92f, 0.861f));
        topRule.color = new Color(0.62f, 0.62f, 0.62f, 0.32f);
        topRule.raycastTarget = false;

        RectTransform scrollRoot = CreateRect(_window, "CreditsScrollView", typeof(ScrollRect));
        SetRect(scrollRoot, new Vector2(0.10f, 0.075f), new Vector2(0.90f, 0.840f));
        _scrollRect = scrollRoot.GetComponent<ScrollRect>();
        _scrollRect.horizontal = false;
        _scrollRect.vertical = true;
        // Elastic movement lets content overshoot the edges and spring back, and the low
        // elasticity value makes the return quick.
        _scrollRect.movementType = ScrollRect.MovementType.Elastic;
        _scrollRect.elasticity = 0.08f;
        _scrollRect.inertia = true;
        _scrollRect.decelerationRate = 0.12f;
        _scrollRect.scrollSensitivity = 55f;

        Image viewportImage = CreateImage(scrollRoot, "Viewport");
        RectTransform viewport = viewportImage.rectTransform;
        Stretch(viewport);
        viewportImage.color = new Color(0f, 0f, 0f, 0.015f);
        viewportImage.raycastTarget = true;
        // RectMask2D clips entries to the viewport. The nearly transparent image gives the
        // viewport a raycast surface, so dragging on empty space still scrolls.
        viewportImage.gameObject.AddComponent<RectMask2D>();

        _content = CreateRect(viewport, "Content", typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        // The content is anchored to the top with its pivot at the top, so the ContentSizeFitter
        // grows it downward from the viewport's top edge.
        _content.anchorMin = new Vector2(0f, 1f);
        _content.anchorMax = new Vector2(1f, 1f);
        _content.pivot = new Vector2(0.5f, 1f);
        _content.anchoredPosition = Vector2.zero;
        _content.sizeDelta = Vector2.zero;

        VerticalLayoutGroup contentLayout = _content.GetComponent<VerticalLayoutGroup>();
        contentLayout.padding = new RectOffset(24, 24, 22, 28);
        contentLayout.spacing = 14f;
        contentLayout.childAlignment = TextAnchor.UpperCenter;
        // The layout group sets child sizes from each entry's LayoutElement. Widths stretch to the
        // content width minus the 48 units of horizontal padding.
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;

        ContentSizeFitter fitter = _content.GetComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
        // Height follows the preferred size: n entries of 112 give 22 + 28 + 112n + 14(n−1). For
        // example, 3 entries give 50 + 336 + 28 = 414.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        _scrollRect.viewport = viewport;
        _scrollRect.content = _content;

        Scrollbar scrollbar = CreateScrollbar(_window);
        _scrollRect.verticalScrollbar = scrollbar;
        // AutoHide hides the scrollbar whenever the content fits inside the viewport.
        _scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        _scrollRect.verticalScrollbarSpacing = -4f;

        _scrollHint = CreateText(
            _window,
            "ScrollHint",
            "КОЛЕСО МЫШИ  •  ПЕРЕТАСКИВАНИЕ",
            font,
            16f,
            new Vector2(0.32f, 0.018f),
            new Vector2(0.68f, 0.060f),
            UIThemePalette.WithAlpha(UIThemePalette.Text, 0.72f),
            TextAlignmentOptions.Center,
            FontStyles.Normal);

        // The template is built last, inside _content, once the layout components are configured.
        _entryTemplate = CreateCreditEntryTemplate(font);
    }

    private void BindEditableView(TMP_FontAsset font, Material blurTemplate)
    {
        // Children are looked up by fixed names and paths, so renaming them in the prefab breaks
        // binding.
        _blurredBackdrop = transform.Find("CreditsBlurredBackdrop")?.GetComponent<RawImage>();
        _window = transform.Find("CreditsWindow") as RectTransform;
        _backButton = _window?.Find("BackBTN")?.GetComponent<Button>();
        _scrollRect = _window?.Find("CreditsScrollView")?.GetComponent<ScrollRect>();
        _content = _scrollRect?.transform.Find("Viewport/Content") as RectTransform;
        _scrollHint = _window?.Find("ScrollHint")?.GetComponent<TextMeshProUGUI>();
        _entryTemplate = _content?.Find("CreditEntryTemplate") as RectTransform;

        // If any piece is missing, this logs an error and disables the component, which stops
        // Update. Fields are left partly set, and Initialize returns before wiring the back
        // button.
        if (_blurredBackdrop == null || _window == null || _backButton == null || _scrollRect == null
            || _content == null || _scrollHint == null || _entryTemplate == null)
        {
            Debug.LogError($"[{nameof(CreditsPanelController)}] CreditsPanel prefab hierarchy is incomplete.", this);
            enabled = false;
            return;
        }

        // Hiding the template keeps the layout group from laying it out, so only the clones
        // appear.
        _entryTemplate.gameObject.SetActive(false);
        RectTransform viewport = _scrollRect.transform.Find("Viewport") as RectTransform;
        // The scrollbar is optional; if it is not found, the ScrollRect is left without one.
        Scrollbar scrollbar = _window.Find("CreditsScrollbar")?.GetComponent<Scrollbar>();
        _scrollRect.viewport = viewport;
        _scrollRect.content = _content;
        _scrollRect.verticalScrollbar = scrollbar;

        // Prefab texts take the runtime font and the theme text colour, keeping their own alpha.
        foreach (TextMeshProUGUI text in GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            text.font = font;
            text.color = UIThemePalette.WithAlpha(UIThemePalette.Text, text.color.a);
        }

        // Unlike BuildView, any material already on the prefab's backdrop is ignored and replaced
        // with a copy of the template, or with a new material from the named shader.
        _blurMaterial = CreateBlurMaterial(blurTemplate);
        _blurredBackdrop.material = _blurMaterial;
        _blurredBackdrop.color = Color.white;
    }

    private void PopulateCredits(TMP_FontAsset font)
    {
        // Without a template nothing is added, and _creditsPopulated stays false so a later
        // Initialize can try again.
        if (_entryTemplate == null)
        {
            return;
        }

        // Set before loading, so the fallback path also counts as populated.
        _creditsPopulated = true;
        CreditsData data = Resources.Load<CreditsData>(CreditsResourcePath);
        // Asset entries are used only when the asset exists and has at least one entry; otherwise
        // the built-in fallback list is used.
        if (data != null && data.Entries.Count > 0)
        {
            foreach (CreditsData.Entry entry in data.Entries)
            {
                CreateCreditEntry(entry.Nickname, entry.Role, font);
            }
            return;
        }

        Debug.LogWarning($"[{nameof(CreditsPanelController)}] CreditsData was not found or is empty. Using fallback credits.", this);
        foreach (FallbackEntry entry in FallbackEntries)
        {
            CreateCreditEntry(entry.Nickname, entry.Role, font);
        }
    }

    private void CreateCreditEntry(string nickname, string role, TMP_FontAsset font)
    {
        // A null or whitespace-only nickname is shown as "Unnamed"; any other nickname is trimmed,
        // so "  Ann " becomes "Ann".
        string displayNickname = string.IsNullOrWhiteSpace(nickname) ? "Unnamed" : nickname.Trim();
        // Clones the inactive template under _content, copying its LayoutElement and labels;
        // activating the clone adds it to the layout.
        RectTransform entry = Instantiate(_entryTemplate, _content, false);
        entry.name = "Credit_" + displayNickname;
        entry.gameObject.SetActive(true);

        // Missing Nickname or Role children are tolerated, and a null role becomes empty text.
        TextMeshProUGUI nicknameLabel = entry.Find("Nickname")?.GetComponent<TextMeshProUGUI>();
        TextMeshProUGUI roleLabel = entry.Find("Role")?.GetComponent<TextMeshProUGUI>();
        if (nicknameLabel != null)
        {
            nicknameLabel.font = font;
            nicknameLabel.text = displayNickname;
        }
        if (roleLabel != null)
        {
            roleLabel.font = font;
            roleLabel.text = role ?? string.Empty;
        }
    }

    private RectTransform CreateCreditEntryTemplate(TMP_FontAsset font)
    {
        RectTransform entry = CreateRect(_content, "CreditEntryTemplate", typeof(LayoutElement));
        LayoutElement layout = entry.GetComponent<LayoutElement>();
        // Each entry is a fixed 112 units tall. Through its anchors, the nickname fills the upper
        // 54% and the role fills the lower part.
        layout.minHeight = 112f;
        layout.preferredHeight = 112f;
        layout.flexibleHeight = 0f;

        CreateText(entry, "Nickname", "НИК", font, 42f, new Vector2(0f, 0.46f), new Vector2(1f, 1f),
            UIThemePalette.Text, TextAlignmentOptions.Center, FontStyles.Bold);
        CreateText(entry, "Role", "Роль в проекте", font, 24f, new Vector2(0.03f, 0.04f), new Vector2(0.97f, 0.47f),
            UIThemePalette.Text, TextAlignmentOptions.Center, FontStyles.Normal);

        entry.gameObject.SetActive(false);
        return entry;
    }

    private static Button CreateBackButton(Transform parent, TMP_FontAsset font)
    {
        Image image = CreateImage(parent, "BackBTN");
        RectTransform rect = image.rectTransform;
        SetRect(rect, new Vector2(0.025f, 0.895f), new Vector2(0.205f, 0.968f));
        image.sprite = null;
        image.type = Image.Type.Simple;
        image.color = new Color(0f, 0f, 0f, 0.28f);

        Button button = image.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        // Navigation mode None keeps keyboard and gamepad focus from moving to or away from the
        // button.
        button.navigation = new Navigation { mode = Navigation.Mode.None };
        // ColorBlock is a struct, so it is copied, changed and then assigned back for the change
        // to take effect.
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(0.86f, 0.86f, 0.86f, 0.95f);
        colors.pressedColor = new Color(0.68f, 0.68f, 0.68f, 0.92f);
        colors.selectedColor = colors.highlightedColor;
        colors.fadeDuration = 0.12f;
        button.colors = colors;

        CreateText(rect, "Label", "НАЗАД", font, 30f, Vector2.zero, Vector2.one,
            UIThemePalette.Text, TextAlignmentOptions.Center, FontStyles.Normal);
        return button;
    }

    private static Scrollbar CreateScrollbar(Transform parent)
    {
        Image barImage = CreateImage(parent, "CreditsScrollbar");
        RectTransform bar = barImage.rectTransform;
        SetRect(bar, new Vector2(0.917f, 0.090f), new Vector2(0.931f, 0.835f));
        barImage.sprite = null;
        barImage.type = Image.Type.Simple;
        barImage.color = new Color(0f, 0f, 0f, 0.58f);

        Scrollbar scrollbar = barImage.gameObject.AddComponent<Scrollbar>();
        // BottomToTop makes a value of 1 mean the top, matching the ScrollRect's
        // verticalNormalizedPosition of 1.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        RectTransform area = CreateRect(bar, "Sliding Area");
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        // Insets the sliding area 2 units horizontally and 3 units vertically inside the track.
        area.offsetMin = new Vector2(2f, 3f);
        area.offsetMax = new Vector2(-2f, -3f);

        Image handleImage = CreateImage(area, "Handle");
        RectTransform handle = handleImage.rectTransform;
        Stretch(handle);
        handleImage.sprite = null;
        handleImage.type = Image.Type.Simple;
        handleImage.color = UIThemePalette.WithAlpha(UIThemePalette.Text, 0.92f);

        // The scrollbar moves and resizes this handle according to the scroll value and the
        // visible fraction.
        scrollbar.handleRect = handle;
        scrollbar.targetGraphic = handleImage;
        ColorBlock colors = scrollbar.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(0.95f, 0.95f, 0.95f, 1f);
        colors.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
        scrollbar.colors = colors;
        return scrollbar;
    }

    private static TextMeshProUGUI CreateText(
        Transform parent,
        string name,
        string value,
        TMP_FontAsset font,
        float fontSize,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Color color,
        TextAlignmentOptions alignment,
        FontStyles style)
    {
        RectTransform rect = CreateRect(parent, name, typeof(CanvasRenderer), typeof(TextMeshProUGUI));
        SetRect(rect, anchorMin, anchorMax);
        TextMeshProUGUI text = rect.GetComponent<TextMeshProUGUI>();
        text.text = value;
        text.font = font;
        text.fontSize = fontSize;
        text.fontStyle = style;
        text.color = color;
        text.alignment = alignment;
        // Text wraps, and anything that still overflows the anchored rect is truncated with an
        // ellipsis. raycastTarget is off so labels never intercept clicks.
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.raycastTarget = false;
        return text;
    }

    private static Image CreateImage(Transform parent, string name)
    {
        return CreateRect(parent, name, typeof(CanvasRenderer), typeof(Image)).GetComponent<Image>();
    }

    private static RawImage CreateRawImage(Transform parent, string name)
    {
        return CreateRect(parent, name, typeof(CanvasRenderer), typeof(RawImage)).GetComponent<RawImage>();
    }

    private static RectTransform CreateRect(Transform parent, string name, params System.Type[] extraComponents)
    {
        // RectTransform goes first so the GameObject gets a RectTransform instead of a plain
        // Transform, which makes the cast on return valid.
        System.Type[] components = new System.Type[extraComponents.Length + 1];
        components[0] = typeof(RectTransform);
        System.Array.Copy(extraComponents, 0, components, 1, extraComponents.Length);

        GameObject go = new GameObject(name, components);
        // Copies the parent's layer, so parent must not be null here.
        go.layer = parent.gameObject.layer;
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private static void Stretch(RectTransform rect)
    {
        SetRect(rect, Vector2.zero, Vector2.one);
    }

    /// <summary>
    /// Zero offsets make the rect exactly match its anchor area; Stretch passes (0,0) to (1,1) to
    /// fill the parent.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax)
    {
        rect.anchorMin = anchorMin;
        rect.anchorMax = anchorMax;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        rect.localScale = Vector3.one;
    }

    private static Material CreateBlurMaterial(Material template)
    {
        // The template's shader is preferred; the named shader is looked up only when there is no
        // template. Without either, null is returned and callers assign null to the backdrop
        // material.
        Shader shader = template != null ? template.shader : Shader.Find(BlurShaderName);
        if (shader == null)
        {
            Debug.LogError($"[{nameof(CreditsPanelController)}] Shader '{BlurShaderName}' was not found.");
            return null;
        }

        // Copies the template's properties, then overrides the blur size and sets _Color to 0.25
        // grey.
        Material material = template != null ? new Material(template) : new Material(shader);
        material.name = "Credits Strong Blur (Runtime)";
        material.SetFloat("_BlurSize", StrongBlurSize);
        material.SetColor("_Color", new Color(0.25f, 0.25f, 0.25f, 1f));
        return material;
    }

    private void FinishClose()
    {
        // Runs when the close tween completes. Deactivating the object triggers OnDisable, which
        // repeats the cleanup steps.
        _transition = null;
        _isOpen = false;
        _isClosing = false;
        EscapeDismissRegistry.Unregister(this);
        ReleaseCapture();
        gameObject.SetActive(false);
    }

    private void StopCaptureRoutine()
    {
        if (_captureRoutine != null)
        {
            StopCoroutine(_captureRoutine);
            _captureRoutine = null;
        }
        // The cursor is restored even when no routine is running; the flag turns this into a no-op
        // if the cursor was not hidden here.
        SetCursorVisibleForCapture(true);
    }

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

        // Without a CursorManager nothing is hidden and the flag stays false, so the later restore
        // is skipped.
        if (CursorManager.Instance == null)
        {
            return;
        }
        CursorManager.Instance.SetVisualVisible(false);
        _cursorHiddenForCapture = true;
    }

    private void KillTransition()
    {
        if (_transition != null)
        {
            _transition.Kill();
            _transition = null;
        }
        // Also kills tweens that target the group and window directly, not just the stored
        // sequence.
        _canvasGroup?.DOKill();
        _window?.DOKill();
    }

    private void ReleaseCapture()
    {
        if (_capturedFrame == null)
        {
            return;
        }
        // The backdrop reference is cleared only if it still shows this capture; the texture is
        // destroyed either way.
        if (_blurredBackdrop != null && _blurredBackdrop.texture == _capturedFrame)
        {
            _blurredBackdrop.texture = null;
        }
        Object.Destroy(_capturedFrame);
        _capturedFrame = null;
    }

    private void OnDisable()
    {
        // Runs whenever the panel is deactivated, including by FinishClose, and releases the
        // routine, tweens and capture.
        EscapeDismissRegistry.Unregister(this);
        StopCaptureRoutine();
        KillTransition();
        ReleaseCapture();
    }

    private void OnDestroy()
    {
        // The blur material was created by this instance, so it is destroyed here along with the
        // listener.
        if (_backButton != null)
        {
            _backButton.onClick.RemoveListener(Close);
        }
        if (_blurMaterial != null)
        {
            Object.Destroy(_blurMaterial);
        }
    }

    /// <summary>
    /// Used only when CreditsData is missing or has no entries.
    /// </summary>
    private readonly struct FallbackEntry
    {
        public FallbackEntry(string nickname, string role)
        {
            Nickname = nickname;
            Role = role;
        }

        public string Nickname { get; }
        public string Role { get; }
    }

    private static readonly IReadOnlyList<FallbackEntry> FallbackEntries = new[]
    {
        new FallbackEntry("NightOwl", "Геймдизайнер — вижен-холдер"),
        new FallbackEntry("PixelRook", "Проект-менеджер — геймдизайнер"),
        new FallbackEntry("AmberFox", "2D-художник"),
        new FallbackEntry("EchoWave", "Саунд-дизайнер"),
        new FallbackEntry("StoneHare", "Геймдизайнер — тестировщик"),
        new FallbackEntry("CopperLynx", "Кодер"),
        new FallbackEntry("MossRaven", "Кодер")
    };
}
