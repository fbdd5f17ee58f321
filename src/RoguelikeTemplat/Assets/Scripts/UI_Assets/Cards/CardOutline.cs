using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Рисует обводку вокруг карты с помощью Image-компонента, создаваемого автоматически.
/// Позволяет управлять видимостью и цветом обводки.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class CardOutline : MonoBehaviour
{
    [Header("Outline Settings")]
    [Tooltip("Толщина обводки в локальных единицах (мировые единицы для WorldSpace Canvas).")]
    [SerializeField] private float _outlineWidth = 0.05f;

    [Tooltip("Ссылка на Image обводки (создаётся автоматически, если не назначен).")]
    [SerializeField] private Image _outlineImage;

    [Tooltip("Цвет обводки по умолчанию.")]
    [SerializeField] private Color _outlineColor = Color.green;

    private RectTransform _outlineRect;
    private bool _outlineVisible;
    private Sprite _whiteSprite;

    public Color OutlineColor
    {
        get => _outlineColor;
        set
        {
            _outlineColor = value;
            if (_outlineImage != null) _outlineImage.color = value;
        }
    }

    /// <summary>
    /// Assigning before Awake has no lasting effect, because Awake always hides the outline
    /// afterwards.
    /// </summary>
    public bool OutlineVisible
    {
        get => _outlineVisible;
        set
        {
            _outlineVisible = value;
            if (_outlineImage != null) _outlineImage.gameObject.SetActive(value);
        }
    }

    private void Awake()
    {
        if (_outlineImage == null)
        {
            CreateOutlineImage();
        }
        else
        {
            // Перемещаем обводку в дочерние объекты карты
            if (_outlineImage.transform.parent != transform)
            {
                // worldPositionStays is false so the outline keeps its local layout instead of its
                // old world position.
                _outlineImage.transform.SetParent(transform, false);
            }
            SetupOutlineRect();
        }

        // Runs after setup so the outline starts hidden and the cached flag matches the object's
        // active state.
        OutlineVisible = false;
    }

    private void OnDestroy()
    {
        if (_whiteSprite != null)
        {
            Destroy(_whiteSprite.texture);
            Destroy(_whiteSprite);
        }
    }

    private void CreateOutlineImage()
    {
        GameObject outlineGO = new GameObject("Outline", typeof(RectTransform), typeof(Image));
        outlineGO.transform.SetParent(transform, false);
        _outlineImage = outlineGO.GetComponent<Image>();
        // The outline ignores UI raycasts so it never takes hover or clicks meant for the card.
        _outlineImage.raycastTarget = false;

        // Помещаем обводку первой в иерархию дочерних объектов, чтобы она отображалась под картой.
        _outlineImage.transform.SetAsFirstSibling();

        SetupOutlineRect();
    }

    private void SetupOutlineRect()
    {
        if (_outlineImage == null) return;

        // Назначаем минимальный белый спрайт, если Image не имеет собственного спрайта.
        if (_outlineImage.sprite == null)
        {
            Texture2D whiteTex = new Texture2D(1, 1);
            whiteTex.SetPixel(0, 0, Color.white);
            whiteTex.Apply();
            // Only a generated sprite is stored in _whiteSprite, so OnDestroy frees this texture
            // and never a sprite the Image already had.
            _outlineImage.sprite = _whiteSprite = Sprite.Create(whiteTex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
        }

        _outlineRect = _outlineImage.rectTransform;

        // RequireComponent guarantees a RectTransform here; without one, the sprite would be set
        // but layout and color would be left unchanged.
        if (!(transform is RectTransform cardRect))
        {
            return;
        }

        // Растягиваем окантовку так, чтобы она точно охватывала карту полностью.
        // Ставим якоря строго в AnchorMax/Min (0,0 и 1,1).
        _outlineRect.anchorMin = Vector2.zero;
        _outlineRect.anchorMax = Vector2.one;
        
        // Устанавливаем смещения строго в 0, а толщину обводки наружу задаём через sizeDelta:
        // Итоговый размер Outline = Размер Родителя + sizeDelta = Размер Родителя + 2 * Толщина.
        _outlineRect.offsetMin = Vector2.zero;
        _outlineRect.offsetMax = Vector2.zero;
        // Must follow the offset reset: with stretched anchors and a centered pivot, a width of
        // 0.05 adds 0.05 on each side, making the outline 0.1 larger than the card.
        _outlineRect.sizeDelta = new Vector2(_outlineWidth * 2f, _outlineWidth * 2f);
        _outlineRect.anchoredPosition = Vector2.zero;

        // Гарантируем 1:1 масштаб, чтобы геометрия не исчезала от нулевого scale
        _outlineRect.localScale = Vector3.one;
        _outlineRect.localPosition = Vector3.zero;

        // Применяем цвет окантовки к изображению
        _outlineImage.color = _outlineColor;
    }
}
