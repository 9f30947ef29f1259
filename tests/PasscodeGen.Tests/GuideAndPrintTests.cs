using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PasscodeGen.Services;
using Xunit;

namespace PasscodeGen.Tests
{
    public class GuideAndPrintTests
    {
        [Fact]
        public void WrappedGuideKeepsItsHeadingsListsAndCallouts()
        {
            var blocks = GuideHtmlParser.Parse("<div class=\"guide reset\"><h2>Connect</h2><p>Pick the port.</p>" +
                "<ul><li>One</li></ul><div class=\"tip-box\">Press Connect.</div></div>");
            Assert.Collection(blocks,
                b => Assert.Equal("Connect", Assert.IsType<HeadingBlock>(b).Text),
                b => Assert.IsType<ParagraphBlock>(b),
                b => Assert.IsType<ListBlock>(b),
                b => Assert.Equal(CalloutKind.Tip, Assert.IsType<CalloutBlock>(b).Kind));
        }

        private static void Paint(DocumentEditorForm editor)
        {
            using (var page = new Bitmap(800, 900))
            using (var g = Graphics.FromImage(page))
                Ui.Call(editor, "DocumentCanvas_Paint", null, new PaintEventArgs(g, new Rectangle(0, 0, 800, 900)));
        }

        [Fact]
        public void PrintEditorRowsFollowTheirTextAndSelectingIsNoEdit()
        {
            Ui.Run(() =>
            {
                var rows = Enumerable.Range(0, 3).Select(i => new DocumentEditorForm.EditorRow()).ToList();
                foreach (var row in rows) { row.Cells[2].Text = "Short"; row.Cells[2].FontSize = 9; }
                using (var editor = new DocumentEditorForm(rows, "Title", "Sub", "Options: none"))
                {
                    editor.Show();
                    Paint(editor);
                    float before = Ui.Field<float[]>(editor, "calculatedRowHeights")[0];

                    // A click in the first row's description selects it, which is no edit.
                    var table = Ui.Field<Point>(editor, "tablePos");
                    var widths = Ui.Field<System.Collections.Generic.List<float>>(editor, "colWidths");
                    int x = table.X + (int)(widths[0] + widths[1]) + 10, y = table.Y + 40;
                    Ui.Call(editor, "DocumentCanvas_MouseDown", null, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
                    Assert.False(Ui.Field<ToolStripButton>(editor, "btnUndo").Enabled);

                    // Larger type makes the row taller on the next paint.
                    Ui.Call(editor, "SetFontSize", 28f);
                    Paint(editor);
                    Assert.True(Ui.Field<float[]>(editor, "calculatedRowHeights")[0] > before);

                    // A right-click on a row selects the row and opens its format menu.
                    Ui.Call(editor, "DocumentCanvas_MouseDown", null, new MouseEventArgs(MouseButtons.Right, 1, x, y, 0));
                    Assert.Equal("TableRow", Ui.Field<object>(editor, "currentSelection").ToString());
                    Ui.Field<ContextMenuStrip>(editor, "tableContextMenu").Close();
                }
            });
        }
    }
}
