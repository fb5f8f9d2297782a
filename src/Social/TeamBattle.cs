/*
 * Turns a battle-result message into a chat line and a timed result dialog. OnResults takes the
 * crew object and the player's own entry, works out the player's side and whether it won, builds
 * the text with RoundLine and hands it to ShowResult. ShowResult logs the text to chat, reopens
 * the single shared result view, sets which parts are visible and schedules CloseLater. NoticeLine
 * builds a shorter chat notice from the same crew fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DriftCity.Game;
using DriftCity.UI;
using DriftCity.Net;

namespace DriftCity.Social {
/// <summary>Team Battle — entering the channel battles and the
/// "in-game race → result" flow.</summary>
public static class TeamBattle {
    public const int ResultDlg = 2200000;
    /// <summary>
    /// Holds the one result dialog currently open; ShowResult replaces it and CloseLater clears it.
    /// </summary>
    static NuiView result;

    public static NuiView ResultView => result;
    /// <summary>Crew payload of the last registered match result.</summary>
    public static Dictionary<string, object> LastResult { get; private set; }

    public static void Enter() => ChannelBattle.OpenChannels();

    /// <summary>Battle result: map the outcome to the battle result
    /// screen.</summary>
    public static void OnResults(Dictionary<string, object> m) {
        var crew = MiniJson.O(m, "crew");
        // Messages without a "crew" object are ignored and leave LastResult unchanged.
        if (crew == null) return;
        LastResult = crew;
        string me = PlayerProfile.Current?.Name;
        var mine = (MiniJson.L(m, "results") ?? new List<object>())
            .OfType<Dictionary<string, object>>()
            .FirstOrDefault(x => MiniJson.S(x, "name") == me);
        // Stays -1 when there is no current profile or the player's name is not in "results".
        int mySide = mine != null ? MiniJson.I(mine, "team") : -1;
        int winner = MiniJson.I(crew, "winnerSide");
        // The mySide check makes a player who was not found always count as having lost.
        bool won = mySide >= 0 && winner == mySide;
        // The perfect banner is shown only on a win.
        bool perfect = MiniJson.B(crew, "perfect") && won;
        ShowResult(won, perfect, RoundLine(crew, mySide));
    }

    /// <summary>
    /// Any side other than attackerSide resolves to the defender's name.
    /// </summary>
    static string Crew(Dictionary<string, object> c, int side) =>
        side == MiniJson.I(c, "attackerSide") ? MiniJson.S(c, "attacker")
                                              : MiniJson.S(c, "defender");

    static string RoundLine(Dictionary<string, object> c, int mySide) {
        bool atk = mySide == MiniJson.I(c, "attackerSide");
        int rd = MiniJson.I(c, "round");
        // Takes the opposite side, e.g. mySide 0 gives the crew on side 1.
        string rival = Crew(c, 1 - mySide);
        // The channel number is the last dash-separated part, e.g. "a-3" gives 3; a non-numeric
        // last part gives 0.
        int ch = MiniJson.S(c, "channel", "x-1").Split('-').Select(s =>
            int.TryParse(s, out var v) ? v : 0).LastOrDefault();
        // Friendly matches and round 0 get a plain won/lost line that ignores attacker and
        // defender roles.
        if (MiniJson.B(c, "friendly") || rd == 0)
            return MiniJson.I(c, "winnerSide") == mySide
                ? "Your Crew won against " + rival + " Crew."
                : "Your Crew lost against " + rival + " Crew.";
        if (MiniJson.B(c, "captured"))
            return atk ?
                SocialNet.T("10377", "Since you won all Channel Battles, ownership of Channel %d has become yours.", ch) :
                SocialNet.T("10370", "Since your Crew was defeated in all Channel Battles, ownership of Channel %d has to be transferred to %s Crew.", ch, rival);
        // After an attacker round win, round 1 points to the 2nd round and any later round to the
        // last one.
        if (MiniJson.B(c, "attackerWon"))
            return atk ?
                SocialNet.T(rd == 1 ? "10374" : "10375", "Your Crew defeated %s Crew in the Channel Battle.  Start the " + (rd == 1 ? "2nd" : "last") + " round.", rival) :
                SocialNet.T(rd == 1 ? "10366" : "10367", "Your Crew was defeated by %s Crew in the Channel Battle.  Start the " + (rd == 1 ? "2nd" : "final") + " round.", rival);
        // The remaining case is a defender win, worded for whichever role the player's crew holds.
        return atk ?
            SocialNet.T("10371", "%sCrew (Attacking) defeated!", MiniJson.S(c, "attacker")) + " " +
            SocialNet.T("10372", "If you are defeated even once, you cannot rechallenge in the same channel.") :
            SocialNet.T("10364", "Your Crew won the Channel Battle against %s Crew. The next Crew for the next Channel Battle is waiting.", rival);
    }

    /// <summary>Chat-log line for battle notices.</summary>
    public static string NoticeLine(Dictionary<string, object> c) {
        if (MiniJson.B(c, "captured")) {
            int ch = MiniJson.S(c, "channel", "x-1").Split('-').Select(s =>
                int.TryParse(s, out var v) ? v : 0).LastOrDefault();
            return SocialNet.T("10376", "Obtained Channel %d Ownership!", ch) +
                   " (" + MiniJson.S(c, "attacker") + ")";
        }
        if (MiniJson.B(c, "attackerWon"))
            return SocialNet.T("10373", "%sCrew (Attacking) %dwon!",
                MiniJson.S(c, "attacker"), MiniJson.I(c, "round"));
        if (MiniJson.I(c, "round") > 0)
            return SocialNet.T("10363", "%sCrew (Defending) won!", MiniJson.S(c, "defender"));
        // Friendly results name the winning crew through Crew.
        return Crew(c, MiniJson.I(c, "winnerSide")) + " Crew won " +
            "a friendly match.";
    }

    /// <summary>Team Battle result text → battle result screen
    /// (ID_TC_RESULT2_*).</summary>
    public static void ShowResult(bool won, bool perfect, string text) {
        var ui = UiManager.Instance;
        ChatBox.Ensure()?.Add("team", "", text);
        // The chat line is still added when there is no UI manager.
        if (!ui) return;
        // Closes any earlier result dialog first so only one is ever open.
        SocialUi.Close(ref result);
        result = ui.Open(ResultDlg);
        if (!result) return;
        result.SetVisible("ID_TC_RESULT2_PERFECT", perfect);
        // The win and perfect banners exclude each other, so a perfect win shows only the perfect
        // one.
        result.SetVisible("ID_TC_RESULT2_WIN", won && !perfect);
        result.SetVisible("ID_TC_RESULT2_LOSE", !won);
        result.SetVisible("ID_TC_RESULT2_TEXT_WIN", won);
        result.SetVisible("ID_TC_RESULT2_TEXT_LOSE1", !won);
        result.SetVisible("ID_TC_RESULT2_TEXT_LOSE2", false);
        result.SetText(won ? "ID_TC_RESULT2_TEXT_WIN" : "ID_TC_RESULT2_TEXT_LOSE1", text);
        result.SetText("ID_TC_RESULT2_DESCRIPTION", "");
        if (GameEffects.Sounds)
            AudioLibrary.PlaySfx(won ? "sfx/SID_PVP_WIN" : "sfx/SID_PVP_LOSE", 1f);
        var host = UnityEngine.Object.FindAnyObjectByType<SocialHost>();
        // Closes after 5 real-time seconds; without a SocialHost to run the coroutine the dialog
        // stays open.
        if (host) host.StartCoroutine(CloseLater(result, 5f));
    }

    static IEnumerator CloseLater(NuiView v, float s) {
        yield return new WaitForSecondsRealtime(s);
        // The comparison with result stops an older timer from closing a newer dialog.
        if (v && v == result) SocialUi.Close(ref result);
    }
}
}
