/*
 * Provides a resizable window whose only control is an Emgu ImageBox docked to fill it. The
 * image-taking constructors build the layout, title the window with the description, hand the
 * image to the box and show the window non-modally, so callers get back a form that is already
 * visible.
 */
using System.ComponentModel;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;

namespace FeatureDetectors
{
    public class ImageForm : Form
    {
        private IContainer components = null;

        #region Form variable declarations

        public Emgu.CV.UI.ImageBox PicBox;

        #endregion

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Only the designer container is disposed here; the image assigned to PicBox is not
            // disposed by this code.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.PicBox = new Emgu.CV.UI.ImageBox();
            this.SuspendLayout();
            // 
            // ImageForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.PicBox);
            this.Name = "ImageForm";
            this.Text = "ImageForm";
            // 
            // PicBox
            // 
            this.PicBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.PicBox.Location = new System.Drawing.Point(0, 0);
            this.PicBox.Name = "PicBox";
            this.PicBox.Size = new System.Drawing.Size(292, 273);
            this.PicBox.TabIndex = 2;
            this.PicBox.TabStop = false;
            this.ResumeLayout(false);

        }

        /// <summary>
        /// Gives an empty, unshown window; an image can be set later through ShowImage.
        /// </summary>
        public ImageForm()
        {
            InitializeComponent();
        }

        public ImageForm(Emgu.CV.Image<Gray, byte> image, string desc)
        {
            InitializeComponent();
            this.Text = desc;
            ShowImage(image);
            this.Show();
        }

        public ImageForm(Emgu.CV.Image<Gray, float> image, string desc)
        {
            InitializeComponent();
            this.Text = desc;
            ShowImage(image);
            this.Show();
        }

        public ImageForm(Emgu.CV.Image<Bgr, byte> image, string desc)
        {
            InitializeComponent();
            this.Text = desc;
            ShowImage(image);
            this.Show();
        }

        /// <summary>
        /// Replaces whatever the box showed before; the three overloads differ only in image type.
        /// </summary>
        public void ShowImage(Image<Gray, byte> image) {
            PicBox.Image = image;
        }

        public void ShowImage(Image<Gray, float> image) {
            PicBox.Image = image;
        }

        public void ShowImage(Image<Bgr, byte> image) {
            PicBox.Image = image;
        }
    }
}
