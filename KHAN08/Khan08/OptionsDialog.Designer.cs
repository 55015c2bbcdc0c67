namespace Khan08
{
    partial class OptionsDialog
    {
        private System.Windows.Forms.PropertyGrid optionsGrid;
        private System.Windows.Forms.Button OK;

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
            this.optionsGrid.SelectedObject = new FeatureDetectors.OptionFields(opts);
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
            this.ClientSize = new System.Drawing.Size(320, 400);
            this.Controls.Add(this.optionsGrid);
            this.Controls.Add(this.OK);
            this.Name = "OptionsDialog";
            this.Text = "KHAN08 options";
            // Closing only hides, so ShowOptionsDialog can show the window again.
            this.FormClosing += (sender, e) => { if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            this.ResumeLayout(false);
        }
    }
}
