/*
 * Keeps a trick combo counter for the player's car and draws it as up to four digit images.
 * FixedUpdate scores drifts, jumps, wrong-way driving and close passes by traffic, and each scored
 * trick goes through Add. Add raises Count, fires Milestone and calls ShowCombo, which sets the
 * deadlines that Update uses to fade the labels and redraw the digits. Most paths return while no
 * view is open, so Attach or Show must run first. Timeouts, going off-road, contacts with walls
 * and sudden position jumps all clear the combo through ResetCombo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using DriftCity.Core;
using DriftCity.UI;

namespace DriftCity.Game
{
    public sealed class DriftCombo : MonoBehaviour
    {
        /// <summary>
        /// Trick values index Icons and Sounds directly. None is index 4, past the end of both
        /// arrays, so ShowCombo hides every icon for it, and AddFromParty maps it to Drift before
        /// looking up a sound.
        /// </summary>
        public enum Trick { Reverse, Drift, Jump, Graze, None }
        static readonly string[] Icons = { "ID_SPEEDCOMBO_REVERSE", "ID_SPEEDCOMBO_DRIFT", "ID_SPEEDCOMBO_JUMP", "ID_SPEEDCOMBO_STUNT" };
        static readonly string[] Sounds = { "sfx/SID_COMBO_REVERSE", "sfx/SID_COMBO_DRIFT", "sfx/SID_COMBO_JUMP", "sfx/SID_COMBO_GRAZE" };
        const int DialogId = 300000;
        /// <summary>
        /// Seconds without a new trick, own or party, before FixedUpdate resets the combo.
        /// </summary>
        const float Timeout = 3f;
        /// <summary>
        /// ShowTime keeps the widget up after the last trick, LabelTime keeps the icon and caption
        /// up, and PopTime runs the digit pop. LabelTime is also reused as the drift length that
        /// earns 3 counts.
        /// </summary>
        const float ShowTime = 6f, LabelTime = 0.7f, PopTime = 0.3f;
        /// <summary>
        /// Minimum speed for pass and wrong-way tricks, and also the divisor in AddGauge: 3 units
        /// add 0.03 to the gauge.
        /// </summary>
        const float TrickSpeedKmh = 100f;

        // long drifts, jumps and close near misses count 2-3 at once instead of 1
        [Tooltip("Server content flag 0x4000000: long drifts, jumps and close near misses count 2-3 at once")]
        public bool MultiCount;

        public Hud Hud;
        /// <summary>
        /// Only tricks scored locally, and only this value is checked for milestones.
        /// </summary>
        public int Count { get; private set; }
        public int PartyAdded { get; private set; }
        /// <summary>
        /// Drives the digits, the pop check and the timeout; party tricks raise it without touching
        /// Count.
        /// </summary>
        public int DisplayCount => Count + PartyAdded;
        public bool PartyStyle { get; private set; }
        /// <summary>
        /// Set by Show once a view opens, and cleared in OnDestroy only if it still points here.
        /// </summary>
        public static DriftCombo Current { get; private set; }
        /// <summary>
        /// Fires once for each multiple of 10 (20 with MultiCount) that Count steps onto, even when
        /// one Add adds several counts.
        /// </summary>
        public event Action<int> Milestone;
        private NuiView view;
        private DriftCar car;
        private DriftComboContacts contacts;
        private CarRoadState road;
        /// <summary>
        /// slots are the runtime images, ordered thousands to units; slotPos holds their marker
        /// positions; digitArt and partyArt are texture sources indexed by digit value.
        /// </summary>
        private readonly RawImage[] slots = new RawImage[4];
        private readonly Vector2[] slotPos = new Vector2[4];
        private readonly RawImage[] digitArt = new RawImage[10];
        private readonly RawImage[] partyArt = new RawImage[10];
        private readonly int[] digits = new int[4];
        private bool shown;
        /// <summary>
        /// Absolute Time.time deadlines written by ShowCombo and read by Update and DrawDigits.
        /// </summary>
        private float hideAt, labelUntil, popUntil;
        private float comboTimer;
        private Trick labelTrick = Trick.None;
        /// <summary>
        /// driftVoid stops a drift from gaining time after a wall contact until the car stops
        /// drifting; jumpCooldown and lastJumpPos limit repeat jump credit.
        /// </summary>
        private float driftTime, airTime, jumpCooldown;
        private Vector3 lastJumpPos;
        private float reverseTime;
        private bool driftVoid;
        private bool hadPos;
        private Vector3 lastPos;
        /// <summary>
        /// Per-car pass state, created on approach or on contact; stale collects destroyed keys so
        /// they can be removed outside the enumeration.
        /// </summary>
        private readonly Dictionary<TrafficCar, Pass> passes = new Dictionary<TrafficCar, Pass>();
        private readonly List<TrafficCar> stale = new List<TrafficCar>();

        /// <summary>
        /// Reuses a combo already on the hud object or adds one, then opens it; a missing hud gives
        /// null.
        /// </summary>
        public static DriftCombo Attach(Hud hud)
        {
            if (!hud) return null;
            if (!hud.TryGetComponent(out DriftCombo c)) c = hud.gameObject.AddComponent<DriftCombo>();
            c.Hud = hud;
            c.Show();
            return c;
        }

        /// <summary>
        /// Closes any earlier view so repeated calls don't stack dialogs. If opening fails, Current
        /// and all state are left as they were. SetCar runs last and resets tricks again through
        /// ResetTricks.
        /// </summary>
        public void Show()
        {
            var ui = UiManager.Instance;
            if (!ui) return;
            if (view) ui.Close(view);
            view = ui.Open(DialogId);
            if (!view) return;
            Current = this;
            BuildDigits();
            ResetCombo();
            SetCar(Hud ? Hud.Car : null);
        }

        /// <summary>
        /// Current is left set here. Because view is null before SetCar runs, ResetTricks skips
        /// ResetCombo, so the counts are cleared directly.
        /// </summary>
        public void Hide()
        {
            if (view) UiManager.Instance?.Close(view);
            view = null;
            SetCar(null);
            Count = 0;
            PartyAdded = 0;
        }

        void OnDestroy() { Hide(); if (Current == this) Current = null; }

        /// <summary>
        /// The ten NUM and PARTYNUM controls only supply textures and stay hidden. Each NUMPOS
        /// marker that exists gets a fresh RawImage beside it; a missing marker leaves its slot
        /// null, and DrawDigits skips that slot.
        /// </summary>
        void BuildDigits()
        {
            for (int i = 0; i < 10; i++)
            {
                var c = view.Control("ID_SPEEDCOMBO_NUM" + i);
                digitArt[i] = c ? c.GetComponentInChildren<RawImage>(true) : null;
                var p = view.Control("ID_SPEEDCOMBO_PARTYNUM" + i);
                partyArt[i] = p ? p.GetComponentInChildren<RawImage>(true) : null;
                view.SetVisible("ID_SPEEDCOMBO_NUM" + i, false);
                view.SetVisible("ID_SPEEDCOMBO_PARTYNUM" + i, false);
            }
            for (int i = 0; i < 4; i++)
            {
                slots[i] = null;
                var m = view.Control("ID_SPEEDCOMBO_NUMPOS" + i);
                if (!m) continue;
                // The cast throws if a marker has no RectTransform.
                var rt = (RectTransform)m.transform;
                slotPos[i] = rt.anchoredPosition;
                var img = NuiView.NewRect("Combo Digit " + i, rt.parent).gameObject.AddComponent<RawImage>();
                img.raycastTarget = false;
                img.enabled = false;
                slots[i] = img;
                m.gameObject.SetActive(false); // the marker only names the spot
            }
            foreach (var id in Icons) view.SetVisible(id, false);
            foreach (var id in new[] { "ID_SPEEDCOMBO_COMBO", "ID_SPEEDCOMBO_PARTYCOMBO", "ID_SPEEDCOMBO_PARTYIMG", "ID_SPEEDCOMBO_AUTOREFILL" })
                view.SetVisible(id, false);
        }

        void SetShown(bool on)
        {
            shown = on;
            if (view) view.gameObject.SetActive(on);
        }

        /// <summary>
        /// The units digit pops only when it changes: previous 9 and now 10 pops, but 3 becoming 13
        /// through party counts does not. Add passes Count as previous, while the comparison uses
        /// DisplayCount.
        /// </summary>
        void ShowCombo(int previous, Trick trick, bool party = false)
        {
            float now = Time.time;
            hideAt = now + ShowTime;
            labelUntil = now + LabelTime;
            if (previous % 10 != DisplayCount % 10) popUntil = now + PopTime;
            for (int i = 0; i < Icons.Length; i++)
                view.SetVisible(Icons[i], (int)trick < Icons.Length && i == (int)trick);
            view.SetVisible("ID_SPEEDCOMBO_COMBO", !party);
            view.SetVisible("ID_SPEEDCOMBO_PARTYCOMBO", party);
            view.SetVisible("ID_SPEEDCOMBO_PARTYIMG", party);
            PartyStyle = party;
            labelTrick = trick;
            SetShown(true);
        }

        void Update()
        {
            if (!view) return;
            var ui = UiManager.Instance;
            // Without that dialog the combo is torn down, and Update does nothing further while
            // view is null.
            if (!ui || !ui.Find(320000))
            {
                Hide(); // hud dialog closed; combo goes with it
                return;
            }
            // Following a new hud car also resets the combo through SetCar.
            if (Hud && Hud.Car != car) SetCar(Hud.Car);
            if (!shown) return;
            float now = Time.time;
            if (now > hideAt)
            {
                SetShown(false);
                return;
            }
            // The icon and captions are hidden once, after which labelTrick is None. Party pops
            // without a trick hide the party captions on every frame after labelUntil. The digits
            // keep drawing until hideAt.
            if (labelTrick != Trick.None && now > labelUntil)
            {
                if ((int)labelTrick < Icons.Length) view.SetVisible(Icons[(int)labelTrick], false);
                view.SetVisible("ID_SPEEDCOMBO_COMBO", false);
                view.SetVisible("ID_SPEEDCOMBO_PARTYCOMBO", false);
                view.SetVisible("ID_SPEEDCOMBO_PARTYIMG", false);
                labelTrick = Trick.None;
            }
            else if (labelTrick == Trick.None && PartyStyle && now > labelUntil)
            {
                view.SetVisible("ID_SPEEDCOMBO_PARTYCOMBO", false);
                view.SetVisible("ID_SPEEDCOMBO_PARTYIMG", false);
            }
            DrawDigits(now);
        }

        // a changed digit pops up by up to half its height and fades in over PopTime
        void DrawDigits(float now)
        {
            int value = DisplayCount;
            // For 1234 the digits are 1, 2, 3, 4; values above 9999 show only their last four
            // digits.
            digits[0] = value / 1000 % 10;
            digits[1] = value / 100 % 10;
            digits[2] = value / 10 % 10;
            digits[3] = value % 10;
            // Runs from 1 down to 0 over PopTime, and is 0 when no pop is running.
            float popFraction = popUntil - now > 0 ? (popUntil - now) / PopTime : 0;
            bool blank = true;
            for (int i = 0; i < 4; i++)
            {
                var img = slots[i];
                if (!img) continue;
                int d = digits[i];
                // blank stays true until the first nonzero digit, so 0045 draws as 45 and a value
                // of 0 draws nothing, units digit included.
                if (d != 0) blank = false;
                // Falls back to the normal art when the party art for that digit is missing.
                var art = PartyStyle && partyArt[d] ? partyArt[d] : digitArt[d];
                if (blank || !art) { img.enabled = false; continue; } // leading blanks off
                img.enabled = true;
                img.texture = art.texture;
                img.uvRect = art.uvRect;
                float full = art.rectTransform.sizeDelta.y;
                // With full = 40 and popFraction = 0.5, rise is 10: the slot becomes 50 tall and
                // is raised 10. Alpha is (int)(0.5 × 255) / 255, which is 127/255.
                int rise = (int)(full * popFraction * 0.5f);
                var slot = img.rectTransform;
                slot.sizeDelta = new Vector2(art.rectTransform.sizeDelta.x, full + rise);
                // A digit 1 is nudged 5 units right.
                slot.anchoredPosition = slotPos[i] + new Vector2(d == 1 ? 5 : 0, rise);
                img.color = new Color(1, 1, 1, popFraction > 0 ? (int)((1 - popFraction) * 255) / 255f : 1);
            }
        }

        void Add(Trick trick, int n)
        {
            // Ignored with no view or car, while the car is externally controlled, during either
            // race mode, or with empty fuel.
            if (!view || !car || car.ExternalControl || RaceMission.Active || OnlineRace.Active || MittronFuel.Empty) return;
            int previous = Count;
            // Clearing the timer is what keeps a running combo alive.
            comboTimer = 0;
            int every = MultiCount ? 20 : 10;
            for (int i = 0; i < n; i++)
            {
                Count++;
                // For example, with Count 8, n 3 and every 10, Count steps 9, 10, 11, and the
                // event fires once, at 10.
                if (Count % every == 0) Milestone?.Invoke(Count);
            }
            ShowCombo(previous, trick);
            AudioLibrary.PlaySfx(Sounds[(int)trick], 1f);
        }

        // friend's tricks top up your own combo (party mode) instead of duplicating it
        public void AddFromParty(int tricks = 1, Trick trick = Trick.None)
        {
            // Not gated by races or fuel. It adds at most 10 per call and never fires Milestone.
            // previous is DisplayCount here.
            if (!view || !car || tricks <= 0) return;
            int previous = DisplayCount;
            comboTimer = 0;
            PartyAdded += Mathf.Min(tricks, 10);
            ShowCombo(previous, trick, true);
            AudioLibrary.PlaySfx(Sounds[(int)(trick == Trick.None ? Trick.Drift : trick)], 1f);
        }

        /// <summary>
        /// Clears both own and party counts and hides the widget, without firing any event.
        /// </summary>
        void ResetCombo()
        {
            Count = 0;
            PartyAdded = 0;
            PartyStyle = false;
            comboTimer = 0;
            labelTrick = Trick.None;
            popUntil = 0;
            SetShown(false);
        }

        void SetCar(DriftCar next)
        {
            // The second condition re-hooks a car whose contacts component was destroyed. The
            // helper components are added to the car when it lacks them.
            if (next != car || (next && !contacts))
            {
                if (contacts) contacts.Contact -= OnContact;
                contacts = null;
                car = next;
                road = null;
                if (car)
                {
                    if (!car.TryGetComponent(out contacts)) contacts = car.gameObject.AddComponent<DriftComboContacts>();
                    contacts.Contact += OnContact;
                    if (!car.TryGetComponent(out road)) road = car.gameObject.AddComponent<CarRoadState>();
                }
            }
            // Runs even when the car is unchanged, so every call clears the trick state and, with
            // a view open, the combo.
            ResetTricks();
        }

        void ResetTricks()
        {
            driftTime = airTime = jumpCooldown = reverseTime = 0f;
            driftVoid = hadPos = false;
            passes.Clear();
            if (view) ResetCombo();
        }

        /// <summary>
        /// Callers need a non-null car. The result is clamped to 0 to 1; for example, 10 units add
        /// 0.1.
        /// </summary>
        void AddGauge(float clientUnits) { car.BoostGauge = Mathf.Clamp01(car.BoostGauge + clientUnits / TrickSpeedKmh); }

        void FixedUpdate()
        {
            if (!view || !car) return;
            float dt = Time.fixedDeltaTime;
            Vector3 pos = car.transform.position;
            // A move of more than 25 units in one fixed step counts as a teleport.
            if (hadPos && (pos - lastPos).sqrMagnitude > 25f * 25f) ResetTricks(); // respawn / ferry
            lastPos = pos;
            hadPos = true;
            comboTimer += dt;
            // Resets only when there is something to clear; PartyAdded counts toward the check.
            if (comboTimer > Timeout && (DisplayCount > 0 || shown)) ResetCombo();
            if (road && road.OffRoad && (Count > 0 || shown)) ResetCombo();

            if (car.DriftState != 0)
            {
                if (!driftVoid) driftTime += dt;
            }
            else
            {
                // Scored when a drift longer than 0.4 s ends. With MultiCount, more than 0.7 s
                // gives 3, more than 0.5 s gives 2, otherwise 1; 0.6 s gives 2. A voided drift has
                // driftTime 0 and scores nothing.
                if (driftTime > 0.4f) Add(Trick.Drift, MultiCount ? driftTime > LabelTime ? 3 : driftTime > 0.5f ? 2 : 1 : 1);
                driftTime = 0f;
                driftVoid = false;
            }

            if (jumpCooldown > 0) jumpCooldown = Mathf.Max(0, jumpCooldown - dt);
            GameEffects.TrackJump(car);
            if (car.Airborne) airTime += dt;
            else if (airTime > 0)
            {
                // Credit needs more than 0.4 s in the air and either an expired cooldown or a
                // landing more than 10 units from the last one.
                if (airTime > 0.4f && (jumpCooldown <= 0 || (pos - lastJumpPos).magnitude > 10f))
                    Add(Trick.Jump, MultiCount ? 3 : 1);
                // Every landing after any air time, short hops included, restarts the 2 s cooldown
                // and moves the reference point.
                jumpCooldown = 2f;
                lastJumpPos = pos;
                airTime = 0f;
            }

            float kmh = car.SpeedKmh;
            // Either update below copes with traffic being null.
            var traffic = CitySession.Current ? CitySession.Current.Traffic : null;
            UpdateWrongWay(traffic, pos, kmh, dt);
            UpdatePasses(traffic, pos, kmh);
        }

        // any non-ground contact breaks the combo, voids the running drift
        // and spoils the pass with the traffic car that was touched
        void OnContact(Collision c)
        {
            // Only normals with y at or below 0.6 count; upward contacts such as the ground are
            // ignored. OnCollisionStay repeats this every physics step, so scraping a wall keeps
            // resetting.
            bool hitsWorld = false;
            for (int i = 0; i < c.contactCount && !hitsWorld; i++)
                hitsWorld = c.GetContact(i).normal.y <= 0.6f;
            if (!hitsWorld) return;
            if (Count > 0 || shown) ResetCombo();
            if (car && car.DriftState != 0)
            {
                driftTime = 0f;
                driftVoid = true;
            }
            // Marking Hit blocks graze credit for that car even before its pass is armed.
            var tc = c.collider ? c.collider.GetComponentInParent<TrafficCar>() : null;
            if (tc)
            {
                if (!passes.TryGetValue(tc, out var p)) passes[tc] = p = new Pass();
                p.Hit = true;
            }
        }

        /// <summary>
        /// A pass arms within 10 units at 100 km/h or more when the corner distance is under 2
        /// units, and tracks its closest approach. It scores once the car is beyond 15 units.
        /// Between 10 and 15 units nothing changes, so the entry survives small wobbles.
        /// </summary>
        void UpdatePasses(TrafficSystem traffic, Vector3 pos, float kmh)
        {
            if (!traffic) return;
            foreach (var tc in traffic.Cars)
            {
                if (!tc) continue;
                float d2 = (pos - tc.transform.position).sqrMagnitude;
                passes.TryGetValue(tc, out var p);
                if (d2 < 10f * 10f)
                {
                    // Too slow skips this car this step but keeps any existing entry.
                    if (kmh < TrickSpeedKmh) continue; // pass tricks need >100 km/h
                    float corner = CornerDistanceSq(tc, pos);
                    if (corner >= 4f) continue; // narrow squeezes only
                    if (p == null) passes[tc] = p = new Pass();
                    if (!p.Armed)
                    {
                        p.Armed = true;
                        p.MinSq = corner;
                        GameEffects.Graze(car, GameEffects.PassesOnLeft(car, tc.transform));
                    }
                    else if (corner < p.MinSq) p.MinSq = corner;
                    // A wrecked traffic car spoils the pass.
                    if (tc.Wrecked) p.Hit = true;
                }
                else if (d2 > 15f * 15f && p != null)
                {
                    passes.Remove(tc);
                    // The entry is removed either way, so each approach scores at most once.
                    if (p.Armed && !p.Hit) Graze(Mathf.Sqrt(p.MinSq));
                }
            }
            // Destroyed traffic cars compare false and are dropped here.
            stale.Clear();
            foreach (var k in passes.Keys) if (!k) stale.Add(k);
            foreach (var k in stale) passes.Remove(k);
        }

        // scored by the closest corner distance; pass gating uses its square
        void Graze(float d)
        {
            // d lies below 2 because of the arming gate, so this adds 1 to 13 units; d = 0.5 gives
            // 10 units, which is 0.1 gauge.
            AddGauge((2f - d) * 6f + 1f);
            // With MultiCount, under 0.35 gives 3, under 1 gives 2, otherwise 1.
            Add(Trick.Graze, MultiCount ? d < 0.35f ? 3 : d < 1f ? 2 : 1 : 1);
            CouponBook.Count(CouponBook.Cat.SkillPass, 1f);
        }

        // squared distance from the car to the traffic box edge, corners included; max when out of reach
        static float CornerDistanceSq(TrafficCar tc, Vector3 pos)
        {
            // Works in the traffic car's local space. More than 3 units of height difference
            // returns MaxValue, which always fails the gate below 4.
            var local = tc.transform.InverseTransformPoint(pos);
            if (Mathf.Abs(local.y) > 3f) return float.MaxValue;
            var box = tc.GetComponent<BoxCollider>();
            var c = box ? box.center : Vector3.zero;
            // Without a BoxCollider a default 2 × 1.6 × 4.6 box centred on the origin is used. The
            // longer of x and z is taken as the length axis.
            var size = box ? box.size : new Vector3(2f, 1.6f, 4.6f);
            bool zIsLength = size.z >= size.x;
            float halfLength = Mathf.Max(size.x, size.z) * 0.5f;
            float halfWidth = Mathf.Min(size.x, size.z) * 0.5f;
            var d = local - c;
            float along = zIsLength ? d.z : d.x;
            float across = zIsLength ? d.x : d.z;
            float edgeA = along > 0 ? halfLength : -halfLength;
            float edgeC = across > 0 ? halfWidth : -halfWidth;
            // clamp the in-line coordinate to the box edge; use the corner only when the
            // car is diagonal to the nearest edge, not to the whole traffic box
            float clampedA = Mathf.Abs(edgeC - across) <= Mathf.Abs(across) ? edgeC : 0;
            // For the default box, a point at local (1.5, 0, 2.5) gives along 2.5 and across 1.5,
            // so edgeA is 2.3 and the cross term is 1; the result is 0.04 + 0.25 = 0.29, which
            // passes the under-4 gate.
            float a = edgeA - along;
            float cc = clampedA - across;
            return a * a + cc * cc;
        }

        // wrong-way check against the traffic lane network, segments bucketed in a grid
        static class Lanes
        {
            /// <summary>
            /// Built once for each network object and shared by all instances. Each segment is
            /// listed in every 16-unit cell that its xz bounds, widened by Reach, touch.
            /// </summary>
            const float Cell = 16f;
            const float Reach = 4f;
            static TrafficNetwork built;
            static readonly List<Vector3> from = new List<Vector3>();
            static readonly List<Vector3> to = new List<Vector3>();
            static readonly Dictionary<long, List<int>> grid = new Dictionary<long, List<int>>();
            /// <summary>
            /// z is widened as unsigned, so negative z stays in the low 32 bits and does not spill
            /// into x.
            /// </summary>
            static long Key(int x, int z) => (long)x << 32 ^ (uint)z;

            static void Build(TrafficNetwork net)
            {
                built = net;
                from.Clear();
                to.Clear();
                grid.Clear();
                foreach (var lane in net.Lanes)
                    for (int i = 1; i < lane.Points.Length; i++)
                    {
                        var a = DriftCityData.ToUnity(lane.Points[i - 1]);
                        var b = DriftCityData.ToUnity(lane.Points[i]);
                        int seg = from.Count;
                        from.Add(a);
                        to.Add(b);
                        // For a segment spanning x from 10 to 30, this gives floor(6/16) = 0 and
                        // floor(34/16) = 2, so cells 0 to 2.
                        int x0 = Mathf.FloorToInt((Mathf.Min(a.x, b.x) - Reach) / Cell);
                        int x1 = Mathf.FloorToInt((Mathf.Max(a.x, b.x) + Reach) / Cell);
                        int z0 = Mathf.FloorToInt((Mathf.Min(a.z, b.z) - Reach) / Cell);
                        int z1 = Mathf.FloorToInt((Mathf.Max(a.z, b.z) + Reach) / Cell);
                        for (int x = x0; x <= x1; x++)
                            for (int z = z0; z <= z1; z++)
                            {
                                if (!grid.TryGetValue(Key(x, z), out var l)) grid[Key(x, z)] = l = new List<int>();
                                l.Add(seg);
                            }
                    }
            }

            public static bool WrongWay(TrafficNetwork net, Vector3 pos, Vector3 forward)
            {
                // Switching networks rebuilds the whole grid.
                if (net != built) Build(net);
                var cx = Mathf.FloorToInt(pos.x / Cell);
                var cz = Mathf.FloorToInt(pos.z / Cell);
                if (!grid.TryGetValue(Key(cx, cz), out var cell)) return false;
                // best starts at Cell but is compared with squared distances, so only segments
                // within 4 units, the square root of 16, qualify.
                float best = Cell;
                var bestDir = Vector2.zero;
                var p = new Vector2(pos.x, pos.z);
                foreach (int seg in cell)
                {
                    var a = from[seg];
                    var b = to[seg];
                    var a2 = new Vector2(a.x, a.z);
                    var ab = new Vector2(b.x, b.z) - a2;
                    float len2 = ab.sqrMagnitude;
                    if (len2 < 0.0001f) continue;
                    float f = Mathf.Clamp01(Vector2.Dot(p - a2, ab) / len2);
                    if (Mathf.Abs(Mathf.Lerp(a.y, b.y, f) - pos.y) > 4f) continue; // different level
                    float d2 = (a2 + ab * f - p).sqrMagnitude;
                    if (d2 < best)
                    {
                        best = d2;
                        bestDir = ab;
                    }
                }
                if (bestDir == Vector2.zero) return false;
                var f2 = new Vector2(forward.x, forward.z);
                // Wrong way means heading more than 120 degrees off the nearest segment's
                // direction. A car pointing straight up or down gives false.
                return f2.sqrMagnitude > 0.0001f && Vector2.Dot(f2.normalized, bestDir.normalized) < -0.5f;
            }
        }

        void UpdateWrongWay(TrafficSystem traffic, Vector3 pos, float kmh, float dt)
        {
            // Uses CarRoadState when it reports roads; otherwise it falls back to the lane grid.
            bool wrongWay = road && road.HasRoads
                ? road.WrongWay
                : traffic && traffic.Network != null && Lanes.WrongWay(traffic.Network, pos, car.transform.forward);
            if (!wrongWay)
            {
                // Wrong-way time drains four times as fast as it builds.
                reverseTime = Mathf.Max(0f, reverseTime - dt * 4f);
                return;
            }
            // Below the speed the accrued time is neither gained nor drained.
            if (kmh <= TrickSpeedKmh) return;
            reverseTime += dt;
            if (reverseTime <= 2f) return;
            // The remainder carries over, so 2.05 s leaves 0.05 s. Every 2 s of fast wrong-way
            // driving adds 0.03 gauge and two counts.
            reverseTime -= 2f;
            AddGauge(3f);
            // Two separate calls play two sounds, and either one can hit a milestone; MultiCount
            // does not change this.
            Add(Trick.Reverse, 1);
            Add(Trick.Reverse, 1);
        }

        /// <summary>
        /// Armed is set on the first close, fast approach, Hit spoils the credit, and MinSq is the
        /// smallest squared corner distance seen.
        /// </summary>
        sealed class Pass
        {
            public bool Armed;
            public bool Hit;
            public float MinSq;
        }
    }

    /// <summary>
    /// Added to the car by SetCar, and forwards both entering and ongoing collisions to the combo.
    /// </summary>
    public sealed class DriftComboContacts : MonoBehaviour
    {
        public event Action<Collision> Contact;
        void OnCollisionEnter(Collision c) => Contact?.Invoke(c);
        void OnCollisionStay(Collision c) => Contact?.Invoke(c);
    }
}
