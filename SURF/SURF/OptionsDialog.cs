using System;
using System.Windows.Forms;
using FeatureDetectors;

namespace SURF
{
    /// <summary>
    /// Options window of the SURF detector: a grid on the detector's own options object and an OK
    /// button that hides the window, so ShowOptionsDialog can show it again.
    /// </summary>
    public class OptionsDialog : Form
    {
        SURFOptions opts;
        private PropertyGrid optionsGrid;
        private Button OK;

        public OptionsDialog(SURFOptions optionsToEdit)
        {
            opts = optionsToEdit;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.optionsGrid = new System.Windows.Forms.PropertyGrid();
            this.OK = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // optionsGrid
            // 
            this.optionsGrid.Dock = System.Windows.Forms.DockStyle.Fill;
            this.optionsGrid.Name = "optionsGrid";
            this.optionsGrid.SelectedObject = new OptionFields(opts);
            this.optionsGrid.TabIndex = 0;
            // 
            // OK
            // 
            this.OK.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.OK.Name = "OK";
            this.OK.TabIndex = 1;
            this.OK.Text = "OK";
            this.OK.Click += new System.EventHandler(this.OK_Click);
            // 
            // OptionsDialog
            // 
            this.AcceptButton = this.OK;
            this.ClientSize = new System.Drawing.Size(320, 300);
            this.Controls.Add(this.optionsGrid);
            this.Controls.Add(this.OK);
            this.Name = "OptionsDialog";
            this.Text = "SURF options";
            // Closing only hides, so ShowOptionsDialog can show the window again.
            this.FormClosing += (sender, e) => { if (e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            this.ResumeLayout(false);
        }

        private void OK_Click(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
