/*
 * Modal dialog that asks whether transceiver settings come from a backup file or from the
 * database, and for the database case which profile to load. Choosing the database option enables
 * an editable combobox seeded with the initial profiles. Each keystroke restarts a 250 ms debounce
 * timer, and its tick sends the typed text to the search callback. A version counter drops stale
 * results, and a populating flag keeps the list refresh from triggering another search. The Load
 * click turns the choice into SelectedSource and SelectedUpSerialNumber.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing;

namespace PasscodeGen.Forms
{
    public class OpenSourceSelectionDialog : Form
    {
        private RadioButton rbFile;
        private RadioButton rbDatabase;
        private ComboBox cmbProfiles;
        private Button btnOk;
        private Button btnCancel;
        private Label lblDescription;

        /// <summary>
        /// Receives the trimmed search text, which is empty when the full list is wanted, and
        /// returns matching profile pairs; when it is null, live searching is disabled.
        /// </summary>
        private Func<string, Task<List<(string UpSerialNumber, string SerialNumber)>>> _searchCallback;
        private List<(string UpSerialNumber, string SerialNumber)> _allProfiles;
        private Timer _searchDebounceTimer;
        /// <summary>
        /// Increased by every search, so only the most recent request may repopulate the list.
        /// </summary>
        private int _searchVersion;
        /// <summary>
        /// Set while PopulateComboBox rewrites the items and text, so the TextChanged events it
        /// raises do not start another search.
        /// </summary>
        private bool _isPopulating;

        public OpenSourceSelection SelectedSource { get; private set; }
        public string SelectedUpSerialNumber { get; private set; }

        public OpenSourceSelectionDialog(List<(string UpSerialNumber, string SerialNumber)> initialProfiles,
                                         Func<string, Task<List<(string UpSerialNumber, string SerialNumber)>>> searchCallback = null)
        {
            _searchCallback = searchCallback;
            _allProfiles = initialProfiles ?? new List<(string UpSerialNumber, string SerialNumber)>();
            // The raw argument is passed on, so a null list falls into the placeholder branch that
            // disables the database option.
            InitializeComponent(initialProfiles);
        }

        private void InitializeComponent(List<(string UpSerialNumber, string SerialNumber)> profiles)
        {
            // Form setup
            this.Text = "Open Settings Source";
            this.Size = new Size(420, 240);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterParent;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.FromArgb(248, 248, 248);
            this.Font = new Font("Segoe UI", 9F, FontStyle.Regular);

            // Description label
            lblDescription = new Label
            {
                Text = "Choose where to load the transceiver settings from:",
                Location = new Point(20, 15),
                Size = new Size(380, 25),
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };

            // File Option
            rbFile = new RadioButton
            {
                Text = "Load from backup File (.txt, .csv)",
                Location = new Point(30, 45),
                Size = new Size(360, 25),
                Checked = true
            };
            rbFile.CheckedChanged += Source_CheckedChanged;

            // Database Option
            rbDatabase = new RadioButton
            {
                Text = "Load from the database",
                Location = new Point(30, 80),
                Size = new Size(360, 25),
                Checked = false
            };
            rbDatabase.CheckedChanged += Source_CheckedChanged;

            // ComboBox for Profiles
            cmbProfiles = new ComboBox
            {
                Location = new Point(50, 110),
                Size = new Size(320, 25),
                DropDownStyle = ComboBoxStyle.DropDown,
                DropDownHeight = 200,
                Enabled = false
            };
            cmbProfiles.TextChanged += CmbProfiles_TextChanged;

            // Populate ComboBox
            if (profiles != null && profiles.Count > 0)
            {
                foreach (var p in profiles)
                {
                    cmbProfiles.Items.Add(new ProfileComboItem { UpSerialNumber = p.UpSerialNumber, SerialNumber = p.SerialNumber });
                }
                cmbProfiles.SelectedIndex = 0;
            }
            else
            {
                cmbProfiles.Items.Add("No saved profiles with serial numbers found");
                cmbProfiles.SelectedIndex = 0;
                rbDatabase.Enabled = false;
            }

            // OK Button
            btnOk = new Button
            {
                Text = "Load",
                Location = new Point(210, 160),
                Size = new Size(85, 30),
                BackColor = Color.FromArgb(240, 240, 240)
            };
            // BtnOk_Click sets DialogResult.OK itself once the choice is valid: Mono closes a
            // modal form as soon as a button's DialogResult is applied, before Click runs.
            btnOk.Click += BtnOk_Click;

            // Cancel Button
            btnCancel = new Button
            {
                Text = "Cancel",
                Location = new Point(305, 160),
                Size = new Size(85, 30),
                DialogResult = DialogResult.Cancel,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            // Add controls
            this.Controls.Add(lblDescription);
            this.Controls.Add(rbFile);
            this.Controls.Add(rbDatabase);
            this.Controls.Add(cmbProfiles);
            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);

            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
        }

        /// <summary>
        /// Both radio buttons share this handler; the profile box is usable only while the database
        /// option is checked.
        /// </summary>
        private void Source_CheckedChanged(object sender, EventArgs e)
        {
            cmbProfiles.Enabled = rbDatabase.Checked;
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            if (rbFile.Checked)
            {
                this.SelectedSource = OpenSourceSelection.File;
                this.SelectedUpSerialNumber = null;
            }
            else
            {
                this.SelectedSource = OpenSourceSelection.Database;
                
                // Extract the selected or typed UpSerialNumber
                if (cmbProfiles.SelectedItem is ProfileComboItem selectedProfile)
                {
                    this.SelectedUpSerialNumber = selectedProfile.UpSerialNumber;
                }
                else
                {
                    // Fallback: Check if typed text matches any serial number or up serial number
                    string typed = cmbProfiles.Text?.Trim();
                    bool matched = false;
                    // A fallback match is a case-insensitive substring hit on either serial, and
                    // the first listed item wins; with items "A123" and "B120", typing "12"
                    // selects the UpSerialNumber of "A123".
                    if (!string.IsNullOrEmpty(typed))
                    {
                        foreach (var item in cmbProfiles.Items)
                        {
                            // Placeholder strings are not ProfileComboItem, so they can never be
                            // chosen here.
                            if (item is ProfileComboItem pItem)
                            {
                                if (pItem.SerialNumber.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                    pItem.UpSerialNumber.IndexOf(typed, StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    this.SelectedUpSerialNumber = pItem.UpSerialNumber;
                                    matched = true;
                                    break;
                                }
                            }
                        }
                    }

                    if (!matched)
                    {
                        // The dialog stays open until the typed text matches a listed profile.
                        this.DialogResult = DialogResult.None; // Prevent close, require valid selection
                        return;
                    }
                }
            }
            this.DialogResult = DialogResult.OK;
        }

        private class ProfileComboItem
        {
            public string UpSerialNumber { get; set; }
            public string SerialNumber { get; set; }
            /// <summary>
            /// The combobox shows this text, and it becomes the box's Text when an item is
            /// selected.
            /// </summary>
            public override string ToString() => SerialNumber ?? "";
        }

        private void CmbProfiles_TextChanged(object sender, EventArgs e)
        {
            if (_isPopulating)
                return;

            if (!rbDatabase.Checked || _searchCallback == null)
                return;

            if (_searchDebounceTimer == null)
            {
                // Created on the first qualifying keystroke; a Windows Forms timer ticks on the UI
                // thread, so the awaited search resumes there and can touch the controls.
                _searchDebounceTimer = new Timer { Interval = 250 };
                _searchDebounceTimer.Tick += async (s, ev) =>
                {
                    // Stopped first so one pause in typing produces exactly one search.
                    _searchDebounceTimer.Stop();
                    // A failed search leaves the list as it was; nothing above catches it.
                    try
                    {
                        // The text is read when the tick fires, not when the key was pressed.
                        await DoSearchAsync(cmbProfiles.Text?.Trim() ?? "");
                    }
                    catch (Exception)
                    {
                    }
                };
            }

            // Restarting on every keystroke delays the search, so typing "abc" quickly issues a
            // single search for "abc".
            _searchDebounceTimer.Stop();
            _searchDebounceTimer.Start();
        }

        private async Task DoSearchAsync(string text)
        {
            if (_searchCallback == null)
                return;

            int version = ++_searchVersion;

            List<(string UpSerialNumber, string SerialNumber)> profiles;
            if (string.IsNullOrEmpty(text))
            {
                // Fetch full profiles list (Database results)
                profiles = await _searchCallback("");
            }
            else
            {
                // Fetch matching profiles (Database results)
                profiles = await _searchCallback(text);
            }

            // If "a" starts as version 1 and "ab" as version 2, a late reply for "a" finds 1 != 2
            // and is dropped.
            if (version != _searchVersion)
                return;

            PopulateComboBox(profiles);
        }

        private void PopulateComboBox(List<(string UpSerialNumber, string SerialNumber)> profiles)
        {
            _isPopulating = true;
            try
            {
                // The typed text is saved and written back after the items are replaced, so the
                // user's entry and caret position stay in place.
                string typed = cmbProfiles.Text;
                cmbProfiles.Items.Clear();

                if (profiles != null && profiles.Count > 0)
                {
                    foreach (var p in profiles)
                    {
                        cmbProfiles.Items.Add(new ProfileComboItem { UpSerialNumber = p.UpSerialNumber, SerialNumber = p.SerialNumber });
                    }

                    // Opens the list so the new matches appear without another click.
                    cmbProfiles.DroppedDown = true;
                    cmbProfiles.Text = typed;
                    cmbProfiles.SelectionStart = typed.Length;
                    cmbProfiles.SelectionLength = 0;
                }
                else
                {
                    // Shows a hint instead of an empty list; the OK handler's fallback skips this
                    // string.
                    cmbProfiles.Items.Add("No matching profiles found");
                    cmbProfiles.Text = typed;
                }
            }
            finally
            {
                _isPopulating = false;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped before it is disposed, so no tick reaches a disposed dialog.
            if (disposing && _searchDebounceTimer != null)
            {
                _searchDebounceTimer.Stop();
                _searchDebounceTimer.Dispose();
                _searchDebounceTimer = null;
            }
            base.Dispose(disposing);
        }
    }
}
