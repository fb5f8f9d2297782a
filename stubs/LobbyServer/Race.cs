// Stand-in for the game's lobby server: the online race (race.*), written from the client's
// senders and readers: PvpLobby (the room list, host, join, quick join), PvpWaitRoom (the room
// snapshot FromServer reads, ready, settings, start, leave), PvpSpectate (watching), PvpChat,
// OnlineRace and OnlineRace.Begin's header comment (race.start, go, progress, gates, standings,
// finished, end time, results), PvpRewardPick (the reward pick) and PvpSocial (invites, the
// Pilot Data card). Registered in Handlers.cs.
// Rooms belong to the city channel they were hosted in, whose drivers see each other's cars.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace LobbyServer
{
    public sealed partial class Lobby
    {
        /// <summary>The countdown from race.start to race.go, and how long the others have once the first is over the line.</summary>
        const int StartMs = 10000, EndMs = 30000, PickMs = 60000;

        sealed class Room
        {
            public int Id, RaceNo;
            public Session Host;
            public string Channel, Title, Password;
            public bool Team, Spectate, NoGate;
            public int Max, Arena, MapFlags;
            public JsonNode Track;
            public string State = "lobby";
            public DateTime GoAt;
            public readonly List<Racer> Racers = new List<Racer>();
            public readonly List<Session> Observers = new List<Session>();
            public readonly HashSet<int> Closed = new HashSet<int>();   // grid slots the host closed
            // The reward pick of the last race: the cards, who may pick and who has.
            public JsonObject[] Cards;
            public readonly HashSet<Session> Pickers = new HashSet<Session>();
        }

        sealed class Racer
        {
            public Session S;
            public int Slot, Lap, Idx, N, Gates, Place;
            public bool Ready, Finished, Left;
            public double Time;
        }

        readonly List<Room> rooms = new List<Room>();
        int nextRoom = 1;
        readonly Random dice = new Random();

        /// <summary>Runs a step under the server's lock after a delay (race.go, the race's end, the pick's end).</summary>
        void Later(int ms, Action step) =>
            _ = Task.Delay(ms).ContinueWith(_ => { lock (gate) if (!Stopped) step(); });

        /// <summary>The room as PvpWaitRoom.FromServer reads it; the password itself is never sent.</summary>
        static JsonObject Snapshot(Room r) => new JsonObject
        {
            ["id"] = r.Id, ["host"] = r.Host.Id, ["state"] = r.State, ["title"] = r.Title, ["team"] = r.Team, ["max"] = r.Max,
            ["locked"] = r.Password.Length > 0, ["spectate"] = r.Spectate, ["noGate"] = r.NoGate, ["arena"] = r.Arena, ["mapFlags"] = r.MapFlags,
            ["observers"] = r.Observers.Count, ["observerNames"] = Names(r.Observers), ["track"] = r.Track?.DeepClone(),
            // FromServer's slot map: a racer's id, 0 empty, -1 closed or past the room's size.
            ["slots"] = new JsonArray(Enumerable.Range(0, 16).Select(i => (JsonNode)(r.Racers.FirstOrDefault(x => !x.Left && x.Slot == i)?.S.Id
                ?? (i < r.Max && !r.Closed.Contains(i) ? 0 : -1))).ToArray()),
            ["racers"] = new JsonArray(r.Racers.Where(x => !x.Left).Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.S.Id, ["name"] = DriverName(x.S), ["level"] = Int(x.S.Account.Driver, "Level", 1),
                ["ready"] = x.Ready || x.S == r.Host, ["slot"] = x.Slot,
            }).ToArray()),
        };

        static IEnumerable<Session> InRoom(Room r) => r.Racers.Where(x => !x.Left).Select(x => x.S).Concat(r.Observers);

        /// <summary>The room to everyone in it (race.room).</summary>
        static void RoomUpdate(Room r) => Push(InRoom(r), new JsonObject { ["t"] = "race.room", ["room"] = Snapshot(r) });

        JsonArray RoomList(string channel) => new JsonArray(rooms.Where(r => r.Channel == channel).Select(r => (JsonNode)Snapshot(r)).ToArray());

        /// <summary>The channel's room list to the drivers looking at the lobby (race.rooms).</summary>
        void RoomsUpdate(string channel) =>
            Push(InChannel(channel).Where(o => o.RaceLobby >= 0 && o.Room == null), new JsonObject { ["t"] = "race.rooms", ["rooms"] = RoomList(channel) });

        // race.list answers the lobby's arena tab; race.lobby says the lobby closed (-1).
        JsonObject RaceList(Session s, JsonObject m)
        {
            MyDriver(s);
            s.RaceLobby = Int(m, "arena", -1);
            return new JsonObject { ["rooms"] = RoomList(s.Channel) };
        }

        Room RoomOf(Session s) => s.Room ?? throw new Refused("You are not in a race room.");

        Racer RacerOf(Session s) => RoomOf(s).Racers.FirstOrDefault(x => x.S == s && !x.Left) ?? throw new Refused("You are watching this race.");

        /// <summary>Whether a grid slot of the room is open and nobody's.</summary>
        static bool Empty(Room r, int i) => i >= 0 && i < r.Max && !r.Closed.Contains(i) && !r.Racers.Any(x => !x.Left && x.Slot == i);

        /// <summary>The lowest free grid slot; a team room fills the smaller team (slot parity) first.</summary>
        static int FreeSlot(Room r)
        {
            int team = r.Team && r.Racers.Count(x => !x.Left && x.Slot % 2 == 0) > r.Racers.Count(x => !x.Left && x.Slot % 2 == 1) ? 1 : 0;
            var free = Enumerable.Range(0, r.Max).Where(i => Empty(r, i)).ToList();
            return free.Where(i => !r.Team || i % 2 == team).DefaultIfEmpty(free.Count > 0 ? free[0] : -1).First();
        }

        // PvpLobby.Create: wagers, mission battles and crew rooms are not run here.
        JsonObject Host(Session s, JsonObject m)
        {
            MyDriver(s);
            if (s.Channel == null) throw new Refused("Races are hosted in the city.");
            var room = m["room"] as JsonObject ?? new JsonObject();
            var track = m["track"] as JsonObject;
            if (string.IsNullOrEmpty(Str(track, "key"))) throw new Refused("Pick a track.");
            if (Int(room, "wager") > 0) throw new Refused("Wager rooms are not run on this server.");
            if (Int(room, "mission") > 0 || Bool(room, "crew")) throw new Refused("This kind of room is not run on this server.");
            LeaveRoom(s);
            var r = new Room
            {
                Id = nextRoom++, Host = s, Channel = s.Channel, Title = Str(room, "title") ?? "Race", Password = Str(room, "password") ?? "",
                Team = Bool(room, "team"), Spectate = Bool(room, "spectate"), NoGate = Bool(room, "noGate"),
                Max = Math.Clamp(Int(room, "max", 8), 2, 16), Arena = Int(room, "arena", 5), MapFlags = Int(room, "mapFlags", 0x20), Track = track.DeepClone(),
            };
            rooms.Add(r);
            r.Racers.Add(new Racer { S = s, Slot = 0 });
            s.Room = r;
            RoomUpdate(r);
            RoomsUpdate(r.Channel);
            return null;
        }

        /// <summary>A room of the asker's channel, refused with the words PvpLobby.ServerError knows.</summary>
        Room ListedRoom(Session s, int id) =>
            rooms.FirstOrDefault(r => r.Id == id && r.Channel == s.Channel) ?? throw new Refused("race not found");

        /// <summary>Into the room's grid; a watcher of the room takes a seat without its password.</summary>
        void Seat(Session s, Room r, string password)
        {
            if (r.State != "lobby") throw new Refused("race already started");
            if (FreeSlot(r) < 0) throw new Refused("race is full");
            if (!r.Observers.Contains(s) && r.Password.Length > 0 && password != r.Password) throw new Refused("wrong password");
            if (s.Room != r) LeaveRoom(s);
            r.Observers.Remove(s);
            r.Racers.Add(new Racer { S = s, Slot = FreeSlot(r) });
            s.Room = r;
            RoomUpdate(r);
            RoomsUpdate(r.Channel);
        }

        JsonObject Join(Session s, JsonObject m)
        {
            MyDriver(s);
            Seat(s, ListedRoom(s, Int(m, "id")), Str(m, "password") ?? "");
            return null;
        }

        JsonObject QuickJoin(Session s, JsonObject m)
        {
            MyDriver(s);
            var r = rooms.FirstOrDefault(o => o.Channel == s.Channel && o.State == "lobby" && o.Team == Bool(m, "team")
                && o.Arena == Int(m, "arena") && o.Password.Length == 0 && FreeSlot(o) >= 0) ?? throw new Refused("No room to join.");
            Seat(s, r, "");
            return null;
        }

        // From the lobby (id, password) a driver sits down to watch; from the room a driver who
        // isn't ready gives up the seat to watch. A race under way is shown to the new watcher.
        JsonObject Observe(Session s, JsonObject m)
        {
            MyDriver(s);
            Room r;
            if (m.ContainsKey("id"))
            {
                r = ListedRoom(s, Int(m, "id"));
                if (!r.Spectate && r.Password.Length > 0 && Str(m, "password") != r.Password) throw new Refused("wrong password");
                LeaveRoom(s);
            }
            else
            {
                var me = RacerOf(s);
                r = s.Room;
                if (s == r.Host || me.Ready) throw new Refused("The host and a ready driver can't switch to watching.");
                r.Racers.Remove(me);
            }
            r.Observers.Add(s);
            s.Room = r;
            RoomUpdate(r);
            RoomsUpdate(r.Channel);
            if (r.State == "racing")
            {
                Push(s, new JsonObject { ["t"] = "race.start", ["room"] = Snapshot(r), ["you"] = s.Id, ["spectator"] = true, ["startIn"] = 0 });
                if (r.GoAt != default) Push(s, new JsonObject { ["t"] = "race.go" });
            }
            return null;
        }

        JsonObject Ready(Session s, JsonObject m)
        {
            var me = RacerOf(s);
            if (s.Room.State != "lobby") throw new Refused("race already started");
            me.Ready = Bool(m, "ready");
            RoomUpdate(s.Room);
            return null;
        }

        // PvpChat.Send: in a room to the room, in the lobby to the lobby's drivers of the channel.
        JsonObject RaceChat(Session s, JsonObject m)
        {
            MyDriver(s);
            string text = Str(m, "text")?.Trim() ?? "";
            if (text.Length == 0) return null;
            var to = s.Room != null ? InRoom(s.Room)
                : s.RaceLobby >= 0 ? InChannel(s.Channel).Where(o => o.RaceLobby >= 0 && o.Room == null)
                : throw new Refused("Nobody hears you here.");
            Push(to, new JsonObject { ["t"] = "race.chat", ["from"] = DriverName(s), ["text"] = text });
            return null;
        }

        /// <summary>The room of a host, refused to anyone else.</summary>
        Room HostedRoom(Session s)
        {
            var r = RoomOf(s);
            if (r.Host != s) throw new Refused("Only the host can do that.");
            if (r.State != "lobby") throw new Refused("race already started");
            return r;
        }

        JsonObject Settings(Session s, JsonObject m)
        {
            var r = HostedRoom(s);
            r.MapFlags = Int(m, "mapFlags", r.MapFlags);
            if (m["track"] is JsonObject track && !string.IsNullOrEmpty(Str(track, "key"))) r.Track = track.DeepClone();
            RoomUpdate(r);
            RoomsUpdate(r.Channel);
            return null;
        }

        // PvpWaitRoom.Kick: the host sends a racer out; the racer's room closes (race.room null) and
        // says why (race.kicked, the reason PvpWaitRoom.OnKicked words).
        JsonObject KickRacer(Session s, JsonObject m)
        {
            var r = HostedRoom(s);
            var who = r.Racers.FirstOrDefault(x => x.S != s && x.S.Id == Int(m, "id"))?.S ?? throw new Refused("That driver is not in the room.");
            LeaveRoom(who);
            Push(who, new JsonObject { ["t"] = "race.room", ["room"] = null });
            Push(who, new JsonObject { ["t"] = "race.kicked", ["reason"] = "kicked by the host" });
            return null;
        }

        // PvpWaitRoom's seats: a racer who isn't ready moves to an empty one, the host closes an
        // empty one or opens a closed one. Computer drivers are not run here: no client reports
        // their race, so the server would have to drive them.
        JsonObject SlotOp(Session s, JsonObject m)
        {
            int slot = Int(m, "slot", -1);
            switch (Str(m, "op"))
            {
                case "move":
                    var me = RacerOf(s);
                    if (me.Ready) throw new Refused("A ready driver keeps the seat.");
                    if (!Empty(s.Room, slot)) throw new Refused("That seat is taken.");
                    me.Slot = slot;
                    break;
                case "close":
                    if (!Empty(HostedRoom(s), slot)) throw new Refused("That seat is taken.");
                    s.Room.Closed.Add(slot);
                    break;
                case "open":
                    HostedRoom(s).Closed.Remove(slot);
                    break;
                default:
                    throw new Refused("Computer drivers are not run on this server.");
            }
            RoomUpdate(s.Room);
            return null;
        }

        // PvpWaitRoom.TeamSelect: the first empty seat of that side (even slots team A, odd B).
        JsonObject TeamSeat(Session s, JsonObject m)
        {
            var me = RacerOf(s);
            int team = Int(m, "team");
            int slot = Enumerable.Range(0, s.Room.Max).Where(i => i % 2 == team && Empty(s.Room, i)).DefaultIfEmpty(-1).First();
            if (slot < 0) throw new Refused("That team is full.");
            me.Slot = slot;
            RoomUpdate(s.Room);
            return null;
        }

        /// <summary>
        /// Whom a racer may invite (PvpSocial.OpenInvite): friends online in the room's channel,
        /// where race.join finds rooms, and in no room, as PvpSocial.OnInvited ignores invites there.
        /// </summary>
        IEnumerable<Session> Invitees(Session s)
        {
            RacerOf(s);
            return s.Account.Friends.Where(f => f.Value == "F").Select(f => DriverAccount(f.Key)?.Session)
                .Where(o => o != null && o.Channel == s.Room.Channel && o.Room == null);
        }

        JsonObject InviteList(Session s, JsonObject m) => new JsonObject
        {
            ["players"] = new JsonArray(Invitees(s).Select(o => (JsonNode)new JsonObject
            {
                ["name"] = DriverName(o), ["level"] = Int(o.Account.Driver, "Level", 1), ["grade"] = Int(CurrentCar(o.Account.Driver), "Grade") + 1,
            }).ToArray()),
        };

        // PvpSocial.Invite: the invite reaches the friend (race.invite, which OnInvited answers with
        // race.join); a name off the invite list gets the code the client words ("No friend selected.").
        JsonObject InviteToRoom(Session s, JsonObject m)
        {
            string name = Str(m, "name")?.Trim();
            var to = Invitees(s).FirstOrDefault(o => string.Equals(DriverName(o), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new Refused($"{name} can't be invited.", new JsonObject { ["code"] = 10467 });
            Push(to, new JsonObject { ["t"] = "race.invite", ["from"] = DriverName(s), ["id"] = s.Room.Id });
            return null;
        }

        // PvpSocial.Find: the Pilot Data card of a driver online, with the room they are in (its
        // Accepting joins it); anyone else gets the code the client words ("That driver can't be found.").
        JsonObject FindDriver(Session s, JsonObject m)
        {
            MyDriver(s);
            string name = Str(m, "name")?.Trim();
            var o = DriverAccount(name)?.Session ?? throw new Refused($"{name} is not online.", new JsonObject { ["code"] = 10219 });
            var d = o.Account.Driver;
            var card = new JsonObject
            {
                ["name"] = DriverName(o), ["level"] = Int(d, "Level", 1), ["exp"] = Num(d, "Exp"),
                ["races"] = Int(d, "PvpRaces"), ["wins"] = Int(d, "PvpWins"), ["location"] = Location(o),
            };
            if (o.Room != null) card["room"] = new JsonObject { ["id"] = o.Room.Id, ["title"] = o.Room.Title };
            return card;
        }

        // The host starts once every other driver is ready: each racer gets race.start with its
        // id and grid slot, the watchers theirs as spectators, and all of them race.go after the countdown.
        JsonObject StartRace(Session s, JsonObject m)
        {
            var r = HostedRoom(s);
            if (r.Racers.Count < 2) throw new Refused("A race needs two drivers.");
            if (r.Racers.Any(x => x.S != s && !x.Ready)) throw new Refused("Not every driver is ready.");
            r.State = "racing";
            int race = ++r.RaceNo;
            r.GoAt = default;
            r.Cards = null;
            r.Pickers.Clear();
            foreach (var x in r.Racers) { x.Lap = x.Idx = x.Gates = x.Place = 0; x.Finished = false; x.Time = 0; }
            var room = Snapshot(r);
            foreach (var x in r.Racers)
                Push(x.S, new JsonObject { ["t"] = "race.start", ["room"] = room.DeepClone(), ["you"] = x.S.Id, ["slot"] = x.Slot, ["startIn"] = StartMs, ["round"] = 0 });
            foreach (var o in r.Observers)
                Push(o, new JsonObject { ["t"] = "race.start", ["room"] = room.DeepClone(), ["you"] = o.Id, ["spectator"] = true, ["startIn"] = StartMs, ["round"] = 0 });
            RoomsUpdate(r.Channel);
            Later(StartMs, () =>
            {
                if (r.State != "racing" || r.RaceNo != race) return;
                r.GoAt = DateTime.UtcNow;
                Push(InRoom(r), new JsonObject { ["t"] = "race.go" });
            });
            return null;
        }

        /// <summary>The racers still on the road, in running order (finished first by place).</summary>
        static List<Racer> Order(Room r) => r.Racers.Where(x => !x.Left)
            .OrderByDescending(x => x.Finished).ThenBy(x => x.Finished ? x.Place : 0)
            .ThenByDescending(x => x.Lap * Math.Max(1, x.N) + x.Idx).ThenByDescending(x => x.Gates).ToList();

        static void Standings(Room r) => Push(InRoom(r), new JsonObject
        {
            ["t"] = "race.standings",
            ["racers"] = new JsonArray(r.Racers.Where(x => !x.Left).Select(x => (JsonNode)new JsonObject
            {
                ["id"] = x.S.Id, ["name"] = DriverName(x.S), ["lap"] = x.Lap, ["idx"] = x.Idx, ["finished"] = x.Finished,
                ["team"] = r.Team ? x.Slot % 2 : 0, ["time"] = x.Time,
            }).ToArray()),
        });

        /// <summary>A racer of a race under way.</summary>
        Racer Driving(Session s)
        {
            var me = RacerOf(s);
            if (s.Room.State != "racing") throw new Refused("The race is over.");
            return me;
        }

        // OnlineRace.Drive: lap, index on the racing line and its length, and the finish.
        JsonObject Progress(Session s, JsonObject m)
        {
            var me = Driving(s);
            me.Lap = Int(m, "lap");
            me.Idx = Int(m, "idx");
            me.N = Int(m, "n", me.N);
            if (Bool(m, "finished") && !me.Finished) Finish(s.Room, me);
            Standings(s.Room);
            return null;
        }

        // A gate passed: what the gate gives is drawn by the racer's place, with the tables of the
        // offline draw (PvpGateEffects.Draw: the front of the field gets less), and the room is told.
        JsonObject Gate(Session s, JsonObject m)
        {
            var me = Driving(s);
            me.Gates = Int(m, "n");
            var order = Order(s.Room);
            float w = order.Count > 1 ? (float)order.IndexOf(me) / (order.Count - 1) : 0f;
            double d = dice.NextDouble();
            int type = w < 0.34f ? (d < 0.6 ? 0 : d < 0.85 ? 1 : 3)
                : w <= 0.66f ? (d < 0.3 ? 0 : d < 0.6 ? 1 : d < 0.8 ? 2 : 3)
                : (d < 0.1 ? 0 : d < 0.3 ? 1 : d < 0.6 ? 2 : d < 0.8 ? 6 : 5);
            if (s.Room.Team && type == 1) type = 7;
            Push(InRoom(s.Room), new JsonObject { ["t"] = "race.gateEffect", ["name"] = DriverName(s), ["type"] = type });
            return null;
        }

        /// <summary>Over the line: its place to the room; the first one starts the others' clock.</summary>
        void Finish(Room r, Racer me)
        {
            me.Finished = true;
            me.Time = r.GoAt == default ? 0 : Math.Round((DateTime.UtcNow - r.GoAt).TotalSeconds, 2);
            me.Place = r.Racers.Count(x => x.Finished);
            Push(InRoom(r), new JsonObject { ["t"] = "race.finished", ["id"] = me.S.Id, ["name"] = DriverName(me.S), ["place"] = me.Place });
            int race = r.RaceNo;
            if (me.Place == 1)
            {
                Push(InRoom(r), new JsonObject { ["t"] = "race.endTime", ["in"] = EndMs });
                Later(EndMs, () => { if (r.RaceNo == race) EndRace(r); });
            }
            if (r.Racers.All(x => x.Finished || x.Left)) EndRace(r);
        }

        /// <summary>
        /// The results: places (the ones still driving are DNF), each racer's pay by place, paid
        /// as last when not over the line, into the driver sheets; then the reward pick, and the
        /// room waits again for the next race.
        /// </summary>
        void EndRace(Room r)
        {
            if (r.State != "racing") return;
            var order = Order(r);
            var results = new JsonArray();
            foreach (var x in order)
            {
                var d = x.S.Account.Driver;
                int paid = x.Finished ? x.Place : order.Count, level = Int(d, "Level", 1);
                // The scale the offline room race pays by place (Pvp.Reward, without the arena's multiplier).
                long exp = paid == 1 ? 3000 + 300L * level : paid == 2 ? 1200 : 300;
                long mito = paid == 1 ? 400 + 50L * level : paid == 2 ? 200 + 25L * level : 60;
                int ups = AddExp(d, exp);
                d["Mito"] = Mito(d) + mito;
                d["PvpRaces"] = Int(d, "PvpRaces") + 1;
                if (x.Finished && x.Place == 1) d["PvpWins"] = Int(d, "PvpWins") + 1;
                results.Add(new JsonObject
                {
                    ["name"] = DriverName(x.S), ["level"] = Int(d, "Level", 1), ["place"] = x.Finished ? x.Place : 0, ["dnf"] = !x.Finished,
                    ["time"] = x.Time, ["team"] = r.Team ? x.Slot % 2 : 0,
                    ["reward"] = new JsonObject { ["exp"] = exp, ["mito"] = mito, ["levelUps"] = ups },
                });
            }
            var msg = new JsonObject { ["t"] = "race.results", ["id"] = r.RaceNo, ["track"] = r.Track?.DeepClone(), ["arena"] = r.Arena, ["results"] = results, ["pick"] = new JsonObject() };
            if (r.Team)
            {
                // OnlineRace.TeamPoints' count: the k-th over the line scores n - k for its team.
                int a = 0, b = 0, n = order.Count, k = 0;
                foreach (var x in order.Where(x => x.Finished)) { if (x.Slot % 2 == 0) a += n - k++; else b += n - k++; }
                msg["teamPoints"] = new JsonObject { ["a"] = a, ["b"] = b };
                msg["winner"] = a > b ? 0 : b > a ? 1 : 2;
            }
            Push(InRoom(r), msg);
            foreach (var x in order) PushDriver(x.S.Account);

            r.Cards = Deal();
            foreach (var x in order) r.Pickers.Add(x.S);
            int race = r.RaceNo;
            Later(PickMs, () => { if (r.RaceNo == race) RevealCards(r); });

            r.State = "lobby";
            r.GoAt = default;
            r.Racers.RemoveAll(x => x.Left);
            foreach (var x in r.Racers) x.Ready = false;
            RoomUpdate(r);
            RoomsUpdate(r.Channel);
        }

        /// <summary>Exp into the sheet, a level each time it reaches PlayerProfile.ExpToNext (1000 x level²); the levels gained.</summary>
        static int AddExp(JsonObject d, long exp)
        {
            long have = (long)Num(d, "Exp") + exp;
            int level = Int(d, "Level", 1), ups = 0;
            while (have >= 1000L * level * level) { have -= 1000L * level * level; level++; ups++; }
            d["Exp"] = have;
            d["Level"] = level;
            return ups;
        }

        /// <summary>The sixteen cards of the reward pick (PvpRewardPick.Card types: 3 Mito, 5 Exp, 1 an item), each drawn by weight.</summary>
        JsonObject[] Deal()
        {
            var table = new (int type, int amount, string item, int weight)[]
            {
                (3, 300, null, 30), (5, 200, null, 20), (1, 1, "gacha_observe", 15), (1, 2, "i_n_00005", 15), (1, 5, "i_n_00004", 10), (1, 1, "ch_ghostpass", 10),
            };
            return Enumerable.Range(0, 16).Select(slot =>
            {
                int roll = dice.Next(table.Sum(c => c.weight));
                var card = table.First(c => (roll -= c.weight) < 0);
                var o = new JsonObject { ["slot"] = slot, ["type"] = card.type, ["amount"] = card.amount };
                if (card.item != null) o["item"] = card.item;
                return o;
            }).ToArray();
        }

        // PvpRewardPick.Pick: one card a racer of the last race; the card goes into the sheet and
        // its picking to the room (race.picked). Once all have picked, every card is shown.
        JsonObject Pick(Session s, JsonObject m)
        {
            var r = RoomOf(s);
            if (r.Cards == null || !r.Pickers.Contains(s)) throw new Refused("There is no card to pick.");
            int slot = Int(m, "slot", -1);
            if (slot < 0 || slot >= r.Cards.Length || r.Cards[slot]["name"] != null) throw new Refused("That card is taken.");
            var card = r.Cards[slot];
            card["name"] = DriverName(s);
            r.Pickers.Remove(s);
            var d = s.Account.Driver;
            int amount = Int(card, "amount");
            switch (Int(card, "type"))
            {
                case 3: d["Mito"] = Mito(d) + amount; break;
                case 5: AddExp(d, amount); break;
                default:
                    if (!(d["Items"] is JsonArray items)) d["Items"] = items = new JsonArray();
                    var have = items.OfType<JsonObject>().FirstOrDefault(e => Str(e, "Id") == Str(card, "item"));
                    if (have == null) items.Add(have = new JsonObject { ["Id"] = Str(card, "item"), ["Count"] = 0 });
                    have["Count"] = Int(have, "Count") + amount;
                    break;
            }
            PushDriver(s.Account);
            Push(InRoom(r).Where(o => o != s), new JsonObject { ["t"] = "race.picked", ["picks"] = new JsonArray(card.DeepClone()) });
            if (r.Pickers.Count == 0) RevealCards(r);
            return new JsonObject { ["card"] = card.DeepClone() };
        }

        /// <summary>The cards nobody took, shown to the room; the pick is over.</summary>
        static void RevealCards(Room r)
        {
            if (r.Cards == null) return;
            var rest = r.Cards.Where(c => c["name"] == null).Select(c => { var o = c.DeepClone().AsObject(); o["name"] = ""; return (JsonNode)o; }).ToArray();
            Push(InRoom(r), new JsonObject { ["t"] = "race.picked", ["picks"] = new JsonArray(rest) });
            r.Cards = null;
            r.Pickers.Clear();
        }

        JsonObject LeaveRace(Session s, JsonObject m)
        {
            LeaveRoom(s);
            return null;
        }

        /// <summary>Out of the room (left, logged out or gone): a racer under way retires; the host
        /// passes to the next driver; an empty room closes.</summary>
        void LeaveRoom(Session s)
        {
            var r = s.Room;
            if (r == null) return;
            s.Room = null;
            r.Observers.Remove(s);
            r.Pickers.Remove(s);
            var me = r.Racers.FirstOrDefault(x => x.S == s && !x.Left);
            if (me != null)
            {
                if (r.State == "racing") me.Left = true;
                else r.Racers.Remove(me);
            }
            var left = r.Racers.Where(x => !x.Left).ToList();
            if (left.Count == 0)
            {
                rooms.Remove(r);
                Push(r.Observers, new JsonObject { ["t"] = "race.room", ["room"] = null });
                foreach (var o in r.Observers) o.Room = null;
            }
            else
            {
                if (r.Host == s) r.Host = left[0].S;
                RoomUpdate(r);
                if (r.State == "racing" && left.All(x => x.Finished)) EndRace(r);
            }
            RoomsUpdate(r.Channel);
        }
    }
}
