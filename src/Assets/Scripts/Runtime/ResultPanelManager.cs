/*
 * Shows a victory or defeat overlay when location events fire, pausing the game and fading the
 * panel in over a blurred snapshot of the screen. Event handlers feed ShowResult, which plays the
 * result music, fills in the texts and starts a coroutine that hides the panel, captures the
 * screen and fades the panel in using unscaled time. The panel's extra visuals are created once in
 * BuildVisuals and reused. The captured texture is owned here and destroyed before each new
 * capture, on reset and on destroy. The restart and menu buttons restore normal time before
 * handing off to the scene loader.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ResultPanelManager : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private GameObject _resultPanel;
    [SerializeField] private TMP_Text _resultText;

    [Header("Visual Style")]
    [SerializeField] private TMP_FontAsset _uiFont;
    [SerializeField] private Material _backdropBlurMaterial;

    [Header("Buttons")]
    [SerializeField] private SceneLoader _sceneLoader;

    [Header("Audio")]
    [SerializeField] private AudioClip _winMusic;
    [SerializeField] private AudioClip _gameOverMusic;

    /// <summary>
    /// Set by a defeat and cleared only by ResetForNewBattle, so a completion event arriving after
    /// a failure cannot replace the defeat screen.
    /// </summary>
    private bool _runFailed;
    private bool _visualsBuilt;
    private RawImage _blurredBackdrop;
    private TextMeshProUGUI _subtitleText;
    private CanvasGroup _canvasGroup;
    /// <summary>
    /// Screenshot texture created by ScreenCapture; this class must destroy it, which
    /// ReleaseBackdropCapture does.
    /// </summary>
    private Texture2D _capturedBackdrop;
    /// <summary>
    /// Per-instance copy of the serialized blur material, so the shared asset is never changed;
    /// destroyed in OnDestroy.
    /// </summary>
    private Material _runtimeBlurMaterial;
    private Coroutine _showRoutine;

    private void Awake()
    {
        BuildVisuals();

        if (_resultPanel != null)
            _resultPanel.SetActive(false);

        // timeScale is global and survives scene loads, so it is reset here in case an earlier
        // result pause left it at 0.
        Time.timeScale = 1f;
    }

    private void OnEnable()
    {
        LocationEvents.OnLocationCompleted += ShowVictory;
        LocationEvents.OnRunFailed += ShowDefeat;
    }

    private void OnDisable()
    {
        LocationEvents.OnLocationCompleted -= ShowVictory;
        LocationEvents.OnRunFailed -= ShowDefeat;
    }

    private void OnDestroy()
    {
        ReleaseBackdropCapture();
        if (_runtimeBlurMaterial != null)
            Destroy(_runtimeBlurMaterial);
    }

    private void ShowVictory(string _)
    {
        // Once the run has failed, later completion events are ignored until ResetForNewBattle.
        if (_runFailed)
            return;

        ShowResult(true);
    }

    private void ShowDefeat()
    {
        _runFailed = true;
        ShowResult(false);
    }

    public void ShowResult(bool isVictory)
    {
        // Music is handled before the panel check, so the result track still plays when no panel
        // is assigned.
        PlayResultMusic(isVictory);

        if (_resultPanel == null)
            return;

        BuildVisuals();
        ApplyResultCopy(isVictory);

        // Pauses gameplay; the fade coroutine runs on unscaled time so it still advances.
        Time.timeScale = 0f;

        // Stopping an earlier show keeps two fades from fighting over the same CanvasGroup when
        // results arrive back to back.
        if (_showRoutine != null)
            StopCoroutine(_showRoutine);

        _showRoutine = StartCoroutine(ShowResultRoutine());
    }

    public void ResetForNewBattle()
    {
        _runFailed = false;
        if (_showRoutine != null)
        {
            StopCoroutine(_showRoutine);
            _showRoutine = null;
        }
        if (_resultPanel != null)
            _resultPanel.SetActive(false);

        // Frees the screenshot so it is not kept in memory while the panel is hidden.
        ReleaseBackdropCapture();

        Time.timeScale = 1f;
    }

    public void OnRestartButton()
    {
        // Time is restored before loading, because a scene loaded at timeScale 0 would start
        // paused.
        Time.timeScale = 1f;

        if (_sceneLoader != null)
            _sceneLoader.ReloadCurrentScene();
        else
            Debug.LogError("SceneLoader not assigned!");
    }

    public void OnMenuButton()
    {
        Time.timeScale = 1f;

        if (_sceneLoader != null)
            _sceneLoader.LoadMainMenu();
        else
            Debug.LogError("SceneLoader not assigned!");
    }

    /// <summary>
    /// Current music is stopped before the clip check, so a missing clip leaves silence rather than
    /// the battle track.
    /// </summary>
    private void PlayResultMusic(bool isVictory)
    {
        AudioClip clip = isVictory ? _winMusic : _gameOverMusic;
        AudioManager audioManager = AudioManager.Instance;

        if (audioManager == null)
        {
            Debug.LogWarning("ResultPanelManager: AudioManager instance was not found!");
            return;
        }

        audioManager.StopMusic();

        if (clip == null)
        {
            Debug.LogWarning($"ResultPanelManager: {(isVictory ? "Win Music" : "Game Over Music")} is not assigned!");
            return;
        }

        audioManager.PlayMusic(clip, false, true);
    }

    private IEnumerator ShowResultRoutine()
    {
        // The panel is hidden before the capture so the screenshot shows only the game, not an
        // earlier result screen.
        _resultPanel.SetActive(false);
        ReleaseBackdropCapture();

        // CaptureScreenshotAsTexture has to run after rendering has finished, which is what
        // waiting for end of frame provides.
        yield return new WaitForEndOfFrame();
        _capturedBackdrop = ScreenCapture.CaptureScreenshotAsTexture();

        if (_blurredBackdrop != null)
            _blurredBackdrop.texture = _capturedBackdrop;

        _resultPanel.SetActive(true);
        _canvasGroup.alpha = 0f;
        _canvasGroup.interactable = false;
        // Raycasts are blocked right away while interaction stays off, so clicks during the fade
        // reach neither the game nor the buttons.
        _canvasGroup.blocksRaycasts = true;

        const float fadeDuration = 0.24f;
        float elapsed = 0f;
        // Uses unscaledDeltaTime because timeScale is 0. At 60 fps each step adds about 0.0167 s;
        // at elapsed 0.12, t is 0.5 and SmoothStep gives alpha 0.5, so the fade finishes in about
        // 15 frames.
        while (elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / fadeDuration);
            _canvasGroup.alpha = Mathf.SmoothStep(0f, 1f, t);
            yield return null;
        }

        // Sets exact final values, because the last loop step may leave alpha just short of 1.
        _canvasGroup.alpha = 1f;
        _canvasGroup.interactable = true;
        _showRoutine = null;
    }

    private void BuildVisuals()
    {
        // Runs once per instance; both Awake and ShowResult call it, and later calls return here.
        if (_visualsBuilt || _resultPanel == null)
            return;

        // The flag is set before the RectTransform check, so a panel without one is not tried
        // again on every result.
        _visualsBuilt = true;

        RectTransform panelRect = _resultPanel.transform as RectTransform;
        if (panelRect == null)
            return;

        Stretch(panelRect);

        Image panelImage = _resultPanel.GetComponent<Image>();
        if (panelImage != null)
        {
            // A dark, mostly opaque tint over the whole screen, drawn above the game view.
            panelImage.color = new Color(0.015f, 0.018f, 0.03f, 0.78f);
            panelImage.raycastTarget = true;
        }

        _canvasGroup = _resultPanel.GetComponent<CanvasGroup>();
        if (_canvasGroup == null)
            _canvasGroup = _resultPanel.AddComponent<CanvasGroup>();

        _blurredBackdrop = CreateRawImage(panelRect, "ResultBlurredBackdrop");
        Stretch(_blurredBackdrop.rectTransform);
        _blurredBackdrop.raycastTarget = false;
        _blurredBackdrop.color = Color.white;
        // Sibling order sets draw order: backdrop first, window plate at index 1, then accents,
        // and finally the title and buttons moved to the end so they draw on top.
        _blurredBackdrop.transform.SetAsFirstSibling();

        if (_backdropBlurMaterial != null)
        {
            _runtimeBlurMaterial = new Material(_backdropBlurMaterial)
            {
                name = "Result Backdrop Blur (Runtime)"
            };
            _blurredBackdrop.material = _runtimeBlurMaterial;
        }

        Image windowPlate = CreateImage(panelRect, "ResultWindow");
        // Anchors are fractions of the panel, so 0.25 to 0.75 by 0.18 to 0.82 makes a window half
        // the panel wide and 64% of its height, centred.
        SetRect(windowPlate.rectTransform, new Vector2(0.25f, 0.18f), new Vector2(0.75f, 0.82f));
        windowPlate.color = new Color(0.012f, 0.014f, 0.026f, 0.90f);
        windowPlate.raycastTarget = true;
        windowPlate.transform.SetSiblingIndex(1);

        Outline plateOutline = windowPlate.gameObject.AddComponent<Outline>();
        plateOutline.effectColor = UIThemePalette.WithAlpha(UIThemePalette.Backdrop, 0.78f);
        plateOutline.effectDistance = new Vector2(2f, -2f);
        plateOutline.useGraphicAlpha = true;

        CreateAccent(panelRect, "ResultTopAccent", new Vector2(0.29f, 0.735f), new Vector2(0.71f, 0.739f));
        CreateAccent(panelRect, "ResultBottomAccent", new Vector2(0.34f, 0.205f), new Vector2(0.66f, 0.209f));

        StyleResultTitle(panelRect);

        _subtitleText = CreateText(panelRect, "ResultSubtitle");
        SetRect(_subtitleText.rectTransform, new Vector2(0.31f, 0.505f), new Vector2(0.69f, 0.575f));
        // Falls back to the title's font when no UI font is assigned; with neither, the font is
        // left null.
        _subtitleText.font = _uiFont != null ? _uiFont : _resultText?.font;
        _subtitleText.fontSize = 22f;
        _subtitleText.fontStyle = FontStyles.Normal;
        _subtitleText.characterSpacing = 6f;
        _subtitleText.alignment = TextAlignmentOptions.Center;
        _subtitleText.color = UIThemePalette.WithAlpha(UIThemePalette.Text, 0.72f);
        _subtitleText.raycastTarget = false;

        StyleButton(panelRect, "ResetButton", "НАЧАТЬ ЗАНОВО", new Vector2(0.34f, 0.355f), new Vector2(0.66f, 0.43f));
        StyleButton(panelRect, "MenuButton", "ГЛАВНОЕ МЕНЮ", new Vector2(0.34f, 0.255f), new Vector2(0.66f, 0.33f));
    }

    private void StyleResultTitle(RectTransform root)
    {
        if (_resultText == null)
            return;

        RectTransform titleRect = _resultText.rectTransform;
        // Reparents the existing title under the panel root so its anchors are measured against
        // the full-screen panel.
        titleRect.SetParent(root, false);
        SetRect(titleRect, new Vector2(0.28f, 0.59f), new Vector2(0.72f, 0.71f));

        _resultText.font = _uiFont != null ? _uiFont : _resultText.font;
        _resultText.fontSize = 72f;
        // Auto sizing lets long titles shrink from 72 down to 42 instead of overflowing the
        // 0.44-wide title area.
        _resultText.enableAutoSizing = true;
        _resultText.fontSizeMin = 42f;
        _resultText.fontSizeMax = 72f;
        _resultText.fontStyle = FontStyles.Bold;
        _resultText.characterSpacing = 5f;
        _resultText.alignment = TextAlignmentOptions.Center;
        _resultText.color = UIThemePalette.Text;
        _resultText.raycastTarget = false;
        _resultText.transform.SetAsLastSibling();
    }

    private void StyleButton(RectTransform root, string objectName, string label, Vector2 min, Vector2 max)
    {
        // Transform.Find with a plain name looks only at direct children of the panel; if no
        // Button is found, the button is left unstyled.
        Transform t = root.Find(objectName);
        Button button = t != null ? t.GetComponent<Button>() : null;
        if (button == null)
            return;

        SetRect(button.transform as RectTransform, min, max);
        // With navigation turned off, keyboard and gamepad input cannot move selection between the
        // two buttons.
        button.navigation = new Navigation { mode = Navigation.Mode.None };

        Image image = button.GetComponent<Image>();
        if (image != null)
        {
            image.color = UIThemePalette.WithAlpha(UIThemePalette.Backdrop, 0.24f);
            image.sprite = null;
            image.type = Image.Type.Simple;

            Outline outline = image.GetComponent<Outline>();
            if (outline == null)
                outline = image.gameObject.AddComponent<Outline>();

            outline.effectColor = UIThemePalette.WithAlpha(UIThemePalette.Backdrop, 0.90f);
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;
        }

        // ColorBlock is a struct, so it is edited as a copy and then assigned back for the change
        // to apply.
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1.22f, 1.22f, 1.22f, 1f);
        colors.pressedColor = new Color(0.78f, 0.78f, 0.86f, 1f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(0.45f, 0.45f, 0.50f, 0.45f);
        colors.fadeDuration = 0.12f;
        button.colors = colors;

        // The search includes inactive children, so a label that is currently hidden still gets
        // its text and style.
        TMP_Text text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.text = label;
            text.font = _uiFont != null ? _uiFont : text.font;
            text.fontSize = 30f;
            text.fontStyle = FontStyles.Normal;
            text.characterSpacing = 4f;
            text.alignment = TextAlignmentOptions.Center;
            text.color = UIThemePalette.Text;
            text.raycastTarget = false;
            Stretch(text.rectTransform);
        }

        button.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Called on every show, so the title and subtitle always match the latest result, even though
    /// the visuals are built only once.
    /// </summary>
    private void ApplyResultCopy(bool isVictory)
    {
        if (_resultText != null)
        {
            _resultText.text = isVictory ? "ПОБЕДА" : "ПОРАЖЕНИЕ";
            _resultText.color = UIThemePalette.Text;
        }

        if (_subtitleText != null)
            _subtitleText.text = isVictory
                ? "ИСПЫТАНИЕ ЗАВЕРШЕНО"
                : "ПОПЫТКА ОКОНЧЕНА";
    }

    private void ReleaseBackdropCapture()
    {
        // The RawImage reference is cleared before the texture is destroyed, so the image never
        // points at a destroyed texture.
        if (_blurredBackdrop != null)
            _blurredBackdrop.texture = null;

        if (_capturedBackdrop != null)
        {
            Destroy(_capturedBackdrop);
            _capturedBackdrop = null;
        }
    }

    private static RawImage CreateRawImage(Transform parent, string name)
    {
        // The new object takes the parent's layer so it renders with the rest of the UI.
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(RawImage))
        {
            layer = parent.gameObject.layer
        };
        // worldPositionStays false keeps local values, leaving layout to the anchors that SetRect
        // applies next.
        go.transform.SetParent(parent, false);
        return go.GetComponent<RawImage>();
    }

    private static Image CreateImage(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
        {
            layer = parent.gameObject.layer
        };
        go.transform.SetParent(parent, false);
        return go.GetComponent<Image>();
    }

    private static TextMeshProUGUI CreateText(Transform parent, string name)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI))
        {
            layer = parent.gameObject.layer
        };
        go.transform.SetParent(parent, false);
        return go.GetComponent<TextMeshProUGUI>();
    }

    private static void CreateAccent(RectTransform parent, string name, Vector2 min, Vector2 max)
    {
        Image accent = CreateImage(parent, name);
        SetRect(accent.rectTransform, min, max);
        accent.color = UIThemePalette.WithAlpha(UIThemePalette.Backdrop, 0.90f);
        accent.raycastTarget = false;
    }

    private static void Stretch(RectTransform rect)
    {
        SetRect(rect, Vector2.zero, Vector2.one);
    }

    /// <summary>
    /// With position and size delta at zero, the rect fills exactly the anchor region; min and max
    /// are fractions of the parent's size.
    /// </summary>
    private static void SetRect(RectTransform rect, Vector2 min, Vector2 max)
    {
        if (rect == null)
            return;

        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
        rect.localScale = Vector3.one;
    }
}
