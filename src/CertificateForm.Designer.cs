namespace ValvoRix
{
    partial class CertificateForm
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

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.certificateGridView = new System.Windows.Forms.DataGridView();
            this.issuedToColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.issuedByColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.validToColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.serialNumberColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.signButton = new System.Windows.Forms.Button();
            this.cancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.certificateGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // certificateGridView
            // 
            this.certificateGridView.AllowUserToAddRows = false;
            this.certificateGridView.AllowUserToDeleteRows = false;
            this.certificateGridView.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.certificateGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.AllCells;
            this.certificateGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.issuedToColumn,
            this.issuedByColumn,
            this.validToColumn,
            this.serialNumberColumn});
            this.certificateGridView.Location = new System.Drawing.Point(12, 12);
            this.certificateGridView.MultiSelect = false;
            this.certificateGridView.Name = "certificateGridView";
            this.certificateGridView.ReadOnly = true;
            this.certificateGridView.RowHeadersVisible = false;
            this.certificateGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.certificateGridView.Size = new System.Drawing.Size(660, 300);
            this.certificateGridView.TabIndex = 0;
            // 
            // issuedToColumn
            // 
            this.issuedToColumn.HeaderText = "Issued To";
            this.issuedToColumn.Name = "issuedToColumn";
            // 
            // issuedByColumn
            // 
            this.issuedByColumn.HeaderText = "Issued By";
            this.issuedByColumn.Name = "issuedByColumn";
            // 
            // validToColumn
            // 
            this.validToColumn.HeaderText = "Valid To";
            this.validToColumn.Name = "validToColumn";
            // 
            // serialNumberColumn
            // 
            this.serialNumberColumn.HeaderText = "Serial Number";
            this.serialNumberColumn.Name = "serialNumberColumn";
            // 
            // signButton
            // 
            this.signButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.signButton.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.signButton.Location = new System.Drawing.Point(516, 326);
            this.signButton.Name = "signButton";
            this.signButton.Size = new System.Drawing.Size(75, 23);
            this.signButton.TabIndex = 1;
            this.signButton.Text = "Sign";
            this.signButton.Click += new System.EventHandler(this.signButton_Click);
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(597, 326);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 2;
            this.cancelButton.Text = "Cancel";
            // 
            // CertificateForm
            // 
            this.AcceptButton = this.signButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(684, 361);
            this.Controls.Add(this.certificateGridView);
            this.Controls.Add(this.signButton);
            this.Controls.Add(this.cancelButton);
            this.Name = "CertificateForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Select a Certificate for Signing";
            ((System.ComponentModel.ISupportInitialize)(this.certificateGridView)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.DataGridView certificateGridView;
        private System.Windows.Forms.DataGridViewTextBoxColumn issuedToColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn issuedByColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn validToColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn serialNumberColumn;
        private System.Windows.Forms.Button signButton;
        private System.Windows.Forms.Button cancelButton;
    }
}
