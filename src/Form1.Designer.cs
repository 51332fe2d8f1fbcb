namespace WindowsFormsApp2
{
    partial class Form1
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support.
        /// </summary>
        private void InitializeComponent()
        {
            this.FenvaRix = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // FenvaRix
            // 
            this.FenvaRix.FormattingEnabled = true;
            this.FenvaRix.Location = new System.Drawing.Point(1, 3);
            this.FenvaRix.Name = "FenvaRix";
            this.FenvaRix.Size = new System.Drawing.Size(189, 160);
            this.FenvaRix.TabIndex = 0;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(120, 109);
            this.Controls.Add(this.FenvaRix);
            this.Name = "Form1";
            this.Text = "Form1";
            this.Load += new System.EventHandler(this.Form1_Show);
            this.Shown += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);

        }

        private System.Windows.Forms.ListBox FenvaRix;
    }
}
