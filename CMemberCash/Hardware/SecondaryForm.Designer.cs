namespace CMemberCash.Hardware
{
    partial class SecondaryForm
    {
        private System.ComponentModel.IContainer components = null;

        private CefSharp.WinForms.ChromiumWebBrowser browser2;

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
            this.browser2 = new CefSharp.WinForms.ChromiumWebBrowser();
            this.SuspendLayout();
            // 
            // browser2
            // 
            this.browser2.ActivateBrowserOnCreation = false;
            this.browser2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browser2.Location = new System.Drawing.Point(0, 0);
            this.browser2.Name = "browser2";
            this.browser2.Size = new System.Drawing.Size(800, 450);
            this.browser2.TabIndex = 0;
            // 
            // SecondaryForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.browser2);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "SecondaryForm";
            this.Text = "Form1";
            this.ResumeLayout(false);
        }
    }
}
