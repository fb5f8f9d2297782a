// Stand-in for the game's lobby server: the message handlers, each written from the client code
// that sends the message and the code that reads its reply or push (named on each group). A
// handler returns the reply's fields (null for a message that gets no reply) or throws Refused
// with the error the client shows. Types not registered here get the error that names them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace LobbyServer
{
    public sealed partial class Lobby
    {
        void Register()
        {
            // OnlineSession: the session.
            handlers["register"] = (s, m) => Login(s, m, true);
            handlers["login"] = (s, m) => Login(s, m, false);
            handlers["driver.create"] = CreateDriver;
            handlers["profile.update"] = UpdateProfile;
            handlers["enter"] = Enter;
            handlers["state"] = State;
            handlers["ping"] = (s, m) => { Push(s, new JsonObject { ["t"] = "pong", ["at"] = m["at"]?.DeepClone() }); return null; };
            handlers["online"] = Online;
            // DriverInfoScreen, LicencePages: another driver's card.
            handlers["driver.info"] = DriverInfo;
            // OnlineSession.SubmitChat, SocialChat, PrivateChannel: chat.
            handlers["chat"] = Chat;
            handlers["pchan.join"] = JoinPrivate;
            handlers["pchan.say"] = SayPrivate;
            handlers["pchan.kick"] = (s, m) => KickOrAuthPrivate(s, m, true);
            handlers["pchan.auth"] = (s, m) => KickOrAuthPrivate(s, m, false);
            handlers["pchan.who"] = (s, m) => new JsonObject { ["channel"] = MyPrivate(s).Name, ["names"] = Names(MyPrivate(s).Members) };
            handlers["pchan.leave"] = (s, m) => { MyPrivate(s); LeavePrivate(s); return null; };
            // PartyWindow, OnlineSession: the party.
            handlers["party.invite"] = Invite;
            handlers["party.accept"] = Accept;
            handlers["party.decline"] = Decline;
            handlers["party.request"] = RequestJoin;
            handlers["party.answer"] = Answer;
            handlers["party.leave"] = (s, m) => { LeaveParty(s, false); return null; };
            handlers["party.kick"] = KickFromParty;
            handlers["party.combo"] = PartyCombo;
            // OriginalMenus.GameTab, SetDenyParty: asked without refuseParty, set with it.
            handlers["social.options"] = (s, m) => { if (m.ContainsKey("refuseParty")) Me(s).RefuseParty = Bool(m, "refuseParty"); return new JsonObject { ["refuseParty"] = Me(s).RefuseParty }; };
            // ServerSwitches, Recommend: feature switches and the referral.
            handlers["features"] = (s, m) => new JsonObject { ["features"] = new JsonObject(features.Select(f => KeyValuePair.Create(f.Key, (JsonNode)f.Value))) };
            handlers["recommend.state"] = (s, m) => new JsonObject { ["ask"] = !Bool(MyDriver(s), "RecommendDone") };
            handlers["recommend.send"] = Recommend;
            // Friends, Mail (Social.cs): the friend list and the notes.
            handlers["friend.list"] = FriendList;
            handlers["friend.add"] = AddFriend;
            handlers["friend.answer"] = AnswerFriend;
            handlers["friend.remove"] = RemoveFriend;
            handlers["friend.block"] = BlockFriend;
            handlers["friend.unblock"] = UnblockFriend;
            handlers["friend.locate"] = LocateFriend;
            handlers["note.list"] = NoteList;
            handlers["note.send"] = SendNote;
            handlers["note.read"] = ReadNote;
            handlers["note.save"] = SaveNotes;
            handlers["note.delete"] = DeleteNotes;
            handlers["note.take"] = TakeNote;
            // TradeWindow (Social.cs): the player trade.
            handlers["trade.request"] = RequestTrade;
            handlers["trade.accept"] = AcceptTrade;
            handlers["trade.decline"] = DeclineTrade;
            handlers["trade.offer"] = OfferTrade;
            handlers["trade.lock"] = LockTrade;
            handlers["trade.confirm"] = ConfirmTrade;
            handlers["trade.cancel"] = CancelTrade;
            // AutoFinder (Social.cs): the answer to the console's quiz.
            handlers["autofinder.answer"] = AnswerQuiz;
            // PvpLobby, PvpWaitRoom, PvpSpectate, PvpChat, OnlineRace, PvpRewardPick, PvpSocial (Race.cs): the online race.
            handlers["race.rm"] = (s, m) => new JsonObject { ["open"] = false };
            handlers["race.list"] = RaceList;
            handlers["race.lobby"] = (s, m) => { RaceList(s, m); return null; };
            handlers["race.host"] = Host;
            handlers["race.join"] = Join;
            handlers["race.quick"] = QuickJoin;
            handlers["race.observe"] = Observe;
            handlers["race.ready"] = Ready;
            handlers["race.chat"] = RaceChat;
            handlers["race.settings"] = Settings;
            handlers["race.kick"] = KickRacer;
            handlers["race.slot"] = SlotOp;
            handlers["race.team"] = TeamSeat;
            handlers["race.invitees"] = InviteList;
            handlers["race.invite"] = InviteToRoom;
            handlers["race.find"] = FindDriver;
            handlers["race.startRace"] = StartRace;
            handlers["race.progress"] = Progress;
            handlers["race.gate"] = Gate;
            handlers["race.pick"] = Pick;
            handlers["race.leave"] = LeaveRace;
            // Gifts, ShopHistory, PersonalShop, HarvestScreens' valentine gift, CustomMarks, the
            // driving lesson's reward (Sheets.cs): sheets changed by the install's tables.
            handlers["gift.send"] = SendGift;
            handlers["shop.history"] = ShopHistory;
            handlers["gift.list"] = GiftList;
            handlers["gift.accept"] = AcceptGift;
            handlers["pshop.list"] = PersonalShop;
            handlers["shop.buyPeriod"] = BuyPeriod;
            handlers["valen.check"] = CheckValenName;
            handlers["valen.gift"] = SendValenGift;
            handlers["mark.set"] = SetMark;
            handlers["mark.get"] = GetMark;
            handlers["mark.clear"] = ClearMark;
            handlers["reward"] = Reward;
            // ChaseMission, MissionNet, PatrolMission (Missions.cs): the party's HUV chase and patrol.
            handlers["chase.party.start"] = StartPartyChase;
            handlers["chase.party.hit"] = HitPartyChase;
            handlers["chase.party.huv"] = ShareChase;
            handlers["chase.party.quit"] = (s, m) => { MyChase(s); LeaveChase(s); return null; };
            handlers["patrol.party.start"] = StartPartyPatrol;
            handlers["patrol.party.post"] = PartyPatrolPost;
            handlers["patrol.party.quit"] = (s, m) => { MyPatrol(s); LeavePatrol(s); return null; };
            // UndercityParty, UndercityStage (Undercity.cs): the Undercity party run.
            handlers["uc.request"] = RequestUndercity;
            handlers["uc.answer"] = AnswerUndercity;
            handlers["uc.phase"] = PhaseUndercity;
            handlers["uc.wave"] = WaveUndercity;
            handlers["uc.event"] = EventUndercity;
            handlers["uc.huvpos"] = HuvPositions;
            handlers["uc.leave"] = LeaveUndercity;
        }

        /// <summary>The features this server runs (ServerSwitches reads each by name; console: feature).</summary>
        readonly Dictionary<string, bool> features = new Dictionary<string, bool>
        {
            ["privateChat"] = true, ["recommend"] = true, ["rentals"] = true, ["instant"] = true,
            ["personalShop"] = true, ["eventDelivery"] = false,
        };

        // ---------------------------------------------------------------- the account and driver

        Account Me(Session s) => s.Account ?? throw new Refused("Log in first.");

        JsonObject MyDriver(Session s) => Me(s).Driver ?? throw new Refused("Create a driver first.");

        static string DriverName(Session s) => Str(s.Account?.Driver, "Name");

        /// <summary>The session of the driver (or account) of that name, or null.</summary>
        Session Named(string name) =>
            sessions.FirstOrDefault(s => string.Equals(DriverName(s), name, StringComparison.OrdinalIgnoreCase))
            ?? sessions.FirstOrDefault(s => string.Equals(s.Account?.User, name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Another driver's session by name, or the refusal the client shows.</summary>
        Session OnlineDriver(Session s, string name)
        {
            var other = sessions.FirstOrDefault(o => o.Account?.Driver != null && string.Equals(DriverName(o), name?.Trim(), StringComparison.OrdinalIgnoreCase));
            if (other == null) throw new Refused($"{name} is not online.");
            if (other == s) throw new Refused("That is you.");
            return other;
        }

        // OnlineSession.ConnectAndLogin: the reply carries the account's name and its driver (GameFlow
        // offers to register when the error holds "wrong username").
        JsonObject Login(Session s, JsonObject m, bool register)
        {
            string user = Str(m, "user")?.Trim() ?? "", pass = Str(m, "pass") ?? "";
            if (user.Length == 0) throw new Refused("Enter an account name.");
            if (register)
            {
                if (accounts.ContainsKey(user)) throw new Refused($"The account name {user} is taken.");
                accounts[user] = new Account { User = user, Pass = pass };
            }
            else if (!accounts.TryGetValue(user, out var known) || known.Pass != pass)
                throw new Refused("wrong username or password");
            var a = accounts[user];
            if (a.Session != null && a.Session != s) Kick(a.Session, "logged in from another place");
            if (s.Account != null && s.Account != a) Drop(s);
            if (!sessions.Contains(s)) sessions.Add(s);
            s.Account = a;
            a.Session = s;
            FriendOnline(a, true);
            var reply = new JsonObject { ["user"] = a.User };
            if (a.Driver != null) reply["driver"] = a.Driver.DeepClone();
            return reply;
        }

        // OnlineSession.CreateDriver: the driver sheet is what OnlineSession.ApplyDriver reads into
        // the profile; fields it leaves out keep the profile's own starting values.
        JsonObject CreateDriver(Session s, JsonObject m)
        {
            var a = Me(s);
            if (a.Driver != null) throw new Refused("This account already has a driver.");
            string name = Str(m, "name")?.Trim() ?? "";
            if (name.Length == 0) throw new Refused("Enter a driver name.");
            if (accounts.Values.Any(o => string.Equals(Str(o.Driver, "Name"), name, StringComparison.OrdinalIgnoreCase)))
                throw new Refused($"The driver name {name} is taken.");
            a.Driver = new JsonObject
            {
                ["Name"] = name, ["Avatar"] = Int(m, "avatar", 1), ["Created"] = DateTime.Now.ToString("yyyy.MM.dd"),
                ["Apprentice"] = true, ["CurrentCar"] = 0,
                ["Cars"] = new JsonArray(new JsonObject { ["VehicleIndex"] = Int(m, "car"), ["Color"] = Int(m, "color") }),
            };
            return new JsonObject { ["driver"] = a.Driver.DeepClone() };
        }

        // OnlineSession.PushProfileUpdate: the part of the profile the client hands back, kept for
        // the next login; PaintItem belongs to the car in slot PaintSlotApply. A changed car or
        // paint is shown to the channel (player.look).
        JsonObject UpdateProfile(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            if (!(m["update"] is JsonObject update)) throw new Refused("Nothing to update.");
            string look = Info(s).ToJsonString();
            foreach (var (key, value) in update)
                if (key != "PaintSlotApply" && key != "PaintItem") d[key] = value?.DeepClone();
            int slot = Int(update, "PaintSlotApply", -1);
            if (update.ContainsKey("PaintItem") && d["Cars"] is JsonArray cars && slot >= 0 && slot < cars.Count && cars[slot] is JsonObject car)
                car["PaintItem"] = Int(update, "PaintItem", -1);
            if (s.Channel != null && Info(s).ToJsonString() != look)
                Push(Others(s), new JsonObject { ["t"] = "player.look", ["player"] = Info(s) });
            return null;
        }

        /// <summary>The driver as the channel sees it (RemotePlayers.Add): id, name, level, the current car's look and the last state.</summary>
        JsonObject Info(Session s)
        {
            var d = s.Account.Driver;
            var cars = d["Cars"] as JsonArray;
            int current = Int(d, "CurrentCar");
            var car = cars != null && cars.Count > 0 ? cars[Math.Clamp(current, 0, cars.Count - 1)] as JsonObject : null;
            var parts = new JsonObject();
            foreach (var part in new[] { "Aero", "Hood", "Wing", "Wheels", "Booster", "Neon", "Plate", "Duct", "Roof", "Tint", "Decal" })
                parts[part.ToLowerInvariant()] = Int(car, part, -1);
            return new JsonObject
            {
                ["id"] = s.Id, ["name"] = DriverName(s), ["level"] = Int(d, "Level", 1),
                ["car"] = Int(car, "VehicleIndex"), ["color"] = Int(car, "Color"), ["paint"] = Int(car, "PaintItem", -1),
                ["parts"] = parts, ["state"] = s.State?.DeepClone(),
            };
        }

        // DriverInfoScreen.FromServer: another driver's card.
        JsonObject DriverInfo(Session s, JsonObject m)
        {
            MyDriver(s);
            string name = Str(m, "name")?.Trim() ?? "";
            var a = accounts.Values.FirstOrDefault(o => string.Equals(Str(o.Driver, "Name"), name, StringComparison.OrdinalIgnoreCase));
            if (a == null) throw new Refused($"{name} does not exist.");
            var d = a.Driver;
            var cars = d["Cars"] as JsonArray;
            var car = cars != null && cars.Count > 0 ? cars[Math.Clamp(Int(d, "CurrentCar"), 0, cars.Count - 1)] as JsonObject : null;
            var card = new JsonObject
            {
                ["name"] = Str(d, "Name"), ["avatar"] = Int(d, "Avatar", 1), ["level"] = Int(d, "Level", 1), ["exp"] = Num(d, "Exp"),
                ["races"] = Int(d, "PvpRaces"), ["wins"] = Int(d, "PvpWins"), ["km"] = Num(d, "DistanceKm"),
                ["roo"] = Int(d, "Faction") == 1, ["online"] = a.Session != null,
                ["car"] = new JsonObject { ["vehicle"] = Int(car, "VehicleIndex", -1), ["grade"] = Int(car, "Grade") },
            };
            if (Int(d, "MountedLicence", -1) >= 0) card["licence"] = Int(d, "MountedLicence", -1);
            return card;
        }

        // OnlineSession /online, BasicBarSocial's online tab.
        JsonObject Online(Session s, JsonObject m)
        {
            Me(s);
            return new JsonObject
            {
                ["players"] = new JsonArray(sessions.Where(o => o.Account?.Driver != null).Select(o => (JsonNode)new JsonObject
                    { ["name"] = DriverName(o), ["level"] = Int(o.Account.Driver, "Level", 1), ["channel"] = o.Channel ?? "-" }).ToArray()),
            };
        }

        // ---------------------------------------------------------------- the city channel

        IEnumerable<Session> InChannel(string channel) => sessions.Where(o => channel != null && o.Channel == channel);

        IEnumerable<Session> Others(Session s) => InChannel(s.Channel).Where(o => o != s);

        // OnlineSession.EnterCity: the reply grants the channel; channel.joined lists who is there, and
        // they are told of the newcomer.
        JsonObject Enter(Session s, JsonObject m)
        {
            MyDriver(s);
            string city = Str(m, "city")?.Trim() ?? "";
            if (city.Length == 0) throw new Refused("Which city?");
            LeaveChannel(s);
            int n = 1;
            while (InChannel($"{city}-{n}").Count() >= Capacity) n++;
            s.Channel = $"{city}-{n}";
            Push(s, new JsonObject
            {
                ["t"] = "channel.joined", ["channel"] = s.Channel,
                ["players"] = new JsonArray(Others(s).Select(o => (JsonNode)Info(o)).ToArray()),
            });
            Push(Others(s), new JsonObject { ["t"] = "player.joined", ["player"] = Info(s) });
            return new JsonObject { ["channel"] = s.Channel };
        }

        void LeaveChannel(Session s)
        {
            if (s.Channel == null) return;
            var others = Others(s).ToList();
            s.Channel = null;
            s.State = null;
            Push(others, new JsonObject { ["t"] = "player.left", ["id"] = s.Id });
        }

        // OnlineSession.Update sends the car's state; RemotePlayers.ApplySnapshot reads the rows of
        // "s": [id, [x,y,z], yaw, [vx,vy,vz], km/h, boost].
        JsonObject State(Session s, JsonObject m)
        {
            if (s.Channel == null || s.Account?.Driver == null) return null;
            s.State = new JsonObject { ["p"] = m["p"]?.DeepClone(), ["r"] = m["r"]?.DeepClone(), ["v"] = m["v"]?.DeepClone(), ["s"] = m["s"]?.DeepClone(), ["b"] = Bool(m, "b") };
            var row = new JsonArray(s.Id, m["p"]?.DeepClone(), m["r"]?.DeepClone(), m["v"]?.DeepClone(), m["s"]?.DeepClone(), Bool(m, "b") ? 1 : 0);
            Push(Others(s), new JsonObject { ["t"] = "s", ["u"] = new JsonArray(row) });
            return null;
        }

        // ---------------------------------------------------------------- chat

        static JsonObject ChatLine(string scope, string from, string text) =>
            new JsonObject { ["t"] = "chat", ["scope"] = scope, ["from"] = from, ["text"] = text };

        static void SystemLine(Session s, string text) => Push(s, ChatLine("system", "", text));

        // OnlineSession.OnMessage "chat" and ChatBox.Add: a whisper's echo names whom it went to.
        JsonObject Chat(Session s, JsonObject m)
        {
            MyDriver(s);
            string me = DriverName(s), text = Str(m, "text")?.Trim() ?? "";
            if (text.Length == 0) return null;
            switch (Str(m, "scope"))
            {
                case "whisper":
                    Session to;
                    try { to = OnlineDriver(s, Str(m, "to")); }
                    catch (Refused e) { SystemLine(s, e.Message); return null; }
                    // A driver who blocked the whisperer hears nothing of it.
                    if (StatusOf(to.Account, s.Account) != "B") Push(to, ChatLine("whisper", me, text));
                    var echo = ChatLine("whisper", me, text);
                    echo["to"] = DriverName(to);
                    Push(s, echo);
                    break;
                case "party":
                    if (s.Party == null) SystemLine(s, "You are not in a party.");
                    else Push(s.Party.Members, ChatLine("party", me, text));
                    break;
                case "channel":
                    if (s.Channel == null) SystemLine(s, "Channel chat is heard in the city.");
                    else Push(InChannel(s.Channel), ChatLine("channel", me, text));
                    break;
                default:
                    SystemLine(s, $"Nobody here hears {Str(m, "scope")} chat.");
                    break;
            }
            return null;
        }

        // PrivateChannel: the channel's notices are "pchan" pushes (kind joined, left, kicked, admin);
        // what is said there comes as chat of the private scope.
        sealed class PrivateChannel
        {
            public string Name;
            public readonly List<Session> Members = new List<Session>();
            public Session Admin;
        }

        readonly List<PrivateChannel> privateChannels = new List<PrivateChannel>();

        PrivateChannel MyPrivate(Session s) => s.PChan ?? throw new Refused("You are not in a chat channel.");

        static JsonArray Names(IEnumerable<Session> members) => new JsonArray(members.Select(o => (JsonNode)DriverName(o)).ToArray());

        static void PrivateNotice(PrivateChannel c, string kind, Session who) =>
            Push(c.Members, new JsonObject { ["t"] = "pchan", ["kind"] = kind, ["channel"] = c.Name, ["name"] = DriverName(who) });

        JsonObject JoinPrivate(Session s, JsonObject m)
        {
            MyDriver(s);
            string name = Str(m, "name")?.Trim() ?? "";
            if (name.Length == 0) throw new Refused("Name the chat channel.");
            if (s.PChan != null) throw new Refused($"You are already in the chat channel {s.PChan.Name}.");
            var c = privateChannels.FirstOrDefault(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
            if (c == null) privateChannels.Add(c = new PrivateChannel { Name = name });
            c.Members.Add(s);
            c.Admin ??= s;
            s.PChan = c;
            PrivateNotice(c, "joined", s);
            return new JsonObject { ["channel"] = c.Name, ["admin"] = c.Admin == s };
        }

        JsonObject SayPrivate(Session s, JsonObject m)
        {
            var c = MyPrivate(s);
            string named = Str(m, "channel");
            if (named != null && !string.Equals(named, c.Name, StringComparison.OrdinalIgnoreCase))
                throw new Refused($"You are not in the chat channel {named}.");
            string text = Str(m, "text")?.Trim() ?? "";
            if (text.Length > 0) Push(c.Members, ChatLine("private", DriverName(s), text));
            return null;
        }

        JsonObject KickOrAuthPrivate(Session s, JsonObject m, bool kick)
        {
            var c = MyPrivate(s);
            if (c.Admin != s) throw new Refused("Only the channel's admin can do that.");
            string name = Str(m, "name")?.Trim();
            var who = c.Members.FirstOrDefault(o => string.Equals(DriverName(o), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new Refused($"{name} is not in {c.Name}.");
            if (!kick)
            {
                c.Admin = who;
                PrivateNotice(c, "admin", who);
                return null;
            }
            PrivateNotice(c, "kicked", who);
            c.Members.Remove(who);
            who.PChan = null;
            return null;
        }

        void LeavePrivate(Session s)
        {
            var c = s.PChan;
            if (c == null) return;
            PrivateNotice(c, "left", s);
            c.Members.Remove(s);
            s.PChan = null;
            if (c.Members.Count == 0) privateChannels.Remove(c);
            else if (c.Admin == s)
            {
                c.Admin = c.Members[0];
                PrivateNotice(c, "admin", c.Admin);
            }
        }

        // ---------------------------------------------------------------- the party

        /// <summary>A party: its leader is the first member (PartyWindow reads leadership from the order).</summary>
        sealed class Party
        {
            public string Name;
            public readonly List<Session> Members = new List<Session>();
            public readonly HashSet<Session> Requests = new HashSet<Session>();
        }

        const int PartyMax = 4;

        /// <summary>The party as PartyWindow.Apply reads it, to every member.</summary>
        void PartyUpdate(Party p)
        {
            var members = new JsonArray(p.Members.Select(o =>
            {
                var d = o.Account.Driver;
                var cars = d["Cars"] as JsonArray;
                var car = cars != null && cars.Count > 0 ? cars[Math.Clamp(Int(d, "CurrentCar"), 0, cars.Count - 1)] as JsonObject : null;
                string channel = o.Channel ?? "";
                int dash = channel.LastIndexOf('-');
                return (JsonNode)new JsonObject
                {
                    ["name"] = DriverName(o), ["level"] = Int(d, "Level", 1), ["grade"] = Int(car, "Grade") + 1, ["avatar"] = Int(d, "Avatar", 1),
                    ["leader"] = o == p.Members[0], ["city"] = dash > 0 ? channel.Substring(0, dash) : Str(d, "City"),
                    ["channel"] = dash > 0 && int.TryParse(channel.Substring(dash + 1), out int n) ? n : 0,
                };
            }).ToArray());
            Push(p.Members, new JsonObject { ["t"] = "party.update", ["party"] = new JsonObject { ["name"] = p.Name, ["combo"] = 0, ["members"] = members } });
        }

        static void PartyNotice(IEnumerable<Session> to, string type, Session who, bool you = false) =>
            Push(to, new JsonObject { ["t"] = "party.notice", ["type"] = type, ["name"] = DriverName(who), ["you"] = you });

        /// <summary>Brings a driver into a party (the inviter's or requested leader's, formed on the first join).</summary>
        void Join(Party p, Session s)
        {
            if (p.Members.Count >= PartyMax) throw new Refused("The party is full.");
            PartyNotice(p.Members, "joined", s);
            p.Members.Add(s);
            s.Party = p;
            s.InvitedBy = null;
            PartyUpdate(p);
        }

        // PartyWindow.SendInvite: a driver already in a party is refused with canRequest, so the
        // client offers to ask that party's leader instead.
        JsonObject Invite(Session s, JsonObject m)
        {
            MyDriver(s);
            var to = OnlineDriver(s, Str(m, "name"));
            if (s.Party != null && s.Party.Members[0] != s) throw new Refused("Only the party leader can invite.");
            if (s.Party != null && s.Party.Members.Count >= PartyMax) throw new Refused("The party is full.");
            if (to.Party != null) throw new Refused($"{DriverName(to)} is already in a party.", new JsonObject { ["canRequest"] = to.Party != s.Party });
            if (to.Account.RefuseParty) throw new Refused($"{DriverName(to)} refuses party invitations.");
            to.InvitedBy = s;
            to.InviteParty = s.Party?.Name ?? (Str(m, "party")?.Trim() is { Length: > 0 } n ? n : "Party");
            Push(to, new JsonObject { ["t"] = "party.invite", ["from"] = DriverName(s), ["party"] = to.InviteParty, ["message"] = Str(m, "message") ?? "" });
            return null;
        }

        JsonObject Accept(Session s, JsonObject m)
        {
            MyDriver(s);
            var from = s.InvitedBy;
            if (from == null || !sessions.Contains(from)) throw new Refused("There is no party invite to accept.");
            if (s.Party != null) throw new Refused("You are already in a party.");
            var p = from.Party;
            if (p == null)
            {
                p = new Party { Name = s.InviteParty };
                p.Members.Add(from);
                from.Party = p;
            }
            Join(p, s);
            return null;
        }

        // PartyWindow.AnswerInvite's Refuse: the inviter hears it as party.declined.
        JsonObject Decline(Session s, JsonObject m)
        {
            var from = s.InvitedBy;
            if (from == null || !sessions.Contains(from)) throw new Refused("There is no party invite to refuse.");
            s.InvitedBy = null;
            Push(from, new JsonObject { ["t"] = "party.declined", ["from"] = DriverName(s), ["message"] = $"{DriverName(s)} has refused your Party invitation." });
            return null;
        }

        // PartyWindow.SendRequest / ShowRequest / AnswerRequest: asking a party's leader to join.
        JsonObject RequestJoin(Session s, JsonObject m)
        {
            MyDriver(s);
            var to = OnlineDriver(s, Str(m, "name"));
            if (s.Party != null) throw new Refused("You are already in a party.");
            if (to.Party == null) throw new Refused($"{DriverName(to)} is not in a party.");
            var leader = to.Party.Members[0];
            to.Party.Requests.Add(s);
            Push(leader, new JsonObject { ["t"] = "party.request", ["from"] = DriverName(s) });
            return null;
        }

        JsonObject Answer(Session s, JsonObject m)
        {
            var p = s.Party;
            if (p == null || p.Members[0] != s) throw new Refused("Only the party leader can answer.");
            string name = Str(m, "name")?.Trim();
            var who = p.Requests.FirstOrDefault(o => string.Equals(DriverName(o), name, StringComparison.OrdinalIgnoreCase) && sessions.Contains(o))
                ?? throw new Refused($"{name} has not asked to join.");
            p.Requests.Remove(who);
            if (!Bool(m, "accept"))
            {
                Push(who, new JsonObject { ["t"] = "party.declined", ["from"] = DriverName(s), ["message"] = $"{DriverName(s)} has refused your Party request." });
                return null;
            }
            if (who.Party != null) throw new Refused($"{name} is already in a party.");
            Join(p, who);
            return null;
        }

        // PartyWindow.TickCombo: a member's combo count goes to the party as party.combo: the count,
        // the members' counts summed (PartyWindow's bar) and the rise since the member's last count
        // (MissionNet adds it to the others' combos). The client sends each count of a combo once,
        // so a count not above the last is a new combo.
        JsonObject PartyCombo(Session s, JsonObject m)
        {
            var p = s.Party ?? throw new Refused("You are not in a party.");
            int count = Int(m, "count"), rise = count - (count > s.Combo ? s.Combo : 0);
            s.Combo = count;
            Push(p.Members, new JsonObject { ["t"] = "party.combo", ["name"] = DriverName(s), ["combo"] = count, ["total"] = p.Members.Sum(o => o.Combo), ["rise"] = rise });
            return null;
        }

        JsonObject KickFromParty(Session s, JsonObject m)
        {
            var p = s.Party;
            if (p == null || p.Members[0] != s) throw new Refused("Only the party leader can kick.");
            string name = Str(m, "name")?.Trim();
            var who = p.Members.FirstOrDefault(o => o != s && string.Equals(DriverName(o), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new Refused($"{name} is not in your party.");
            LeaveParty(who, true);
            return null;
        }

        /// <summary>Out of the party (left, kicked or gone); the last one left sees it disband.</summary>
        void LeaveParty(Session s, bool kicked)
        {
            var p = s.Party;
            if (p == null) return;
            p.Members.Remove(s);
            s.Party = null;
            Push(s, new JsonObject { ["t"] = "party.update", ["party"] = null });
            if (kicked) PartyNotice(new[] { s }, "kicked", s, true);
            PartyNotice(p.Members, kicked ? "kicked" : "left", s);
            if (p.Members.Count > 1) { PartyUpdate(p); return; }
            foreach (var last in p.Members.ToList())
            {
                last.Party = null;
                PartyNotice(new[] { last }, "disbanded", last);
                Push(last, new JsonObject { ["t"] = "party.update", ["party"] = null });
            }
        }

        // ---------------------------------------------------------------- the referral

        // Recommend.Send: the referrer must be another driver; the reply hands back the driver,
        // now marked as done, so the prompt isn't asked again.
        JsonObject Recommend(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            if (Bool(d, "RecommendDone")) throw new Refused("You have already named who recommended the game to you.");
            string name = Str(m, "name")?.Trim() ?? "";
            if (name.Length == 0) throw new Refused("Enter the name of the driver who recommended the game to you.");
            if (string.Equals(name, DriverName(s), StringComparison.OrdinalIgnoreCase)) throw new Refused("You can't recommend yourself.");
            if (!accounts.Values.Any(o => string.Equals(Str(o.Driver, "Name"), name, StringComparison.OrdinalIgnoreCase)))
                throw new Refused($"{name} does not exist.");
            d["RecommendDone"] = true;
            d["RecommendedBy"] = name;
            return new JsonObject { ["driver"] = d.DeepClone() };
        }
    }
}
