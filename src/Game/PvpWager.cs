/*
 * Settles the wager of a finished PvP race and shows it. Payouts splits the fees after commission,
 * either evenly over the winning side or by finishing place. ChatLines posts each entry and the
 * local player's own gain or loss. Open picks the single or team dialog and fills its grade
 * marker, banners and rows from a PvpRaceResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DriftCity.Net;
using DriftCity.UI;
using UnityEngine;

namespace DriftCity.Game
{
    // Race result payouts, the result chat lines and the single and team result dialogs.
    public static class PvpWager
    {
        /// <summary>
        /// Dialog ids passed to UiManager.Open.
        /// </summary>
        public const int SingleDialog = 4080000;
        public const int TeamDialog = 4090000;
        public const float Tax = 0.1f;

        // Both room types keep a 10 percent commission.
        public static Dictionary<string, long> Payouts(IList<(string Name, int Place, int Team)> entries,
            int fee, bool team, int winner)
        {
            // Uses long arithmetic, so a fee of 1000 with 5 entries gives 4500.
            long gross = (long)fee * entries.Count * 90 / 100;
            // Every entry starts at 0. ToDictionary throws if two entries share a name.
            var mito = entries.ToDictionary(e => e.Name, _ => 0L);

            if (team)
            {
                // Winner 2 is a draw: the pot is split over both sides.
                List<(string Name, int Place, int Team)> paid = winner == 2
                    ? entries.Where(e => e.Team >= 0).ToList()
                    : entries.Where(e => e.Team == winner).ToList();
                // Each paid entry gets gross / paid.Count rounded down, and in team mode the
                // remainder goes to no one. On a draw every entry with Team >= 0 is paid. If no
                // entry qualifies, the loop does not run and everyone keeps 0.
                foreach ((string Name, int _, int _) in paid)
                    mito[Name] = gross / paid.Count;
                return mito;
            }

            // Finishing order is 0.6 / 0.3 / 0.1, with the quotient remainder going to first place so
            // the prize field accounts for every mito exactly.
            var ranked = entries.Where(e => e.Place > 0).OrderBy(e => e.Place).ToList();
            // If no one placed, every entry gets 0.
            if (ranked.Count == 0) return mito;

            long reserved = 0;
            // Second and third take 30 and 10 percent of gross, and first takes the rest. With
            // 4500 that is 1350, 450 and 2700; with only two placed, first gets 3150. Unplaced
            // entries and places after third get 0.
            for (int i = 1; i < Mathf.Min(3, ranked.Count); i++)
            {
                long share = gross * Shares[i] / 100;
                mito[ranked[i].Name] = share;
                reserved += share;
            }
            mito[ranked[0].Name] = gross - reserved;
            return mito;
        }

        public static void ChatLines(PvpRaceResult r)
        {
            // Every entry gets a line in the PvP chat.
            foreach (PvpResultEntry e in r.Entries)
                PvpChat.System(Pvp.Text("11083", e.Name, e.Level, e.Place, e.WagerDelta));

            var mine = r.Mine;
            if (mine == null) return;
            // Three texts for a gain, no change or a loss; a loss is passed as a positive amount.
            string line = mine.WagerDelta > 0 ? Pvp.Text("11084", mine.WagerDelta)
                : mine.WagerDelta == 0 ? Pvp.Text("11085")
                : Pvp.Text("11086", -mine.WagerDelta);
            ChatBox.System(line);
            PvpChat.System(line);
        }

        /// <summary>
        /// Returns null when there is no UiManager or the dialog does not open.
        /// </summary>
        public static NuiView Open(PvpRaceResult r)
        {
            UiManager ui = UiManager.Instance;
            if (!ui) return null;

            NuiView view = ui.Open(r.Team ? TeamDialog : SingleDialog);
            if (!view) return null;
            if (r.Team) FillTeam(view, r); else FillSingle(view, r);
            return view;
        }

        private static void Grade(NuiView v, string prefix, int grade)
        {
            // Shows only the grade and mito markers whose index equals grade, so a grade outside 1
            // to 5 hides all of them.
            for (int g = 1; g <= 5; g++)
            {
                string suffix = Pvp.WagerLetters[g];
                v.SetVisible($"{prefix}GRADE_{suffix}", g == grade);
                v.SetVisible($"{prefix}MITO_{suffix}", g == grade);
            }
        }

        private static string Signed(long d) => Pvp.Text("10214", d);

        /// <summary>
        /// Sets the text only when the element is shown.
        /// </summary>
        private static void Text(NuiView v, string id, bool on, string text)
        { v.SetVisible(id, on); if (on) v.SetText(id, text); }

        private static void FillSingle(NuiView v, PvpRaceResult r)
        {
            Grade(v, "ID_PVP_RESULT_SINGLEBB_", r.Wager);
            v.SetText("ID_PVP_RESULT_SINGLEBB_TITLE_RANK", Pvp.Text("11078"));
            v.SetText("ID_PVP_RESULT_SINGLEBB_TITLE_ID", Pvp.Text("11079"));
            v.SetText("ID_PVP_RESULT_SINGLEBB_TITLE_MITO", Pvp.Text("11080"));
            v.SetText("ID_PVP_RESULT_SINGLEBB_COMMISION", Pvp.Text("11081"));

            // Placed entries come first, by place, then retired entries in their given order. Only
            // the first 16 get rows, and unused rows are hidden.
            List<PvpResultEntry> rows = r.Entries.Where(e => e.Place > 0).OrderBy(e => e.Place)
                .Concat(r.Entries.Where(e => e.Place <= 0)).ToList();
            for (int i = 0; i < 16; i++)
            {
                string n = (i + 1).ToString("00");
                PvpResultEntry e = i < rows.Count ? rows[i] : null;
                // mine picks the highlighted base and name field for the local player's row.
                bool filled = e != null, mine = filled && e.Me, placed = filled && e.Place > 0;

                v.SetVisible($"ID_PVP_RESULT_SINGLEBB_BG{n}", filled);
                v.SetVisible($"ID_PVP_RESULT_SINGLEBB_BASE{n}", filled && !mine);
                v.SetVisible($"ID_PVP_RESULT_SINGLEBB_BASEMINE{n}", mine);
                Text(v, $"ID_PVP_RESULT_SINGLEBB_MYNAME{n}", mine, filled ? e.Name : "");
                Text(v, $"ID_PVP_RESULT_SINGLEBB_OTHERNAME{n}", filled && !mine, filled ? e.Name : "");
                v.SetVisible($"ID_PVP_RESULT_SINGLEBB_RANK{n}", placed);
                v.SetVisible($"ID_PVP_RESULT_SINGLEBB_RANKRETIRE{n}", filled && !placed);
                v.SetVisible($"ID_PVP_RESULT_SINGLEBB_MITOMARK{n}", filled);
                Text(v, $"ID_PVP_RESULT_SINGLEBB_MITO{n}", filled, filled ? Signed(e.WagerDelta) : "");
            }
        }

        private static void FillTeam(NuiView v, PvpRaceResult r)
        {
            Grade(v, "ID_PVP_RESULT_TEAMBB_", r.Wager);
            v.SetText("ID_PVP_RESULT_TEAMBB_COMMITION", Pvp.Text("11081"));
            foreach (string side in new[] { "BLUE", "RED" })
            {
                v.SetText($"ID_PVP_RESULT_TEAMBB_TITLE{side}_RANK", Pvp.Text("11078"));
                v.SetText($"ID_PVP_RESULT_TEAMBB_TITLE{side}_NAME", Pvp.Text("11079"));
                v.SetText($"ID_PVP_RESULT_TEAMBB_TITLE{side}_MITO", Pvp.Text("11080"));
            }
            // Winner 0 is blue and 1 is red. A draw, 2, shows both sides as winners and neither as
            // loser.
            v.SetVisible("ID_PVP_RESULT_TEAMBB_BLUEWIN", r.Winner == 0 || r.Winner == 2);
            v.SetVisible("ID_PVP_RESULT_TEAMBB_BLUELOSE", r.Winner == 1);
            v.SetVisible("ID_PVP_RESULT_TEAMBB_REDWIN", r.Winner == 1 || r.Winner == 2);
            v.SetVisible("ID_PVP_RESULT_TEAMBB_REDLOSE", r.Winner == 0);

            for (int team = 0; team < 2; team++)
            {
                string side = team == 0 ? "BLUE" : "RED";
                // Team 0 fills blue and 1 fills red. Unplaced entries sort as 99, behind every
                // placed one, and at most 8 rows per side are shown.
                List<PvpResultEntry> rows = r.Entries.Where(e => e.Team == team).OrderBy(e => e.Place > 0 ? e.Place : 99).Take(8).ToList();
                bool won = r.Winner == team || r.Winner == 2;
                for (int i = 0; i < 8; i++)
                {
                    string n = (i + 1).ToString("00");
                    PvpResultEntry e = i < rows.Count ? rows[i] : null;
                    bool filled = e != null, mine = filled && e.Me, placed = filled && e.Place > 0;

                    v.SetVisible($"ID_PVP_RESULT_TEAMBB_{side}_MYBASE{n}", mine);
                    Text(v, $"ID_PVP_RESULT_TEAMBB_{side}_NAMEMINE{n}", mine, filled ? e.Name : "");
                    Text(v, $"ID_PVP_RESULT_TEAMBB_{side}_NAMEOTHER{n}", filled && !mine, filled ? e.Name : "");
                    v.SetVisible($"ID_PVP_RESULT_TEAMBB_{side}_RANK{n}", placed);
                    // This position marker is always hidden.
                    v.SetVisible($"ID_PVP_RESULT_TEAMBB_{side}_RANKPOS{n}", false);
                    v.SetVisible($"ID_PVP_RESULT_TEAMBB_{side}_RANKRETIRE{n}", filled && !placed);
                    v.SetVisible($"ID_PVP_RESULT_TEAMBB_{side}_MITOMARK{n}", filled);
                    Text(v, $"ID_PVP_RESULT_TEAMBB_{side}_MITO{n}", filled, filled ? Signed(e.WagerDelta) : "");
                }
                // When the side won, one victory marker is shown per listed row. rows holds at
                // most 8, so markers 9 to 12 stay hidden.
                for (int i = 1; i <= 12; i++)
                    v.SetVisible($"ID_PVP_RESULT_TEAMBB_{side}_VICTORY{i:00}", won && i <= rows.Count);
            }
        }

        /// <summary>
        /// Percent of gross by place. Payouts reads the second and third entries and gives first
        /// place the rest.
        /// </summary>
        private static readonly int[] Shares = { 60, 30, 10 };
    }
}
