namespace rootdetector2 {
	partial class CurrentConnectionControl {
		private System.ComponentModel.IContainer components = null;

		private void InitializeComponent() {
			this.tableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.portLabel = new System.Windows.Forms.Label();
			this.comboBox = new rootdetector2.RefreshItemsComboBox();
			this.openButton = new System.Windows.Forms.Button();
			this.closeButton = new System.Windows.Forms.Button();
			this.row2TableLayoutPanel = new System.Windows.Forms.TableLayoutPanel();
			this.noBluetoothWarningLabel = new System.Windows.Forms.Label();
			this.statusLabel = new rootdetector2.StatusLabel();
			this.tableLayoutPanel.SuspendLayout();
			this.row2TableLayoutPanel.SuspendLayout();
			this.SuspendLayout();
			// 
			// tableLayoutPanel
			// 
			this.tableLayoutPanel.ColumnCount = 4;
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.tableLayoutPanel.Controls.Add(this.portLabel, 0, 0);
			this.tableLayoutPanel.Controls.Add(this.comboBox, 1, 0);
			this.tableLayoutPanel.Controls.Add(this.openButton, 2, 0);
			this.tableLayoutPanel.Controls.Add(this.closeButton, 3, 0);
			this.tableLayoutPanel.Controls.Add(this.row2TableLayoutPanel, 1, 1);
			this.tableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.tableLayoutPanel.Location = new System.Drawing.Point(0, 0);
			this.tableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
			this.tableLayoutPanel.Name = "tableLayoutPanel";
			this.tableLayoutPanel.RowCount = 1;
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
			this.tableLayoutPanel.Size = new System.Drawing.Size(650, 50);
			this.tableLayoutPanel.TabIndex = 0;
			// 
			// portLabel
			// 
			this.portLabel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
			this.portLabel.AutoSize = true;
			this.portLabel.Location = new System.Drawing.Point(0, 5);
			this.portLabel.Margin = new System.Windows.Forms.Padding(0);
			this.portLabel.Name = "portLabel";
			this.portLabel.Size = new System.Drawing.Size(26, 13);
			this.portLabel.TabIndex = 0;
			this.portLabel.Text = "Port";
			// 
			// comboBox
			// 
			this.comboBox.Dock = System.Windows.Forms.DockStyle.Fill;
			this.comboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.comboBox.FormattingEnabled = true;
			this.comboBox.Location = new System.Drawing.Point(31, 1);
			this.comboBox.Margin = new System.Windows.Forms.Padding(5, 1, 10, 0);
			this.comboBox.Name = "comboBox";
			this.comboBox.Size = new System.Drawing.Size(413, 21);
			this.comboBox.TabIndex = 1;
			this.comboBox.DropDown += new System.EventHandler(this.comboBox_DropDown);
			// 
			// openButton
			// 
			this.openButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.openButton.Location = new System.Drawing.Point(454, 0);
			this.openButton.Margin = new System.Windows.Forms.Padding(0);
			this.openButton.Name = "openButton";
			this.openButton.Size = new System.Drawing.Size(98, 24);
			this.openButton.TabIndex = 3;
			this.openButton.Text = "Open";
			this.openButton.UseVisualStyleBackColor = true;
			this.openButton.Click += new System.EventHandler(this.openButton_Click);
			// 
			// closeButton
			// 
			this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.Left;
			this.closeButton.Location = new System.Drawing.Point(552, 0);
			this.closeButton.Margin = new System.Windows.Forms.Padding(0);
			this.closeButton.Name = "closeButton";
			this.closeButton.Size = new System.Drawing.Size(98, 24);
			this.closeButton.TabIndex = 4;
			this.closeButton.Text = "Close";
			this.closeButton.UseVisualStyleBackColor = true;
			this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
			// 
			// row2TableLayoutPanel
			// 
			this.row2TableLayoutPanel.ColumnCount = 2;
			this.tableLayoutPanel.SetColumnSpan(this.row2TableLayoutPanel, 3);
			this.row2TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
			this.row2TableLayoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.row2TableLayoutPanel.Controls.Add(this.noBluetoothWarningLabel, 0, 0);
			this.row2TableLayoutPanel.Controls.Add(this.statusLabel, 1, 0);
			this.row2TableLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.row2TableLayoutPanel.Location = new System.Drawing.Point(26, 24);
			this.row2TableLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
			this.row2TableLayoutPanel.Name = "row2TableLayoutPanel";
			this.row2TableLayoutPanel.RowCount = 1;
			this.row2TableLayoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
			this.row2TableLayoutPanel.Size = new System.Drawing.Size(624, 26);
			this.row2TableLayoutPanel.TabIndex = 7;
			// 
			// noBluetoothWarningLabel
			// 
			this.noBluetoothWarningLabel.AutoEllipsis = true;
			this.noBluetoothWarningLabel.AutoSize = true;
			this.noBluetoothWarningLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.noBluetoothWarningLabel.ForeColor = System.Drawing.Color.Red;
			this.noBluetoothWarningLabel.Location = new System.Drawing.Point(3, 0);
			this.noBluetoothWarningLabel.Margin = new System.Windows.Forms.Padding(3, 0, 0, 3);
			this.noBluetoothWarningLabel.Name = "noBluetoothWarningLabel";
			this.noBluetoothWarningLabel.Size = new System.Drawing.Size(37, 23);
			this.noBluetoothWarningLabel.TabIndex = 6;
			this.noBluetoothWarningLabel.Text = "No Bt.";
			this.noBluetoothWarningLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// statusLabel
			// 
			this.statusLabel.AutoEllipsis = true;
			this.statusLabel.BackColor = System.Drawing.SystemColors.Control;
			this.statusLabel.Dock = System.Windows.Forms.DockStyle.Fill;
			this.statusLabel.Font = new System.Drawing.Font("Tahoma", 11.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.statusLabel.ForeColor = System.Drawing.Color.DimGray;
			this.statusLabel.Location = new System.Drawing.Point(46, 3);
			this.statusLabel.Margin = new System.Windows.Forms.Padding(6, 3, 2, 3);
			this.statusLabel.Name = "statusLabel";
			this.statusLabel.Padding = new System.Windows.Forms.Padding(0, 0, 0, 1);
			this.statusLabel.Size = new System.Drawing.Size(576, 20);
			this.statusLabel.Status = rootdetector2.StatusLabel.StatusOption.Disabled;
			this.statusLabel.TabIndex = 5;
			this.statusLabel.Text = "statusLabel";
			this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// CurrentConnectionControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.tableLayoutPanel);
			this.Name = "CurrentConnectionControl";
			this.Size = new System.Drawing.Size(650, 50);
			this.Load += new System.EventHandler(this.CurrentConnectionControl_Load);
			this.tableLayoutPanel.ResumeLayout(false);
			this.tableLayoutPanel.PerformLayout();
			this.row2TableLayoutPanel.ResumeLayout(false);
			this.row2TableLayoutPanel.PerformLayout();
			this.ResumeLayout(false);
		}

		private System.Windows.Forms.TableLayoutPanel tableLayoutPanel;
		private System.Windows.Forms.Label portLabel;
		private System.Windows.Forms.Button openButton;
		private System.Windows.Forms.Button closeButton;
		private RefreshItemsComboBox comboBox;
		private StatusLabel statusLabel;
		private System.Windows.Forms.Label noBluetoothWarningLabel;
		private System.Windows.Forms.TableLayoutPanel row2TableLayoutPanel;
	}
}
