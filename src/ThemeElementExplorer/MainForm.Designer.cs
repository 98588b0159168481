using VallaVio.Shared.Controls;

namespace ThemeElementExplorer;

partial class MainForm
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
        this.components = new System.ComponentModel.Container();
        System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
        ListHighlight listHighlight1 = new ListHighlight();
        PineappleTreeColumn pineappleTreeColumn1 = new PineappleTreeColumn();
        PineappleTreeColumn pineappleTreeColumn2 = new PineappleTreeColumn();
        PineappleTreeColumn pineappleTreeColumn3 = new PineappleTreeColumn();
        PineappleTreeColumn pineappleTreeColumn4 = new PineappleTreeColumn();
        progressBar = new System.Windows.Forms.ProgressBar();
        lblProgress = new System.Windows.Forms.Label();
        toolStrip = new System.Windows.Forms.ToolStrip();
        tbtnInfo = new System.Windows.Forms.ToolStripButton();
        toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
        tbtnAbout = new System.Windows.Forms.ToolStripButton();
        contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
        miCopyCreationCode = new System.Windows.Forms.ToolStripMenuItem();
        ptvElements = new PineappleTreeView();
        toolStrip.SuspendLayout();
        contextMenuStrip.SuspendLayout();
        SuspendLayout();
        // 
        // progressBar
        // 
        progressBar.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        progressBar.Location = new System.Drawing.Point(12, 384);
        progressBar.MarqueeAnimationSpeed = 50;
        progressBar.Maximum = 1000;
        progressBar.Name = "progressBar";
        progressBar.Size = new System.Drawing.Size(705, 23);
        progressBar.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
        progressBar.TabIndex = 1;
        // 
        // lblProgress
        // 
        lblProgress.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
        lblProgress.AutoSize = true;
        lblProgress.BackColor = System.Drawing.Color.Transparent;
        lblProgress.Font = new System.Drawing.Font("Segoe UI", 11F);
        lblProgress.Location = new System.Drawing.Point(12, 361);
        lblProgress.Name = "lblProgress";
        lblProgress.Size = new System.Drawing.Size(169, 20);
        lblProgress.TabIndex = 2;
        lblProgress.Text = "Scanning Theme Styles...";
        // 
        // toolStrip
        // 
        toolStrip.GripStyle = System.Windows.Forms.ToolStripGripStyle.Hidden;
        toolStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { tbtnInfo, toolStripSeparator1, tbtnAbout });
        toolStrip.Location = new System.Drawing.Point(0, 0);
        toolStrip.Name = "toolStrip";
        toolStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
        toolStrip.Size = new System.Drawing.Size(729, 25);
        toolStrip.TabIndex = 3;
        toolStrip.Text = "toolStrip1";
        // 
        // tbtnInfo
        // 
        tbtnInfo.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        tbtnInfo.Image = (System.Drawing.Image)resources.GetObject("tbtnInfo.Image");
        tbtnInfo.ImageTransparentColor = System.Drawing.Color.Magenta;
        tbtnInfo.Name = "tbtnInfo";
        tbtnInfo.Size = new System.Drawing.Size(104, 22);
        tbtnInfo.Text = "Show Theme Info";
        tbtnInfo.Click += tbtnInfo_Click;
        // 
        // toolStripSeparator1
        // 
        toolStripSeparator1.Name = "toolStripSeparator1";
        toolStripSeparator1.Size = new System.Drawing.Size(6, 25);
        // 
        // tbtnAbout
        // 
        tbtnAbout.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.Text;
        tbtnAbout.ImageTransparentColor = System.Drawing.Color.Magenta;
        tbtnAbout.Name = "tbtnAbout";
        tbtnAbout.Size = new System.Drawing.Size(44, 22);
        tbtnAbout.Text = "About";
        tbtnAbout.Click += tbtnAbout_Click;
        // 
        // contextMenuStrip
        // 
        contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { miCopyCreationCode });
        contextMenuStrip.Name = "contextMenuStrip";
        contextMenuStrip.Size = new System.Drawing.Size(182, 26);
        contextMenuStrip.Opening += contextMenuStrip_Opening;
        // 
        // miCopyCreationCode
        // 
        miCopyCreationCode.Name = "miCopyCreationCode";
        miCopyCreationCode.Size = new System.Drawing.Size(181, 22);
        miCopyCreationCode.Text = "Copy Creation Code";
        miCopyCreationCode.Click += miCopyCreationCode_Click;
        // 
        // ptvElements
        // 
        ptvElements.AutoScroll = true;
        ptvElements.BackColor = System.Drawing.SystemColors.ControlLightLight;
        listHighlight1.Color = System.Drawing.Color.FromArgb(255, 255, 245);
        ptvElements.Backlights.Add(listHighlight1);
        ptvElements.CollapseImage = (System.Drawing.Image)resources.GetObject("ptvElements.CollapseImage");
        ptvElements.ColumnHeaderStyle = ColumnHeaderStyle.None;
        pineappleTreeColumn1.Autosize = true;
        pineappleTreeColumn1.HeaderText = null;
        pineappleTreeColumn1.TextAlignment = ItemTextAlignment.HorizontalLeft | ItemTextAlignment.VerticalCenter;
        pineappleTreeColumn1.TextPadding = new System.Windows.Forms.Padding(0);
        pineappleTreeColumn1.Width = 200;
        pineappleTreeColumn2.HeaderText = null;
        pineappleTreeColumn2.TextAlignment = ItemTextAlignment.HorizontalLeft | ItemTextAlignment.VerticalCenter;
        pineappleTreeColumn2.TextPadding = new System.Windows.Forms.Padding(0);
        pineappleTreeColumn3.HeaderText = null;
        pineappleTreeColumn3.TextAlignment = ItemTextAlignment.HorizontalLeft | ItemTextAlignment.VerticalCenter;
        pineappleTreeColumn3.TextPadding = new System.Windows.Forms.Padding(0);
        pineappleTreeColumn4.HeaderText = null;
        pineappleTreeColumn4.TextAlignment = ItemTextAlignment.HorizontalLeft | ItemTextAlignment.VerticalCenter;
        pineappleTreeColumn4.TextPadding = new System.Windows.Forms.Padding(0);
        ptvElements.Columns.Add(pineappleTreeColumn1);
        ptvElements.Columns.Add(pineappleTreeColumn2);
        ptvElements.Columns.Add(pineappleTreeColumn3);
        ptvElements.Columns.Add(pineappleTreeColumn4);
        ptvElements.ContextMenuStrip = contextMenuStrip;
        ptvElements.DisabledColor = System.Drawing.SystemColors.Control;
        ptvElements.Dock = System.Windows.Forms.DockStyle.Fill;
        ptvElements.DrawBorder = false;
        ptvElements.DropHoverIndicatorColor = System.Drawing.Color.CornflowerBlue;
        ptvElements.EmptyListText = "";
        ptvElements.Enabled = false;
        ptvElements.ExpandImage = (System.Drawing.Image)resources.GetObject("ptvElements.ExpandImage");
        ptvElements.FullRowSelect = true;
        ptvElements.HeaderFont = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
        ptvElements.LineColor = System.Drawing.Color.FromArgb(0, 0, 139);
        ptvElements.Location = new System.Drawing.Point(0, 25);
        ptvElements.Name = "ptvElements";
        ptvElements.ShowToolTip = true;
        ptvElements.Size = new System.Drawing.Size(729, 394);
        ptvElements.TabIndex = 5;
        ptvElements.Text = "pineappleTreeView1";
        ptvElements.TextPadding = new System.Windows.Forms.Padding(2);
        // 
        // MainForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
        ClientSize = new System.Drawing.Size(729, 419);
        Controls.Add(lblProgress);
        Controls.Add(progressBar);
        Controls.Add(ptvElements);
        Controls.Add(toolStrip);
        Font = new System.Drawing.Font("Segoe UI", 8.25F);
        Name = "MainForm";
        Text = "Theme Elements Explorer";
        Load += MainForm_Load;
        Shown += MainForm_Shown;
        toolStrip.ResumeLayout(false);
        toolStrip.PerformLayout();
        contextMenuStrip.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();

    }

    #endregion

    private System.Windows.Forms.ProgressBar progressBar;
    private System.Windows.Forms.Label lblProgress;
    private System.Windows.Forms.ToolStrip toolStrip;
    private System.Windows.Forms.ToolStripButton tbtnInfo;
    private PineappleTreeView ptvElements;
    private System.Windows.Forms.ToolStripSeparator toolStripSeparator1;
    private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
    private System.Windows.Forms.ToolStripMenuItem miCopyCreationCode;
    private System.Windows.Forms.ToolStripButton tbtnAbout;
}
