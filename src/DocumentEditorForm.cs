/*
 * Lets a user lay out a printable page made of a title, a subtitle, an options line and a
 * five-column table, then print it or export it to PDF. One routine, RenderDocument, draws the
 * same content to the zoomable on-screen canvas, to the preview bitmaps and to printer pages. In
 * print mode it paginates through the shared currentPageIndex field, which each caller sets before
 * rendering a page and reads back afterwards. Painting also fills the element Bounds and the
 * calculatedRowHeights cache, and the mouse handlers hit-test against both, so those handlers
 * depend on a prior paint. Mouse handlers set the selection and drag fields, and toolbar, shortcut
 * and dialog edits act on the current selection after SaveState has pushed a deep-copied snapshot
 * for undo.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using System.IO;
using System.Drawing.Printing;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace PasscodeGen
{
    /// <summary>
    /// Works directly on the row list handed to its constructor, so edits, undo and redo change the
    /// caller's rows in place rather than a copy.
    /// </summary>
    public class DocumentEditorForm : Form
    {
        /// <summary>
        /// Decides which item the toolbar and shortcut edits apply to and which item the paint
        /// highlights; it is set only through SelectElement, together with the row and column
        /// indexes.
        /// </summary>
        private SelectionType currentSelection = SelectionType.None;
        
        /// <summary>
        /// Set by the mouse-down hit tests, read by MouseMove to choose between moving, column
        /// resizing and row resizing, and reset to None on mouse-up.
        /// </summary>
        private enum DragMode { None, ColumnResize, RowResize, ElementMove, CellEdit }

        /// <summary>
        /// Title, Subtitle and Options pick a text element. TableCell comes from a left click in
        /// the body, TableRow from a right click on a cell, and TableMove from a click on the
        /// header band away from a column edge.
        /// </summary>
        private enum SelectionType { None, Title, Subtitle, Options, TableRow, TableMove, TextBox, TableCell }

        /// <summary>
        /// Undo/redo snapshot holding a deep copy of the rows, the table position, the column
        /// widths and the three element texts. Element positions, fonts, styles and colours are not
        /// part of it, so RestoreState leaves them as they are.
        /// </summary>
        private class DocumentState
        {
            public List<EditorRow> Rows { get; set; }
            public Point TablePos { get; set; }
            public float[] ColWidths { get; set; }
            public string TitleText { get; set; }
            public string SubText { get; set; }
            public string OptText { get; set; }
        }

        public class TableCell
        {
            public string Text { get; set; } = "";
            public float FontSize { get; set; } = 10;
            public string FontName { get; set; } = "Segoe UI";
            public FontStyle Style { get; set; } = FontStyle.Regular;
            public System.Drawing.StringAlignment Alignment { get; set; } = StringAlignment.Center;
            public System.Drawing.Color ForeColor { get; set; } = System.Drawing.Color.Black;
        }
        /// <summary>
        /// One table row with five cells, matching the five column widths and five header captions
        /// that rendering walks with fixed loops of five.
        /// </summary>
        public class EditorRow
        {
            public TableCell[] Cells { get; set; } = new TableCell[5];
            /// <summary>
            /// A positive value works as a minimum, because rendering takes the larger of it and
            /// the measured text height. EditTableCell sets it back to 0 after each edit.
            /// </summary>
            public float Height { get; set; } // 0 for auto
            public System.Drawing.Color BackColor { get; set; } = System.Drawing.Color.White; 
            /// <summary>
            /// Fills all five slots so a freshly made row never holds a null cell.
            /// </summary>
            public EditorRow() { for (int i = 0; i < 5; i++) Cells[i] = new TableCell(); }
        }

        /// <summary>
        /// A freely placed text block. DrawElement rewrites Bounds on every render from Width and
        /// the measured height of the wrapped text, and the mouse handlers test clicks against it.
        /// </summary>
        public class CanvasTextElement
        {
            public string Text { get; set; }
            public float X { get; set; }
            public float Y { get; set; }
            public string FontName { get; set; } = "Segoe UI";
            public float FontSize { get; set; } = 10;
            public float Width { get; set; } = 700;
            public float Height { get; set; } = 50;
            public FontStyle Style { get; set; } = FontStyle.Regular;
            public StringAlignment Alignment { get; set; } = StringAlignment.Near;
            public System.Drawing.Color ForeColor { get; set; } = System.Drawing.Color.Black;
            public RectangleF Bounds { get; set; }
        }

        private Panel documentCanvas;
        private Panel canvasContainer;
        private ToolStrip toolbar;
        private ToolStripComboBox comboFontName;
        private ToolStripComboBox comboFontSize;
        private ToolStripButton btnBold;
        private ToolStripButton btnItalic;
        private ToolStripButton btnUnderline;
        private ToolStripButton btnAlignLeft;
        private ToolStripButton btnAlignCenter;
        private ToolStripButton btnAlignRight;
        private ToolStripButton btnFontColor;
        private ToolStripButton btnUndo;
        private ToolStripButton btnRedo;
        private ContextMenuStrip tableContextMenu;

        private CanvasTextElement titleElem, subElem, optElem;
        /// <summary>
        /// The caller's list itself; RestoreState clears and refills this same object instead of
        /// replacing it.
        /// </summary>
        private List<EditorRow> tableRows;
        /// <summary>
        /// Cached height per row, indexed like tableRows, where 0 means not measured yet. It is
        /// cleared on every canvas paint and must keep the same length as tableRows, which is why
        /// RestoreState and RefreshTable resize it.
        /// </summary>
        private float[] calculatedRowHeights;
        
        /// <summary>
        /// Canvas scale: drawing is scaled up by it, and mouse pixel positions are divided by it to
        /// get page units.
        /// </summary>
        private float currentZoom = 1.0f;
        private const int PAGE_WIDTH = 794;
        private const int PAGE_HEIGHT = 1123;
        
        private DragMode currentMode = DragMode.None;
        /// <summary>
        /// Kept in canvas pixels, not page units. It moves to the current point after each applied
        /// drag step, so every MouseMove adds only the distance since the last one. DoubleClick
        /// also reads it as the click position.
        /// </summary>
        private Point dragStartPoint;
        /// <summary>
        /// Index of the column or row whose border is being dragged, valid only while currentMode
        /// is ColumnResize or RowResize.
        /// </summary>
        private int dragIndex = -1;
        private int selectedRowIndex = -1;
        private int selectedColumnIndex = -1;
        /// <summary>
        /// Row under the pointer, -1 for none; MouseMove compares it before and after to repaint
        /// only when it changes.
        /// </summary>
        private int hoverRowIndex = -1;

        /// <summary>
        /// Widths in page units for the five columns, 735 in total. Column dragging and
        /// RestoreState change the values in this same list rather than replacing it.
        /// </summary>
        private List<float> colWidths = new List<float> { 40, 150, 300, 145, 100 };
        /// <summary>
        /// Top-left corner of the header row in page units; body rows stack downwards from it.
        /// </summary>
        private Point tablePos;

        /// <summary>
        /// Centres the table on the page and lines the three text blocks up with it. With the
        /// default widths the table is 735 wide, so it starts at (794 - 735) / 2 = 29.5, truncated
        /// to 29 for tablePos. The title, subtitle and options line start at 29.5 with the same 735
        /// width, at heights 15, 55 and 110, above the header at 145. data must not be null, since
        /// its Count sizes the height cache.
        /// </summary>
        public DocumentEditorForm(List<EditorRow> data, string title, string sub, string opt)
        {
            tableRows = data;
            calculatedRowHeights = new float[data.Count];
            
            // Initialize Elements
            float tableWidth = colWidths.Sum();
            float tableStartX = (PAGE_WIDTH - tableWidth) / 2;
            tablePos = new Point((int)tableStartX, 145);

            float elemWidth = tableWidth; // Match options width
            float elemX = tableStartX;

            titleElem = new CanvasTextElement { Text = title, X = elemX, Y = 15, Width = elemWidth, FontSize = 16, Style = FontStyle.Bold, Alignment = StringAlignment.Center };
            subElem = new CanvasTextElement { Text = sub, X = elemX, Y = 55, Width = elemWidth, FontSize = 9, Style = FontStyle.Regular, Alignment = StringAlignment.Center };
            optElem = new CanvasTextElement { Text = opt, X = tableStartX, Y = 110, Width = tableWidth, FontSize = 10, Style = FontStyle.Bold, Alignment = StringAlignment.Near };

            // Runs after the elements exist because the paint handler it hooks up draws them.
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            Text = "Document Layout Editor";
            Size = new Size(1100, 900);
            StartPosition = FormStartPosition.CenterScreen;
            PasscodeGen.Services.ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
            
            MinimizeBox = true;
            MaximizeBox = false;
            ShowIcon = false;
            BackColor = Color.FromArgb(60, 60, 60);
            // KeyPreview lets the form's KeyDown handler see Ctrl shortcuts even while a child
            // control has the focus.
            KeyPreview = true;
            KeyDown += DocumentEditorForm_KeyDown;

            CreateContextMenu();
            CreateToolbar();

            canvasContainer = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(30, 30, 30, 60), BackColor = Color.FromArgb(60, 60, 60) };
            // The canvas is a child of the scrolling container, so at high zoom a canvas larger
            // than the container is scrolled rather than clipped.
            documentCanvas = new Panel { BackColor = Color.White, Location = new Point(30, 60) };
            documentCanvas.Paint += DocumentCanvas_Paint;
            documentCanvas.MouseDown += DocumentCanvas_MouseDown;
            documentCanvas.MouseMove += DocumentCanvas_MouseMove;
            documentCanvas.MouseUp += DocumentCanvas_MouseUp;
            documentCanvas.DoubleClick += DocumentCanvas_DoubleClick;

            canvasContainer.Controls.Add(documentCanvas);
            Controls.Add(canvasContainer); 
            UpdateCanvasSize();
        }

        /// <summary>
        /// Sizes the canvas to the page width and a taller base height at the current zoom; at 125%
        /// it becomes 992 by 2028. The canvas is centred only when it is narrower than its
        /// container; otherwise its Left stays where it was.
        /// </summary>
        private void UpdateCanvasSize()
        {
            int baseHeight = 1623; // 1123 + 500 for canvas A4 base
            documentCanvas.Width = (int)(PAGE_WIDTH * currentZoom);
            documentCanvas.Height = (int)(baseHeight * currentZoom);
            if (documentCanvas.Width < canvasContainer.Width)
            {
                documentCanvas.Left = (canvasContainer.Width - documentCanvas.Width) / 2;
            }
        }

        private void DocumentCanvas_Paint(object sender, PaintEventArgs e)
        {
            // Everything after this scale is drawn in page units, so the same RenderDocument
            // coordinates serve every zoom level.
            e.Graphics.ScaleTransform(currentZoom, currentZoom);
            e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            
            // Draw Page Backgrounds
            e.Graphics.FillRectangle(Brushes.White, 0, 0, PAGE_WIDTH, PAGE_HEIGHT * 2);
            // Only the first page outline is drawn; the white fill covers twice the page height
            // for rows that run below it.
            e.Graphics.DrawRectangle(Pens.LightGray, 0, 0, PAGE_WIDTH, PAGE_HEIGHT);

            // Element bounds are refreshed during painting, so hit tests for the title, subtitle
            // and options line depend on at least one paint having happened. Row heights are
            // measured again on each paint, so edited text, a new font size or a dragged border
            // resizes its row.
            Array.Clear(calculatedRowHeights, 0, calculatedRowHeights.Length);
            // Screen mode: no pagination, every row from 0, and selection highlights drawn. The
            // bounds only matter when printing.
            RenderDocument(e.Graphics, false, new RectangleF(0, 0, PAGE_WIDTH, PAGE_HEIGHT), false);
        }

        /// <summary>
        /// Despite its name, in print mode this holds the index of the first table row for the next
        /// page to render; 0 also means the first page, so the title block is drawn. RenderDocument
        /// moves it to the first row that did not fit, or to tableRows.Count once all rows are
        /// drawn. The print, PDF and preview loops set it before each page and read it back after.
        /// </summary>
        private int currentPageIndex = 0;

        /// <summary>
        /// Draws the title block and the table, or with measureOnly only measures them, and returns
        /// the y just below the last row handled, in page units. The Graphics state is saved and
        /// restored around the work, so the print translation does not stay on the caller's
        /// Graphics. Row heights come from calculatedRowHeights when positive and are measured and
        /// cached otherwise.
        /// </summary>
        private float RenderDocument(Graphics g, bool isPrinting, RectangleF bounds, bool measureOnly = false)
        {
            var state = g.Save();

            if (isPrinting)
            {
                // Centres the page horizontally in the printed page bounds and moves it 30 units
                // down. With the 827-wide A4 paper used for PDF export, offsetX is (827 - 794) / 2
                // = 16.5; in the preview the bounds are exactly page width, so offsetX is 0.
                float offsetX = (bounds.Width - PAGE_WIDTH) / 2;
                g.TranslateTransform(offsetX, 30);
            }

            // 1. Draw Text Elements (Title, Subtitle, Options)
            if (!isPrinting || currentPageIndex == 0)
            {
                // The title block is drawn only on screen or on the first printed page;
                // continuation pages carry just the table.
                DrawElement(g, titleElem, isPrinting, measureOnly);
                DrawElement(g, subElem, isPrinting, measureOnly);
                DrawElement(g, optElem, isPrinting, measureOnly);
            }

            // 2. Draw Table
            float x = tablePos.X;
            float y = tablePos.Y;
            // Continuation pages start the table at 50 instead of tablePos.Y, and the header is
            // drawn again on every page.
            if (isPrinting && currentPageIndex > 0) {
                y = 50; // Top margin for overflowed tables
            }
            // The same 30-unit header height is hard-coded in CheckTableInteraction and
            // UpdateCursorForPosition; hit testing matches the drawing only while all three agree.
            float headerHeight = 30f;

            // Headers
            string[] headers = new[] { "No", "Parameter", "Description", "Initial Value", "New Value" };
            
            // Font and brush caches for this render pass
            var fontCache = new Dictionary<(string Name, float Size, FontStyle Style), Font>();
            // Each distinct font or colour gets one object in this pass, reused for repeated cell
            // formats. The finally block disposes them all, so nothing taken from these caches may
            // outlive this call.
            var brushCache = new Dictionary<Color, Brush>();
            
            Func<string, float, FontStyle, Font> getCachedFont = (name, size, style) => {
                var key = (name, size, style);
                if (!fontCache.TryGetValue(key, out Font f)) {
                    f = new Font(name, size, style);
                    fontCache[key] = f;
                }
                return f;
            };

            Func<Color, Brush> getCachedBrush = (color) => {
                if (!brushCache.TryGetValue(color, out Brush b)) {
                    b = new SolidBrush(color);
                    brushCache[color] = b;
                }
                return b;
            };

            try 
            {
                if (!measureOnly)
                {
                    using (var p = new Pen(Color.Black))
                    using (var hBr = new SolidBrush(Color.LightGray))
                    using (var hFont = new Font("Segoe UI", 10, FontStyle.Bold))
                    using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                    {
                        // Full table width, used for the header fill and the whole-row selection
                        // highlight.
                        float w = colWidths.Sum();
                        g.FillRectangle(hBr, x, y, w, headerHeight);
                        g.DrawRectangle(p, x, y, w, headerHeight);
                        
                        float currX = x;
                        // Five columns, matching the header captions and the five cells per row.
                        for(int i=0; i<5; i++)
                        {
                            g.DrawRectangle(p, currX, y, colWidths[i], headerHeight);
                            g.DrawString(headers[i], hFont, Brushes.Black, new RectangleF(currX, y, colWidths[i], headerHeight), sf);
                            currX += colWidths[i];
                        }
                        y += headerHeight;

                        // C. Rows
                        int rowStart = isPrinting ? currentPageIndex : 0;
                        // Stays false unless a row overflows the page, and that decides below
                        // whether the cursor ends at tableRows.Count.
                        bool moreRows = false;

                        // Semi-transparent blue (alpha 50), so the selected row or cell stays
                        // readable under its highlight.
                        using (var sb = new SolidBrush(Color.FromArgb(50, 0, 120, 200)))
                        {
                        for (int r = rowStart; r < tableRows.Count; r++) 
                        {
                            var row = tableRows[r];
                        
                        // Calculate height if needed
                        float rh = (calculatedRowHeights != null && r < calculatedRowHeights.Length && calculatedRowHeights[r] > 0) 
                                   ? calculatedRowHeights[r] : 0;

                        // Measures each cell's text wrapped to its column width minus 8, the
                        // 4-unit padding on each side used when drawing. The row takes the tallest
                        // text plus 10, but never less than 30. Example: cells measuring 14, 28
                        // and 42 tall give 52; with row.Height 60 the row becomes 60.
                        if (rh <= 0)
                        {
                            // Calculate height based on text using cached fonts
                            rh = 30f; 
                            for(int c = 0; c < 5; c++) {
                                var cell = row.Cells[c];
                                Font cellFont = getCachedFont(cell.FontName, cell.FontSize, cell.Style);
                                StringFormat sfMeasure = new StringFormat();
                                sfMeasure.LineAlignment = StringAlignment.Center;
                                sfMeasure.Trimming = StringTrimming.Word;
                                sfMeasure.Alignment = (c == 0) ? StringAlignment.Center : cell.Alignment;
                                
                                // The width is truncated to an int before 8 is taken off, so a
                                // 145.7-wide column measures text at 137.
                                SizeF textSize = g.MeasureString(cell.Text ?? "", cellFont, (int)colWidths[c] - 8, sfMeasure);
                                if (textSize.Height + 10 > rh) rh = textSize.Height + 10;
                                sfMeasure.Dispose();
                            }
                            if (row.Height > 0) rh = Math.Max(rh, row.Height);
                            // Stores the result so the mouse handlers and later passes reuse it
                            // until the next canvas paint clears the cache.
                            if (calculatedRowHeights != null && r < calculatedRowHeights.Length) 
                               calculatedRowHeights[r] = rh; // Cache it
                        }

                        // PRINT PAGINATION CHECK
                        if (isPrinting && y + rh > bounds.Height - 50) 
                        {
                            // Row doesn't fit on this page. Stop and save our place.
                            currentPageIndex = r; 
                            // With the cursor set to this row, the caller prints another page that
                            // starts here. On 1169-tall A4 bounds the limit is 1119, so a row at y
                            // 1100 with height 30, ending at 1130, moves to the next page.
                            moreRows = true;
                            break; 
                        }

                        // Highlight if selected
                        if (!isPrinting && r == selectedRowIndex)
                        {
                            // A row selection shades the whole width and a cell selection only its
                            // column; nothing is shaded when printing.
                            if (currentSelection == SelectionType.TableRow)
                            {
                                g.FillRectangle(sb, x, y, w, rh);
                            }
                            else if (currentSelection == SelectionType.TableCell && selectedColumnIndex >= 0)
                            {
                                // The selected column's left edge is the sum of the widths before
                                // it, so with the default widths column 2 starts at x + 40 + 150.
                                float cellX = x + colWidths.Take(selectedColumnIndex).Sum();
                                g.FillRectangle(sb, cellX, y, colWidths[selectedColumnIndex], rh);
                            }
                        }

                        currX = x;
                        for(int c=0; c<5; c++)
                        {
                            var cell = row.Cells[c];
                            RectangleF r_rf = new RectangleF(currX, y, colWidths[c], rh);
                            g.DrawRectangle(p, currX, y, colWidths[c], rh);
                            
                            Font cellFont = getCachedFont(cell.FontName, cell.FontSize, cell.Style);
                            Brush cB = getCachedBrush(cell.ForeColor);
                            using StringFormat cellSf = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.Word, Alignment = cell.Alignment };
                            // Column 0 is always centred, whatever its stored alignment.
                            if (c == 0) cellSf.Alignment = StringAlignment.Center;

                            // A 4-unit inset on every side keeps text off the cell borders.
                            RectangleF textRect = new RectangleF(currX + 4, y + 4, colWidths[c] - 8, rh - 8);
                            // Column 0 shows the 1-based row number from the row's position, not
                            // its stored text, so the numbering follows row order and carries on
                            // across printed pages.
                            string textToDraw = c == 0 ? (r + 1).ToString() : (cell.Text ?? "");
                            g.DrawString(textToDraw, cellFont, cB, textRect, cellSf);

                            currX += colWidths[c];
                        }
                        y += rh;
                        }
                        }
                        // Reaching the end without an overflow sets the cursor past the last row.
                        // That makes HasMorePages false and ends the preview loop.
                        if (isPrinting && !moreRows) {
                            currentPageIndex = tableRows.Count; // End of document
                        }
                    }
                }
                else
                {
                    // In measure-only mode, we still need to advance 'y' by the table height
                    y += headerHeight;
                    // Walks every row from 0 with the same height rule as the drawing path, but
                    // draws nothing and ignores pagination; the header height was added just
                    // above.
                    for (int r = 0; r < tableRows.Count; r++) 
                    {
                        var row = tableRows[r];
                        float rh = (calculatedRowHeights != null && r < calculatedRowHeights.Length && calculatedRowHeights[r] > 0) 
                                   ? calculatedRowHeights[r] : 0;

                        if (rh <= 0)
                        {
                            rh = 30f; 
                            for(int c = 0; c < 5; c++) {
                                var cell = row.Cells[c];
                                Font cellFont = getCachedFont(cell.FontName, cell.FontSize, cell.Style);
                                StringFormat sfMeasure = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.Word, Alignment = cell.Alignment };
                                if (c == 0) sfMeasure.Alignment = StringAlignment.Center;
                                SizeF textSize = g.MeasureString(cell.Text ?? "", cellFont, (int)colWidths[c] - 8, sfMeasure);
                                if (textSize.Height + 10 > rh) rh = textSize.Height + 10;
                                sfMeasure.Dispose();
                            }
                            if (row.Height > 0) rh = Math.Max(rh, row.Height);
                            if (calculatedRowHeights != null && r < calculatedRowHeights.Length) 
                               calculatedRowHeights[r] = rh;
                        }
                        y += rh;
                    }
                }
            }
            finally
            {
                // Runs even if drawing throws, so every cached font and brush is released with the
                // pass.
                foreach (var f in fontCache.Values) f.Dispose();
                foreach (var b in brushCache.Values) b.Dispose();
            }



            // Undoes only the changes made inside this call; a scale the caller set before the
            // call, like the canvas zoom, stays in place.
            g.Restore(state);
            return y; // Return finish Y
        }

        /// <summary>
        /// Measures the element wrapped to its width and stores the result as Bounds before any
        /// drawing, so even a measure-only call refreshes the hit box. It then draws the text and,
        /// on screen, a selection frame. The layout box is 1000 units tall, so long text is not
        /// clipped to the measured height.
        /// </summary>
        private void DrawElement(Graphics g, CanvasTextElement el, bool isPrinting, bool measureOnly = false)
        {
            using (var f = new Font(el.FontName, el.FontSize, el.Style))
            using (var b = new SolidBrush(el.ForeColor))
            {
                SizeF size = g.MeasureString(el.Text, f, (int)el.Width);
                el.Bounds = new RectangleF(el.X, el.Y, el.Width, size.Height); // Update bounds
                if (measureOnly) return;

                using StringFormat sf = new StringFormat { Alignment = el.Alignment };

                // Bold the key part for the "Options" (optElem); the two parts sit side by side only
                // when left aligned, so a centred or right-aligned line is drawn whole.
                if (el == optElem && el.Text.Contains(":") && el.Alignment == StringAlignment.Near) 
                {
                    // The text splits at its first colon, with the colon kept in the key: "Mode:
                    // Fast" gives "Mode:" drawn bold and " Fast" drawn in the element's own style.
                    int colonIdx = el.Text.IndexOf(':');
                    string keyPart = el.Text.Substring(0, colonIdx + 1);
                    string valPart = el.Text.Substring(colonIdx + 1);
                    
                    using (var boldFont = new Font(el.FontName, el.FontSize, FontStyle.Bold))
                    {
                        // Measured without a width limit, so a long key can give a width that
                        // reaches or passes el.Width.
                        SizeF keySize = g.MeasureString(keyPart, boldFont);
                        // Draw key part (bold) - Use the element's original width and alignment
                        g.DrawString(keyPart, boldFont, b, new RectangleF(el.X, el.Y, el.Width, 1000), sf);
                        
                        // Draw value part (regular)
                        if (!string.IsNullOrWhiteSpace(valPart)) 
                        {
                            // The value starts a quarter of the font size to the left of the
                            // measured key end (2.5 units at size 10), pulling it nearer to the
                            // key.
                            float overlap = el.FontSize / 4;
                            // When the key takes the whole width, availableWidth is 0 or less and
                            // the value part is left out.
                            float availableWidth = el.Width - keySize.Width;
                            if (availableWidth > 0)
                            {
                                float startX = el.X + keySize.Width - overlap;
                                g.DrawString(valPart, f, b, new RectangleF(startX, el.Y, availableWidth, 1000), sf);
                            }
                        }
                    }
                }
                else
                {
                    g.DrawString(el.Text, f, b, new RectangleF(el.X, el.Y, el.Width, 1000), sf);
                }

                // Highlight if selected
                if (!isPrinting && ((currentSelection == SelectionType.Title && el == titleElem) ||
                                    (currentSelection == SelectionType.Subtitle && el == subElem) ||
                                    (currentSelection == SelectionType.Options && el == optElem)))
                {
                    // Frames the rounded Bounds of the selected element, on screen only.
                    using(var p = new Pen(Color.Blue, 2f)) g.DrawRectangle(p, Rectangle.Round(el.Bounds));
                }
            }
        }

        // Pre-create a PrintDocument off the UI thread
        // so the first Save-as-PDF click doesn't pay the setup cost.
        private static global::System.Drawing.Printing.PrintDocument preloadedPd = null;
        /// <summary>
        /// Runs once when the type is initialised. It builds a PrintDocument with zero margins,
        /// origin at the margins and the standard controller, and picks the first installed printer
        /// whose name contains PDF or XPS in any case. Any exception leaves preloadedPd null, and
        /// GetPreloadedPrintDocument then builds one itself.
        /// </summary>
        private static readonly global::System.Threading.Tasks.Task warmupTask = System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                var pd = new global::System.Drawing.Printing.PrintDocument();
                pd.OriginAtMargins = true;
                pd.DefaultPageSettings.Margins = new global::System.Drawing.Printing.Margins(0, 0, 0, 0);
                // StandardPrintController prints without the page progress dialog.
                pd.PrintController = new global::System.Drawing.Printing.StandardPrintController();
                foreach (string p in global::System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    if (p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 || p.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        pd.PrinterSettings.PrinterName = p;
                        break;
                    }
                }
                // Stored only once fully set up.
                preloadedPd = pd;
            }
            catch { /* Silently fail, GetPreloadedPrintDocument creates one on demand */ }
        });

        /// <summary>
        /// Hands out the warmed-up document and starts building its replacement.
        /// Interlocked.Exchange reads and clears the field in one step, so two callers never
        /// receive the same document. When the field is empty a document is built on the spot,
        /// without the printer search. Each call, including ones that find the field empty, queues
        /// one new warm-up.
        /// </summary>
        private static global::System.Drawing.Printing.PrintDocument GetPreloadedPrintDocument()
        {
            // Atomically take the pre-warmed doc so it's only used once.
            var pd = global::System.Threading.Interlocked.Exchange(ref preloadedPd, null);
            if (pd == null)
            {
                // Warmup hasn't finished yet — create now (slower for user)
                try
                {
                    pd = new global::System.Drawing.Printing.PrintDocument();
                    pd.OriginAtMargins = true;
                    pd.DefaultPageSettings.Margins = new global::System.Drawing.Printing.Margins(0, 0, 0, 0);
                    pd.PrintController = new global::System.Drawing.Printing.StandardPrintController();
                }
                catch
                {
                    // If configuring throws, a default PrintDocument is used as it comes.
                    pd = new global::System.Drawing.Printing.PrintDocument(); // bare fallback
                }
            }
            // Kick off another warmup in the background so the NEXT PDF export is also instant
            global::System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    var newPd = new global::System.Drawing.Printing.PrintDocument();
                    newPd.OriginAtMargins = true;
                    newPd.DefaultPageSettings.Margins = new global::System.Drawing.Printing.Margins(0, 0, 0, 0);
                    newPd.PrintController = new global::System.Drawing.Printing.StandardPrintController();
                    foreach (string p in global::System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                    {
                        if (p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            p.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            newPd.PrinterSettings.PrinterName = p;
                            break;
                        }
                    }
                    // Replaces any document still stored in the field.
                    preloadedPd = newPd;
                }
                catch { }
            });
            return pd;
        }

        /// <summary>
        /// Asks for a target file and removes an existing one first. It then prints the document to
        /// that file through the PDF printer on a background STA thread and reports the outcome
        /// back on the UI thread.
        /// </summary>
        private void SavePdf_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.Filter = "PDF files (*.pdf)|*.pdf";
                sfd.DefaultExt = "pdf";
                sfd.FileName = "BRIMEVIA_ONE_Settings.pdf";
                if (sfd.ShowDialog() == DialogResult.OK)
                {
                    string filePath = sfd.FileName;
                    
                    // Pre-delete so a file in use is reported before printing
                    try { if (File.Exists(filePath)) File.Delete(filePath); }
                    catch (Exception ex) { 
                        // Returns before any printing starts, so no thread is created for a file
                        // that cannot be replaced.
                        MessageBox.Show("Cannot overwrite that file - it is open in another program.\r\n\r\n" + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return; 
                    }

                    // Printing and the wait for the file run here so the form stays responsive.
                    // The page handler still reads and writes form fields such as currentPageIndex
                    // and tableRows from this thread.
                    Thread t = new Thread(() =>
                    {
                        try
                        {
                            // Use pre-warmed PrintDocument
                            PrintDocument pd = GetPreloadedPrintDocument();
                            // These settings override whatever the warm-up chose: zero margins
                            // with the origin at them, A4 paper of 827 by 1169 hundredths of an
                            // inch, a fixed PDF printer name, and output sent to the chosen file.
                            pd.OriginAtMargins = true;
                            pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                            pd.DefaultPageSettings.PaperSize = new PaperSize("A4", 827, 1169);
                            pd.PrinterSettings.PrinterName = "Microsoft Print to PDF";
                            
                            pd.PrinterSettings.PrintToFile = true;
                            pd.PrinterSettings.PrintFileName = filePath;
                            pd.PrintController = new StandardPrintController();
                            
                            // Row cursor local to this job. For 80 rows all measured 30 tall: page
                            // 1 draws rows 0 to 30, because the table starts at 175 and the limit
                            // is 1119. Page 2 draws rows 31 to 64 starting from 80, and page 3
                            // rows 65 to 79. The cursor is then 80 and HasMorePages is false.
                            int currentBgRowIndex = 0;
                            pd.PrintPage += (s2, args) =>
                            {
                                currentPageIndex = currentBgRowIndex; // Push row cursor before render
                                RenderDocument(args.Graphics, true, args.PageBounds, false); // NO measureOnly!
                                currentBgRowIndex = currentPageIndex; // Pull cursor back after render
                                args.HasMorePages = currentBgRowIndex < tableRows.Count;
                            };

                            pd.Print();

                            // Poll until file exists and has content (the spooler writes asynchronously)
                            int delay = 5;
                            // Sleeps for 5, 10, 20, 40 and 80 ms, then 100 ms each time, until the
                            // file opens with FileShare.None and is not empty, or until the summed
                            // sleeps reach 10000 ms. An open with FileShare.None fails while
                            // another handle to the file is open, so a failed open is caught and
                            // counts as not ready.
                            int totalWaited = 0;
                            bool success = false;
                            while (true) // max 10s wait
                            {
                                try
                                {
                                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.None))
                                    {
                                        if (fs.Length > 0) { success = true; break; }
                                    }
                                }
                                catch { }
                                
                                if (totalWaited >= 10000) break; // Hard cutoff at 10s
                                
                                Thread.Sleep(delay);
                                totalWaited += delay;
                                if (delay < 100) delay = Math.Min(100, delay * 2);
                            }

                            // success is false after the time limit when the file never became
                            // readable with content; that alone does not mean Print itself threw.
                            ShowPdfResultOnUi(success);
                        }
                        catch (Exception ex)
                        {
                            ShowPdfResultOnUi(false, ex.Message);
                        }
                    });
                    // The apartment is set before Start, since it cannot be changed once the
                    // thread runs.
                    t.SetApartmentState(ApartmentState.STA);
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Reports the export result from any thread. When the form is disposed or has no handle,
        /// the box is shown directly on the calling thread. Off the UI thread the call re-queues
        /// itself through BeginInvoke without waiting, and on the UI thread it shows the box.
        /// </summary>
        private void ShowPdfResultOnUi(bool success, string errorMessage = null)
        {
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                // Fallback: safe when the UI thread isn't available.
                MessageBox.Show(success ? "PDF saved successfully!" : "Error saving PDF: " + (errorMessage ?? "Unknown error"),
                    success ? "Success" : "Error",
                    MessageBoxButtons.OK,
                    success ? MessageBoxIcon.Information : MessageBoxIcon.Error);
                return;
            }

            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => ShowPdfResultOnUi(success, errorMessage)));
                return;
            }

            if (success)
            {
                MessageBox.Show("PDF saved successfully!", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("Error saving PDF: " + (errorMessage ?? "Unknown error"), "Error", MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Opens a modal preview that renders each page to a bitmap through RenderDocument and
        /// offers Print, Save as PDF and zoom controls. Pages are produced by resetting and
        /// advancing the shared currentPageIndex, the same cursor the print jobs use.
        /// </summary>
        private void PrintButton_Click(object sender, EventArgs e)
        {
            Form previewForm = new Form
            {
                Text = "Print Preview",
                Width = 1000,
                Height = 800,
                StartPosition = FormStartPosition.CenterParent,
                ShowIcon = false,
                BackColor = Color.DarkGray
            };

            // ---------------- TOOLBAR ----------------
            ToolStrip previewToolbar = new ToolStrip();
            // Disables the button, then runs the print dialog and the print job on a separate STA
            // thread. The finally block re-enables the button through Invoke if the preview is
            // still alive.
            ToolStripButton printBtn = new ToolStripButton("Print", null, (s, a) =>
            {
                ToolStripButton btn = (ToolStripButton)s;
                btn.Enabled = false;

                // The handle is read here, on the UI thread, because reading Handle from the
                // worker thread would be a cross-thread control access.
                IntPtr parentHandle = previewForm.Handle;

                Thread t = new Thread(() =>
                {
                    try
                    {
                        using (PrintDialog pd = new PrintDialog())
                        {
                            pd.UseEXDialog = false;
                            // Takes a warmed-up document and preselects the first PDF or XPS
                            // printer again; the user can pick another printer in the dialog.
                            PrintDocument printDoc = GetPreloadedPrintDocument();
                            foreach (string p in PrinterSettings.InstalledPrinters)
                            {
                                if (p.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    p.IndexOf("XPS", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    printDoc.PrinterSettings.PrinterName = p;
                                    break;
                                }
                            }
                            pd.Document = printDoc;
                            pd.AllowSomePages = true;
                            pd.AllowSelection = true;
                            pd.AllowCurrentPage = true;
                            pd.AllowPrintToFile = false;
                            pd.ShowNetwork = false;


                            // The dialog is parented to the preview window through the raw handle
                            // read on the UI thread.
                            NativeWindowWrapper owner = new NativeWindowWrapper(parentHandle);
                            if (pd.ShowDialog(owner) == DialogResult.OK)
                            {
                                // Same cursor pattern as the PDF export: each page starts at the
                                // row where the previous one stopped.
                                int currentBgRowIndex = 0;

                                printDoc.PrintPage += (s2, args) =>
                                {
                                    currentPageIndex = currentBgRowIndex;
                                    RenderDocument(args.Graphics, true, args.PageBounds, false);
                                    currentBgRowIndex = currentPageIndex;
                                    args.HasMorePages = currentBgRowIndex < tableRows.Count;
                                };

                                printDoc.Print();

                                // Invoke runs the close on the preview's own thread and waits for
                                // it.
                                previewForm.Invoke((MethodInvoker)delegate { previewForm.Close(); });
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error box is shown on the preview's thread; if the preview has
                        // already gone, the inner exception is swallowed.
                        try { previewForm.Invoke((MethodInvoker)delegate { MessageBox.Show(previewForm, "Printing failed: " + UserErrorMessages.Friendly(ex), "Print Error", MessageBoxButtons.OK, MessageBoxIcon.Error); }); }
                        catch { }
                    }
                    finally
                    {
                        // The button is re-enabled only while the preview still has a live handle.
                        if (previewForm != null && !previewForm.IsDisposed && previewForm.IsHandleCreated)
                        {
                            try
                            {
                                previewForm.Invoke((MethodInvoker)delegate
                                {
                                    if (!previewForm.IsDisposed) btn.Enabled = true;
                                });
                            }
                            catch { }
                        }
                    }
                });
                t.SetApartmentState(ApartmentState.STA);
                t.Start();
            })
            { ToolTipText = "Print to physical printer" };
            previewToolbar.Items.Add(printBtn);

            // SavePdf_Click shows its save dialog modally and returns once the export thread has
            // started. The preview is then hidden at once and closed through BeginInvoke after
            // this click handler returns. The export result appears through ShowPdfResultOnUi on
            // the editor form.
            ToolStripButton pdfBtn = new ToolStripButton("Save as PDF", null, (s, a) =>
            {
                SavePdf_Click(s, a);
                previewForm.Hide();
                previewForm.BeginInvoke((MethodInvoker)(() => previewForm.Close()));
            })
            { ToolTipText = "Save the document as PDF" };
            previewToolbar.Items.Add(pdfBtn);

            previewToolbar.Items.Add(new ToolStripSeparator());

            // Preview zoom, separate from the canvas zoom and kept between 0.3 and 2.5.
            double previewZoom = 1.0;
            Panel scrollPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            List<PictureBox> pages = new List<PictureBox>();
            ToolStripLabel zoomLabel = new ToolStripLabel("100%");

            // Rebuilds every page image at the given zoom. Old PictureBoxes and their bitmaps are
            // disposed first. Each page is then drawn at three times the target size and scaled
            // down with bicubic filtering for smoother text. At zoom 1.0 the drawing bitmap is
            // 2382 by 3369 and the shown page 794 by 1123.
            void RenderPagesAtZoom(double zoom)
            {
                scrollPanel.SuspendLayout();

                foreach (var pb in pages)
                {
                    scrollPanel.Controls.Remove(pb);
                    pb.Image?.Dispose();
                    pb.Dispose();
                }
                pages.Clear();

                currentPageIndex = 0;
                // An empty table still gets its one page with the title block, as printing does.
                while (currentPageIndex < tableRows.Count || pages.Count == 0)
                {
                    // Math.Max(1, ...) keeps bitmap sizes at one pixel or more for any zoom.
                    int bw = Math.Max(1, (int)Math.Round(PAGE_WIDTH * zoom));
                    int bh = Math.Max(1, (int)Math.Round(PAGE_HEIGHT * zoom));
                    int mw = Math.Max(1, (int)Math.Round(bw * 3.0));
                    int mh = Math.Max(1, (int)Math.Round(bh * 3.0));

                    Bitmap mega = new Bitmap(mw, mh);
                    using (Graphics g = Graphics.FromImage(mega))
                    {
                        g.Clear(Color.White);
                        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        // After this scale one page unit covers zoom * 3 bitmap pixels, so
                        // RenderDocument can keep drawing in page units.
                        g.ScaleTransform((float)(zoom * 3.0), (float)(zoom * 3.0));
                        // Page-sized bounds give an offsetX of 0 and a pagination limit of 1123 -
                        // 50 = 1073. Preview pages can therefore break at other rows than
                        // 1169-tall paper.
                        RectangleF bounds = new RectangleF(0, 0, PAGE_WIDTH, PAGE_HEIGHT);
                        // Advances currentPageIndex, which is what ends the while loop.
                        RenderDocument(g, true, bounds, false);
                    }

                    Bitmap final = new Bitmap(bw, bh);
                    using (Graphics gFinal = Graphics.FromImage(final))
                    {
                        gFinal.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        gFinal.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                        gFinal.DrawImage(mega, 0, 0, bw, bh);
                    }
                    // Only the downscaled bitmap is kept; it belongs to the PictureBox until the
                    // next rebuild disposes it.
                    mega.Dispose();

                    PictureBox pb = new PictureBox
                    {
                        Image = final,
                        SizeMode = PictureBoxSizeMode.AutoSize
                    };

                    // Draws a grey frame just inside the picture box edges.
                    pb.Paint += (s2, ev) =>
                    {
                        ev.Graphics.DrawRectangle(Pens.Gray, 0, 0, pb.Width - 1, pb.Height - 1);
                    };

                    pages.Add(pb);
                    scrollPanel.Controls.Add(pb);
                }

                scrollPanel.ResumeLayout();
                PositionPages();
            }


            // Centres each page in the panel, never closer than 20 to the left edge, stacking
            // pages from y 40 with 20 between them.
            void PositionPages()
            {
                scrollPanel.SuspendLayout();
                int y = 40;
                foreach (var pb in pages)
                {
                    pb.Location = new Point(Math.Max(20, (scrollPanel.ClientSize.Width - pb.Width) / 2), y);
                    y += pb.Height + 20;
                }
                scrollPanel.ResumeLayout();
            }

            // Zoom steps
            void ZoomOut() { previewZoom = Math.Max(0.3, Math.Round(previewZoom - 0.1, 2)); zoomLabel.Text = $"{(int)Math.Round(previewZoom * 100)}%"; RenderPagesAtZoom(previewZoom); }
            // Zoom steps of 0.1 are rounded to two decimals so repeated steps stay on exact
            // values; ZoomIn stops at 2.5 and ZoomOut at 0.3. From 1.0, one ZoomIn gives 1.1, a
            // label of 110% and a full re-render.
            void ZoomIn() { previewZoom = Math.Min(2.5, Math.Round(previewZoom + 0.1, 2)); zoomLabel.Text = $"{(int)Math.Round(previewZoom * 100)}%"; RenderPagesAtZoom(previewZoom); }

            ToolStripButton zoomOutBtn = new ToolStripButton("Zoom Out", null, (s, a) => ZoomOut()) { ToolTipText = "Zoom out (Ctrl+-)" };
            previewToolbar.Items.Add(zoomOutBtn);
            previewToolbar.Items.Add(zoomLabel);
            ToolStripButton zoomInBtn = new ToolStripButton("Zoom In", null, (s, a) => ZoomIn()) { ToolTipText = "Zoom in (Ctrl++)" };
            previewToolbar.Items.Add(zoomInBtn);

            // Keyboard shortcuts: Ctrl+= to zoom in, Ctrl+- to zoom out
            previewForm.KeyPreview = true;
            // Oemplus is the =/+ key on the main keyboard and Add the keypad plus; OemMinus and
            // Subtract pair the same way.
            previewForm.KeyDown += (s, a) =>
            {
                if (a.Control && (a.KeyCode == Keys.Oemplus || a.KeyCode == Keys.Add)) { ZoomIn(); a.Handled = true; }
                else if (a.Control && (a.KeyCode == Keys.OemMinus || a.KeyCode == Keys.Subtract)) { ZoomOut(); a.Handled = true; }
            };

            previewForm.Controls.Add(previewToolbar);
            previewForm.Controls.Add(scrollPanel);

            // Pages are rendered before ShowDialog so the preview opens already filled.
            RenderPagesAtZoom(previewZoom);

            // Reposition pages when window resizes so they stay horizontally centered
            previewForm.Resize += (s, a) => PositionPages();

            // Blocks until the preview closes.
            previewForm.ShowDialog();
        }

        /// <summary>
        /// Public way to open the preview without a toolbar click.
        /// </summary>
        public void ShowPrintPreview()
        {
            PrintButton_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Neither stack has a size limit; every recorded edit adds one full copy of the table.
        /// </summary>
        private Stack<DocumentState> undoStack = new Stack<DocumentState>();
        private Stack<DocumentState> redoStack = new Stack<DocumentState>();

        /// <summary>
        /// Call before changing anything, so the snapshot holds the state to go back to. A new edit
        /// clears the redo history.
        /// </summary>
        private void SaveState()
        {
            undoStack.Push(CaptureCurrentState());
            redoStack.Clear();
            btnUndo.Enabled = true;
            btnRedo.Enabled = false;
        }

        /// <summary>
        /// Saves the present state for Redo, then restores the latest snapshot. After edits A then
        /// B, one Undo restores the state before B and puts the state after B on the redo stack.
        /// </summary>
        private void Undo()
        {
            if (undoStack.Count > 0)
            {
                var current = CaptureCurrentState();
                redoStack.Push(current);

                var state = undoStack.Pop();
                RestoreState(state);

                btnUndo.Enabled = undoStack.Count > 0;
                btnRedo.Enabled = true;
                documentCanvas.Invalidate();
            }
        }

        /// <summary>
        /// Mirror of Undo: the present state goes back on the undo stack and the latest redo
        /// snapshot is restored.
        /// </summary>
        private void Redo()
        {
            if (redoStack.Count > 0)
            {
                var current = CaptureCurrentState();
                undoStack.Push(current);

                var state = redoStack.Pop();
                RestoreState(state);

                btnRedo.Enabled = redoStack.Count > 0;
                btnUndo.Enabled = true;
                documentCanvas.Invalidate();
            }
        }

        /// <summary>
        /// Copies each row and cell into new objects so later edits to the live cells cannot reach
        /// the snapshot. The widths are copied into a new array, and tablePos, a struct, is copied
        /// by value.
        /// </summary>
        private DocumentState CaptureCurrentState()
        {
            // Deep copy rows
            var copyRows = tableRows.Select(r => new EditorRow
            {
                Cells = r.Cells.Select(c => new TableCell {
                    Text = c.Text, FontName = c.FontName, FontSize = c.FontSize, 
                    Style = c.Style, Alignment = c.Alignment, ForeColor = c.ForeColor
                }).ToArray(),
                Height = r.Height, BackColor = r.BackColor
            }).ToList();

            return new DocumentState
            {
                Rows = copyRows,
                TablePos = tablePos,
                ColWidths = colWidths.ToArray(),
                TitleText = titleElem.Text,
                SubText = subElem.Text,
                OptText = optElem.Text
            };
        }

        /// <summary>
        /// Puts a snapshot back into the live objects. The row list is refilled with the snapshot's
        /// own row objects, and widths are copied by index over the shorter of the two lengths. The
        /// height cache is resized to the new row count, keeping old values for the indexes that
        /// remain.
        /// </summary>
        private void RestoreState(DocumentState s)
        {
            tableRows.Clear();
            tableRows.AddRange(s.Rows);
            tablePos = s.TablePos;
            for (int i = 0; i < Math.Min(colWidths.Count, s.ColWidths.Length); i++) colWidths[i] = s.ColWidths[i];
            titleElem.Text = s.TitleText;
            subElem.Text = s.SubText;
            optElem.Text = s.OptText;
            Array.Resize(ref calculatedRowHeights, tableRows.Count);
        }

        /// <summary>
        /// Builds the toolbar; every formatting control acts on the current selection through the
        /// Set* and ToggleStyle methods.
        /// </summary>
        private void CreateToolbar()
        {
            toolbar = new ToolStrip { Padding = new Padding(6), GripStyle = ToolStripGripStyle.Hidden, BackColor = Color.FromArgb(240,240,240), Font = new Font("Segoe UI", 10.5f), ImageScalingSize = new Size(20,20) };

            // Undo/Redo Buttons
            btnUndo = new ToolStripButton("Undo", null, (s,e) => Undo()) { Enabled = false, ToolTipText = "Undo (Ctrl+Z)" };
            toolbar.Items.Add(btnUndo);
            btnRedo = new ToolStripButton("Redo", null, (s,e) => Redo()) { Enabled = false, ToolTipText = "Redo (Ctrl+Y)" };
            toolbar.Items.Add(btnRedo);
            toolbar.Items.Add(new ToolStripSeparator());

            // Zoom Controls
            toolbar.Items.Add(new ToolStripLabel("Zoom:"));
            ToolStripComboBox zoomBox = new ToolStripComboBox { Width = 70 };
            zoomBox.Items.AddRange(new object[] { "50%", "75%", "100%", "125%", "150%" });
            zoomBox.SelectedIndex = 2;
            // Reads the chosen percentage ("125%" becomes 1.25), then resizes and repaints the
            // canvas.
            zoomBox.SelectedIndexChanged += (s, e) => {
                string z = zoomBox.SelectedItem.ToString().Replace("%", "");
                currentZoom = int.Parse(z) / 100f;
                UpdateCanvasSize();
                documentCanvas.Invalidate();
            };
            toolbar.Items.Add(zoomBox);
            toolbar.Items.Add(new ToolStripSeparator());

            // Font family
            toolbar.Items.Add(new ToolStripLabel("Font:"));
            comboFontName = new ToolStripComboBox { Width = 120 };
            comboFontName.Items.AddRange(new object[] { "Segoe UI", "Arial", "Times New Roman", "Courier New", "Verdana", "Tahoma", "Calibri" });
            // Set before the handler is attached, so the initial value is not recorded as an edit.
            comboFontName.Text = "Segoe UI";
            // Every font change calls SaveState and so adds an undo entry; SyncToolbar setting the
            // combo text to the selection's font is no change.
            comboFontName.SelectedIndexChanged += (s, e) => { if (!isSyncingToolbar) SetFontFamily(comboFontName.Text); };
            toolbar.Items.Add(comboFontName);

            // Font size
            comboFontSize = new ToolStripComboBox { Width = 50 };
            comboFontSize.Items.AddRange(new object[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "32" });
            // Likewise set before its handler, so the starting size adds no undo entry.
            comboFontSize.Text = "10";
            // TextChanged fires for each keystroke and for SyncToolbar updates. Each parsed value
            // typed adds an undo entry, and text that does not parse is ignored.
            comboFontSize.TextChanged += (s, e) => {
                if (!isSyncingToolbar && float.TryParse(comboFontSize.Text, out float size)) SetFontSize(size);
            };
            toolbar.Items.Add(comboFontSize);
            toolbar.Items.Add(new ToolStripSeparator());

            // Bold / Italic / Underline
            btnBold = new ToolStripButton("B", null, (s,e) => ToggleStyle(FontStyle.Bold)) { Font = new Font("Segoe UI", 11, FontStyle.Bold), ToolTipText = "Bold (Ctrl+B)" };
            toolbar.Items.Add(btnBold);
            btnItalic = new ToolStripButton("I", null, (s,e) => ToggleStyle(FontStyle.Italic)) { Font = new Font("Segoe UI", 11, FontStyle.Italic), ToolTipText = "Italic (Ctrl+I)" };
            toolbar.Items.Add(btnItalic);
            btnUnderline = new ToolStripButton("U", null, (s,e) => ToggleStyle(FontStyle.Underline)) { Font = new Font("Segoe UI", 11, FontStyle.Underline), ToolTipText = "Underline (Ctrl+U)" };
            toolbar.Items.Add(btnUnderline);
            toolbar.Items.Add(new ToolStripSeparator());

            // Font Color
            btnFontColor = new ToolStripButton("A", null, BtnFontColor_Click) { ForeColor = Color.Red, Font = new Font("Segoe UI", 11, FontStyle.Bold), ToolTipText = "Font Color" };
            toolbar.Items.Add(btnFontColor);
            toolbar.Items.Add(new ToolStripSeparator());

            // Alignment
            btnAlignLeft = new ToolStripButton("Left", null, (s,e) => SetAlign(StringAlignment.Near)) { ToolTipText = "Align Left" };
            toolbar.Items.Add(btnAlignLeft);
            btnAlignCenter = new ToolStripButton("Center", null, (s,e) => SetAlign(StringAlignment.Center)) { ToolTipText = "Align Center" };
            toolbar.Items.Add(btnAlignCenter);
            btnAlignRight = new ToolStripButton("Right", null, (s,e) => SetAlign(StringAlignment.Far)) { ToolTipText = "Align Right" };
            toolbar.Items.Add(btnAlignRight);
            toolbar.Items.Add(new ToolStripSeparator());

            // Generate buttons
            ToolStripButton btnPreview = new ToolStripButton("Print Preview", null, PrintButton_Click) { ForeColor = Color.Purple, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ToolTipText = "Print Preview" };
            toolbar.Items.Add(btnPreview);
            
            ToolStripButton btnPdf = new ToolStripButton("Save as PDF", null, SavePdf_Click) { ForeColor = Color.Red, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold), ToolTipText = "Save as PDF" };
            toolbar.Items.Add(btnPdf);

            Controls.Add(toolbar);
        }

        /// <summary>
        /// Both entries open EditTableCell: Format Cell on the selected column, Format Row on
        /// column 1 of the selected row.
        /// </summary>
        private void CreateContextMenu()
        {
            tableContextMenu = new ContextMenuStrip();
            tableContextMenu.ShowImageMargin = false;
            tableContextMenu.Items.Add("Format Cell...", null, (s, e) => { 
                if (selectedRowIndex >= 0 && selectedColumnIndex >= 0) EditTableCell(selectedRowIndex, selectedColumnIndex); 
            });
            tableContextMenu.Items.Add("Format Row...", null, (s, e) => { 
                if (selectedRowIndex >= 0) EditTableCell(selectedRowIndex, 1); 
            });
        }

        /// <summary>
        /// Resizes the height cache to the current row count and repaints, which measures the rows
        /// again.
        /// </summary>
        private void RefreshTable()
        {
            Array.Resize(ref calculatedRowHeights, tableRows.Count);
            documentCanvas.Invalidate();
        }


        /// <summary>
        /// Ctrl shortcuts for the style toggles and undo/redo; KeyPreview routes keys here first.
        /// </summary>
        private void DocumentEditorForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control)
            {
                switch (e.KeyCode)
                {
                    case Keys.B: ToggleStyle(FontStyle.Bold); e.Handled = true; break;
                    case Keys.I: ToggleStyle(FontStyle.Italic); e.Handled = true; break;
                    case Keys.U: ToggleStyle(FontStyle.Underline); e.Handled = true; break;
                    case Keys.Z: Undo(); e.Handled = true; break;
                    case Keys.Y: Redo(); e.Handled = true; break;
                }
            }
        }

        private void BtnFontColor_Click(object sender, EventArgs e)
        {
            using (ColorDialog colorDialog = new ColorDialog())
            {
                if (colorDialog.ShowDialog() == DialogResult.OK)
                {
                    SetFontColor(colorDialog.Color);
                }
            }
        }

        /// <summary>
        /// Each setter uses the same dispatch to a text element, one cell, or all five cells of a
        /// selected row. SaveState runs first, so a snapshot is pushed even when nothing is
        /// selected.
        /// </summary>
        private void SetFontColor(Color color)
        {
            SaveState();
            if (currentSelection == SelectionType.Title) titleElem.ForeColor = color;
            else if (currentSelection == SelectionType.Subtitle) subElem.ForeColor = color;
            else if (currentSelection == SelectionType.Options) optElem.ForeColor = color;
            else if (currentSelection == SelectionType.TableCell && selectedRowIndex >= 0 && selectedColumnIndex >= 0)
                tableRows[selectedRowIndex].Cells[selectedColumnIndex].ForeColor = color;
            else if (currentSelection == SelectionType.TableRow && selectedRowIndex >= 0)
                foreach(var c in tableRows[selectedRowIndex].Cells) c.ForeColor = color;

            documentCanvas.Invalidate();
        }

        /// <summary>
        /// Converts the click to page units and picks what it hits. The text elements are checked
        /// in the order title, subtitle, options, and the first whose Bounds contains the point
        /// wins; any other point goes to the table hit test. A right click that leaves a row
        /// selected opens the context menu instead, and any other right click carries on like a
        /// left click.
        /// </summary>
        private void DocumentCanvas_MouseDown(object sender, MouseEventArgs e)
        {
            float hitX = e.X / currentZoom;
            float hitY = e.Y / currentZoom;

            dragStartPoint = e.Location;

            // Check right-click first
            if (e.Button == MouseButtons.Right)
            {
                CheckTableInteraction(hitX, hitY);
                // A right-click on a row's cell selects that row, keeping the cell for Format
                // Cell, and opens the context menu.
                if (currentSelection == SelectionType.TableCell) SelectElement(SelectionType.TableRow, selectedRowIndex, selectedColumnIndex);
                if (currentSelection == SelectionType.TableRow) { tableContextMenu.Show(documentCanvas, e.Location); return; }
            }

            // Check Text Elements
            if (titleElem.Bounds.Contains(hitX, hitY)) { SelectElement(SelectionType.Title); currentMode = DragMode.ElementMove; }
            else if (subElem.Bounds.Contains(hitX, hitY)) { SelectElement(SelectionType.Subtitle); currentMode = DragMode.ElementMove; }
            else if (optElem.Bounds.Contains(hitX, hitY)) { SelectElement(SelectionType.Options); currentMode = DragMode.ElementMove; }
            else
            {
                CheckTableInteraction(hitX, hitY);
            }

            documentCanvas.Invalidate();
        }

        /// <summary>
        /// Table hit test in page units. In the header band, a point within 5 units of a column's
        /// right edge starts a resize of that column, and elsewhere in the header it selects the
        /// table for moving. With tablePos.X at 29 the edges are 69, 219, 519, 664 and 764, so x
        /// 221 resizes column 1. In the body each row is checked top-down: first its bottom border
        /// within 3 units (a row resize), then a point inside it (a cell selection). A miss clears
        /// the selection.
        /// </summary>
        private void CheckTableInteraction(float x, float y)
        {
            float headerHeight = 30f;
            // Header logic
            if (y >= tablePos.Y && y <= tablePos.Y + headerHeight)
            {
                float currX = tablePos.X;
                bool hitCol = false;
                for(int i=0; i<colWidths.Count; i++)
                {
                    currX += colWidths[i];
                    if (Math.Abs(x - currX) < 5) { currentMode = DragMode.ColumnResize; dragIndex = i; hitCol = true; this.Cursor = Cursors.VSplit; break; }
                }
                // Inside the header band but outside the table's width and away from any edge,
                // nothing changes.
                if (!hitCol && x >= tablePos.X && x <= currX) { SelectElement(SelectionType.TableMove); currentMode = DragMode.ElementMove; return; } // Move whole table via header
            }
            else
            {
                // Body Logic
                float currY = tablePos.Y + headerHeight;
                bool hitRow = false;
                for(int i=0; i<tableRows.Count; i++)
                {
                    // Heights come from the last paint; before any paint they are all 0.
                    float rH = calculatedRowHeights[i];
                    // Resize bottom border
                    if (Math.Abs(y - (currY + rH)) < 3) { currentMode = DragMode.RowResize; dragIndex = i; hitRow = true; this.Cursor = Cursors.HSplit; break; }
                    
                    // Click Row/Cell
                    if (y >= currY && y < currY + rH && x >= tablePos.X && x <= tablePos.X + colWidths.Sum())
                    {
                        // Columns use half-open ranges, so a point exactly on the table's right
                        // edge is inside the row but matches no column and leaves colIdx at -1.
                        float colX = tablePos.X;
                        int colIdx = -1;
                        for (int j = 0; j < colWidths.Count; j++) {
                            if (x >= colX && x < colX + colWidths[j]) { colIdx = j; break; }
                            colX += colWidths[j];
                        }
                        SelectElement(SelectionType.TableCell, i, colIdx);
                        hitRow = true; break;
                    }
                    currY += rH;
                }
                if (!hitRow) SelectElement(SelectionType.None);
            }
        }

        /// <summary>
        /// The single place that changes the selection; it also refreshes the toolbar to show the
        /// selected item's format.
        /// </summary>
        private void SelectElement(SelectionType type, int rowIndex = -1, int colIndex = -1)
        {
            currentSelection = type;
            selectedRowIndex = rowIndex;
            selectedColumnIndex = colIndex;
            UpdateToolbarFromSelection();
        }

        /// <summary>
        /// A selected row shows the format of its first cell. With nothing selected, or with the
        /// table selected for moving, the toolbar keeps what it showed before.
        /// </summary>
        private void UpdateToolbarFromSelection()
        {
            if (currentSelection == SelectionType.Title) {
                SyncToolbar(titleElem.FontName, titleElem.FontSize, titleElem.Style);
            } else if (currentSelection == SelectionType.Subtitle) {
                SyncToolbar(subElem.FontName, subElem.FontSize, subElem.Style);
            } else if (currentSelection == SelectionType.Options) {
                SyncToolbar(optElem.FontName, optElem.FontSize, optElem.Style);
            } else if (currentSelection == SelectionType.TableCell && selectedRowIndex >= 0 && selectedColumnIndex >= 0) {
                var cell = tableRows[selectedRowIndex].Cells[selectedColumnIndex];
                SyncToolbar(cell.FontName, cell.FontSize, cell.Style);
            } else if (currentSelection == SelectionType.TableRow && selectedRowIndex >= 0) {
                 var row = tableRows[selectedRowIndex];
                 SyncToolbar(row.Cells[0].FontName, row.Cells[0].FontSize, row.Cells[0].Style);
            }
        }

        // True while SyncToolbar shows the selection's font, which is not an edit.
        private bool isSyncingToolbar;

        /// <summary>
        /// The flag is raised only around the two combo updates, whose change handlers would
        /// otherwise record them as edits. The style buttons have no change handlers, so they are
        /// set after it.
        /// </summary>
        private void SyncToolbar(string font, float size, FontStyle style)
        {
            isSyncingToolbar = true;
            comboFontName.Text = font;
            comboFontSize.Text = size.ToString();
            isSyncingToolbar = false;
            btnBold.Checked = style.HasFlag(FontStyle.Bold);
            btnItalic.Checked = style.HasFlag(FontStyle.Italic);
            btnUnderline.Checked = style.HasFlag(FontStyle.Underline);
        }

        /// <summary>
        /// With no drag active it only tracks the hovered row and the cursor. During a drag it
        /// applies the movement since the last event, in page units.
        /// </summary>
        private void DocumentCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            float x = e.X / currentZoom;
            float y = e.Y / currentZoom;
            
            if (currentMode == DragMode.None)
            {
                int oldHover = hoverRowIndex; // Track change
                UpdateCursorForPosition(x, y);
                if (oldHover != hoverRowIndex) documentCanvas.Invalidate(); // Repaint only on change
            }
            else
            {
                if (currentMode == DragMode.ElementMove)
                {
                    float dx = (e.X - dragStartPoint.X) / currentZoom;
                    float dy = (e.Y - dragStartPoint.Y) / currentZoom;
                    // With TableMove or TableRow selected the whole table moves. tablePos is a
                    // Point, so each step's offset is truncated to whole units.
                    if (currentSelection == SelectionType.Title) { titleElem.X += dx; titleElem.Y += dy; }
                    else if (currentSelection == SelectionType.Subtitle) { subElem.X += dx; subElem.Y += dy; }
                    else if (currentSelection == SelectionType.Options) { optElem.X += dx; optElem.Y += dy; }
                    else if (currentSelection == SelectionType.TableMove || currentSelection == SelectionType.TableRow) { tablePos.X += (int)dx; tablePos.Y += (int)dy; }
                    
                    dragStartPoint = e.Location;
                    documentCanvas.Invalidate();
                }
                else if (currentMode == DragMode.ColumnResize)
                {
                    float dx = (e.X - dragStartPoint.X) / currentZoom;
                    // The change applies only while the column stays wider than 30. When it is
                    // refused, dragStartPoint is left alone, so the offset keeps growing until the
                    // pointer moves back far enough. A 40-wide column dragged 15 to the left would
                    // become 25, so that step is refused.
                    if (colWidths[dragIndex] + dx > 30) 
                    {
                        colWidths[dragIndex] += dx;
                        dragStartPoint = e.Location;
                        documentCanvas.Invalidate(); // Live resize
                    }
                }
                else if (currentMode == DragMode.RowResize)
                {
                    float dy = (e.Y - dragStartPoint.Y) / currentZoom;
                    // A Height of 0 means automatic, so the drag starts from the measured height,
                    // and the result is at least 25. Rendering takes the larger of Height and the
                    // text height, so a row dragged lower still shows no smaller than its text.
                    float currentH = tableRows[dragIndex].Height == 0 ? calculatedRowHeights[dragIndex] : tableRows[dragIndex].Height;
                    float newH = Math.Max(25, currentH + dy);
                    tableRows[dragIndex].Height = newH;
                    
                    dragStartPoint = e.Location;
                    documentCanvas.Invalidate(); // Live resize
                }
            }
        }

        /// <summary>
        /// Shows a hand over the header band and records the hovered body row; everywhere else it
        /// shows the default cursor.
        /// </summary>
        private void UpdateCursorForPosition(float x, float y)
        {
            float headerHeight = 30f;
            hoverRowIndex = -1;
            // Header Hover for Move
            if (y >= tablePos.Y && y <= tablePos.Y + headerHeight && x >= tablePos.X && x <= tablePos.X + colWidths.Sum()) {
                this.Cursor = Cursors.Hand; // Grab for moving
                return;
            }

            float currY = tablePos.Y + headerHeight;
            for(int i=0; i<tableRows.Count; i++) {
                float rH = calculatedRowHeights[i];
                if (y >= currY && y < currY + rH && x >= tablePos.X && x <= tablePos.X + colWidths.Sum()) {
                    hoverRowIndex = i;
                    this.Cursor = Cursors.Default; // Default arrow for editing
                    return;
                }
                currY += rH;
            }
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Ends any drag; drags are not recorded for undo.
        /// </summary>
        private void DocumentCanvas_MouseUp(object sender, MouseEventArgs e)
        {
            currentMode = DragMode.None;
            this.Cursor = Cursors.Default; // Reset cursor (remove resize icon)
        }

        /// <summary>
        /// DoubleClick gives no position, so the mouse-down point is used. The MouseDown before it
        /// has already set the selection, which picks the cell when no text element was hit.
        /// </summary>
        private void DocumentCanvas_DoubleClick(object sender, EventArgs e)
        {
            float x = dragStartPoint.X / currentZoom;
            float y = dragStartPoint.Y / currentZoom;

            if (titleElem.Bounds.Contains(x, y)) { EditTextElement(titleElem, "Edit Title"); return; }
            if (subElem.Bounds.Contains(x, y)) { EditTextElement(subElem, "Edit Subtitle"); return; }
            if (optElem.Bounds.Contains(x, y)) { EditTextElement(optElem, "Edit Options"); return; }
            
            if (selectedRowIndex >= 0 && selectedColumnIndex >= 0)
            {
                EditTableCell(selectedRowIndex, selectedColumnIndex);
            }
        }

        /// <summary>
        /// Modal text editor; SaveState runs only on OK, so Cancel leaves no undo entry.
        /// </summary>
        private void EditTextElement(CanvasTextElement element, string title)
        {
            using (Form input = new Form { Text = title, Size = new Size(500, 200), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                TextBox txt = new TextBox { Multiline = true, Text = element.Text, Location = new Point(10, 10), Size = new Size(460, 100), Font = new Font("Segoe UI", 10) };
                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(380, 120), Size = new Size(90, 30) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(280, 120), Size = new Size(90, 30) };
                
                input.Controls.Add(txt); input.Controls.Add(ok); input.Controls.Add(cancel);
                input.AcceptButton = ok; input.CancelButton = cancel;
                
                if (input.ShowDialog() == DialogResult.OK)
                {
                    SaveState();
                    element.Text = txt.Text; documentCanvas.Invalidate();
                }
            }
        }

        /// <summary>
        /// Modal editor for one cell's text, colour and alignment.
        /// </summary>
        private void EditTableCell(int rowIndex, int colIndex)
        {
            var cell = tableRows[rowIndex].Cells[colIndex];
            using (Form input = new Form { Text = $"Edit Cell {rowIndex + 1}, {colIndex + 1}", Size = new Size(400, 300), StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false })
            {
                Label lbl = new Label { Text = "Text:", Location = new Point(20, 20), AutoSize = true, Font = new Font("Segoe UI", 10.5f, FontStyle.Bold) };
                TextBox txt = new TextBox { Text = cell.Text, Location = new Point(20, 45), Size = new Size(340, 100), Multiline = true, Font = new Font("Segoe UI", 10) };
                // Column 0 is read-only here because rendering shows the row number in it, not its
                // text.
                if (colIndex == 0) { txt.ReadOnly = true; txt.BackColor = Color.LightGray; }

                Button btnColor = new Button { Text = "Color", Location = new Point(20, 160), Size = new Size(80, 30) };
                // The colour picked is given to the cell only on OK, after SaveState, so Cancel
                // drops it and undo removes it.
                Color pickedColor = cell.ForeColor;
                btnColor.Click += (s,e) => {
                    using (ColorDialog cd = new ColorDialog { Color = pickedColor }) {
                        if (cd.ShowDialog() == DialogResult.OK) pickedColor = cd.Color;
                    }
                };

                Label alignLbl = new Label { Text = "Align:", Location = new Point(110, 165), AutoSize = true };
                ComboBox alignBox = new ComboBox { Location = new Point(155, 162), Size = new Size(100, 25), DropDownStyle = ComboBoxStyle.DropDownList };
                alignBox.Items.AddRange(new object[] { "Left", "Center", "Right" });
                // The list order Left, Center, Right matches the StringAlignment values Near = 0,
                // Center = 1 and Far = 2, so the index converts straight across.
                alignBox.SelectedIndex = (int)cell.Alignment;

                Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(260, 210), Size = new Size(100, 35) };
                Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(150, 210), Size = new Size(100, 35) };

                input.Controls.AddRange(new Control[] { lbl, txt, btnColor, alignLbl, alignBox, ok, cancel });
                if (input.ShowDialog() == DialogResult.OK)
                {
                    SaveState();
                    cell.Text = txt.Text;
                    cell.ForeColor = pickedColor;
                    cell.Alignment = (StringAlignment)alignBox.SelectedIndex;
                    // Height goes back to 0 so the row is measured again from its new text instead
                    // of keeping a size set by dragging.
                    tableRows[rowIndex].Height = 0; documentCanvas.Invalidate();
                }
            }
        }

        /// <summary>
        /// Flips one style bit on the selection. For a row, each cell is flipped on its own: with
        /// bold on cells 1 and 2 only, a toggle makes those two regular and the other three bold.
        /// </summary>
        private void ToggleStyle(FontStyle s)
        {
            SaveState();
            if (currentSelection == SelectionType.Title) ToggleElementStyle(titleElem, s);
            else if (currentSelection == SelectionType.Subtitle) ToggleElementStyle(subElem, s);
            else if (currentSelection == SelectionType.Options) ToggleElementStyle(optElem, s);
            else if (currentSelection == SelectionType.TableCell && selectedRowIndex >= 0 && selectedColumnIndex >= 0) {
                var c = tableRows[selectedRowIndex].Cells[selectedColumnIndex];
                if (c.Style.HasFlag(s)) c.Style &= ~s; else c.Style |= s;
            } else if (currentSelection == SelectionType.TableRow && selectedRowIndex >= 0) {
                foreach(var c in tableRows[selectedRowIndex].Cells) { if (c.Style.HasFlag(s)) c.Style &= ~s; else c.Style |= s; }
            }
            UpdateToolbarFromSelection(); // To update Button states
            documentCanvas.Invalidate();
        }

        private void ToggleElementStyle(CanvasTextElement el, FontStyle s)
        {
            // Clears the flag when it is present and adds it otherwise.
            if (el.Style.HasFlag(s)) el.Style &= ~s; else el.Style |= s;
        }

        /// <summary>
        /// A selected row gets the size on all five cells; a row's size drives its measured height
        /// at the next paint.
        /// </summary>
        private void SetFontSize(float size)
        {
            SaveState();
            if (currentSelection == SelectionType.Title) titleElem.FontSize = size;
            else if (currentSelection == SelectionType.Subtitle) subElem.FontSize = size;
            else if (currentSelection == SelectionType.Options) optElem.FontSize = size;
            else if (currentSelection == SelectionType.TableCell && selectedRowIndex >= 0 && selectedColumnIndex >= 0)
                tableRows[selectedRowIndex].Cells[selectedColumnIndex].FontSize = size;
            else if (currentSelection == SelectionType.TableRow && selectedRowIndex >= 0)
                foreach(var c in tableRows[selectedRowIndex].Cells) c.FontSize = size;
            documentCanvas.Invalidate();
        }

        /// <summary>
        /// Reached from the font combo; a selected row gets the family on all five cells.
        /// </summary>
        private void SetFontFamily(string family)
        {
            SaveState();
            if (currentSelection == SelectionType.Title) titleElem.FontName = family;
            else if (currentSelection == SelectionType.Subtitle) subElem.FontName = family;
            else if (currentSelection == SelectionType.Options) optElem.FontName = family;
            else if (currentSelection == SelectionType.TableCell && selectedRowIndex >= 0 && selectedColumnIndex >= 0)
                tableRows[selectedRowIndex].Cells[selectedColumnIndex].FontName = family;
            else if (currentSelection == SelectionType.TableRow && selectedRowIndex >= 0)
                foreach(var c in tableRows[selectedRowIndex].Cells) c.FontName = family;
            documentCanvas.Invalidate();
        }

        /// <summary>
        /// On the options line, any alignment other than Near draws the text whole, without the
        /// bold key part.
        /// </summary>
        private void SetAlign(StringAlignment align)
        {
            SaveState();
            if (currentSelection == SelectionType.Title) titleElem.Alignment = align;
            else if (currentSelection == SelectionType.Subtitle) subElem.Alignment = align;
            else if (currentSelection == SelectionType.Options) optElem.Alignment = align;
            else if (currentSelection == SelectionType.TableCell && selectedRowIndex >= 0 && selectedColumnIndex >= 0)
                tableRows[selectedRowIndex].Cells[selectedColumnIndex].Alignment = align;
            else if (currentSelection == SelectionType.TableRow && selectedRowIndex >= 0)
                foreach(var c in tableRows[selectedRowIndex].Cells) c.Alignment = align;
            documentCanvas.Invalidate();
        }
    }
}
