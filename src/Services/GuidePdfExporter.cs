/*
 * Renders the guide's sections to a PDF by printing through an installed PDF printer with
 * print-to-file set, then waits for the spooled file to appear on disk. On the first PrintPage
 * call, every block is turned into atoms, which are fixed-height horizontal slices that each carry
 * their own draw delegate, measured with the printer's Graphics. Paginate then groups the atoms
 * into pages, honouring section breaks, keep-with-next chains, unbroken callouts and repeated
 * table headers. Printing emits a cover, a contents page whose page numbers come from that
 * pagination, and then the content pages, each with a running header and footer. Fonts and the
 * logo exist only for one Export call, and the draw delegates read them while printing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace PasscodeGen.Services
{
    // Writes the user guide out as a PDF file.
    //
    // Windows' built-in "Microsoft Print to PDF" printer (or another installed PDF printer)
    // is used: DrawString draws real text, so the PDF text is selectable and searchable
    // rather than scanned images.
    internal class GuidePdfExporter
    {
        /// <summary>
        /// 827 × 1169 hundredths of an inch is 8.27 × 11.69 inches, which is A4. The same numbers
        /// are passed to PaperSize, which also counts in hundredths of an inch.
        /// </summary>
        const float PageWidth = 827f;      // A4, in hundredths of an inch
        const float PageHeight = 1169f;

        const float MarginLeft = 82f;      // about 2.1 cm
        const float MarginRight = 82f;
        /// <summary>
        /// The running header is drawn inside this margin, at MarginTop - 56 (48 from the top
        /// edge), with its rule just below it.
        /// </summary>
        const float MarginTop = 104f;
        /// <summary>
        /// ContentBottom is 1169 - 108 = 1061. The page-number label sits at 1061 + 34 = 1095, with
        /// a rule 14 above it.
        /// </summary>
        const float MarginBottom = 108f;

        /// <summary>
        /// Layout measures with the same fonts it draws with, so widths and heights follow whatever
        /// face is actually used for this family.
        /// </summary>
        const string FontFamily = "Segoe UI";

        // Palette.
        static readonly Color Green = Color.FromArgb(76, 175, 80);
        static readonly Color GreenDark = Color.FromArgb(46, 125, 50);
        static readonly Color GreenDeep = Color.FromArgb(27, 94, 32);
        static readonly Color TextColor = Color.FromArgb(28, 28, 28);
        static readonly Color MutedColor = Color.FromArgb(105, 105, 105);
        static readonly Color RuleColor = Color.FromArgb(206, 206, 206);
        static readonly Color ZebraColor = Color.FromArgb(241, 248, 233);

        /// <summary>
        /// There is one colour set per callout kind. TitleColourFor, BackgroundFor and BarFor pick
        /// from these sets, and any kind other than Info or Tip gets the Warn set.
        /// </summary>
        static readonly Color InfoBg = Color.FromArgb(227, 242, 253);
        static readonly Color InfoBar = Color.FromArgb(25, 118, 210);
        static readonly Color InfoTitle = Color.FromArgb(13, 71, 161);

        static readonly Color TipBg = Color.FromArgb(255, 248, 225);
        static readonly Color TipBar = Color.FromArgb(255, 160, 0);
        static readonly Color TipTitle = Color.FromArgb(230, 81, 0);

        static readonly Color WarnBg = Color.FromArgb(255, 235, 238);
        static readonly Color WarnBar = Color.FromArgb(211, 47, 47);
        static readonly Color WarnTitle = Color.FromArgb(198, 40, 40);

        // Built once. Generic typographic so measured widths carry no extra padding, and
        // NoWrap because the atoms already do their own wrapping word by word.
        static readonly StringFormat TextFormat = BuildTextFormat();

        /// <summary>
        /// These fonts are created by CreateFonts just before printing and disposed once Print
        /// returns. The atoms' draw delegates read these fields when they run, so the fonts must
        /// stay alive for the whole print job.
        /// </summary>
        Font fBody, fBodyBold, fIntro, fSign, fSignBold;
        Font fHeading, fSectionTitle, fSectionNumber;
        Font fTable, fTableBold, fTableHead;
        Font fCalloutTitle;
        Font fCoverTitle, fCoverSub, fCoverKicker;
        Font fPageFurniture;
        Font fTocEntry, fTocEntryBold;

        /// <summary>
        /// The list is kept by reference. Layout reads it only when printing starts, inside the
        /// first PrintPage call.
        /// </summary>
        readonly List<GuideSection> sections;
        /// <summary>
        /// The version is shown on the cover, in the contents note and in every running header.
        /// </summary>
        readonly string version;
        /// <summary>
        /// This is null when no icon file was found or it failed to load. The cover then starts its
        /// title higher up instead.
        /// </summary>
        Image logo;

        // Built ahead of time, so it is known how many pages there will be and sections can
        // be referred to on the contents page (which comes first) by page number.
        List<Atom> atoms;
        /// <summary>
        /// Holds content pages only. pages[0] is printed page 3, because the cover and contents
        /// come first.
        /// </summary>
        List<List<Atom>> pages;
        /// <summary>
        /// For each section, the printed page number (cover = 1) on which its title atom lands,
        /// indexed like sections.
        /// </summary>
        int[] sectionStartPage;
        /// <summary>
        /// Counts PrintPage calls, so after its increment it is the 1-based page being drawn.
        /// Export resets it so that a second export starts again from the cover.
        /// </summary>
        int printedPage;

        // Incremented for every callout, so its atoms can be recognised as one box.
        int nextCalloutId;

        // Usable width of the text block.
        float ContentWidth { get { return PageWidth - MarginLeft - MarginRight; } }

        // Bottom edge of the text block.
        float ContentBottom { get { return PageHeight - MarginBottom; } }

        /// <summary>
        /// The constructor only stores its inputs; nothing is measured until a page is printed.
        /// </summary>
        public GuidePdfExporter(List<GuideSection> sections, string version)
        {
            this.sections = sections;
            this.version = version;
        }

        /// <summary>
        /// Looks for images/icon.png under the startup folder, the application base folder and the
        /// current directory, in that order, and takes the first file that exists. Any failure
        /// while reading it yields null, so a missing or unreadable file leaves the cover without a
        /// logo rather than stopping the export.
        /// </summary>
        static Image LoadCoverLogo()
        {
            try
            {
                string[] folders = { Application.StartupPath, AppDomain.CurrentDomain.BaseDirectory, Directory.GetCurrentDirectory() };
                foreach (string folder in folders)
                {
                    // An empty folder entry is skipped, since combining it would produce a path
                    // relative to the working folder.
                    if (string.IsNullOrEmpty(folder)) continue;
                    string path = Path.Combine(folder, "images", "icon.png");
                    if (File.Exists(path))
                    {
                        // The stream is closed after loading, so a copy is returned: an image read
                        // from a stream needs that stream for as long as it is used.
                        using (FileStream s = new FileStream(path, FileMode.Open, FileAccess.Read))
                        using (Image loaded = Image.FromStream(s))
                        {
                            return new Bitmap(loaded);
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns true once the PDF exists with content; on false, error holds a message for the
        /// user. The steps run in order: choose a printer, clear the target file, reset layout
        /// state, print, then poll for the written file.
        /// </summary>
        public bool Export(string filePath, out string error)
        {
            error = null;

            string pdfPrinter = FindPdfPrinter();
            if (pdfPrinter == null)
            {
                error = "No PDF printer is installed on this computer.\r\n\r\n" +
                    "Windows 10 and 11 include one called \"Microsoft Print to PDF\". You can switch it on " +
                    "under Windows Features, or install a free PDF printer, and then try again.";
                return false;
            }

            // Any old file is removed first. WaitForFile treats an existing non-empty file as
            // success, so a leftover file from an earlier export would otherwise be accepted at
            // once.
            try
            {
                if (File.Exists(filePath)) File.Delete(filePath);
            }
            catch (Exception ex)
            {
                error = "That file cannot be replaced - it may be open in another program.\r\n\r\n" + ex.Message;
                return false;
            }

            // These are cleared so that PrintPage rebuilds atoms and pages from the current
            // sections on its first call.
            atoms = null;
            pages = null;
            printedPage = 0;

            try
            {
                using (PrintDocument doc = new PrintDocument())
                {
                    doc.DocumentName = "BRIMEVIA ONE Studio User Guide";
                    doc.OriginAtMargins = true;  // (0,0) is the top-left corner of the paper
                    doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                    doc.DefaultPageSettings.Landscape = false;
                    // A fixed A4 size matching PageWidth and PageHeight, so the drawing
                    // coordinates line up with the paper.
                    doc.DefaultPageSettings.PaperSize = new PaperSize("A4", (int)PageWidth, (int)PageHeight);

                    doc.PrinterSettings.PrinterName = pdfPrinter;
                    doc.PrinterSettings.PrintToFile = true;   // skips the Save As dialog
                    // The PDF printer writes its output to this path instead of asking where to
                    // save.
                    doc.PrinterSettings.PrintFileName = filePath;
                    doc.PrintController = new StandardPrintController();  // no print progress dialog
                    doc.PrintPage += PrintPage;

                    // Fonts must exist before Print, because the first PrintPage call measures
                    // with them while building the layout.
                    CreateFonts();
                    logo = LoadCoverLogo();
                    try
                    {
                        // Print raises PrintPage once per page on this thread until HasMorePages
                        // is false. Only after that are the fonts and logo released in the finally
                        // block.
                        doc.Print();
                    }
                    finally
                    {
                        DisposeFonts();
                        if (logo != null) { logo.Dispose(); logo = null; }
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown while printing, including any from the page-drawing code, end
                // up here.
                error = UserErrorMessages.Friendly(ex);
                return false;
            }

            // Print returning only means the job was handed over; the file may still be in the
            // middle of being written.
            return WaitForFile(filePath, out error);
        }

        /// <summary>
        /// Prefers the built-in Windows PDF printer, matched by exact name ignoring case. Failing
        /// that, it takes the first installed printer whose name contains "PDF" anywhere, and it
        /// returns null when none does.
        /// </summary>
        static string FindPdfPrinter()
        {
            List<string> printers = PrinterSettings.InstalledPrinters.Cast<string>().ToList();

            string exact = printers.FirstOrDefault(p => p.Equals("Microsoft Print to PDF", StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;

            return printers.FirstOrDefault(p => p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // PrintPage can return before the spooler has finished writing the file to disk.
        static bool WaitForFile(string filePath, out string error)
        {
            // waited counts only the time spent sleeping. Each attempt to open the file also takes
            // time, so the real wait is somewhat longer than the limit.
            int waited = 0;
            int pause = 5;
            // The limit is in milliseconds, so the loop gives up after about 20 seconds of
            // sleeping.
            const int limit = 20000;

            while (true)
            {
                try
                {
                    // Opening with FileShare.None fails while another process still holds the file
                    // open. A successful open with a non-zero length is therefore taken as the
                    // sign that writing is done; any exception just means "try again".
                    using (FileStream s = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        if (s.Length > 0)
                        {
                            error = null;
                            return true;
                        }
                    }
                }
                catch
                {
                }

                // The limit is checked before sleeping, so one last attempt is made after the
                // limit has been reached.
                if (waited >= limit)
                {
                    error = "The PDF did not finish saving. If a \"Save Print Output As\" window appeared, " +
                        "the file may have been saved somewhere else.";
                    return false;
                }

                Thread.Sleep(pause);
                waited += pause;
                // The pause backs off through 5, 10, 20, 40 and 80 ms, then stays at 100 ms per
                // attempt from there on.
                if (pause < 100) pause = Math.Min(100, pause * 2);
            }
        }

        // ------------------------------------------------------------------
        // Printing
        // ------------------------------------------------------------------

        void PrintPage(object sender, PrintPageEventArgs e)
        {
            // PrintDocument calls this once per printed page. Page 1 is the cover, page 2 the
            // contents, and page n ≥ 3 shows pages[n - 3].
            Graphics g = e.Graphics;
            g.PageUnit = GraphicsUnit.Display;  // hundredths of an inch, the printer's own unit
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;

            // The layout is built on the first call only, using this printer Graphics so that text
            // is measured exactly as it will be drawn. It must run before the cover, because the
            // contents page needs sectionStartPage and every footer needs TotalPages.
            if (pages == null)
            {
                BuildDocument(g);
            }

            printedPage++;
            if (printedPage == 1)
            {
                DrawCoverPage(g);
            }
            else if (printedPage == 2)
            {
                DrawContentsPage(g);
            }
            else
            {
                int index = printedPage - 3;
                DrawContentPage(g, index);
            }

            // With 5 content pages, TotalPages is 7, so HasMorePages becomes false after the
            // seventh call and printing stops.
            e.HasMorePages = printedPage < TotalPages;
        }

        int TotalPages
        {
            // Before pagination has run, this is just 2, for the cover and the contents.
            get { return 2 + (pages == null ? 0 : pages.Count); }
        }

        /// <summary>
        /// Sizes are in points. GetHeight(g) converts them to the Graphics unit, hundredths of an
        /// inch, which is why the layout code can add font heights directly to the page constants.
        /// </summary>
        void CreateFonts()
        {
            fBody = new Font(FontFamily, 12f, FontStyle.Regular);
            fBodyBold = new Font(FontFamily, 12f, FontStyle.Bold);
            fIntro = new Font(FontFamily, 13.5f, FontStyle.Bold);
            fSign = new Font(FontFamily, 12f, FontStyle.Italic);
            fSignBold = new Font(FontFamily, 12f, FontStyle.Bold | FontStyle.Italic);

            fHeading = new Font(FontFamily, 16f, FontStyle.Bold);
            fSectionTitle = new Font(FontFamily, 24f, FontStyle.Bold);
            fSectionNumber = new Font(FontFamily, 11f, FontStyle.Bold);

            fTable = new Font(FontFamily, 11f, FontStyle.Regular);
            fTableBold = new Font(FontFamily, 11f, FontStyle.Bold);
            fTableHead = new Font(FontFamily, 11.5f, FontStyle.Bold);

            fCalloutTitle = new Font(FontFamily, 13f, FontStyle.Bold);

            fCoverTitle = new Font(FontFamily, 40f, FontStyle.Bold);
            fCoverSub = new Font(FontFamily, 16f, FontStyle.Regular);
            fCoverKicker = new Font(FontFamily, 13f, FontStyle.Bold);

            fPageFurniture = new Font(FontFamily, 9f, FontStyle.Regular);

            fTocEntry = new Font(FontFamily, 13f, FontStyle.Regular);
            fTocEntryBold = new Font(FontFamily, 13f, FontStyle.Bold);
        }

        void DisposeFonts()
        {
            // Null entries are skipped, so the method also copes with fields that CreateFonts
            // never reached.
            Font[] all = { fBody, fBodyBold, fIntro, fSign, fSignBold, fHeading, fSectionTitle,
                           fSectionNumber, fTable, fTableBold, fTableHead, fCalloutTitle,
                           fCoverTitle, fCoverSub, fCoverKicker, fPageFurniture, fTocEntry, fTocEntryBold };
            foreach (Font f in all)
            {
                if (f != null) f.Dispose();
            }
        }

        static StringFormat BuildTextFormat()
        {
            StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
            // MeasureTrailingSpaces gives a whitespace-only token (what text ending in spaces
            // produces) a real width. NoWrap keeps DrawString from re-wrapping a part that
            // WrapRuns has already placed.
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            f.Trimming = StringTrimming.None;
            return f;
        }

        // ------------------------------------------------------------------
        // Building atoms
        // ------------------------------------------------------------------

        void BuildDocument(Graphics g)
        {
            // Every atom is appended in reading order, and that order is exactly what Paginate and
            // the page drawing follow.
            atoms = new List<Atom>();
            // Callout ids restart at 0, so each export numbers its boxes from scratch.
            nextCalloutId = 0;

            for (int i = 0; i < sections.Count; i++)
            {
                // Every section begins with a StartsSection atom, which is what makes Paginate
                // open a new page for it.
                AddSectionTitle(g, i);
                // Top-level blocks sit at indent 0, span the full text width and belong to no
                // callout (id -1). The kind passed here never affects colour, because shading only
                // applies to atoms whose id is 0 or above.
                BuildBlocks(g, sections[i].Blocks, 0f, ContentWidth, i, -1, CalloutKind.Info);
            }

            Paginate();
        }

        void AddSectionTitle(Graphics g, int index)
        {
            GuideSection section = sections[index];
            // Sections are numbered from 1 for the reader, so index 0 gives "SECTION 1". The
            // invariant culture keeps the digits plain.
            string kicker = "SECTION " + (index + 1).ToString(CultureInfo.InvariantCulture);
            string title = section.Title;

            float numberHeight = fSectionNumber.GetHeight(g);
            float titleHeight = fSectionTitle.GetHeight(g);
            // The height stacks the kicker, a 6 gap, the title and 18 more. The rule sits 8 into
            // that final 18, which leaves 10 below it before the next atom.
            float height = numberHeight + 6f + titleHeight + 18f;

            atoms.Add(new Atom
            {
                Height = height,
                KeepWithNext = true,
                StartsSection = true,
                SectionIndex = index,
                Draw = delegate(Graphics gr, float x, float y)
                {
                    using (SolidBrush green = new SolidBrush(Green))
                    {
                        gr.DrawString(kicker, fSectionNumber, green, x, y, TextFormat);
                    }
                    using (SolidBrush deep = new SolidBrush(GreenDeep))
                    {
                        gr.DrawString(title, fSectionTitle, deep, x, y + numberHeight + 6f, TextFormat);
                    }
                    using (Pen pen = new Pen(Green, 3f))
                    {
                        float lineY = y + numberHeight + 6f + titleHeight + 8f;
                        // The rule spans the full text width, since section titles are always at
                        // indent 0.
                        gr.DrawLine(pen, x, lineY, x + ContentWidth, lineY);
                    }
                }
            });
        }

        // calloutId is -1 outside a callout; calloutKind is used only for the box's own colours.
        void BuildBlocks(Graphics g, List<GuideBlock> blocks, float indent, float width,
                         int sectionIndex, int calloutId, CalloutKind calloutKind)
        {
            // Dispatches on the concrete block type; a block of any type not listed here produces
            // no output.
            foreach (GuideBlock block in blocks)
            {
                HeadingBlock heading = block as HeadingBlock;
                if (heading != null)
                {
                    AddHeading(g, heading, indent, width, sectionIndex);
                    continue;
                }

                ParagraphBlock paragraph = block as ParagraphBlock;
                if (paragraph != null)
                {
                    AddParagraph(g, paragraph, indent, width, sectionIndex, calloutId, calloutKind);
                    continue;
                }

                ListBlock list = block as ListBlock;
                if (list != null)
                {
                    AddList(g, list, indent, width, sectionIndex, calloutId, calloutKind);
                    continue;
                }

                TableBlock table = block as TableBlock;
                if (table != null)
                {
                    AddTable(g, table, indent, width, sectionIndex);
                    continue;
                }

                CalloutBlock callout = block as CalloutBlock;
                if (callout != null)
                {
                    // A nested callout gets its own id, and its colours come from its own kind.
                    AddCallout(g, callout, indent, width, sectionIndex);
                }
            }
        }

        /// <summary>
        /// Padding atoms draw nothing and only push later atoms down. Paginate drops padding that
        /// has no callout id when it would open a page. Padding that carries a callout id is kept,
        /// because it is part of the box's shading.
        /// </summary>
        void AddSpacer(float height, int sectionIndex, int calloutId, CalloutKind kind)
        {
            atoms.Add(new Atom
            {
                Height = height,
                IsPadding = true,
                SectionIndex = sectionIndex,
                CalloutId = calloutId,
                CalloutKind = kind,
                Draw = delegate { }
            });
        }

        void AddHeading(Graphics g, HeadingBlock heading, float indent, float width, int sectionIndex)
        {
            // This leaves 26 above the heading. Being padding outside a callout, it is dropped
            // when the heading opens a page.
            AddSpacer(26f, sectionIndex, -1, CalloutKind.Info);

            // The line height is 1.15 × the font's height. The underline sits 4 below that, and
            // the atom's height adds 12 in total, leaving 8 under the rule.
            float lineHeight = fHeading.GetHeight(g) * 1.15f;
            string text = heading.Text;

            // KeepWithNext pulls the following 8-high spacer and the first line of what follows
            // onto the same page as the heading.
            atoms.Add(new Atom
            {
                Height = lineHeight + 12f,
                Indent = indent,
                KeepWithNext = true,
                SectionIndex = sectionIndex,
                Draw = delegate(Graphics gr, float x, float y)
                {
                    using (SolidBrush brush = new SolidBrush(GreenDark))
                    {
                        gr.DrawString(text, fHeading, brush, x, y, TextFormat);
                    }
                    // An alpha of 160 out of 255 makes the underline a lighter green than the
                    // heading text.
                    using (Pen pen = new Pen(Color.FromArgb(160, Green), 1.6f))
                    {
                        float lineY = y + lineHeight + 4f;
                        gr.DrawLine(pen, x, lineY, x + width, lineY);
                    }
                }
            });

            AddSpacer(8f, sectionIndex, -1, CalloutKind.Info);
        }

        void AddParagraph(Graphics g, ParagraphBlock paragraph, float indent, float width,
                          int sectionIndex, int calloutId, CalloutKind calloutKind)
        {
            Color colour;
            Font regular;
            Font bold;
            float after;
            bool centred = false;

            // Intro uses one bold font for both plain and bold runs, so bold marks inside it make
            // no visible difference. Sign text is italic, muted and centred, and any other style
            // is ordinary body text.
            switch (paragraph.Style)
            {
                case ParagraphStyle.Intro:
                    regular = fIntro;
                    bold = fIntro;
                    colour = Color.FromArgb(51, 51, 51);
                    after = 20f;
                    break;
                case ParagraphStyle.Sign:
                    regular = fSign;
                    bold = fSignBold;
                    colour = MutedColor;
                    after = 16f;
                    centred = true;
                    break;
                default:
                    regular = fBody;
                    bold = fBodyBold;
                    colour = TextColor;
                    after = 14f;
                    break;
            }

            // Wrapping happens here at build time, so each line's content and height are fixed
            // before pagination begins.
            List<Line> lines = WrapRuns(g, paragraph.Runs, regular, bold, width);
            // Line spacing is 1.34 × the font height. Each wrapped line becomes its own atom, so a
            // paragraph can break between any two of its lines.
            float lineHeight = regular.GetHeight(g) * 1.34f;

            foreach (Line line in lines)
            {
                // Each delegate keeps its own line through this local copy.
                Line captured = line;
                float lineOffset = centred ? Math.Max(0f, (width - captured.Width) / 2f) : 0f;

                atoms.Add(new Atom
                {
                    Height = lineHeight,
                    Indent = indent,
                    SectionIndex = sectionIndex,
                    CalloutId = calloutId,
                    CalloutKind = calloutKind,
                    Draw = delegate(Graphics gr, float x, float y)
                    {
                        DrawLine(gr, captured, x + lineOffset, y, colour);
                    }
                });
            }

            // The gap after the paragraph carries the callout id, so inside a box it is shaded.
            // TrimTrailingSpacers removes it when the paragraph is the last thing in the box.
            AddSpacer(after, sectionIndex, calloutId, calloutKind);
        }

        void AddList(Graphics g, ListBlock list, float indent, float width,
                     int sectionIndex, int calloutId, CalloutKind calloutKind)
        {
            // Item text starts 30 to the right of the marker column, and the marker itself is
            // drawn 6 in from the left.
            const float hang = 30f;
            float textWidth = width - hang;
            float lineHeight = fBody.GetHeight(g) * 1.34f;

            for (int i = 0; i < list.Items.Count; i++)
            {
                List<Line> lines = WrapRuns(g, list.Items[i], fBody, fBodyBold, textWidth);
                // Ordered items are numbered 1., 2. and so on by position; every unordered item
                // gets a bullet.
                string marker = list.Ordered ? (i + 1).ToString(CultureInfo.InvariantCulture) + "." : "•";

                for (int l = 0; l < lines.Count; l++)
                {
                    Line captured = lines[l];
                    bool first = l == 0;

                    atoms.Add(new Atom
                    {
                        Height = lineHeight,
                        Indent = indent,
                        KeepWithNext = first && lines.Count > 1,
                        SectionIndex = sectionIndex,
                        CalloutId = calloutId,
                        CalloutKind = calloutKind,
                        Draw = delegate(Graphics gr, float x, float y)
                        {
                            if (first)
                            {
                                using (SolidBrush brush = new SolidBrush(GreenDark))
                                {
                                    gr.DrawString(marker, fBodyBold, brush, x + 6f, y, TextFormat);
                                }
                            }
                            DrawLine(gr, captured, x + hang, y, TextColor);
                        }
                    });
                }

                // There is 6 between items, and after the last item the extra 10 below is added on
                // top of its 6.
                AddSpacer(6f, sectionIndex, calloutId, calloutKind);
            }

            AddSpacer(10f, sectionIndex, calloutId, calloutKind);
        }

        void AddTable(Graphics g, TableBlock table, float indent, float width, int sectionIndex)
        {
            // The widest of the header and all the rows decides the column count, and shorter rows
            // are padded with empty cells. A table with no cells at all adds nothing, not even its
            // spacers.
            int columnCount = Math.Max(table.Header.Count,
                table.Rows.Count > 0 ? table.Rows.Max(r => r.Count) : 0);
            if (columnCount == 0) return;

            float[] columnWidth = new float[columnCount];
            // Two-column tables give 30% of the width to the first column. With the full text
            // width of 663, that is 198.9 and 464.1. Any other column count shares the width
            // equally.
            if (columnCount == 2)
            {
                columnWidth[0] = width * 0.30f;
                columnWidth[1] = width - columnWidth[0];
            }
            else
            {
                for (int i = 0; i < columnCount; i++) columnWidth[i] = width / columnCount;
            }

            AddSpacer(6f, sectionIndex, -1, CalloutKind.Info);

            // Body rows point back at the header, so it is repeated on each page the table runs onto.
            Atom headerAtom = null;

            if (table.Header.Count > 0)
            {
                float headerLineHeight = fTableHead.GetHeight(g) * 1.3f;

                List<List<Line>> headerLines = new List<List<Line>>();
                float headerHeight = 0f;
                for (int c = 0; c < columnCount; c++)
                {
                    List<TextRun> runs = c < table.Header.Count ? table.Header[c] : new List<TextRun>();
                    // Cells keep 12 of padding on each side, hence 24 off the wrap width. Header
                    // cells use the header font for both plain and bold runs.
                    List<Line> lines = WrapRuns(g, runs, fTableHead, fTableHead, columnWidth[c] - 24f);
                    headerLines.Add(lines);
                    // The row is as tall as its tallest cell: lines × line height, plus 18 added
                    // afterwards, which gives 9 above the text and 9 below it.
                    headerHeight = Math.Max(headerHeight, lines.Count * headerLineHeight);
                }
                headerHeight += 18f;

                // The header atom has KeepWithNext set, so Paginate puts it on the same page as
                // the first body row.
                headerAtom = new Atom
                {
                    Height = headerHeight,
                    Indent = indent,
                    KeepWithNext = true,
                    SectionIndex = sectionIndex,
                    Draw = delegate(Graphics gr, float x, float y)
                    {
                        using (SolidBrush fill = new SolidBrush(GreenDark))
                        {
                            gr.FillRectangle(fill, x, y, width, headerHeight);
                        }
                        float cellX = x;
                        for (int c = 0; c < columnCount; c++)
                        {
                            float lineY = y + 9f;
                            foreach (Line line in headerLines[c])
                            {
                                DrawLine(gr, line, cellX + 12f, lineY, Color.White);
                                lineY += headerLineHeight;
                            }
                            cellX += columnWidth[c];
                        }
                    }
                };

                // The header is added once here. Any repeats on later pages reuse this same atom
                // object.
                atoms.Add(headerAtom);
            }

            float bodyLineHeight = fTable.GetHeight(g) * 1.3f;

            for (int r = 0; r < table.Rows.Count; r++)
            {
                List<List<TextRun>> row = table.Rows[r];

                List<List<Line>> cellLines = new List<List<Line>>();
                float rowHeight = 0f;
                for (int c = 0; c < columnCount; c++)
                {
                    List<TextRun> runs = c < row.Count ? row[c] : new List<TextRun>();
                    List<Line> lines = WrapRuns(g, runs, fTable, fTableBold, columnWidth[c] - 24f);
                    cellLines.Add(lines);
                    rowHeight = Math.Max(rowHeight, lines.Count * bodyLineHeight);
                }
                rowHeight += 18f;

                // Odd-indexed rows (the second, fourth, and so on) get the pale fill.
                bool zebra = (r % 2) == 1;

                atoms.Add(new Atom
                {
                    Height = rowHeight,
                    Indent = indent,
                    SectionIndex = sectionIndex,
                    TableHeader = headerAtom,
                    Draw = delegate(Graphics gr, float x, float y)
                    {
                        if (zebra)
                        {
                            using (SolidBrush fill = new SolidBrush(ZebraColor))
                            {
                                gr.FillRectangle(fill, x, y, width, rowHeight);
                            }
                        }
                        float cellX = x;
                        for (int c = 0; c < columnCount; c++)
                        {
                            float lineY = y + 9f;
                            foreach (Line line in cellLines[c])
                            {
                                DrawLine(gr, line, cellX + 12f, lineY, TextColor);
                                lineY += bodyLineHeight;
                            }
                            cellX += columnWidth[c];
                        }
                        using (Pen pen = new Pen(RuleColor, 1f))
                        {
                            // Each body row ends with a thin rule along its bottom edge.
                            gr.DrawLine(pen, x, y + rowHeight, x + width, y + rowHeight);
                        }
                    }
                });
            }

            // The 22 after the table is dropped if it would open a page.
            AddSpacer(22f, sectionIndex, -1, CalloutKind.Info);
        }

        void AddCallout(Graphics g, CalloutBlock callout, float indent, float width, int sectionIndex)
        {
            // Ids are handed out in build order and shared by every atom inside the box. That
            // shared id is how Paginate measures the box and how DrawCalloutBackgrounds shades it.
            int id = nextCalloutId++;
            const float inset = 22f;
            const float bar = 9f;

            float contentIndent = indent + bar + inset;
            // With the full width of 663, the text starts 31 in (bar 9 + inset 22) and gets 663 -
            // 9 - 44 = 610. That leaves the same 22 inset on both sides of the text.
            float contentWidth = width - bar - 2f * inset;

            AddSpacer(18f, sectionIndex, -1, CalloutKind.Info);  // stands apart from what went before
            AddSpacer(16f, sectionIndex, id, callout.Kind);      // top padding, inside the box

            if (!string.IsNullOrEmpty(callout.Title))
            {
                Color titleColour = TitleColourFor(callout.Kind);
                // The title line is 1.25 × the title font's height plus 4. KeepWithNext keeps it
                // on the page with the first line of the body.
                float height = fCalloutTitle.GetHeight(g) * 1.25f;
                string title = callout.Title;

                atoms.Add(new Atom
                {
                    Height = height + 4f,
                    Indent = contentIndent,
                    KeepWithNext = true,
                    SectionIndex = sectionIndex,
                    CalloutId = id,
                    CalloutKind = callout.Kind,
                    Draw = delegate(Graphics gr, float x, float y)
                    {
                        using (SolidBrush brush = new SolidBrush(titleColour))
                        {
                            gr.DrawString(title, fCalloutTitle, brush, x, y, TextFormat);
                        }
                    }
                });
            }

            // Body blocks inherit this box's id and kind, so their lines and gaps are all shaded
            // as part of it.
            BuildBlocks(g, callout.Body, contentIndent, contentWidth, sectionIndex, id, callout.Kind);

            // This drops the body's own trailing gaps, so the bottom padding is always exactly 16.
            // If the box has no title and no body, the top padding is removed as well, leaving
            // only the 16 below.
            TrimTrailingSpacers(id);
            AddSpacer(16f, sectionIndex, id, callout.Kind);      // bottom padding, inside the box
            AddSpacer(18f, sectionIndex, -1, CalloutKind.Info);  // closes the space around the box
        }

        /// <summary>
        /// Removes atoms from the end while they are padding with this id. It stops at the first
        /// content atom, or at an atom belonging to anything else, so nothing before the box is
        /// removed.
        /// </summary>
        void TrimTrailingSpacers(int calloutId)
        {
            while (atoms.Count > 0)
            {
                Atom last = atoms[atoms.Count - 1];
                if (last.CalloutId != calloutId || !last.IsPadding) break;
                atoms.RemoveAt(atoms.Count - 1);
            }
        }

        /// <summary>
        /// Any kind that is neither Info nor Tip is given the warning colours, here and in the two
        /// methods below.
        /// </summary>
        static Color TitleColourFor(CalloutKind kind)
        {
            switch (kind)
            {
                case CalloutKind.Info: return InfoTitle;
                case CalloutKind.Tip: return TipTitle;
                default: return WarnTitle;
            }
        }

        static Color BackgroundFor(CalloutKind kind)
        {
            switch (kind)
            {
                case CalloutKind.Info: return InfoBg;
                case CalloutKind.Tip: return TipBg;
                default: return WarnBg;
            }
        }

        static Color BarFor(CalloutKind kind)
        {
            switch (kind)
            {
                case CalloutKind.Info: return InfoBar;
                case CalloutKind.Tip: return TipBar;
                default: return WarnBar;
            }
        }

        // ------------------------------------------------------------------
        // Pagination
        // ------------------------------------------------------------------

        void Paginate()
        {
            // Walks the atoms once, placing each at a running y and opening a new page when the
            // atom, its keep-with-next chain or a whole callout would pass ContentBottom. y
            // accumulates the same heights the drawing code later adds, so the positions match.
            pages = new List<List<Atom>>();
            sectionStartPage = new int[sections.Count];

            // The first pass records each callout's total height, including its inner padding, and
            // the index of its first atom (the top padding). These decide below whether the box
            // still fits on the current page.
            Dictionary<int, float> calloutHeight = new Dictionary<int, float>();
            Dictionary<int, int> calloutFirst = new Dictionary<int, int>();
            for (int i = 0; i < atoms.Count; i++)
            {
                int id = atoms[i].CalloutId;
                if (id < 0) continue;

                if (!calloutHeight.ContainsKey(id))
                {
                    calloutHeight[id] = 0f;
                    calloutFirst[id] = i;
                }
                calloutHeight[id] += atoms[i].Height;
            }

            List<Atom> page = new List<Atom>();
            float y = MarginTop;
            float bottom = ContentBottom;
            // pageBody is 1061 - 104 = 957, the most a single page can hold.
            float pageBody = bottom - MarginTop;

            // Every caller first checks that the page has atoms, so no empty page is ever stored.
            Action finishPage = delegate
            {
                pages.Add(page);
                page = new List<Atom>();
                y = MarginTop;
            };

            for (int i = 0; i < atoms.Count; i++)
            {
                Atom atom = atoms[i];

                if (atom.StartsSection)
                {
                    // The cover and the contents take pages 1 and 2.
                    if (page.Count > 0) finishPage();
                    // This is the index of the page the section will start on, plus 3. The first
                    // section lands on page 3, and a section that opens the fourth content page
                    // gets page 6.
                    sectionStartPage[atom.SectionIndex] = pages.Count + 3;
                }
                else if (atom.IsPadding && atom.CalloutId < 0 && page.Count == 0)
                {
                    continue;
                }

                // A callout that fits on one page is never cut between two. One taller than
                // a page has to break across them somewhere, and that is accepted.
                int id = atom.CalloutId;
                if (id >= 0 && calloutFirst.ContainsKey(id) && calloutFirst[id] == i && page.Count > 0)
                {
                    float height = calloutHeight[id];
                    // For example, at y = 900 a box 300 high would reach 1200, past 1061. Since
                    // 300 ≤ 957, the box moves to a new page. A box over 957 stays and breaks
                    // across pages.
                    if (y + height > bottom && height <= pageBody)
                    {
                        finishPage();
                    }
                }

                // A KeepWithNext atom claims its own height plus every following atom up to and
                // including the first one without KeepWithNext that is not padding. A heading
                // therefore takes at least one line of what follows it onto the same page.
                float needed = atom.Height;
                if (atom.KeepWithNext)
                {
                    for (int j = i + 1; j < atoms.Count; j++)
                    {
                        // Example: a section's first heading gives the chain heading + 8 + first
                        // paragraph line. Padding atoms are counted but never end the chain.
                        needed += atoms[j].Height;
                        if (!atoms[j].KeepWithNext && !atoms[j].IsPadding) break;
                    }
                }

                // Only a non-empty page is broken. An atom or chain taller than a page is
                // therefore placed on the fresh page anyway, rather than being pushed from page to
                // page.
                if (page.Count > 0 && y + needed > bottom)
                {
                    finishPage();
                }

                // When a table row opens a page, its header atom is placed first and y moves down
                // by the header's height.
                if (atom.TableHeader != null && page.Count == 0 && !page.Contains(atom.TableHeader))
                {
                    page.Add(atom.TableHeader);
                    y += atom.TableHeader.Height;
                }

                page.Add(atom);
                y += atom.Height;
            }

            // This closes the last page. With no atoms at all, pages stays empty and only the
            // cover and contents are printed.
            if (page.Count > 0) pages.Add(page);
        }

        // ------------------------------------------------------------------
        // Drawing the fixed parts of each page
        // ------------------------------------------------------------------

        void DrawCoverPage(Graphics g)
        {
            // Green band across the top of the page.
            using (System.Drawing.Drawing2D.LinearGradientBrush band = new System.Drawing.Drawing2D.LinearGradientBrush(
                new RectangleF(0, 0, PageWidth, 430f), Green, GreenDeep,
                System.Drawing.Drawing2D.LinearGradientMode.Horizontal))
            {
                // The band covers 430 of the page's 1169 height. The logo, title and subtitle are
                // then drawn over it.
                g.FillRectangle(band, 0f, 0f, PageWidth, 430f);
            }

            // An alpha of 20 makes these circles a faint lightening of the band. Both extend past
            // the right edge of the page, and the first also extends past the top, so only part of
            // each shows.
            using (SolidBrush soft = new SolidBrush(Color.FromArgb(20, 255, 255, 255)))
            {
                g.FillEllipse(soft, PageWidth - 210f, -110f, 340f, 340f);
                g.FillEllipse(soft, PageWidth - 120f, 150f, 200f, 200f);
            }

            float y = 92f;

            if (logo != null)
            {
                try
                {
                    // A failure to draw the logo is ignored so that the cover still prints; the
                    // logo's space is reserved either way.
                    g.DrawImage(logo, MarginLeft, y, 118f, 118f);
                }
                catch
                {
                }
                // With a logo, the title starts at 92 + 148 = 240; without one, it starts at 132.
                y += 148f;
            }
            else
            {
                y += 40f;
            }

            using (SolidBrush white = new SolidBrush(Color.White))
            {
                g.DrawString("BRIMEVIA ONE Studio", fCoverTitle, white, MarginLeft, y, TextFormat);
                y += fCoverTitle.GetHeight(g) + 6f;

                using (SolidBrush softWhite = new SolidBrush(Color.FromArgb(232, 255, 255, 255)))
                {
                    g.DrawString("Set up your BRIMEVIA ONE from the computer screen", fCoverSub,
                        softWhite, MarginLeft, y, TextFormat);
                }
            }

            // This is a fixed position just below the band, independent of where the title text
            // ended.
            y = 508f;
            using (SolidBrush mushroom = new SolidBrush(GreenDeep))
            {
                g.DrawString("USER GUIDE", fCoverKicker, mushroom, MarginLeft, y, TextFormat);
            }
            y += fCoverKicker.GetHeight(g) + 14f;

            using (Pen thread = new Pen(Green, 4f))
            {
                g.DrawLine(thread, MarginLeft, y, MarginLeft + 180f, y);
            }
            y += 30f;

            using (SolidBrush dark = new SolidBrush(TextColor))
            using (Font subtitle = new Font(FontFamily, 21f, FontStyle.Regular))
            {
                g.DrawString("How to use the program, in plain language", subtitle, dark, MarginLeft, y, TextFormat);
                y += subtitle.GetHeight(g) + 26f;
            }

            using (SolidBrush muted = new SolidBrush(MutedColor))
            using (Font blurb = new Font(FontFamily, 13f, FontStyle.Regular))
            {
                g.DrawString("This booklet is the same guide you will find under About in the program.", blurb, muted, MarginLeft, y, TextFormat);
                y += blurb.GetHeight(g) * 1.4f;
                g.DrawString("Every window is covered, one section at a time.", blurb, muted, MarginLeft, y, TextFormat);
            }

            using (SolidBrush base2 = new SolidBrush(GreenDeep))
            {
                g.FillRectangle(base2, 0f, PageHeight - 74f, PageWidth, 74f);
            }
            using (SolidBrush white = new SolidBrush(Color.White))
            {
                string bottomLeft = "Version " + version;
                // The month and year of printing; the invariant culture gives English month names.
                string bottomRight = DateTime.Now.ToString("MMMM yyyy", CultureInfo.InvariantCulture);

                g.DrawString(bottomLeft, fCoverKicker, white, MarginLeft, PageHeight - 52f, TextFormat);

                // The text is measured so that it ends exactly at the right margin.
                SizeF size = g.MeasureString(bottomRight, fCoverKicker, PointF.Empty, TextFormat);
                g.DrawString(bottomRight, fCoverKicker, white, PageWidth - MarginRight - size.Width, PageHeight - 52f, TextFormat);
            }
        }

        void DrawContentsPage(Graphics g)
        {
            // The page numbers listed below are only valid because pagination already ran during
            // the first PrintPage call.
            float y = MarginTop;

            using (SolidBrush title = new SolidBrush(GreenDeep))
            {
                g.DrawString("Contents", fSectionTitle, title, MarginLeft, y, TextFormat);
            }
            y += fSectionTitle.GetHeight(g) + 10f;

            using (Pen pen = new Pen(Green, 3f))
            {
                g.DrawLine(pen, MarginLeft, y, MarginLeft + ContentWidth, y);
            }
            y += 40f;

            // Each contents row takes twice the entry font's height.
            float rowHeight = fTocEntry.GetHeight(g) * 2f;

            for (int i = 0; i < sections.Count; i++)
            {
                string number = (i + 1).ToString(CultureInfo.InvariantCulture);
                string name = sections[i].Title;
                string page = sectionStartPage[i].ToString(CultureInfo.InvariantCulture);

                using (SolidBrush green = new SolidBrush(Green))
                {
                    g.DrawString(number, fTocEntryBold, green, MarginLeft, y, TextFormat);
                }

                float nameX = MarginLeft + 34f;
                using (SolidBrush dark = new SolidBrush(TextColor))
                {
                    g.DrawString(name, fTocEntryBold, dark, nameX, y, TextFormat);
                }

                SizeF nameSize = g.MeasureString(name, fTocEntryBold, PointF.Empty, TextFormat);
                SizeF pageSize = g.MeasureString(page, fTocEntry, PointF.Empty, TextFormat);

                float pageX = MarginLeft + ContentWidth - pageSize.Width;
                float leaderStart = nameX + nameSize.Width + 10f;
                float leaderEnd = pageX - 10f;

                // The dotted leader is drawn only when some gap remains between the title and the
                // page number.
                if (leaderEnd > leaderStart)
                {
                    using (Pen dots = new Pen(Color.FromArgb(170, 170, 170), 1f))
                    {
                        dots.DashStyle = System.Drawing.Drawing2D.DashStyle.Dot;
                        // Placing the dots at 0.72 of the font height puts them near the text
                        // baseline.
                        float lineY = y + fTocEntry.GetHeight(g) * 0.72f;
                        g.DrawLine(dots, leaderStart, lineY, leaderEnd, lineY);
                    }
                }

                using (SolidBrush dark = new SolidBrush(TextColor))
                {
                    g.DrawString(page, fTocEntry, dark, pageX, y, TextFormat);
                }

                y += rowHeight;
            }

            y += 24f;
            using (SolidBrush muted = new SolidBrush(MutedColor))
            using (Font note = new Font(FontFamily, 11f, FontStyle.Italic))
            {
                // Uses the same invariant-culture date, written as day, month name and year.
                g.DrawString("Printed from BRIMEVIA ONE Studio " + version + " on " +
                    DateTime.Now.ToString("d MMMM yyyy", CultureInfo.InvariantCulture) + ".",
                    note, muted, MarginLeft, y, TextFormat);
            }

            // The contents page has no section, so the right side of its running header stays
            // empty.
            DrawPageFurniture(g, 2, null);
        }

        void DrawContentPage(Graphics g, int pageIndex)
        {
            // An out-of-range index draws nothing at all, not even the page furniture.
            if (pages == null || pageIndex < 0 || pageIndex >= pages.Count) return;

            List<Atom> page = pages[pageIndex];

            // The shading is drawn first, so the text drawn afterwards sits on top of it.
            DrawCalloutBackgrounds(g, page);

            float y = MarginTop;
            foreach (Atom atom in page)
            {
                if (atom.Draw != null)
                {
                    // Each atom is drawn at the left margin plus its own indent, with y advanced
                    // by the exact heights Paginate used.
                    atom.Draw(g, MarginLeft + atom.Indent, y);
                }
                y += atom.Height;
            }

            // The running header shows the section of the first atom on the page that has one.
            string section = null;
            foreach (Atom atom in page)
            {
                if (atom.SectionIndex >= 0)
                {
                    section = sections[atom.SectionIndex].Title;
                    break;
                }
            }

            DrawPageFurniture(g, pageIndex + 3, section);
        }

        // Drawn from atom heights rather than measured twice, so the shading and the text
        // cannot disagree about where a box starts and ends.
        void DrawCalloutBackgrounds(Graphics g, List<Atom> page)
        {
            float y = MarginTop;
            int i = 0;
            while (i < page.Count)
            {
                Atom atom = page[i];

                if (atom.CalloutId < 0)
                {
                    y += atom.Height;
                    i++;
                    continue;
                }

                // This collects the run of consecutive atoms that share this id. A box split
                // across pages is shaded separately on each page, from the part that landed there.
                int id = atom.CalloutId;
                float start = y;
                float height = 0f;
                while (i < page.Count && page[i].CalloutId == id)
                {
                    height += page[i].Height;
                    i++;
                }
                y = start + height;

                // The box always spans the full text width from the left margin. The 9-wide bar on
                // its left edge matches the 9 that AddCallout reserved before the inset.
                RectangleF box = new RectangleF(MarginLeft, start, ContentWidth, height);
                using (SolidBrush fill = new SolidBrush(BackgroundFor(atom.CalloutKind)))
                {
                    g.FillRectangle(fill, box);
                }
                using (SolidBrush bar = new SolidBrush(BarFor(atom.CalloutKind)))
                {
                    g.FillRectangle(bar, MarginLeft, start, 9f, height);
                }
            }
        }

        void DrawPageFurniture(Graphics g, int pageNumber, string sectionName)
        {
            // This places the header 48 from the top of the page, inside the top margin.
            float topY = MarginTop - 56f;

            using (SolidBrush muted = new SolidBrush(MutedColor))
            {
                g.DrawString("BRIMEVIA ONE Studio " + version + "  –  User Guide", fPageFurniture, muted,
                    MarginLeft, topY, TextFormat);

                if (!string.IsNullOrEmpty(sectionName))
                {
                    SizeF size = g.MeasureString(sectionName, fPageFurniture, PointF.Empty, TextFormat);
                    g.DrawString(sectionName, fPageFurniture, muted,
                        MarginLeft + ContentWidth - size.Width, topY, TextFormat);
                }
            }

            float ruleY = topY + fPageFurniture.GetHeight(g) + 8f;
            using (Pen pen = new Pen(RuleColor, 1f))
            {
                g.DrawLine(pen, MarginLeft, ruleY, MarginLeft + ContentWidth, ruleY);
            }

            // The footer text sits at 1095, in the bottom margin, with its rule drawn at 1081.
            float bottomY = ContentBottom + 34f;
            using (Pen pen = new Pen(RuleColor, 1f))
            {
                g.DrawLine(pen, MarginLeft, bottomY - 14f, MarginLeft + ContentWidth, bottomY - 14f);
            }

            // TotalPages includes the cover and the contents, so the count agrees with the printed
            // page numbers.
            string label = "Page " + pageNumber.ToString(CultureInfo.InvariantCulture) + " of " + TotalPages.ToString(CultureInfo.InvariantCulture);
            using (SolidBrush muted = new SolidBrush(MutedColor))
            {
                SizeF size = g.MeasureString(label, fPageFurniture, PointF.Empty, TextFormat);
                g.DrawString(label, fPageFurniture, muted,
                    MarginLeft + (ContentWidth - size.Width) / 2f, bottomY, TextFormat);
            }
        }

        // Splits styled text into lines that fit the width, keeping each piece in its own font.
        // Greedy: an unbreakable word is never split, it just runs over the edge.
        static List<Line> WrapRuns(Graphics g, List<TextRun> runs, Font regular, Font bold, float maxWidth)
        {
            List<Line> lines = new List<Line>();
            Line current = new Line();

            // This floor keeps the limit positive even when a cell is narrower than its 24 of
            // padding.
            if (maxWidth < 40f) maxWidth = 40f;

            // A null run list is treated like an empty one.
            foreach (TextRun run in runs ?? new List<TextRun>())
            {
                Font font = run.Bold ? bold : regular;

                foreach (string token in Tokenize(run.Text))
                {
                    string text = token;
                    float width = Measure(g, text, font);

                    // A break happens when the line already has text and this token would pass the
                    // limit. The token then starts the new line, with its leading spaces removed
                    // and its width measured again. With a limit of 100, widths "Set" 30, " up"
                    // 25, " the" 30 reach 85; " printer" at 60 would make 145, so "printer" begins
                    // the next line.
                    if (current.Width > 0f && current.Width + width > maxWidth)
                    {
                        lines.Add(current);
                        current = new Line();
                        text = text.TrimStart();
                        if (text.Length == 0) continue;
                        width = Measure(g, text, font);
                    }
                    else if (current.Width == 0f)
                    {
                        text = text.TrimStart();
                        if (text.Length == 0) continue;
                        width = Measure(g, text, font);
                    }

                    // X is where this part starts within the line, so plain and bold parts sit
                    // side by side with no gap between them.
                    current.Parts.Add(new LinePart { Text = text, Font = font, X = current.Width, Width = width });
                    current.Width += width;
                }
            }

            // An empty or all-space input still returns one empty line. This means every
            // paragraph, list item and table cell takes at least one line of height.
            if (current.Parts.Count > 0 || lines.Count == 0)
            {
                lines.Add(current);
            }

            return lines;
        }

        /// <summary>
        /// Splits text into tokens, each made of the whitespace before a word plus the word itself;
        /// for example, "Set  up" gives "Set" and "  up". Trailing spaces come out as a token of
        /// their own. Keeping spaces with the following word lets a line break discard them just by
        /// trimming the token's start.
        /// </summary>
        static IEnumerable<string> Tokenize(string text)
        {
            if (string.IsNullOrEmpty(text)) yield break;

            int i = 0;
            while (i < text.Length)
            {
                int start = i;
                while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
                while (i < text.Length && !char.IsWhiteSpace(text[i])) i++;

                if (i == start) break;
                yield return text.Substring(start, i - start);
            }
        }

        static float Measure(Graphics g, string text, Font font)
        {
            // Empty text measures 0 without asking GDI+. Otherwise only the width of the measured
            // size is used.
            if (string.IsNullOrEmpty(text)) return 0f;
            return g.MeasureString(text, font, PointF.Empty, TextFormat).Width;
        }

        static void DrawLine(Graphics g, Line line, float x, float y, Color colour)
        {
            // An empty line draws nothing, and only its atom's height shows on the page.
            if (line == null || line.Parts.Count == 0) return;

            using (SolidBrush brush = new SolidBrush(colour))
            {
                foreach (LinePart part in line.Parts)
                {
                    g.DrawString(part.Text, part.Font, brush, x + part.X, y, TextFormat);
                }
            }
        }

        /// <summary>
        /// An atom is one horizontal slice of a content page with a fixed height. Pagination only
        /// stacks these heights, and drawing calls Draw with the slice's top-left corner.
        /// </summary>
        class Atom
        {
            public float Height;
            /// <summary>
            /// The indent is added to the left margin when the atom is drawn.
            /// </summary>
            public float Indent;
            public Action<Graphics, float, float> Draw;
            /// <summary>
            /// Tells Paginate to keep this atom on a page together with the atoms up to the next
            /// one that is neither padding nor keep-with-next.
            /// </summary>
            public bool KeepWithNext;
            /// <summary>
            /// A padding atom draws nothing. It is skipped at the top of a page when it has no
            /// callout id.
            /// </summary>
            public bool IsPadding;
            public bool StartsSection;
            public CalloutKind CalloutKind;
            /// <summary>
            /// The header row to repeat above this body row when the row opens a page.
            /// </summary>
            public Atom TableHeader;
            /// <summary>
            /// -1 means no section, but every atom built here sets a real index.
            /// </summary>
            public int SectionIndex = -1;
            /// <summary>
            /// -1 means outside any box. Consecutive atoms sharing an id are shaded as one callout.
            /// </summary>
            public int CalloutId = -1;
        }

        /// <summary>
        /// A LinePart is text in a single font, with its offset X from the start of the line and
        /// its measured width.
        /// </summary>
        class LinePart
        {
            public string Text;
            public Font Font;
            public float X;
            public float Width;
        }

        class Line
        {
            /// <summary>
            /// The sum of the part widths, which is also where the next part will start.
            /// </summary>
            public float Width;
            public readonly List<LinePart> Parts = new List<LinePart>();
        }
    }
}
