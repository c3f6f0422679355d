/*
 * Invisible helper window kept off the taskbar at zero opacity; closing it ends the whole Windows
 * Forms message loop through Application.Exit.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace LorlaRia
{
    public partial class DummyForm : Form
    {
        private System.ComponentModel.IContainer? components = null;

        /*========== initialize ==========*/
        public DummyForm()
        {
            Log.WriteLine("DummyForm()");

            InitializeComponent();

            // Together with zero opacity, this keeps the window unseen even while Show() is called
            // on it.
            ShowInTaskbar = false;
            Opacity = 0;
        }

        private void DummyForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // DummyForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(173, 25);
            this.Name = "DummyForm";
            this.Text = "DummyForm";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.DummyForm_FormClosed);
            this.ResumeLayout(false);
        }
    }
}
