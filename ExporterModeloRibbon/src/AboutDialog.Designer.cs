namespace ExporterModeloRibbon
{
    partial class AboutDialog
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AboutDialog));
            this.title = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.checkUpdateBtn = new System.Windows.Forms.Button();
            this.labelDownloadPer = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // title
            // 
            this.title.AutoSize = true;
            this.title.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold);
            this.title.Location = new System.Drawing.Point(12, 20);
            this.title.Name = "title";
            this.title.Size = new System.Drawing.Size(144, 19);
            this.title.TabIndex = 0;
            this.title.Text = "Modelo Exporter for Revit";
            // 
            // label1
            // 
            this.label1.Font = new System.Drawing.Font("Tahoma", 9F);
            this.label1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label1.Location = new System.Drawing.Point(12, 60);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(629, 41);
            this.label1.TabIndex = 1;
            this.label1.Text = "Upload Revit 3D views with their meta data to Modelo cloud. For any questions, please contact <plugin@vendor.example> or post a message on our user forum.";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Tahoma", 9F);
            this.label2.Location = new System.Drawing.Point(12, 105);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(289, 14);
            this.label2.TabIndex = 2;
            this.label2.Text = "Copyright Modelo 2014 - 2018. All Rights Reserved.";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Tahoma", 9F);
            this.label3.Location = new System.Drawing.Point(12, 146);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(84, 14);
            this.label3.TabIndex = 3;
            this.label3.Text = "Version: 0.4.7";
            // 
            // checkUpdateBtn
            // 
            this.checkUpdateBtn.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkUpdateBtn.Location = new System.Drawing.Point(12, 185);
            this.checkUpdateBtn.Name = "checkUpdateBtn";
            this.checkUpdateBtn.Size = new System.Drawing.Size(116, 23);
            this.checkUpdateBtn.TabIndex = 4;
            this.checkUpdateBtn.Text = "Check Updates";
            this.checkUpdateBtn.UseVisualStyleBackColor = true;
            this.checkUpdateBtn.Click += new System.EventHandler(this.checkUpdateBtn_Click);
            // 
            // labelDownloadPer
            // 
            this.labelDownloadPer.AutoSize = true;
            this.labelDownloadPer.Font = new System.Drawing.Font("Tahoma", 9F);
            this.labelDownloadPer.Location = new System.Drawing.Point(134, 189);
            this.labelDownloadPer.Name = "labelDownloadPer";
            this.labelDownloadPer.Size = new System.Drawing.Size(26, 14);
            this.labelDownloadPer.TabIndex = 5;
            this.labelDownloadPer.Text = "0%";
            this.labelDownloadPer.Visible = false;
            // 
            // AboutDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(673, 237);
            this.Controls.Add(this.labelDownloadPer);
            this.Controls.Add(this.checkUpdateBtn);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.title);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AboutDialog";
            this.Text = "About";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.AboutDialog_FormClosing);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label title;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Button checkUpdateBtn;
        private System.Windows.Forms.Label labelDownloadPer;
    }
}
