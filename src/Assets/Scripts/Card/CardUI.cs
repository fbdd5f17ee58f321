/*
 * Drives a card's on-screen presentation. InitializeUI writes text and colors from a CardDataSO
 * and picks a visual mode, and UpdateUI refreshes cost, damage, health and description from the
 * runtime card data. Visual modes choose the hand or table artwork and which text overlays are
 * shown. MorphToVisualMode crossfades between the two artworks through a runtime shader material
 * and switches text visibility partway through. Each public mode change first completes any
 * running morph, so the artwork material and _visualMode do not lag behind. Stat changes play a
 * short scale-and-color pulse, fired either by the global card-damaged event (filtered to this
 * card) or by a direct AnimateStatChange call.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.Sprites;
using UnityEngine.UI;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;

[RequireComponent(typeof(Card))]
public class CardUI : MonoBehaviour
{
    /// <summary>
    /// Only Table selects table artwork. Hand and TableZoom both resolve the hand sprite, and only
    /// Hand shows the description.
    /// </summary>
    public enum VisualMode
    {
        Hand,
        Table,
        TableZoom
    }

    [Header("UI Elements")]
    [SerializeField] private TMP_Text _nameText;
    [SerializeField] private TMP_Text _costText;
    [SerializeField] private TMP_Text _damageText;
    [SerializeField] private TMP_Text _healthText;
    [SerializeField] private TMP_Text _cardDescriptionText;
    [SerializeField] private TMP_Text _cardTypeText;
    [SerializeField] private Image _artworkImage;

    [Header("Sprite Morph")]
    [FormerlySerializedAs("_spriteMorphStrength")] [SerializeField, Range(0f, 0.15f)] private float _spriteMorphWaveAmplitude = 0.04f;
    /// <summary>
    /// Fraction of the morph duration at which name and description visibility switch to the target
    /// mode; for example, 0.5 with a 0.4 s morph switches at 0.2 s.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float _spriteMorphContentSwapPoint = 0.5f;
    [SerializeField] private Shader _spriteMorphShader;

    [Header("Description Inner Shadow")]
    [SerializeField] private bool _useDescriptionInnerShadow = true;
    [SerializeField] private Shader _descriptionInnerShadowShader;
    [SerializeField] private Color _descriptionInnerShadowColor = new Color32(0, 0, 0, 64);
    [SerializeField, Min(0f)] private float _descriptionInnerShadowBlurPixels = 4f;
    /// <summary>
    /// Fallback stat color used when no CardDataSO is available to supply a default or decrease
    /// color.
    /// </summary>
    private static readonly Color DefaultCardStatTextColor = new Color32(255, 255, 255, 204);

    [Header("Stat Change Feedback")]
    [FormerlySerializedAs("_damagedHealthColor")]
    [Tooltip("Temporary text color when a displayed card stat decreases.")]
    [SerializeField] private Color _decreasedStatColor = new Color32(255, 182, 193, 255);
    [FormerlySerializedAs("_healedHealthColor")]
    [Tooltip("Temporary text color when a displayed card stat increases.")]
    [SerializeField] private Color _increasedStatColor = new Color32(46, 204, 113, 255);
    /// <summary>
    /// Peak scale of the stat pulse relative to the text's scale when the pulse starts; 1.2 grows a
    /// scale of 1.0 to 1.2 before it returns.
    /// </summary>
    [FormerlySerializedAs("_healthDamageScaleMultiplier")] [SerializeField, Min(1f)] private float _statChangeScaleMultiplier = 1.2f;
    [FormerlySerializedAs("_healthDamageRiseDuration")] [SerializeField, Min(0.01f)] private float _statChangeRiseDuration = 0.12f;
    [FormerlySerializedAs("_healthDamageReturnDuration")] [SerializeField, Min(0.01f)] private float _statChangeReturnDuration = 0.16f;

    /// <summary>
    /// Looks up the outline lazily, including inactive children, and caches it; when none exists it
    /// stays null and the lookup is repeated on each access.
    /// </summary>
    public CardOutline UIOutline
    {
        get
        {
            if (_cardOutline == null)
            {
                _cardOutline = gameObject.GetComponentInChildren<CardOutline>(true);
            }
            return _cardOutline;
        }
    }

    private Card _card;
    private CardData _cardData;
    private CardOutline _cardOutline;
    /// <summary>
    /// State of the pulse in progress, kept so ResetStatChangeFeedback can put the scale and color
    /// back if the pulse is cut short.
    /// </summary>
    private RectTransform _animatedStatRect;
    private Vector3 _animatedStatInitialScale;
    private Color _animatedStatDefaultColor;
    private Sequence _statChangeSequence;
    private CardDataSO _visualData;
    private VisualMode _visualMode;
    private bool _alternateVisualState;
    private Material _descriptionInnerShadowMaterial;
    private Material _spriteMorphMaterial;
    /// <summary>
    /// Material the artwork had before any morph, put back once the morph material is swapped out.
    /// </summary>
    private Material _artworkBaseMaterial;
    private Sequence _spriteMorphSequence;

    /// <summary>
    /// _cardData is captured once here, so later calls read the Card's data object as it was at
    /// Awake.
    /// </summary>
    private void Awake()
    {
        _card = GetComponent<Card>();
        _cardData = _card.Data;

        if (_artworkImage != null)
        {
            _artworkBaseMaterial = _artworkImage.material;
        }

        ConfigureDescriptionInnerShadow();
    }

    private void OnEnable()
    {
        // Subscribes only for cards that have data and a damagable component; OnDisable checks the
        // same condition so the subscribe and unsubscribe calls stay paired.
        if (_cardData != null && _card.Damagable != null)
        {
            GameEvents.OnCardDamaged += OnDamagedHandler;
        }
    }

    private void OnDisable()
    {
        if (_cardData != null && _card.Damagable != null)
        {
            GameEvents.OnCardDamaged -= OnDamagedHandler;
        }

        // Ends any pulse and restores its scale and color, so a re-enabled card does not keep a
        // half-grown stat.
        ResetStatChangeFeedback();
    }

    private void OnDestroy()
    {
        // The morph is killed without completing. The two materials created at runtime belong to
        // this component and are destroyed with it.
        _spriteMorphSequence?.Kill();

        if (_descriptionInnerShadowMaterial != null)
        {
            Destroy(_descriptionInnerShadowMaterial);
        }

        if (_spriteMorphMaterial != null)
        {
            Destroy(_spriteMorphMaterial);
        }
    }

    /// <summary>
    /// Null data leaves the UI untouched. The alternate state is reset before sprites and colors
    /// are resolved. UpdateUI then rewrites cost, damage and colors from the runtime data when a
    /// CardData exists.
    /// </summary>
    public void InitializeUI(CardDataSO data, VisualMode visualMode = VisualMode.Hand)
    {
        if (data == null) return;

        _visualData = data;
        _alternateVisualState = false;
        if (_nameText != null)
        {
            _nameText.text = data.cardName;
        }

        if (_costText != null)
        {
            _costText.text = data.cost.ToString();
            _costText.gameObject.SetActive(!data.hideCost);
        }
        ApplyTextColors(data);
        if (_cardTypeText != null)
        {
            // Fixed label for each known card type; any other type clears the text.
            _cardTypeText.text = data.cardType switch
            {
                CardType.Creature => "Существо",
                CardType.Spell => "Заклинание",
                CardType.Landscape => "Объект",
                _ => ""
            };
        }

        if (_damageText != null)
        {
            _damageText.text = data.damage.ToString();
        }

        SetVisualMode(visualMode);
        UpdateUI();
    }

    public void SetVisualMode(VisualMode mode)
    {
        // Finishes a running morph first, so its OnComplete applies its own mode before this one
        // overrides it.
        CompleteSpriteMorph();
        ApplyVisualMode(mode);
    }

    public void SetAlternateVisualState(bool active)
    {
        if (_alternateVisualState == active)
        {
            return;
        }

        // The morph is completed under the old alternate state before the flag changes and sprites
        // and colors are resolved again.
        CompleteSpriteMorph();
        _alternateVisualState = active;
        ApplyTextColors(_visualData);
        ApplyVisualMode(_visualMode);
    }

    /// <summary>
    /// Crossfades the artwork between hand and table atlases while respecting
    /// each mode's independent name/description visibility.
    /// </summary>
    public Tween MorphToVisualMode(
        VisualMode mode,
        float duration,
        AnimationCurve ease,
        bool independentUpdate = false)
    {
        // Completing the previous morph first makes its target mode the starting mode compared
        // below.
        CompleteSpriteMorph();

        // Switches instantly when already in the mode, when the duration is not positive, or when
        // the morph cannot be prepared. Returning null tells the caller there is no tween to wait
        // on.
        if (_visualMode == mode || duration <= 0f || !TryPrepareSpriteMorph(mode))
        {
            ApplyVisualMode(mode);
            return null;
        }

        // independentUpdate makes the sequence ignore Time.timeScale.
        _spriteMorphSequence = DOTween.Sequence().SetUpdate(independentUpdate);
        Tween progressTween = DOVirtual.Float(0f, 1f, duration, value =>
        {
            if (_spriteMorphMaterial != null)
            {
                _spriteMorphMaterial.SetFloat("_Progress", value);
            }
        }).SetEase(TweenEaseUtility.Resolve(ease));
        _spriteMorphSequence.Append(progressTween);
        _spriteMorphSequence.InsertCallback(duration * _spriteMorphContentSwapPoint, () => ApplyContentVisibility(mode));
        // _visualMode keeps the old mode until here; ApplyVisualMode then sets the target sprite
        // and puts back the base material.
        _spriteMorphSequence.OnComplete(() =>
        {
            _spriteMorphSequence = null;
            ApplyVisualMode(mode);
        });

        return _spriteMorphSequence;
    }

    /// <summary>
    /// Records the mode before the data check, so the mode is kept even while no visual data is
    /// set.
    /// </summary>
    private void ApplyVisualMode(VisualMode mode)
    {
        _visualMode = mode;
        if (_visualData == null)
        {
            return;
        }

        ApplyTextColors(_visualData);
        Sprite artworkSprite = ResolveSprite(mode);
        if (_artworkImage != null)
        {
            _artworkImage.sprite = artworkSprite;
        }

        RestoreArtworkMaterial();
        ApplyContentVisibility(mode);
    }
    /// <summary>
    /// Runtime values (damage, max and current health) come from _cardData and static ones from its
    /// CardDataSO. The description is formatted with the runtime damage and max health.
    /// </summary>
    public void UpdateUI()
    {
        if (_card == null || _cardData == null) return;

        CardDataSO data = _cardData.Data;
        if (data == null) return;
        ApplyTextColors(data);
        if (_costText != null)
        {
            _costText.text = data.cost.ToString();
            _costText.gameObject.SetActive(!data.hideCost);
        }

        // Spells never show health and show damage only while runtime damage is above zero, so a
        // spell with Damage 0 hides it. Creatures always show damage; Landscape cards show health
        // but not damage.
        var isShowHealth = data.cardType != CardType.Spell;
        var isShowDamage = (data.cardType == CardType.Creature) 
                           || (data.cardType == CardType.Spell && _cardData.Damage > 0);
        
        if (_healthText != null)
        {
            _healthText.gameObject.SetActive(isShowHealth);
        }
        if (_damageText != null)
        {
            _damageText.gameObject.SetActive(isShowDamage);
        } 

        if (_cardDescriptionText != null)
        {
            _cardDescriptionText.text = data.FormatDescription(_cardData.Damage, _cardData.MaxHealth);
        }
        if (_damageText != null)
        {
            _damageText.text = _cardData.Damage.ToString();
            _damageText.color = data.damageColor;
        }

        if (_healthText != null)
        {
            _healthText.text = _cardData.CurrentHealth.ToString();
            _healthText.color = data.healthColor;
        }
    }

    /// <summary>
    /// Health maps to the health text and every other stat to the damage text. Missing or hidden
    /// text skips the pulse but still invokes completed, so callers waiting on it are not stalled.
    /// The new value is written at once, and equal values get the decrease color.
    /// </summary>
    public void AnimateStatChange(
        CardRuntimeStat stat,
        int previousValue,
        int currentValue,
        Action completed = null)
    {
        TMP_Text target = stat == CardRuntimeStat.Health ? _healthText : _damageText;
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            completed?.Invoke();
            return;
        }

        ResetStatChangeFeedback();
        target.text = currentValue.ToString();
        Color defaultColor = GetDefaultStatColor(stat);
        Color feedbackColor = currentValue > previousValue ? _increasedStatColor : GetDecreaseStatColor(_visualData);
        PlayStatChangeFeedback(target, feedbackColor, defaultColor, true, completed);
    }
    /// <summary>
    /// The outline color stays unchanged when no color is passed.
    /// </summary>
    public void SetOutline(bool visible, Color? color = null)
    {
        if (UIOutline == null)
        {
            return;
        }

        UIOutline.OutlineVisible = visible;
        if (color.HasValue)
        {
            UIOutline.OutlineColor = color.Value;
        }
    }

    /// <summary>
    /// Resolves the sprites for the current and target modes under the current alternate state.
    /// Returns false without touching the image when anything is missing or both modes share one
    /// sprite. The material is created once and reused. _MeshUvRect uses the from-sprite because
    /// the image is set to render that sprite's mesh during the morph.
    /// </summary>
    private bool TryPrepareSpriteMorph(VisualMode targetMode)
    {
        if (_visualData == null
            || _artworkImage == null
            || _spriteMorphShader == null)
        {
            return false;
        }

        Sprite fromSprite = ResolveSprite(_visualMode);
        Sprite toSprite = ResolveSprite(targetMode);
        if (fromSprite == null || toSprite == null || fromSprite == toSprite)
        {
            return false;
        }

        if (_spriteMorphMaterial == null)
        {
            _spriteMorphMaterial = new Material(_spriteMorphShader)
            {
                name = "Card Sprite Morph (Runtime)"
            };
        }

        _artworkImage.sprite = fromSprite;
        _artworkImage.material = _spriteMorphMaterial;
        _spriteMorphMaterial.SetTexture("_FromTex", fromSprite.texture);
        _spriteMorphMaterial.SetTexture("_ToTex", toSprite.texture);
        _spriteMorphMaterial.SetVector("_FromUvRect", GetSpriteUvRect(fromSprite));
        _spriteMorphMaterial.SetVector("_ToUvRect", GetSpriteUvRect(toSprite));
        _spriteMorphMaterial.SetVector("_MeshUvRect", GetSpriteUvRect(fromSprite));
        _spriteMorphMaterial.SetFloat("_Progress", 0f);
        _spriteMorphMaterial.SetFloat("_WaveAmplitude", _spriteMorphWaveAmplitude);
        return true;
    }

    /// <summary>
    /// Clears the field before Complete, so the completion callback and any re-entrant call see no
    /// morph in progress.
    /// </summary>
    private void CompleteSpriteMorph()
    {
        if (_spriteMorphSequence == null)
        {
            return;
        }

        Sequence sequence = _spriteMorphSequence;
        _spriteMorphSequence = null;
        sequence.Complete();
    }

    /// <summary>
    /// Swaps back only while the morph material is on the image, leaving any other assigned
    /// material alone.
    /// </summary>
    private void RestoreArtworkMaterial()
    {
        if (_artworkImage != null && _artworkImage.material == _spriteMorphMaterial)
        {
            _artworkImage.material = _artworkBaseMaterial;
        }
    }

    /// <summary>
    /// The name text hides when the mode's sprite already shows the name. Table asks the table
    /// variant and every other mode asks the hand variant.
    /// </summary>
    private void ApplyContentVisibility(VisualMode mode)
    {
        if (_visualData == null)
        {
            return;
        }

        if (_nameText != null)
        {
            bool spriteContainsName = mode == VisualMode.Table
                ? _visualData.ResolveTableSpriteContainsName(_alternateVisualState)
                : _visualData.ResolveHandSpriteContainsName(_alternateVisualState);
            _nameText.gameObject.SetActive(!spriteContainsName);
        }

        if (_cardDescriptionText != null)
        {
            _cardDescriptionText.gameObject.SetActive(mode == VisualMode.Hand);
        }
    }

    private Sprite ResolveSprite(VisualMode mode)
    {
        return mode == VisualMode.Table
            ? _visualData.ResolveTableSprite(_alternateVisualState)
            : _visualData.ResolveHandSprite(_alternateVisualState);
    }

    /// <summary>
    /// Converts the sprite's atlas UVs from min/max corners to origin plus size; for example,
    /// corners (0.25, 0.5, 0.75, 1) give (0.25, 0.5, 0.5, 0.5).
    /// </summary>
    private static Vector4 GetSpriteUvRect(Sprite sprite)
    {
        Vector4 outer = DataUtility.GetOuterUV(sprite);
        return new Vector4(outer.x, outer.y, outer.z - outer.x, outer.w - outer.y);
    }
    /// <summary>
    /// Returns early when disabled or when the text or shader is missing. Otherwise it copies the
    /// text's shared font material, swaps in the shadow shader, clears its keywords and assigns the
    /// copy back, so only this description uses it.
    /// </summary>
    private void ConfigureDescriptionInnerShadow()
    {
        if (!_useDescriptionInnerShadow || _cardDescriptionText == null || _descriptionInnerShadowShader == null)
        {
            return;
        }

        // TextMeshPro keeps local glyph shading in its material. Using its
        // derived shared material through TMP_Text preserves the font atlas
        // while filling only this card description instead of drawing a rect
        // outside the text bounds.
        Material sourceMaterial = _cardDescriptionText.fontSharedMaterial;
        if (sourceMaterial == null)
        {
            return;
        }

        _descriptionInnerShadowMaterial = new Material(sourceMaterial)
        {
            name = sourceMaterial.name + " - Card Description Inner Shadow"
        };
        _descriptionInnerShadowMaterial.shader = _descriptionInnerShadowShader;
        _descriptionInnerShadowMaterial.shaderKeywords = null;
        _descriptionInnerShadowMaterial.SetColor("_InnerShadowColor", _descriptionInnerShadowColor);
        _descriptionInnerShadowMaterial.SetFloat("_InnerShadowPixels", _descriptionInnerShadowBlurPixels);
        _cardDescriptionText.fontSharedMaterial = _descriptionInnerShadowMaterial;
    }
    /// <summary>
    /// Stat colors are copied straight from data. Name and description share one color that depends
    /// on the alternate state.
    /// </summary>
    private void ApplyTextColors(CardDataSO data)
    {
        if (_costText != null)
        {
            _costText.color = data.costColor;
        }

        if (_damageText != null)
        {
            _damageText.color = data.damageColor;
        }

        if (_healthText != null)
        {
            _healthText.color = data.healthColor;
        }

        Color textColor = data.ResolveNameAndDescriptionColor(_alternateVisualState);
        if (_nameText != null)
        {
            _nameText.color = textColor;
        }

        if (_cardDescriptionText != null)
        {
            _cardDescriptionText.color = textColor;
        }
    }

    /// <summary>
    /// Ignores events for other cards. A running pulse is reset and the UI refreshed first, so the
    /// health text already shows the new value. A zero delta refreshes without a pulse, a negative
    /// delta pulses in the decrease color and a positive one in the increase color.
    /// </summary>
    private void OnDamagedHandler(Card card, int delta)
    {
        if (card != _card)
        {
            return;
        }

        ResetStatChangeFeedback();
        UpdateUI();
        if (delta == 0)
        {
            return;
        }

        bool decreased = delta < 0;
        Color feedbackColor = decreased ? GetDecreaseStatColor(_cardData != null ? _cardData.Data : _visualData) : _increasedStatColor;
        PlayStatChangeFeedback(_healthText, feedbackColor, GetDefaultStatColor(CardRuntimeStat.Health), true);
    }

    /// <summary>
    /// The target's current scale becomes the rest scale; the pulse grows it with OutBack and
    /// shrinks it back with InOutQuad. The sequence is linked to this GameObject and killed when it
    /// is disabled, and OnComplete restores the color, clears the stored state and invokes
    /// completed.
    /// </summary>
    private void PlayStatChangeFeedback(
        TMP_Text target,
        Color feedbackColor,
        Color defaultColor,
        bool restoreDefaultColor,
        Action completed = null)
    {
        if (target == null || !target.gameObject.activeInHierarchy)
        {
            completed?.Invoke();
            return;
        }

        _animatedStatRect = target.rectTransform;
        _animatedStatInitialScale = _animatedStatRect.localScale;
        _animatedStatDefaultColor = defaultColor;
        target.color = feedbackColor;

        Vector3 riseScale = _animatedStatInitialScale * _statChangeScaleMultiplier;
        _statChangeSequence = DOTween.Sequence()
            .SetLink(gameObject, LinkBehaviour.KillOnDisable)
            .Append(_animatedStatRect.DOScale(riseScale, _statChangeRiseDuration).SetEase(Ease.OutBack))
            .Append(_animatedStatRect.DOScale(_animatedStatInitialScale, _statChangeReturnDuration).SetEase(Ease.InOutQuad))
            .OnComplete(() =>
            {
                if (restoreDefaultColor && target != null)
                {
                    target.color = defaultColor;
                }

                ClearStatChangeState();
                completed?.Invoke();
            });
    }

    private void ResetStatChangeFeedback()
    {
        // Kill(true) completes the sequence before killing it, so its OnComplete restores the
        // color, clears the state and invokes the pending completed callback. The restore below
        // handles state left by a sequence that was killed without completing.
        _statChangeSequence?.Kill(true);
        if (_animatedStatRect != null)
        {
            _animatedStatRect.localScale = _animatedStatInitialScale;
            TMP_Text target = _animatedStatRect.GetComponent<TMP_Text>();
            if (target != null)
            {
                target.color = _animatedStatDefaultColor;
            }
        }

        ClearStatChangeState();
    }

    private void ClearStatChangeState()
    {
        _statChangeSequence = null;
        _animatedStatRect = null;
        _animatedStatInitialScale = Vector3.one;
        _animatedStatDefaultColor = Color.white;
    }

    /// <summary>
    /// Prefers the runtime card's data over the visual data and returns the fallback when neither
    /// exists. Stats other than health and damage get the cost color.
    /// </summary>
    private Color GetDefaultStatColor(CardRuntimeStat stat)
    {
        CardDataSO data = _cardData != null ? _cardData.Data : _visualData;
        if (data == null)
        {
            return DefaultCardStatTextColor;
        }

        return stat switch
        {
            CardRuntimeStat.Health => data.healthColor,
            CardRuntimeStat.Damage => data.damageColor,
            _ => data.costColor
        };
    }

    /// <summary>
    /// Null data yields the fallback stat color.
    /// </summary>
    private Color GetDecreaseStatColor(CardDataSO data)
    {
        return data != null
            ? data.statDecreaseColor
            : DefaultCardStatTextColor;
    }
}
