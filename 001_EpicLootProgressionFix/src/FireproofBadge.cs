/*
 * Decides for each build-menu button whether a badge should show, and draws the badge sprite from
 * shapes in code. The Setup postfix runs Show on each button as it is built. The BuildUi.Update
 * postfix runs Show again for every button, but only when the Ashlands flag has changed. The
 * piece-info postfix adds Line to the description. Show finds a badge by Name under its button and
 * creates one only when it is wanted. Every badge shares the one sprite that Draw renders the
 * first time a badge is created.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

// Marks build-menu buttons of fireproof pieces with a flame-on-shield badge while the local player is in the Ashlands, and adds a fireproof line to their description there.
internal static class FireproofBadge
{
  internal const string
    // Appended to the piece description.
    Line = "<color=#FFA040>Fireproof:</color> cinders can't set it alight and Ashlands heat doesn't wear it down.";
  private const string
    // Name of the badge object under a button; also the texture's name.
    Name = "FireproofBadge";
  private const float
    // Badge size as a share of the button, shield rim width, and outline distance.
    Share = 0.33f,
    Rim = 0.045f,
    Edge = 0.03f;
  private static Sprite
    // Drawn once and shared by every badge.
    sprite;
  /// <summary>
  /// Starts false, so the Update postfix does nothing until the player first enters the Ashlands;
  /// buttons built before then already got their state from Setup.
  /// </summary>
  private static bool
    // Biome state the badges were last updated for.
    shownInAshlands;
  // A piece is fireproof when its wear component is not burnable.
  internal static bool Fireproof(Piece piece) => piece && piece.GetComponent<WearNTear>() is { m_burnable: false };
  // Whether the local player is in the Ashlands.
  private static bool InAshlands => Player.m_localPlayer && Player.m_localPlayer.GetCurrentBiome() == Heightmap.Biome.AshLands;
  // Creates the badge on first need and shows it only where wanted.
  private static void Show(BuildUiPieceButton button, bool inAshlands)
  {
    // For a burnable piece this is false in any biome.
    bool want = inAshlands && FireproofBadge.Fireproof(button.Piece);
    Transform t = button.transform.Find(FireproofBadge.Name);
    if (!t) // Created on demand so interleaved burnable buttons do not allocate or draw anything.
    {
      // There is no badge and none is wanted, so nothing is created.
      if (!want) return;
      GameObject go = new(FireproofBadge.Name, typeof(RectTransform), typeof(Image));
      RectTransform rt = (RectTransform)go.transform;
      // Passing false keeps local layout values, so the anchors below are relative to the button.
      rt.SetParent(button.transform, false);
      // Anchored to the button's lower-left corner, a share of its size.
      rt.anchorMin = rt.pivot = Vector2.zero;
      // With Share 0.33 the badge covers the lower-left third of the button along each axis.
      rt.anchorMax = new(FireproofBadge.Share, FireproofBadge.Share);
      rt.offsetMin = rt.offsetMax = Vector2.one;
      Image image = go.GetComponent<Image>();
      // Draw runs only for the first badge ever created; later badges reuse the cached sprite.
      image.sprite = FireproofBadge.sprite ?? (FireproofBadge.sprite = FireproofBadge.Draw());
      image.preserveAspect = true; // Keeps the badge square.
      image.raycastTarget = false; // PointerDown belongs to the craft button itself.
      t = rt;
    }
    // An existing badge is hidden rather than destroyed when it is not wanted, and SetActive is
    // called only on a change.
    if (t.gameObject.activeSelf != want) t.gameObject.SetActive(want);
  }
  private static Sprite Draw()
  {
    // Sixteen samples per texel, averaged premultiplied and stored as straight alpha.
    Color cream = new Color32(240, 232, 214, 255), orange = new Color32(255, 118, 26, 255), yellow = new Color32(255, 214, 74, 255), ink = new(0.06f, 0.05f, 0.04f, 0.9f);
    // Priority is flame over rim over outline. The inner drop, scaled by 0.28 with lean 0.6, is
    // yellow and the rest of the flame is orange. A point is ink when any of eight points at
    // distance Edge falls on the rim or the flame. The shield's interior inside the rim stays
    // transparent.
    Color Paint(float u, float v) => FireproofBadge.InFlame(u, v)
      ? FireproofBadge.Drop((u - 0.5f) / 0.28f, (v - 0.29f) / 0.28f, 0.6f) ? yellow : orange
      : FireproofBadge.InShieldRim(u, v)
        ? cream
        : FireproofBadge.Near(u, v, (x, y) => FireproofBadge.InShieldRim(x, y) || FireproofBadge.InFlame(x, y))
          ? ink
          : Color.clear;
    Texture2D texture = new(64, 64, TextureFormat.RGBA32, true) { name = FireproofBadge.Name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear };
    Color[] colors = new Color[64 * 64];
    for (int y = 0; y < 64; ++y) for (int x = 0; x < 64; ++x)
    {
      Color sum = Color.clear;
      for (int sy = 0; sy < 4; ++sy) for (int sx = 0; sx < 4; ++sx)
      {
        // Each axis samples at offsets 0.125, 0.375, 0.625 and 0.875 of a texel; for texel x = 10
        // and sx = 0, u = 10.125 / 64 ≈ 0.158.
        Color c = Paint((x + (sx + 0.5f) / 4f) / 64f, (y + (sy + 0.5f) / 4f) / 64f);
        // Premultiplying keeps transparent samples from pulling edge colours toward black.
        sum += new Color(c.r * c.a, c.g * c.a, c.b * c.a, c.a);
      }
      sum /= 16f;
      // For example, 4 of 16 samples opaque cream give sum.a = 0.25, and dividing rgb by 0.25
      // restores cream at 25% alpha. A texel with zero alpha stays clear, which avoids a division
      // by zero.
      colors[y * 64 + x] = sum.a > 0f ? new(sum.r / sum.a, sum.g / sum.a, sum.b / sum.a, sum.a) : Color.clear;
    }
    texture.SetPixels(colors);
    // Rebuilds the mipmaps and makes the texture no longer readable, so SetPixels cannot be called
    // on it afterwards.
    texture.Apply(true, true);
    return Sprite.Create(texture, new(0, 0, 64, 64), new(0.5f, 0.5f));
  }
  // Shield outline: straight sides above v = 0.52, tapering to a point below; inset shrinks it.
  private static bool Shield(float u, float v, float inset)
  {
    // For example, with inset = Rim (0.045): top 0.895, bottom 0.1075, half 0.335.
    float top = 0.94f - inset, bottom = 0.04f + inset * 1.5f, half = 0.38f - inset;
    if (v > top || v < bottom) return false;
    // Below 0.52 the half-width falls by a 0.62 power of the height fraction, reaching 0 at v =
    // bottom, which forms the point.
    float width = v >= 0.52f ? half : half * Mathf.Pow((v - bottom) / (0.52f - bottom), 0.62f);
    return Mathf.Abs(u - 0.5f) <= width;
  }
  // A main teardrop with two smaller leaning tongues.
  private static bool Flame(float u, float v, float centre, float bottom, float height)
  {
    // InFlame passes centre 0.5, bottom 0.27 and height 0.56, so y = 1 at v = 0.83.
    float x = (u - centre) / height, y = (v - bottom) / height;
    // The main drop leans right by 0.3. The left tongue is scaled by 0.55 and leans -0.5; the
    // right tongue is scaled by 0.45 and leans 0.5.
    return FireproofBadge.Drop(x, y, 0.3f) || FireproofBadge.Drop((x + 0.2f) / 0.55f, (y - 0.02f) / 0.55f, -0.5f) || FireproofBadge.Drop((x - 0.21f) / 0.45f, (y - FireproofBadge.Edge) / 0.45f, 0.5f);
  }
  private static bool Drop(float x, float y, float lean)
  {
    if (y is < 0f or > 1f) return false;
    // The lower part is a circle of radius 0.3 centred at (0, 0.3).
    if (y <= 0.3f) return x * x + (y - 0.3f) * (y - 0.3f) <= 0.09f;
    float t = (y - 0.3f) / 0.7f;
    // The half-width narrows from 0.3 at t = 0 to 0 at t = 1, and the centre moves sideways by
    // lean·0.25·t²; for lean 0.3 the tip is offset by 0.075.
    return Mathf.Abs(x - lean * 0.25f * t * t) <= 0.3f * Mathf.Pow(1f - t, 1.15f);
  }
  private static bool Near(float u, float v, System.Func<float, float, bool> shape)
  {
    // Eight directions 45 degrees apart, each at radius Edge.
    for (int i = 0; i < 8; ++i)
    {
      float angle = i * Mathf.PI / 4f;
      if (shape(u + Mathf.Cos(angle) * FireproofBadge.Edge, v + Mathf.Sin(angle) * FireproofBadge.Edge)) return true;
    }
    return false;
  }
  /// <summary>
  /// The rim lies inside the outer outline but outside the outline inset by Rim.
  /// </summary>
  internal static bool InShieldRim(float u, float v) => FireproofBadge.Shield(u, v, 0f) && !FireproofBadge.Shield(u, v, FireproofBadge.Rim);
  internal static bool InFlame(float u, float v) => FireproofBadge.Flame(u, v, 0.5f, 0.27f, 0.56f);
  [HarmonyPatch(typeof(BuildUiPieceButton), nameof(BuildUiPieceButton.Setup))] // Covers list rebuilds and piece changes.
  private static class Buttons
  {
    /// <summary>
    /// Uses the current biome directly, whatever shownInAshlands holds.
    /// </summary>
    private static void Postfix(BuildUiPieceButton __instance) => FireproofBadge.Show(__instance, FireproofBadge.InAshlands);
  }
  [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.Update))] // Updates existing buttons when the player enters or leaves the Ashlands.
  private static class Biome
  {
    private static void Postfix(List<BuildUiPieceButton> ___m_pieceButtons)
    {
      bool inAshlands = FireproofBadge.InAshlands;
      // Comparing with the last state keeps this per-frame postfix from looping over the buttons
      // except on a biome change.
      if (inAshlands == FireproofBadge.shownInAshlands) return;
      FireproofBadge.shownInAshlands = inAshlands;
      foreach (BuildUiPieceButton b in ___m_pieceButtons) FireproofBadge.Show(b, inAshlands);
    }
  }
  [HarmonyPatch(typeof(Hud), nameof(Hud.SetupPieceInfo))] // Adds the fireproof line to the selected piece's description in the Ashlands.
  private static class Description
  {
    private static void Postfix(Piece piece, TMP_Text ___m_pieceDescription)
    {
      // The newline puts Line on its own line after the text the game has built.
      if (piece && FireproofBadge.Fireproof(piece) && FireproofBadge.InAshlands) ___m_pieceDescription.text += "\n" + FireproofBadge.Line;
    }
  }
}
