// Stand-in for the game's lobby server: the friends, the notes, the player trade and the auto
// finder quiz, each written from the client code that sends the message and the code that reads
// its reply or push (named on each group). Registered in Handlers.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace LobbyServer
{
    public sealed partial class Lobby
    {
        /// <summary>The Mito a driver sheet without the field holds: PlayerProfile's starting Mito.</summary>
        const long StartingMito = 50000;

        static long Mito(JsonObject d) => (long)Num(d, "Mito", StartingMito);

        /// <summary>The account whose driver has that name, or null.</summary>
        Account DriverAccount(string name) =>
            accounts.Values.FirstOrDefault(o => o.Driver != null && string.Equals(Str(o.Driver, "Name"), name?.Trim(), StringComparison.OrdinalIgnoreCase));

        /// <summary>The driver's account by name; a name no driver has is refused.</summary>
        Account KnownDriver(string name) => DriverAccount(name) ?? throw new Refused($"{name} does not exist.");

        /// <summary>The driver sheet pushed to its session (OnlineSession "driver" -> ApplyDriver).</summary>
        static void PushDriver(Account a)
        {
            if (a.Session != null) Push(a.Session, new JsonObject { ["t"] = "driver", ["driver"] = a.Driver.DeepClone() });
        }

        /// <summary>Where a driver is, as the friend list shows it.</summary>
        static string Location(Session s)
        {
            string channel = s.Channel ?? "";
            int dash = channel.LastIndexOf('-');
            return dash > 0 ? $"Channel {channel.Substring(dash + 1)} - {channel.Substring(0, dash)}" : "Online";
        }

        // ---------------------------------------------------------------- friends

        // Friends (the friends page): the statuses the list reads are F friend, C asked and not
        // yet answered, R asking me, B blocked; each account keeps its own side.
        JsonObject FriendList(Session s, JsonObject m)
        {
            var me = Me(s);
            JsonArray Rows(bool blocked) => new JsonArray(me.Friends.Where(f => (f.Value == "B") == blocked).Select(f =>
            {
                var other = DriverAccount(f.Key);
                bool online = f.Value == "F" && other?.Session != null;
                var row = new JsonObject { ["name"] = Str(other?.Driver, "Name") ?? f.Key, ["level"] = Int(other?.Driver, "Level", 1), ["status"] = f.Value, ["online"] = online };
                if (online) row["location"] = new JsonObject { ["text"] = Location(other.Session) };
                return (JsonNode)row;
            }).ToArray());
            return new JsonObject { ["friends"] = Rows(false), ["blocked"] = Rows(true) };
        }

        /// <summary>The other driver's account by name, refused as the friend screens word it.</summary>
        Account OtherDriver(Session s, string name)
        {
            MyDriver(s);
            var other = KnownDriver(name);
            if (other == s.Account) throw new Refused("You can't add yourself.");
            return other;
        }

        static string StatusOf(Account a, Account of) => a.Friends.TryGetValue(Str(of.Driver, "Name"), out var st) ? st : null;

        // A request the other side already made is answered by adding them back.
        JsonObject AddFriend(Session s, JsonObject m)
        {
            var other = OtherDriver(s, Str(m, "name"));
            string me = DriverName(s), them = Str(other.Driver, "Name");
            if (StatusOf(s.Account, other) == "F") throw new Refused($"{them} is already on your Friend List.");
            if (StatusOf(s.Account, other) == "R")
            {
                s.Account.Friends[them] = other.Friends[me] = "F";
                if (other.Session != null) Push(other.Session, new JsonObject { ["t"] = "friend.answer", ["from"] = me, ["accept"] = true });
                return new JsonObject { ["pending"] = false };
            }
            s.Account.Friends[them] = "C";
            // A driver who blocked the asker hears nothing of it.
            if (StatusOf(other, s.Account) != "B")
            {
                other.Friends[me] = "R";
                if (other.Session != null) Push(other.Session, new JsonObject { ["t"] = "friend.request", ["from"] = me });
            }
            return new JsonObject { ["pending"] = true };
        }

        JsonObject AnswerFriend(Session s, JsonObject m)
        {
            var other = OtherDriver(s, Str(m, "name"));
            string me = DriverName(s), them = Str(other.Driver, "Name");
            if (StatusOf(s.Account, other) != "R") throw new Refused($"{them} has not asked to be your friend.");
            bool accept = Bool(m, "accept");
            if (accept) s.Account.Friends[them] = other.Friends[me] = "F";
            else { s.Account.Friends.Remove(them); other.Friends.Remove(me); }
            if (other.Session != null) Push(other.Session, new JsonObject { ["t"] = "friend.answer", ["from"] = me, ["accept"] = accept });
            return null;
        }

        /// <summary>Drops the two sides' friendship (a block on either side stays).</summary>
        static void Unfriend(Account a, Account b)
        {
            string an = Str(a.Driver, "Name"), bn = Str(b.Driver, "Name");
            if (StatusOf(a, b) != "B") a.Friends.Remove(bn);
            if (StatusOf(b, a) != "B") b.Friends.Remove(an);
        }

        JsonObject RemoveFriend(Session s, JsonObject m)
        {
            var other = OtherDriver(s, Str(m, "name"));
            if (StatusOf(s.Account, other) is null or "B") throw new Refused($"{Str(other.Driver, "Name")} is not on your Friend List.");
            Unfriend(s.Account, other);
            if (other.Session != null) Push(other.Session, new JsonObject { ["t"] = "friend.removed", ["from"] = DriverName(s) });
            return null;
        }

        JsonObject BlockFriend(Session s, JsonObject m)
        {
            var other = OtherDriver(s, Str(m, "name"));
            if (StatusOf(s.Account, other) == "B") throw new Refused($"{Str(other.Driver, "Name")} is already blocked.");
            Unfriend(s.Account, other);
            s.Account.Friends[Str(other.Driver, "Name")] = "B";
            if (other.Session != null) Push(other.Session, new JsonObject { ["t"] = "friend.changed" });
            return null;
        }

        JsonObject UnblockFriend(Session s, JsonObject m)
        {
            var other = OtherDriver(s, Str(m, "name"));
            if (StatusOf(s.Account, other) != "B") throw new Refused($"{Str(other.Driver, "Name")} is not blocked.");
            s.Account.Friends.Remove(Str(other.Driver, "Name"));
            return null;
        }

        // PlayerMenu.Info: the driver's name and level, and where they are while online.
        JsonObject LocateFriend(Session s, JsonObject m)
        {
            MyDriver(s);
            var other = KnownDriver(Str(m, "name"));
            var reply = new JsonObject { ["name"] = Str(other.Driver, "Name"), ["level"] = Int(other.Driver, "Level", 1) };
            if (other.Session != null) reply["location"] = new JsonObject { ["text"] = Location(other.Session) };
            return reply;
        }

        /// <summary>Tells the driver's friends that they came or went (friend.online).</summary>
        void FriendOnline(Account a, bool online)
        {
            if (a.Driver == null) return;
            foreach (var f in a.Friends.Where(f => f.Value == "F"))
                if (DriverAccount(f.Key)?.Session is Session to)
                    Push(to, new JsonObject { ["t"] = "friend.online", ["name"] = Str(a.Driver, "Name"), ["online"] = online });
        }

        // ---------------------------------------------------------------- notes

        // Mail: a note is the row Mail.FromJson reads; status N unread, R read, K saved; type 0 a
        // driver's note, 1 the server's; an attached item is a stack of init\vshopitem.xlt's ItemName.
        sealed class Note
        {
            public int Id, Type;
            public string Sender, Status = "N", Content, Item, ItemName;
            public long SentAt, ReadAt, Mito;
            public JsonObject Json() => new JsonObject
            {
                ["id"] = Id, ["type"] = Type, ["sender"] = Sender, ["status"] = Status, ["content"] = Content,
                ["mito"] = Mito, ["sentAt"] = SentAt, ["readAt"] = ReadAt,
                ["item"] = Item == null ? null : new JsonObject { ["id"] = Item }, ["itemName"] = ItemName,
            };
        }

        const int NotePostage = 50, SavedNotesMax = 10;
        int nextNote = 1;

        static long NowMs => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        JsonObject NoteList(Session s, JsonObject m)
        {
            var me = Me(s);
            return new JsonObject
            {
                ["now"] = NowMs,
                ["inbox"] = new JsonArray(me.Notes.Where(n => n.Status != "K").Select(n => (JsonNode)n.Json()).ToArray()),
                ["saved"] = new JsonArray(me.Notes.Where(n => n.Status == "K").Select(n => (JsonNode)n.Json()).ToArray()),
            };
        }

        // Mail.Send: the postage is paid from the sender's Mito; the reply's driver sheet shows it.
        JsonObject SendNote(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            string content = Str(m, "content")?.Trim() ?? "";
            if (content.Length == 0) throw new Refused("Please enter the content of the note.");
            var to = (m["to"] as JsonArray ?? new JsonArray()).Select(n => (string)n).ToList();
            if (to.Count == 0) throw new Refused("Please enter the receiver.");
            var receivers = to.Select(KnownDriver).ToList();
            if (receivers.Contains(s.Account)) throw new Refused("You cannot send a note to yourself.");
            long cost = NotePostage * receivers.Count;
            if (Mito(d) < cost) throw new Refused("You do not have enough Mito.");
            d["Mito"] = Mito(d) - cost;
            foreach (var a in receivers)
            {
                var note = new Note { Id = nextNote++, Sender = DriverName(s), Content = content, SentAt = NowMs };
                a.Notes.Add(note);
                if (a.Session != null) Push(a.Session, new JsonObject { ["t"] = "note.new", ["note"] = note.Json() });
            }
            return new JsonObject { ["cost"] = cost, ["driver"] = d.DeepClone() };
        }

        /// <summary>The asker's notes named in "ids" (or "id").</summary>
        List<Note> MyNotes(Session s, JsonObject m)
        {
            var ids = m["ids"] is JsonArray list ? list.Select(i => (int)i).ToList() : new List<int> { Int(m, "id") };
            var notes = Me(s).Notes.Where(n => ids.Contains(n.Id)).ToList();
            if (notes.Count == 0) throw new Refused("The note is gone.");
            return notes;
        }

        JsonObject ReadNote(Session s, JsonObject m)
        {
            foreach (var n in MyNotes(s, m).Where(n => n.Status == "N")) { n.Status = "R"; n.ReadAt = NowMs; }
            return null;
        }

        JsonObject SaveNotes(Session s, JsonObject m)
        {
            var notes = MyNotes(s, m).Where(n => n.Status != "K").ToList();
            if (Me(s).Notes.Count(n => n.Status == "K") + notes.Count > SavedNotesMax) throw new Refused("The saved note box is full.");
            foreach (var n in notes) { n.Status = "K"; n.ReadAt = NowMs; }
            return null;
        }

        JsonObject DeleteNotes(Session s, JsonObject m)
        {
            var notes = MyNotes(s, m);
            Me(s).Notes.RemoveAll(notes.Contains);
            return null;
        }

        // Mail.Take: the note's Mito and item go onto the sheet, once; the reply's driver shows them.
        JsonObject TakeNote(Session s, JsonObject m)
        {
            var d = MyDriver(s);
            var n = MyNotes(s, m)[0];
            d["Mito"] = Mito(d) + n.Mito;
            if (n.Item != null) Give(d, "Items", "Id", n.Item, 1);
            var reply = new JsonObject { ["mito"] = n.Mito, ["itemName"] = n.ItemName, ["driver"] = d.DeepClone() };
            (n.Mito, n.Item) = (0, null);
            return reply;
        }

        /// <summary>Console: the server's note to a driver, with Mito or an item of init\vshopitem.xlt attached.</summary>
        string SystemNote(IEnumerable<string> words)
        {
            var to = DriverAccount(words.FirstOrDefault());
            var fields = Fields(words.Skip(1), out string content);
            var item = Table(@"init\vshopitem.xlt").FirstOrDefault(r => Cell(r, "ItemName") == Str(fields, "item"));
            if (to == null || content.Length == 0 || fields.ContainsKey("item") && item == null)
                return "note NAME [mito=N] [item=ID] TEXT: a driver, an ItemName of init\\vshopitem.xlt and the note's text\n";
            int id = Tell(to, "System", content, new Note { Type = 1, Mito = (long)Num(fields, "mito"), Item = Str(fields, "item"), ItemName = Cell(item, "MarketName") });
            return $"note {id} sent to {Str(to.Driver, "Name")}\n";
        }

        // ---------------------------------------------------------------- the player trade

        // TradeWindow: a request, the other side's accept or decline, both offers (items and Mito),
        // the locks and the two confirms; trade.state tells each side "me" and "them".
        sealed class Trade
        {
            public int Id;
            public Session From, To;
            public bool Open;
            public readonly Dictionary<Session, Offer> Offers = new Dictionary<Session, Offer>();
        }

        sealed class Offer
        {
            public JsonArray Items = new JsonArray();
            public long Mito;
            public bool Locked, Confirmed;
        }

        int nextTrade = 1;

        const int TradeSlots = 8;

        /// <summary>Where each kind of offered thing lives in the driver sheet, and the field that names it.</summary>
        static readonly Dictionary<string, (string list, string key, string refKey)> TradeKinds = new Dictionary<string, (string, string, string)>
        {
            ["stack"] = ("Items", "Id", "id"), ["shop"] = ("Inventory", "ItemId", "itemId"), ["part"] = ("PerfParts", "Uid", "uid"),
        };

        /// <summary>The sheet's entry an offered thing names, or null.</summary>
        static JsonObject Owned(JsonObject d, JsonObject item)
        {
            if (!TradeKinds.TryGetValue(Str(item, "kind") ?? "", out var k)) return null;
            string wanted = item[k.refKey]?.ToJsonString();
            return (d[k.list] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(e => e[k.key]?.ToJsonString() == wanted);
        }

        Trade MyTrade(Session s, bool open = true) =>
            s.Trade is Trade t && (t.Open || !open) ? t : throw new Refused("You are not trading.");

        JsonObject RequestTrade(Session s, JsonObject m)
        {
            MyDriver(s);
            var to = OnlineDriver(s, Str(m, "name"));
            if (s.Trade != null) throw new Refused("You are already trading.");
            if (to.Trade != null) throw new Refused($"{DriverName(to)} is trading with someone else.");
            var t = new Trade { Id = nextTrade++, From = s, To = to };
            s.Trade = to.Trade = t;
            Push(to, new JsonObject { ["t"] = "trade.invite", ["id"] = t.Id, ["from"] = DriverName(s) });
            return null;
        }

        /// <summary>The trade an invite's answer names.</summary>
        Trade TradeInvite(Session s, JsonObject m)
        {
            var t = s.Trade;
            if (t == null || t.Id != Int(m, "id") || t.To != s || t.Open) throw new Refused("That trade request is gone.");
            return t;
        }

        JsonObject AcceptTrade(Session s, JsonObject m)
        {
            var t = TradeInvite(s, m);
            t.Open = true;
            t.Offers[t.From] = new Offer();
            t.Offers[t.To] = new Offer();
            Push(t.From, new JsonObject { ["t"] = "trade.open", ["id"] = t.Id, ["with"] = DriverName(t.To) });
            Push(t.To, new JsonObject { ["t"] = "trade.open", ["id"] = t.Id, ["with"] = DriverName(t.From) });
            TradeState(t);
            return null;
        }

        JsonObject DeclineTrade(Session s, JsonObject m)
        {
            var t = TradeInvite(s, m);
            // Only the asker hears of it.
            Push(t.From, new JsonObject { ["t"] = "trade.closed", ["id"] = t.Id, ["reason"] = "declined", ["by"] = DriverName(s) });
            t.From.Trade = t.To.Trade = null;
            return null;
        }

        /// <summary>Each side's view of the deal.</summary>
        static void TradeState(Trade t)
        {
            JsonObject Side(Offer o) => new JsonObject { ["items"] = o.Items.DeepClone(), ["mito"] = o.Mito, ["locked"] = o.Locked, ["confirmed"] = o.Confirmed };
            foreach (var (me, them) in new[] { (t.From, t.To), (t.To, t.From) })
                Push(me, new JsonObject { ["t"] = "trade.state", ["id"] = t.Id, ["me"] = Side(t.Offers[me]), ["them"] = Side(t.Offers[them]) });
        }

        /// <summary>The trade ends for both sides with the reason TradeWindow.Closed reads.</summary>
        static void EndTrade(Trade t, JsonObject closed)
        {
            closed["t"] = "trade.closed";
            closed["id"] = t.Id;
            Push(new[] { t.From, t.To }, closed);
            t.From.Trade = t.To.Trade = null;
        }

        // The whole offer comes each time; what the driver doesn't hold is refused.
        JsonObject OfferTrade(Session s, JsonObject m)
        {
            var t = MyTrade(s);
            var o = t.Offers[s];
            if (o.Locked) throw new Refused("Unlock your offer to change it.");
            var d = MyDriver(s);
            var items = new JsonArray();
            foreach (var item in (m["items"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                var owned = Owned(d, item) ?? throw new Refused("This item cannot be traded.");
                var shown = item.DeepClone().AsObject();
                if (Str(item, "kind") == "part")
                    foreach (var f in new[] { "Type", "Grade", "Enhance" }) shown[f.ToLowerInvariant()] = Int(owned, f);
                else if (Int(item, "count") < 1 || Int(item, "count") > Int(owned, "Count")) throw new Refused("You don't have that many.");
                items.Add(shown);
            }
            if (items.Count > TradeSlots) throw new Refused("You cannot trade anymore.");
            long mito = (long)Num(m, "mito");
            if (mito < 0 || mito > Mito(d)) throw new Refused("You do not have enough Mito.");
            o.Items = items;
            o.Mito = mito;
            TradeState(t);
            return null;
        }

        // Unlocking takes back both confirms.
        JsonObject LockTrade(Session s, JsonObject m)
        {
            var t = MyTrade(s);
            t.Offers[s].Locked = Bool(m, "lock");
            if (!Bool(m, "lock")) foreach (var o in t.Offers.Values) o.Confirmed = false;
            TradeState(t);
            return null;
        }

        // Once both confirm, the items and Mito change sheets and both drivers get theirs back.
        JsonObject ConfirmTrade(Session s, JsonObject m)
        {
            var t = MyTrade(s);
            if (!t.Offers.Values.All(o => o.Locked)) throw new Refused("Both sides must lock their offers first.");
            t.Offers[s].Confirmed = true;
            if (!t.Offers.Values.All(o => o.Confirmed)) { TradeState(t); return null; }
            var a = t.From.Account.Driver;
            var b = t.To.Account.Driver;
            string missing = Missing(a, t.Offers[t.From]) ?? Missing(b, t.Offers[t.To]);
            if (missing != null)
            {
                EndTrade(t, new JsonObject { ["reason"] = "failed", ["error"] = missing });
                return null;
            }
            Move(a, b, t.Offers[t.From]);
            Move(b, a, t.Offers[t.To]);
            EndTrade(t, new JsonObject { ["reason"] = "done" });
            PushDriver(t.From.Account);
            PushDriver(t.To.Account);
            return null;
        }

        /// <summary>Why the sheet can no longer give what it offered, or null.</summary>
        static string Missing(JsonObject d, Offer o)
        {
            if (o.Mito > Mito(d)) return $"{Str(d, "Name")} does not have enough Mito.";
            foreach (var item in o.Items.OfType<JsonObject>())
                if (Owned(d, item) is not JsonObject owned || Str(item, "kind") != "part" && Int(owned, "Count") < Int(item, "count"))
                    return $"{Str(d, "Name")} no longer has an item on offer.";
            return null;
        }

        /// <summary>The offer leaves one sheet for the other: stacks by count, a part whole under the taker's next uid.</summary>
        static void Move(JsonObject from, JsonObject to, Offer o)
        {
            from["Mito"] = Mito(from) - o.Mito;
            to["Mito"] = Mito(to) + o.Mito;
            foreach (var item in o.Items.OfType<JsonObject>())
            {
                var k = TradeKinds[Str(item, "kind")];
                var owned = Owned(from, item);
                var giver = (JsonArray)from[k.list];
                if (!(to[k.list] is JsonArray taker)) to[k.list] = taker = new JsonArray();
                if (Str(item, "kind") == "part")
                {
                    giver.Remove(owned);
                    owned[k.key] = Int(to, "NextPartUid", 1);
                    to["NextPartUid"] = Int(to, "NextPartUid", 1) + 1;
                    taker.Add(owned);
                    continue;
                }
                int count = Int(item, "count");
                owned["Count"] = Int(owned, "Count") - count;
                if (Int(owned, "Count") <= 0) giver.Remove(owned);
                var have = taker.OfType<JsonObject>().FirstOrDefault(e => e[k.key]?.ToJsonString() == owned[k.key]?.ToJsonString());
                if (have == null) taker.Add(have = new JsonObject { [k.key] = owned[k.key].DeepClone(), ["Count"] = 0 });
                have["Count"] = Int(have, "Count") + count;
            }
        }

        JsonObject CancelTrade(Session s, JsonObject m)
        {
            var t = MyTrade(s, false);
            EndTrade(t, new JsonObject { ["reason"] = "cancelled", ["by"] = DriverName(s) });
            return null;
        }

        // ---------------------------------------------------------------- the auto finder quiz

        // AutoFinder: the console asks (autofinder.ask: id, question, four answers, seconds); the
        // driver's answer is the number of the answer as it was sent, and the reply says if it was right.
        sealed class Quiz
        {
            public int Id, Right;
            public string Question;
            public DateTime Until;
            public readonly Dictionary<string, bool> Answers = new Dictionary<string, bool>();
        }

        readonly List<Quiz> quizzes = new List<Quiz>();

        /// <summary>Console: a quiz to every driver (or to=NAME); the first answer given is the right one.</summary>
        string Ask(IEnumerable<string> words)
        {
            var fields = Fields(words, out string text);
            var parts = text.Split('|').Select(p => p.Trim()).ToList();
            if (parts.Count != 5 || parts.Any(p => p.Length == 0))
                return quizzes.Count == 0 ? "quiz [seconds=N] [to=NAME] QUESTION | RIGHT | WRONG | WRONG | WRONG\n"
                    : string.Concat(quizzes.Select(q => $"quiz {q.Id} \"{q.Question}\": " + (q.Answers.Count == 0 ? "no answers"
                        : string.Join(", ", q.Answers.Select(a => a.Key + (a.Value ? " right" : " wrong")))) + "\n"));
            int seconds = Int(fields, "seconds", 30);
            string name = Str(fields, "to");
            var to = sessions.Where(o => o.Account?.Driver != null && (name == null || string.Equals(DriverName(o), name, StringComparison.OrdinalIgnoreCase))).ToList();
            if (to.Count == 0) return "nobody to ask\n";
            var q = new Quiz { Id = quizzes.Count + 1, Question = parts[0], Right = 0, Until = DateTime.UtcNow.AddSeconds(seconds) };
            quizzes.Add(q);
            Push(to, new JsonObject
            {
                ["t"] = "autofinder.ask", ["id"] = q.Id, ["question"] = q.Question, ["seconds"] = seconds,
                ["answers"] = new JsonArray(parts.Skip(1).Select(p => (JsonNode)p).ToArray()),
            });
            return $"quiz {q.Id} asked of {to.Count} driver(s)\n";
        }

        JsonObject AnswerQuiz(Session s, JsonObject m)
        {
            MyDriver(s);
            var q = quizzes.FirstOrDefault(o => o.Id == Int(m, "id")) ?? throw new Refused("There is no such quiz.");
            if (DateTime.UtcNow > q.Until) throw new Refused("Time is up.");
            if (q.Answers.ContainsKey(DriverName(s))) throw new Refused("You have already answered.");
            bool right = Int(m, "choice", -1) == q.Right;
            q.Answers[DriverName(s)] = right;
            return new JsonObject { ["right"] = right };
        }
    }
}
