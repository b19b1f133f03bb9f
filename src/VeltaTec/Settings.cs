using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using UnityEngine;

namespace VeltaTec
{
    internal static class Settings
    {
        #region settings data
        public class Data
        {
            public bool[] On = new bool[6];                 // Poppy, Plank, Box, Cage, Scooter, Merchant
            public int[] Price = new int[5];
            public float HearRange = 17.5f;
            public int PlankDurability = 7;
            public float ScooterSpeed = 1.2f;
            public int[] Shovel = new[] { 60, 100, 150 };
            public int[,] Cost = new[,] { { 200, 300 }, { 120, 150 }, { 70, 100 }, { 50, 80 } };
            public int SellPercent = 50;
            public int[] CageValue = new int[0];

            public void Write(ref FastBufferWriter w)
            {
                int f = 0;
                for (int i = 0; i < 6; i++) if (On[i]) f |= 1 << i;
                w.WriteValueSafe(ref f);
                for (int i = 0; i < 5; i++) w.WriteValueSafe(ref Price[i]);
                w.WriteValueSafe(ref HearRange); w.WriteValueSafe(ref PlankDurability); w.WriteValueSafe(ref ScooterSpeed);
                for (int i = 0; i < 3; i++) w.WriteValueSafe(ref Shovel[i]);
                for (int stat = 0; stat < 4; stat++) for (int level = 0; level < 2; level++) w.WriteValueSafe(ref Cost[stat, level]);
                w.WriteValueSafe(ref SellPercent);
                int n = CageValue.Length;
                w.WriteValueSafe(ref n);
                for (int i = 0; i < CageValue.Length; i++) w.WriteValueSafe(ref CageValue[i]);
            }

            public static Data Read(ref FastBufferReader r)
            {
                var d = new Data();
                r.ReadValueSafe(out int f);
                for (int i = 0; i < 6; i++) d.On[i] = (f & (1 << i)) != 0;
                for (int i = 0; i < 5; i++) { r.ReadValueSafe(out int p); d.Price[i] = p; }
                r.ReadValueSafe(out float hr); d.HearRange = hr;
                r.ReadValueSafe(out int pd); d.PlankDurability = pd;
                r.ReadValueSafe(out float ss); d.ScooterSpeed = ss;
                for (int i = 0; i < 3; i++) { r.ReadValueSafe(out int sp); d.Shovel[i] = sp; }
                for (int stat = 0; stat < 4; stat++) for (int level = 0; level < 2; level++) { r.ReadValueSafe(out int co); d.Cost[stat, level] = co; }
                r.ReadValueSafe(out int sf); d.SellPercent = sf;
                r.ReadValueSafe(out int n); n = Mathf.Clamp(n, 0, 64);
                d.CageValue = new int[n];
                for (int i = 0; i < n; i++) { r.ReadValueSafe(out int cv); d.CageValue[i] = cv; }
                return d;
            }
        }
        #endregion

        #region loading
        private static Data _local, _host;

        public static ConfigFile File { get; private set; }

        public static Data Active { get { return _host ?? _local ?? new Data(); } }

        // 삽 색상군별 상점 가격.
        public static int ShovelPrice(int colorId)
        {
            var s = Active.Shovel;
            if (colorId == 14) return s[2];                                   // 무지개 150
            if ((colorId >= 0 && colorId <= 5) || colorId == 13) return s[0]; // 빨주노초파남보 60
            return s[1];                                                      // 연두 하늘 연분홍 핫핑크 산호 갈 -> 100
        }
        public static int[,] Cost { get { return Active.Cost; } }
        public static int SellPercent { get { return Active.SellPercent; } }
        public static float HearRange { get { return Active.HearRange; } }
        public static int PlankDurability { get { return Mathf.Max(1, Active.PlankDurability); } }
        public static bool MerchantOn { get { return Active.On[Merchant]; } }

        public const int Poppy = 0, Plank = 1, Box = 2, Cage = 3, Scooter = 4, Merchant = 5;
        public const string FileName = "BelbeZa.SolteDor.cfg";
        private const float SprintSpeed = 9.2f;

        // SolteDor 원본 기본값
        private static string[] _cageNamesEn = new string[0];
        private static int[] _cageDefault = new int[0];

        public static void Init(Harmony h)
        {
            File = new ConfigFile(Path.Combine(Paths.ConfigPath, FileName), true);
            Lang.Init(File, h);
            ReadCageDefaults();

            var d = new Data();
            d.On[Poppy] = File.Bind("Store - Poppy", "Enabled", true, "Sell Poppy in the terminal. Must be the same for every player.").Value;
            d.Price[Poppy] = File.Bind("Store - Poppy", "Price", 30, new ConfigDescription("Terminal price in credits.", new AcceptableValueRange<int>(0, 9999))).Value;
            d.HearRange = File.Bind("Store - Poppy", "DogHearingRange", 17.5f, new ConfigDescription("How far (metres) Eyeless Dogs and other monsters can hear Poppy's song.", new AcceptableValueRange<float>(0f, 100f))).Value;

            d.On[Plank] = File.Bind("Store - Wood Plank", "Enabled", true, "Sell the Wood Plank in the terminal. Must be the same for every player.").Value;
            d.Price[Plank] = File.Bind("Store - Wood Plank", "Price", 20, new ConfigDescription("Terminal price in credits.", new AcceptableValueRange<int>(0, 9999))).Value;
            d.PlankDurability = File.Bind("Store - Wood Plank", "Durability", 7, new ConfigDescription("How many monster hits a boarded-up door takes before the planks break.", new AcceptableValueRange<int>(1, 50))).Value;

            d.On[Box] = File.Bind("Store - Cardboard Box", "Enabled", true, "Sell the Cardboard Box in the terminal. Must be the same for every player.").Value;
            d.Price[Box] = File.Bind("Store - Cardboard Box", "Price", 25, new ConfigDescription("Terminal price in credits.", new AcceptableValueRange<int>(0, 9999))).Value;

            d.On[Cage] = File.Bind("Store - Cage Trap", "Enabled", true, "Sell the Cage Trap in the terminal. Must be the same for every player.").Value;
            d.Price[Cage] = File.Bind("Store - Cage Trap", "Price", 90, new ConfigDescription("Terminal price in credits.", new AcceptableValueRange<int>(0, 9999))).Value;
            d.CageValue = new int[_cageDefault.Length];
            for (int i = 0; i < _cageDefault.Length; i++)
            {
                d.CageValue[i] = _cageDefault[i];
                var nm = _cageNamesEn[i];
                if (string.IsNullOrEmpty(nm) || nm == "Kidnapper Fox") continue;
                d.CageValue[i] = File.Bind("Store - Cage Trap", "Value " + nm, _cageDefault[i],
                    new ConfigDescription("Scrap value of a caged " + nm + ".", new AcceptableValueRange<int>(0, 9999))).Value;
            }

            d.On[Scooter] = File.Bind("Store - Electric Scooter", "Enabled", true, "Sell the Electric Scooter in the terminal. Must be the same for every player.").Value;
            var sp = File.Bind("Store - Electric Scooter", "Price", 300, new ConfigDescription("Terminal price in credits.", new AcceptableValueRange<int>(0, 9999)));
            var once = File.Bind("Internal", "ScooterPrice300", false, "Set automatically. Do not edit.");
            if (!once.Value)
            {
                if (sp.Value == 100 || sp.Value == 200) sp.Value = 300;
                once.Value = true;
            }
            d.Price[Scooter] = sp.Value;
            d.ScooterSpeed = File.Bind("Store - Electric Scooter", "SpeedMultiplier", 1.2f,
                new ConfigDescription("Riding speed as a multiple of the normal Shift sprint (1.2 = 20% faster than sprinting).", new AcceptableValueRange<float>(0.5f, 3f))).Value;

            d.On[Merchant] = File.Bind("Store - ELNEVEX Store Merchant", "Enabled", true,
                "Build the ELNEVEX Store (merchant room) inside the blue container at the Company. The host's setting is used.").Value;
            d.Shovel[0] = File.Bind("Store - ELNEVEX Store Merchant", "ShovelPriceBasic", 60,
                new ConfigDescription("Merchant coins for a Red, Orange, Yellow, Green, Blue, Indigo or Purple shovel.", new AcceptableValueRange<int>(0, 99999))).Value;
            d.Shovel[1] = File.Bind("Store - ELNEVEX Store Merchant", "ShovelPriceSpecial", 100,
                new ConfigDescription("Merchant coins for a Lime, Sky, Light Pink, Hot Pink, Peach, Brown, White or Black shovel.", new AcceptableValueRange<int>(0, 99999))).Value;
            d.Shovel[2] = File.Bind("Store - ELNEVEX Store Merchant", "ShovelPriceRainbow", 150,
                new ConfigDescription("Merchant coins for the Rainbow shovel.", new AcceptableValueRange<int>(0, 99999))).Value;
            string[] gn = { "Damage", "AttackSpeed", "Weight", "Durability" };
            for (int g = 0; g < 4; g++) for (int l = 0; l < 2; l++)
                d.Cost[g, l] = File.Bind("Store - ELNEVEX Store Merchant", "UpgradeCost" + gn[g] + "Lv" + (l + 1), d.Cost[g, l],
                    new ConfigDescription("Merchant coins to upgrade " + gn[g] + " to level " + (l + 1) + ".", new AcceptableValueRange<int>(0, 99999))).Value;
            d.SellPercent = File.Bind("Store - ELNEVEX Store Merchant", "SellPercent", 50,
                new ConfigDescription("Merchant coins for a caged monster, as a percentage of its scrap value.", new AcceptableValueRange<int>(0, 500))).Value;

            _local = d;
            Apply(d);
            Patch(h);
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: settings loaded from " + FileName);
        }

        // SolteDor 원본 기본값을 읽는다
        private static void ReadCageDefaults()
        {
            _cageNamesEn = new string[0];
            _cageDefault = new int[0];
            var cage = AccessTools.TypeByName("AlneLin.GJCageTrap");
            string[] names = cage == null ? null : AccessTools.Field(cage, "NamesEn")?.GetValue(null) as string[];
            int[] vals = cage == null ? null : AccessTools.Field(cage, "Values")?.GetValue(null) as int[];
            var tune = AccessTools.TypeByName("SolteDorTune058.ItemTune058Plugin");
            int[] tuneValues = tune == null ? null : AccessTools.Field(tune, "NewValues")?.GetValue(null) as int[];
            if (names == null || vals == null) return;
            int n = Mathf.Min(names.Length, vals.Length);
            _cageNamesEn = new string[n];
            _cageDefault = new int[n];
            for (int i = 0; i < n; i++)
            {
                _cageNamesEn[i] = names[i];
                _cageDefault[i] = tuneValues != null && i < tuneValues.Length ? tuneValues[i] : vals[i];
            }
        }

        private static Item FindItem(int k)
        {
            if (_found[k] != null) return _found[k];
            if (Time.unscaledTime < _retryAt[k] || _tries[k] >= 3) return null;
            _retryAt[k] = Time.unscaledTime + 20f;
            _tries[k]++;
            _found[k] = LookupItem(k);
            if (_found[k] != null && Active.On[k])
            {
                try { SetPrice(_found[k], Active.Price[k]); }
                catch (Exception e) { MerchantPlugin.LogOnce("price" + k, e); }
            }
            return _found[k];
        }

        private static Item LookupItem(int k)
        {
            if (k == Cage)
            {
                var cage = AccessTools.TypeByName("AlneLin.GJCageTrap");
                return AccessTools.Field(cage, "TrapItem")?.GetValue(null) as Item;
            }
            if (k == Scooter)
            {
                var plugin = AccessTools.TypeByName("VelriTra.ScooterPlugin");
                var def = AccessTools.Field(plugin, "Definition")?.GetValue(null) as Item;
                if (def != null) return def;
            }
            string asset = ItemAsset[k];
            if (asset == null) return null;
            foreach (var it in Resources.FindObjectsOfTypeAll<Item>())
                if (it != null && it.name == asset) return it;
            return null;
        }

        private static void Apply(Data d)
        {
            _priceSettled = 0;
            for (int k = 0; k < 5; k++)
            {
                if (d.On[k])
                {
                    try { SetPrice(FindItem(k), d.Price[k]); }
                    catch (Exception e) { MerchantPlugin.LogOnce("price" + k, e); }
                }
            }
            try
            {
                var plugin = AccessTools.TypeByName("VelriTra.ScooterPlugin");
                var sp = AccessTools.Field(plugin, "Speed")?.GetValue(null) as ConfigEntry<float>;
                if (sp != null) sp.Value = SprintSpeed * d.ScooterSpeed;
                var price = AccessTools.Field(plugin, "Price")?.GetValue(null) as ConfigEntry<int>;
                if (price != null) price.Value = d.Price[Scooter];
            }
            catch (Exception e) { MerchantPlugin.LogOnce("scooterset", e); }
            try { WriteCageValues(d); } catch (Exception e) { MerchantPlugin.LogOnce("cagevals", e); }
            try { Lang.FixScooter(); } catch (Exception e) { MerchantPlugin.LogOnce("langscooter", e); }
            _textsAt = 0f;
        }

        // The SolteDor plugin publishes its value arrays and the captured item list as static fields.
        private static FieldInfo _fVals, _fNew, _fCap;
        private static bool _cageFieldsDone;

        private static void CageFields()
        {
            if (_cageFieldsDone) return;
            _cageFieldsDone = true;
            var cage = AccessTools.TypeByName("AlneLin.GJCageTrap");
            var tune = AccessTools.TypeByName("SolteDorTune058.ItemTune058Plugin");
            if (cage != null) { _fVals = AccessTools.Field(cage, "Values"); _fCap = AccessTools.Field(cage, "Captured"); }
            if (tune != null) _fNew = AccessTools.Field(tune, "NewValues");
        }

        private static bool WriteCageValues(Data d)
        {
            CageFields();
            var vals = _fVals?.GetValue(null) as int[];
            var tuneValues = _fNew?.GetValue(null) as int[];
            var caps = _fCap?.GetValue(null) as Item[];
            bool changed = false;
            for (int i = 0; i < d.CageValue.Length; i++)
            {
                int v = d.CageValue[i];
                if (vals != null && i < vals.Length && vals[i] != v) { vals[i] = v; changed = true; }
                if (tuneValues != null && i < tuneValues.Length && tuneValues[i] != v) { tuneValues[i] = v; changed = true; }
                if (caps != null && i < caps.Length && caps[i] != null && (caps[i].minValue != v || caps[i].maxValue != v))
                { caps[i].minValue = v; caps[i].maxValue = v; changed = true; }
            }
            return changed;
        }

        private static void SetPrice(Item it, int price)
        {
            if (it == null) return;
            try { Items.UpdateShopItemPrice(it, price); }
            catch (Exception e) { MerchantPlugin.LogOnce("lethallibprice", e); }
            it.creditsWorth = price;
            foreach (var si in Items.shopItems)
            {
                if (si == null || si.item != it) continue;
                si.price = price;
                if (si.buyNode1 != null) si.buyNode1.itemCost = price;
                if (si.buyNode2 != null) si.buyNode2.itemCost = price;
            }
            var t = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (t != null && t.buyableItemsList != null)
                foreach (var it2 in t.buyableItemsList)
                    if (it2 == it) it2.creditsWorth = price;
        }
        #endregion

        #region fix terminal texts
        private static readonly string[] ItemAsset = new[]
        {
            "GJ_DogDoll_ItemData", "GJItems_WoodPlank_ItemData", "GJ_Cardboard_Item", null, "GJ_BlueElectricScooter_Item", null,
        };
        private static readonly Item[] _found = new Item[5];
        private static readonly float[] _retryAt = new float[5];
        private static readonly int[] _tries = new int[5];
        private static readonly Regex PriceText = new Regex(@"\d+(\s*(?:credits|credit|크레딧))", RegexOptions.Compiled);

        // Rewrites the credit amounts in the item info texts and the scooter's scan nodes;
        // returns true when nothing had to change.
        private static bool FixPriceTexts()
        {
            var d = Active;
            bool stable = true;
            for (int k = 0; k < 5; k++)
            {
                var it = FindItem(k);
                if (it == null) { if (_tries[k] < 3) stable = false; continue; }
                string np = d.Price[k].ToString();
                foreach (var si in Items.shopItems)
                {
                    if (si == null || si.item != it || si.itemInfo == null || si.itemInfo.displayText == null) continue;
                    string t = PriceText.Replace(si.itemInfo.displayText, m => np + m.Groups[1].Value);
                    if (t != si.itemInfo.displayText) { si.itemInfo.displayText = t; stable = false; }
                }
                if (k != Scooter || it.spawnPrefab == null) continue;
                if (_scooterNodes == null) _scooterNodes = it.spawnPrefab.GetComponentsInChildren<ScanNodeProperties>(true);
                foreach (var sn in _scooterNodes)
                {
                    if (sn == null || sn.subText == null) continue;
                    string t = PriceText.Replace(sn.subText, m => np + m.Groups[1].Value);
                    if (t != sn.subText) { sn.subText = t; stable = false; }
                }
            }
            return stable;
        }
        private static ScanNodeProperties[] _scooterNodes;

        private static TerminalNode _blocked;
        private static Terminal _term;
        private static float _termFind;
        public static string ScooterTag(string s)
        {
            return PriceText.Replace(s, m => Active.Price[Scooter] + m.Groups[1].Value);
        }

        // The Electric Scooter mod shows the price as a literal (" · 100 credits"); the literal is
        // passed through ScooterTag right after it is loaded.
        private static IEnumerable<CodeInstruction> ScooterTagTranspiler(IEnumerable<CodeInstruction> code)
        {
            var tag = AccessTools.Method(typeof(Settings), nameof(ScooterTag));
            foreach (var ci in code)
            {
                yield return ci;
                if (ci.opcode != OpCodes.Ldstr) continue;
                var s = ci.operand as string;
                if (s == " · 100크레딧" || s == " · 100 credits")
                    yield return new CodeInstruction(OpCodes.Call, tag);
            }
        }
        #endregion

        #region sync

        public static void HostSendTo(ulong client)
        {
            if (_local == null) return;
            var w = Net.Begin(Op.Settings, 256);
            _local.Write(ref w);
            Net.SendTo(client, ref w);
        }

        public static void ClientReceive(ref FastBufferReader r)
        {
            Apply(_host = Data.Read(ref r));
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: using the host's SolteDor settings");
        }

        public static void OnSessionEnded()
        {
            if (_host == null) return;
            _host = null;
            if (_local != null) Apply(_local);
        }

        // keeps the terminal texts right even when another mod overwrites them
        public static void Tick()
        {
            if (Time.unscaledTime < _textsAt) return;
            _textsAt = Time.unscaledTime + 3f;
            if (_priceSettled < 3)
            {
                try { _priceSettled = FixPriceTexts() ? _priceSettled + 1 : 0; }
                catch (Exception e) { _priceSettled = 3; MerchantPlugin.LogOnce("pricetexts", e); }
            }
            try { WriteCageValues(Active); } catch (Exception e) { MerchantPlugin.LogOnce("cagecheck", e); }
        }
        #endregion

        #region patches
        private static float _textsAt;
        private static int _priceSettled;
        private static int _diag;
        private static bool _loggedStrip;
        private static bool _loggedMiss;
        // Word lists match inside a line containing "*", only where the word ends at a space,
        // "/", "<", "(" or the line end.
        private static readonly Dictionary<string, Regex> _lineRx = new Dictionary<string, Regex>();
        private static readonly string[][] ItemWords =
        {
            new[] { "Poppy", "뽀삐" },
            new[] { "Wood Plank", "나무판자" },
            new[] { "Cardboard Box", "Cardboard", "종이박스", "종이상자" },
            new[] { "Cage Trap", "케이지함정", "케이지 함정", "케이지" },
            new[] { "Electric Scooter", "Scooter", "전동킥보드" },
        };

        private static void Patch(Harmony h)
        {
            try
            {
                var build = AccessTools.Method("CyviVik.CompanyShowroomPlugin:BuildShowroom");
                if (build != null) h.Patch(build, prefix: new HarmonyMethod(typeof(Settings), nameof(BuildShowroomPrefix)));
                else MerchantPlugin.Log.LogWarning("ELNEVEX merchant: BuildShowroom not found, merchant on/off unavailable");
            }
            catch (Exception e) { MerchantPlugin.LogOnce("patchshowroom", e); }

            try
            {
                var damage = AccessTools.Method("AlnoFen.WoodPlankSystem:RegisterMonsterDamage");
                if (damage != null) h.Patch(damage, transpiler: new HarmonyMethod(typeof(Settings), nameof(PlankTranspiler)));
                else MerchantPlugin.Log.LogWarning("ELNEVEX merchant: RegisterMonsterDamage not found, plank durability unavailable");
            }
            catch (Exception e) { MerchantPlugin.LogOnce("patchplank", e); }

            try
            {
                h.Patch(AccessTools.Method(typeof(Terminal), "ParsePlayerSentence"),
                    postfix: new HarmonyMethod(typeof(Settings), nameof(ParsePostfix)) { priority = Priority.Last });
                h.Patch(AccessTools.Method(typeof(Terminal), "TextPostProcess"),
                    postfix: new HarmonyMethod(typeof(Settings), nameof(StoreTextPostfix)) { priority = Priority.Last });
            }
            catch (Exception e) { MerchantPlugin.LogOnce("patchterminal", e); }

            foreach (var name in new[] { "AlnoFen.GJItemsTerminalPresentation:LateTick", "AlneLin.CageTerminalLocalization:LateTick" })
            {
                try
                {
                    var m = AccessTools.Method(name);
                    if (m != null)
                        h.Patch(m, prefix: new HarmonyMethod(typeof(Settings), nameof(DisplayFixPrefix)),
                            postfix: new HarmonyMethod(typeof(Settings), nameof(DisplayFixPostfix)));
                    else MerchantPlugin.Log.LogWarning("ELNEVEX merchant: " + name + " not found");
                }
                catch (Exception e) { MerchantPlugin.LogOnce("patchdisplay:" + name, e); }
            }

            try
            {
                var variant = AccessTools.Method("VelriTra.ScooterItem:ApplyVariant");
                if (variant != null) h.Patch(variant, transpiler: new HarmonyMethod(typeof(Settings), nameof(ScooterTagTranspiler)));
            }
            catch (Exception e) { MerchantPlugin.LogOnce("patchscootertag", e); }
        }

        private static Item CachedItem(int k)
        {
            return FindItem(k);
        }

        // Index of the disabled item the node buys or describes, or -1.
        private static int DisabledFor(TerminalNode node, Terminal t)
        {
            if (node == null) return -1;
            var d = Active;
            for (int k = 0; k < 5; k++)
            {
                if (d.On[k]) continue;
                var it = CachedItem(k);
                if (it == null) continue;
                if (node.buyItemIndex >= 0 && t != null && t.buyableItemsList != null
                    && node.buyItemIndex < t.buyableItemsList.Length && t.buyableItemsList[node.buyItemIndex] == it)
                    return k;
                foreach (var si in Items.shopItems)
                    if (si != null && si.item == it && (node == si.itemInfo || node == si.buyNode1 || node == si.buyNode2))
                        return k;
            }
            return -1;
        }

        // A sentence that resolves to a disabled item is answered with a short note instead.
        private static void ParsePostfix(Terminal __instance, ref TerminalNode __result)
        {
            try
            {
                if (DisabledFor(__result, __instance) < 0) return;
                if (_blocked == null)
                {
                    _blocked = ScriptableObject.CreateInstance<TerminalNode>();
                    _blocked.name = "GJ_ItemNotSold";
                    _blocked.clearPreviousText = true;
                    _blocked.buyItemIndex = -1;
                }
                _blocked.displayText = Lang.T(
                    "이 아이템은 이 서버에서 판매하지 않아요.\n\n",
                    "This item is not sold on this server.\n\n");
                __result = _blocked;
            }
            catch (Exception e) { MerchantPlugin.LogOnce("parseblock", e); }
        }

        private static void StoreTextPostfix(ref string __result)
        {
            try { __result = StripDisabled(__result); }
            catch (Exception e) { MerchantPlugin.LogOnce("storetext", e); }
        }

        private static Terminal TermCached()
        {
            if (_term == null && Time.unscaledTime >= _termFind)
            {
                _termFind = Time.unscaledTime + 2f;
                _term = UnityEngine.Object.FindObjectOfType<Terminal>();
            }
            return _term;
        }

        private static int _fixedCount;

        // The display LateTick hooks of the item plugins may leave textAdded set after editing the
        // screen; when it was zero before the hook, it is reset and the current text taken over.
        private static void DisplayFixPrefix(out int __state)
        {
            __state = -1;
            try
            {
                var t = TermCached();
                if (t != null) __state = t.textAdded;
            }
            catch { }
        }

        private static void DisplayFixPostfix(int __state)
        {
            try
            {
                var t = _term;
                if (t == null || __state != 0 || t.textAdded == 0) return;
                t.textAdded = 0;
                if (t.screenText != null) t.currentText = t.screenText.text;
                if (_fixedCount++ < 3)
                    MerchantPlugin.Log.LogInfo("ELNEVEX merchant: terminal input count corrected after a display fix");
            }
            catch (Exception e) { MerchantPlugin.LogOnce("displayfix", e); }
        }

        // Removes the store lines of disabled items.
        private static string StripDisabled(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            var d = Active;
            string orig = text;
            for (int k = 0; k < 5; k++)
            {
                if (d.On[k]) continue;
                foreach (var name in ItemWords[k])
                {
                    if (text.IndexOf(name, StringComparison.Ordinal) < 0) continue;
                    Regex rx;
                    if (!_lineRx.TryGetValue(name, out rx))
                        _lineRx[name] = rx = new Regex(
                            "(?m)^[^\\n]*\\*[^\\n\\w]*" + Regex.Escape(name) + @"(?=[\s/<(]|$)[^\n]*(\n|$)",
                            RegexOptions.Compiled);
                    text = rx.Replace(text, "");
                }
            }
            if ((object)orig != (object)text && orig != text)
            { if (!_loggedStrip) { _loggedStrip = true; MerchantPlugin.Log.LogInfo("ELNEVEX merchant: disabled items hidden from the store list"); } }
            else if (!_loggedMiss && orig.IndexOf("//", StringComparison.Ordinal) >= 0)
            {
                bool any = false;
                for (int k = 0; k < 5; k++) if (!d.On[k]) { any = true; break; }
                if (any)
                    foreach (var ln in orig.Split('\n'))
                        if (ln.IndexOf("Poppy", StringComparison.OrdinalIgnoreCase) >= 0 || ln.Contains("뽀삐"))
                        { _loggedMiss = true; MerchantPlugin.Log.LogWarning("ELNEVEX merchant: store line not hidden: [" + ln.Trim() + "]"); }
            }
            return text;
        }

        // The blue container's merchant room is built only when the setting is on.
        private static bool _loggedOff;

        private static bool BuildShowroomPrefix()
        {
            if (MerchantOn) return true;
            if (!_loggedOff) { _loggedOff = true; MerchantPlugin.Log.LogInfo("ELNEVEX merchant: ELNEVEX Store merchant room is disabled in the settings"); }
            return false;
        }

        // The constant 7 compared against monsterHits in the plank's damage method is replaced by
        // the Durability setting.
        private static IEnumerable<CodeInstruction> PlankTranspiler(IEnumerable<CodeInstruction> code)
        {
            var list = new List<CodeInstruction>(code);
            var getter = AccessTools.PropertyGetter(typeof(Settings), nameof(PlankDurability));
            int replaced = 0;
            for (int i = 1; i + 1 < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Ldc_I4_7 || list[i - 1].opcode != OpCodes.Ldfld) continue;
                var fld = list[i - 1].operand as FieldInfo;
                if (fld == null || fld.Name != "monsterHits") continue;
                var next = list[i + 1].opcode;
                if (next != OpCodes.Bge_S && next != OpCodes.Bge && next != OpCodes.Blt_S && next != OpCodes.Blt) continue;
                list[i].opcode = OpCodes.Call;
                list[i].operand = getter;
                replaced++;
            }
            if (replaced == 0)
                MerchantPlugin.Log.LogWarning("ELNEVEX merchant: plank durability check not found");
            return list;
        }

        public static void LateTick()
        {
            var d = Active;
            bool any = false;
            for (int k = 0; k < 5; k++) if (!d.On[k]) { any = true; break; }
            if (!any) return;
            if (TermCached() == null) return;
            if (!_term.terminalInUse || _term.screenText == null) return;
            if (_diag == 0) { _diag = 1; MerchantPlugin.Log.LogInfo("ELNEVEX merchant: watching the terminal screen for disabled items"); }
            string text = _term.screenText.text;
            if (string.IsNullOrEmpty(text)) return;
            if ((object)text == (object)_lastClean) return;
            string clean = StripDisabled(text);
            if (clean == text)
            {
                _lastClean = text;  // nothing left to hide on this screen
                return;
            }
            if (_diag < 4) { _diag++; MerchantPlugin.Log.LogInfo("ELNEVEX merchant: store screen cleaned (textAdded=" + _term.textAdded + ", " + text.Length + " -> " + clean.Length + " chars)"); }
            if (_term.textAdded != 0) return;  // do not touch typed input
            _term.currentText = clean;
            _term.screenText.text = clean;
            _lastClean = _term.screenText.text;
        }
        private static string _lastClean;
        #endregion
    }
}
