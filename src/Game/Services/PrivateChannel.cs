using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;

namespace DriftCity.Game.Services
{
    /// <summary>
    /// Private chat channels: slash commands (join/say/kick/admin/members/leave) and channel messages.
    /// A line starting with "-" is sent to a named channel; in private chat mode plain text goes to the current channel.
    /// </summary>
    public static class PrivateChannel
    {
        static string Cmd(string key, string fallback)
        {
            string s = GameTables.Text(key);                       // command texts 11160~11165
            // Falls back to the built-in command when the table has no text or just echoes the
            // key.
            return string.IsNullOrEmpty(s) || s == key ? fallback : s;
        }
        static string Me => PlayerProfile.Current?.Name ?? "";

        static void Line(string text) => ChatBox.Ensure()?.Add("private", "", text);
        static void Sys(string key, params object[] args) => Line(MissionText.Get(key, args));

        /// <summary>Whether this player is the channel administrator.</summary>
        public static bool Admin { get; private set; }
        /// <summary>Whether private chat can be used (online and switched on by the server).</summary>
        public static bool CanUse => ServicesNet.Online && ServerSwitches.PrivateChat;
        /// <summary>Name of the channel joined, empty when none.</summary>
        public static string Current { get; private set; } = "";

        /// <summary>Handles a chat line; returns true when it was consumed here.</summary>
        /// <param name="privateMode">Private chat mode: plain text also goes to the channel.</param>
        public static bool TryHandle(string line, bool privateMode)
        {
            line = (line ?? "").Trim();
            if (line.Length == 0) return false;
            // The first four commands end with a space because a name or text follows; the member
            // and leave commands are trimmed because they are matched as the whole line.
            string joinCmd = Cmd("11160", "/cjoin ");         // CMD_INVITECHAT  join
            string sayCmd = Cmd("11161", "/csay ");           // CMD_SAYCHAT     say
            string kickCmd = Cmd("11162", "/ckick ");         // CMD_KICKCHAT    kick
            string authCmd = Cmd("11163", "/cauth ");         // CMD_AUTHORCHAT  hand over admin
            string whoCmd = Cmd("11164", "/cwho").Trim();     // CMD_CHATMEMBER member list
            string leaveCmd = Cmd("11165", "/cleave").Trim(); // CMD_LEAVECHAT  leave
            // Needs text after the command, so a command with no argument is not treated as one.
            bool Starts(string cmd) => line.Length > cmd.Length && line.StartsWith(cmd, StringComparison.OrdinalIgnoreCase);
            bool Is(string cmd) => string.Equals(line, cmd, StringComparison.OrdinalIgnoreCase);
            bool isCmd = Starts(joinCmd) || Starts(sayCmd) || Starts(kickCmd) || Starts(authCmd) || Is(whoCmd) || Is(leaveCmd);
            // "-channel text" goes to a named channel, for example "-team hi" sends "hi" to
            // "team".
            bool channelOnly = line[0] == '-';
            // Lines starting with one of `/ * & @ !` are other chat commands and are left alone.
            bool privateWord = privateMode && !isCmd && "/*&@!".IndexOf(line[0]) < 0;
            // Returning false lets the line go on as ordinary chat.
            if (!isCmd && !channelOnly && !privateWord) return false;
            // The line is still consumed here, so a channel command is never sent as normal chat.
            if (!CanUse)
            {
                ChatBox.Ensure()?.Add("system", "", MissionText.Get("10745"));
                return true;
            }
            // `/cjoin name`: only when not in a channel yet.
            if (Starts(joinCmd))
            {
                if (Current.Length > 0) { Sys("11175"); return true; }
                Send("pchan.join", new Dictionary<string, object> { ["name"] = line.Substring(joinCmd.Length).Trim() }, r =>
                {
                    if (MiniJson.B(r, "ok"))
                    {
                        Current = MiniJson.S(r, "channel", ""); Admin = MiniJson.B(r, "admin");
                    }
                });
                return true;
            }
            // `-channel text`: sends to the named channel.
            if (channelOnly)
            {
                string body = line.Substring(1);
                int gap = body.IndexOf(' ');
                // With no space, or nothing before the space, there is no channel name; the line
                // is dropped silently.
                if (gap <= 0) return true;
                return Say(body.Substring(gap + 1), body.Substring(0, gap));
            }
            // Joining and "-" messages are handled above because they don't need a current
            // channel; everything below does.
            if (Current.Length == 0) { Sys("11168"); return true; }   // not in a channel
            if (Starts(sayCmd)) return Say(line.Substring(sayCmd.Length), null);
            if (privateWord) return Say(line, null);
            if (Starts(kickCmd) || Starts(authCmd))
            {
                bool kick = Starts(kickCmd);
                string name = line.Substring((kick ? kickCmd : authCmd).Length).Trim();
                // An empty name or the player's own name is ignored without a message.
                if (name.Length == 0 || string.Equals(name, Me, StringComparison.OrdinalIgnoreCase)) return true;
                Send(kick ? "pchan.kick" : "pchan.auth", new Dictionary<string, object> { ["name"] = name }, null);
                return true;
            }
            // Member list, `/cwho`.
            if (Is(whoCmd))
            {
                Send("pchan.who", null, r =>
                {
                    if (!MiniJson.B(r, "ok")) return;
                    var who = (MiniJson.L(r, "names") ?? new List<object>()).Select(x => x.ToString()).ToList();
                    LastWho.Clear(); LastWho.AddRange(who);
                    foreach (string n in who) Line(n);
                    Sys("11171", who.Count, MiniJson.S(r, "channel", Current));
                });
                return true;
            }
            // Only the leave command can reach this point.
            Send("pchan.leave", null, r =>
            {
                if (MiniJson.B(r, "ok")) { Current = ""; Admin = false; }
            });
            return true;
        }

        /// <summary>Members from the last `/cwho` answer.</summary>
        public static readonly List<string> LastWho = new();

        static bool Say(string text, string channel)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0) return true;
            var body = new Dictionary<string, object> { ["text"] = text };
            if (!string.IsNullOrEmpty(channel)) body["channel"] = channel;   // explicit target channel
            Send("pchan.say", body, null);
            return true;
        }

        static void Send(string type, Dictionary<string, object> body, Action<Dictionary<string, object>> ok)
        {
            ServicesNet.Request(type, body, r =>
            {
                // Failures are shown in the chat box and the callback is skipped, so callbacks run
                // only on success.
                if (r == null || !MiniJson.B(r, "ok")) { Line(ServicesNet.Text(r, "The server refused that.")); return; }
                ok?.Invoke(r);
            });
        }

        /// <summary>Server push: join, leave, kick and admin notices.</summary>
        public static void OnPush(Dictionary<string, object> m)
        {
            string kind = MiniJson.S(m, "kind"), ch = MiniJson.S(m, "channel", ""), name = MiniJson.S(m, "name", "");
            bool me = string.Equals(name, Me, StringComparison.OrdinalIgnoreCase);
            switch (kind)
            {
                case "joined":
                    // Any join notice sets the current channel, including one about another
                    // member.
                    Current = ch;
                    if (me) Sys("11166", ch); else Sys("11169", name, ch);
                    break;
                case "left":
                    if (me) { Sys("11167", ch); Current = ""; Admin = false; } else Sys("11170", name, ch);
                    break;
                case "kicked":
                    if (me) { Sys("11174", ch); Current = ""; Admin = false; } else Sys("11173", name, ch);
                    break;
                case "admin":
                    // Admin is true only when the notice names this player, so a handover to
                    // someone else clears it.
                    Admin = me;
                    Sys(me ? "11178" : "11177", name, ch);
                    break;
            }
        }

        public static void Reset()
        {
            Current = "";
            Admin = false;
            LastWho.Clear();
        }
    }
}
