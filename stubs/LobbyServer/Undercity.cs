// Stand-in for the game's lobby server: the Undercity party run (uc.*), written from the client's
// senders and readers: UndercityParty (uc.request, uc.answer, uc.leave and the party.uc.wait,
// invite, answer, cancel and start pushes) and UndercityStage (uc.phase, uc.wave, uc.event,
// uc.huvpos, uc.leave and the party.uc.phase, event, huvs, huvpos, left and result pushes it reads
// while the server keeps the phase, the clock and every member's counts). The fee, the phases'
// clocks, the wave time cut, the reward and the class are the game's own (UndercityData); the HUV
// health and the drop are those the offline run computes (UndercityStage.SpawnWave,
// ResultAndLeave). Registered in Handlers.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using DriftCity.Game;

namespace LobbyServer
{
    public sealed partial class Lobby
    {
        /// <summary>
        /// The answer time of the invite (UndercityHud's 15 dots), the ready wait and the leader's
        /// accept time of UndercityStage.EnterOnline, and the countdown and cleared pauses of the
        /// offline run (UndercityStage.Enter).
        /// </summary>
        const int UcInviteMs = 15000, UcReadyMs = 19200, UcAcceptMs = 60000, UcCountdownMs = 6000, UcClearedMs = 3000;

        sealed class UcRoom
        {
            public int Id, Fee, Attempt, Wave, HubsPlaced = 10, Step;
            public string Phase = "invite";
            public readonly List<UcSlot> Slots = new List<UcSlot>();
            /// <summary>The tower and red tower slots the leader's accept named, and those down (hubs, or this attempt's barriers and UFOs).</summary>
            public readonly HashSet<int> Hubs = new HashSet<int>(), Down = new HashSet<int>();
            public DateTime Started, Deadline, WaveStarted;
            public bool MainHub;
            /// <summary>This wave's HUVs as the first report of it named them: health left, and which is the boss.</summary>
            public double[] Health;
            public bool[] Boss;
        }

        sealed class UcSlot
        {
            public Session S;
            public string Name;
            public int Level;
            public bool Accepted, Gone;
            public UndercityData.Score Score;
            /// <summary>The row of the result sheet once this driver is paid.</summary>
            public JsonObject Row;
        }

        readonly List<UcRoom> ucRooms = new List<UcRoom>();
        int nextUcRoom = 1;

        UcRoom UcRoomOf(Session s) => ucRooms.FirstOrDefault(r => r.Slots.Any(x => x.S == s && !x.Gone));

        static UcSlot UcSlotOf(UcRoom r, Session s) => r.Slots.First(x => x.S == s && !x.Gone);

        static IEnumerable<Session> UcMembers(UcRoom r) => r.Slots.Where(x => !x.Gone).Select(x => x.S);

        /// <summary>The city of a city channel ("moonpalace-1"), or null outside the city.</summary>
        static string ChannelCity(Session s) => s.Channel != null && s.Channel.LastIndexOf('-') > 0 ? s.Channel.Substring(0, s.Channel.LastIndexOf('-')) : null;

        /// <summary>Runs a step of this room later, unless the room moved on or closed meanwhile.</summary>
        void UcLater(UcRoom r, int ms, Action step)
        {
            int at = r.Step;
            Later(ms, () => { if (r.Step == at && ucRooms.Contains(r)) step(); });
        }

        double UcClock(UcRoom r) => Math.Max(0, Math.Round((r.Deadline - DateTime.UtcNow).TotalSeconds, 1));

        /// <summary>A new phase to every member (party.uc.phase); a clock of seconds starts the phase's deadline.</summary>
        void UcPhase(UcRoom r, string phase, double clock = 0, double clockChange = 0)
        {
            r.Phase = phase;
            r.Step++;
            var m = new JsonObject { ["t"] = "party.uc.phase", ["room"] = r.Id, ["phase"] = phase, ["attempt"] = r.Attempt, ["wave"] = r.Wave };
            if (clock > 0)
            {
                r.Deadline = DateTime.UtcNow.AddSeconds(clock);
                m["clock"] = clock;
                UcDeadline(r);
            }
            if (clockChange < 0) m["clockChange"] = clockChange;
            Push(UcMembers(r), m);
        }

        /// <summary>What the phase's clock running out does: the hub field gives way to the main hub, a main hub to the next try, a wave fails the run.</summary>
        void UcDeadline(UcRoom r) => UcLater(r, (int)Math.Ceiling((r.Deadline - DateTime.UtcNow).TotalMilliseconds), () =>
        {
            if (r.Phase == "hubs") UcMain(r, 1);
            else if (r.Phase == "main" && r.Attempt < UndercityData.MainHubAttempts) UcMain(r, r.Attempt + 1);
            else UcEnd(r, false);
        });

        // ---------------------------------------------------------------- signing up

        // UndercityParty.Request: the whole party in the city, the asker able to pay the fee; the
        // others are invited and answer within the invite's time.
        JsonObject RequestUndercity(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            string city = Str(m, "city")?.Trim() ?? "";
            var p = s.Party ?? throw new Refused("Form a party to go below together.", new JsonObject { ["code"] = "PlayTogether" });
            if (p.Members.Any(o => !string.Equals(ChannelCity(o), city, StringComparison.OrdinalIgnoreCase)))
                throw new Refused("Your whole party must be in this city.", new JsonObject { ["code"] = "SameCity" });
            int fee = UndercityData.FeeFor(city);
            if (Mito(d) < fee) throw new Refused("You don't have the Mito for the fee.", new JsonObject { ["code"] = "NeedMito" });
            if (p.Members.Any(o => UcRoomOf(o) != null)) throw new Refused("Your party is already signed up for the Undercity.");
            // The asker takes the first slot: the run's leader, who accepts for everyone.
            var r = new UcRoom { Id = nextUcRoom++, Fee = fee };
            foreach (var o in p.Members.OrderBy(o => o != s))
                r.Slots.Add(new UcSlot { S = o, Name = DriverName(o), Level = Int(o.Account.Driver, "Level", 1), Accepted = o == s });
            ucRooms.Add(r);
            Push(s, new JsonObject { ["t"] = "party.uc.wait", ["room"] = r.Id, ["seconds"] = UcInviteMs / 1000 });
            Push(UcMembers(r).Where(o => o != s), new JsonObject { ["t"] = "party.uc.invite", ["room"] = r.Id, ["from"] = DriverName(s), ["fee"] = fee, ["seconds"] = UcInviteMs / 1000 });
            UcLater(r, UcInviteMs, () => { if (r.Phase == "invite") UcCancel(r); });
            return new JsonObject { ["room"] = r.Id };
        }

        /// <summary>The sign-up ends for everyone (the client words it).</summary>
        void UcCancel(UcRoom r)
        {
            ucRooms.Remove(r);
            Push(UcMembers(r), new JsonObject { ["t"] = "party.uc.cancel", ["room"] = r.Id });
        }

        // UndercityParty.Answer: everyone hears each answer; a refusal, or a driver short of the
        // fee, ends the sign-up; the last yes starts the run.
        JsonObject AnswerUndercity(Session s, JsonObject m)
        {
            var r = UcRoomOf(s);
            if (r == null || r.Phase != "invite") throw new Refused("There is no Undercity invitation to answer.");
            var me = UcSlotOf(r, s);
            bool broke = Bool(m, "accept") && Mito(MyDriver(s)) < r.Fee;
            me.Accepted = Bool(m, "accept") && !broke;
            Push(UcMembers(r), new JsonObject { ["t"] = "party.uc.answer", ["room"] = r.Id, ["name"] = me.Name, ["accept"] = me.Accepted });
            if (!me.Accepted) UcCancel(r);
            if (broke) throw new Refused("You don't have the Mito for the fee.", new JsonObject { ["code"] = "NeedMito" });
            if (r.Slots.All(x => x.Accepted)) UcStart(r);
            return null;
        }

        /// <summary>party.uc.start to each member with its slot and the roster; the ready wait, then the leader's accept.</summary>
        void UcStart(UcRoom r)
        {
            r.Started = DateTime.UtcNow;
            r.Phase = "ready";
            var roster = new JsonArray(r.Slots.Select(x => (JsonNode)new JsonObject { ["name"] = x.Name, ["level"] = x.Level, ["ai"] = false }).ToArray());
            for (int i = 0; i < r.Slots.Count; i++)
                Push(r.Slots[i].S, new JsonObject { ["t"] = "party.uc.start", ["room"] = r.Id, ["slot"] = i, ["members"] = roster.DeepClone() });
            UcLater(r, UcReadyMs, () =>
            {
                UcPhase(r, "accept");
                UcLater(r, UcAcceptMs, () => UcCountdown(r));
            });
        }

        // ---------------------------------------------------------------- the run

        // UndercityStage.SendAccept: the run's leader names the tower slots this run placed.
        JsonObject PhaseUndercity(Session s, JsonObject m)
        {
            var r = UcRoomOf(s) ?? throw new Refused("You are not in the Undercity.");
            if (Str(m, "phase") != "accept" || (r.Phase != "ready" && r.Phase != "accept")) throw new Refused("The run is past that.");
            if (r.Slots.First(x => !x.Gone).S != s) throw new Refused("The run's leader accepts for everyone.");
            foreach (var slot in (m["slots"] as JsonArray ?? new JsonArray()).Select(n => (int)n)) r.Hubs.Add(slot);
            // The towers are numbered after the ten red towers (UndercityStage.BuildHubPhase).
            if (r.Hubs.Count > 0) r.HubsPlaced = Math.Max(r.HubsPlaced, r.Hubs.Max() + 1);
            UcCountdown(r);
            return null;
        }

        void UcCountdown(UcRoom r)
        {
            UcPhase(r, "countdown");
            UcLater(r, UcCountdownMs, () => UcPhase(r, "hubs", UndercityData.HubPhaseSeconds));
        }

        /// <summary>A try at the main hub: its barriers and UFOs stand again, with the try's clock.</summary>
        void UcMain(UcRoom r, int attempt)
        {
            r.Attempt = attempt;
            r.Down.Clear();
            UcPhase(r, "main", UndercityData.MainHubSeconds);
        }

        // UndercityStage.ReportWave: the first report of a wave sets its HUVs' health, as the
        // offline run does (SpawnWave: by level, more the fewer towers fell), to everyone; a wave
        // that spawned nothing is passed.
        JsonObject WaveUndercity(Session s, JsonObject m)
        {
            var r = UcRoomOf(s) ?? throw new Refused("You are not in the Undercity.");
            if ((r.Phase != "wave" && r.Phase != "boss") || Int(m, "wave") != r.Wave || r.Health != null) return null;
            var huvs = (m["huvs"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().ToList();
            if (huvs.Count == 0) { UcNextWave(r); return null; }
            double progress = 1 - Math.Clamp(r.Slots.Sum(x => x.Score.Hubs + x.Score.Jumps) / (double)Math.Max(1, r.HubsPlaced), 0, 1);
            r.Boss = huvs.Select(h => Bool(h, "boss")).ToArray();
            r.Health = huvs.Select(h => (Bool(h, "boss") ? 200 + 2.0 * Int(h, "level") : 30 + Int(h, "level") * 0.5) * (1 + 0.5 * progress)).ToArray();
            Push(UcMembers(r), new JsonObject { ["t"] = "party.uc.huvs", ["room"] = r.Id, ["wave"] = r.Wave, ["health"] = new JsonArray(r.Health.Select(h => (JsonNode)h).ToArray()) });
            return null;
        }

        /// <summary>
        /// The next wave: waves 1 to 4 share the HUV clock, cut by how long the last wave took;
        /// the boss gets its own clock, longer for each red tower the party jumped; past the boss
        /// the run is cleared.
        /// </summary>
        void UcNextWave(UcRoom r)
        {
            if (r.Wave == UndercityData.BossStage) { UcEnd(r, true); return; }
            r.Health = null;
            double took = (DateTime.UtcNow - r.WaveStarted).TotalSeconds;
            r.WaveStarted = DateTime.UtcNow;
            r.Wave++;
            if (r.Wave == 1) UcPhase(r, "wave", UndercityData.HuvWaveSeconds);
            else if (r.Wave < UndercityData.BossStage)
            {
                double cut = UndercityData.WaveTimeCut((float)took);
                UcPhase(r, "wave", Math.Max(1, UcClock(r) - cut), -cut);
            }
            else UcPhase(r, "boss", UndercityData.BossSeconds + UndercityData.BossSecondsPerJump * r.Slots.Sum(x => x.Score.Jumps));
        }

        // UndercityStage.Report / ReportHit: the server decides each touch and hit and tells every
        // member who did it, with the counts per slot and the clock.
        JsonObject EventUndercity(Session s, JsonObject m)
        {
            var r = UcRoomOf(s) ?? throw new Refused("You are not in the Undercity.");
            var me = UcSlotOf(r, s);
            string kind = Str(m, "kind");
            int slot = Int(m, "slot");
            var e = new JsonObject { ["t"] = "party.uc.event", ["room"] = r.Id, ["who"] = r.Slots.IndexOf(me), ["kind"] = kind, ["slot"] = slot };
            switch (kind)
            {
                case "hub": case "jump":
                    if (r.Phase != "hubs" || (r.Hubs.Count > 0 && !r.Hubs.Contains(slot)) || !r.Down.Add(slot)) throw new Refused("That hub is down.");
                    if (kind == "hub") me.Score.Hubs++; else me.Score.Jumps++;
                    break;
                case "barrier": case "ufo":
                    if (r.Phase != "main" || !r.Down.Add(slot)) throw new Refused("That is down.");
                    if (kind == "barrier") me.Score.Barriers++;
                    else
                    {
                        r.Deadline = r.Deadline.AddSeconds(UndercityData.UfoBonusSeconds);
                        r.Step++;
                        UcDeadline(r);
                    }
                    break;
                case "main":
                    if (r.Phase != "main") throw new Refused("The main hub is not up.");
                    me.Score.MainHub++;
                    r.MainHub = true;
                    break;
                case "hit":
                    if ((r.Phase != "wave" && r.Phase != "boss") || r.Health == null || slot < 0 || slot >= r.Health.Length || r.Health[slot] <= 0)
                        throw new Refused("That HUV is gone.");
                    me.Score.Hits++;
                    r.Health[slot] = Math.Max(0, r.Health[slot] - Num(m, "damage"));
                    bool killed = r.Health[slot] <= 0;
                    if (killed && r.Boss[slot]) me.Score.Boss++;
                    else if (killed) me.Score.Huvs++;
                    e["index"] = slot;
                    e["health"] = r.Health[slot];
                    e["killed"] = killed;
                    e["boss"] = r.Boss[slot];
                    break;
                default:
                    throw new Refused($"No such Undercity event: {kind}.");
            }
            e["counts"] = new JsonArray(r.Slots.Select(x => (JsonNode)x.Score.PartyUc).ToArray());
            if (UcClock(r) > 0) e["clock"] = UcClock(r);
            Push(UcMembers(r), e);
            if (kind == "main") UcCleared(r, "mainCleared");
            else if ((kind == "hub" || kind == "jump") && r.Hubs.Count > 0 && r.Hubs.IsSubsetOf(r.Down)) UcCleared(r, "hubsCleared");
            else if (kind == "hit" && r.Health.All(h => h <= 0)) UcNextWave(r);
            return null;
        }

        /// <summary>The hub field or the main hub cleared: a pause, then the main hub or the first wave.</summary>
        void UcCleared(UcRoom r, string phase)
        {
            UcPhase(r, phase);
            UcLater(r, UcClearedMs, () =>
            {
                if (phase == "hubsCleared") UcMain(r, 1);
                else { r.WaveStarted = DateTime.UtcNow; UcNextWave(r); }
            });
        }

        // UndercityStage.TickHuvShare: the leader's HUV positions to the others.
        JsonObject HuvPositions(Session s, JsonObject m)
        {
            var r = UcRoomOf(s);
            if (r != null) Push(UcMembers(r).Where(o => o != s), new JsonObject { ["t"] = "party.uc.huvpos", ["room"] = r.Id, ["wave"] = Int(m, "wave"), ["cars"] = m["cars"]?.DeepClone() });
            return null;
        }

        // ---------------------------------------------------------------- the pay

        /// <summary>
        /// The driver's pay into the stored sheet, as the offline run grants it (UndercityData.Reward
        /// less what would take the Mito below 0, the HUVs caught, and a cleared run's drop), and
        /// the driver's row of the result sheet.
        /// </summary>
        JsonObject UcPay(UcRoom r, UcSlot x, bool cleared)
        {
            var d = x.S.Account.Driver;
            var (exp, mito) = UndercityData.Reward(Int(d, "Level", 1), x.Score, cleared, r.Fee);
            mito = Math.Max(mito, -Mito(d));
            AddExp(d, exp);
            d["Mito"] = Mito(d) + mito;
            d["HuvCaught"] = Int(d, "HuvCaught") + x.Score.Huvs + x.Score.Boss;
            d["BossesCaught"] = Int(d, "BossesCaught") + x.Score.Boss;
            string drop = null;
            if (cleared)
            {
                drop = dice.NextDouble() < 0.35 ? "i_n_00003" : Crafting.ChaseDrops[dice.Next(Crafting.ChaseDrops.Length)];
                Give(d, "Items", "Id", drop, 1);
            }
            var s = x.Score;
            return x.Row = new JsonObject
            {
                ["name"] = x.Name, ["level"] = x.Level, ["exp"] = exp, ["mito"] = mito, ["item"] = drop,
                ["score"] = new JsonObject { ["hubs"] = s.Hubs, ["jumps"] = s.Jumps, ["barriers"] = s.Barriers, ["mainHub"] = s.MainHub, ["huvs"] = s.Huvs, ["boss"] = s.Boss, ["hits"] = s.Hits },
            };
        }

        /// <summary>A result sheet as UndercityStage.OnlineResultAndLeave reads it, with the driver's own sheet.</summary>
        static JsonObject UcResult(UcRoom r, UcSlot x, bool cleared, IEnumerable<UcSlot> rows, bool quit) => new JsonObject
        {
            ["t"] = "party.uc.result", ["room"] = r.Id, ["cleared"] = cleared, ["quit"] = quit, ["slot"] = r.Slots.IndexOf(x),
            ["seconds"] = Math.Round((DateTime.UtcNow - r.Started).TotalSeconds, 1), ["attempts"] = Math.Max(1, r.Attempt), ["mainHub"] = r.MainHub,
            ["rows"] = new JsonArray(rows.Select(o => (JsonNode)o.Row.DeepClone()).ToArray()),
            ["driver"] = x.S.Account.Driver.DeepClone(),
        };

        /// <summary>The run is over: the last phase, then everyone still there is paid and gets the sheet of all.</summary>
        void UcEnd(UcRoom r, bool cleared)
        {
            UcPhase(r, cleared ? "cleared" : "failed");
            ucRooms.Remove(r);
            var here = r.Slots.Where(x => !x.Gone).ToList();
            foreach (var x in here) UcPay(r, x, cleared);
            foreach (var x in here) Push(x.S, UcResult(r, x, cleared, r.Slots.Where(o => o.Row != null), false));
        }

        // UndercityStage.QuitOnline and UndercityParty.Start: the driver gives up, paid as a failed
        // run, with a sheet of their own row; the others hear of it. A sign-up still open ends.
        JsonObject LeaveUndercity(Session s, JsonObject m)
        {
            var r = UcRoomOf(s) ?? throw new Refused("You are not in the Undercity.");
            LeaveUndercity(s, r);
            return null;
        }

        /// <summary>Out of the Undercity (left or gone).</summary>
        void LeaveUndercity(Session s, UcRoom r = null)
        {
            r ??= UcRoomOf(s);
            if (r == null) return;
            if (r.Phase == "invite") { UcCancel(r); return; }
            var me = UcSlotOf(r, s);
            me.Gone = true;
            UcPay(r, me, false);
            Push(s, UcResult(r, me, false, new[] { me }, true));
            Push(UcMembers(r), new JsonObject { ["t"] = "party.uc.left", ["room"] = r.Id, ["name"] = me.Name });
            if (!UcMembers(r).Any()) ucRooms.Remove(r);
        }
    }
}
