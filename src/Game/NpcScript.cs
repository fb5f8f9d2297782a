using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DriftCity.Game
{
    /// <summary>
    /// Reads NPC dialogue markup into pages, by the tags UndercityEntrance writes and
    /// UndercityData reads: <c>&lt;pimg IMAGE&gt;</c> the portrait, <c>&lt;name NAME&gt;</c> the
    /// speaker, <c>&lt;text LINE&gt;</c> one line, <c>&lt;next&gt;</c> a page break. Callers that
    /// want &lt;sub_text&gt; lines rewrite them to &lt;text&gt; first; $name is left for them too.
    /// </summary>
    public static class NpcScript
    {
        /// <summary>Group 1 is the tag name, group 2 everything after it up to the closing '&gt;'.</summary>
        private static readonly Regex Tag = new Regex(@"<(\w+)\s*([^>]*)>", RegexOptions.Compiled);

        /// <summary>
        /// Only tags are read; text outside them and unknown tags are ignored. The speaker and
        /// portrait carry over to the following pages until another tag changes them, since a
        /// script names them once before all its pages. Pages without lines are dropped, so an
        /// empty script gives no page at all.
        /// </summary>
        public static List<ScriptPage> Parse(string markup)
        {
            var pages = new List<ScriptPage>();
            var page = new ScriptPage();
            foreach (Match m in Tag.Matches(markup ?? ""))
            {
                string value = m.Groups[2].Value.Trim();
                switch (m.Groups[1].Value.ToLowerInvariant())
                {
                    case "name": page.Speaker = value.Length > 0 ? value : null; break;
                    case "pimg": page.Portrait = value.Length > 0 ? value : null; break;
                    case "text": page.Lines.Add(value); break;
                    case "next":
                        if (page.Lines.Count > 0) pages.Add(page);
                        page = new ScriptPage { Speaker = page.Speaker, Portrait = page.Portrait };
                        break;
                }
            }
            if (page.Lines.Count > 0) pages.Add(page);
            return pages;
        }
    }
}
