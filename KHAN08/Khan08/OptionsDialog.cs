/*
 * Form holding the KHANOptions it edits by reference; OK only hides it, so the same instance can
 * be shown again.
 */
using System;
using System.Windows.Forms;
using FeatureDetectors;

namespace Khan08
{
    public partial class OptionsDialog : Form
    {
        KHANOptions opts;

        public OptionsDialog(KHANOptions optionsToEdit)
        {
            opts = optionsToEdit;
            InitializeComponent();
        }

        private void OK_Click(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
