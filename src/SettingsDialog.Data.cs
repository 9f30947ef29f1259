/*
 * Builds the grid rows and sets which cells can be edited. Rows come from the settings file when
 * it exists, otherwise from a built-in list of 21 rows. Descriptions matter beyond display: their
 * "menu N" text is how every serial read and write finds a row's menu. That is why stored
 * descriptions without a number are replaced from DefaultParamDescriptions. Locking marks rows
 * grey and read-only and hides their controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PasscodeGen.Controls.CustomControls;

namespace PasscodeGen
{
    public partial class SettingsDialog
    {
        /// <summary>
        /// Canonical description per parameter name, looked up without regard to case. It is used
        /// in place of a stored description that ends in "in menu" or names no menu.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultParamDescriptions =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "Contrast",   "LCD contrast adjustment in menu 4" },
                { "LED",        "Backlight level adjustment in menu 5" },
                { "COLOR",      "Color of backlight in menu 6" },
                { "F1-SET",     "Roofing Filter F1 offset from center at IF in menu 23" },
                { "F1-b",       "Roofing Filter F1 bandwidth @-20db in menu 24" },
                { "F2-SET",     "VBF optional filter pos.10 offset from central IF in menu 25" },
                { "F2-b",       "VBF optional filter pos.10 bandwidth @-20db in menu 26" },
                { "FA-SET",     "VBF optional filter pos.5 offset from central IF in menu 27" },
                { "FA-b",       "VBF optional filter pos.5 bandwidth @-20db in menu 28" },
                { "Fb-SET",     "VBF optional filter pos.1 offset from central IF in menu 29" },
                { "Fb-b",       "VBF optional filter pos.1 bandwidth @-20db in menu 30" },
                { "F-cAL",      "VCO frequency calibration parameter in menu 70" },
                { "bfocAL",     "BFO frequency calibration parameter in menu 72" },
                { "S-FuL",      "S9+60db S-meter calibration parameter in menu 73" },
                { "S-0",        "S0 S-meter calibration parameter in menu 74" },
                { "Po-25",      "Output power at 25W calibration parameter in menu 78" },
                { "PA-t",       "PA temperature in menu 75" },
                { "210U",       "210U voltage tripler calibration in menu 80" }
            };

        /// <summary>
        /// Rebuilds the rows from scratch. Each file line with a numeric first field and at least
        /// three fields adds a row in file order. Initial values always start empty and are filled
        /// by the loaders later.
        /// </summary>
        private void PopulateGrid()
        {
            settingsGrid.Rows.Clear();
            if (File.Exists(SETTINGS_FILE))
            {
                foreach (string line in File.ReadAllLines(SETTINGS_FILE))
                {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    string[] parts = line.Split('\t');
                    if (parts.Length >= 3)
                    {
                        string no = parts[0].Trim();
                        if (int.TryParse(no, out _))
                        {
                            string paramName = parts[1].Trim();
                            string desc = parts[2].Trim();
                            if (DefaultParamDescriptions.TryGetValue(paramName, out string canonicalDesc))
                            {
                                // For example, the stored line "7\tF1-SET\tRoofing Filter F1 … in
                                // menu" becomes the canonical text ending "in menu 23".
                                if (desc.Trim().EndsWith("in menu", StringComparison.OrdinalIgnoreCase) ||
                                    string.IsNullOrEmpty(ExtractMenuNumberFromDescription(desc)))
                                {
                                    desc = canonicalDesc;
                                }
                            }
                            string initialValue = "";
                            settingsGrid.Rows.Add(no, paramName, FormatDescriptionForGrid(desc), initialValue, "");
                        }
                    }
                }
            }
            else
            {
                settingsGrid.Rows.Add("1", "Serial Number", "", "", "");
                settingsGrid.Rows.Add("2", "uP Serial Number", "", "", "");
                settingsGrid.Rows.Add("3", "FW Version", "", "", "");
                settingsGrid.Rows.Add("4", "Contrast", "LCD contrast adjustment in menu 4", "", "");
                settingsGrid.Rows.Add("5", "LED", "Backlight level adjustment in menu 5", "", "");
                settingsGrid.Rows.Add("6", "COLOR", "Color of backlight in menu 6", "", "");
                settingsGrid.Rows.Add("7", "F1-SET", FormatDescriptionForGrid("Roofing Filter F1 offset from center at IF in menu 23"), "", "");
                settingsGrid.Rows.Add("8", "F1-b", "Roofing Filter F1 bandwidth @-20db in menu 24", "", "");
                settingsGrid.Rows.Add("9", "F2-SET", "VBF optional filter pos.10 offset from central IF in menu 25", "", "");
                settingsGrid.Rows.Add("10", "F2-b", "VBF optional filter pos.10 bandwidth @-20db in menu 26", "", "");
                settingsGrid.Rows.Add("11", "FA-SET", "VBF optional filter pos.5 offset from central IF in menu 27", "", "");
                settingsGrid.Rows.Add("12", "FA-b", "VBF optional filter pos.5 bandwidth @-20db in menu 28", "", "");
                settingsGrid.Rows.Add("13", "Fb-SET", "VBF optional filter pos.1 offset from central IF in menu 29", "", "");
                settingsGrid.Rows.Add("14", "Fb-b", "VBF optional filter pos.1 bandwidth @-20db in menu 30", "", "");
                settingsGrid.Rows.Add("15", "F-cAL", "VCO frequency calibration parameter in menu 70", "", "");
                settingsGrid.Rows.Add("16", "bfocAL", "BFO frequency calibration parameter in menu 72", "", "");
                settingsGrid.Rows.Add("17", "S-FuL", FormatDescriptionForGrid("S9+60db S-meter calibration parameter in menu 73"), "", "");
                settingsGrid.Rows.Add("18", "S-0", "S0 S-meter calibration parameter in menu 74", "", "");
                settingsGrid.Rows.Add("19", "Po-25", "Output power at 25W calibration parameter in menu 78", "", "");
                settingsGrid.Rows.Add("20", "PA-t", "PA temperature in menu 75", "", "");
                settingsGrid.Rows.Add("21", "210U", "210U voltage tripler calibration in menu 80", "", "");
            }

            // Row 81 is removed from the grid and from the file on every rebuild.
            RemoveParameterAtRuntime("81"); 

            RepositionHostedControls();

            // The height sums the header and rows plus 20 px, capped at the client height less
            // 200. ResizeGridToBar later sets its own height on Shown and resize.
            int totalHeight = settingsGrid.ColumnHeadersHeight;
            foreach (DataGridViewRow row in settingsGrid.Rows) totalHeight += row.Height;
            settingsGrid.Height = Math.Min(totalHeight + 20, this.ClientSize.Height - 200);

            // The Initial Value cells of the second and third rows stay editable.
            if (settingsGrid.Rows.Count > 1) settingsGrid.Rows[1].Cells[3].ReadOnly = false;
            if (settingsGrid.Rows.Count > 2) settingsGrid.Rows[2].Cells[3].ReadOnly = false;
        }

        /// <summary>
        /// The order matters: the rows must exist before the firmware line is read and written into
        /// the third row. Editability is set last.
        /// </summary>
        private void PopulateGridWithDeviceInfo()
        {
            PopulateGrid();
            LoadDeviceInfoFromFile();
            if (!string.IsNullOrEmpty(FirmwareVersion) && settingsGrid.Rows.Count > 2)
                settingsGrid.Rows[2].Cells[3].Value = FirmwareVersion;
            SetRowEditability();
        }

        /// <summary>
        /// Greys every row and makes it read-only, hiding each hosted control. The grey back color
        /// together with ReadOnly is what the context menu tests to treat a row as locked. Intended
        /// visibility is set to false so RepositionHostedControls does not show the control again.
        /// </summary>
        private void LockAllRowsInitially()
        {
            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (row.IsNewRow) continue;
                row.ReadOnly = true;
                row.DefaultCellStyle.BackColor = Color.FromArgb(240, 240, 240);
                row.DefaultCellStyle.ForeColor = Color.FromArgb(90, 90, 90);
                row.Cells[0].ReadOnly = true;
                row.Cells[1].ReadOnly = true;
                row.Cells[2].ReadOnly = true;
                row.Cells[4].ReadOnly = true;
                row.Cells[3].ReadOnly = true;
                var ctrl = row.Cells[3].Tag as Control;
                if (ctrl != null)
                {
                    ctrl.Visible = false;
                    controlIntendedVisibility[ctrl] = false;
                }
            }
        }

        /// <summary>
        /// Unlocks the first row and keeps No, Parameter, Description and New Value read-only
        /// everywhere. The Initial Value cells of the first three rows become editable. The grid
        /// must have at least one row, since the first row is indexed directly.
        /// </summary>
        private void SetRowEditability()
        {
            settingsGrid.Rows[0].ReadOnly = false;
            settingsGrid.Rows[0].Cells[3].ReadOnly = false;
            settingsGrid.Columns[0].ReadOnly = true;

            foreach (DataGridViewRow row in settingsGrid.Rows)
            {
                if (!row.IsNewRow)
                {
                    row.Cells[1].ReadOnly = true;
                    row.Cells[2].ReadOnly = true;
                    row.Cells[4].ReadOnly = true;
                }
            }
            if (settingsGrid.Rows.Count > 1)
                settingsGrid.Rows[1].Cells[3].ReadOnly = false;
            if (settingsGrid.Rows.Count > 2)
                settingsGrid.Rows[2].Cells[3].ReadOnly = false;
        }
    }
}
