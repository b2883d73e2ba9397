namespace ExporterModelo
{
    partial class ExportSettingDialog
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
            this.labelViews = new System.Windows.Forms.Label();
            this.checkedListBoxViews = new System.Windows.Forms.CheckedListBox();
            this.checkBoxTextures = new System.Windows.Forms.CheckBox();
            this.checkBoxLines = new System.Windows.Forms.CheckBox();
            this.checkBoxBim = new System.Windows.Forms.CheckBox();
            this.checkBoxRenderAppearance = new System.Windows.Forms.CheckBox();
            this.checkBoxMX3 = new System.Windows.Forms.CheckBox();
            this.labelLOD = new System.Windows.Forms.Label();
            this.numericUpDownLOD = new System.Windows.Forms.NumericUpDown();
            this.labelToken = new System.Windows.Forms.Label();
            this.textBoxToken = new System.Windows.Forms.TextBox();
            this.labelModelName = new System.Windows.Forms.Label();
            this.textBoxModelName = new System.Windows.Forms.TextBox();
            this.progressBarUpload = new System.Windows.Forms.ProgressBar();
            this.labelProgress = new System.Windows.Forms.Label();
            this.buttonUpload = new System.Windows.Forms.Button();
            this.buttonCancel = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLOD)).BeginInit();
            this.SuspendLayout();
            // 
            // labelViews
            // 
            this.labelViews.AutoSize = true;
            this.labelViews.Font = new System.Drawing.Font("Tahoma", 9F);
            this.labelViews.Location = new System.Drawing.Point(12, 12);
            this.labelViews.Name = "labelViews";
            this.labelViews.Size = new System.Drawing.Size(60, 14);
            this.labelViews.TabIndex = 0;
            this.labelViews.Text = "3D views:";
            // 
            // checkedListBoxViews
            // 
            this.checkedListBoxViews.CheckOnClick = true;
            this.checkedListBoxViews.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkedListBoxViews.FormattingEnabled = true;
            this.checkedListBoxViews.Location = new System.Drawing.Point(12, 32);
            this.checkedListBoxViews.Name = "checkedListBoxViews";
            this.checkedListBoxViews.Size = new System.Drawing.Size(456, 116);
            this.checkedListBoxViews.TabIndex = 1;
            // 
            // checkBoxTextures
            // 
            this.checkBoxTextures.AutoSize = true;
            this.checkBoxTextures.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkBoxTextures.Location = new System.Drawing.Point(12, 162);
            this.checkBoxTextures.Name = "checkBoxTextures";
            this.checkBoxTextures.Size = new System.Drawing.Size(104, 18);
            this.checkBoxTextures.TabIndex = 2;
            this.checkBoxTextures.Text = "Export textures";
            this.checkBoxTextures.UseVisualStyleBackColor = true;
            // 
            // checkBoxLines
            // 
            this.checkBoxLines.AutoSize = true;
            this.checkBoxLines.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkBoxLines.Location = new System.Drawing.Point(12, 186);
            this.checkBoxLines.Name = "checkBoxLines";
            this.checkBoxLines.Size = new System.Drawing.Size(88, 18);
            this.checkBoxLines.TabIndex = 3;
            this.checkBoxLines.Text = "Export lines";
            this.checkBoxLines.UseVisualStyleBackColor = true;
            // 
            // checkBoxBim
            // 
            this.checkBoxBim.AutoSize = true;
            this.checkBoxBim.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkBoxBim.Location = new System.Drawing.Point(12, 210);
            this.checkBoxBim.Name = "checkBoxBim";
            this.checkBoxBim.Size = new System.Drawing.Size(110, 18);
            this.checkBoxBim.TabIndex = 4;
            this.checkBoxBim.Text = "Export BIM data";
            this.checkBoxBim.UseVisualStyleBackColor = true;
            // 
            // checkBoxRenderAppearance
            // 
            this.checkBoxRenderAppearance.AutoSize = true;
            this.checkBoxRenderAppearance.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkBoxRenderAppearance.Location = new System.Drawing.Point(240, 162);
            this.checkBoxRenderAppearance.Name = "checkBoxRenderAppearance";
            this.checkBoxRenderAppearance.Size = new System.Drawing.Size(150, 18);
            this.checkBoxRenderAppearance.TabIndex = 5;
            this.checkBoxRenderAppearance.Text = "Use render appearance";
            this.checkBoxRenderAppearance.UseVisualStyleBackColor = true;
            // 
            // checkBoxMX3
            // 
            this.checkBoxMX3.AutoSize = true;
            this.checkBoxMX3.Font = new System.Drawing.Font("Tahoma", 9F);
            this.checkBoxMX3.Location = new System.Drawing.Point(240, 186);
            this.checkBoxMX3.Name = "checkBoxMX3";
            this.checkBoxMX3.Size = new System.Drawing.Size(83, 18);
            this.checkBoxMX3.TabIndex = 6;
            this.checkBoxMX3.Text = "Export MX3";
            this.checkBoxMX3.UseVisualStyleBackColor = true;
            // 
            // labelLOD
            // 
            this.labelLOD.AutoSize = true;
            this.labelLOD.Font = new System.Drawing.Font("Tahoma", 9F);
            this.labelLOD.Location = new System.Drawing.Point(240, 212);
            this.labelLOD.Name = "labelLOD";
            this.labelLOD.Size = new System.Drawing.Size(92, 14);
            this.labelLOD.TabIndex = 7;
            this.labelLOD.Text = "Level of detail:";
            // 
            // numericUpDownLOD
            // 
            this.numericUpDownLOD.Font = new System.Drawing.Font("Tahoma", 9F);
            this.numericUpDownLOD.Location = new System.Drawing.Point(348, 209);
            this.numericUpDownLOD.Maximum = new decimal(new int[] { 15, 0, 0, 0 });
            this.numericUpDownLOD.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.numericUpDownLOD.Name = "numericUpDownLOD";
            this.numericUpDownLOD.Size = new System.Drawing.Size(60, 22);
            this.numericUpDownLOD.TabIndex = 8;
            this.numericUpDownLOD.Value = new decimal(new int[] { 1, 0, 0, 0 });
            // 
            // labelToken
            // 
            this.labelToken.AutoSize = true;
            this.labelToken.Font = new System.Drawing.Font("Tahoma", 9F);
            this.labelToken.Location = new System.Drawing.Point(12, 250);
            this.labelToken.Name = "labelToken";
            this.labelToken.Size = new System.Drawing.Size(80, 14);
            this.labelToken.TabIndex = 9;
            this.labelToken.Text = "Upload token:";
            // 
            // textBoxToken
            // 
            this.textBoxToken.Font = new System.Drawing.Font("Tahoma", 9F);
            this.textBoxToken.Location = new System.Drawing.Point(120, 247);
            this.textBoxToken.Name = "textBoxToken";
            this.textBoxToken.Size = new System.Drawing.Size(348, 22);
            this.textBoxToken.TabIndex = 10;
            // 
            // labelModelName
            // 
            this.labelModelName.AutoSize = true;
            this.labelModelName.Font = new System.Drawing.Font("Tahoma", 9F);
            this.labelModelName.Location = new System.Drawing.Point(12, 280);
            this.labelModelName.Name = "labelModelName";
            this.labelModelName.Size = new System.Drawing.Size(74, 14);
            this.labelModelName.TabIndex = 11;
            this.labelModelName.Text = "Model name:";
            // 
            // textBoxModelName
            // 
            this.textBoxModelName.Font = new System.Drawing.Font("Tahoma", 9F);
            this.textBoxModelName.Location = new System.Drawing.Point(120, 277);
            this.textBoxModelName.Name = "textBoxModelName";
            this.textBoxModelName.Size = new System.Drawing.Size(348, 22);
            this.textBoxModelName.TabIndex = 12;
            // 
            // progressBarUpload
            // 
            this.progressBarUpload.Location = new System.Drawing.Point(12, 314);
            this.progressBarUpload.Name = "progressBarUpload";
            this.progressBarUpload.Size = new System.Drawing.Size(456, 20);
            this.progressBarUpload.TabIndex = 13;
            // 
            // labelProgress
            // 
            this.labelProgress.Font = new System.Drawing.Font("Tahoma", 9F);
            this.labelProgress.Location = new System.Drawing.Point(12, 340);
            this.labelProgress.Name = "labelProgress";
            this.labelProgress.Size = new System.Drawing.Size(456, 18);
            this.labelProgress.TabIndex = 14;
            // 
            // buttonUpload
            // 
            this.buttonUpload.Font = new System.Drawing.Font("Tahoma", 9F);
            this.buttonUpload.Location = new System.Drawing.Point(312, 368);
            this.buttonUpload.Name = "buttonUpload";
            this.buttonUpload.Size = new System.Drawing.Size(75, 25);
            this.buttonUpload.TabIndex = 15;
            this.buttonUpload.Text = "Upload";
            this.buttonUpload.UseVisualStyleBackColor = true;
            this.buttonUpload.Click += new System.EventHandler(this.buttonUpload_Click);
            // 
            // buttonCancel
            // 
            this.buttonCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.buttonCancel.Font = new System.Drawing.Font("Tahoma", 9F);
            this.buttonCancel.Location = new System.Drawing.Point(393, 368);
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.Size = new System.Drawing.Size(75, 25);
            this.buttonCancel.TabIndex = 16;
            this.buttonCancel.Text = "Cancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            // 
            // ExportSettingDialog
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.buttonCancel;
            this.ClientSize = new System.Drawing.Size(480, 405);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttonUpload);
            this.Controls.Add(this.labelProgress);
            this.Controls.Add(this.progressBarUpload);
            this.Controls.Add(this.textBoxModelName);
            this.Controls.Add(this.labelModelName);
            this.Controls.Add(this.textBoxToken);
            this.Controls.Add(this.labelToken);
            this.Controls.Add(this.numericUpDownLOD);
            this.Controls.Add(this.labelLOD);
            this.Controls.Add(this.checkBoxMX3);
            this.Controls.Add(this.checkBoxRenderAppearance);
            this.Controls.Add(this.checkBoxBim);
            this.Controls.Add(this.checkBoxLines);
            this.Controls.Add(this.checkBoxTextures);
            this.Controls.Add(this.checkedListBoxViews);
            this.Controls.Add(this.labelViews);
            this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ExportSettingDialog";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Upload to Modelo";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownLOD)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label labelViews;
        private System.Windows.Forms.CheckedListBox checkedListBoxViews;
        private System.Windows.Forms.CheckBox checkBoxTextures;
        private System.Windows.Forms.CheckBox checkBoxLines;
        private System.Windows.Forms.CheckBox checkBoxBim;
        private System.Windows.Forms.CheckBox checkBoxRenderAppearance;
        private System.Windows.Forms.CheckBox checkBoxMX3;
        private System.Windows.Forms.Label labelLOD;
        private System.Windows.Forms.NumericUpDown numericUpDownLOD;
        private System.Windows.Forms.Label labelToken;
        private System.Windows.Forms.TextBox textBoxToken;
        private System.Windows.Forms.Label labelModelName;
        private System.Windows.Forms.TextBox textBoxModelName;
        private System.Windows.Forms.ProgressBar progressBarUpload;
        private System.Windows.Forms.Label labelProgress;
        private System.Windows.Forms.Button buttonUpload;
        private System.Windows.Forms.Button buttonCancel;
    }
}
