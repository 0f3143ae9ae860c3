/*
 * Shows the boot info items of a VirtualPIC in a four-column grid, lets the user edit them, and
 * writes the edits back. Load fills one row per item from pic.BootSegs.BootInfoItems. OK runs
 * SaveBootInfoToVPic, which matches each row to an item by its ID. Both buttons hide the form
 * instead of closing it, so Result and cbxSaveBootRegion stay readable afterward.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace BootLoader
{
    public class SaveHexDialog : Form
    {
        public VirtualPIC pic;
        public DialogResult Result;

        public CheckBox cbxSaveBootRegion;
        private Button btnOK;
        private Button btnCancel;
        private DataGridView grdBootInfoTable;
        private DataGridViewTextBoxColumn ItemID;
        private DataGridViewCheckBoxColumn ItemEnabled;
        private DataGridViewTextBoxColumn ItemDescription;
        private DataGridViewTextBoxColumn ItemData;

        private void SaveHexDialog_Load(object sender, EventArgs e)
        {
            // With no VirtualPIC the grid stays empty.
            if (pic == null) return;

            int a = 0;

            foreach (BootSegments.BootInfoItem biit in pic.BootSegs.BootInfoItems)
            {
                a = grdBootInfoTable.Rows.Add();
                // Cell indexes 0 to 3 must match the ones SaveBootInfoToVPic reads back.
                grdBootInfoTable.Rows[a].Cells[0].Value = "0x" + myUtils.Dec2Hex(biit.ItemID);
                grdBootInfoTable.Rows[a].Cells[1].Value = biit.Enabled;
                grdBootInfoTable.Rows[a].Cells[2].Value = biit.Description;
                grdBootInfoTable.Rows[a].Cells[3].Value = biit.Val;
            }
        }

        private System.ComponentModel.IContainer components = null;

        public SaveHexDialog(VirtualPIC vpic)
        {
            InitializeComponent();
            // Result starts as Cancel, so closing the window without either button reads as
            // cancelled.
            Result = DialogResult.Cancel;

            // A null vpic leaves pic null: Load then adds no rows, and SaveBootInfoToVPic returns
            // false.
            if (vpic == null) return;

            pic = vpic;

        }

        public Boolean SaveBootInfoToVPic()
        {
            Boolean noErr = true;
            Boolean rowOk = true;

            if (pic == null) return false;

            int i = 0;

            // Count - 1 skips the last row, which is the blank new-row line while the grid's
            // default AllowUserToAddRows is on.
            for (int j = 0; j < grdBootInfoTable.Rows.Count - 1; j++)
            {
                // A row with an empty ID cell is skipped without counting as an error.
                if (grdBootInfoTable.Rows[j].Cells[0].Value == null) continue;
                i = myUtils.StringToInt(grdBootInfoTable.Rows[j].Cells[0].Value.ToString(), out rowOk);
                // A bad or unknown ID only clears noErr and skips its row, so earlier and later
                // rows are saved even when false is returned.
                if (!rowOk) noErr = false;
                BootSegments.BootInfoItem biit = pic.BootSegs.GetItemByID(i);
                if (biit == null) { noErr = false; continue; }
                biit.ItemID = i;
                // A null or non-boolean cell leaves Enabled false; only a boolean true turns it
                // on.
                biit.Enabled = false;
                if (true.Equals(grdBootInfoTable.Rows[j].Cells[1].Value)) biit.Enabled = true;
                // Null Description or Data cells keep the item's existing values.
                if (grdBootInfoTable.Rows[j].Cells[2].Value != null)
                {
                    biit.Description = grdBootInfoTable.Rows[j].Cells[2].Value.ToString();
                }
                if (grdBootInfoTable.Rows[j].Cells[3].Value != null)
                {
                    biit.Val = grdBootInfoTable.Rows[j].Cells[3].Value.ToString();
                }

                pic.BootSegs.SetItemByID(i, biit);
            }

            if (!noErr) return false;

            return true;

        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Result is set to OK only when the input is saved, so closing the window after an
            // input error reads as cancelled.
            if (SaveBootInfoToVPic())
            {
                Result = DialogResult.OK;
                this.Hide();
            }
            else
            {
                // The form stays open so the user can correct the rows; rows that parsed have
                // already been saved.
                MessageBox.Show("There is something wrong with what you entered.");
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Result = DialogResult.Cancel;
            this.Hide();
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
            this.cbxSaveBootRegion = new System.Windows.Forms.CheckBox();
            this.btnOK = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.grdBootInfoTable = new System.Windows.Forms.DataGridView();
            this.ItemID = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ItemEnabled = new System.Windows.Forms.DataGridViewCheckBoxColumn();
            this.ItemDescription = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.ItemData = new System.Windows.Forms.DataGridViewTextBoxColumn();
            ((System.ComponentModel.ISupportInitialize)(this.grdBootInfoTable)).BeginInit();
            this.SuspendLayout();
            //
            // cbxSaveBootRegion
            //
            this.cbxSaveBootRegion.AutoSize = true;
            this.cbxSaveBootRegion.Location = new System.Drawing.Point(12, 12);
            this.cbxSaveBootRegion.Name = "cbxSaveBootRegion";
            this.cbxSaveBootRegion.Size = new System.Drawing.Size(166, 17);
            this.cbxSaveBootRegion.TabIndex = 0;
            this.cbxSaveBootRegion.Text = "Save Boot Region in hex file?";
            this.cbxSaveBootRegion.UseVisualStyleBackColor = true;
            //
            // btnOK
            //
            this.btnOK.Location = new System.Drawing.Point(76, 418);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(68, 24);
            this.btnOK.TabIndex = 6;
            this.btnOK.Text = "&OK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            //
            // btnCancel
            //
            this.btnCancel.Location = new System.Drawing.Point(227, 418);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(68, 24);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Text = "&Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            //
            // grdBootInfoTable
            //
            this.grdBootInfoTable.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.grdBootInfoTable.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.grdBootInfoTable.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.ItemID,
            this.ItemEnabled,
            this.ItemDescription,
            this.ItemData});
            this.grdBootInfoTable.Location = new System.Drawing.Point(12, 35);
            this.grdBootInfoTable.Name = "grdBootInfoTable";
            this.grdBootInfoTable.RowHeadersWidth = 25;
            this.grdBootInfoTable.Size = new System.Drawing.Size(455, 377);
            this.grdBootInfoTable.TabIndex = 7;
            //
            // ItemID
            //
            this.ItemID.HeaderText = "ItemID";
            this.ItemID.Name = "ItemID";
            this.ItemID.Width = 50;
            //
            // ItemEnabled
            //
            this.ItemEnabled.HeaderText = "Enabled?";
            this.ItemEnabled.Name = "ItemEnabled";
            this.ItemEnabled.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.ItemEnabled.Width = 60;
            //
            // ItemDescription
            //
            this.ItemDescription.HeaderText = "Description";
            this.ItemDescription.Name = "ItemDescription";
            this.ItemDescription.ReadOnly = true;
            this.ItemDescription.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.ItemDescription.SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable;
            this.ItemDescription.Width = 200;
            //
            // ItemData
            //
            this.ItemData.HeaderText = "Address/Data";
            this.ItemData.Name = "ItemData";
            //
            // SaveHexDialog
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(478, 454);
            this.Controls.Add(this.grdBootInfoTable);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.cbxSaveBootRegion);
            this.Name = "SaveHexDialog";
            this.Text = "SaveHexDialog";
            this.Load += new System.EventHandler(this.SaveHexDialog_Load);
            ((System.ComponentModel.ISupportInitialize)(this.grdBootInfoTable)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
