using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DriftCity.Core;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>
    /// A quest car that drives a recorded city route (path.chpath), kept on the ground below it.
    /// </summary>
    public sealed class QuestTrailCar : MonoBehaviour
    {
        /// <summary>Parsed routes per city (path.chpath).</summary>
        static readonly Dictionary<string, List<TimedPath>> cache = new Dictionary<string, List<TimedPath>>();

        public TimedPath Path;
        public float T;
        /// <summary>Playback rate: &gt;1 speeds the trail up, &lt;1 slows it down.</summary>
        public float SpeedScale = 1f;
        /// <summary>
        /// With no path the car counts as finished.
        /// </summary>
        public bool Finished => Path == null || T >= Path.Duration;

        /// <summary>All routes of a city, parsed once. Empty on any failure, a quest can still run without them.</summary>
        public static List<TimedPath> Paths(string city)
        {
            // An empty city is not cached.
            if (string.IsNullOrEmpty(city)) return new List<TimedPath>();
            if (cache.TryGetValue(city, out var cached)) return cached;
            var list = new List<TimedPath>();
            var files = DriftCityData.Files;
            var file = $"{city}\\path\\path_{city}.chpath";
            try { if (files != null && files.Exists(file)) list = ChPathFile.Parse(files.Read(file)); }
            catch (Exception e) { Debug.LogWarning($"{file}: {e.Message}"); }
            // Failures cache the empty list too, so a broken file is not read again. Callers get
            // the cached list itself.
            cache[city] = list;
            return list;
        }

        /// <summary>
        /// The quest car on a route, using the HUV with the given unique id, else the traffic model of
        /// that id. Falls back to a box if nothing resolves, the quest must run.
        /// </summary>
        public static QuestTrailCar Spawn(string city, int pathId, int vehicleUid)
        {
            var paths = Paths(city);
            // An unknown route or a route with fewer than 2 points creates no object at all.
            if (pathId < 0 || pathId >= paths.Count || paths[pathId].Pos.Length < 2) return null;
            var go = new GameObject("Quest Trail Car");
            var t = go.AddComponent<QuestTrailCar>();
            t.Path = paths[pathId];
            try { t.BuildVisual(vehicleUid); }
            catch (Exception e) { Debug.LogWarning($"trail car {vehicleUid}: {e.Message}"); /* what was built so far stays */ }
            // Placing the car at once puts it at the route start before its first Update.
            t.Place();
            return t;
        }

        void BuildVisual(int uid)
        {
            var files = DriftCityData.Files;
            GameObject visual = null;
            // A HUV model first, then the traffic model.
            try
            {
                var huv = GameTables.Huvs.Concat(GameTables.BossHuvs).FirstOrDefault(h => h.UniqueId == uid);
                var body = huv != null ? HuvTarget.BodyNif(huv) : null;
                if (body != null)
                {
                    var tireFile = $"vehicle\\huv\\{System.IO.Path.GetFileNameWithoutExtension(huv.FileName)}_tire.nif";
                    // When the model has no tire file of its own, a shared tire model is used.
                    if (files == null || !files.Exists(tireFile)) tireFile = "vehicle\\huv\\huv01_a_tire.nif";
                    visual = CarFactory.BuildVisual(body, tireFile, transform.position, transform.rotation, out _, out _, 0.32f);
                }
                else
                {
                    var model = TrafficModel(uid);
                    if (model != null) visual = new NifSceneBuilder { LogErrors = false }.Load(model, transform);
                }
            }
            catch (Exception e) { Debug.LogWarning($"trail car {uid}: {e.Message}"); }
            if (!visual)
            {
                visual = GameObject.CreatePrimitive(PrimitiveType.Cube);
                visual.transform.localScale = new Vector3(1.9f, 1.4f, 4.5f);
                visual.transform.localPosition = Vector3.up * 0.7f;
            }
            visual.transform.SetParent(transform, false);
            foreach (var col in visual.GetComponentsInChildren<Collider>()) Destroy(col); // the model's hulls would collide
            // One box collider for the whole car.
            var box = gameObject.AddComponent<BoxCollider>();
            box.size = new Vector3(2, 1.5f, 4.6f);
            box.center = new Vector3(0, 0.8f, 0);
            // A kinematic body is moved by the transform only, yet still takes part in collisions
            // with dynamic cars.
            gameObject.AddComponent<Rigidbody>().isKinematic = true;
        }

        /// <summary>Model for a traffic uid from init\vehiclelist.xlt, null when it is not there.</summary>
        static string TrafficModel(int uid)
        {
            var files = DriftCityData.Files;
            if (files == null || !files.Exists("init\\vehiclelist.xlt")) return null;
            // The table is read and parsed again on every call.
            var t = XltTable.Parse(files.Read("init\\vehiclelist.xlt"), 3);
            foreach (var r in t.Rows)
                if (t.GetInt(r, "Unique Id") == uid)
                {
                    var p = "vehicle\\traffic\\" + t.Get(r, "File Name");
                    // The first row with the uid decides. A missing file gives null rather than
                    // searching on.
                    return files.Exists(p) ? p : null;
                }
            return null;
        }

        void Place()
        {
            if (Path == null) return;
            // Time is clamped to the duration, so the car holds the route's final pose once
            // finished.
            var p = DriftCityData.ToUnity(Path.Sample(Mathf.Min(T, Path.Duration), out var tangent));
            var dir = DriftCityData.ToUnity(tangent);
            dir.y = 0;
            // Down to the ground.
            foreach (var hit in Physics.RaycastAll(p + Vector3.up * 30, Vector3.down, 80, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (hit.collider.transform.root != transform) { p = hit.point; break; }
            transform.position = p;
            // A zero or vertical tangent keeps the previous heading.
            if (dir.sqrMagnitude > 1e-4f) transform.rotation = Quaternion.LookRotation(dir.normalized, Vector3.up);
        }

        void Update()
        {
            if (Path == null) return;
            // Time stops at the end, but Place keeps snapping the car to the ground every frame.
            if (!Finished) T += Time.deltaTime * SpeedScale;
            Place();
        }
    }

    /// <summary>Registers hard crashes of the car it sits on.</summary>
    public sealed class QuestCrashSensor : MonoBehaviour
    {
        bool hit, hitTarget;
        GameObject lastOther;

        void OnCollisionEnter(Collision c)
        {
            // Several crashes between two TakeHit calls merge into one hit, and lastOther holds
            // the latest of them.
            for (var i = 0; i < c.contactCount; i++)
            {
                var n = c.GetContact(i).normal;
                // Only non-vertical, hard contacts count.
                if (n.y > 0.6f) continue;
                // Contacts with a normal y above 0.6 (roughly within 53° of straight up) are
                // ground and ramps. Contacts whose speed along the normal is under 3 are scrapes.
                if (Mathf.Abs(Vector3.Dot(c.relativeVelocity, n)) < 3f) continue;
                // Hits on any child collider resolve to the body owning the rigidbody, so a car
                // counts as one object. Only the first qualifying contact of a collision is
                // recorded.
                hit = true; lastOther = c.collider ? (c.collider.attachedRigidbody ? c.collider.attachedRigidbody.gameObject : c.collider.gameObject) : null;
                return;
            }
        }

        /// <summary>Did the car hit something? Also tells whether it hit `targetObject`'s subtree.</summary>
        public bool TakeHit(out bool isTarget, GameObject targetObject)
        {
            isTarget = hit && targetObject && lastOther && (lastOther == targetObject || lastOther.transform.IsChildOf(targetObject.transform));
            // Reading clears the flag, so each hit is reported only once. Simulate sets no
            // lastOther, so isTarget is false for it.
            var was = hit; hit = false; lastOther = null;
            return was;
        }

        // Test hook: registers a hit.
        public void Simulate() => hit = true;
    }

    /// <summary>One step of a step quest (a questclient row).</summary>
    public sealed class QuestStep
    {
        public string Text;
        public string Post;
        public string Marker;
        public string Script;
        public StepKind Kind;
        public int Crashes;
        public int Seconds;
        public int SpeedMin, SpeedMax;
        public int FollowMin, FollowMax;
    }

    /// <summary>One step quest: the start/end, the header values and the steps.</summary>
    public sealed class StepQuest
    {
        public string Id;                  // asset form: "q_00126"
        public string Group;               // folder
        public string StartPost;
        public string Title;
        public string StartScript, EndPost, EndScript;
        public int Number;                 // client mission id
        public int Kind;                   // 0 = main, 1 = repeat, 99 = event
        public int Prereq;                 // finish-before quest id, 0 = none
        public int MinLevel, MaxLevel;
        public QuestUnlock Unlock;
        public int PathId;                 // trail route
        public int Vehicle;                // trail car uid
        public long Exp, Mito;             // base reward
        public bool OmdOnly;               // ids containing "omd"
        public bool RooOnly;               // ids containing "roo"
        public bool RooTarget;
        public List<QuestStep> Steps = new List<QuestStep>();
        public List<string> Items = new List<string>();

        public bool IsMain => Kind == 0;
        public bool IsRepeat => Kind == 1;
        public bool IsEvent => Kind == 99;

        /// <summary>Journal category by kind.</summary>
        public string Category => Kind == 0 ? "MQ" : Kind == 1 ? "RQ" : Kind == 3 ? "NQ" : Kind == 99 ? "EQ" : "SQ";
        /// <summary>Home city, from the start post.</summary>
        public string City => MissionPosts.CityOf(StartPost);
        public override string ToString() => $"{Id} #{Number} {Title}";
    }

    /// <summary>
    /// The step quests read from the questclient table, with their availability rules.
    /// </summary>
    public static class StepQuests
    {
        static List<StepQuest> all;
        static Dictionary<int, StepQuest> byNumber;

        /// <summary>Cap on the retries counted toward the step bonuses.</summary>
        public const int MaxTries = 10;

        public static List<StepQuest> All { get { Load(); return all; } }
        public static StepQuest Find(int number) { Load(); return byNumber.TryGetValue(number, out var q) ? q : null; }
        public static StepQuest FindId(string id) { Load(); return all.FirstOrDefault(q => q.Id == id); }

        /// <summary>
        /// The faction post cache is separate and cleared by Factions.Reset.
        /// </summary>
        public static void Reset() { all = null; byNumber = null; branch.Clear(); }

        static void Load()
        {
            if (all != null) return;
            all = new List<StepQuest>(); byNumber = new Dictionary<int, StepQuest>();
            foreach (var r in MissionTables.Read("questclient.tdf"))
            {
                // Parse reads up to column 79, so rows shorter than 80 cells are skipped before
                // indexing.
                if (r.Length < 80 || string.IsNullOrEmpty(r[0])) continue;
                var q = Parse(r);
                // When two rows share a Number, the first one is kept and later ones are dropped,
                // so All and Find always agree.
                if (q != null && !byNumber.ContainsKey(q.Number)) { all.Add(q); byNumber[q.Number] = q; }
            }
        }

        /// <summary>Table cell, "0" reads as empty (the file's convention).</summary>
        static string Cell(string[] r, int c) { var s = MissionTables.Str(r, c).Trim(); return s == "0" ? "" : s; }

        /// <summary>One questclient row (0 name, 1 id, 2 folder, 3 kind, 4 prereq, 5 unlock flag, 6–7 level
        /// range, 9–13 post/title/scripts, 14–18 step texts, 19–28 step post/marker pairs, 29–33 step
        /// scripts, 34–68 step type and conditions, 69 path, 71 vehicle, 75 exp, 76 money, 77–79 items).</summary>
        public static StepQuest Parse(string[] r)
        {
            var q = new StepQuest
            {
                Id = r[0].Trim(), Number = MissionTables.Int(r, 1), Group = r[2].Trim(),
                Kind = MissionTables.Int(r, 3), Prereq = MissionTables.Int(r, 4),
                Unlock = UnlockOf(r[5]), MinLevel = MissionTables.Int(r, 6), MaxLevel = MissionTables.Int(r, 7, 1000),
                StartPost = Cell(r, 9), Title = r[10].Trim(),
                StartScript = Cell(r, 11), EndPost = Cell(r, 12), EndScript = Cell(r, 13),
                PathId = MissionTables.Int(r, 69), Vehicle = MissionTables.Int(r, 71),
                Exp = MissionTables.Int(r, 75), Mito = MissionTables.Int(r, 76),
            };
            // Rows with no positive Number or no start post are not quests.
            if (q.Number <= 0 || string.IsNullOrEmpty(q.StartPost)) return null;
            // A max level of 0 or below means no upper limit.
            if (q.MaxLevel <= 0) q.MaxLevel = 1000;
            var iid = q.Id.ToLowerInvariant();
            q.OmdOnly = iid.Contains("omd");
            // An id containing both "omd" and "roo" counts as OMD only.
            q.RooOnly = !q.OmdOnly && iid.Contains("roo");
            q.RooTarget = Array.IndexOf(RooTargets, q.Id) >= 0;
            for (var c = 77; c <= 79; c++)
            {
                var item = Cell(r, c); if (item.Length > 0) q.Items.Add(item);
            }
            for (var i = 0; i < 5; i++)
            {
                var post = Cell(r, 19 + 2 * i);
                // Steps end at the first empty post. Any later filled slots are ignored, and a
                // quest has at most 5 steps.
                if (post.Length == 0) break;
                var type = MissionTables.Int(r, 34 + i);
                q.Steps.Add(new QuestStep
                {
                    Text = Cell(r, 14 + i), Post = post, Marker = Cell(r, 20 + 2 * i), Script = Cell(r, 29 + i),
                    Kind = (StepKind)Mathf.Clamp(type, 0, 6),
                    Crashes = MissionTables.Int(r, 39 + i), Seconds = MissionTables.Int(r, 44 + i),
                    SpeedMin = MissionTables.Int(r, 49 + i), SpeedMax = MissionTables.Int(r, 54 + i),
                    FollowMin = MissionTables.Int(r, 59 + i), FollowMax = MissionTables.Int(r, 64 + i),
                });
            }
            return q;
        }

        /// <summary>
        /// Matching is case-insensitive, and null or unknown text gives None.
        /// </summary>
        public static QuestUnlock UnlockOf(string s) => (s ?? "").Trim().ToUpperInvariant() switch
        {
            "CHASE" => QuestUnlock.Chase, "ARBEIT" => QuestUnlock.Arbeit,
            "CITY" => QuestUnlock.City, "CITY_2ND" => QuestUnlock.City2nd,
            "CITY_3RD" => QuestUnlock.City3rd, "CITY_4TH" => QuestUnlock.City4th,
            "CITY_5TH" => QuestUnlock.City5th, "BRANTON" => QuestUnlock.Branton,
            "OMD" => QuestUnlock.Omd, "ROO" => QuestUnlock.Roo, _ => QuestUnlock.None,
        };

        /// <summary>The branch a quest belongs to via its prereq chain (0 = omd, 1 = roo, -1 = none). Cached.</summary>
        static readonly Dictionary<int, int> branch = new Dictionary<int, int>();
        public static int Branch(StepQuest q)
        {
            if (q == null) return -1;
            if (branch.TryGetValue(q.Number, out var cached)) return cached;
            var b = -1;
            var seen = new HashSet<int>();
            // Follows the prereq chain upward and stops at the nearest quest that unlocks OMD or
            // Roo. The seen set ends the walk if the chain loops back on itself, and a prereq
            // missing from the table also ends it.
            for (var f = q; f != null && seen.Add(f.Number); f = f.Prereq > 0 ? Find(f.Prereq) : null)
            {
                if (f.Unlock == QuestUnlock.Omd) { b = 0; break; }
                if (f.Unlock == QuestUnlock.Roo) { b = 1; break; }
            }
            // A result of -1 is cached as well. Entries are keyed by Number, so Reset clears this
            // cache together with the quest list.
            branch[q.Number] = b; return b;
        }

        /// <summary>The main branch a player has committed to (0 = omd, 1 = roo, -1 = not yet).</summary>
        public static int ChosenBranch(PlayerProfile p)
        {
            if (p == null) return -1;
            // The first finished quest that directly unlocks a branch decides, in list order.
            // Prereq chains are not followed here.
            foreach (var d in p.StepQuestsDone)
            {
                var q = Find(d);
                if (q == null) continue;
                if (q.Unlock == QuestUnlock.Roo) return 1;
                if (q.Unlock == QuestUnlock.Omd) return 0;
            }
            return -1;
        }

        /// <summary>Day key for the repeat reset (UTC).</summary>
        public static string Today => DateTime.UtcNow.ToString("yyyy-MM-dd");

        /// <summary>Day rollover: repeats become available again, everything else sticks.</summary>
        public static bool ResetRepeats(PlayerProfile p)
        {
            // This runs at most once per UTC day. The day key is written before the list is
            // cleared.
            if (p == null || p.StepQuestDay == Today) return false;
            p.StepQuestDay = Today;
            // Only repeat quests are cleared. Numbers no longer in the table are kept.
            p.StepQuestsDone.RemoveAll(n =>
            {
                var q = Find(n);
                return q != null && q.IsRepeat;
            });
            return true;
        }

        public static bool Done(PlayerProfile p, StepQuest q) => p != null && q != null && p.StepQuestsDone.Contains(q.Number);

        /// <summary>"Not for you" reason, or null when available: already done, event out of season, level
        /// band, prereq, faction side or the other branch.</summary>
        public static string Refusal(PlayerProfile p, StepQuest q)
        {
            if (p == null || q == null) return MissionText.Get("10190");
            // Done is checked first, so a finished quest always gets its own line, even when other
            // rules would refuse it.
            if (Done(p, q)) return MissionText.Get("10195", q.Title);
            if (q.IsEvent && !EventRunning(q)) return MissionText.Get("10190");
            if (p.Level < q.MinLevel || p.Level > q.MaxLevel) return MissionText.Get("10190");
            // A prereq that is not in the table does not block the quest.
            if (q.Prereq > 0 && Find(q.Prereq) != null && !p.StepQuestsDone.Contains(q.Prereq)) return MissionText.Get("10190");
            var faction = Factions.Of(p);
            if (q.OmdOnly && faction != Factions.Omd) return MissionText.Get("10199");
            if (q.RooOnly && faction != Factions.Roo) return MissionText.Get("10199");
            var chosen = ChosenBranch(p); var questBranch = Branch(q);
            // Only a conflict between two known branches refuses the quest. Quests outside either
            // branch stay open to everyone.
            if (chosen >= 0 && questBranch >= 0 && questBranch != chosen) return MissionText.Get("10199");
            return null;
        }

        public static bool Available(PlayerProfile p, StepQuest q) => Refusal(p, q) == null;

        /// <summary>Available quests whose start is this post, main ones first.</summary>
        public static List<StepQuest> AvailableAt(string postId, PlayerProfile p)
        {
            // Repeats are reset before filtering, so a day rollover frees them in the same call.
            Load(); ResetRepeats(p);
            // Post ids match case-insensitively. Main quests come first, then the rest by Number.
            return all.Where(q => string.Equals(q.StartPost, postId, StringComparison.OrdinalIgnoreCase)
                && Available(p, q)).OrderBy(q => q.Kind == 0 ? 0 : 1).ThenBy(q => q.Number).ToList();
        }

        /// <summary>Quest-givers of a city, one per start post (the earlier quest wins).</summary>
        public static List<StepQuest> GiversIn(string city, PlayerProfile p)
        {
            Load(); ResetRepeats(p);
            return all.Where(q => q.City == city && Available(p, q))
                .GroupBy(q => q.StartPost).Select(g => g.OrderBy(q => q.Number).First()).ToList();
        }

        /// <summary>The started quest, if any.</summary>
        public static StepQuest Running(PlayerProfile p)
        {
            // A QuestId of 0 or below means no quest is running. An id not in the table also gives
            // null.
            if (p?.StepQuest == null || p.StepQuest.QuestId <= 0) return null;
            return Find(p.StepQuest.QuestId);
        }

        public static EventSeason EventSeasonOf(StepQuest q)
        {
            if (q == null || !q.IsEvent) return EventSeason.None;
            // Group names match case-insensitively. Event quests in other groups never run.
            return (q.Group ?? "").ToLowerInvariant() switch
            {
                "event_ini_1" => EventSeason.Summer,
                "event_ini_2" => EventSeason.Harvest,
                _ => EventSeason.None,
            };
        }

        public static bool EventRunning(StepQuest q)
        {
            var which = EventSeasonOf(q);
            return which != EventSeason.None && SeasonEvents.Is(which);
        }

        /// <summary>
        /// For example, n = 4 gives 12 extra seconds. The cap at MaxTries limits the bonus to 30.
        /// </summary>
        public static int TimeBonus(int n) => 3 * Mathf.Clamp(n, 0, MaxTries);
        /// <summary>
        /// The first retry adds nothing. For example, n = 4 gives 3 extra crashes, and n = 10 or
        /// more gives 9.
        /// </summary>
        public static int CrashBonus(int n) => Mathf.Max(0, Mathf.Clamp(n, 0, MaxTries) - 1);
        /// <summary>
        /// For example, n = 4 gives 20. The most it can give is 50.
        /// </summary>
        public static int DistanceBonus(int n) => 5 * Mathf.Clamp(n, 0, MaxTries);

        /// <summary>The per-step limit including the retry bonus, 0 when the step has none.</summary>
        public static int StepSeconds(QuestStep st, int n) => st != null && st.Seconds > 0 ? st.Seconds + TimeBonus(n) : 0;
        /// <summary>
        /// The total is capped at 9. For example, 5 crashes with n = 10 gives 5 + 9 = 14, which is
        /// capped to 9.
        /// </summary>
        public static int StepCrashes(QuestStep st, int n) => st != null && st.Crashes > 0 ? Mathf.Min(9, st.Crashes + CrashBonus(n)) : 0;
        public static int StepFollowMax(QuestStep st, int n) => st != null && st.FollowMax > 0 ? st.FollowMax + DistanceBonus(n) : 0;

        static readonly string[] RooTargets = { "q_00159", "q_00160", "q_00161", "q_00163", "q_00166" };
    }

    /// <summary>
    /// Progression gates: services and cities open by level and by finished quests.
    /// </summary>
    public static class QuestUnlocks
    {
        /// <summary>When off, every gate is open.</summary>
        public static bool Enabled = true;
        public const int ArbeitLevel = 4;
        public const int ChaseLevel = 6;
        public const int City2Level = 14;
        public const int City3Level = 29;
        public const int City4Level = 46;
        /// <summary>Level the fifth city needs on top of its unlock.</summary>
        public const int TaipeiGateLevel = 71;
        /// <summary>
        /// A save at this level with no finished quests counts as past the rookie stage.
        /// </summary>
        public const int LegacyRookieLevel = 6;
        /// <summary>Final quest of the Roo main line.</summary>
        public const string RooFinaleId = "q_00149";
        /// <summary>Final quest of the OMD main line.</summary>
        public const string OmdFinaleId = "q_00167";
        /// <summary>The quest that opens the fifth city.</summary>
        public const string TaipeiMotherQuest = "mq_5th_003";

        /// <summary>The gates open for a player, from level and finished quests.</summary>
        public static QuestUnlockState Of(PlayerProfile p)
        {
            var u = new QuestUnlockState();
            // Gates off: everything open.
            if (!Enabled) { u.Rookie = u.Arbeit = u.Chase = u.City2 = u.City3 = u.City4 = u.City5 = true; return u; }
            if (p == null) return u;
            var lvl = p.Level;
            u.Arbeit = lvl >= ArbeitLevel;
            u.Chase = lvl >= ChaseLevel;
            u.City2 = lvl >= City2Level;
            u.City3 = lvl >= City3Level;
            u.City4 = lvl >= City4Level;
            foreach (var d in p.StepQuestsDone)
            {
                var q = StepQuests.Find(d);
                if (q == null) continue;
                switch (q.Unlock)
                {
                    // Finishing the Arbeit quest also ends the rookie stage.
                    case QuestUnlock.Arbeit: u.Rookie = u.Arbeit = true; break;
                    case QuestUnlock.Chase: u.Chase = true; break;
                    case QuestUnlock.City2nd: u.City2 = true; break;
                    case QuestUnlock.City3rd: u.City3 = true; break;
                    case QuestUnlock.City4th: u.City4 = true; break;
                    case QuestUnlock.City5th: u.City5 = true; break;
                }
                if (q.Id == RooFinaleId) u.RooFinale = true;
                if (q.Id == OmdFinaleId) u.OmdFinale = true;
            }
            // Older saves with no recorded quests but enough level count as past the rookie stage.
            if (!u.Rookie && lvl >= LegacyRookieLevel && p.StepQuestsDone.Count == 0) u.Rookie = true;
            // The fifth city also opens when the tracker has its start quest completed.
            if (!u.City5 && QuestTracker.CompletedKey(p, TaipeiMotherQuest)) u.City5 = true;
            return u;
        }

        public static QuestUnlockState Current => Of(PlayerProfile.Current);

        /// <summary>True when the finale of the player's own faction is done.</summary>
        public static bool StoryOver(PlayerProfile p)
        {
            var u = Of(p);
            // Any faction other than Roo is judged by the OMD finale.
            return Factions.Of(p) == Factions.Roo ? u.RooFinale : u.OmdFinale;
        }

        /// <summary>Chase post open: chase unlocked, no delivery running and no step quest running.</summary>
        public static bool ChaseOffer(PlayerProfile p)
            => Of(p).Chase && !DeliveryService.Active && (!Enabled || StepQuests.Running(p) == null);

        /// <summary>
        /// A city is open by its unlock; the fifth one also needs the gate level. Other cities are always open.
        /// </summary>
        public static bool CityOpen(PlayerProfile p, string city)
        {
            var u = Of(p);
            switch ((city ?? "").ToLowerInvariant())
            {
                case "koinonia": return u.City2;
                case "cras": case "craspeda": return u.City3;
                case "oros": return u.City4;
                // Gates off already sets City5, so the level rule applies only while gates are on.
                case "taipei": return u.City5 && (!Enabled || (p != null && p.Level >= TaipeiGateLevel));
                default: return true;
            }
        }

        /// <summary>Refusal line for a city, or null when open.</summary>
        public static string CityRefusal(PlayerProfile p, string city)
            => CityOpen(p, city) ? null : MissionText.Get("10746");

        /// <summary>Refusal line for a city for the current player, or null when open.</summary>
        public static string CityRefusal(string city) => CityRefusal(PlayerProfile.Current, city);

        /// <summary>Why the delivery post is shut, or null when it is open.</summary>
        public static string DeliveryRefusal(PlayerProfile p) => Of(p).Arbeit ? null : MissionText.Get("10182");

        /// <summary>Why the battle zone is shut, or null once past the rookie stage.</summary>
        public static string BattleZoneRefusal(PlayerProfile p) => Of(p).Rookie ? null : MissionText.Get("10066");
    }

    /// <summary>
    /// The two factions, OMD and Roo, and the posts and text keys that differ between them.
    /// </summary>
    public static class Factions
    {
        public const int Omd = 0, Roo = 1;

        static System.Collections.Generic.HashSet<string> rooPosts;

        /// <summary>
        /// Any faction value other than Roo counts as OMD, including a null profile.
        /// </summary>
        public static int Of(PlayerProfile p) => p != null && p.Faction == Roo ? Roo : Omd;
        public static int Current => Of(PlayerProfile.Current);
        public static bool IsRoo => Current == Roo;
        /// <summary>Posts marked "ROO" in the city icon tables (column 4).</summary>
        public static bool IsRooPost(string postId)
        {
            if (rooPosts == null)
            {
                rooPosts = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
                // The five city tables are read once. Factions.Reset forces a re-read.
                foreach (var c in new[] { "moonpalace", "koinonia", "craspeda", "oros", "taipei" })
                    foreach (var r in MissionTables.Read("icon_" + c + "_client.tdf"))
                        if (r.Length > 4 && r[4].Trim().Equals("ROO", System.StringComparison.OrdinalIgnoreCase)) rooPosts.Add(r[0].Trim());
            }
            // Lookup is case-insensitive. A null or empty id is never a Roo post.
            return !string.IsNullOrEmpty(postId) && rooPosts.Contains(postId);
        }
        public static string MarkerSide => IsRoo ? "roo" : "omd";
        /// <summary>Roo saves read their own text key for these delivery lines.</summary>
        public static string DeliveryText(string key)
        {
            // OMD saves and keys without a Roo variant keep the key they were given.
            if (!IsRoo) return key;
            switch (key)
            {
                case "10133": return "10659";
                case "10186": return "10661"; case "10187": return "10662"; case "10188": return "10663";
                case "10189": return "10664";
                case "10621": return "10668";
                case "10623": return "10669";
                case "10144": return "10660";
                case "11118": return "11119";
                default: return key;
            }
        }
        public static void Reset() => rooPosts = null;
    }
}
