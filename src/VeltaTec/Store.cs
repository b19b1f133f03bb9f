/*
 * Runs the merchant economy with the host as the authority: a shared wallet integer, a per-shovel
 * state table keyed by NetworkObjectId, and a set of desk pins that hold newly sold shovels in
 * place. Local* methods run on any peer, check against the mirrored wallet, then either call the
 * matching Host* method directly on the host or send an Op message to the server. Host* methods
 * change the wallet or states, write them to the save through ES3, and broadcast the result;
 * clients apply it through the Client* setters. Tick has to run every frame: it loads the wallet
 * once, re-pins shovels, flushes deferred saves and retries tints. OnSessionEnded wipes all of
 * this state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace VeltaTec
{
    /// <summary>
    /// The host owns the shared merchant wallet. Captured monsters sold from an inventory
    /// are credited here, and coloured shovels are bought, upgraded, pinned to the desk,
    /// tinted and kept in the save.
    /// </summary>
    internal static class Store
    {
        /// <summary>
        /// ES3 key in the current save file that holds the wallet integer; both HostSaveWallet and
        /// HostSaveShovels write to it.
        /// </summary>
        public const string WalletKey = "VeltaTecWallet";
        /// <summary>
        /// ES3 key holding one string of shovel entries, each
        /// "x,y,z,color,atk,spd,wt,dur,fx,swings" followed by ';'.
        /// </summary>
        public const string ShovelsKey = "VeltaTecShovels";

        /// <summary>
        /// On the host this is the authoritative balance, and HostChangeWallet keeps it at zero or
        /// above; on clients it mirrors the last Op.Wallet value received.
        /// </summary>
        private static int _wallet;
        public static bool WalletKnown;
        /// <summary>
        /// Set before HostLoadWallet runs, so Tick loads the wallet once per session even when the
        /// load fails and falls back to 0.
        /// </summary>
        private static bool _hostLoaded;
        /// <summary>
        /// Debounce pair for HostPersistStates: MarkPersist sets the flag and a deadline 2 s ahead,
        /// and Tick writes once that deadline passes.
        /// </summary>
        private static bool _persistDirty;
        private static float _persistAt;
        private static GrabbableObject _lastHeld;
        /// <summary>
        /// Updated by TickPins whenever the local player's held object changes; the initial -10 is
        /// well before unscaledTime at startup.
        /// </summary>
        public static float LastHeldChange = -10f;

        public static int PriceOf(int colorId) { return Settings.ShovelPrice(colorId); }
        public static int Wallet { get { return _wallet; } }

        // State of every shovel sold by the merchant, keyed by its NetworkObjectId.
        // The tint is applied once the object has spawned.
        private static readonly Dictionary<ulong, ShovelState> _states = new Dictionary<ulong, ShovelState>();
        /// <summary>
        /// Ids whose current colour is already painted; removing an id makes ApplyPendingTints
        /// paint it again on its next pass.
        /// </summary>
        private static readonly HashSet<ulong> _tintApplied = new HashSet<ulong>();
        /// <summary>
        /// Shovel positions recorded by the last HostSaveShovels or HostLoadShovels;
        /// HostPersistStates only writes shovels that have an entry here.
        /// </summary>
        private static readonly Dictionary<ulong, Vector3> _savedPos = new Dictionary<ulong, Vector3>();

        private struct Pinned { public Vector3 Pos; public Quaternion Rot; }
        /// <summary>
        /// Objects TickPins holds at a fixed pose until someone picks them up; _pinSeen stores when
        /// each was first seen and _pinSounded the ids that already played their landing sound.
        /// </summary>
        private static readonly Dictionary<ulong, Pinned> _pins = new Dictionary<ulong, Pinned>();
        private static readonly Dictionary<ulong, float> _pinSeen = new Dictionary<ulong, float>();
        private static readonly HashSet<ulong> _pinSounded = new HashSet<ulong>();

        /// <summary>
        /// Returns the stored instance itself, so callers such as HostSwing change the live state
        /// in place.
        /// </summary>
        public static ShovelState StateOf(ulong netId)
        {
            ShovelState s;
            return _states.TryGetValue(netId, out s) ? s : null;
        }

        public static IEnumerable<KeyValuePair<ulong, ShovelState>> AllStates { get { return _states; } }

        public static void OnSessionEnded()
        {
            // Returns early when there is nothing to clear; _lastHeld and LastHeldChange are left
            // as they are.
            if (_states.Count == 0 && _pins.Count == 0 && !WalletKnown && !_hostLoaded) return;
            _states.Clear();
            _tintApplied.Clear();
            _savedPos.Clear();
            _persistDirty = false;
            _pins.Clear(); _pinSeen.Clear(); _pinSounded.Clear();
            _wallet = 0;
            WalletKnown = false;
            _hostLoaded = false;
        }

        public static void Tick()
        {
            // None of the work below runs while offline, so pins, saves and tints wait until a
            // session is up.
            if (!Net.Online) return;

            // The host loads the wallet only once StartOfRound exists, because the save file name
            // comes from the running game.
            if (Net.IsHost && !_hostLoaded && StartOfRound.Instance != null)
            {
                _hostLoaded = true;
                HostLoadWallet();
            }

            TickPins();

            // Flushes state changes queued by MarkPersist; only the host writes to the save.
            if (_persistDirty && Net.IsHost && UnityEngine.Time.unscaledTime >= _persistAt)
            {
                _persistDirty = false;
                HostPersistStates();
            }

            // Tints are retried every 0.5 s instead of every frame. _nextTintCheck starts at 0, so
            // the first online Tick retries at once.
            if (UnityEngine.Time.unscaledTime >= _nextTintCheck)
            {
                _nextTintCheck = UnityEngine.Time.unscaledTime + 0.5f;
                ApplyPendingTints();
            }
        }

        private static float _nextTintCheck;

        // ------------------------------------------------------------------
        // Wallet - persisted so it survives save + quit + continue on the host.
        // ------------------------------------------------------------------

        private static string SaveFile
        {
            // Null when there is no GameNetworkManager; every save and load method here skips its
            // work on a null or empty name.
            get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.currentSaveFileName : null; }
        }

        /// <summary>
        /// Reads the stored amount if the key exists. Any exception is logged once and treated as
        /// 0, and a negative stored value is clamped to 0. The loaded value then goes to all
        /// clients.
        /// </summary>
        private static void HostLoadWallet()
        {
            int amount = 0;
            try
            {
                string save = SaveFile;
                if (!string.IsNullOrEmpty(save) && ES3.KeyExists(WalletKey, save))
                    amount = ES3.Load(WalletKey, save, 0);
            }
            catch (Exception ex) { MerchantPlugin.LogOnce("walletload", ex); }

            // Example: a stored -30 becomes 0; a missing key also gives 0.
            _wallet = Mathf.Max(0, amount);
            WalletKnown = true;
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant wallet loaded: " + _wallet);
            BroadcastWallet();
        }

        private static void HostSaveWallet()
        {
            try
            {
                string save = SaveFile;
                // Without a save name nothing is written, and the in-memory wallet stays the only
                // copy.
                if (!string.IsNullOrEmpty(save)) ES3.Save(WalletKey, _wallet, save);
            }
            catch (Exception ex) { MerchantPlugin.LogOnce("walletsave", ex); }
        }

        public static void HostResetWallet()
        {
            _wallet = 0;
            WalletKnown = true;
            HostSaveWallet();
            BroadcastWallet();
        }

        /// <summary>
        /// Clamps at zero rather than rejecting. Example: wallet 50 with delta -80 gives 0. The
        /// result is saved at once and broadcast.
        /// </summary>
        private static void HostChangeWallet(int delta)
        {
            _wallet = Mathf.Max(0, _wallet + delta);
            WalletKnown = true;
            HostSaveWallet();
            BroadcastWallet();
        }

        private static void BroadcastWallet()
        {
            if (!Net.IsHost) return;
            // The message carries only the 4-byte balance, and clients store it through
            // ClientSetWallet.
            var w = Net.Begin(Op.Wallet, 4);
            w.WriteValueSafe(_wallet);
            Net.SendToClients(ref w);
        }

        public static void ClientSetWallet(int v)
        {
            // Takes the host's value as is; the host already clamped it.
            _wallet = v;
            WalletKnown = true;
        }

        /// <summary>
        /// Reply to a joining client: settings, current wallet, every shovel state and every pin,
        /// all sent to that client only.
        /// </summary>
        public static void HostOnHello(ulong sender)
        {
            Settings.HostSendTo(sender);
            var w = Net.Begin(Op.Wallet, 4);
            w.WriteValueSafe(_wallet);
            Net.SendTo(sender, ref w);
            SendTints(sender, null);
            SendPins(sender, null);
        }

        // ---- selling captured monsters ----------------------------------------

        public static bool IsCaptured(GrabbableObject g)
        {
            // A captured monster is recognised by any of three tests: an item-name prefix, a
            // marker in the GameObject name, or a component looked up by type name.
            if (g == null || g.itemProperties == null) return false;
            string name = g.itemProperties.itemName ?? "";
            if (name.StartsWith("케이지에 갇힌") || name.StartsWith("Caged ")) return true;
            if (g.gameObject.name.IndexOf("GJ_CageCaptured", StringComparison.Ordinal) >= 0) return true;
            return g.GetComponent("CapturedCageController") != null;
        }

        public static int SellValue(int scrapValue)
        {
            // Rounds down. Example: scrap value 99 at a 50 percent sell rate gives 49.5, which
            // becomes 49.
            return Mathf.FloorToInt(scrapValue * Settings.SellPercent / 100f);
        }

        public static void LocalSellInventory()
        {
            // Every captured item is destroyed from its slot while the loop sums its value, so the
            // credit is computed before anything is sent.
            var me = LocalPlayer;
            if (me == null || me.ItemSlots == null) return;
            int amount = 0;
            int count = 0;
            for (int i = 0; i < me.ItemSlots.Length; i++)
            {
                var it = me.ItemSlots[i];
                if (!IsCaptured(it)) continue;
                amount += SellValue(it.scrapValue);
                count++;
                me.DestroyItemInSlotAndSync(i);
            }
            // With nothing captured, nothing is destroyed and no message goes out.
            if (count == 0)
            {
                TradeUI.ShowToast(Lang.T("인벤토리에 포획한 몬스터가 없어요", "No captured monsters in your inventory"));
                return;
            }
            Upgrades.ScheduleInventoryFix();
            // The host credits itself directly; a client sends amount then count as two ints, 8
            // bytes in total.
            if (Net.IsHost) { HostSell(Net.NM.LocalClientId, amount, count); return; }
            var w = Net.Begin(Op.Sell, 8);
            w.WriteValueSafe(amount);
            w.WriteValueSafe(count);
            Net.SendToServer(ref w);
        }

        public static void HostSell(ulong sender, int amount, int count)
        {
            // A negative amount from a message is treated as 0, so a sale never lowers the wallet.
            if (amount < 0) amount = 0;
            HostChangeWallet(amount);
            // Toast code 3 reports the credited amount back to the seller.
            ToastTo(sender, 3, amount);
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: client " + sender + " sold " + count + " captured monster(s) for " + amount);
        }

        // ---- buying shovels -----------------------------------------------------

        public static void LocalBuy(int colorId)
        {
            // The check uses the local mirror of the wallet; HostBuy checks again against the
            // authoritative value.
            int price = PriceOf(colorId);
            if (Wallet < price)
            {
                TradeUI.ShowToast(TradeUI.NotEnough(price));
                return;
            }
            if (Net.IsHost) { HostBuy(Net.NM.LocalClientId, colorId); return; }
            var w = Net.Begin(Op.Buy, 4);
            w.WriteValueSafe(colorId);
            Net.SendToServer(ref w);
        }

        public static void HostBuy(ulong sender, int colorId)
        {
            // Only colour ids 0 to 15 are accepted; anything else is dropped with no reply.
            if (colorId < 0 || colorId > 15) return;
            int price = PriceOf(colorId);
            // Order matters: funds, then prefab, then spawn. The wallet is charged only after the
            // shovel really exists. Toast 1 means not enough money, 2 means failure and 4 means
            // bought.
            if (_wallet < price) { ToastTo(sender, 1, price); return; }
            Item shovel = Showroom.FindShovel();
            if (shovel == null || shovel.spawnPrefab == null) { ToastTo(sender, 2, 0); return; }
            NetworkObject no = HostSpawnOnDesk(sender, shovel);
            if (no == null) { ToastTo(sender, 2, 0); return; }
            HostChangeWallet(-price);
            HostRegisterTint(no.NetworkObjectId, new ShovelState { Color = colorId });
            ToastTo(sender, 4, colorId);
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: client " + sender + " bought shovel colour " + colorId + " (net " + no.NetworkObjectId + ")");
        }

        // ---- desk placement and pinning ------------------------------------------

        private static bool DeskPlacement(GameObject go, out Vector3 pos, out Quaternion rot)
        {
            // Finds a free spot on top of the showroom surface for go and gives the pose to use;
            // returns false when there is no surface or desk.
            pos = Vector3.zero;
            rot = Quaternion.identity;
            Collider surface = Showroom.PlacementSurface;
            Transform desk = Showroom.PlacementDesk;
            if (surface == null || desk == null) return false;

            Bounds top = surface.bounds;
            // The longer horizontal side of the top becomes the "along" axis.
            bool alongX = top.extents.x >= top.extents.z;
            float alongCenter = alongX ? top.center.x : top.center.z;
            float acrossCenter = alongX ? top.center.z : top.center.x;
            // Keeps a margin of 0.65 along and 0.12 across. Example: extents x 1.0 and z 0.4 give
            // alongRoom 0.35 and acrossRoom 0.28, so the 0.45 step clamps to 0.35 and the 0.38
            // step clamps to 0.28.
            float alongRoom = Mathf.Max(0f, (alongX ? top.extents.x : top.extents.z) - 0.65f);
            float acrossRoom = Mathf.Max(0f, (alongX ? top.extents.z : top.extents.x) - 0.12f);

            rot = desk.rotation * Quaternion.Euler(0f, 90f, 90f);
            // Posing the object at the origin with its final rotation first means own.center is
            // the offset from the pivot to the visual centre and own.min.y is the bottom relative
            // to the pivot.
            go.transform.SetPositionAndRotation(Vector3.zero, rot);
            Bounds own = VisualBounds(go);
            Vector3 offset = own.size == Vector3.zero ? Vector3.zero : own.center;
            // With no visible renderers the size is zero, so there is no offset and a fixed bottom
            // of -0.16 is used.
            float bottom = own.size == Vector3.zero ? -0.16f : own.min.y;

            // Candidates are tried from the centre outwards. The outer loop over alongSteps tries
            // all five across offsets before moving along, which gives 15 spots at most.
            float[] acrossSteps = { 0f, 0.2f, -0.2f, 0.38f, -0.38f };
            float[] alongSteps = { 0f, 0.45f, -0.45f };

            var occupied = new List<Bounds>();
            // Scans every grabbable in the scene on each call; held objects and the shovel itself
            // are not treated as obstacles.
            foreach (GrabbableObject other in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
            {
                if (other == null || other.gameObject == go || other.isHeld) continue;
                Bounds b = VisualBounds(other.gameObject);
                if (b.size != Vector3.zero) occupied.Add(b);
            }

            // If every candidate is occupied, the desk centre is used anyway.
            Vector3 spot = new Vector3(top.center.x, top.max.y, top.center.z);
            bool found = false;
            foreach (float along in alongSteps)
            {
                foreach (float across in acrossSteps)
                {
                    float a = alongCenter + Mathf.Clamp(along, -alongRoom, alongRoom);
                    float c = acrossCenter + Mathf.Clamp(across, -acrossRoom, acrossRoom);
                    Vector3 candidate = alongX ? new Vector3(a, top.max.y, c) : new Vector3(c, top.max.y, a);
                    Bounds box = new Bounds(candidate + new Vector3(0f, own.size.y * 0.5f, 0f), own.size);
                    bool free = true;
                    foreach (Bounds o in occupied)
                    {
                        // Footprints count as overlapping only when the centres are closer than 85
                        // percent of the combined extents, and only for objects whose height range
                        // reaches from 3 cm below the top to 30 cm above it.
                        if (Mathf.Abs(o.center.x - box.center.x) < (o.extents.x + box.extents.x) * 0.85f &&
                            Mathf.Abs(o.center.z - box.center.z) < (o.extents.z + box.extents.z) * 0.85f &&
                            o.max.y > top.max.y - 0.03f && o.min.y < top.max.y + 0.3f)
                        {
                            free = false;
                            break;
                        }
                    }
                    if (free) { spot = candidate; found = true; break; }
                }
                if (found) break;
            }

            // Shifts the pivot so the visual centre lands on the spot and the visual bottom sits 2
            // cm above the top. Example: top 1.0 and bottom -0.16 give y = 1.18.
            pos = new Vector3(spot.x - offset.x, top.max.y + 0.02f - bottom, spot.z - offset.z);
            return true;
        }

        /// <summary>
        /// Union of the world bounds of enabled renderers that are active in the hierarchy,
        /// skipping any whose name contains "Scan"; if none qualify, returns a zero-size box at the
        /// object's position.
        /// </summary>
        private static Bounds VisualBounds(GameObject go)
        {
            bool any = false;
            Bounds result = default(Bounds);
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                if (r.name.IndexOf("Scan", StringComparison.Ordinal) >= 0) continue;
                if (!any) { result = r.bounds; any = true; }
                else result.Encapsulate(r.bounds);
            }
            return any ? result : new Bounds(go.transform.position, Vector3.zero);
        }

        /// <summary>
        /// Besides moving the transform, sets the fall fields so the item counts as already landed
        /// at pos; the floor target is stored in parent space when there is a parent.
        /// </summary>
        private static void Pin(GrabbableObject g, Vector3 pos, Quaternion rot)
        {
            Transform t = g.transform;
            t.SetPositionAndRotation(pos, rot);
            Vector3 local = t.parent != null ? t.parent.InverseTransformPoint(pos) : pos;
            g.startFallingPosition = local;
            g.targetFloorPosition = local;
            g.fallTime = 1f;
            g.hasHitGround = true;
            g.reachedFloorTarget = true;
        }

        private static void TickPins()
        {
            var me = LocalPlayer;
            // Runs even when nothing is pinned, so LastHeldChange always follows the local
            // player's held object.
            if (me != null && me.currentlyHeldObjectServer != _lastHeld)
            {
                _lastHeld = me.currentlyHeldObjectServer;
                LastHeldChange = UnityEngine.Time.unscaledTime;
            }
            if (_pins.Count == 0 || Net.NM == null || Net.NM.SpawnManager == null) return;

            List<ulong> released = null;
            foreach (var kv in _pins)
            {
                NetworkObject no;
                if (!Net.NM.SpawnManager.SpawnedObjects.TryGetValue(kv.Key, out no) || no == null) continue;
                var g = no.GetComponent<GrabbableObject>();
                // A pinned object is released once it is held or parented. Released ids are
                // collected and removed after the loop, because the dictionary cannot change while
                // it is enumerated.
                if (g == null || g.isHeld || g.playerHeldBy != null || g.parentObject != null)
                {
                    if (released == null) released = new List<ulong>();
                    released.Add(kv.Key);
                    continue;
                }
                // 0.0004 is 2 cm squared, so the object is snapped back once it drifts more than 2
                // cm or its fall restarts.
                if ((g.transform.position - kv.Value.Pos).sqrMagnitude > 0.0004f || g.fallTime < 1f)
                    Pin(g, kv.Value.Pos, kv.Value.Rot);
                // The landing sound plays once per id, 0.15 s after the first tick that sees the
                // pin. _pinSounded is not cleared on release, so an id plays it at most once per
                // session.
                if (_pinSounded.Contains(kv.Key)) continue;
                float seen;
                if (!_pinSeen.TryGetValue(kv.Key, out seen))
                {
                    _pinSeen[kv.Key] = UnityEngine.Time.unscaledTime;
                }
                else if (UnityEngine.Time.unscaledTime - seen > 0.15f)
                {
                    _pinSounded.Add(kv.Key);
                    try { g.PlayDropSFX(); }
                    catch (Exception ex) { MerchantPlugin.LogOnce("dropsfx", ex); }
                }
            }
            if (released == null) return;
            foreach (ulong id in released)
            {
                _pins.Remove(id);
                _pinSeen.Remove(id);
            }
        }

        /// <summary>
        /// With to null the message goes to all clients; with only set it carries just that id.
        /// Each entry is an 8-byte id, a 12-byte Vector3 and a 16-byte Quaternion, which makes the
        /// 36 bytes reserved. Nothing is sent when the list is empty.
        /// </summary>
        private static void SendPins(ulong? to, ulong? only)
        {
            if (!Net.IsHost) return;
            var list = new List<KeyValuePair<ulong, Pinned>>();
            if (only.HasValue)
            {
                Pinned p;
                if (_pins.TryGetValue(only.Value, out p)) list.Add(new KeyValuePair<ulong, Pinned>(only.Value, p));
            }
            else list.AddRange(_pins);
            if (list.Count == 0) return;

            var w = Net.Begin(Op.Pins, 4 + list.Count * 36);
            int count = list.Count;
            w.WriteValueSafe(count);
            foreach (var kv in list)
            {
                ulong id = kv.Key;
                Vector3 pos = kv.Value.Pos;
                Quaternion rot = kv.Value.Rot;
                w.WriteValueSafe(id);
                w.WriteValueSafe(pos);
                w.WriteValueSafe(rot);
            }
            if (to.HasValue) Net.SendTo(to.Value, ref w);
            else Net.SendToClients(ref w);
        }

        public static void ClientSetPin(ulong id, Vector3 pos, Quaternion rot)
        {
            // Replaces any earlier pin for the id; TickPins enforces it on this peer from then on.
            _pins[id] = new Pinned { Pos = pos, Rot = rot };
        }

        private static NetworkObject HostSpawnOnDesk(ulong sender, Item shovel)
        {
            // The instance is created at a temporary height and is moved to its final pose before
            // it spawns on the network.
            GameObject go = UnityEngine.Object.Instantiate(shovel.spawnPrefab, Showroom.ShopPosition + Vector3.up * 50f, Quaternion.identity);
            go.SetActive(true);
            var g = go.GetComponent<GrabbableObject>();
            var no = go.GetComponent<NetworkObject>();
            // A prefab without both components cannot be networked or grabbed, so it is destroyed
            // and the caller reports failure.
            if (g == null || no == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            g.itemProperties = shovel;
            g.grabbable = true;
            g.isInFactory = false;

            Vector3 pos;
            Quaternion rot;
            // Without a desk the shovel goes 0.9 in front of the buyer and 0.4 up, or 1 unit above
            // the shop if the buyer is not found, in the item's resting rotation.
            if (!DeskPlacement(go, out pos, out rot))
            {
                var pc = FindPlayer(sender);
                pos = pc != null
                    ? pc.transform.position + pc.transform.forward * 0.9f + Vector3.up * 0.4f
                    : Showroom.ShopPosition + Vector3.up;
                rot = Quaternion.Euler(shovel.restingRotation);
            }
            go.transform.SetPositionAndRotation(pos, rot);
            // The pin is applied after Spawn so that NetworkObjectId is valid for the pin table
            // and the single-pin broadcast.
            no.Spawn(false);
            Pin(g, pos, rot);
            _pins[no.NetworkObjectId] = new Pinned { Pos = pos, Rot = rot };
            SendPins(null, no.NetworkObjectId);
            return no;
        }

        // ---- upgrades and durability ----------------------------------------------

        public static void LocalUpgrade(int slot, ShovelState target)
        {
            var me = LocalPlayer;
            // Only a slot index within the inventory that holds a networked item can be upgraded.
            if (me == null || me.ItemSlots == null || slot < 0 || slot >= me.ItemSlots.Length) return;
            var g = me.ItemSlots[slot];
            if (g == null || g.NetworkObject == null) return;
            ShovelState cur = StateOf(g.NetworkObjectId);
            if (cur == null)
            {
                TradeUI.ShowToast(Lang.T("상인에게서 산 색깔 삽만 업그레이드할 수 있어요", "Only coloured shovels bought from the merchant can be upgraded"));
                return;
            }
            // A request that costs nothing and leaves Fx as it is changes nothing, so it is
            // rejected locally.
            int price = ShovelState.PriceFor(cur, target);
            bool fxChanged = target.Fx != cur.Fx;
            if (price <= 0 && !fxChanged)
            {
                TradeUI.ShowToast(Lang.T("바꿀 내용을 먼저 골라주세요", "Choose what to change first"));
                return;
            }
            if (Wallet < price)
            {
                TradeUI.ShowToast(TradeUI.NotEnough(price));
                return;
            }
            ulong id = g.NetworkObjectId;
            // The held shovel is destroyed before the request goes out; the host spawns a
            // replacement on the desk under a new id.
            me.DestroyItemInSlotAndSync(slot);
            Upgrades.ScheduleInventoryFix();
            if (Net.IsHost) { HostUpgrade(Net.NM.LocalClientId, id, cur.Clone(), target); return; }
            // The payload is the old id, then the current state, then the target state: 8 + 28 +
            // 28 bytes, since each state is seven ints.
            var w = Net.Begin(Op.Upgrade, 64);
            w.WriteValueSafe(id);
            WriteState(ref w, cur);
            WriteState(ref w, target);
            Net.SendToServer(ref w);
        }

        /// <summary>
        /// Prefers the host's own record over the state the client sent. Each of the four levels
        /// only rises: max(old, target) clamped to 0..2. Example: old atk 1 with target atk 0 stays
        /// at 1.
        /// </summary>
        public static void HostUpgrade(ulong sender, ulong oldId, ShovelState clientCur, ShovelState target)
        {
            ShovelState old = StateOf(oldId) ?? clientCur;
            // The old id's entries are dropped because that object no longer exists; the new one
            // is registered after it spawns.
            _states.Remove(oldId);
            _tintApplied.Remove(oldId);

            ShovelState next = old.Clone();
            for (int i = 0; i < 4; i++)
                next.SetLevel(i, Mathf.Clamp(Mathf.Max(old.Level(i), target.Level(i)), 0, 2));
            next.Fx = Mathf.Clamp(target.Fx, 0, ShovelState.FxNames.Length - 1);

            int price = ShovelState.PriceFor(old, next);
            bool paid = _wallet >= price;
            // When the wallet cannot cover the price, the shovel still comes back, unchanged, so
            // the item is not lost.
            if (!paid)
            {
                next = old.Clone();
            }
            else
            {
                // Raising durability restarts the swing count, and Fx is cleared unless the shovel
                // counts as upgraded.
                if (next.Dur > old.Dur) next.Swings = 0;
                if (!next.Upgraded) next.Fx = 0;
                if (price > 0) HostChangeWallet(-price);
            }

            Item shovel = Showroom.FindShovel();
            NetworkObject no = shovel != null ? HostSpawnOnDesk(sender, shovel) : null;
            if (no == null)
            {
                MerchantPlugin.Log.LogError("ELNEVEX merchant: upgrade could not respawn the shovel");
                return;
            }
            HostRegisterTint(no.NetworkObjectId, next);
            // Toast 5 reports the price paid; toast 1 reports the price of the requested target.
            ToastTo(sender, paid ? 5 : 1, paid ? price : ShovelState.PriceFor(old, target));
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: upgrade " + (paid ? "done" : "refused") + " price=" + price +
                " -> atk" + next.Atk + " spd" + next.Spd + " wt" + next.Wt + " dur" + next.Dur + " fx" + next.Fx);
        }

        public static void LocalSwing(ulong id)
        {
            ShovelState s = StateOf(id);
            // Only upgraded shovels wear down, so other swings send nothing.
            if (s == null || !s.Upgraded) return;
            if (Net.IsHost) { HostSwing(id); return; }
            var w = Net.Begin(Op.Swing, 8);
            w.WriteValueSafe(id);
            Net.SendToServer(ref w);
        }

        public static void HostSwing(ulong id)
        {
            ShovelState s = StateOf(id);
            if (s == null || !s.Upgraded) return;
            // On reaching MaxSwings the upgrades are removed; the new state is then broadcast and
            // a save is queued.
            s.Swings++;
            if (s.Swings >= s.MaxSwings)
            {
                s.ResetUpgrades();
                MerchantPlugin.Log.LogInfo("ELNEVEX merchant: shovel " + id + " durability used up - upgrades removed");
            }
            SendTints(null, id);
            MarkPersist();
        }

        private static void MarkPersist()
        {
            // Only the first mark sets the deadline, so a run of swings leads to one write about 2
            // s after the first.
            if (_persistDirty) return;
            _persistDirty = true;
            _persistAt = UnityEngine.Time.unscaledTime + 2f;
        }

        private static void HostPersistStates()
        {
            string save = SaveFile;
            // Writes only shovels with a position recorded by the last full save or load; those
            // positions are not refreshed here.
            if (string.IsNullOrEmpty(save) || _savedPos.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var kv in _states)
            {
                Vector3 pos;
                if (_savedPos.TryGetValue(kv.Key, out pos)) AppendEntry(sb, pos, kv.Value);
            }
            try { ES3.Save(ShovelsKey, sb.ToString(), save); }
            catch (Exception ex) { MerchantPlugin.LogOnce("shovelpersist", ex); }
        }

        private static void AppendEntry(StringBuilder sb, Vector3 p, ShovelState s)
        {
            // "R" with the invariant culture round-trips the floats and always uses '.', so ','
            // stays free as the field separator. The trailing ';' leaves an empty final piece when
            // the string is split.
            sb.Append(p.x.ToString("R", CultureInfo.InvariantCulture)).Append(',')
              .Append(p.y.ToString("R", CultureInfo.InvariantCulture)).Append(',')
              .Append(p.z.ToString("R", CultureInfo.InvariantCulture)).Append(',')
              .Append(s.Color).Append(',')
              .Append(s.Atk).Append(',')
              .Append(s.Spd).Append(',')
              .Append(s.Wt).Append(',')
              .Append(s.Dur).Append(',')
              .Append(s.Fx).Append(',')
              .Append(s.Swings).Append(';');
        }

        // ---- shovel state sync ---------------------------------------------------

        public static void WriteState(ref FastBufferWriter w, ShovelState s)
        {
            // Seven values in a fixed order; ReadState has to read them back in exactly this
            // order.
            w.WriteValueSafe(s.Color);
            w.WriteValueSafe(s.Atk);
            w.WriteValueSafe(s.Spd);
            w.WriteValueSafe(s.Wt);
            w.WriteValueSafe(s.Dur);
            w.WriteValueSafe(s.Fx);
            w.WriteValueSafe(s.Swings);
        }

        public static ShovelState ReadState(ref FastBufferReader r)
        {
            var s = new ShovelState();
            r.ReadValueSafe(out s.Color);
            r.ReadValueSafe(out s.Atk);
            r.ReadValueSafe(out s.Spd);
            r.ReadValueSafe(out s.Wt);
            r.ReadValueSafe(out s.Dur);
            r.ReadValueSafe(out s.Fx);
            r.ReadValueSafe(out s.Swings);
            return s;
        }

        public static int TintOf(ulong netId)
        {
            ShovelState s;
            // -1 marks an object the merchant did not sell.
            return _states.TryGetValue(netId, out s) ? s.Color : -1;
        }

        private static void HostRegisterTint(ulong id, ShovelState st)
        {
            // Registering also forces a repaint, paints locally right away and sends just this
            // state to all clients.
            _states[id] = st;
            _tintApplied.Remove(id);
            ApplyPendingTints();
            SendTints(null, id);
        }

        private static void SendTints(ulong? to, ulong? only)
        {
            if (!Net.IsHost) return;
            var list = new List<KeyValuePair<ulong, ShovelState>>();
            if (only.HasValue)
            {
                ShovelState s;
                if (_states.TryGetValue(only.Value, out s)) list.Add(new KeyValuePair<ulong, ShovelState>(only.Value, s));
            }
            else list.AddRange(_states);
            // The full list is sent even when it is empty, so a joining client still receives a
            // count of 0; a single-id request with no entry sends nothing.
            if (list.Count == 0 && only.HasValue) return;

            // Each entry is an 8-byte id plus a 28-byte state, within the 40 bytes reserved.
            var w = Net.Begin(Op.States, 4 + list.Count * 40);
            int count = list.Count;
            w.WriteValueSafe(count);
            foreach (var kv in list)
            {
                ulong id = kv.Key;
                w.WriteValueSafe(id);
                WriteState(ref w, kv.Value);
            }
            if (to.HasValue) Net.SendTo(to.Value, ref w);
            else Net.SendToClients(ref w);
        }

        public static void ClientSetState(ulong id, ShovelState st)
        {
            ShovelState old;
            // The tint is repainted only for a new id or a changed colour; changes to the stats
            // alone keep the current paint.
            bool recolour = !_states.TryGetValue(id, out old) || old.Color != st.Color;
            _states[id] = st;
            if (recolour) _tintApplied.Remove(id);
            ApplyPendingTints();
        }

        private static void ApplyPendingTints()
        {
            if (_states.Count == 0 || Net.NM == null || Net.NM.SpawnManager == null) return;
            Dictionary<ulong, NetworkObject> spawned = Net.NM.SpawnManager.SpawnedObjects;
            List<ulong> failed = null;
            foreach (var kv in _states)
            {
                NetworkObject no;
                // Objects not spawned yet are skipped and picked up on a later pass.
                if (_tintApplied.Contains(kv.Key) || !spawned.TryGetValue(kv.Key, out no) || no == null) continue;
                try
                {
                    Showroom.Tint(no, kv.Value.Color);
                    _tintApplied.Add(kv.Key);
                }
                catch (Exception ex)
                {
                    MerchantPlugin.LogOnce("tint", ex);
                    // A state whose tint throws is dropped from the table after the loop, so it
                    // does not fail again on every retry.
                    if (failed == null) failed = new List<ulong>();
                    failed.Add(kv.Key);
                }
            }
            if (failed == null) return;
            foreach (ulong id in failed) _states.Remove(id);
        }

        // ---- shovels in the save ---------------------------------------------------

        public static void HostSaveShovels()
        {
            // Saves only shovels that are in the ship room or elevator, rebuilds _savedPos from
            // them, and writes the wallet in the same step.
            if (!Net.IsHost) return;
            string save = SaveFile;
            if (string.IsNullOrEmpty(save)) return;

            var sb = new StringBuilder();
            _savedPos.Clear();
            Dictionary<ulong, NetworkObject> spawned = Net.NM.SpawnManager?.SpawnedObjects;
            if (spawned != null)
            {
                foreach (var kv in _states)
                {
                    NetworkObject no;
                    if (!spawned.TryGetValue(kv.Key, out no) || no == null) continue;
                    var g = no.GetComponent<GrabbableObject>();
                    if (g == null || !(g.isInShipRoom || g.isInElevator)) continue;
                    Vector3 pos = g.transform.position;
                    _savedPos[kv.Key] = pos;
                    AppendEntry(sb, pos, kv.Value);
                }
            }
            try
            {
                ES3.Save(ShovelsKey, sb.ToString(), save);
                ES3.Save(WalletKey, _wallet, save);
            }
            catch (Exception ex) { MerchantPlugin.LogOnce("shovelsave", ex); }
        }

        /// <summary>
        /// Matches each saved entry to the nearest unclaimed Shovel within 0.35 units and restores
        /// its state under that object's new id, then broadcasts every state.
        /// </summary>
        public static void HostLoadShovels()
        {
            if (!Net.IsHost) return;
            string save = SaveFile;
            if (string.IsNullOrEmpty(save)) return;

            string data = null;
            try
            {
                if (ES3.KeyExists(ShovelsKey, save)) data = ES3.Load(ShovelsKey, save, "");
            }
            catch (Exception ex) { MerchantPlugin.LogOnce("shovelload", ex); }
            if (string.IsNullOrEmpty(data)) return;

            var shovels = new List<GrabbableObject>();
            foreach (GrabbableObject g in UnityEngine.Object.FindObjectsOfType<GrabbableObject>())
                if (g is Shovel) shovels.Add(g);

            int restored = 0;
            foreach (string entry in data.Split(';', StringSplitOptions.None))
            {
                string[] f = entry.Split(',', StringSplitOptions.None);
                // Accepts 4-field entries with colour only or full 10-field entries; the empty
                // piece after the last ';' has one field and is skipped.
                if (f.Length != 4 && f.Length != 10) continue;
                float x, y, z;
                int color;
                if (!float.TryParse(f[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(f[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y) ||
                    !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z) ||
                    !int.TryParse(f[3], out color))
                    continue;

                Vector3 pos = new Vector3(x, y, z);
                GrabbableObject best = null;
                // Example: shovels 0.2 and 0.3 away give the 0.2 one; a shovel 0.4 away matches
                // nothing.
                float bestDist = 0.35f;
                foreach (GrabbableObject g in shovels)
                {
                    // A shovel already in _states is claimed, so two entries never restore onto
                    // the same object.
                    if (g == null || g.NetworkObject == null || _states.ContainsKey(g.NetworkObjectId)) continue;
                    float d = Vector3.Distance(g.transform.position, pos);
                    if (d < bestDist) { bestDist = d; best = g; }
                }
                if (best == null) continue;

                var s = new ShovelState { Color = color };
                if (f.Length == 10)
                {
                    // Any stat that fails to parse is left at 0.
                    int.TryParse(f[4], out s.Atk);
                    int.TryParse(f[5], out s.Spd);
                    int.TryParse(f[6], out s.Wt);
                    int.TryParse(f[7], out s.Dur);
                    int.TryParse(f[8], out s.Fx);
                    int.TryParse(f[9], out s.Swings);
                }
                ulong id = best.NetworkObjectId;
                _states[id] = s;
                _tintApplied.Remove(id);
                _savedPos[id] = pos;
                restored++;
            }
            ApplyPendingTints();
            SendTints(null, null);
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant: restored " + restored + " coloured shovel(s) from save");
        }

        // ---- players ----------------------------------------------------------------

        public static PlayerControllerB LocalPlayer
        {
            get { return GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null; }
        }

        public static PlayerControllerB FindPlayer(ulong clientId)
        {
            StartOfRound round = StartOfRound.Instance;
            if (round == null || round.allPlayerScripts == null) return null;
            foreach (var pc in round.allPlayerScripts)
            {
                // Matches on actualClientId and counts dead players too, so a dead buyer is still
                // found.
                if (pc != null && pc.actualClientId == clientId && (pc.isPlayerControlled || pc.isPlayerDead))
                    return pc;
            }
            return null;
        }

        private static void ToastTo(ulong client, int code, int value)
        {
            // The local peer shows the toast directly; others get an Op.Toast with code and value,
            // 8 bytes in total.
            if (Net.NM != null && client == Net.NM.LocalClientId)
            {
                TradeUI.ShowToastCode(code, value);
                return;
            }
            var w = Net.Begin(Op.Toast, 8);
            w.WriteValueSafe(code);
            w.WriteValueSafe(value);
            Net.SendTo(client, ref w);
        }
    }
}
