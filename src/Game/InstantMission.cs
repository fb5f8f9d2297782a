/*
 * Loads the instant mission rows of instant_client.tdf into a static cache on first use and
 * evaluates their reward formulas. InstantRow.All turns each table row into typed fields and a
 * list of posts. ExpFor and MitoFor pass a row's formula text and a level to InstantFormula.Eval.
 * Eval is a recursive-descent parser: Expr, Term, Power and Atom share one string position passed
 * by reference, and each leaves that position just past what it consumed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DriftCity.Game
{
    /// <summary>One row of instant_client.tdf. Rows with fewer than 16 fields are skipped; every field from
    /// 16 on is a post. ExpText and MitoText are formulas evaluated at the player's level.</summary>
    public sealed class InstantRow
    {
        /// <summary>
        /// Skipped rows still advance r, so this is the source row number, not the row's place in
        /// All.
        /// </summary>
        public int Index;          // the row's own position in the table
        public string Type;
        public string Category;
        public string Title, Ment;
        public string Kind;
        public string ExpText, MitoText;
        public int MinLevel, MaxLevel, Minutes, Count;
        public bool Flag;
        public int PostExp, PostMito, CompleteExp, MaxPosts;
        public List<string> Posts = new List<string>();    // fields 16 on, blanks and n/a skipped

        /// <summary>
        /// Filled on the first read of All and returned unchanged afterwards, so the table is read
        /// only once.
        /// </summary>
        static List<InstantRow> rows;
        public bool IsPatrol { get { return Type == "patrol"; } }
        /// <summary>
        /// Any Kind beginning with party_move counts, whatever follows the prefix.
        /// </summary>
        public bool IsParty { get { return Kind.StartsWith("party_move"); } }

        public bool FitsLevel(int level) { return level >= MinLevel && level <= MaxLevel; }
        public long ExpFor(int level) { return (long)InstantFormula.Eval(ExpText, level); }
        public long MitoFor(int level) { return (long)InstantFormula.Eval(MitoText, level); }

        public static List<InstantRow> All
        {
            get
            {
                if (rows != null) return rows;
                rows = new List<InstantRow>();
                var src = MissionTables.Read("instant_client.tdf");
                for (int r = 0; r < src.Count; r++)
                {
                    var q = src[r];
                    // Rows with fewer than 16 fields or an empty first field are dropped, but they
                    // still use up an Index value.
                    if (q.Length < 16 || string.IsNullOrEmpty(q[0])) continue;
                    var row = new InstantRow
                    {
                        Index = r,      // the row's own position
                        Type = q[0].Trim(), MinLevel = MissionTables.Int(q, 1, 0), MaxLevel = MissionTables.Int(q, 2, 1000),
                        Category = q[4].Trim(), Title = q[5].Trim(), Flag = q[6].Trim().Equals("True", StringComparison.OrdinalIgnoreCase),
                        Minutes = MissionTables.Int(q, 7, 0), Ment = q[8], Kind = q[9].Trim(),
                        Count = MissionTables.Int(q, 10, 0),
                        ExpText = q[12].Trim(), MitoText = q[13].Trim(),
                        PostExp = MissionTables.Int(q, 12, 0), PostMito = MissionTables.Int(q, 13, 0),
                        CompleteExp = MissionTables.Int(q, 14, 0), MaxPosts = MissionTables.Int(q, 15, 0),
                    };
                    // Every field from 16 to the end of the row is a candidate post; each is
                    // trimmed before the blank and n/a checks.
                    for (int i = 16; i < q.Length; i++)
                    { var p = q[i].Trim(); if (p.Length > 0 && p != "n/a") row.Posts.Add(p); }
                    rows.Add(row);
                }
                return rows;
            }
        }
    }

    /// <summary>Evaluates the instant_client.tdf ExpText / MitoText formulas ("{Level}*{Level}*INT(7.1)" …)
    /// with {Level} substituted. Plain numbers are returned as they are; anything unparsable gives 0, and
    /// negative results are clamped to 0.</summary>
    public static class InstantFormula
    {
        public static double Eval(string text, int level)
        {
            if (string.IsNullOrWhiteSpace(text) || text == "n/a") return 0;
            // A plain number is returned before substitution, so "12" gives 12 at every level.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double plain)) return plain;
                // For example, at level 3 "{Level}*{Level}*INT(7.1)" becomes "3*3*INT(7.1)", which
                // evaluates to 9*7 = 63.
                var norm = text.Replace("{Level}", level.ToString(CultureInfo.InvariantCulture)).Replace(" ", "");
            if (norm.Contains("{")) return 0;   // an unsubstituted {Variable}
            int p = 0;
            // A result counts only if the parser consumed the whole string, so trailing text such
            // as "3)" gives 0. An empty operand or a malformed number throws, and that also gives
            // 0.
            try { double v = Expr(norm, ref p); return p == norm.Length ? Math.Max(0, v) : 0; }
            catch (Exception) { return 0; }
        }

        // expr = term (('+'|'-') term)*    term = power (('*'|'/') power)*
        // power = atom ['^' power]         atom = ['-'] (number | INT( expr ) | '(' expr ')')
        static double Expr(string s, ref int p)
        {
            double v = Term(s, ref p);
            while (p < s.Length && (s[p] == '+' || s[p] == '-')) { char o = s[p++]; double r = Term(s, ref p); v = o == '+' ? v + r : v - r; }
            return v;
        }
        static double Term(string s, ref int p)
        {
            double v = Power(s, ref p);
            // Division by zero yields 0 instead of infinity.
            while (p < s.Length && (s[p] == '*' || s[p] == '/')) { char o = s[p++]; double r = Power(s, ref p); v = o == '*' ? v * r : (r == 0 ? 0 : v / r); }
            return v;
        }
        static double Power(string s, ref int p)
        {
            double v = Atom(s, ref p);
            // Recursing into Power makes ^ right-associative: 2^3^2 is 2^9 = 512.
            if (p < s.Length && s[p] == '^') { p++; v = Math.Pow(v, Power(s, ref p)); }
            return v;
        }
        static double Atom(string s, ref int p)
        {
            if (s.Length - p >= 4 && string.Compare(s, p, "INT(", 0, 4, StringComparison.OrdinalIgnoreCase) == 0)
            { p += 4; double v = Expr(s, ref p); p++; return Math.Floor(v); }
            if (s[p] == '(') { p++; double v = Expr(s, ref p); p++; return v; }
            // Unary minus is applied inside Atom, before ^ is seen, so -2^2 evaluates to 4.
            if (s[p] == '-') { p++; return -Atom(s, ref p); }
            int start = p;
            while (p < s.Length && (char.IsDigit(s[p]) || s[p] == '.')) p++;
            // Only digits and dots are gathered here. A token like "1.2.3" throws a
            // FormatException, which Eval catches and turns into 0.
            return double.Parse(s.Substring(start, p - start), CultureInfo.InvariantCulture);
        }
    }
}
