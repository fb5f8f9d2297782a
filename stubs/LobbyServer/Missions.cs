// Stand-in for the game's lobby server: the party's HUV chase and the party patrol, each written
// from the client code that sends the message and the code that reads its reply or push (named on
// each group). Registered in Handlers.cs. The patrol's rows and pay come from the install's
// instant_client.tdf, read from the game install the server is pointed at (-gameRoot).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using DriftCity.Game;

namespace LobbyServer
{
    public sealed partial class Lobby
    {
        /// <summary>
        /// The rows of one of the install's data\world\data tables, in the form the game's
        /// CityMapInfo.TdfRows reads: a "BM" prefix giving the header's place (else it starts the
        /// file), the header's end, columns and rows at +12, then each cell's offset and the
        /// UTF-16 cells, each cut at its NUL.
        /// </summary>
        List<string[]> Tdf(string file)
        {
            string path = Path.Combine(GameRoot, "Data", "world", "data", file);
            if (!File.Exists(path)) throw new Refused($"The server's game install has no {file}.");
            var d = File.ReadAllBytes(path);
            int head = d[0] == 'B' && d[1] == 'M' ? BitConverter.ToInt32(d, 2) : 0;
            int end = BitConverter.ToInt32(d, head + 12), cols = BitConverter.ToInt32(d, head + 16), count = BitConverter.ToInt32(d, head + 20);
            int At(int i) => head + (i >= cols * count ? end : BitConverter.ToInt32(d, head + 24 + i * 4));
            return Enumerable.Range(0, count).Select(r => Enumerable.Range(0, cols).Select(c =>
                Encoding.Unicode.GetString(d, At(r * cols + c), (At(r * cols + c + 1) - At(r * cols + c)) & ~1).Split('\0')[0]).ToArray()).ToList();
        }

        // ---------------------------------------------------------------- the party's HUV chase

        // ChaseMission.StartFromCall and the pushes MissionNet hands to ChaseMission.OnPartyPush:
        // the leader's start gives the members in the leader's channel one chase, its plan as
        // ChaseRules.FromNet reads it; the owner drives the HUVs and shares them (chase.party.huv),
        // every member's hits come off the server's hp (chase.party.hp), and the end pays each
        // member (chase.party.end, with the member's driver).
        sealed class Chase
        {
            public int Id, BossId;
            public bool Boss, Split;
            public Session Owner;
            public readonly List<Session> Members = new List<Session>();
            public double[] Hp, Max;
        }

        readonly Dictionary<Session, Chase> chases = new Dictionary<Session, Chase>();
        int nextChase = 1;

        JsonObject StartPartyChase(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            if (s.Party == null) throw new Refused("You are not in a party.");
            if (s.Party.Members[0] != s) throw new Refused("Only the party leader can start a chase.");
            var members = s.Party.Members.Where(o => o == s || (o.Channel != null && o.Channel == s.Channel)).ToList();
            if (members.Any(chases.ContainsKey)) throw new Refused("Your party is already on a chase.");
            bool boss = Bool(m, "boss");
            var plan = ChasePlan(Int(d, "Level", 1), members.Count, boss, Int(m, "huv"), Num(m, "hp"));
            var units = plan["units"].AsArray();
            var c = new Chase { Id = nextChase++, Boss = boss, BossId = boss ? Int(m, "bossId") : 0, Owner = s, Hp = units.Select(u => Num(u.AsObject(), "hp")).ToArray() };
            c.Max = c.Hp.ToArray();
            c.Members.AddRange(members);
            foreach (var o in members) chases[o] = c;
            plan["t"] = "chase.party.start";
            plan["id"] = c.Id;
            plan["owner"] = DriverName(s);
            plan["boss"] = boss;
            plan["huv"] = Int(m, "huv");
            plan["hp"] = Num(m, "hp");
            Push(members, plan);
            // The clients never end a server-kept chase on time: the server's clock does.
            Later((int)(Num(plan, "seconds") * 1000), () => { if (c.Members.Count > 0) EndChase(c, false); });
            return null;
        }

        /// <summary>
        /// The plan ChaseRules.Units makes, by its rules, for the leader's level and the party's
        /// size: a boss alone; else one car a 30 levels (one more for three members), or from level
        /// 40 a one-in-ten convoy; cruise 85 + level / 2 (up to 140) give or take 5, top 30 more.
        /// </summary>
        JsonObject ChasePlan(int level, int members, bool boss, int huv, double hp)
        {
            int lv = Math.Clamp(level, 1, 200);
            if (boss) return new JsonObject { ["seconds"] = 180, ["units"] = new JsonArray(new JsonObject { ["huv"] = Math.Max(0, huv), ["hp"] = 300 }) };
            double every = Math.Clamp(hp > 0 ? hp : 100, 100, 250);
            bool convoy = lv >= 40 && dice.NextDouble() < 0.1;
            int count = convoy ? 16 : Math.Clamp(1 + lv / 30 + (members >= 3 ? 1 : 0), 1, 16);
            JsonObject Speeds()
            {
                double kmh = Math.Round(Math.Clamp(85 + lv / 2.0, 85, 140) + dice.NextDouble() * 10 - 5);
                return new JsonObject { ["kmh"] = kmh, ["top"] = kmh + 30, ["boostSeconds"] = 1, ["turbo"] = 10 };
            }
            var shape = Speeds();
            var units = new JsonArray();
            for (int i = 0; i < count; i++)
            {
                var u = convoy || i == 0 ? shape.DeepClone().AsObject() : Speeds();
                u["huv"] = i == 0 ? Math.Max(0, huv) : dice.Next(1000);
                u["hp"] = convoy ? 30 : every;
                units.Add(u);
            }
            return new JsonObject { ["seconds"] = convoy ? 240 : Math.Min(300, 150 + 30 * (count - 1)), ["convoy"] = convoy, ["units"] = units };
        }

        Chase MyChase(Session s) => chases.TryGetValue(s, out var c) ? c : throw new Refused("You are not on a party chase.");

        // ChaseMission.Update: one total of damage a unit at most every 0.25 s, from every member.
        JsonObject HitPartyChase(Session s, JsonObject m)
        {
            var c = MyChase(s);
            int unit = Int(m, "unit");
            if (unit < 0 || unit >= c.Hp.Length) throw new Refused("There is no such HUV.");
            if (c.Hp[unit] <= 0) return null;
            if (!SetHp(c, unit, Math.Max(0, c.Hp[unit] - Math.Max(0, Num(m, "damage"))))
                && unit == 0 && c.Boss && !c.Split && ChaseRules.SplitDue(c.BossId, (float)(1 - c.Hp[0] / c.Max[0]))) SplitChase(c);
            return null;
        }

        /// <summary>A unit's hp, told to the members (chase.party.hp); the last one down wins the chase, and true is returned.</summary>
        bool SetHp(Chase c, int unit, double hp)
        {
            c.Hp[unit] = hp;
            Push(c.Members, new JsonObject { ["t"] = "chase.party.hp", ["id"] = c.Id, ["unit"] = unit, ["hp"] = hp, ["max"] = c.Max[unit] });
            if (c.Hp.Any(h => h > 0)) return false;
            EndChase(c, true);
            return true;
        }

        /// <summary>
        /// ChaseMission.OnSplit: a boss that splits (ChaseRules.KeptOf) starts to once its lead has
        /// lost the share SplitDue names; after its out time its units come out (each the lead's max
        /// scaled as LilOut scales it) and its escorts peel off, and a boss with a finish time is
        /// then stopped by the finish. A lead stopped before the out time cancels the split.
        /// </summary>
        void SplitChase(Chase c)
        {
            var kept = ChaseRules.KeptOf(c.BossId);
            c.Split = true;
            Push(c.Members, new JsonObject { ["t"] = "chase.party.split", ["id"] = c.Id, ["stage"] = "start" });
            Later((int)(kept.OutSeconds * 1000), () =>
            {
                if (c.Members.Count == 0 || c.Hp[0] <= 0) return;
                var units = new JsonArray();
                for (int i = 0; i < kept.Units.Length; i++)
                {
                    double hp = Math.Round(c.Max[0] * kept.UnitDurability[i] / kept.Durability * 10) / 10;
                    units.Add(new JsonObject { ["huv"] = kept.Units[i], ["unit"] = c.Hp.Length, ["hp"] = hp });
                    (c.Hp, c.Max) = (c.Hp.Append(hp).ToArray(), c.Max.Append(hp).ToArray());
                }
                Push(c.Members, new JsonObject { ["t"] = "chase.party.split", ["id"] = c.Id, ["stage"] = "out", ["units"] = units,
                    ["escorts"] = new JsonArray(kept.Escorts.Select(e => (JsonNode)e).ToArray()) });
                if (kept.FinishSeconds > 0) Later((int)(kept.FinishSeconds * 1000), () =>
                {
                    if (c.Members.Count == 0) return;
                    Push(c.Members, new JsonObject { ["t"] = "chase.party.split", ["id"] = c.Id, ["stage"] = "finish" });
                    SetHp(c, 0, 0);
                });
            });
        }

        // The owner's car states, sent without a reply, to the others. The owner drives what the
        // city could place of the plan (ChaseMission.Spawn falls back to one HUV where no route
        // fits): units beyond its cars never hold the chase open.
        JsonObject ShareChase(Session s, JsonObject m)
        {
            if (!chases.TryGetValue(s, out var c) || c.Owner != s || !(m["cars"] is JsonArray cars)) return null;
            if (cars.Count > 0 && cars.Count < c.Hp.Length) (c.Hp, c.Max) = (c.Hp.Take(cars.Count).ToArray(), c.Max.Take(cars.Count).ToArray());
            Push(c.Members.Where(o => o != s), new JsonObject { ["t"] = "chase.party.huv", ["id"] = c.Id, ["cars"] = cars.DeepClone() });
            return null;
        }

        /// <summary>Out of the chase (quit or gone); the owner's HUVs pass to the next member.</summary>
        void LeaveChase(Session s)
        {
            if (!chases.Remove(s, out var c)) return;
            c.Members.Remove(s);
            if (c.Owner != s || c.Members.Count == 0) return;
            c.Owner = c.Members[0];
            Push(c.Members, new JsonObject { ["t"] = "chase.party.owner", ["id"] = c.Id, ["owner"] = DriverName(c.Owner) });
        }

        /// <summary>
        /// The end to every member still on the chase: a catch pays each by ChaseMission.End's
        /// scale at their level, with the party bonus PartyWindow.UpdateBonus announces for the
        /// HUV game (5% exp a party member up to level 80, 5% Mito a member above).
        /// </summary>
        void EndChase(Chase c, bool won)
        {
            var rows = new JsonArray();
            foreach (var o in c.Members)
            {
                chases.Remove(o);
                var d = o.Account.Driver;
                var party = o.Party?.Members ?? c.Members;
                int level = Int(d, "Level", 1), ups = 0, low = party.Count(x => Int(x.Account.Driver, "Level", 1) <= 80), high = party.Count - low;
                long exp = 0, mito = 0;
                if (won)
                {
                    // The Mita drink's bonus is the client's own and stays out.
                    exp = ((c.Boss ? 1500 : 300) + 60L * level) * (100 + 5 * low) / 100;
                    mito = ((c.Boss ? 12000 : 2500) + 400L * level) * (100 + 5 * high) / 100;
                    ups = AddExp(d, exp);
                    d["Mito"] = Mito(d) + mito;
                    d["HuvCaught"] = Int(d, "HuvCaught") + 1;
                    if (c.Boss) d["BossesCaught"] = Int(d, "BossesCaught") + 1;
                }
                rows.Add(new JsonObject { ["name"] = DriverName(o), ["level"] = Int(d, "Level", 1), ["exp"] = exp, ["mito"] = mito, ["levelUps"] = ups });
            }
            foreach (var o in c.Members)
                Push(o, new JsonObject { ["t"] = "chase.party.end", ["id"] = c.Id, ["success"] = won, ["rows"] = rows.DeepClone(), ["driver"] = o.Account.Driver.DeepClone() });
            c.Members.Clear();
        }

        // ---------------------------------------------------------------- the party patrol

        // PatrolMission (PartyWindow hands it the party.patrol pushes): the leader's start sends
        // the party onto a party_move row of instant_client.tdf; each post a member reaches is
        // the party's (party.patrol.post with each member's count); the run ends when every post
        // is reached, when the row's minutes run out or when the leader quits, and pays each
        // member by PatrolMission.Finish's scale: the row's exp and Mito a post they reached, its
        // round's exp when every post is done.
        sealed class Patrol
        {
            public int Row, Seconds, PostExp, PostMito, CompleteExp;
            public bool[] Done;
            public DateTime At;
            public readonly List<Session> Members = new List<Session>();
            public readonly Dictionary<Session, int> Counts = new Dictionary<Session, int>();
        }

        readonly Dictionary<Session, Patrol> patrols = new Dictionary<Session, Patrol>();

        static int Field(string[] row, int i) => int.TryParse(row[i].Trim(), out int x) ? x : 0;

        JsonObject StartPartyPatrol(Session s, JsonObject m)
        {
            MyDriver(s);
            if (s.Party == null) throw new Refused("You are not in a party.");
            if (s.Party.Members[0] != s) throw new Refused("Only the party leader can start a party patrol.");
            var members = s.Party.Members.Where(o => o == s || (o.Channel != null && o.Channel == s.Channel)).ToList();
            if (members.Any(patrols.ContainsKey)) throw new Refused("Your party is already on a patrol.");
            // InstantRow: rows of 16 fields or more, the kind in field 9, the posts from field 16
            // on (the first is where it is offered, the next MaxPosts the ones to reach).
            int index = Int(m, "row", -1);
            var rows = Tdf("instant_client.tdf");
            var q = index >= 0 && index < rows.Count ? rows[index] : null;
            if (q == null || q.Length < 16 || q[0].Trim() != "patrol" || !q[9].Trim().StartsWith("party_move"))
                throw new Refused("There is no such party patrol.");
            int posts = q.Skip(16).Select(p => p.Trim()).Count(p => p.Length > 0 && p != "n/a") - 1;
            var run = new Patrol
            {
                Row = index, Seconds = Field(q, 7) * 60, PostExp = Field(q, 12), PostMito = Field(q, 13), CompleteExp = Field(q, 14),
                Done = new bool[Math.Clamp(posts, 0, Field(q, 15))], At = DateTime.UtcNow,
            };
            run.Members.AddRange(members);
            foreach (var o in members) patrols[o] = run;
            Push(members, new JsonObject { ["t"] = "party.patrol.start", ["row"] = index, ["seconds"] = run.Seconds, ["members"] = Names(members) });
            if (run.Seconds > 0) Later(run.Seconds * 1000, () => { if (run.Members.Count > 0) EndPatrol(run, run.Members.ToList(), false, "time"); });
            return null;
        }

        Patrol MyPatrol(Session s) => patrols.TryGetValue(s, out var run) ? run : throw new Refused("You are not on a party patrol.");

        /// <summary>The run's clock: seconds gone and left.</summary>
        static double Gone(Patrol run) => (DateTime.UtcNow - run.At).TotalSeconds;

        static double Left(Patrol run) => Math.Max(0, run.Seconds - Gone(run));

        JsonObject PartyPatrolPost(Session s, JsonObject m)
        {
            var run = MyPatrol(s);
            int i = Int(m, "index", -1);
            if (i < 0 || i >= run.Done.Length) throw new Refused("There is no such post.");
            if (run.Done[i]) throw new Refused("That post has been reached already.");
            run.Done[i] = true;
            run.Counts[s] = run.Counts.GetValueOrDefault(s) + 1;
            Push(run.Members, new JsonObject
            {
                ["t"] = "party.patrol.post", ["index"] = i, ["by"] = DriverName(s), ["total"] = run.Done.Count(x => x), ["seconds"] = Left(run),
                ["counts"] = new JsonArray(run.Members.Select(o => (JsonNode)new JsonObject { ["name"] = DriverName(o), ["posts"] = run.Counts.GetValueOrDefault(o) }).ToArray()),
            });
            if (run.Done.All(x => x)) EndPatrol(run, run.Members.ToList(), true, "complete");
            return null;
        }

        /// <summary>Out of the patrol (quit or gone): the leader's leaving ends it for everyone, a member's for that member.</summary>
        void LeavePatrol(Session s)
        {
            if (!patrols.TryGetValue(s, out var run)) return;
            if (run.Members[0] == s)
            {
                EndPatrol(run, run.Members.ToList(), false, "leader");
                return;
            }
            EndPatrol(run, new List<Session> { s }, false, "quit");
            Push(run.Members, new JsonObject { ["t"] = "party.patrol.left", ["name"] = DriverName(s) });
        }

        void EndPatrol(Patrol run, List<Session> who, bool complete, string reason)
        {
            var rows = new JsonArray();
            foreach (var o in who)
            {
                patrols.Remove(o);
                run.Members.Remove(o);
                var d = o.Account.Driver;
                int posts = run.Counts.GetValueOrDefault(o);
                long exp = (long)run.PostExp * posts + (complete ? run.CompleteExp : 0), mito = (long)run.PostMito * posts;
                AddExp(d, exp);
                d["Mito"] = Mito(d) + mito;
                rows.Add(new JsonObject { ["name"] = DriverName(o), ["posts"] = posts, ["exp"] = exp });
            }
            foreach (var o in who)
                Push(o, new JsonObject
                {
                    ["t"] = "party.patrol.end", ["complete"] = complete, ["reason"] = reason, ["seconds"] = Gone(run), ["left"] = (int)Left(run),
                    ["rows"] = rows.DeepClone(), ["driver"] = o.Account.Driver.DeepClone(),
                });
        }
    }
}
