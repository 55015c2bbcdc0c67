using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Emgu.CV;
using Emgu.CV.Structure;

namespace FeatureDetectors
{
    /// <summary>
    /// Main window for one detector and one picture: the draw style list, an Options button and a
    /// Detect button.
    /// </summary>
    public class MainForm : Form
    {
        private IContainer components = null;

        #region Form variable declarations

        public ComboBox DrawTypeList;
        public Button OptionsButton;
        public Button DetectButton;

        #endregion

        CDetector detector;
        Image<Gray, byte> image;
        string imageName;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The list holds the DrawType values themselves, so Detect can cast SelectedItem straight
        /// back to DrawType.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.DrawTypeList = new System.Windows.Forms.ComboBox();
            this.OptionsButton = new System.Windows.Forms.Button();
            this.DetectButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // DrawTypeList
            // 
            this.DrawTypeList.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.DrawTypeList.Items.AddRange(Enum.GetValues(typeof(DrawType)).Cast<object>().ToArray());
            this.DrawTypeList.Location = new System.Drawing.Point(12, 12);
            this.DrawTypeList.Name = "DrawTypeList";
            this.DrawTypeList.Size = new System.Drawing.Size(120, 21);
            this.DrawTypeList.TabIndex = 0;
            // 
            // OptionsButton
            // 
            this.OptionsButton.Location = new System.Drawing.Point(142, 11);
            this.OptionsButton.Name = "OptionsButton";
            this.OptionsButton.Size = new System.Drawing.Size(75, 23);
            this.OptionsButton.TabIndex = 1;
            this.OptionsButton.Text = "Options";
            this.OptionsButton.Click += (sender, e) => detector.ShowOptionsDialog();
            // 
            // DetectButton
            // 
            this.DetectButton.Location = new System.Drawing.Point(227, 11);
            this.DetectButton.Name = "DetectButton";
            this.DetectButton.Size = new System.Drawing.Size(75, 23);
            this.DetectButton.TabIndex = 2;
            this.DetectButton.Text = "Detect";
            this.DetectButton.Click += (sender, e) => Detect();
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(314, 46);
            this.Controls.Add(this.DrawTypeList);
            this.Controls.Add(this.OptionsButton);
            this.Controls.Add(this.DetectButton);
            this.Name = "MainForm";
            this.Text = "MainForm";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Makes the results folder beside the program if it is missing, since Results.Save needs it.
        /// </summary>
        public MainForm(CDetector detector, Image<Gray, byte> image, string imageName)
        {
            InitializeComponent();
            this.detector = detector;
            this.image = image;
            this.imageName = imageName;
            this.Text = detector.detectorName + " - " + imageName;
            // A drop-down list cannot be cleared by the user, so with DOT preselected SelectedItem
            // is never null when Detect casts it.
            DrawTypeList.SelectedItem = DrawType.DOT;
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Application.StartupPath, "results"));
        }

        /// <summary>
        /// Runs the detector on the picture, gives the points descriptors, writes the results file,
        /// and shows the points drawn in the chosen style on a colour copy.
        /// </summary>
        public ImageForm Detect()
        {
            ImageProperties props = new ImageProperties();
            props.imageDescription = imageName;
            props.width = image.Width;
            props.height = image.Height;
            // The id must be set before Results is built, because Results copies the properties at
            // construction.
            props.GenerateImageId(image);

            Results results = new Results(detector, props);
            results.imageId = props.imageID;
            // Timing covers GetFeatures only; descriptors and saving fall outside it.
            results.Start();
            Feature[] features = detector.GetFeatures(image);
            results.Stop();
            detector.GenerateDestriptors(features, image);
            // features must be set before Save, which writes their count and one line each.
            results.features = features;
            results.Save();

            // Drawing goes onto a colour copy, so the grayscale image fed to the next Detect stays
            // unmarked.
            Image<Bgr, byte> colorImage = image.Convert<Bgr, byte>();
            detector.DrawFeatures(colorImage, features, (DrawType)DrawTypeList.SelectedItem);
            return detector.ShowImage(colorImage, detector.detectorName + ": " + features.Length + " features");
        }
    }
}
