namespace Drarotro.SqlRepair.Wizard
{
    partial class SQLServerAnalysisReportStep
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

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SQLServerAnalysisReportStep));
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            this.lblHeaderDescription = new System.Windows.Forms.Label();
            this.txtHeader = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.grdOperations = new DevExpress.XtraGrid.GridControl();
            this.vwOperations = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.colOperationId = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colSourceType = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colDatabaseName = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colFileName = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colMessage = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colCurrentValue = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colNewValue = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colApply = new DevExpress.XtraGrid.Columns.GridColumn();
            this.colApplyCheckBox = new DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit();
            this.colTooltip = new DevExpress.XtraGrid.Columns.GridColumn();
            this.defaultToolTipController1 = new DevExpress.Utils.DefaultToolTipController(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.grdOperations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.vwOperations)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.colApplyCheckBox)).BeginInit();
            this.SuspendLayout();
            // 
            // splitContainer1
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this.splitContainer1, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("splitContainer1.AllowHtmlText"))));
            resources.ApplyResources(this.splitContainer1, "splitContainer1");
            this.splitContainer1.FixedPanel = System.Windows.Forms.FixedPanel.Panel1;
            this.splitContainer1.Name = "splitContainer1";
            // 
            // splitContainer1.Panel1
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this.splitContainer1.Panel1, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("splitContainer1.Panel1.AllowHtmlText"))));
            this.splitContainer1.Panel1.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(181)))), ((int)(((byte)(220)))), ((int)(((byte)(238)))));
            this.splitContainer1.Panel1.BackgroundImage = global::Drarotro.SqlRepair.Wizard.Properties.Resources.topo;
            resources.ApplyResources(this.splitContainer1.Panel1, "splitContainer1.Panel1");
            this.splitContainer1.Panel1.Controls.Add(this.lblHeaderDescription);
            this.splitContainer1.Panel1.Controls.Add(this.txtHeader);
            this.splitContainer1.Panel1.Controls.Add(this.groupBox1);
            // 
            // splitContainer1.Panel2
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this.splitContainer1.Panel2, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("splitContainer1.Panel2.AllowHtmlText"))));
            this.splitContainer1.Panel2.Controls.Add(this.grdOperations);
            this.splitContainer1.TabStop = false;
            // 
            // lblHeaderDescription
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this.lblHeaderDescription, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("lblHeaderDescription.AllowHtmlText"))));
            resources.ApplyResources(this.lblHeaderDescription, "lblHeaderDescription");
            this.lblHeaderDescription.BackColor = System.Drawing.Color.Transparent;
            this.lblHeaderDescription.Name = "lblHeaderDescription";
            // 
            // txtHeader
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this.txtHeader, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("txtHeader.AllowHtmlText"))));
            resources.ApplyResources(this.txtHeader, "txtHeader");
            this.txtHeader.Name = "txtHeader";
            // 
            // groupBox1
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this.groupBox1, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("groupBox1.AllowHtmlText"))));
            this.groupBox1.BackColor = System.Drawing.Color.Transparent;
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // grdOperations
            // 
            resources.ApplyResources(this.grdOperations, "grdOperations");
            this.grdOperations.MainView = this.vwOperations;
            this.grdOperations.Name = "grdOperations";
            this.grdOperations.RepositoryItems.AddRange(new DevExpress.XtraEditors.Repository.RepositoryItem[] {
            this.colApplyCheckBox});
            this.grdOperations.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.vwOperations});
            // 
            // vwOperations
            // 
            this.vwOperations.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] {
            this.colOperationId,
            this.colSourceType,
            this.colDatabaseName,
            this.colFileName,
            this.colMessage,
            this.colCurrentValue,
            this.colNewValue,
            this.colApply,
            this.colTooltip});
            this.vwOperations.GridControl = this.grdOperations;
            this.vwOperations.GroupCount = 2;
            this.vwOperations.Name = "vwOperations";
            this.vwOperations.SortInfo.AddRange(new DevExpress.XtraGrid.Columns.GridColumnSortInfo[] {
            new DevExpress.XtraGrid.Columns.GridColumnSortInfo(this.colSourceType, DevExpress.Data.ColumnSortOrder.Ascending),
            new DevExpress.XtraGrid.Columns.GridColumnSortInfo(this.colDatabaseName, DevExpress.Data.ColumnSortOrder.Ascending)});
            this.vwOperations.ShowGridMenu += new DevExpress.XtraGrid.Views.Grid.GridMenuEventHandler(this.vwOperations_ShowGridMenu);
            this.vwOperations.CellValueChanging += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.vwOperations_CellValueChanging);
            // 
            // colOperationId
            // 
            resources.ApplyResources(this.colOperationId, "colOperationId");
            this.colOperationId.FieldName = "operationId";
            this.colOperationId.Name = "colOperationId";
            // 
            // colSourceType
            // 
            resources.ApplyResources(this.colSourceType, "colSourceType");
            this.colSourceType.FieldName = "sourceType";
            this.colSourceType.Name = "colSourceType";
            this.colSourceType.OptionsColumn.AllowEdit = false;
            // 
            // colDatabaseName
            // 
            resources.ApplyResources(this.colDatabaseName, "colDatabaseName");
            this.colDatabaseName.FieldName = "database";
            this.colDatabaseName.Name = "colDatabaseName";
            this.colDatabaseName.OptionsColumn.AllowEdit = false;
            // 
            // colFileName
            // 
            resources.ApplyResources(this.colFileName, "colFileName");
            this.colFileName.FieldName = "file";
            this.colFileName.Name = "colFileName";
            this.colFileName.OptionsColumn.AllowEdit = false;
            this.colFileName.OptionsFilter.AllowAutoFilter = false;
            // 
            // colMessage
            // 
            resources.ApplyResources(this.colMessage, "colMessage");
            this.colMessage.FieldName = "message";
            this.colMessage.Name = "colMessage";
            this.colMessage.OptionsColumn.AllowEdit = false;
            // 
            // colCurrentValue
            // 
            resources.ApplyResources(this.colCurrentValue, "colCurrentValue");
            this.colCurrentValue.FieldName = "currentValue";
            this.colCurrentValue.Name = "colCurrentValue";
            this.colCurrentValue.OptionsColumn.AllowEdit = false;
            // 
            // colNewValue
            // 
            resources.ApplyResources(this.colNewValue, "colNewValue");
            this.colNewValue.FieldName = "newValue";
            this.colNewValue.Name = "colNewValue";
            this.colNewValue.OptionsColumn.AllowEdit = false;
            // 
            // colApply
            // 
            resources.ApplyResources(this.colApply, "colApply");
            this.colApply.ColumnEdit = this.colApplyCheckBox;
            this.colApply.FieldName = "apply";
            this.colApply.Name = "colApply";
            // 
            // colApplyCheckBox
            // 
            resources.ApplyResources(this.colApplyCheckBox, "colApplyCheckBox");
            this.colApplyCheckBox.Name = "colApplyCheckBox";
            // 
            // colTooltip
            // 
            resources.ApplyResources(this.colTooltip, "colTooltip");
            this.colTooltip.FieldName = "tooltip";
            this.colTooltip.Name = "colTooltip";
            // 
            // defaultToolTipController1
            // 
            this.defaultToolTipController1.DefaultController.GetActiveObjectInfo += new DevExpress.Utils.ToolTipControllerGetActiveObjectInfoEventHandler(this.defaultToolTipController1_DefaultController_GetActiveObjectInfo);
            // 
            // SQLServerAnalysisReportStep
            // 
            this.defaultToolTipController1.SetAllowHtmlText(this, ((DevExpress.Utils.DefaultBoolean)(resources.GetObject("$this.AllowHtmlText"))));
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.splitContainer1);
            this.Name = "SQLServerAnalysisReportStep";
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel1.PerformLayout();
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.grdOperations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.vwOperations)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.colApplyCheckBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.SplitContainer splitContainer1;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Label txtHeader;
        private System.Windows.Forms.Label lblHeaderDescription;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn1;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn2;
        private DevExpress.XtraGrid.GridControl grdOperations;
        private DevExpress.XtraGrid.Views.Grid.GridView vwOperations;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn3;
        private System.Windows.Forms.DataGridViewTextBoxColumn dataGridViewTextBoxColumn4;
        private DevExpress.XtraGrid.Columns.GridColumn colMessage;
        private DevExpress.XtraGrid.Columns.GridColumn colSourceType;
        private DevExpress.XtraGrid.Columns.GridColumn colDatabaseName;
        private DevExpress.XtraGrid.Columns.GridColumn colFileName;
        private DevExpress.XtraGrid.Columns.GridColumn colCurrentValue;
        private DevExpress.XtraGrid.Columns.GridColumn colNewValue;
        private DevExpress.XtraGrid.Columns.GridColumn colApply;
        private DevExpress.XtraEditors.Repository.RepositoryItemCheckEdit colApplyCheckBox;
        private DevExpress.Utils.DefaultToolTipController defaultToolTipController1;
        private DevExpress.XtraGrid.Columns.GridColumn colOperationId;
        private DevExpress.XtraGrid.Columns.GridColumn colTooltip;

    }
}
