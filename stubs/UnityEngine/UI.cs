// Plain stand-in for Unity's UI components (UnityEngine.UI Graphic, Image, RawImage, Mask,
// RectMask2D, and UnityEngine.CanvasGroup): they hold their settings; nothing is drawn.
// Only what the plugin and the other stand-ins call.
namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        [SerializeField]
        private float m_alpha = 1f;
        [SerializeField]
        private bool m_interactable = true;
        [SerializeField]
        private bool m_blocksRaycasts = true;

        public float alpha
        {
            get => m_alpha;
            set => m_alpha = Mathf.Clamp01(value);
        }

        public bool interactable
        {
            get => m_interactable;
            set => m_interactable = value;
        }

        public bool blocksRaycasts
        {
            get => m_blocksRaycasts;
            set => m_blocksRaycasts = value;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField]
        private Color m_color = Color.white;
        [SerializeField]
        private Material m_material;
        [SerializeField]
        private bool m_raycastTarget = true;

        public Color color
        {
            get => m_color;
            set => m_color = value;
        }

        public Material material
        {
            // A material left unset reads back as null here, whereas Unity's Graphic returns its
            // default material instead.
            get => m_material;
            set => m_material = value;
        }

        public bool raycastTarget
        {
            get => m_raycastTarget;
            set => m_raycastTarget = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Image : Graphic
    {
        /// <summary>
        /// Only Simple and Filled are defined; Unity also has Sliced and Tiled, and Filled keeps
        /// Unity's value of 3 so stored numbers still match.
        /// </summary>
        public enum Type
        {
            Simple,
            Filled = 3
        }

        /// <summary>
        /// Unity's fill methods also include Vertical and the radial ones; this stub has only
        /// Horizontal.
        /// </summary>
        public enum FillMethod
        {
            Horizontal
        }

        [SerializeField]
        private Sprite m_sprite;
        [SerializeField]
        private Type m_type;
        [SerializeField]
        private FillMethod m_fillMethod;
        [SerializeField]
        private int m_fillOrigin;
        [SerializeField]
        private float m_fillAmount = 1f;
        [SerializeField]
        private bool m_preserveAspect;
        [SerializeField]
        private float m_pixelsPerUnitMultiplier = 1f;

        public Sprite sprite
        {
            get => m_sprite;
            set => m_sprite = value;
        }

        public Type type
        {
            get => m_type;
            set => m_type = value;
        }

        public FillMethod fillMethod
        {
            get => m_fillMethod;
            set => m_fillMethod = value;
        }

        public int fillOrigin
        {
            get => m_fillOrigin;
            set => m_fillOrigin = value;
        }

        public float fillAmount
        {
            get => m_fillAmount;
            set => m_fillAmount = Mathf.Clamp01(value);
        }

        public bool preserveAspect
        {
            get => m_preserveAspect;
            set => m_preserveAspect = value;
        }

        public float pixelsPerUnitMultiplier
        {
            get => m_pixelsPerUnitMultiplier;
            set => m_pixelsPerUnitMultiplier = value;
        }
    }

    public sealed class RawImage : Graphic
    {
        [SerializeField]
        private Texture m_texture;
        [SerializeField]
        private Rect m_uvRect = new Rect(0f, 0f, 1f, 1f);

        public Texture texture
        {
            get => m_texture;
            set => m_texture = value;
        }

        public Rect uvRect
        {
            get => m_uvRect;
            set => m_uvRect = value;
        }
    }

    public sealed class Mask : MonoBehaviour
    {
        [SerializeField]
        private bool m_showMaskGraphic = true;

        public bool showMaskGraphic
        {
            get => m_showMaskGraphic;
            set => m_showMaskGraphic = value;
        }
    }

    public sealed class RectMask2D : MonoBehaviour
    {
        [SerializeField]
        private Vector4 m_padding;

        public Vector4 padding
        {
            get => m_padding;
            set => m_padding = value;
        }

        public RectTransform rectTransform => transform as RectTransform;
    }
}
