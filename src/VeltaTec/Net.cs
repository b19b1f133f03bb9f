// Shared-store networking. The only goal of this system: a trade makes the same state in
// every player's game, with no client writing the data of another (enforced by the
// server-side handlers). Plain named messages over the game's own NGO connection; no
// connection of our own, no new transport.
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace VeltaTec
{
    // Messaging from ELNEVEX's cage trap (in a different assembly): same channel, own op.
    internal static class CageSync
    {
        public const byte KindPlace = 1; // local == placing (ghost trigger), id = the item
        public const byte KindRetrieve = 2; // id = the trap's NetworkObjectId
        /// <summary>
        /// Zero is the idle kind: TickLocal uses kind 0 to mean nothing is happening, so neither
        /// place nor retrieve may use 0.
        /// </summary>
        const float WorkSeconds = 3f;

        // Reflection cache. The cage and audio types are looked up by name; if any of it is
        // missing the feature just stops syncing.
        static bool _init, _ok;
        /// <summary>
        /// placing, retrieving and BaseMesh are static fields of the trap type and are read with a
        /// null target. The _p and _r fields belong to the structs wrapped in placing and
        /// retrieving.
        /// </summary>
        static System.Reflection.FieldInfo _placing, _retrieving, _baseMesh, _pItem, _pCage, _pPos, _pYaw, _rCageId, _rCage;
        static System.Reflection.MethodInfo _setWork, _clearWork, _newColorMat, _emit;
        static System.Reflection.FieldInfo _locked;
        static Type _ctlType;

        static void Init()
        {
            // Lookup runs once per process. _init is set before the try, so a lookup that throws
            // is not retried every frame and _ok just stays false.
            if (_init) return;
            _init = true;
            try
            {
                var trap = AccessTools.TypeByName("AlneLin.GJCageTrap");
                _ctlType = AccessTools.TypeByName("AlneLin.GJCageTrapController");
                if (trap == null || _ctlType == null) return; // ELNEVEX not present, nothing to do
                _placing = AccessTools.Field(trap, "placing");
                _retrieving = AccessTools.Field(trap, "retrieving");
                _baseMesh = AccessTools.Field(trap, "BaseMesh");
                _newColorMat = AccessTools.Method(trap, "NewColorMaterial");
                // placing and retrieving are nullable structs, so their members are looked up on
                // the underlying type. A non-nullable field gives null here and leaves those
                // members unset.
                var ptype = _placing != null ? Nullable.GetUnderlyingType(_placing.FieldType) : null;
                var rtype = _retrieving != null ? Nullable.GetUnderlyingType(_retrieving.FieldType) : null;
                if (ptype != null) { _pItem = AccessTools.Field(ptype, "item"); _pCage = AccessTools.Field(ptype, "cage"); _pPos = AccessTools.Field(ptype, "position"); _pYaw = AccessTools.Field(ptype, "yaw"); }
                if (rtype != null) { _rCageId = AccessTools.Field(rtype, "cageId"); _rCage = AccessTools.Field(rtype, "cage"); }
                _setWork = AccessTools.Method(_ctlType, "SetLocalWorkProgress");
                _clearWork = AccessTools.Method(_ctlType, "ClearLocalWorkProgress");
                var au = AccessTools.TypeByName("AlneLinAudio059.CageAudioPlugin");
                if (au != null) { _emit = AccessTools.Method(au, "Emit"); _locked = AccessTools.Field(au, "Locked"); }
                // Only these members are required for syncing. The audio, mesh, material, item,
                // position, yaw and cage-id members are optional, and each use of them checks for
                // null.
                _ok = _placing != null && _retrieving != null && _pCage != null && _rCage != null && _setWork != null && _clearWork != null;
                MerchantPlugin.Log.LogInfo("ELNEVEX merchant: cage work sync " + (_ok ? "ready" : "unavailable"));
            }
            catch (Exception e) { MerchantPlugin.LogOnce("cagesyncinit", e); }
        }

        // Click feedback: the cage audio's Locked clip, played at pos.
        public static void Click(Vector3 pos)
        {
            try
            {
                Init();
                var c = _locked != null ? _locked.GetValue(null) as AudioClip : null;
                // Emit is called statically with the clip, the position and 0.85f. If the clip or
                // the method is missing, nothing plays.
                if (c != null && _emit != null) _emit.Invoke(null, new object[] { c, pos, 0.85f });
            }
            catch (Exception e) { MerchantPlugin.LogOnce("cageclick", e); }
        }

        // ---- local ----
        public static void Tick()
        {
            // Called every frame. After the first call Init returns at once.
            Init();
            if (!_ok) return;
            TickLocal();
            TickRemote();
        }

        /// <summary>
        /// The kind and id last announced. A message goes out only when the local placing or
        /// retrieving state changes, not every frame.
        /// </summary>
        static byte _lastKind;
        static ulong _lastId;

        static void TickLocal()
        {
            byte kind = 0;
            ulong id = 0;
            var pos = Vector3.zero;
            float yaw = 0;
            // A Nullable with no value boxes to null, so pv is non-null only while a placement is
            // in progress. Placing is checked first and wins if both are set.
            var pv = _placing.GetValue(null);
            if (pv != null)
            {
                var item = _pItem?.GetValue(pv) as Component;
                var no = item != null ? item.GetComponent<NetworkObject>() : null;
                kind = KindPlace;
                // An item without a NetworkObject is sent with id 0.
                id = no != null ? no.NetworkObjectId : 0;
                pos = _pPos != null ? (Vector3)_pPos.GetValue(pv) : Vector3.zero;
                yaw = _pYaw != null ? (float)_pYaw.GetValue(pv) : 0;
            }
            else
            {
                var rv = _retrieving.GetValue(null);
                if (rv != null)
                {
                    kind = KindRetrieve;
                    // The cage id is unboxed as ulong, so the field must be exactly that type or
                    // this throws out of Tick.
                    id = _rCageId != null ? (ulong)_rCageId.GetValue(rv) : 0;
                    var cage = _rCage.GetValue(rv) as Component;
                    pos = cage != null ? cage.transform.position : Vector3.zero;
                }
            }

            // Example: placing item 42 and then switching to retrieving cage 7 sends (place, off,
            // 42) and then (retrieve, on, 7). Going idle afterwards sends only (retrieve, off, 7).
            if (kind == _lastKind && id == _lastId) return;
            // The end message carries a zero position and yaw. Receivers use only the inactive
            // flag and the sender to end the bar.
            if (_lastKind != 0) Send(_lastKind, false, _lastId, default, 0);
            if (kind != 0) { Click(pos); Send(kind, true, id, pos, yaw); }
            _lastKind = kind;
            _lastId = id;
        }

        static void Send(byte kind, bool active, ulong id, Vector3 pos, float yaw)
        {
            if (!Net.Online) return;
            // The payload is 34 bytes after the opcode: sender, kind, flag, id, position and yaw.
            // This order must match HostRelay and the CageWork reader in OnMessage.
            var w = Net.Begin(Op.CageWork, 48);
            ulong me = Net.NM.LocalClientId; byte a = active ? (byte)1 : (byte)0;
            w.WriteValueSafe(ref me); w.WriteValueSafe(ref kind); w.WriteValueSafe(ref a);
            w.WriteValueSafe(ref id); w.WriteValueSafe(ref pos); w.WriteValueSafe(ref yaw);
            // The host broadcasts directly. A client sends to the server, which relays the message
            // through HostRelay.
            if (Net.IsHost) Net.SendToClients(ref w); else Net.SendToServer(ref w);
        }

        // Server relay: the sender field carries the TRUE sender id, so a client can't
        // paint work progress onto other screens in someone else's name.
        public static void HostRelay(ulong who, byte kind, byte act, ulong id, Vector3 pos, float yaw)
        {
            var w = Net.Begin(Op.CageWork, 48);
            w.WriteValueSafe(ref who); w.WriteValueSafe(ref kind); w.WriteValueSafe(ref act);
            w.WriteValueSafe(ref id); w.WriteValueSafe(ref pos); w.WriteValueSafe(ref yaw);
            // The sender is skipped because it already shows its own progress. OnRemote also
            // ignores messages about the local client.
            Net.SendToClientsExcept(who, ref w);
        }

        // ---- remote events ----
        class Work { public byte Kind; public ulong Id; public Vector3 Pos; public float Yaw, Start; public Component Cage; public GameObject Ghost; }
        /// <summary>
        /// Keyed by the player who is working, so each player has at most one bar and one ghost at
        /// a time.
        /// </summary>
        static readonly Dictionary<ulong, Work> _remote = new Dictionary<ulong, Work>();
        /// <summary>
        /// Scratch copy of the keys, so TickRemote can remove entries from _remote while looping.
        /// </summary>
        static readonly List<ulong> _tmp = new List<ulong>();

        public static void OnRemote(ulong who, byte kind, bool active, ulong id, Vector3 pos, float yaw)
        {
            Init();
            if (!_ok || Net.NM == null || who == Net.NM.LocalClientId) return;
            // Any new message from a player first ends that player's previous work. An inactive
            // message therefore just clears it, and an active one replaces it.
            if (_remote.TryGetValue(who, out var prev)) { End(prev); _remote.Remove(who); }
            if (!active) return;

            var w = new Work { Kind = kind, Id = id, Pos = pos, Yaw = yaw, Start = Time.unscaledTime };
            // For retrieve the id is the cage; for place it is the item. Cage is set only if that
            // spawned object carries the controller component.
            if (Net.NM.SpawnManager != null && Net.NM.SpawnManager.SpawnedObjects.TryGetValue(id, out var no) && no != null)
                w.Cage = no.GetComponent(_ctlType);
            // For retrieve, the cage's position on this client replaces the sent one, so the click
            // sounds where this player sees the cage.
            if (kind == KindRetrieve && w.Cage != null) pos = w.Cage.transform.position;
            // The ghost takes the controller object's layer if one was found, otherwise layer 0.
            if (kind == KindPlace) w.Ghost = MakeGhost(pos, yaw, w.Cage != null ? w.Cage.gameObject.layer : 0);
            _remote[who] = w;
            Click(pos);
        }

        /// <summary>
        /// One material is shared by all remote ghosts. If creating it yields null, a later ghost
        /// tries again.
        /// </summary>
        static Material _ghostMat;
        static GameObject MakeGhost(Vector3 pos, float yaw, int layer)
        {
            try
            {
                var mesh = _baseMesh != null ? _baseMesh.GetValue(null) as Mesh : null;
                // Without the base mesh no ghost is built, but the work entry and its bar still
                // run.
                if (mesh == null) return null;
                if (_ghostMat == null && _newColorMat != null)
                    _ghostMat = _newColorMat.Invoke(null, new object[] { "GJ_Cage_Placement_Ghost_Green_Remote", new Color(0.22f, 1f, 0.32f, 0.3f), true }) as Material;
                var go = new GameObject("GJ_Cage_Placement_Ghost_Remote");
                go.layer = layer;
                // Only yaw is applied, so the ghost always stands upright.
                go.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, yaw, 0f));
                var b = new GameObject("Ghost_Base") { layer = layer };
                b.transform.SetParent(go.transform, false);
                b.AddComponent<MeshFilter>().sharedMesh = mesh;
                var r = b.AddComponent<MeshRenderer>();
                r.sharedMaterial = _ghostMat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                return go;
            }
            catch (Exception e) { MerchantPlugin.LogOnce("cageghost", e); return null; }
        }

        static void End(Work w)
        {
            // A failing clear is swallowed so the ghost below is still destroyed.
            try { if (w.Cage != null) _clearWork.Invoke(w.Cage, null); } catch { }
            if (w.Ghost != null) UnityEngine.Object.Destroy(w.Ghost);
        }

        // Advances the remote work bars; everything is dropped once offline.
        static void TickRemote()
        {
            if (_remote.Count == 0) return;
            // Once offline, every bar is cleared and every ghost destroyed in one pass.
            if (!Net.Online) { foreach (var w in _remote.Values) End(w); _remote.Clear(); return; }
            _tmp.Clear(); _tmp.AddRange(_remote.Keys);
            foreach (var id in _tmp)
            {
                var w = _remote[id];
                // Unscaled time keeps the bar independent of the game's time scale.
                float t = Time.unscaledTime - w.Start;
                // Stale guard: if the matching clear message somehow never arrives, never leave a bar up forever.
                if (t > WorkSeconds + 1.5f || (w.Kind == KindRetrieve && w.Cage == null)) { End(w); _remote.Remove(id); continue; }
                // Example: 1.5 s elapsed gives 0.5; 4 s gives 1, held until the 4.5 s cutoff.
                float p = Mathf.Clamp01(t / WorkSeconds);
                // The second argument tells the controller whether this is a placement (true) or a
                // retrieval.
                try { if (w.Cage != null) _setWork.Invoke(w.Cage, new object[] { p, w.Kind == KindPlace }); } catch { }
            }
        }
    }

    // Wire: one channel, one opcode per first byte. Handlers run on NGO's main-thread
    // dispatch, touching Unity directly is fine.
    internal static class Net
    {
        /// <summary>
        /// Every peer registers this name; OnMessage only sees messages sent on it.
        /// </summary>
        public const string Channel = "belbeza.soltedor.merchant.v1";
        static bool _registered;
        static NetworkManager _registeredOn;
        static CustomMessagingManager _registeredCmm;

        public static NetworkManager NM { get { return NetworkManager.Singleton; } }
        public static bool Online { get { return NM != null && NM.IsListening; } }
        public static bool IsHost { get { return Online && NM.IsServer; } }

        // Session handler management, once per connection (not per frame).
        static readonly HashSet<ulong> _knownClients = new HashSet<ulong>();
        /// <summary>
        /// Each newly seen client gets two entries here, due 2 s and 8 s after it was first seen.
        /// </summary>
        static readonly List<KeyValuePair<ulong, float>> _pushAt = new List<KeyValuePair<ulong, float>>(); // (clientId, due)

        public static void Tick()
        {
            var nm = NM;
            // While offline this runs every frame, resetting registration and telling Store and
            // Settings the session ended.
            if (nm == null || !nm.IsListening) { _registered = false; _registeredOn = null; _registeredCmm = null; Store.OnSessionEnded(); Settings.OnSessionEnded(); return; }
            var cmm = nm.CustomMessagingManager;
            if (cmm == null) return;
            // Already registered on this manager and messaging manager: only the handshake work
            // runs.
            if (_registered && _registeredOn == nm && _registeredCmm == cmm) { TickHandshake(); return; }
            // Also re-register when the messaging manager changed under us.
            try { cmm.UnregisterNamedMessageHandler(Channel); } catch { }
            cmm.RegisterNamedMessageHandler(Channel, OnMessage);
            _registered = true; _registeredOn = nm; _registeredCmm = cmm;
            MerchantPlugin.Log.LogInfo("ELNEVEX merchant net registered (server=" + nm.IsServer.ToString() + ")");
            // Only clients ask for state. The counters reset for each new registration.
            _helloPending = !nm.IsServer; _helloTries = 0; _nextHello = 0f;
            // Cleared so that every client in the new session gets its own pushes.
            _knownClients.Clear(); _pushAt.Clear();
        }

        // Server state has arrived; done trying.
        public static void HelloAnswered() { _helloPending = false; }
        static bool _helloPending;
        static int _helloTries;
        static float _nextHello;

        static void TickHandshake()
        {
            var nm = NM;
            if (nm == null || !nm.IsListening) return;
            float now = Time.unscaledTime;
            if (!nm.IsServer)
            {
                // Client. The host's state push normally wins the race; re-ask a few times, then stop.
                if (_helloPending && nm.IsConnectedClient && now >= _nextHello && _helloTries < 20)
                {
                    _helloTries++;
                    _nextHello = now + 3f;
                    // Hello carries only the opcode byte.
                    var h = Begin(Op.Hello, 4);
                    SendToServer(ref h);
                }
                return;
            }
            // Host: push state once to newly seen clients, then again a few seconds later.
            foreach (var id in nm.ConnectedClientsIds)
            {
                if (id == nm.LocalClientId || _knownClients.Contains(id)) continue;
                _knownClients.Add(id);
                _pushAt.Add(new KeyValuePair<ulong, float>(id, now + 2f));
                _pushAt.Add(new KeyValuePair<ulong, float>(id, now + 8f));
            }
            // Forgetting disconnected ids means a client that rejoins with the same id is pushed
            // state again.
            _knownClients.RemoveWhere(x => !nm.ConnectedClients.ContainsKey(x));
            // The loop runs backwards so RemoveAt doesn't skip entries. Due entries fire once and
            // are removed.
            for (int i = _pushAt.Count - 1; i >= 0; i--)
            {
                if (now < _pushAt[i].Value) continue;
                ulong cid = _pushAt[i].Key;
                _pushAt.RemoveAt(i);
                // A push for a client that has left is dropped.
                if (nm.ConnectedClients.ContainsKey(cid)) Store.HostOnHello(cid);
            }
        }

        // ---- send helpers (callers hold the writer; this disposes) ----
        public static FastBufferWriter Begin(Op op, int extra)
        {
            // Starts at 8 + extra bytes and may grow to 64 KiB. Temp memory must be freed within
            // the frame, which the send helpers do.
            var w = new FastBufferWriter(8 + extra, Allocator.Temp, 65536);
            byte o = (byte)op; w.WriteValueSafe(ref o); return w;
        }

        public static void SendToServer(ref FastBufferWriter w)
        {
            // The writer is disposed in finally even when offline or on error, so a writer cannot
            // be reused after sending.
            try { if (Online && NM.CustomMessagingManager != null) NM.CustomMessagingManager.SendNamedMessage(Channel, NetworkManager.ServerClientId, w, NetworkDelivery.ReliableFragmentedSequenced); }
            finally { w.Dispose(); }
        }

        public static void SendTo(ulong client, ref FastBufferWriter w)
        {
            // Sending to ourselves is skipped; the writer is still disposed.
            try { if (Online && NM.CustomMessagingManager != null && client != NM.LocalClientId) NM.CustomMessagingManager.SendNamedMessage(Channel, client, w, NetworkDelivery.ReliableFragmentedSequenced); }
            finally { w.Dispose(); }
        }

        public static void SendToClientsExcept(ulong skip, ref FastBufferWriter w)
        {
            try
            {
                if (!IsHost || NM.CustomMessagingManager == null) return;
                // Client ids are copied before sending, so the loop works on a snapshot.
                var ids = new List<ulong>(NM.ConnectedClientsIds);
                foreach (var id in ids) if (id != NM.LocalClientId && id != skip) NM.CustomMessagingManager.SendNamedMessage(Channel, id, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        public static void SendToClients(ref FastBufferWriter w)
        {
            try
            {
                if (!IsHost || NM.CustomMessagingManager == null) return;
                var ids = new List<ulong>(NM.ConnectedClientsIds);
                foreach (var id in ids) if (id != NM.LocalClientId) NM.CustomMessagingManager.SendNamedMessage(Channel, id, w, NetworkDelivery.ReliableFragmentedSequenced);
            }
            finally { w.Dispose(); }
        }

        // ---- handlers ----
        static void OnMessage(ulong sender, FastBufferReader r)
        {
            try
            {
                // The first byte selects the handler. Unknown opcodes match no case and are
                // ignored.
                r.ReadValueSafe(out byte op);
                switch ((Op)op)
                {
                    case Op.Hello: // server: deliver the current state to this client
                        // Each case checks IsHost, so requests are acted on only by the host and
                        // state updates only by clients.
                        if (IsHost) Store.HostOnHello(sender);
                        break;
                    case Op.Wallet: // client: adopt the balance
                        // The first state reply from the host also ends the Hello retries.
                        if (!IsHost) { r.ReadValueSafe(out int credits); Store.ClientSetWallet(credits); HelloAnswered(); }
                        break;
                    case Op.Sell:
                        // Values go to Store exactly as read, with the transport sender as the
                        // player.
                        if (IsHost) { r.ReadValueSafe(out int amount); r.ReadValueSafe(out int count); Store.HostSell(sender, amount, count); }
                        break;
                    case Op.Buy:
                        if (IsHost) { r.ReadValueSafe(out int cat); Store.HostBuy(sender, cat); }
                        break;
                    case Op.States: // bulk: shovel states
                        if (!IsHost)
                        {
                            // A States message also counts as the host answering Hello.
                            HelloAnswered();
                            r.ReadValueSafe(out int n);
                            for (int i = 0; i < n; i++)
                            {
                                r.ReadValueSafe(out ulong netId);
                                // ReadState takes the reader by ref, so each entry advances it
                                // past its own bytes.
                                var s = Store.ReadState(ref r);
                                Store.ClientSetState(netId, s);
                            }
                        }
                        break;
                    case Op.Upgrade:
                        if (IsHost)
                        {
                            r.ReadValueSafe(out ulong netId);
                            var from = Store.ReadState(ref r);
                            var to = Store.ReadState(ref r);
                            // Both the expected current state and the requested new state are
                            // passed for the host to act on.
                            Store.HostUpgrade(sender, netId, from, to);
                        }
                        break;
                    case Op.Swing:
                        if (IsHost) { r.ReadValueSafe(out ulong netId); Store.HostSwing(netId); }
                        break;
                    case Op.Pins: // host -> clients
                        if (!IsHost)
                        {
                            r.ReadValueSafe(out int n);
                            for (int i = 0; i < n; i++)
                            {
                                // Each pin entry is an id, a position and a rotation, read in that
                                // order.
                                r.ReadValueSafe(out ulong netId); r.ReadValueSafe(out Vector3 p); r.ReadValueSafe(out Quaternion q);
                                Store.ClientSetPin(netId, p, q);
                            }
                        }
                        break;
                    case Op.CageWork: // ELNEVEX cage place/retrieve progress, relayed to everyone (visual only)
                        {
                            // All six fields are read in the order Send and HostRelay write them,
                            // before the host decides anything.
                            r.ReadValueSafe(out ulong twho); r.ReadValueSafe(out byte tkind); r.ReadValueSafe(out byte tact); r.ReadValueSafe(out ulong tid);
                            r.ReadValueSafe(out Vector3 tpos); r.ReadValueSafe(out float tyaw);
                            if (IsHost)
                            {
                                // Trust only the transport sender.
                                twho = sender;
                                CageSync.HostRelay(twho, tkind, tact, tid, tpos, tyaw);
                            }
                            // The host also shows the bar itself. On clients, twho is the player
                            // named by the host's relay, not the host.
                            CageSync.OnRemote(twho, tkind, tact != 0, tid, tpos, tyaw);
                        break;
                    }
                    case Op.Settings:
                        // Settings reads the rest of the message itself from the shared reader.
                        if (!IsHost) Settings.ClientReceive(ref r);
                        break;
                    case Op.Toast: // reason code + palette
                        { r.ReadValueSafe(out int code); r.ReadValueSafe(out int palette); TradeUI.ShowToastCode(code, palette); }
                        break;
                }
            }
            catch (Exception e) { MerchantPlugin.LogOnce("netmsg", e); }
        }
    }
}
