/*
 * Builds, on first request, one shared transparent HDRP/Unlit material whose texture is a 512x1024
 * particle atlas drawn in code, and maps a shape row plus a brightness to that atlas's UV
 * rectangle. Mat calls Build once. Build picks or creates a material, removes emission, culling
 * and alpha test, then calls Atlas, which fills every 32x32 cell from RowColor and Shape. Cell and
 * CellCenter turn a row and a 0..1 brightness into UVs for the same grid, so Cells and Rows must
 * match what Atlas draws. An exception in Build is logged and not retried; Mat then returns
 * whatever _mat held at that point.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using LethalLib.Modules;

namespace VeltaTec
{
    internal static class AuraAssets
    {
        // 16 cols x 32 rows atlas: 512 x 1024 RGBA; each row is one shape/colour, each column one brightness level
        public const int Cells = 16;
        /// <summary>
        /// Cells times 32 pixels gives the 512 width, and Rows times 32 gives the 1024 height.
        /// </summary>
        public const int Rows = 32;
        /// <summary>
        /// The unnamed rows 8 to 13 and 21 to 25 are reached through RowAurora0 and RowPrismStar0
        /// plus an offset.
        /// </summary>
        public const int RowSakura = 16, RowPetal = 17, RowFrost = 18, RowSnow = 19,
            RowPrismStar0 = 20, RowHeart = 26, RowHeartAura = 27, RowVoid = 28, RowVoidDot = 29,
            RowIce = 30, RowVoidMag = 15, RowVoidDeep = 31, RowGold = 0,
            RowGoldStar = 1, RowBlue = 2, RowBlueCore = 3, RowFireYellow = 4, RowFireOrange = 5,
            RowFireRed = 6, RowEmber = 7, RowAurora0 = 8, RowWhite = 14;

        private static Material _mat;
        /// <summary>
        /// Set before Build runs, so a throwing Build is not attempted again on later reads.
        /// </summary>
        private static bool _tried;
        public static Material Mat
        {
            get
            {
                if (!_tried) { _tried = true; try { Build(); } catch (Exception e) { MerchantPlugin.LogOnce("auramat", e); } }
                return _mat;
            }
        }
        /// <summary>
        /// Reads a float property, or returns def when the material lacks it.
        /// </summary>
        private static float Prop(Material m, string p, float def) => m.HasProperty(p) ? m.GetFloat(p) : def;

        private static void Build()
        {
            Material best = null, fallback = null;
            bool bestEmissive = false;
            foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            {
                if (m == null || m.shader == null || m.shader.name != "HDRP/Unlit") continue;
                if (Prop(m, "_SurfaceType", 0) < 0.5f) continue;            // transparent only
                int mode = (int)Prop(m, "_BlendMode", 0);
                bool emissive = m.HasProperty("_EmissiveColorMap") && m.GetTexture("_EmissiveColorMap") != null;
                // Takes the first material with _BlendMode 1, the additive mode the fallback below
                // also sets. A later one replaces it only when the current pick is emissive and
                // the new one is not, so a non-emissive additive material wins.
                if (mode == 1 && (best == null || (bestEmissive && !emissive))) { best = m; bestEmissive = emissive; }
                if (fallback == null) fallback = m;                         // any transparent HDRP/Unlit material
            }
            // If no additive material was found, any transparent one is used, and its blend mode
            // decides the atlas alpha form below.
            var src = best ?? fallback;
            int blend;
            string how;
            if (src != null)
            {
                _mat = new Material(src) { name = "GJ_FX_Aura" };
                // The blend mode is read from the clone because the fallback source may use a mode
                // other than 1.
                blend = (int)Prop(_mat, "_BlendMode", 0);
                how = "cloned " + src.name;
            }
            else
            {
                // no usable material in the game - build a transparent additive HDRP/Unlit one from the shader
                var hdrp = Shader.Find("HDRP/Unlit");
                _mat = new Material(hdrp) { name = "GJ_FX_Aura" };
                _mat.SetFloat("_SurfaceType", 1); _mat.SetFloat("_BlendMode", 1);
                _mat.SetFloat("_SrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                _mat.SetFloat("_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                _mat.SetFloat("_AlphaSrcBlend", (float)UnityEngine.Rendering.BlendMode.One);
                _mat.SetFloat("_AlphaDstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                _mat.SetFloat("_ZWrite", 0); _mat.SetFloat("_TransparentZWrite", 0);
                _mat.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
                _mat.EnableKeyword("_BLENDMODE_ADD");
                // 3000 is the start of Unity's transparent render queue.
                _mat.renderQueue = 3000;
                // let HDRP validate the material so its keywords and passes match the properties set above
                try
                {
                    // Looked up by reflection so there is no compile-time reference to the HDRP
                    // runtime assembly. If lookup or invocation fails, the material keeps the
                    // properties set above.
                    var hm = Type.GetType("UnityEngine.Rendering.HighDefinition.HDMaterial, Unity.RenderPipelines.HighDefinition.Runtime");
                    var vm = hm?.GetMethod("ValidateMaterial", new Type[] { typeof(Material) });
                    if (vm != null) vm.Invoke(null, new object[] { _mat });
                }
                catch { }
                // Matches the additive _BlendMode set on the new material, so the atlas gets
                // premultiplied RGB.
                blend = 1;
                how = "built from HDRP/Unlit";
            }
            // no culling, no distortion
            foreach (string prop in new[] { "_CullMode", "_CullModeForward" }) if (_mat.HasProperty(prop)) _mat.SetFloat(prop, 0);
            if (_mat.HasProperty("_DistortionEnable")) _mat.SetFloat("_DistortionEnable", 0);
            // strip any emission inherited from the source material
            if (_mat.HasProperty("_EmissiveColorMap")) _mat.SetTexture("_EmissiveColorMap", null);
            foreach (string prop in new[] { "_EmissiveColor", "_EmissiveColorLDR", "_EmissionColor" })
                if (_mat.HasProperty(prop)) _mat.SetColor(prop, Color.black);
            if (_mat.HasProperty("_EmissiveIntensity")) _mat.SetFloat("_EmissiveIntensity", 0);
            _mat.DisableKeyword("_EMISSIVE_COLOR_MAP");
            // no alpha test
            _mat.DisableKeyword("_ALPHATEST_ON");
            if (_mat.HasProperty("_AlphaCutoffEnable")) _mat.SetFloat("_AlphaCutoffEnable", 0);
            // alpha blending gets straight RGB with the mask in alpha, other modes get premultiplied RGB
            var atlas = Atlas(straightAlpha: blend == 0);
            foreach (string prop in new[] { "_UnlitColorMap", "_MainTex", "_BaseColorMap" })
                if (_mat.HasProperty(prop))
                {
                    _mat.SetTexture(prop, atlas);
                    _mat.SetTextureScale(prop, Vector2.one);         // clear any inherited tiling/offset
                    _mat.SetTextureOffset(prop, Vector2.zero);
                }
            // White tint passes the atlas colours through unchanged.
            foreach (string prop in new[] { "_UnlitColor", "_Color", "_BaseColor" })
                if (_mat.HasProperty(prop)) _mat.SetColor(prop, Color.white);
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: aura material " + how + " (blend " + blend + ")");
        }

        /// <summary>
        /// Six colours for the aurora rows 8 to 13, indexed by row minus RowAurora0.
        /// </summary>
        public static readonly Color[] AuroraPal = {
            new Color(0.15f,1f,0.5f), new Color(0.1f,0.85f,0.8f), new Color(1f,0.4f,0.72f),
            new Color(0.95f,0.18f,0.88f), new Color(0.58f,0.3f,1f), new Color(0.8f,1f,0.28f)
        };

        /// <summary>
        /// Named rows get fixed colours. Prism rows step hue by sixths, so row 22 gets hue 2/6
        /// (green). Aurora rows read AuroraPal, so row 10 gets AuroraPal[2].
        /// </summary>
        private static Color RowColor(int row) => row switch
        {
            RowGold => new Color(1f, 0.72f, 0.26f), RowGoldStar => new Color(1f, 0.93f, 0.68f), RowBlue => new Color(0.32f, 0.58f, 1f),
            RowBlueCore => new Color(0.82f, 0.92f, 1f), RowFireYellow => new Color(1f, 0.8f, 0.32f), RowFireOrange => new Color(1f, 0.42f, 0.08f),
            RowFireRed => new Color(0.9f, 0.14f, 0.04f), RowEmber => new Color(1f, 0.62f, 0.22f), RowWhite => Color.white,
            RowSakura => new Color(1f, 0.55f, 0.75f), RowPetal => new Color(1f, 0.74f, 0.84f),
            RowFrost => new Color(0.55f, 0.82f, 1f), RowSnow => new Color(0.88f, 0.96f, 1f),
            RowHeart => new Color(1f, 0.36f, 0.58f), RowHeartAura => new Color(1f, 0.4f, 0.68f), RowVoid => new Color(0.55f, 0.28f, 1f),
            RowVoidDot => new Color(0.86f, 0.78f, 1f), RowVoidMag => new Color(0.8f, 0.26f, 0.95f),
            RowVoidDeep => new Color(0.34f, 0.14f, 0.9f), RowIce => new Color(0.82f, 0.95f, 1f),
            _ => row >= RowPrismStar0 && row < RowHeart ? Color.HSVToRGB((row - RowPrismStar0) / 6f, 0.7f, 1f)
               : row >= RowAurora0 && row < RowWhite ? AuroraPal[row - RowAurora0] : Color.white,
        };

        /// <summary>
        /// Distance from a point to a segment: projects the point onto the segment, clamps the
        /// projection to the ends, then measures the remainder. The 1e-6 floor avoids dividing by
        /// zero for a zero-length segment. Example: point (0,1) and segment (-1,0)-(1,0) give t 0.5
        /// and distance 1.
        /// </summary>
        private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((px - ax) * dx + (py - ay) * dy) / Mathf.Max(1e-6f, dx * dx + dy * dy));
            float cx = px - ax - dx * t, cy = py - ay - dy * t;
            return Mathf.Sqrt(cx * cx + cy * cy);
        }

        /// <summary>
        /// Returns coverage 0..1 for a point in cell space, where the unit circle spans the cell.
        /// Every shape is cut to zero at radius 1.
        /// </summary>
        private static float Shape(int row, float dx, float dy)
        {
            float r = Mathf.Sqrt(dx * dx + dy * dy);
            if (r >= 1f) return 0f;
            if (row == RowGoldStar || row >= RowPrismStar0 && row < RowHeart) // four-armed star
            {
                // Each arm is about 1/9 wide and tapers to zero at its tip. At (0, 0.5) the arm
                // term is 0.5, squared 0.25, and the core term 1 - 0.5*2.2 is clamped to 0, so the
                // result is 0.25.
                float arm = Mathf.Max(Mathf.Clamp01(1f - Mathf.Abs(dx) * 9f) * Mathf.Clamp01(1f - Mathf.Abs(dy)),
                                      Mathf.Clamp01(1f - Mathf.Abs(dy) * 9f) * Mathf.Clamp01(1f - Mathf.Abs(dx)));
                return Mathf.Clamp01(arm * arm + Mathf.Pow(Mathf.Clamp01(1f - r * 2.2f), 2f));
            }
            // Soft dot that reaches zero at radius 0.625.
            if (row == RowEmber || row == RowVoidDot) return Mathf.Pow(Mathf.Clamp01(1f - r * 1.6f), 1.5f);
            // cherry petal: elongated ellipse with a notch
            if (row == RowPetal)
            {
                // Normalised ellipse radius with semi-axes 0.85 by 0.5; the edge fades over the
                // last eighth of that radius.
                float rr = Mathf.Sqrt(dx * dx / (0.85f * 0.85f) + dy * dy / (0.5f * 0.5f));
                float m = Mathf.Clamp01((1f - rr) * 8f);
                if (dx > 0.55f && Mathf.Abs(dy) < (dx - 0.55f) * 0.6f) m = 0f;
                return m * (0.75f + 0.25f * (1 - Mathf.Abs(dy) * 2));
            }
            if (row == RowHeart) // parametric heart outline
            {
                // Scales the heart to 0.82 of the cell and shifts it by 0.06 in y before testing.
                float x = dx / 0.82f, y = (dy - 0.06f) / 0.82f;
                bool inside = false;
                float dmin = 9f, px = 0f, py = 0f;
                const int n = 72;
                for (int i = 0; i <= n; i++)
                {
                    float a = i * Mathf.PI * 2 / n, s = Mathf.Sin(a);
                    // Heart curve x = 16 sin^3 a, y = 13 cos a - 5 cos 2a - 2 cos 3a - cos 4a,
                    // divided by 17 to fit inside about one unit.
                    float vx = 16 * s * s * s / 17f, vy = (13 * Mathf.Cos(a) - 5 * Mathf.Cos(2 * a) - 2 * Mathf.Cos(3 * a) - Mathf.Cos(4 * a)) / 17f;
                    if (i > 0)
                    {
                        // Even-odd crossing test: each polygon edge that straddles y to the right
                        // of x flips inside. The same pass tracks the nearest distance to the
                        // outline.
                        if ((py > y) != (vy > y) && x < (vx - px) * (y - py) / (vy - py) + px) inside = !inside;
                        dmin = Mathf.Min(dmin, SegDist(x, y, px, py, vx, vy));
                    }
                    px = vx; py = vy;
                }
                float fn = Mathf.Clamp01(dmin * 14f);
                // Inside, the value rises from 0.55 at the outline to 1 at distance 1/14. Outside,
                // a rim fades from 0.55 to 0 by distance 1/22.
                float body = inside ? 0.55f + 0.45f * fn : Mathf.Clamp01(1f - dmin * 22f) * 0.55f;
                // Elliptical highlight centred at (-0.38, 0.32) in heart space.
                float glow = Mathf.Clamp01(1f - Mathf.Sqrt((x + 0.38f) * (x + 0.38f) * 1.6f + (y - 0.32f) * (y - 0.32f) * 3.2f) * 4.2f);
                return Mathf.Clamp01(body + (inside ? glow * 0.45f : 0f)); // highlight inside the heart
            }
            if (row == RowSnow) // six-armed snowflake
            {
                float d = 9f;
                // Six main arms at 60 degree steps, each 0.9 long. Each arm has two branches from
                // its midpoint at plus and minus 0.9 radians, 0.28 long.
                for (int i = 0; i < 6; i++)
                {
                    float a = i * Mathf.PI / 3, ca = Mathf.Cos(a), sa = Mathf.Sin(a);
                    d = Mathf.Min(d, SegDist(dx, dy, 0, 0, ca * 0.9f, sa * 0.9f));
                    for (float sgn = -1f; sgn <= 1f; sgn += 2f)
                    {
                        float bx0 = ca * 0.5f, by0 = sa * 0.5f;
                        d = Mathf.Min(d, SegDist(dx, dy, bx0, by0, bx0 + Mathf.Cos(a + sgn * 0.9f) * 0.28f, by0 + Mathf.Sin(a + sgn * 0.9f) * 0.28f));
                    }
                }
                // Strokes are full within about 0.054 of a line and fade to zero at 0.11.
                return Mathf.Clamp01((0.11f - d) * 18f);
            }
            if (row == RowIce) // diamond sparkle
            {
                // Diamond with half-width 0.38 in x and 1 in y, dimmed toward the cell edge by the
                // radius term.
                float d = Mathf.Abs(dx) / 0.38f + Mathf.Abs(dy);
                return Mathf.Clamp01((1f - d) * 5f) * (0.7f + 0.3f * (1f - r));
            }
            // Default round glow: smoothstep of 1 - r, squared. At r 0.5 smoothstep gives 0.5, so
            // the result is 0.25.
            float t = Mathf.Clamp01(1f - r);
            t = t * t * (3f - 2f * t);
            return t * t;
        }

        private static Texture2D Atlas(bool straightAlpha)
        {
            var px = new Color32[512 * 1024];
            for (int row = 0; row < Rows; row++)
            {
                var col = RowColor(row);
                for (int lvl = 0; lvl < Cells; lvl++)
                {
                    // Column lvl holds brightness (lvl+1)/16, so column 0 is 0.0625 and column 15
                    // is full.
                    float bright = (lvl + 1f) / Cells;
                    for (int py = 0; py < 32; py++)
                    for (int ppx = 0; ppx < 32; ppx++)
                    {
                        // Samples pixel centres spanning about -1.03 to 1.03. The corner pixels
                        // fall outside the unit circle, where Shape returns 0, so every cell keeps
                        // a transparent border.
                        float u = ((ppx + 0.5f) - 16f) / 15f, v = ((py + 0.5f) - 16f) / 15f;
                            float m = Shape(row, u, v) * bright;
                            Color c = straightAlpha
                                ? new Color(col.r, col.g, col.b, m)
                                : new Color(col.r * m, col.g * m, col.b * m, m);
                            px[(row * 32 + py) * 512 + lvl * 32 + ppx] = c;
                    }
                }
            }
            // 512x1024 atlas, no mipmaps, clamped and bilinear
            var tex = new Texture2D(512, 1024, TextureFormat.RGBA32, false) { name = "GJ_FX_AuraAtlas" };
            tex.wrapMode = TextureWrapMode.Clamp; tex.filterMode = FilterMode.Bilinear;
            // Uploads without mipmaps and marks the texture non-readable, so later CPU reads of
            // its pixels are not possible.
            tex.SetPixels32(px); tex.Apply(false, true);
            return tex;
        }

        public static void Cell(int row, float bright, out Vector2 uv0, out Vector2 uv1)
        {
            // Picks the column whose brightness is nearest: 0.5 gives round(8) - 1 = column 7
            // (brightness 8/16). A brightness of 0 gives -1, clamped to column 0.
            int lvl = Mathf.Clamp(Mathf.RoundToInt(Mathf.Clamp01(bright) * Cells) - 1, 0, 15);
            // Unity texture v starts at the bottom, which matches Atlas writing row 0 into the
            // first pixel lines. Column 7 gives u 0.4375.
            float u = lvl / (float)Cells, v = row / (float)Rows;
            uv0 = new Vector2(u, v);
            uv1 = new Vector2(u + 1f / Cells, v + 1f / Rows);
        }

        public static Vector2 CellCenter(int row, float bright)
        {
            // Midpoint of the cell rectangle, for callers that need one UV point instead of a
            // quad.
            Cell(row, bright, out var a, out var b);
            return (a + b) * 0.5f;
        }
    }
}
