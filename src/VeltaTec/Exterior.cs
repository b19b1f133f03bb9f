/*
 * Builds and keeps up local decorative scenery outside the store container: a letter sign with an
 * optional red point light, a striped awning on two poles, and a stack of three boxes. Tick is
 * polled repeatedly but acts at most every half second. It reads the showroom plugin's private
 * singleton and showroom object by reflection, waits 1.5 s after a showroom appears, then calls
 * Build. Build asks MakeFrame for a wall frame (outward normal, face distance, wall width, floor,
 * top, door span) and places every piece through OnWall. All pieces hang under one root parented
 * to the showroom, so Clear removes everything, and a changed config file causes a reload and
 * rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Logger = BepInEx.Logging.Logger;

namespace VeltaTec
{
    /* Decorates the OUTSIDE of the ELNEVEX Store container: sign, awning and boxes.
       Local scenery parented to the showroom object; removal = destroy. */
    internal static class Exterior
    {
        /// <summary>
        /// Config section name; every entry bound in Init is grouped under it.
        /// </summary>
        private const string Sec = "Store - ELNEVEX Store Exterior";
        /// <summary>
        /// Name of the single root object that Build parents every generated piece under.
        /// </summary>
        private const string RootName = "GJ_StoreExterior";

        /* config */
        private static ConfigEntry<bool> _on, _sign, _awning, _boxes;
        /// <summary>
        /// Sign letter height, lateral and vertical offsets, glow multiplier and point-light
        /// intensity.
        /// </summary>
        private static ConfigEntry<float> _signH, _signX, _signY, _glow, _light;
        /// <summary>
        /// Awning lateral and vertical offsets, awning depth, and lateral offset of the box stack,
        /// all in metres.
        /// </summary>
        private static ConfigEntry<float> _awX, _awY, _awD, _boxX;

        /* showroom access */
        private static FieldInfo _fInstance, _fShowroom, _fAnchor;
        /// <summary>
        /// _next throttles Tick to twice a second. _builtAt is 0 when no build is pending;
        /// otherwise it is the unscaled time after which the pending build may run.
        /// </summary>
        private static float _next, _builtAt;
        /// <summary>
        /// Last write time seen on the config file; WatchConfig compares against it to detect
        /// edits.
        /// </summary>
        private static DateTime _cfgTime;
        private static GameObject _root;
        /// <summary>
        /// The sign mesh is cached after the first successful load and reused by later rebuilds.
        /// Its width is the mesh's width at scale 1; 5.4 holds only until the file supplies the
        /// real value.
        /// </summary>
        private static Mesh _signMesh;
        private static float _signMeshWidth = 5.4f;
        /// <summary>
        /// Makes sure only the first build exception reaches the log, so a build that fails on
        /// every retry does not flood it.
        /// </summary>
        private static bool _loggedFail;

        /// <summary>
        /// Wall-aligned coordinate system for the door wall. Lateral values are measured from
        /// Center along Right, outward values from Center along Out, and heights are world Y.
        /// </summary>
        struct Frame
        {
            public Vector3 Center, Out, Right;          /* wall centre, unit out, unit right */
            /// <summary>
            /// Measured along Out from the anchor centre. In the shell path Center is shifted only
            /// sideways, so the distance still holds from Center.
            /// </summary>
            public float Face;                          /* out-coord of the outside face */
            public float HalfLen, Floor, Top;           /* half wall width, floor, top */
            /// <summary>
            /// DoorL and DoorR are lateral coordinates on Right. DoorTop is a world height.
            /// </summary>
            public float DoorL, DoorR, DoorTop;         /* door opening extents, top height */
            /// <summary>
            /// Text describing which measurement path produced the frame; it ends up in the build
            /// log line.
            /// </summary>
            public string Src;
        }

        /// <summary>
        /// Must run before Tick, which reads the bound entries without null checks. The initial
        /// write time is recorded so that WatchConfig does not treat the file's existing state as
        /// an edit. If reading the time fails, _cfgTime keeps its default value.
        /// </summary>
        public static void Init(ConfigFile f)
        {
            _on = f.Bind(Sec, "Enabled", true, "Decorate the outside of the ELNEVEX Store container (sign, awning, boxes). Local scenery only.");
            _sign = f.Bind(Sec, "Sign", true, "Big red ELNEVEX STORE letters on the container wall.");
            _signH = f.Bind(Sec, "SignHeight", 1.7f, new ConfigDescription("Letter height in metres (shrinks automatically to fit the wall).", new AcceptableValueRange<float>(0.3f, 3f)));
            _signX = f.Bind(Sec, "SignOffsetX", 0f, new ConfigDescription("Move the sign left (-) / right (+) along the wall, metres.", new AcceptableValueRange<float>(-10f, 10f)));
            _signY = f.Bind(Sec, "SignOffsetY", 0f, new ConfigDescription("Move the sign down (-) / up (+), metres.", new AcceptableValueRange<float>(-5f, 5f)));
            _glow = f.Bind(Sec, "SignGlow", 1.6f, new ConfigDescription("Brightness of the red letter faces.", new AcceptableValueRange<float>(0f, 20f)));
            _light = f.Bind(Sec, "SignLight", 60f, new ConfigDescription("Red light thrown on the wall by the sign (0 = off).", new AcceptableValueRange<float>(0f, 500f)));
            _awning = f.Bind(Sec, "Awning", true, "Blue/orange striped awning on two poles over the door.");
            _awX = f.Bind(Sec, "AwningOffsetX", 0f, new ConfigDescription("Move the awning left (-) / right (+), metres.", new AcceptableValueRange<float>(-5f, 5f)));
            _awY = f.Bind(Sec, "AwningOffsetY", 0.65f, new ConfigDescription("Move the awning down (-) / up (+), metres.", new AcceptableValueRange<float>(-3f, 3f)));
            _awD = f.Bind(Sec, "AwningDepth", 1.6f, new ConfigDescription("How far the awning sticks out from the wall, metres. Keep it longer than the open door.", new AcceptableValueRange<float>(0.5f, 4f)));
            _boxes = f.Bind(Sec, "Boxes", true, "Three stacked cardboard boxes left of the door.");
            _boxX = f.Bind(Sec, "BoxesOffsetX", -2f, new ConfigDescription("Move the boxes left (-) / right (+), metres.", new AcceptableValueRange<float>(-10f, 10f)));
            // These are private fields of the showroom plugin, looked up by name.
            var t = typeof(CyviVik.CompanyShowroomPlugin);
            _fInstance = AccessTools.Field(t, "_instance");
            _fShowroom = AccessTools.Field(t, "_showroom");
            _fAnchor = AccessTools.Field(t, "_nativeAnchor");
            try { _cfgTime = File.GetLastWriteTimeUtc(f.ConfigFilePath); } catch { }
        }

        /// <summary>
        /// If the showroom is missing or the feature is disabled, any pending build is cancelled. A
        /// root that is already built on this showroom is left alone. Otherwise a build is armed
        /// and runs 1.5 s later.
        /// </summary>
        public static void Tick()
        {
            if (Time.unscaledTime < _next) return;
            // The next poll uses unscaled time, so a paused or slowed game clock does not stall
            // polling.
            _next = Time.unscaledTime + 0.5f;
            // Config changes are watched even while no showroom exists, so a disable edit takes
            // effect at once.
            WatchConfig();
            if (_fInstance == null || _fShowroom == null) return;
            object inst = _fInstance.GetValue(null);
            var showroom = inst == null ? null : _fShowroom.GetValue(inst) as GameObject;
            if (showroom == null || !_on.Value)
            {
                // The root is destroyed only when the feature is disabled; a showroom that is
                // merely missing does not clear it here.
                if (_root != null && !_on.Value) Clear();
                _builtAt = 0f; return;
            }
            // Already built on this exact showroom. A new showroom instance has a different
            // transform, fails this test and gets a fresh build.
            if (_root != null && _root.transform.parent == showroom.transform) return;

            /* wait a moment after the showroom appears before building */
            if (_builtAt <= 0f) { _builtAt = Time.unscaledTime + 1.5f; return; }
            // The first qualifying poll only arms the delay; this line holds off until it passes.
            // For example, a showroom that appears at t=10.2 is built at the first poll at or
            // after t=11.7.
            if (Time.unscaledTime < _builtAt) return;
            // Exceptions are caught so a failed build leaves polling and config watching running.
            try { Build(inst, showroom); }
            catch (Exception e) { if (!_loggedFail) { _loggedFail = true; MerchantPlugin.Log.LogWarning("ELNEVEX exterior: build failed: " + e); } }
            // Reset after every attempt. If Build made no root (no frame, or an exception), the
            // next poll arms a new 1.5 s delay, so failed builds are retried about every two
            // seconds.
            _builtAt = 0f;
        }

        /// <summary>
        /// Compares the write time of the file at Settings.File's path with the last one seen. On a
        /// change it reloads the entries and, if scenery exists, clears it so Tick rebuilds with
        /// the new values.
        /// </summary>
        private static void WatchConfig()
        {
            var f = Settings.File;
            if (f == null) return;
            DateTime w;
            // A file time that cannot be read skips this poll without error.
            try { w = File.GetLastWriteTimeUtc(f.ConfigFilePath); } catch { return; }
            if (w == _cfgTime) return;
            _cfgTime = w;
            // _cfgTime is already updated, so a reload that fails is not retried for the same
            // edit.
            try { f.Reload(); } catch { return; }
            if (_root != null) { Clear(); _builtAt = 0f; MerchantPlugin.Log.LogInfo("ELNEVEX exterior: config changed, rebuilding"); }
        }

        /// <summary>
        /// GameObject.Destroy is deferred by Unity, but the reference is nulled at once so Tick's
        /// parent check immediately sees no root.
        /// </summary>
        private static void Clear()
        {
            if (_root != null) GameObject.Destroy(_root);
            _root = null;
        }

        /* half extent of an oriented box along a direction */
        private static float HalfAlong(Vector3 axis, Vector3 ax, Vector3 ay, Vector3 az, Vector3 half)
        {
            // Sums the projections of the box's three half-extents onto the axis. For example,
            // half-extents (1.2, 1.3, 3) on axis ax give 1.2; on an axis 45° between ax and az
            // they give 0.707·1.2 + 0.707·3 ≈ 2.97.
            return Mathf.Abs(Vector3.Dot(axis, ax)) * half.x
                + Mathf.Abs(Vector3.Dot(axis, ay)) * half.y
                + Mathf.Abs(Vector3.Dot(axis, az)) * half.z;
        }

        /* ---------- geometry frame off ELNEVEX's own container, or nothing if unbuilt ---------- */

        private static bool MakeFrame(object inst, GameObject showroom, out Frame fr)
        {
            // The out parameter must be assigned before any early return.
            fr = default(Frame);
            if (_fAnchor == null) return false;
            // The anchor's fields are read by name from whatever type the value has.
            object a = _fAnchor.GetValue(inst);
            var at = a.GetType();
            Vector3 aCenter = (Vector3)AccessTools.Field(at, "Center").GetValue(a);
            Vector3 aDoor = (Vector3)AccessTools.Field(at, "Door").GetValue(a);
            Quaternion aRot = (Quaternion)AccessTools.Field(at, "Rotation").GetValue(a);
            float aW = (float)AccessTools.Field(at, "Width").GetValue(a);
            float aD = (float)AccessTools.Field(at, "Depth").GetValue(a);
            float aH = (float)AccessTools.Field(at, "Height").GetValue(a);
            // A centre and door both at the origin are treated as an anchor that is not yet set,
            // so no frame is made and Tick retries later.
            if (aCenter == Vector3.zero && aDoor == Vector3.zero) return false;

            /* (a) outward direction: from the centre towards the door */
            Vector3 outN = aDoor - aCenter;
            // Flattened so the wall normal stays horizontal even if the door marker sits higher or
            // lower than the centre.
            outN.y = 0f;
            // A door marker less than 0.1 m (horizontally) from the centre gives no usable
            // direction, so the container's own forward is used.
            if (outN.sqrMagnitude < 0.01f) outN = aRot * Vector3.forward;
            outN.Normalize();

            /* snap to the nearest of the container's four horizontal axes */
            {
                // Snaps to the closest container side. For example, a door direction 20° off the
                // container's forward scores 0.94 against forward and 0.34 against right, so
                // forward wins.
                Vector3 best = outN;
                // Below any possible dot product, so the first candidate is always taken.
                float bestDot = -2f;
                foreach (Vector3 c in new Vector3[] { aRot * Vector3.forward, aRot * Vector3.back,
                                                      aRot * Vector3.right, aRot * Vector3.left })
                {
                    Vector3 n = c;
                    n.y = 0f;
                    n.Normalize();
                    float dd = Vector3.Dot(n, outN);
                    if (dd > bestDot) { bestDot = dd; best = n; }
                }
                outN = best;
            }
            fr.Out = outN;
            // up × (−Out) is the viewer's right when standing outside and facing the wall. For Out
            // = +Z it gives −X. LookRotation(−Out) maps local +X onto this same Right.
            fr.Right = Vector3.Cross(Vector3.up, -outN).normalized;

            /* (b) world extents of the container shell: all eight corners of every
               renderer's local bounds, projected on out/right/up */
            float oMin = float.MaxValue, oMax = float.MinValue;
            float rMin = float.MaxValue, rMax = float.MinValue, yMin = float.MaxValue, yMax = float.MinValue;
            int nBounds = 0;
            // The shell is looked up by its fixed name across the whole scene, not under the
            // showroom.
            var containerShell = GameObject.Find("GJ_NATIVE049_Reversible_Blue_Container_Shell");
            if (containerShell != null)
                foreach (var rd in containerShell.GetComponentsInChildren<Renderer>(true))
            {
                if (rd == null) continue;
                // Particle renderers are skipped because their bounds do not describe the
                // container's walls.
                if (rd is ParticleSystemRenderer) continue;
                Bounds lb = rd.localBounds;
                Transform t = rd.transform;
                if (lb.size.sqrMagnitude < 1e-6f) continue;   /* degenerate bounds, takes no part */
                // The three low bits of i choose min or max per axis to give all eight corners.
                // For example, i=5 (binary 101) gives max x, min y, max z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 lc = new Vector3(
                        (i & 1) == 0 ? lb.min.x : lb.max.x,
                        (i & 2) == 0 ? lb.min.y : lb.max.y,
                        (i & 4) == 0 ? lb.min.z : lb.max.z);
                    Vector3 wc = t.TransformPoint(lc);
                    // Extents are taken relative to the anchor centre along Out and Right; heights
                    // stay as world Y.
                    Vector3 fromCenter = wc - aCenter;
                    float proj = Vector3.Dot(fromCenter, outN);
                    float side = Vector3.Dot(fromCenter, fr.Right);
                    if (proj < oMin) oMin = proj;
                    if (proj > oMax) oMax = proj;
                    if (side < rMin) rMin = side;
                    if (side > rMax) rMax = side;
                    if (wc.y < yMin) yMin = wc.y;
                    if (wc.y > yMax) yMax = wc.y;
                }
                // Counts contributing renderers; the count picks the path below and appears in
                // Src.
                nBounds++;
            }

            /* no shell found: fall back to nearby container box colliders */
            if (nBounds == 0)
            {
                // The search radius is at least 4 m, or 0.6 of the larger footprint side. For
                // example, W=2.4 and D=12 give 7.2 m.
                foreach (var colr in Physics.OverlapSphere(aCenter, Mathf.Max(4f, Mathf.Max(aW, aD) * 0.6f),
                                                          -1, QueryTriggerInteraction.Ignore))
                {
                    var box = colr as BoxCollider;
                    // Skips this code's own colliders (the boxes carry colliders named
                    // GJ_ExteriorBox), so existing decorations do not widen the measured wall.
                    if (box == null || box.name.StartsWith("GJ_Exterior")) continue;
                    // Accepts a collider when its own name or its parent's name contains either
                    // marker.
                    string chk = box.name + "/" + (box.transform.parent == null ? "" : box.transform.parent.name);
                    if (chk.IndexOf("Container", StringComparison.OrdinalIgnoreCase) < 0 &&
                        chk.IndexOf("NATIVE049", StringComparison.OrdinalIgnoreCase) < 0) continue;
                    Transform t = box.transform;
                    Vector3 half = box.size * 0.5f;
                    for (int i = 0; i < 8; i++)
                    {
                        Vector3 lc = box.center + new Vector3(
                            (i & 1) == 0 ? -half.x : half.x,
                            (i & 2) == 0 ? -half.y : half.y,
                            (i & 4) == 0 ? -half.z : half.z);
                        Vector3 wc = t.TransformPoint(lc);
                        Vector3 fromCenter = wc - aCenter;
                        float proj = Vector3.Dot(fromCenter, outN);
                        float side = Vector3.Dot(fromCenter, fr.Right);
                        if (proj < oMin) oMin = proj;
                        if (proj > oMax) oMax = proj;
                        if (side < rMin) rMin = side;
                        if (side > rMax) rMax = side;
                        if (wc.y < yMin) yMin = wc.y;
                        if (wc.y > yMax) yMax = wc.y;
                    }
                    nBounds++;
                }
            }

            /* measured extents when they look like a wall, else the anchor's own box */
            if (nBounds > 0 && yMax - yMin > 1.5f && rMax - rMin > 2f)
            {
                // Measured path, used only when the extents are taller than 1.5 m and wider than 2
                // m. Center moves sideways to the middle of the measured span, and the face is the
                // farthest outward corner.
                fr.Center = aCenter + fr.Right * (0.5f * (rMin + rMax));
                fr.Face = oMax;
                fr.HalfLen = (rMax - rMin) * 0.5f;
                fr.Floor = yMin;
                fr.Top = yMax;
                fr.Src = ((containerShell != null) ? "shell" : "colliders") + " x" + nBounds.ToString();
            }
            else
            {
                // Fallback: the anchor's own width, height and depth, treated as a box rotated by
                // the anchor rotation.
                Vector3 hs = new Vector3(aW, aH, aD) * 0.5f;
                Vector3 axRight = aRot * Vector3.right, axUp = aRot * Vector3.up, axFwd = aRot * Vector3.forward;
                fr.Center = aCenter;
                float dOut = Vector3.Dot(aDoor - aCenter, outN);
                // A door marker more than 0.3 m out from the centre is taken as lying on the face.
                // Otherwise the box's half-extent along Out is used.
                fr.Face = dOut > 0.3f ? dOut : HalfAlong(outN, axRight, axUp, axFwd, hs);
                fr.HalfLen = HalfAlong(fr.Right, axRight, axUp, axFwd, hs);
                fr.Floor = aCenter.y - aH * 0.5f;
                fr.Top = aCenter.y + aH * 0.5f;
                fr.Src = "anchor";
            }
            // Raw anchor values are added for the log, whichever path was taken.
            fr.Src += string.Format(" anchorWDH=({0:F2},{1:F2},{2:F2}) faceViaDoor={3:F2}", aW, aD, aH, Vector3.Dot(aDoor - aCenter, outN));

            /* (c) real ground in front of the door */
            Vector3 rayAt = fr.Center + outN * (fr.Face + 1.2f) + fr.Right * Vector3.Dot(aDoor - fr.Center, fr.Right);
            RaycastHit hit;
            // The ray starts 2 m above the measured floor and travels 6 m, so it finds ground from
            // 2 m above to 4 m below that floor. Only surfaces flatter than about 53° (normal y >
            // 0.6) replace the floor.
            if (Physics.Raycast(new Vector3(rayAt.x, fr.Floor + 2f, rayAt.z), Vector3.down, out hit, 6f, -1, QueryTriggerInteraction.Ignore))
                if (hit.normal.y > 0.6f) fr.Floor = hit.point.y;

            /* (d) the doorway's own frame edges where there is one, else a gap centred on the
               door marker */
            float dL = float.MaxValue, dR = float.MinValue, dTop = float.MinValue;
            // Measures door and frame renderers from their names, keeping only corners within 0.8
            // m of the face plane so interior parts are ignored.
            foreach (var rd in showroom.GetComponentsInChildren<Renderer>(true))
            {
                if (rd == null) continue;
                if (rd is ParticleSystemRenderer) continue;
                string n = rd.name;
                if (n.IndexOf("Door", StringComparison.OrdinalIgnoreCase) < 0 && n.IndexOf("Frame", StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Names containing "Mat" are excluded even when they also contain Door or Frame.
                if (n.IndexOf("Mat", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                Bounds lb = rd.localBounds;
                Transform t = rd.transform;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = t.TransformPoint(new Vector3((i & 1) == 0 ? lb.min.x : lb.max.x, (i & 2) == 0 ? lb.min.y : lb.max.y, (i & 4) == 0 ? lb.min.z : lb.max.z));
                    if (Mathf.Abs(Vector3.Dot(c - fr.Center, outN) - fr.Face) > 0.8f) continue;
                    float side = Vector3.Dot(c - fr.Center, fr.Right);
                    if (side < dL) dL = side;
                    if (side > dR) dR = side;
                    if (c.y > dTop) dTop = c.y;
                }
            }
            float doorSide = Vector3.Dot(aDoor - fr.Center, fr.Right);
            // The measured opening is rejected if nothing was found, if it is wider than 3.5 m or
            // narrower than 0.5 m, or if its middle is more than 1.5 m from the door marker. For
            // example, a span of −2.0…2.1 is 4.1 m wide, so a 1.2 m by 2.2 m opening centred on
            // the marker is used instead.
            if (dL == float.MaxValue || dR - dL > 3.5f || dR - dL < 0.5f || Mathf.Abs((dL + dR) * 0.5f - doorSide) > 1.5f)
            {
                dL = doorSide - 0.6f;
                dR = doorSide + 0.6f;
                dTop = fr.Floor + 2.2f;
                fr.Src += ", door guessed";
            }
            fr.DoorL = dL;
            fr.DoorR = dR;
            // Keeps the door top at least 1.8 m above the floor and 0.4 m under the wall top.
            fr.DoorTop = Mathf.Clamp(dTop, fr.Floor + 1.8f, fr.Top - 0.4f);
            return true;
        }

        /// <summary>
        /// Converts frame coordinates to a world point. Lateral runs along Right, outward is added
        /// beyond the face, and y is an absolute world height because Center's own y is dropped.
        /// </summary>
        private static Vector3 OnWall(in Frame f, float lateral, float y, float outward)
        {
            return new Vector3(f.Center.x, 0f, f.Center.z) + f.Out * (f.Face + outward) + f.Right * lateral + UnityEngine.Vector3.up * y;
        }

        /* ---------- build ---------- */

        private static void Build(object inst, GameObject showroom)
        {
            // Any earlier scenery is removed first, so repeated builds never stack.
            Clear();
            Frame f;
            // Without a frame no root is created, which lets Tick retry.
            if (!MakeFrame(inst, showroom, out f)) return;
            _root = new GameObject(RootName);
            _root.transform.SetParent(showroom.transform, false);
            // The root is parented for lifetime, then reset to world origin and identity rotation
            // so that the world points from OnWall can be used directly as child positions.
            _root.transform.position = Vector3.zero;
            _root.transform.rotation = Quaternion.identity;
            // Every generated object uses the showroom's layer.
            int layer = showroom.layer;
            Material lit = FindLitTemplate(showroom);
            // Its forward points into the wall, and under it local +X is Right.
            Quaternion outside = Quaternion.LookRotation(-f.Out, Vector3.up);


            // The awning covers the door plus 0.7 m on each side. For example, a door at −0.6…0.6
            // gives an awning from −1.3 to 1.3, 2.6 m wide, before the offset is added.
            float left = f.DoorL - 0.7f + _awX.Value;
            float right = f.DoorR + 0.7f + _awX.Value;
            float backY = f.DoorTop + 0.3f + _awY.Value;            /* where the fabric meets the wall */
            float depth = _awD.Value;
            // For example, a depth of 1.6 gives 0.3 + 0.192 = 0.492 m of drop.
            float drop = 0.3f + 0.12f * _awD.Value;                 /* how far the canvas tips down to the edge */
            float valance = 0.2f;                                   /* height of the flat hanging lip */

            // The three materials are the blue stripes, the orange stripes and a dark, partly
            // metallic finish for the poles.
            if (_awning.Value)
                BuildAwning(in f, left, right, backY, depth, drop, valance,
                            MakeLit(lit, new Color(0.16f, 0.32f, 0.8f), 0.25f, 0f),
                            MakeLit(lit, new Color(0.95f, 0.5f, 0.16f), 0.25f, 0f),
                            MakeLit(lit, new Color(0.2f, 0.2f, 0.23f), 0.55f, 0.6f),
                            layer);

            /* ---------- sign ---------- */
            if (_sign.Value && LoadSignMesh())
            {
                float lw = _signMeshWidth;
                // The sign must clear the awning's top line, or the door top when there is no
                // awning, by 0.25 m.
                float bottomLimit = _awning.Value ? backY + 0.25f : f.DoorTop + 0.25f;
                float avail = f.Top - 0.15f - bottomLimit;
                // The letter height is the smallest of the configured height, the vertical room,
                // and 86% of the wall width divided by the mesh width. For example, a 2.4 m wall
                // gives 2.4·0.86/5.4 ≈ 0.38 m.
                float scale = Mathf.Min(new[] { _signH.Value, avail, (f.HalfLen * 2f) * 0.86f / lw });
                // Signs smaller than 0.25 m are skipped entirely.
                if (scale > 0.25f)
                {
                    float w = scale * lw;
                    // The top sits 0.15 m under the wall top; the vertical offset is applied after
                    // the fit.
                    float top = f.Top - 0.15f + _signY.Value;
                    var go = new GameObject("GJ_ExteriorSign");
                    go.transform.SetParent(_root.transform, false);
                    go.layer = layer;
                    float pushOff = 0.14f * scale + 0.03f;                 /* keeps the letters in front of the wall */
                    // Because local +X maps to Right, starting at lateral −w/2 centres a mesh that
                    // spans 0…width in x on the wall.
                    go.transform.position = OnWall(in f, -w * 0.5f + _signX.Value, top - scale, pushOff);
                    go.transform.rotation = outside;
                    go.transform.localScale = new Vector3(scale, scale, scale);
                    go.AddComponent<MeshFilter>().sharedMesh = _signMesh;
                    var mr = go.AddComponent<MeshRenderer>();
                    // The material order matches the mesh's submeshes: glowing faces for the first
                    // triangle list read from the file, dark sides for the second.
                    mr.sharedMaterials = new Material[]
                    {
                        MakeGlow(lit, new Color(1f, 0.07f, 0.05f), _glow.Value),
                        MakeLit(lit, new Color(0.06f, 0.04f, 0.045f), 0.4f, 0.3f)
                    };
                    mr.shadowCastingMode = ShadowCastingMode.Off;
                    if (_light.Value > 0f)
                    {
                        var lgo = new GameObject("GJ_ExteriorSignLight");
                        lgo.transform.SetParent(_root.transform, false);
                        // The light sits 1.3 m in front of the wall, at the sign's middle height
                        // and lateral offset.
                        lgo.transform.position = OnWall(in f, _signX.Value, top - scale * 0.5f, 1.3f);
                        var lc = lgo.AddComponent<Light>();
                        lc.type = LightType.Point;
                        lc.color = new Color(1f, 0.16f, 0.12f);
                        lc.intensity = _light.Value;
                        // The range grows with the sign width but is never under 4 m.
                        lc.range = Mathf.Max(4f, w * 0.9f);
                        lc.shadows = LightShadows.None;
                    }
                }
            }

            /* ---------- boxes ---------- */
            if (_boxes.Value)
            {
                // s is the box side in metres; gap is the space between the two ground boxes.
                float s = 0.72f;
                float gap = 0.02f;
                // edge is the right-hand side of the box pair: 0.55 m left of the awning, or 0.6 m
                // left of the door when there is no awning.
                float edge = (_awning.Value ? left - 0.55f : f.DoorL - 0.6f) + _boxX.Value;
                float wallLeftEdge = -f.HalfLen + 0.25f;
                // Pushes the pair right so it stays 0.25 m inside the wall's left end. For
                // example, HalfLen 1.2 needs edge ≥ −0.95 + 1.46 = 0.51.
                if (edge - (2f * s + gap) < wallLeftEdge) edge = wallLeftEdge + 2f * s + gap;
                Material cardboard = MakeLit(lit, new Color(0.64f, 0.46f, 0.27f), 0.15f, 0f);
                Material tape = MakeLit(lit, new Color(0.86f, 0.78f, 0.6f), 0.4f, 0f);
                float center = edge - s * 0.5f;
                float otherLeft = center - s - gap;
                Box(in f, otherLeft, f.Floor, s, -3f, cardboard, tape, layer);                  /* left, on the ground */
                Box(in f, center, f.Floor, s, 4f, cardboard, tape, layer);                      /* right, on the ground */
                // The top box sits at the height of one box side, slightly smaller and shifted 3
                // cm.
                Box(in f, center + 0.03f, f.Floor + s, s * 0.92f, -6f, cardboard, tape, layer); /* smaller, on top of the right one */
            }

            MerchantPlugin.Log.LogInfo(string.Format("ELNEVEX exterior: built ({0}) wall={1:F2}m h={2:F2}m door=[{3:F2},{4:F2}] top={5:F2}m",
                f.Src, f.HalfLen * 2, f.Top - f.Floor, f.DoorL, f.DoorR, f.DoorTop - f.Floor));
        }

        /// <summary>
        /// Places a cube with its base at height y and its back 6 cm in front of the wall, turned
        /// yaw degrees about the vertical. The cube keeps its collider, unlike the tape strips.
        /// </summary>
        private static void Box(in Frame f, float lat, float y, float s, float yaw, Material cb, Material tape, int layer)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "GJ_ExteriorBox";
            go.layer = layer;
            go.transform.SetParent(_root.transform, false);
            go.transform.position = OnWall(in f, lat, y + s * 0.5f, s * 0.5f + 0.06f);
            go.transform.rotation = Quaternion.LookRotation(-f.Out, Vector3.up) * Quaternion.Euler(0f, yaw, 0f);
            go.transform.localScale = new Vector3(s, s, s);
            go.GetComponent<Renderer>().sharedMaterial = cb;
            /* duct tape: two thin strips, top and front */
            Strip(go.transform, new Vector3(0f, 0.5f, 0f), new Vector3(0.16f, 0.012f, 1.002f), tape, layer);
            // Both positions are in the unit cube's local space. Local −Z faces outward under this
            // rotation, so this strip lies on the visible front. The 1.002 depth and 0.012
            // thickness keep the top strip just proud of the faces.
            Strip(go.transform, new Vector3(0f, 0.36f, -0.5f), new Vector3(0.16f, 0.28f, 0.012f), tape, layer);
        }

        /// <summary>
        /// The collider is removed so thin tape adds no physics shapes.
        /// </summary>
        private static void Strip(Transform parent, Vector3 lp, Vector3 ls, Material m, int layer)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject.Destroy(go.GetComponent<Collider>());
            go.layer = layer;
            go.name = "GJ_ExteriorTape";
            go.transform.SetParent(parent, false);
            go.transform.localPosition = lp;
            go.transform.localScale = ls;
            go.GetComponent<Renderer>().sharedMaterial = m;
        }

        /* ---------- awning: striped canvas on two poles ---------- */

        private static void BuildAwning(in Frame f, float l, float r, float backY, float depth, float drop, float valance,
                                        Material blue, Material orange, Material pole, int layer)
        {
            // The stripe count is the width divided by 0.32 m, rounded, at least 4, then made
            // even. For example, 2.6 m gives 8 stripes of 0.325 m.
            int n = Mathf.Max(4, Mathf.RoundToInt((r - l) / 0.32f)); /* even so colours alternate */
            if ((n & 1) == 1) n++;
            float w = (r - l) / n;

            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            // Each quad is written twice with opposite normals. The winding is flipped where
            // needed so each copy's geometric normal matches its stored normal, and both sides
            // render under back-face culling.
            void Quad(List<int> tl, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 nrm)
            {
                /* two sided */
                foreach (float br in stackalloc float[] { 1f, -1f })
                {
                    int o = verts.Count;
                    verts.Add(a); verts.Add(b); verts.Add(c); verts.Add(d);
                    for (int i = 0; i < 4; i++) norms.Add(nrm * br);
                    bool fwd = Vector3.Dot(Vector3.Cross(b - a, c - a), nrm * br) >= 0f;
                    if (fwd) { tl.Add(o); tl.Add(o + 1); tl.Add(o + 2); tl.Add(o); tl.Add(o + 2); tl.Add(o + 3); }
                    else { tl.Add(o); tl.Add(o + 2); tl.Add(o + 1); tl.Add(o); tl.Add(o + 3); tl.Add(o + 2); }
                }
            }
            // Same double-sided scheme as Quad, but as a triangle fan from the centre through
            // consecutive rim points.
            void Fan(List<int> tl, Vector3 cen, List<Vector3> rim, Vector3 nrm)
            {
                foreach (float br in stackalloc float[] { 1f, -1f })
                {
                    int o = verts.Count;
                    verts.Add(cen); norms.Add(nrm * br);
                    foreach (var v in rim) { verts.Add(v); norms.Add(nrm * br); }
                    for (int i = 0; i < rim.Count - 1; i++)
                    {
                        int a = o, b = o + 1 + i, c = o + 2 + i;
                        bool fwd = Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), nrm * br) >= 0f;
                        if (fwd) { tl.Add(a); tl.Add(b); tl.Add(c); } else { tl.Add(a); tl.Add(c); tl.Add(b); }
                    }
                }
            }

            var tBlue = new List<int>();
            var tOrange = new List<int>();
            /* roof normal, pointing up */
            Vector3 slope = (f.Out * depth + Vector3.down * drop);
            // Right × slope is perpendicular to both the wall line and the roof slope, which makes
            // it the roof normal; it is flipped below if it points down.
            slope = Vector3.Cross(f.Right, slope.normalized);
            Vector3 slopeN = slope.normalized;
            if (slopeN.y < 0f) slopeN = -slopeN;
            // The outer edge sits drop metres lower than the back edge.
            float outerEdgeY = backY - drop;

            for (int i = 0; i < n; i++)
            {
                // Stripes alternate between the two triangle lists, which become the two
                // submeshes.
                var tl = (i % 2 == 0) ? tBlue : tOrange;
                float lat0 = l + i * w, lat1 = lat0 + w;

                /* roof: from just off the wall down to the outer edge */
                Vector3 rA = OnWall(in f, lat0, backY, 0.02f), rB = OnWall(in f, lat1, backY, 0.02f), rC = OnWall(in f, lat1, outerEdgeY, depth), rD = OnWall(in f, lat0, outerEdgeY, depth);
                Quad(tl, rA, rB, rC, rD, slopeN);

                /* hanging valance below the outer edge */
                Vector3 vA = OnWall(in f, lat0, outerEdgeY - valance, depth), vB = OnWall(in f, lat1, outerEdgeY - valance, depth);
                // The valance hangs straight down from the outer edge, facing outward.
                Quad(tl, rD, rC, vB, vA, f.Out);

                /* scalloped half-round below the valance */
                var rim = new List<Vector3>();
                const int steps = 8;
                // Nine rim points trace a half-round whose depth is 0.42 of the stripe width. For
                // example, a 0.325 m stripe dips about 0.14 m at its middle.
                for (int j = 0; j <= steps; j++)
                {
                    float u = j / (float)steps;
                    float ang = Mathf.PI * u;
                    float y = (outerEdgeY - valance) - Mathf.Sin(ang) * w * 0.42f;
                    rim.Add(OnWall(in f, lat0 + w * 0.5f - Mathf.Cos(ang) * (w * 0.5f), y, depth));
                }
                Vector3 cen = OnWall(in f, lat0 + w * 0.5f, outerEdgeY - valance, depth);
                Fan(tl, cen, rim, f.Out);
            }

            /* one mesh with both materials */
            var mesh = new Mesh { name = "GJ_ExteriorAwning", indexFormat = IndexFormat.UInt32 };
            // Vertices are world points from OnWall. They match local space only because the root
            // was placed at the origin with no rotation.
            mesh.SetVertices(verts); mesh.SetNormals(norms);
            // Submesh 0 holds the blue stripes and submesh 1 the orange, matching the order of the
            // materials below.
            mesh.subMeshCount = 2;
            mesh.SetTriangles(tBlue, 0);
            mesh.SetTriangles(tOrange, 1);
            mesh.RecalculateBounds();

            var go = new GameObject("GJ_ExteriorAwning");
            go.layer = layer;
            go.transform.SetParent(_root.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterials = new Material[] { blue, orange };

            /* two poles at the outer edges: pole top ends a few centimetres behind the fabric edge */
            float[] posts = { l + 0.06f, r - 0.06f };
            // The poles are inset 6 cm from each end of the awning.
            foreach (float lat in posts)
            {
                Vector3 topA = OnWall(in f, lat, outerEdgeY, depth - 0.06f);
                // A pole runs from the floor to the awning's outer edge height.
                float h = topA.y - f.Floor;
                var go1 = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                go1.name = "GJ_ExteriorPole";
                go1.layer = layer;
                go1.transform.SetParent(_root.transform, false);
                go1.transform.position = new Vector3(topA.x, f.Floor + h * 0.5f, topA.z);
                // Unity's cylinder primitive is 2 units tall, so a y scale of h/2 gives a pole of
                // height h.
                go1.transform.localScale = new Vector3(0.07f, h * 0.5f, 0.07f);
                go1.GetComponent<Renderer>().sharedMaterial = pole;

                var cap = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                // The cap is decorative only, so its collider is removed.
                GameObject.Destroy(cap.GetComponent<Collider>());
                cap.name = "GJ_ExteriorPoleCap";
                cap.layer = layer;
                cap.transform.SetParent(_root.transform, false);
                cap.transform.position = topA;
                cap.transform.localScale = new Vector3(0.11f, 0.11f, 0.11f);
                cap.GetComponent<Renderer>().sharedMaterial = pole;
            }
        }

        /* ---------- sign model ---------- */

        private static bool LoadSignMesh()
        {
            // Cached, so the file is read once per session after a successful load; a failed load
            // is tried again on every build.
            if (_signMesh != null) return true;
            string p = Path.Combine(MerchantPlugin.AssetDir, "GJ_StoreSign.bin");
            if (!File.Exists(p))
            {
                MerchantPlugin.Log.LogWarning("ELNEVEX exterior: GJ_StoreSign.bin missing");
                return false;
            }
            // Layout: a four-character tag, a vertex count, the positions, the normals, two
            // counted index lists (one per submesh), then the width as a float. BinaryReader reads
            // little-endian values.
            using (var br = new BinaryReader(File.OpenRead(p)))
            {
                // A wrong tag returns false without a log line, so no sign is built.
                if (new string(br.ReadChars(4)) != "GJSG") return false;
                int nv = br.ReadInt32();
                var verts = new Vector3[nv];
                var norms = new Vector3[nv];
                for (int i = 0; i < nv; i++) verts[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                for (int i = 0; i < nv; i++) norms[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                int na = br.ReadInt32();
                var a = new int[na];
                for (int i = 0; i < na; i++) a[i] = br.ReadInt32();
                int nb = br.ReadInt32();
                var b = new int[nb];
                for (int i = 0; i < nb; i++) b[i] = br.ReadInt32();
                // Overrides the default width used to fit the sign.
                _signMeshWidth = br.ReadSingle();
                var m = new Mesh { name = "GJ_StoreSign", indexFormat = IndexFormat.UInt32, vertices = verts, normals = norms };
                m.subMeshCount = 2;
                m.SetTriangles(a, 0);
                m.SetTriangles(b, 1);
                m.RecalculateBounds();
                _signMesh = m;
            }
            return true;
        }

        /* ---------- materials ----------
           Copy an opaque HDRP/Lit material from the showroom (queue below 2450),
           strip its textures and set plain colour and surface values. */

        private static Material FindLitTemplate(GameObject showroom)
        {
            // Returns the first HDRP/Lit material whose render queue is below the alpha-test
            // range, so it is opaque. It is used only as a source for copies.
            foreach (var mr in showroom.GetComponentsInChildren<MeshRenderer>(true))
                foreach (var m in mr.sharedMaterials)
                    if (m != null && m.shader != null && m.shader.name == "HDRP/Lit" && m.renderQueue < 2450)
                        return m;
            var s = Shader.Find("HDRP/Lit");
            // With no suitable material in the showroom, a fresh HDRP/Lit material is made, or
            // null when that shader is absent.
            return s == null ? null : new Material(s);
        }

        private static Material MakeLit(Material template, Color c, float smooth, float metal)
        {
            // Copies the template so the showroom's shared material is never changed. With no
            // template, the Standard shader is used instead.
            var m = template != null ? new Material(template) : new Material(Shader.Find("Standard"));
            m.name = "GJ_Exterior";
            // Texture maps are cleared and their keywords disabled so the flat colour alone shows
            // through.
            foreach (var tex in new[] { "_BaseColorMap", "_MainTex", "_NormalMap", "_MaskMap", "_DetailMap", "_EmissiveColorMap", "_BentNormalMap" })
                if (m.HasProperty(tex)) m.SetTexture(tex, null);
            foreach (var kw in new[] { "_NORMALMAP", "_MASKMAP", "_DETAIL_MAP", "_EMISSIVE_COLOR_MAP", "_BENTNORMALMAP" })
                m.DisableKeyword(kw);
            foreach (var p in new[] { "_BaseColor", "_Color" }) if (m.HasProperty(p)) m.SetColor(p, c);
            // Emission inherited from the template is zeroed.
            if (m.HasProperty("_EmissiveColor")) m.SetColor("_EmissiveColor", Color.black);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smooth);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal);
            return m;
        }

        /* unlit glow for the letter faces */
        private static Material MakeGlow(Material litTemplate, Color c, float k)
        {
            // The colour is multiplied by k, giving values above 1 for bloom. For example, k=1.6
            // gives a red channel of 1.6.
            var s = Shader.Find("HDRP/Unlit");
            if (s != null)
            {
                var m = new Material(s) { name = "GJ_ExteriorGlow" };
                foreach (var p in new[] { "_UnlitColor", "_BaseColor", "_Color" })
                    if (m.HasProperty(p)) m.SetColor(p, c * k);
                return m;
            }
            /* no HDRP/Unlit on this pipeline: make the lit face itself the light source */
            var lit = MakeLit(litTemplate, c, 0.6f, 0f);
            if (lit.HasProperty("_EmissiveColor")) lit.SetColor("_EmissiveColor", c * k * 4f);
            return lit;
        }
    }
}
