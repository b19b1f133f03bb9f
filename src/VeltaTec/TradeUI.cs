/*
 * Draws a full-screen trade window with IMGUI on a 1600×900 virtual canvas that is scaled to the
 * real screen. Open acquires the input lock and Close releases it. Tick keeps the lock alive,
 * handles Esc and closes the window once the local player can no longer trade. Draw paints a
 * pre-made page image and lays invisible buttons over it. Those buttons route purchases, upgrades
 * and sales to Store and switch pages. The upgrade page edits a cloned ShovelState plan and hands
 * it to Store only when the confirm button is pressed.
 */
using System;
using System.IO;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VeltaTec
{
    /// <summary>
    /// Trade window drawn with IMGUI.
    /// Esc returns to the main page, or closes the window from there.
    ///   0 main  1 shop  2 upgrade  3 sell
    /// </summary>
    internal static class TradeUI
    {
        /// <summary>
        /// Page numbers also index Files and _tex. DrawMain maps card i to page i + 1, so the card
        /// order has to match Shop, Upgrade, Sell.
        /// </summary>
        private const int MainPage = 0;
        private const int ShopPage = 1;
        private const int UpgradePage = 2;
        private const int SellPage = 3;
        /// <summary>
        /// The shop grid is 4×4. GridToColor and the three name arrays each hold one entry per
        /// cell, in the same order.
        /// </summary>
        private const int CellCount = 16;
        /// <summary>
        /// Grid cell 7 maps to colour id 14. It is the default shop selection and the only cell
        /// that gets the special rainbow description.
        /// </summary>
        private const int RainbowIndex = 7;

        public static bool IsOpen { get; private set; }
        private static int _page; // 0 main, 1 shop, 2 upgrade, 3 sell
        private static string _toast;
        /// <summary>
        /// This deadline is compared with Time.unscaledTime, so a toast still expires while the
        /// game's time scale is changed.
        /// </summary>
        private static float _toastUntil;

        /// <summary>
        /// Turns 0–255 channels into Unity's 0–1 floats with full alpha. For example, C(255, 128,
        /// 0) gives (1, about 0.502, 0, 1).
        /// </summary>
        private static Color C(int r, int g, int b) { return new Color(r / 255f, g / 255f, b / 255f, 1f); }
        /// <summary>
        /// These are base file names, one per page. EnsureAssets tries "&lt;name&gt;_EN.png" first
        /// in English and falls back to "&lt;name&gt;.png".
        /// </summary>
        private static readonly string[] Files =
        { "GJ_UI_Main", "GJ_UI_Shop", "GJ_UI_Upgrade", "GJ_UI_Sell" };

        private static readonly Color Txt = new Color(0.92f, 0.93f, 0.98f);
        private static readonly Color Sub = new Color(0.67f, 0.71f, 0.84f);
        private static readonly Color Gold = new Color(0.91f, 0.75f, 0.37f);
        private static readonly Color Gold2 = new Color(1f, 0.84f, 0.47f);
        private static readonly Color Navy = new Color(0.09f, 0.11f, 0.23f, 0.95f);
        private static readonly Color Navy2 = new Color(0.13f, 0.16f, 0.32f, 0.95f);
        private static readonly Color NavyDark = new Color(0.05f, 0.06f, 0.14f, 0.95f);

        // effect button gradients, in effect order
        private static readonly Color[][] FxStops =
        {
            new[] { C(70,70,80), C(45,45,55) },
            new[] { C(255,226,140), C(232,170,50), C(170,110,20) },
            new[] { C(120,200,255), C(40,110,230), C(20,40,120) },
            new[] { C(255,210,90), C(255,110,30), C(170,25,20) },
            new[] { C(60,240,170), C(40,190,230), C(170,90,255), C(255,110,200) },
            new[] { C(255,220,235), C(255,150,190), C(220,90,140) },
            new[] { C(235,250,255), C(150,215,255), C(70,140,210) },
            new[] { C(255,90,90), C(255,200,60), C(90,230,100), C(60,170,255), C(150,90,255), C(255,90,200) },
            new[] { C(255,170,200), C(255,80,140), C(200,30,90) },
            new[] { C(120,70,200), C(50,20,90), C(10,5,20) }
        };
        /// <summary>
        /// Indexed like FxStops and FxGlow, one entry per effect style. A true entry picks the dark
        /// label style and skips the drop shadow.
        /// </summary>
        private static readonly bool[] FxDarkText = { false, true, false, false, false, true, true, false, false, false };
        /// <summary>
        /// Halo colour drawn around an effect button while that effect is the selected one.
        /// </summary>
        private static readonly Color[] FxGlow =
        {
            C(150,150,170), C(255,200,90), C(90,170,255), C(255,120,40), C(140,160,255),
            C(255,160,200), C(170,225,255), C(230,230,255), C(255,100,160), C(150,90,255)
        };

        // shop grid cell -> shovel colour id
        public static readonly int[] GridToColor =
            { 0, 1, 2, 3, 4, 5, 13, 14, 8, 9, 11, 15, 12, 10, 6, 7 };
        /// <summary>
        /// Indexed by grid cell, not by colour id. ColorName does the reverse lookup through
        /// GridToColor.
        /// </summary>
        private static readonly string[] GridNamesKo =
        { "빨강", "주황", "노랑", "초록", "파랑", "남색", "보라", "무지개", "연두",
          "하늘", "연분홍", "진분홍", "살구", "갈색", "흰색", "검정" };
        private static readonly string[] GridNamesEn =
        { "Red", "Orange", "Yellow", "Green", "Blue", "Indigo", "Purple", "Rainbow",
          "Lime", "Sky", "Light Pink", "Hot Pink", "Peach", "Brown", "White", "Black" };
        /// <summary>
        /// Korean colour words used only in the Korean shop description sentence. They are indexed
        /// by grid cell like GridNames.
        /// </summary>
        public static readonly string[] GridColorWords =
        { "빨간색", "주황색", "노란색", "초록색", "파란색", "남색", "보라색", "무지개",
          "연두색", "하늘색", "연분홍색", "진분홍색", "살구색", "갈색", "흰색", "검은색" };
        /// <summary>
        /// Re-evaluated on every access, so a language switch shows up in the names on the next
        /// draw.
        /// </summary>
        public static string[] GridNames { get { return Lang.En ? GridNamesEn : GridNamesKo; } }
        public static string Coins(int v) { return Lang.En ? v + " c" : v + "원"; }
        public static string NotEnough(int price)
        {
            return Lang.T("상인 화폐가 부족해요 (" + price + "원 필요)",
                "Not enough merchant coins (" + price + " needed)");
        }

        /// <summary>
        /// Reverse lookup of GridToColor by linear search. For example, colour id 14 is found at
        /// cell 7, which gives "Rainbow" or "무지개". An id not present in the table returns "?".
        /// </summary>
        public static string ColorName(int colorId)
        {
            for (int i = 0; i < CellCount; i++)
                if (GridToColor[i] == colorId) return GridNames[i];
            return "?";
        }

        /// <summary>
        /// Index of the inventory slot chosen on the upgrade page.
        /// </summary>
        private static int _upSlot = -1;   // -1: not chosen yet, 0..3: inventory slot

        /// <summary>
        /// The IsOpen guard makes Acquire run once per opening, and Close releases only when open,
        /// so lock calls stay paired. Each opening starts on the main page with no toast.
        /// </summary>
        public static void Open() { if (IsOpen) return; IsOpen = true; _page = MainPage; _toast = null; InputLock.Acquire(); }
        public static void Close() { if (IsOpen) { IsOpen = false; InputLock.Release(); } }

        public static void Tick()
        {
            if (!IsOpen) return;
            // Runs on every Tick while the window is open.
            InputLock.Maintain();
            var me = Store.LocalPlayer;
            // Closes when the player is missing or dead, outside the company, more than 9 units
            // from the shop, or offline. The distance test is skipped while ShopPosition is still
            // the zero vector. A player 9.5 units away closes the window; one 8 units away does
            // not.
            if (me == null || me.isPlayerDead || !Showroom.InCompany
                || (Showroom.ShopPosition != Vector3.zero &&
                    Vector3.Distance(me.transform.position, Showroom.ShopPosition) > 9f)
                || !Net.Online)
            {
                Close();
                return;
            }
            // Leaving the upgrade page drops the chosen slot and the pending plan, so going back
            // there starts from a fresh selection.
            if (_page != UpgradePage) { _upSlot = -1; _plan = null; }
            var keyboard = Keyboard.current;
            // Esc goes back one level. It returns to the main page from a sub-page and closes the
            // window only from the main page.
            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                if (_page != MainPage) { _page = MainPage; } else { Close(); }
            }
        }

        /// <summary>
        /// A toast stays visible for 2.8 seconds of unscaled time. A new toast replaces the current
        /// one.
        /// </summary>
        public static void ShowToast(string s) { _toast = s; _toastUntil = Time.unscaledTime + 2.8f; }
        /// <summary>
        /// Maps result codes to toasts. value is the missing price for 1, the coins earned for 3, a
        /// colour id for 4 and the cost for 5. Code 2 ignores value, and unknown codes show
        /// nothing.
        /// </summary>
        public static void ShowToastCode(int code, int value)
        {
            switch (code)
            {
                case 1: ShowToast(NotEnough(value)); break;
                case 2: ShowToast(Lang.T("삽을 만들 수 없어요 (로그 확인)", "Could not create the shovel (see log)")); break;
                case 3: ShowToast(Lang.T("판매 완료! 상인 화폐 +" + value + "원",
                    "Sold! Merchant coins +" + value)); break;
                case 4: ShowToast(Lang.T(ColorName(value) + " 삽을 샀어요. 상인 앞 책상을 확인하세요!",
                    "Bought a " + ColorName(value) + " shovel. Check the counter in front of the merchant!")); break;
                case 5: ShowToast(Lang.T("업그레이드 완료! (-" + value + "원) 상인 앞 책상에서 삽을 가져가세요",
                    "Upgrade done! (-" + value + ") Take your shovel from the merchant's counter")); break;
            }
        }

        // DRAW
        private static Texture2D[] _tex;
        // shared styles, gradient textures and the upgrade plan
        private static GUIStyle _white, _amber, _gray, _center, _small, _amberL, _dark, _fxDark, _fxLight, _fxShadow;
        /// <summary>
        /// Built once in EnsureAssets and kept for the rest of the session.
        /// </summary>
        private static Texture2D _goldGrad, _barGrad;
        private static Texture2D[] _fxTex;
        private static ShovelState _plan;
        /// <summary>
        /// Network object id of the shovel that _plan was cloned from. EnsurePlan compares against
        /// it to detect a different shovel.
        /// </summary>
        private static ulong _planFor;

        private static void EnsureAssets()
        {
            // Page images load once, so the language in effect at the first Draw decides which
            // image set is used.
            if (_tex == null)
            {
                _tex = new Texture2D[Files.Length];
                for (int i = 0; i < Files.Length; i++)
                {
                    // Starts as a 2×2 texture, so _tex[i] is never null even when the file is
                    // missing or loading throws.
                    var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    try
                    {
                        string path = Path.Combine(MerchantPlugin.AssetDir, Files[i] + (Lang.En ? "_EN.png" : ".png"));
                        if (!File.Exists(path)) path = Path.Combine(MerchantPlugin.AssetDir, Files[i] + ".png");
                        if (File.Exists(path)) ImageConversion.LoadImage(t, File.ReadAllBytes(path));
                    }
                    catch (Exception e) { MerchantPlugin.LogOnce("tex" + i, e); }
                    t.filterMode = FilterMode.Bilinear;
                    _tex[i] = t;
                }
            }
            if (_goldGrad == null)
            {
                // The gold gradient fills buttons, level pips and the sell markers; the bar
                // gradient fills the durability bar.
                _goldGrad = Grad(128, 32, new[] { C(255, 214, 110), C(232, 150, 40) }, 0.15f, true);
                _barGrad = Grad(128, 8, new[] { C(110, 230, 140), C(240, 220, 90) }, 0f, false);
                _fxTex = new Texture2D[FxStops.Length];
                // One tilted gradient with sheen per FxStops entry; DrawUpgrade clamps effect
                // indexes to this array.
                for (int i = 0; i < FxStops.Length; i++) _fxTex[i] = Grad(160, 48, FxStops[i], 0.6f, true);
            }
            // Style copies GUI.skin.label, so the styles are built lazily from Draw inside the GUI
            // pass.
            if (_white == null)
            {
                _white = Style(22, TextAnchor.MiddleLeft, true, Txt);
                _amber = Style(24, TextAnchor.MiddleRight, true, Gold2);
                _gray = Style(17, TextAnchor.MiddleLeft, false, Sub);
                _center = Style(22, TextAnchor.MiddleCenter, true, Gold2);
                _small = Style(16, TextAnchor.MiddleCenter, false, Sub);
                _amberL = Style(19, TextAnchor.MiddleLeft, true, Gold2);
                _dark = Style(22, TextAnchor.MiddleCenter, true, new Color(0.16f, 0.09f, 0.03f));
                _fxDark = Style(18, TextAnchor.MiddleCenter, true, new Color(0.16f, 0.09f, 0.03f));
                _fxLight = Style(18, TextAnchor.MiddleCenter, true, Color.white);
                _fxShadow = Style(18, TextAnchor.MiddleCenter, true, new Color(0f, 0f, 0f, 0.45f));
            }
        }

        /// <summary>gradient texture (horizontal, with a top sheen)</summary>
        private static Texture2D Grad(int w, int h, Color[] stops, float tilt, bool sheen)
        {
            // w and h must each be at least 2 and stops must hold at least two colours, or the
            // divisions and segment index below break.
            var t = new Texture2D(w, h, TextureFormat.RGBA32, false);
            t.wrapMode = TextureWrapMode.Clamp;
            t.filterMode = FilterMode.Bilinear;
            var cols = new Color[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    // Maps x to 0..1 and adds a tilt that is largest at row 0 and zero at the top
                    // row, then rescales to stop space. With tilt 0.6, x = 0 on row 0 gives 0.6 /
                    // 1.6 = 0.375 along the stops.
                    float pos = Mathf.Clamp01((x / (float)(w - 1) + tilt * (1f - y / (float)(h - 1))) / (1f + tilt))
                                * (stops.Length - 1);
                    // The clamp keeps seg + 1 in range when pos reaches the last stop exactly.
                    // With 2 stops and pos = 1, seg stays 0 and the lerp factor is 1, giving the
                    // final colour.
                    int seg = Mathf.Min((int)pos, stops.Length - 2);
                    var c = Color.Lerp(stops[seg], stops[seg + 1], pos - seg);
                    // Texture rows count from the bottom, so rows above h/2 are the upper half.
                    // Lightening them by 16% toward white produces the sheen.
                    if (sheen && y > h / 2) c = Color.Lerp(c, Color.white, 0.16f);
                    cols[y * w + x] = c;
                }
            }
            t.SetPixels(cols);
            // Uploads without mipmaps and marks the texture non-readable, which frees its CPU-side
            // pixel copy.
            t.Apply(false, true);
            return t;
        }

        /// <summary>
        /// Tints the white texture with c. A border width of 0 fills the whole rounded rect of
        /// radius rad.
        /// </summary>
        private static void RFill(Rect r, Color c, float rad = 12f)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, 0f, rad);
        }
        /// <summary>
        /// Same draw call as RFill, but the non-zero border width draws only a rounded ring of that
        /// thickness.
        /// </summary>
        private static void ROutline(Rect r, Color c, float width, float rad = 12f)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, c, width, rad);
        }
        private static void RTex(Rect r, Texture t, float rad, float alpha = 1f)
        {
            GUI.DrawTexture(r, t, ScaleMode.StretchToFill, true, 0f,
                new Color(1f, 1f, 1f, alpha), 0f, rad);
        }
        /// <summary>
        /// Three enlarged copies at 12% alpha, each growing the rect by 3 units per side and the
        /// radius by 3. The outermost copy (i = 3) reaches 9 units out. The overlaps make the halo
        /// densest next to r.
        /// </summary>
        private static void Glow(Rect r, Color c, float rad)
        {
            for (int i = 3; i >= 1; i--)
                RFill(new Rect(r.x - i * 3, r.y - i * 3, r.width + i * 6, r.height + i * 6),
                    new Color(c.r, c.g, c.b, 0.12f), rad + i * 3);
        }

        private static GUIStyle Style(int size, TextAnchor a, bool bold, Color c)
        {
            return new GUIStyle(GUI.skin.label)
            { fontSize = size, alignment = a, fontStyle = bold ? FontStyle.Bold : FontStyle.Normal, wordWrap = false, normal = { textColor = c } };
        }

        public static void Draw()
        {
            if (!IsOpen) return;
            EnsureAssets();
            // A negative depth makes this window draw above other GUI code with a higher depth.
            GUI.depth = -1000;
            var oldMatrix = GUI.matrix;
            // All coordinates below are in 1600×900 units. On a 1920×1080 screen both axes scale
            // by 1.2, and on other aspect ratios the layout stretches.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity,
                new Vector3(Screen.width / 1600f, Screen.height / 900f, 1f));
            var savedColor = GUI.color;

            // Dims the whole screen first, then draws the page artwork that supplies the buttons'
            // visuals.
            Fill(new Rect(0f, 0f, 1600f, 900f), new Color(0.02f, 0.03f, 0.09f, 0.66f));
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(0f, 0f, 1600f, 900f), _tex[_page]);

            switch (_page)
            {
                case MainPage: DrawMain(); break;
                case ShopPage: DrawShop(); break;
                case UpgradePage: DrawUpgrade(); break;
                case SellPage: DrawSell(); break;
            }

            // Shows "…" instead of a balance until Store reports the wallet as known.
            GUI.Label(new Rect(1310f, 13f, 250f, 44f), Store.WalletKnown ? Coins(Store.Wallet) : "…", _amber);
            if (_toast != null && Time.unscaledTime < _toastUntil)
            {
                RFill(new Rect(450f, 740f, 700f, 44f), NavyDark, 22f);
                ROutline(new Rect(450f, 740f, 700f, 44f), Gold, 2f, 22f);
                GUI.Label(new Rect(450f, 740f, 700f, 44f), _toast, _center);
            }
            // Restores the colour and matrix so GUI drawn afterwards is not scaled or tinted.
            GUI.color = savedColor;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Shop selection as a grid cell index, not a colour id.
        /// </summary>
        private static int _sel = RainbowIndex; // shop: selected grid cell

        private static void DrawMain()
        {
            // Left edges of the three 480-wide cards. Their positions have to match the card
            // artwork on the main page image.
            var cards = new[] { 60f, 560f, 1060f };
            for (int i = 0; i < 3; i++)
                if (HotButton(new Rect(cards[i], 110f, 480f, 720f), 0.08f, 24f))
                {
                    // Card 0, 1 and 2 open ShopPage, UpgradePage and SellPage. The shop selection
                    // also goes back to the rainbow cell.
                    _page = i + 1;
                    _sel = RainbowIndex;
                }
            // Close button, 220 wide and centred on x = 800.
            if (HotButton(new Rect(800f - 110f, 850f, 220f, 40f), 0.15f, 18f)) Close();
        }

        private static void Back()
        {
            // Shared back button on every sub-page. Esc in Tick does the same thing.
            if (HotButton(new Rect(40f, 95f, 210f, 50f), 0.15f, 14f)) _page = MainPage;
        }

        private static void DrawShop()
        {
            Back();
            // The cells are invisible buttons over the grid drawn in the shop image. Clicking one
            // only changes the selection.
            for (int i = 0; i < CellCount; i++)
                if (HotButton(Cell(i), 0.08f, 14f)) _sel = i;

            // The selected cell gets the gold halo and outline on every frame.
            Rect sb = Cell(_sel);
            Glow(sb, Gold2, 14f);
            ROutline(sb, Gold2, 3f, 14f);
            GUI.Label(new Rect(498, 664, 420, 44), ShovelName(GridNames[_sel]), _white);
            GUI.Label(new Rect(498, 702, 604, 30),
                Lang.En
                    ? (_sel == RainbowIndex ? "A limited shovel that shines in rainbow colours" : "A plain " + GridNames[_sel].ToLowerInvariant() + " shovel")
                    + ". Same as a normal shovel, but it can be upgraded."
                    : (_sel == RainbowIndex ? "무지개빛으로 빛나는 한정 삽" : "평범한 " + GridColorWords[_sel] + " 삽")
                    + ", 능력은 일반 삽과 같지만 삽 업그레이드를 할 수 있어요.", _gray);
            GUI.Label(new Rect(498, 732, 604, 30), Lang.T("외형은 상인 옆 선반에서 확인할 수 있어요.", "See how it looks on the rack next to the merchant."), _gray);
            GUI.Label(new Rect(850, 664, 252, 44), Coins(Store.PriceOf(GridToColor[_sel])), _amber);
            // Sends the colour id found through GridToColor, not the grid index.
            if (HotButton(new Rect(498f, 790f, 604f, 48f), 0.12f, 18f)) Store.LocalBuy(GridToColor[_sel]);
        }
        /// <summary>
        /// Lays cells out four per row on a 115 pitch. For example, i = 6 is column 2, row 1,
        /// giving x 802 and y 290.
        /// </summary>
        private static Rect Cell(int i) { return new Rect(572 + (i % 4) * 115, 175 + (i / 4) * 115, 110, 110); }
        private static string ShovelName(string color)
        {
            return Lang.En ? color + " Shovel" : color + " 삽";
        }

        /// <summary>the shovel is tuned in a plan copy. the real one changes only on confirmation</summary>
        private static ShovelState EnsurePlan(GrabbableObject shovel)
        {
            // Keeps the same plan while the same shovel stays selected, so pending +/- and effect
            // edits survive between frames. Another id clones afresh from Store's current state.
            ulong id = shovel.NetworkObjectId;
            if (_plan == null || _planFor != id) { _plan = Store.StateOf(id).Clone(); _planFor = id; }
            return _plan;
        }

        private static void DrawUpgrade()
        {
            Back();
            var me = Store.LocalPlayer;
            var hud = HUDManager.Instance;
            // Shows at most four inventory slots, and none when the player or slot array is
            // missing.
            int slots = me != null && me.ItemSlots != null ? Mathf.Min(4, me.ItemSlots.Length) : 0;
            GUI.Label(new Rect(494, 160, 612, 26), Lang.T("인벤토리에서 업그레이드할 삽을 고르세요 (상인에게 산 색깔 삽만 가능)",
                "Pick a shovel from your inventory (only coloured shovels from the merchant)"), _small);
            var slotBox = new Rect[4];
            // Swings between 0.1 and 1.0 at 4 radians per second, about 1.57 seconds per cycle,
            // and drives the outline alpha of upgradable slots.
            float pulse = 0.55f + 0.45f * Mathf.Sin(Time.unscaledTime * 4f);
            for (int i = 0; i < slots; i++)
            {
                var r = new Rect(536 + i * 136, 190, 120, 120);
                slotBox[i] = r;
                var item = me.ItemSlots[i];
                ShovelState state = item != null && item.NetworkObject != null ? Store.StateOf(item.NetworkObjectId) : null;
                // A slot is upgradable only when Store tracks a state for it and the item is a
                // Shovel.
                bool can = state != null && item is Shovel;
                RFill(r, can ? Navy2 : new Color(0.07f, 0.08f, 0.17f, 0.75f), 16f);
                if (can)
                {
                    Glow(r, new Color(1f, 0.8f, 0.4f), 16f);
                    ROutline(r, new Color(1f, 0.84f, 0.47f, 0.35f + 0.6f * pulse), 3f, 16f);
                }
                else ROutline(r, new Color(0.4f, 0.45f, 0.65f, 0.6f), 1.5f, 16f);
                // HUD slot icon (sprite's UV rect within its texture)
                var sprite = hud != null && hud.itemSlotIcons != null && i < hud.itemSlotIcons.Length
                             && hud.itemSlotIcons[i] != null && hud.itemSlotIcons[i].enabled
                             ? hud.itemSlotIcons[i].sprite : null;
                if (item != null && sprite != null && sprite.texture != null)
                {
                    // Converts the sprite's pixel rect into 0–1 texture coordinates. For example,
                    // x 64 in a 256-wide atlas becomes 0.25, so only this icon is drawn from the
                    // shared texture.
                    var u = sprite.textureRect;
                    var t = sprite.texture;
                    var uv = new Rect(u.x / t.width, u.y / t.height, u.width / t.width, u.height / t.height);
                    var old = GUI.color;
                    GUI.color = can ? Color.white : new Color(1f, 1f, 1f, 0.22f);
                    GUI.DrawTextureWithTexCoords(new Rect(r.x + 14f, r.y + 10f, 92f, 92f), t, uv);
                    GUI.color = old;
                }
                if (item == null) GUI.Label(r, Lang.T("빈 칸", "Empty"), _small);
                if (can && state.Upgraded)
                    GUI.Label(new Rect(r.x, r.yMax - 22f, r.width, 20f), Lang.T("강화됨", "Upgraded"), _small);
                if (i == _upSlot && can)
                    ROutline(r, Color.white, 4f, 16f);
                // Choosing a slot drops the plan so EnsurePlan clones the newly chosen shovel.
                if (can && HotButton(r, 0.06f)) { _upSlot = i; _plan = null; }
            }
            // The slot is resolved again every frame. If the item left the slot or is no longer a
            // tracked shovel, st is null and the selection resets below.
            var shovel = _upSlot >= 0 && _upSlot < slots ? me.ItemSlots[_upSlot] : null;
            var st = shovel != null && shovel.NetworkObject != null && shovel is Shovel
                     ? Store.StateOf(shovel.NetworkObjectId) : null;
            if (st == null)
            {
                _upSlot = -1;
                GUI.Label(new Rect(494, 420, 612, 60), Lang.T("위 칸에서 밝게 빛나는 삽을 클릭하세요",
                    "Click a highlighted shovel above"), _small);
                if (HotButton(new Rect(498f, 790f, 604f, 48f), 0.12f, 18f))
                    ShowToast(Lang.T("먼저 업그레이드할 삽을 골라주세요", "Pick a shovel to upgrade first"));
                return;
            }
            // the plan starts from the selected shovel's current state
            var pl = EnsurePlan(shovel);
            GUI.Label(new Rect(498, 318, 420, 34), ShovelName(ColorName(st.Color)), _white);
            GUI.Label(new Rect(800, 316, 302, 34),
                st.Upgraded ? Lang.T("내구도 ", "Durability ") + (st.MaxSwings - st.Swings) + " / " + st.MaxSwings
                            : Lang.T("강화 전", "Not upgraded"), _amber);
            // durability bar
            var bar = new Rect(498, 350, 604, 7);
            RFill(bar, NavyDark, 4f);
            if (st.Upgraded && st.MaxSwings > 0)
            {
                // Remaining fraction of durability. For example, MaxSwings 40 with 10 swings used
                // gives 0.75, which fills 453 of the bar's 604 units.
                float f = Mathf.Clamp01((float)(st.MaxSwings - st.Swings) / st.MaxSwings);
                if (f > 0f) RTex(new Rect(bar.x, bar.y, bar.width * f, bar.height), _barGrad, 4f);
            }
            // One row per stat, using four stat names with levels from 0 to 2.
            for (int k = 0; k < 4; k++)
            {
                float y = 360f + k * 56f;
                RFill(new Rect(494, y + 2, 612, 48), Navy2, 14f);
                GUI.Label(new Rect(508, y, 130, 50), ShovelState.StatNames[k], _white);
                int cur = st.Level(k);
                int pend = pl.Level(k);
                // Shows the planned level and, when it is above the current one, the gain in
                // amber. For example, current 0 and planned 2 shows "(+2)".
                GUI.Label(new Rect(640, y, 190, 50), ShovelState.LevelText(k, pend) + (pend > cur ? "  (+" + (pend - cur) + ")" : ""), pend > cur ? _amberL : _gray);
                // Two pips per stat. Pips below the current level are solid and glowing; pips for
                // planned levels above it are half transparent.
                for (int d = 0; d < 2; d++)
                {
                    var c = new Rect(836 + d * 22, y + 17, 16, 16);
                    if (d < cur) { Glow(c, Gold2, 5f); RTex(c, _goldGrad, 5f); }
                    else if (d < pend) RTex(c, _goldGrad, 5f, 0.55f);
                    else RFill(c, NavyDark, 5f);
                }
                var minus = new Rect(892, y + 10, 40, 32);
                var plus = new Rect(938, y + 10, 40, 32);
                // The minus button appears only above the current level, so a plan can never lower
                // a stat the shovel already has.
                if (pend > cur)
                {
                    RFill(minus, NavyDark, 10f); ROutline(minus, Gold, 1.5f, 10f);
                    GUI.Label(minus, "-", _center);
                    if (HotButton(minus, 0.15f, 10f)) pl.SetLevel(k, pend - 1);
                }
                // Level 2 is the cap. Below it, Cost[k, pend] is the price of the next level, so
                // its second index stays at 0 or 1.
                bool maxed = pend >= 2;
                if (!maxed)
                {
                    RTex(plus, _goldGrad, 10f);
                    GUI.Label(plus, "+", _dark);
                    if (HotButton(plus, 0.15f, 10f)) pl.SetLevel(k, pend + 1);
                }
                else GUI.Label(plus, "MAX", _small);
                GUI.Label(new Rect(984, y, 110, 50), !maxed ? Coins(ShovelState.Cost[k, pend]) : "-", _amber);
            }
            // effect selection (exclusive)
            GUI.Label(new Rect(498, 588, 90, 40), Lang.T("이펙트", "Effect"), _white);
            for (int f = 0; f < ShovelState.FxNames.Length; f++)
            {
                // Five effect buttons per row. For example, f = 7 is column 2, row 1, giving x 798
                // and y 634.
                var fr = new Rect(590 + (f % 5) * 104, 588 + (f / 5) * 46, 98, 40);
                bool on = pl.Fx == f;
                // Effects beyond the last style reuse the last gradient, glow and text colour
                // instead of indexing out of range.
                int li = Mathf.Min(f, _fxTex.Length - 1);
                if (on) Glow(fr, FxGlow[li], 12f);
                RTex(fr, _fxTex[li], 12f, on ? 1f : 0.8f);
                if (on) ROutline(fr, Color.white, 3f, 12f);
                var fs = FxDarkText[li] ? _fxDark : _fxLight;
                // Light text gets a one-unit offset shadow drawn underneath it for contrast.
                if (!FxDarkText[li])
                    GUI.Label(new Rect(fr.x + 1, fr.y + 1, fr.width, fr.height), ShovelState.FxNames[f], _fxShadow);
                GUI.Label(fr, ShovelState.FxNames[f], fs);
                // Assigning the index replaces any earlier choice, so only one effect can be
                // selected.
                if (HotButton(fr, 0f, 12f)) pl.Fx = f;
            }
            // Price of going from the shovel's stored state to the plan, computed by ShovelState.
            int price = ShovelState.PriceFor(st, pl);
            GUI.Label(new Rect(498, 690, 420, 44), Lang.T("업그레이드 비용 (내구도가 다 닳으면 강화가 사라져요)",
                "Upgrade cost (upgrades vanish when durability runs out)"), _gray);
            GUI.Label(new Rect(850, 690, 252, 44), Coins(price), _amber);
            if (HotButton(new Rect(498f, 790f, 604f, 48f), 0.12f, 18f))
            {
                // Passes a copy, so Store never holds the instance this page edits. Clearing the
                // selection also ends the edit.
                Store.LocalUpgrade(_upSlot, pl.Clone());
                _plan = null;   // rebuilt from the upgraded shovel next time
                _upSlot = -1;
            }
        }

        private static void DrawSell()
        {
            Back();
            var me = Store.LocalPlayer;
            int total = 0, count = 0;
            if (me != null && me.ItemSlots != null)
                for (int i = 0; i < me.ItemSlots.Length && i < 4; i++)
                {
                    var item = me.ItemSlots[i];
                    int y = 363 + 72 * i;
                    // Store.IsCaptured alone decides whether a slot is sellable and counted.
                    bool sellable = Store.IsCaptured(item);
                    var slot = new Rect(494, y, 612, 62);
                    RFill(slot, sellable ? Navy2 : new Color(0.07f, 0.08f, 0.17f, 0.8f), 14f);
                    if (sellable)
                    {
                        RTex(new Rect(494, y + 8, 6, 46), _goldGrad, 3f);
                        ROutline(slot, new Color(1f, 0.84f, 0.47f, 0.55f), 1.5f, 14f);
                    }
                    string name = item == null ? Lang.T("빈 칸", "Empty") : (item.itemProperties != null ? item.itemProperties.itemName : item.name);
                    GUI.Label(new Rect(516, y, 420, 62), (i + 1) + ".  " + name, sellable ? _white : _gray);
                    if (sellable)
                    {
                        // Each captured item's scrap value is converted on its own and summed into
                        // the total shown below.
                        int v = Store.SellValue(item.scrapValue);
                        total += v; count++;
                        GUI.Label(new Rect(860, y, 230, 62), item.scrapValue + " → " + Coins(v), _amber);
                    }
                    else if (item != null) GUI.Label(new Rect(860, y, 230, 62), Lang.T("판매 불가", "Can't sell"), _gray);
                }
            GUI.Label(new Rect(498, 668, 420, 44), Lang.T("판매 가능  " + count + "마리 (가치의 " + Settings.SellPercent + "%)",
                "Sellable  " + count + " (" + Settings.SellPercent + "% of value)"), _white);
            GUI.Label(new Rect(850, 668, 252, 44), "+" + Coins(total), _amber);
            if (HotButton(new Rect(498f, 790f, 604f, 48f), 0.12f, 18f))
            {
                // With nothing sellable, the button shows a toast and Store is not called.
                if (count == 0) ShowToast(Lang.T("인벤토리에 포획한 몬스터가 없어요", "No captured monsters in your inventory"));
                else Store.LocalSellInventory();
            }
        }

        private static void Fill(Rect r, Color c)
        {
            // A plain rectangle tinted through GUI.color, without rounded corners, with the
            // previous colour restored afterwards.
            var old = GUI.color; GUI.color = c; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old;
        }
        /// <summary>
        /// Highlights r while the mouse is over it, then places a real button on top. It returns
        /// true on the frame the button is clicked. A hoverFill of 0 keeps the outline but skips
        /// the fill.
        /// </summary>
        private static bool HotButton(Rect r, float hoverFill, float rad = 16f)
        {
            if (r.Contains(Event.current.mousePosition))
            {
                if (hoverFill > 0f) RFill(r, new Color(1f, 0.84f, 0.47f, hoverFill), rad);
                ROutline(r, new Color(1f, 0.9f, 0.6f, 0.95f), 2.5f, rad);
            }
            // Zero alpha hides the skin's button graphics while still taking clicks; the old
            // colour is restored before returning.
            var old = GUI.color; GUI.color = new Color(1, 1, 1, 0f);
            bool hit = GUI.Button(r, ""); GUI.color = old; return hit;
        }
    }
}
