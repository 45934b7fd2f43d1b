/*
 * Draws the remaining strength of the player's shield as an ice overlay on the health bar, shows
 * it as a number, and adds it to the shield's status effect timer. After each health update, the
 * patch on Hud.UpdateHealth computes capacity minus damage. It builds the overlay objects when
 * they are first needed or when any has been destroyed. It then lays them out in the bar's own
 * units, so the overlay follows the bar's rotation and scale. The status effect patches share one
 * static field: the prefix sets it, the icon text patch reads it during the update, and the
 * postfix and finalizer clear it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix
{
    /// <summary>
    /// All UI objects and cached style values are static, so there is one overlay at a time, and
    /// Build replaces every piece whenever one is lost.
    /// </summary>
    internal static class ProtectionHealthBar
    {
        /// <summary>
        /// Extra room, in bar units, that the overflow clip reaches past the overlay's end and
        /// above and below the bar, so the edge glow that sticks out beyond the ends is not cut
        /// off.
        /// </summary>
        private const float Margin = 12f;
        /// <summary>
        /// Outline width, and face dilation added on top of the game's own, used for the shield
        /// number and for the health number while the ice covers it.
        /// </summary>
        private const float OutlineWidth = 0.25f;
        private const float ExtraBold = 0.15f;
        private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();
        /// <summary>
        /// Accessors for GuiBar's private bar rect and full width; Layout treats the width as the
        /// bar's length at full health, in bar units.
        /// </summary>
        private static readonly AccessTools.FieldRef<GuiBar, RectTransform> Bar =
            AccessTools.FieldRefAccess<GuiBar, RectTransform>("m_bar");
        private static readonly AccessTools.FieldRef<GuiBar, float> Width =
            AccessTools.FieldRefAccess<GuiBar, float>("m_width");
        private static readonly Color Cracks = new(0.45f, 0.7f, 0.9f, 0.56f);
        private static readonly Color ShieldBlue = new(0.55f, 0.85f, 1f);
        /// <summary>
        /// inner is parented to the bar itself; outer is a second copy of the overlay under the
        /// overflow clip, and it exists only when the bar sits inside a mask.
        /// </summary>
        private static View inner;
        private static View outer;
        private static RectTransform clip;
        private static TMP_Text shieldText;
        private static TMP_Text healthText;
        private static Material shieldMaterial;
        private static Texture2D cracks;
        private static Texture2D glints;
        private static Texture2D glow;
        /// <summary>
        /// Bounds of the health number from MeasureNumber, in bar units measured from the bar's
        /// bottom-left corner.
        /// </summary>
        private static Rect number;
        /// <summary>
        /// -1 marks it as unread; Build reads it once from the shared font material, which Outline
        /// never changes.
        /// </summary>
        private static float gameBold = -1f;
        /// <summary>
        /// Outline of the health text saved before restyling, so StyleHealth can put it back.
        /// </summary>
        private static float healthOutline;
        private static Color healthOutlineColor;
        private static bool healthStyled;
        /// <summary>
        /// -1 forces the text to be assigned after every Build.
        /// </summary>
        private static int shownAmount = -1;
        /// <summary>
        /// Reused buffer for GetWorldCorners; index 0 is the bar's bottom-left corner.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];

        /// <summary>
        /// One drawn copy of the overlay: a root plus six images, kept in the fixed order that Draw
        /// indexes them by.
        /// </summary>
        private sealed class View
        {
            internal RectTransform Root;
            internal readonly List<RawImage> Images = new();
        }

        [HarmonyPatch(typeof(Hud), "UpdateHealth")]
        private static class Refresh
        {
            /// <summary>
            /// Remaining strength is floored at zero; with no shield or nothing left, every piece
            /// is hidden and the health text style is restored.
            /// </summary>
            private static void Postfix(Hud __instance, Player player)
            {
                var shield = player ? player.GetSEMan().GetStatusEffect(ShieldHash) as SE_Shield : null;
                var remaining = shield
                    ? Mathf.Max(0f, GameFields.ShieldCapacity(shield) - GameFields.ShieldDamage(shield))
                    : 0f;
                var shown = remaining > 0f;
                var bar = Bar(__instance.m_healthBarFast);

                // Rebuilds when any piece is missing, but only while something is to be shown.
                if (shown && (inner == null || !inner.Root || !shieldText))
                    Build(__instance, bar);
                if (inner != null && inner.Root)
                    inner.Root.gameObject.SetActive(shown);
                if (shieldText)
                    shieldText.gameObject.SetActive(shown);

                var covered = false;
                if (shown)
                {
                    // covered is true only when the ice reaches the middle of the health number.
                    covered = Layout(__instance, bar, player, remaining);
                }
                else if (clip)
                {
                    // The clip is not a child of inner.Root, so it has to be hidden on its own.
                    clip.gameObject.SetActive(false);
                }

                // Called on every update, so the health text gets its own outline back once the
                // ice stops covering it.
                StyleHealth(__instance.m_healthText, covered);
            }
        }

        /// <summary>
        /// fontMaterial gives the text its own material instance, so the dilation change does not
        /// reach other texts sharing the font; the padding and vertex updates make the thicker face
        /// redraw without being cut off.
        /// </summary>
        private static void Outline(TMP_Text text, float width, Color color, float bold)
        {
            text.outlineWidth = width;
            text.outlineColor = color;
            text.fontMaterial.SetFloat(ShaderUtilities.ID_FaceDilate, bold);
            text.UpdateMeshPadding();
            text.SetVerticesDirty();
        }

        /// <summary>
        /// First restores the saved outline when the ice no longer covers the number or the health
        /// text object has changed. Then, if the number is covered and not yet styled, it saves the
        /// current outline and applies the heavier black one. Dilation is restored to gameBold, not
        /// to a saved value.
        /// </summary>
        private static void StyleHealth(TMP_Text text, bool covered)
        {
            if (healthStyled && (!covered || healthText != text))
            {
                if (healthText)
                    Outline(healthText, healthOutline, healthOutlineColor, gameBold);
                healthStyled = false;
            }
            if (!covered || healthStyled || !text)
                return;

            healthText = text;
            healthOutline = text.outlineWidth;
            healthOutlineColor = text.outlineColor;
            Outline(text, OutlineWidth, Color.black, gameBold + ExtraBold);
            healthStyled = true;
        }

        /// <summary>
        /// Destroys any earlier overlay, clip, number and material first, so a rebuild leaves no
        /// copies behind; outer goes along with clip, its parent.
        /// </summary>
        private static void Build(Hud hud, RectTransform bar)
        {
            if (inner != null && inner.Root)
                UnityEngine.Object.Destroy(inner.Root.gameObject);
            if (clip)
                UnityEngine.Object.Destroy(clip.gameObject);
            if (shieldText)
                UnityEngine.Object.Destroy(shieldText.gameObject);
            if (shieldMaterial)
                UnityEngine.Object.Destroy(shieldMaterial);

            MakeTextures();
            var original = hud.m_healthText;
            // Read only on the first build, before any restyling.
            if (gameBold < 0f) gameBold = original.fontSharedMaterial.GetFloat(ShaderUtilities.ID_FaceDilate);
            inner = NewView(bar);
            outer = null;
            clip = null;

            Transform mask = null;
            // The loop keeps the last match, so mask ends up as the outermost masking ancestor;
            // the clip and the number go under its parent so that mask cannot cut them off.
            for (var p = bar.parent; p; p = p.parent)
                if (p.GetComponent<Mask>() || p.GetComponent<RectMask2D>()) mask = p;
            var parent = mask ? mask.parent : bar.parent;

            if (mask)
            {
                // The RectMask2D shows only the overflow past the bar's end; the sibling index
                // just after the mask draws it above the masked bar group.
                clip = new GameObject("ProtectionOverflow", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
                clip.SetParent(parent, false);
                clip.SetSiblingIndex(mask.GetSiblingIndex() + 1);
                clip.anchorMax = clip.anchorMin = new Vector2(0.5f, 0.5f);
                clip.pivot = Vector2.zero;

                outer = NewView(clip);
            }

            // Cloning the health text copies its font, size and alignment; as the last sibling it
            // draws above the bar and the overflow.
            shieldText = UnityEngine.Object.Instantiate(original.gameObject, parent, false).GetComponent<TMP_Text>();
            shieldText.name = "ProtectionNumber";
            shownAmount = -1;
            shieldText.transform.SetAsLastSibling();
            // A separate material, so outlining this number leaves the health text's shared
            // material untouched; the next Build destroys it.
            shieldText.fontMaterial = shieldMaterial = new Material(original.fontSharedMaterial);
            shieldText.color = ShieldBlue;
            Outline(shieldText, OutlineWidth, Color.black, gameBold + ExtraBold);
        }

        /// <summary>
        /// As the first child, the root draws above the parent's own graphic but beneath its other
        /// children. Centre anchors and a zero pivot let Align position its bottom-left corner.
        /// </summary>
        private static View NewView(Transform parent)
        {
            var view = new View();
            view.Root = new GameObject("ProtectionIce", typeof(RectTransform)).GetComponent<RectTransform>();
            view.Root.SetParent(parent, false);
            view.Root.SetSiblingIndex(0);
            view.Root.anchorMax = view.Root.anchorMin = new Vector2(0.5f, 0.5f);
            view.Root.pivot = Vector2.zero;

            // Added in the order Draw addresses them: 0 cracks, 1 glints, 2 top line, 3 bottom
            // line, 4 edge glow, 5 edge.
            Add("Cracks", cracks, Cracks);
            Add("Glints", glints, Color.white);
            Add("Top", Texture2D.whiteTexture, new Color(0.88f, 0.98f, 1f, 0.475f));
            Add("Bottom", Texture2D.whiteTexture, new Color(0.70f, 0.90f, 1f, 0.40f));
            Add("EdgeGlow", glow, new Color(0.75f, 0.95f, 1f, 0.85f));
            Add("Edge", Texture2D.whiteTexture, new Color(0.95f, 1f, 1f, 1f));
            return view;

            void Add(string name, Texture texture, Color color)
            {
                var image = new GameObject(name, typeof(RectTransform), typeof(RawImage)).GetComponent<RawImage>();
                image.transform.SetParent(view.Root, false);
                // The overlay does not take pointer hits meant for the UI beneath it.
                image.raycastTarget = false;
                image.texture = texture;
                image.color = color;
                // Anchors and pivot sit at the root's bottom-left, so Place coordinates count from
                // there.
                image.rectTransform.anchorMin = image.rectTransform.anchorMax = image.rectTransform.pivot = Vector2.zero;
                view.Images.Add(image);
            }
        }

        /// <summary>
        /// Gives rect the bar's world rotation and world scale whatever its parent is, then puts
        /// its pivot at origin plus (x, y) in bar units. For example, x = fast and y = -Margin
        /// place the clip fast units right of the bar's bottom-left corner and Margin below it.
        /// </summary>
        private static void Align(RectTransform rect, RectTransform bar, Vector3 origin, float x, float y)
        {
            rect.rotation = bar.rotation;
            var barScale = bar.lossyScale;
            var ownScale = rect.parent.lossyScale;
            rect.localScale = new Vector3(barScale.x / ownScale.x, barScale.y / ownScale.y, barScale.z / ownScale.z);
            rect.position = origin + bar.TransformVector(new Vector3(x, y, 0f));
        }

        /// <summary>
        /// Sizes are clamped at zero.
        /// </summary>
        private static void Place(Graphic image, float x, float y, float width, float height)
        {
            image.rectTransform.anchoredPosition = new Vector2(x, y);
            image.rectTransform.sizeDelta = new Vector2(Mathf.Max(0f, width), Mathf.Max(0f, height));
        }

        /// <summary>
        /// Length is the shield's share of max health applied to the full bar width, capped by
        /// ScreenRoom. For example, a shield of 50 with 100 max health on a 200-unit bar gives 100
        /// units; a shield of 150 gives 300, which runs 100 past the bar's end.
        /// </summary>
        private static bool Layout(Hud hud, RectTransform bar, Player player, float remaining)
        {
            bar.GetWorldCorners(Corners);
            var origin = Corners[0];
            var height = bar.rect.height;
            var fast = Width(hud.m_healthBarFast);
            var length = Mathf.Min(remaining / player.GetMaxHealth() * fast,
                ScreenRoom(bar, origin));
            // Must run before PlaceShieldNumber, which reads number.
            MeasureNumber(hud.m_healthText, bar);
            PlaceShieldNumber(hud, bar, origin, height, remaining);

            Align(inner.Root, bar, origin, 0f, 0f);
            inner.Root.sizeDelta = new Vector2(length, height);
            Draw(inner, length, height);

            // Overflow beyond the full bar; it is zero or negative when the shield is smaller than
            // max health.
            var over = length - fast;
            if (clip) clip.gameObject.SetActive(over > 0f);
            // outer is null when no mask was found; the inner overlay then simply extends past the
            // bar.
            if (outer != null && over > 0f)
            {
                Align(clip, bar, origin, fast, -Margin);
                // The clip spans from the bar's end to the overlay's end plus Margin, with Margin
                // above and below.
                clip.sizeDelta = new Vector2(over + Margin, height + 24f);

                // The clip already carries the bar's rotation and scale, so the copy only moves
                // back by fast and up by Margin. It then lines up with the inner overlay, and only
                // its part past the bar shows.
                outer.Root.localRotation = Quaternion.identity;
                outer.Root.localScale = Vector3.one;
                outer.Root.localPosition = new Vector3(-fast, Margin, 0f);
                outer.Root.sizeDelta = new Vector2(length, height);
                Draw(outer, length, height);
            }
            return number.center.x < length;
        }

        /// <summary>
        /// Returns how many bar units the overlay can run from origin along the bar's right
        /// direction before leaving the middle 75% of the root canvas. Each axis the direction
        /// moves along caps it. Example: a root rect from -960 to 960 allows x up to 720, so from x
        /// = -800 at one canvas unit per bar unit the room is 1520. Without a canvas there is no
        /// cap; a start outside the area gives zero.
        /// </summary>
        private static float ScreenRoom(RectTransform bar, Vector3 origin)
        {
            var canvas = bar.GetComponentInParent<Canvas>();
            if (!canvas)
                return float.MaxValue;

            var root = (RectTransform)canvas.rootCanvas.transform;
            var point = root.InverseTransformPoint(origin);
            var direction = root.InverseTransformVector(bar.TransformVector(Vector3.right));
            var bounds = root.rect;
            var visible = new Rect(
                bounds.x + bounds.width * 0.125f,
                bounds.y + bounds.height * 0.125f,
                bounds.width * 0.75f,
                bounds.height * 0.75f);
            var room = float.MaxValue;
            // Axes the bar barely moves along are skipped, which avoids huge results from dividing
            // by nearly zero.
            if (direction.x > 0.0001f)
                room = Mathf.Min(room, (visible.xMax - point.x) / direction.x);
            if (direction.x < -0.0001f)
                room = Mathf.Min(room, (visible.xMin - point.x) / direction.x);
            if (direction.y > 0.0001f)
                room = Mathf.Min(room, (visible.yMax - point.y) / direction.y);
            if (direction.y < -0.0001f)
                room = Mathf.Min(room, (visible.yMin - point.y) / direction.y);
            return Mathf.Max(0f, room);
        }

        /// <summary>
        /// Takes the health text's preferred size around its rect centre and moves the four corners
        /// into bar space, measured from the bar's bottom-left. Keeping their bounding box gives an
        /// axis-aligned box even when the text is rotated or scaled relative to the bar.
        /// </summary>
        private static void MeasureNumber(TMP_Text text, RectTransform bar)
        {
            var rect = text.rectTransform;
            var center = rect.rect.center;
            var size = new Vector2(text.preferredWidth, text.preferredHeight) / 2f;
            var min = Vector2.positiveInfinity;
            var max = Vector2.negativeInfinity;
            for (var corner = 0; corner < 4; corner++)
            {
                // Bit 0 picks left or right and bit 1 picks bottom or top, so the four passes
                // visit every corner.
                var offset = new Vector2(
                    (corner & 1) == 0 ? -size.x : size.x,
                    (corner & 2) == 0 ? -size.y : size.y);
                var point = (Vector2)bar.InverseTransformPoint(
                    text.transform.TransformPoint(center + offset)) - bar.rect.min;
                min = Vector2.Min(min, point);
                max = Vector2.Max(max, point);
            }
            number = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }

        private static void PlaceShieldNumber(Hud hud, RectTransform bar, Vector3 origin, float height, float remaining)
        {
            var source = hud.m_healthText.transform;
            var display = shieldText.transform;
            // Rounded up, so 0.2 left still shows 1; the text is reassigned only when the whole
            // number changes.
            var amount = Mathf.CeilToInt(remaining);
            if (amount != shownAmount)
                shieldText.text = (shownAmount = amount).ToString();
            // Copies the health text's rotation and world scale, so both numbers appear at the
            // same size.
            display.rotation = source.rotation;
            var sourceScale = source.lossyScale;
            var ownScale = display.parent.lossyScale;
            display.localScale = new Vector3(sourceScale.x / ownScale.x, sourceScale.y / ownScale.y, 1f);
            // The shield number's centre sits 1.15 health-number widths right of that number's
            // centre, halfway up the bar; a centre of 60 and a width of 40 give 106.
            var anchor = origin + bar.TransformVector(new Vector3(
                number.center.x + number.width * 1.15f,
                height / 2f, 0f));
            // Subtracting the world offset of the rect centre puts the text's centre, not its
            // pivot, on the anchor.
            display.position = anchor - display.TransformVector(shieldText.rectTransform.rect.center);
        }

        private static void Draw(View view, float length, float height)
        {
            var images = view.Images;
            // Unscaled time keeps the pulses moving while game time is slowed or stopped.
            var now = Time.unscaledTime;
            // Swings between 0.6 and 1.0, so the glow's alpha runs from 0.51 to 0.85.
            var pulse = 0.8f + 0.2f * Mathf.Sin(now * 2.2f);
            Place(images[0], 0f, 0f, length, height);
            // The crack pattern repeats once every 2.2 bar heights; a height of 20 with a length
            // of 88 shows two tiles.
            images[0].uvRect = new Rect(0f, 0f, length / (height * 2.2f), 1f);
            Place(images[1], 0f, 0f, length, height);
            // Glints repeat every 60 units in both directions; the fixed offset only shifts the
            // pattern.
            images[1].uvRect = new Rect(0.37f, 0.11f, length / 60f, height / 60f);
            // Glint alpha pulses between 0.25 and 0.5 at its own rate.
            images[1].color = new Color(1f, 1f, 1f, 0.25f + 0.25f * Mathf.Abs(Mathf.Sin(now * 1.7f)));
            Place(images[2], 0f, height - 1.5f, length, 1.5f);
            Place(images[3], 0f, 0f, length, 1.5f);
            // The glow is 20 units wide, centred on the overlay's end, and reaches 3 units past
            // the top and bottom; the solid edge below is 3 wide and reaches 1 past.
            Place(images[4], length - 10f, -3f, 20f, height + 6f);
            images[4].color = new Color(0.75f, 0.95f, 1f, 0.85f * pulse);
            Place(images[5], length - 1.5f, -1f, 3f, height + 2f);
        }

        /// <summary>
        /// Generates the three textures once and keeps them across rebuilds. The fixed seed makes
        /// the pattern the same on every run. Glint points come from the same generator after the
        /// crack seeds, so changing the number of crack seeds also moves the glints.
        /// </summary>
        private static void MakeTextures()
        {
            if (cracks && glints && glow)
                return;

            var random = new System.Random(11);
            var seeds = new Vector2[11];
            for (var i = 0; i < seeds.Length; i++)
                seeds[i] = new Vector2(random.Next(64) * 4f, random.Next(32) * 4f);
            // Only this texture is built with mipmaps (the final argument), which New pairs with
            // trilinear filtering.
            cracks = New(256, 128, TextureWrapMode.Repeat, (x, y) =>
            {
                var nearest = float.MaxValue;
                var second = float.MaxValue;
                foreach (var seed in seeds)
                {
                    var dx = Mathf.Abs(x - seed.x);
                    var dy = Mathf.Abs(y - seed.y);
                    // Wrap-around distances make the pattern tile without seams under Repeat.
                    dx = Mathf.Min(dx, 256f - dx);
                    dy = Mathf.Min(dy, 128f - dy);
                    var distance = Mathf.Sqrt(dx * dx + dy * dy);
                    if (distance < nearest)
                    {
                        second = nearest;
                        nearest = distance;
                    }
                    else if (distance < second)
                    {
                        second = distance;
                    }
                }
                // Half the gap between the nearest and second-nearest seed distances approximates
                // the distance to a cell boundary. Alpha is full within 1.2 pixels of a boundary,
                // zero beyond 2.4, and smooth in between; a border of 1.8 gives 0.5.
                var border = (second - nearest) / 2f;
                return new Color(1f, 1f, 1f, 1f - Mathf.SmoothStep(0f, 1f, (border - 1.2f) / 1.2f));
            }, true);

            var points = new Vector2[7];
            for (var i = 0; i < points.Length; i++)
                points[i] = new Vector2(random.Next(64), random.Next(64));
            // Each point makes a sparkle: a round spot plus thin horizontal and vertical streaks.
            // Where sparkles overlap, the brighter one wins, clamped to 1.
            glints = New(64, 64, TextureWrapMode.Repeat, (x, y) =>
            {
                var badge = 0f;
                foreach (var point in points)
                {
                    var dx = Mathf.Abs(x - point.x);
                    var dy = Mathf.Abs(y - point.y);
                    dx = Mathf.Min(dx, 64f - dx);
                    dy = Mathf.Min(dy, 64f - dy);
                    badge = Mathf.Max(badge,
                        Mathf.Exp(-(dx * dx + dy * dy) / 3f) +
                        0.6f * Mathf.Exp(-(dx * dx) / 0.6f - (dy * dy) / 18f) +
                        0.6f * Mathf.Exp(-(dy * dy) / 0.6f - (dx * dx) / 18f));
                }
                return new Color(1f, 1f, 1f, Mathf.Clamp01(badge));
            });
            // A horizontal Gaussian across 32 pixels, peaking in the middle and about 0.002 at
            // both ends; clamped wrapping keeps the ends from blending together.
            glow = New(32, 4, TextureWrapMode.Clamp, (x, y) =>
                new Color(1f, 1f, 1f, Mathf.Exp(-Mathf.Pow((x / 31f - 0.5f) / 0.2f, 2f))));
        }

        /// <summary>
        /// Fills pixels through the callback, row by row. Index y * width + x matches SetPixels's
        /// bottom-row-first order, so y = 0 is the bottom row. HideAndDontSave keeps the texture
        /// out of the hierarchy and saved scenes, and unused-asset unloading leaves it alone.
        /// </summary>
        private static Texture2D New(
            int width, int height, TextureWrapMode wrap, Func<int, int, Color> pixel,
            bool mipmaps = false)
        {
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, mipmaps);
            texture.wrapMode = wrap;
            texture.filterMode = mipmaps ? FilterMode.Trilinear : FilterMode.Bilinear;
            texture.anisoLevel = mipmaps ? 4 : 1;
            texture.hideFlags = HideFlags.HideAndDontSave;
            var colors = new Color[width * height];
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                    colors[y * width + x] = pixel(x, y);
            }
            texture.SetPixels(colors);
            texture.Apply();
            return texture;
        }
    }

    /// <summary>
    /// Sits on a status effect entry; remembers the timer's original layout so Expand can be
    /// undone, and how far the entry itself has been moved down.
    /// </summary>
    internal sealed class ProtectionStatusLayout : MonoBehaviour
    {
        internal TMP_Text Timer;
        internal Vector2 Size;
        internal Vector2 Position;
        internal float RowOffset;
        internal float Extra;
        internal string Text;
        internal bool Expanded;
        internal TextOverflowModes Overflow;
        internal TextWrappingModes Wrapping;

        /// <summary>
        /// Does nothing unless expanded; Expanded is cleared even when the timer has been
        /// destroyed.
        /// </summary>
        internal void Collapse()
        {
            if (!Expanded)
                return;
            Expanded = false;
            if (!Timer)
                return;
            Timer.rectTransform.sizeDelta = Size;
            Timer.rectTransform.anchoredPosition = Position;
            Timer.overflowMode = Overflow;
            Timer.textWrappingMode = Wrapping;
        }

        /// <summary>
        /// Returns the cached extra height while the same timer shows the same text. Otherwise it
        /// first undoes any earlier expansion, so the saved values are the game's own and not
        /// already enlarged.
        /// </summary>
        internal float Expand(TMP_Text timer)
        {
            var text = timer.text;
            if (Expanded && Timer == timer && Text == text)
                return Extra;

            Collapse();
            Timer = timer;
            var rect = timer.rectTransform;
            Size = rect.sizeDelta;
            Position = rect.anchoredPosition;
            Overflow = timer.overflowMode;
            Wrapping = timer.textWrappingMode;
            // Without wrapping, the preferred height counts only the text's own line breaks.
            timer.textWrappingMode = TextWrappingModes.NoWrap;
            timer.overflowMode = TextOverflowModes.Overflow;
            // Never negative: a timer already tall enough gets zero.
            var extra = Mathf.Max(rect.rect.height, timer.GetPreferredValues(text).y) - rect.rect.height;
            rect.sizeDelta += Vector2.up * extra;
            // Moving by extra × (1 − pivot.y) keeps the top edge in place, so all growth goes
            // downward; with a pivot of 0.5 and 20 extra, the size grows by 20 and the position
            // drops by 10.
            rect.anchoredPosition -= Vector2.up * (extra * (1f - rect.pivot.y));
            Expanded = true;
            Text = text;
            Extra = extra;
            return extra;
        }

        /// <summary>
        /// RowOffset is how far the entry is currently moved down, and only the difference is
        /// applied, so repeating a value does nothing. Going from 0 to 15 moves the entry down 15;
        /// returning to 0 moves it back up 15.
        /// </summary>
        internal void Shift(float extra)
        {
            if (RowOffset == extra)
                return;
            ((RectTransform)transform).anchoredPosition += Vector2.up * (RowOffset - extra);
            RowOffset = extra;
        }
    }

    internal static class ProtectionHud
    {
        private static readonly int ShieldHash = "Staff_shield".GetStableHashCode();
        private static readonly AccessTools.FieldRef<Hud, List<RectTransform>> Entries =
            AccessTools.FieldRefAccess<Hud, List<RectTransform>>("m_statusEffects");
        /// <summary>
        /// Non-null only between UpdateStatusEffects' prefix and its postfix or finalizer, so the
        /// icon text patch changes only text produced during that update.
        /// </summary>
        private static SE_Shield drawing;

        [HarmonyPatch(typeof(StatusEffect), "GetIconText")]
        private static class ShieldText
        {
            private static void Postfix(StatusEffect __instance, ref string __result)
            {
                if (drawing == null || __instance != drawing)
                    return;
                // Rounded up; a capacity of 80 with 25.5 damage gives "55 HP", on its own line
                // when the game already supplied text.
                var remaining = Math.Ceiling(Math.Max(
                    0f,
                    GameFields.ShieldCapacity(drawing) -
                        GameFields.ShieldDamage(drawing))).ToString("0") + " HP";
                __result = string.IsNullOrEmpty(__result) ? remaining : __result + "\n" + remaining;
            }
        }

        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        private static class UpdateEffects
        {
            private static void Prefix()
            {
                var player = Player.m_localPlayer;
                drawing = player ? player.GetSEMan().GetStatusEffect(ShieldHash) as SE_Shield : null;
            }

            private static void Postfix(Hud __instance, List<StatusEffect> statusEffects)
            {
                var shield = drawing;
                drawing = null;
                var list = Entries(__instance);
                // Hud's entry list is read by the same index as statusEffects; an index past the
                // list's end, or a hidden shield, means there is no entry to change.
                var index = shield ? statusEffects.IndexOf(shield) : -1;
                if (index >= list.Count || (shield && shield.m_hidden)) index = -1;
                var row = 0f;
                var first = int.MaxValue;
                if (index >= 0)
                {
                    var entry = list[index];
                    var text = entry.Find("TimeText").GetComponent<TMP_Text>();
                    text.gameObject.SetActive(true);
                    var layout = entry.GetComponent<ProtectionStatusLayout>() ??
                        entry.gameObject.AddComponent<ProtectionStatusLayout>();
                    // Resets any downward shift the entry got earlier while it sat in a later row.
                    layout.Shift(0f);
                    row = layout.Expand(text);
                    // Index of the first entry in the next row; with 4 per row, index 5 gives 8.
                    first = (index / __instance.m_effectsPerRow + 1) * __instance.m_effectsPerRow;
                }
                for (var i = 0; i < list.Count; i++)
                {
                    // Other entries undo any expansion left over from holding the shield and move
                    // down by the extra height only if they are in a later row; entries before
                    // that row without a layout component were never moved and are skipped.
                    if (i == index || !list[i]) continue;
                    var layout = list[i].GetComponent<ProtectionStatusLayout>();
                    if (i >= first && !layout)
                        layout = list[i].gameObject.AddComponent<ProtectionStatusLayout>();
                    if (layout)
                    {
                        layout.Collapse();
                        layout.Shift(i >= first ? row : 0f);
                    }
                }
            }

            /// <summary>
            /// Runs even if the method throws, so drawing is never left set for later icon text
            /// calls.
            /// </summary>
            private static void Finalizer()
            {
                drawing = null;
            }
        }
    }
}
