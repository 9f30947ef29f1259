/*
 * Shows the about tab filling a resizable window, then lets the shared screen layout helper fit
 * the window's size and position to the current display.
 */
using System.Drawing;
using System.Windows.Forms;

namespace PasscodeGen.Forms
{
    /// <summary>
    /// About dialog for BRIMEVIA ONE Studio hosting the about tab
    /// </summary>
    public class AboutForm : Form
    {


        private AboutTab aboutTab;

        public AboutForm()
        {
            InitializeComponent();
            Services.ScreenLayoutHelper.ApplyScreenAwareSizeAndPosition(this);
        }

        private void InitializeComponent()
        {
            this.aboutTab = new AboutTab();
            
            this.SuspendLayout();
            
            // aboutTab - fill the entire form
            this.aboutTab.Dock = DockStyle.Fill;
            this.aboutTab.Location = new System.Drawing.Point(0, 0);
            this.aboutTab.Name = "aboutTab";
            this.aboutTab.TabIndex = 0;
            
            // AboutForm
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(248, 248, 248);
            this.ClientSize = new System.Drawing.Size(1000, 800);
            this.MinimumSize = new System.Drawing.Size(950, 650);
            this.Controls.Add(this.aboutTab);
            this.FormBorderStyle = FormBorderStyle.Sizable;
            this.MaximizeBox = true;
            this.MinimizeBox = true;
            this.ShowIcon = false;
            this.Name = "AboutForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "About BRIMEVIA ONE Studio";
            this.ResumeLayout(false);
        }
    }
}
