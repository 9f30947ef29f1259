using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PasscodeGen.Services
{
    // ---- Inline (run) formatting ----------------------------------------
    // Only bold survives from the old guide HTML (<strong>), so it is the only
    // inline attribute the renderer needs.  Everything else is dropped.
    internal class TextRun
    {
        /// <summary>
        /// Mutable because Tidy trims the first and last runs in place.
        /// </summary>
        public string Text;
        public bool Bold;
        public TextRun(string text, bool bold) { Text = text; Bold = bold; }
    }

    // ---- Block model ------------------------------------------------------
    internal abstract class GuideBlock { }

    internal class HeadingBlock : GuideBlock
    {                       // <h1>/<h2> section title
        public string Text;
    }

    internal class ParagraphBlock : GuideBlock
    {                       // plain paragraph, intro lead, or signature
        public ParagraphStyle Style = ParagraphStyle.Body;
        public List<TextRun> Runs = new List<TextRun>();
    }

    internal class ListBlock : GuideBlock
    {                       // <ul> / <ol>
        public bool Ordered;
        public List<List<TextRun>> Items = new List<List<TextRun>>();
    }

    internal class TableBlock : GuideBlock
    {                       // <table>
        // Header and body rows hold one run list per cell.
        public List<List<TextRun>> Header = new List<List<TextRun>>();
        public List<List<List<TextRun>>> Rows = new List<List<List<TextRun>>>();
    }

    internal class CalloutBlock : GuideBlock
    {                       // .info-box / .tip-box / .warning-box
        public CalloutKind Kind;
        /// <summary>Marker title. Empty when the box had no -title line.</summary>
        public string Title = string.Empty;
        /// <summary>Everything after the title: paragraphs, lists, nested notes.</summary>
        public List<GuideBlock> Body = new List<GuideBlock>();
    }

    /// <summary>One guide page: its heading and the blocks under it.</summary>
    internal class GuideSection
    {
        public string Title;
        public List<GuideBlock> Blocks = new List<GuideBlock>();
    }

    /// <summary>
    /// Raw text of a .callout-title line.  It is only a carrier between
    /// BuildCallout and ParseBlocks and never reaches the block model.
    /// </summary>
    internal class CalloutTitleBlock : GuideBlock
    {
        /// <summary>
        /// The title is taken out by BuildCallout; any instance that ends up outside a callout is
        /// dropped there and never rendered.
        /// </summary>
        public string Text;
    }

    // =====================================================================
    // HTML → block / run parser
    //
    // Nested <div> notes are handled by tracking depth and matching close
    // tags, so a closing </div> can never desynchronize the current section.
    // =====================================================================
    internal static class GuideHtmlParser
    {
        /// <summary>Parses guide HTML into ordered blocks.</summary>
        public static List<GuideBlock> Parse(string html)
        {
            return ParseBlocks(html ?? string.Empty);
        }

        /// <summary>
        /// A single pass over the text; block tags take their whole matched element, and everything
        /// else builds up as loose text until the next block.
        /// </summary>
        private static List<GuideBlock> ParseBlocks(string html)
        {
            List<GuideBlock> blocks = new List<GuideBlock>();
            StringBuilder loose = new StringBuilder();

            int pos = 0;
            while (pos < html.Length)
            {
                int lt = html.IndexOf('<', pos);
                if (lt < 0) { loose.Append(html, pos, html.Length - pos); break; }
                loose.Append(html, pos, lt - pos);

                var m = TagPattern.Match(html, lt);
                if (!m.Success || m.Index != lt)
                {               // stray '<', keep it as text
                    loose.Append('<');
                    pos = lt + 1;
                    continue;
                }

                string name = m.Groups[2].Value.ToLowerInvariant();
                bool isClose = m.Groups[1].Value.Length > 0;
                if (!isClose && BlockTags.Contains(name))
                {
                    FlushLooseText(blocks, loose);

                    int contentStart = m.Index + m.Length;
                    // With no matching close, the block runs to the end of the input and parsing
                    // stops after it.
                    int close = FindMatchingClose(html, name, contentStart);
                    string inner = close < 0
                        ? html.Substring(contentStart)
                        : html.Substring(contentStart, close - contentStart);

                    GuideBlock block = BuildBlock(name, m.Groups[3].Value, inner);
                    // A div of no known kind wraps blocks of its own, which are parsed in place
                    // rather than flattened into its paragraph.
                    if (name == "div" && block is ParagraphBlock { Style: ParagraphStyle.Body }) blocks.AddRange(ParseBlocks(inner));
                    else if (block != null) blocks.Add(block);

                    // Continues after the '>' of the close tag so that the close is not read again
                    // as loose text.
                    pos = close < 0 ? html.Length : SkipTag(html, close);
                }
                else
                {
                    // Inline tags stay in the loose buffer so ParseRuns can still see bold
                    // markers.
                    loose.Append(m.Value);          // inline tag, keep for run parsing
                    pos = m.Index + m.Length;
                }
            }
            FlushLooseText(blocks, loose);
            return blocks;
        }

        /// <summary>
        /// Loose text that sits directly under a wrapper div (the sample "guide
        /// reset" div has none, but guard anyway) becomes a paragraph.
        /// </summary>
        private static void FlushLooseText(List<GuideBlock> blocks, StringBuilder loose)
        {
            string s = loose.ToString();
            loose.Length = 0;
            // Text that is only tags or whitespace is dropped instead of becoming an empty
            // paragraph.
            if (string.IsNullOrWhiteSpace(StripTags(s))) return;

            ParagraphBlock para = new ParagraphBlock();
            para.Runs.AddRange(ParseRuns(s));
            if (para.Runs.Count > 0) blocks.Add(para);
        }

        private static GuideBlock BuildBlock(string name, string attributes, string inner)
        {
            string cls = GetClass(attributes);

            switch (name)
            {
                case "h1":
                case "h2":
                    // Headings keep no bold; PlainText flattens runs to a string.
                    return new HeadingBlock { Text = PlainText(inner) };

                case "p":
                {
                    var para = new ParagraphBlock
                    {
                        Style = cls.IndexOf("sign", StringComparison.OrdinalIgnoreCase) >= 0
                            ? ParagraphStyle.Sign : ParagraphStyle.Body
                    };
                    para.Runs.AddRange(ParseRuns(inner));
                    // Paragraphs, list items and divs with no visible text produce no block, so
                    // returning null here is normal.
                    return para.Runs.Count > 0 ? (GuideBlock)para : null;
                }

                case "ul":
                case "ol":
                {
                    var list = new ListBlock { Ordered = name == "ol" };
                    foreach (string item in ExtractAll(inner, "li"))
                    {
                        var runs = ParseRuns(item);
                        if (runs.Count > 0) list.Items.Add(runs);
                    }
                    return list.Items.Count > 0 ? (GuideBlock)list : null;
                }

                case "table":
                    return BuildTable(inner);

                case "div":
                {
                    // Class tests are substring matches in order: "intro" wins over "-title",
                    // which wins over the box kinds, so a class with several of these takes the
                    // first match.
                    if (cls.IndexOf("intro", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        var lead = new ParagraphBlock { Style = ParagraphStyle.Intro };
                        lead.Runs.AddRange(ParseRuns(inner));
                        return lead.Runs.Count > 0 ? (GuideBlock)lead : null;
                    }
                    if (cls.IndexOf("-title", StringComparison.OrdinalIgnoreCase) >= 0)
                        return new CalloutTitleBlock { Text = PlainText(inner) };
                    if (cls.IndexOf("info-box", StringComparison.OrdinalIgnoreCase) >= 0)
                        return BuildCallout(CalloutKind.Info, inner);
                    if (cls.IndexOf("tip-box", StringComparison.OrdinalIgnoreCase) >= 0)
                        return BuildCallout(CalloutKind.Tip, inner);
                    if (cls.IndexOf("warning-box", StringComparison.OrdinalIgnoreCase) >= 0)
                        return BuildCallout(CalloutKind.Warning, inner);

                    // Unknown div: its text as a paragraph, which ParseBlocks parses again as blocks
                    var plain = new ParagraphBlock();
                    plain.Runs.AddRange(ParseRuns(inner));
                    return plain.Runs.Count > 0 ? (GuideBlock)plain : null;
                }

                default:
                    return null;
            }
        }

        private static GuideBlock BuildCallout(CalloutKind kind, string inner)
        {
            var box = new CalloutBlock { Kind = kind };
            // Callout content is parsed as blocks again, so nested boxes and lists inside a box
            // keep working.
            foreach (GuideBlock child in ParseBlocks(inner))
            {
                var title = child as CalloutTitleBlock;
                if (title != null)
                {
                    // Only the first title line is kept; later title lines are dropped silently.
                    if (box.Title.Length == 0) box.Title = title.Text;
                    continue;
                }
                box.Body.Add(child);
            }
            return box;
        }

        private static GuideBlock BuildTable(string inner)
        {
            var table = new TableBlock();
            foreach (string row in ExtractAll(inner, "tr"))
            {
                List<string> ths = ExtractAll(row, "th");
                // Only the first row with th cells becomes the header; a later th-only row has no
                // td cells and is skipped.
                if (ths.Count > 0 && table.Header.Count == 0)
                {
                    foreach (string th in ths) table.Header.Add(ParseRuns(th));
                    continue;
                }
                List<string> tds = ExtractAll(row, "td");
                if (tds.Count == 0) continue;

                var cells = new List<List<TextRun>>();
                foreach (string td in tds) cells.Add(ParseRuns(td));
                table.Rows.Add(cells);
            }
            // A table with neither header nor rows makes no block.
            return (table.Header.Count == 0 && table.Rows.Count == 0) ? null : (GuideBlock)table;
        }

        // ---- Tag walking ---------------------------------------------------

        /// <summary>
        /// Collects the inner content of every &lt;tag&gt; element, skipping
        /// over tags that contain that one so nested lists/cells stay whole.
        /// </summary>
        private static List<string> ExtractAll(string html, string tag)
        {
            var results = new List<string>();
            int pos = 0;
            while (pos < html.Length)
            {
                // Tags of any other name are stepped over, but a matched element's full contents
                // are skipped, so nested lists do not yield their inner li as separate items.
                var m = TagPattern.Match(html, pos);
                if (!m.Success) break;
                bool isClose = m.Groups[1].Value.Length > 0;
                string name = m.Groups[2].Value;

                if (!isClose && string.Equals(name, tag, StringComparison.OrdinalIgnoreCase))
                {
                    int contentStart = m.Index + m.Length;
                    int close = FindMatchingClose(html, tag, contentStart);
                    if (close < 0)
                    {
                        results.Add(html.Substring(contentStart));
                        break;
                    }
                    results.Add(html.Substring(contentStart, close - contentStart));
                    pos = SkipTag(html, close);
                }
                else
                {
                    pos = m.Index + m.Length;
                }
            }
            return results;
        }

        /// <summary>
        /// Finds the index of the close tag that ends &lt;tag&gt; whose content
        /// starts at <paramref name="from"/>.  Nested opens of the same tag
        /// raise the depth, so intermediate closes are ignored until the
        /// matching one is found.
        /// </summary>
        private static int FindMatchingClose(string html, string tag, int from)
        {
            // Starts at 1 because the opening tag has already been consumed. Example:
            // "<div><div></div></div>" goes 2, then 1, then returns at the outer close.
            int depth = 1;
            int pos = from;
            while (pos < html.Length)
            {
                var m = TagPattern.Match(html, pos);
                if (!m.Success) return -1;

                if (string.Equals(m.Groups[2].Value, tag, StringComparison.OrdinalIgnoreCase))
                {
                    if (m.Groups[1].Value.Length > 0)
                    {
                        depth--;
                        if (depth == 0) return m.Index;
                    }
                    else if (!m.Groups[3].Value.TrimEnd().EndsWith("/"))
                    {
                        depth++;
                    }
                }
                pos = m.Index + m.Length;
            }
            return -1;
        }

        private static int SkipTag(string html, int closeIndex)
        {
            int gt = html.IndexOf('>', closeIndex);
            return gt < 0 ? html.Length : gt + 1;
        }

        private static string GetClass(string attributes)
        {
            if (string.IsNullOrEmpty(attributes)) return string.Empty;
            // Only quoted class values are read; an unquoted class gives an empty string and the
            // element is treated as having no class.
            var m = Regex.Match(attributes, "class\\s*=\\s*['\"]([^'\"]*)['\"]",
                RegexOptions.IgnoreCase);
            return m.Success ? m.Groups[1].Value : string.Empty;
        }

        // ---- Inline runs ---------------------------------------------------

        /// <summary>
        /// Turns an HTML fragment into bold / normal runs.  &lt;strong&gt; and
        /// &lt;b&gt; toggle bold, &lt;br&gt; becomes a space, and every other
        /// tag is discarded (its text content survives).
        /// </summary>
        public static List<TextRun> ParseRuns(string html)
        {
            var runs = new List<TextRun>();
            if (string.IsNullOrEmpty(html)) return runs;

            var text = new StringBuilder();
            bool bold = false;

            Action flush = () =>
            {
                if (text.Length == 0) return;
                runs.Add(new TextRun(Decode(text.ToString()), bold));
                text.Length = 0;
            };

            int pos = 0;
            while (pos < html.Length)
            {
                int lt = html.IndexOf('<', pos);
                if (lt < 0) { text.Append(html, pos, html.Length - pos); break; }
                text.Append(html, pos, lt - pos);

                var m = TagPattern.Match(html, lt);
                if (!m.Success || m.Index != lt)
                {
                    text.Append('<');
                    pos = lt + 1;
                    continue;
                }

                string name = m.Groups[2].Value.ToLowerInvariant();
                bool isClose = m.Groups[1].Value.Length > 0;

                if (name == "b" || name == "strong")
                {
                    flush();
                    // Bold is a flag and not a count, so "<b><b>x</b>y</b>" renders y in normal
                    // weight.
                    bold = !isClose;
                }
                else if (name == "br")
                {
                    // Line breaks become spaces because the runs are rendered on one line; Tidy
                    // later merges runs of spaces.
                    text.Append(' ');
                }

                pos = m.Index + m.Length;
            }
            flush();
            return Tidy(runs);
        }

        /// <summary>
        /// Collapses the source's wrapped lines (runs of whitespace become one
        /// space) and drops runs that end up empty.
        /// </summary>
        private static List<TextRun> Tidy(List<TextRun> runs)
        {
            var result = new List<TextRun>();
            foreach (TextRun run in runs)
            {
                // Whitespace is collapsed per run, so spaces at run boundaries can survive as one
                // space on each side.
                string t = Regex.Replace(run.Text, "\\s+", " ");
                if (t.Length == 0) continue;
                result.Add(new TextRun(t, run.Bold));
            }
            while (result.Count > 0)
            {
                result[0].Text = result[0].Text.TrimStart();
                if (result[0].Text.Length > 0) break;
                result.RemoveAt(0);
            }
            while (result.Count > 0)
            {
                int last = result.Count - 1;
                result[last].Text = result[last].Text.TrimEnd();
                if (result[last].Text.Length > 0) break;
                result.RemoveAt(last);
            }
            return result;
        }

        /// <summary>Plain text of an inline fragment, with inline tags removed.</summary>
        public static string PlainText(string html)
        {
            var sb = new StringBuilder();
            foreach (TextRun run in ParseRuns(html)) sb.Append(run.Text);
            return sb.ToString();
        }

        private static string StripTags(string html)
        {
            return TagPattern.Replace(html ?? string.Empty, string.Empty);
        }

        private static string Decode(string text)
        {
            // Numeric entities accept decimal and x-prefixed hex; bad numbers or code points out
            // of range decode to nothing, and unknown named entities are left as written.
            string s = Regex.Replace(text, "&(#?)([a-zA-Z0-9]+);", m =>
            {
                string body = m.Groups[2].Value;
                if (m.Groups[1].Value.Length > 0)
                {
                    int code;
                    bool ok = body.StartsWith("x", StringComparison.OrdinalIgnoreCase)
                        ? int.TryParse(body.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                        : int.TryParse(body, NumberStyles.Integer, CultureInfo.InvariantCulture, out code);
                    if (!ok) return string.Empty;
                    try
                    {
                        return char.ConvertFromUtf32(code);
                    }
                    catch
                    {
                        return string.Empty;
                    }
                }
                string named;
                return NamedEntities.TryGetValue(body, out named) ? named : m.Value;
            });
            return RemovePictographs(s);
        }

        private static string RemovePictographs(string text)
        {
            StringBuilder clean = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                int code = c;
                // Any surrogate half is dropped, so every character outside the Basic Multilingual
                // Plane is removed, along with variation selectors and U+2100 to U+2BFF, a range
                // that also covers arrows and math symbols.
                bool isPictograph = char.IsSurrogate(c) ||
                    code == 0xfe0e || code == 0xfe0f ||
                    (code >= 0x2100 && code <= 0x2bff);
                if (!isPictograph) clean.Append(c);
            }
            return clean.ToString();
        }

        #region Entity tables

        /// <summary>
        /// Group 1 is the slash of a close tag, group 2 the name, group 3 the raw attributes. A
        /// '&gt;' inside an attribute value ends the match early.
        /// </summary>
        private static readonly Regex TagPattern = new Regex(
            "<\\s*(/?)\\s*([a-zA-Z0-9]+)([^>]*)>", RegexOptions.Compiled);

        // Tags that start a block of their own.
        private static readonly HashSet<string> BlockTags = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "h1", "h2", "p", "ul", "ol", "table", "div"
        };

        // Named entities seen in the guides, plus the common rest.
        private static readonly Dictionary<string, string> NamedEntities =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "amp", "&" }, { "lt", "<" }, { "gt", ">" },
                { "quot", "\"" }, { "apos", "'" },
                { "nbsp", " " }, { "mdash", "—" }, { "ndash", "–" },
                { "hellip", "…" }, { "copy", "©" }, { "deg", "°" },
                { "laquo", "«" }, { "raquo", "»" },
                { "lsquo", "‘" }, { "rsquo", "’" },
                { "ldquo", "“" }, { "rdquo", "”" }
            };

        #endregion
    }
}
