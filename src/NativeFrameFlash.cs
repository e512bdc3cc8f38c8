using UnityEngine;
using UnityEngine.UI;

namespace EnemyHudRework
{
    internal static class NativeFrameFlash
    {
        // Border thickness in canvas units, read off the frame's sprite:
        // the border inset in texture pixels over the sprite size, times the
        // drawn size of the owning rect.
        private static float SpriteInset(RectTransform frame, bool horizontal, bool farSide)
        {
            if (frame == null)
            {
                return 0f;
            }
            var image = frame.GetComponent<Image>();
            if (image == null || image.sprite == null)
            {
                return 0f;
            }
            var sprite = image.sprite;
            var border = sprite.border; // left,bottom,right,top insets (texture px)
            var spriteRect = sprite.rect; // texture rect it is drawn from (px)
            var spriteSize = horizontal ? spriteRect.width : spriteRect.height;
            if (spriteSize <= 0f)
            {
                return 0f;
            }
            // Vector4 border order is x=left, y=bottom, z=right, w=top. The far side means right
            // or top.
            var textureInset = horizontal
                ? (farSide ? border.z : border.x)
                : (farSide ? border.w : border.y);
            var owner = horizontal ? frame.rect.width : frame.rect.height;
            // A 12 px border on a 48 px sprite drawn 200 wide gives 12/48*200 = 50 units.
            return Mathf.Max(0f, textureInset / spriteSize * owner);
        }

        // The health bar (health_fast or health_fast_friendly) directly
        // under the frame.
        private static RectTransform FindTrack(RectTransform frame)
        {
            if (frame == null)
            {
                return null;
            }
            var t = frame.Find("health_fast");
            if (t == null)
            {
                // The plain bar name is tried before the friendly variant. Find searches only
                // direct children.
                t = frame.Find("health_fast_friendly");
            }
            return t as RectTransform;
        }

        // Place one glass on its edge: bottom-left anchored, pure pixel
        // offsets, so the geometry is valid whatever the pivots were.
        private static void SetEdge(Image image, float left, float bottom,
            float width, float height)
        {
            if (image == null)
            {
                return;
            }
            var t = image.rectTransform;
            t.anchorMin = Vector2.zero;
            t.anchorMax = Vector2.zero;
            t.pivot = Vector2.zero;
            t.anchoredPosition = new Vector2(left, bottom);
            // The size is floored at 0.1 so a strip never collapses to zero or negative size.
            t.sizeDelta = new Vector2(Mathf.Max(0.1f, width), Mathf.Max(0.1f, height));
        }

        // Cut the four edge overlays (top, bottom, left, right) around the
        // health track. The insets are the track's margins inside the frame;
        // where a margin is too small, the sprite's border inset or a small
        // padding is used instead. The side pieces run between the bottom
        // and top pieces.
        internal static void Fit(RectTransform frame, Image top, Image bottom, Image left, Image right)
        {
            if (frame == null || top == null || bottom == null || left == null || right == null)
            {
                return;
            }
            var r = frame.rect;
            if (r.width <= 0f || r.height <= 0f)
            {
                return; // unsized frame -- keep last good geometry
            }
            float leftInset = 0f, rightInset = 0f, bottomInset = 0f, topInset = 0f;
            var track = FindTrack(frame);
            if (track != null)
            {
                // Track bounds in frame-local space.
                var trackBounds = RectTransformUtility.CalculateRelativeRectTransformBounds(frame, track);
                // Margins of the track inside the frame, clamped per side to 40% of the frame's
                // extent. A track that overhangs the frame gives 0 on that side.
                leftInset = Mathf.Clamp(trackBounds.min.x - r.xMin, 0f, r.width * 0.4f);
                rightInset = Mathf.Clamp(r.xMax - trackBounds.max.x, 0f, r.width * 0.4f);
                bottomInset = Mathf.Clamp(trackBounds.min.y - r.yMin, 0f, r.height * 0.4f);
                topInset = Mathf.Clamp(r.yMax - trackBounds.max.y, 0f, r.height * 0.4f);
            }
            // Fallback padding scales with frame height but stays within 2..5. Height 10 gives
            // 2.8, height 30 gives 5, height 5 gives 2.
            var pad = Mathf.Clamp(r.height * 0.28f, 2f, 5f);
            // A margin under 0.45 counts as no usable gap. The sprite border or the padding is
            // used instead, whichever is larger.
            if (leftInset < 0.45f)
            {
                leftInset = Mathf.Max(SpriteInset(frame, true, false), pad);
            }
            if (rightInset < 0.45f)
            {
                rightInset = Mathf.Max(SpriteInset(frame, true, true), pad);
            }
            if (bottomInset < 0.45f)
            {
                bottomInset = Mathf.Max(SpriteInset(frame, false, false), pad);
            }
            if (topInset < 0.45f)
            {
                topInset = Mathf.Max(SpriteInset(frame, false, true), pad);
            }
            // The final cap of 32% per side keeps opposite strips from meeting. The side strips
            // keep at least 36% of the height, so their computed height stays positive. For
            // example, width 100 with a sprite inset of 50 ends at 32.
            leftInset = Mathf.Min(leftInset, r.width * 0.32f);
            rightInset = Mathf.Min(rightInset, r.width * 0.32f);
            bottomInset = Mathf.Min(bottomInset, r.height * 0.32f);
            topInset = Mathf.Min(topInset, r.height * 0.32f);
            // The top and bottom strips span the full width. The left and right strips fill only
            // the height between them, so corners are covered once.
            SetEdge(top, 0f, r.height - topInset, r.width, topInset);
            SetEdge(bottom, 0f, 0f, r.width, bottomInset);
            SetEdge(left, 0f, bottomInset, leftInset, r.height - topInset - bottomInset);
            SetEdge(right, r.width - rightInset, bottomInset, rightInset, r.height - topInset - bottomInset);
        }
    }
}
