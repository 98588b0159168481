/*
 * Main window that scans the current visual style and shows it as a tree of class, part and state
 * nodes. When the window is shown, it loads the theme classes, tests each candidate part and state
 * on a background task, and adds the resulting nodes to the tree. The tree and toolbar stay
 * disabled behind a progress label until then. Each defined state also lists its non-default
 * color, string, filename, point and integer properties. A context menu copies renderer-creation
 * code for the selected state, and toolbar buttons show theme and application information.
 */
using VallaVio.Shared.Controls;
using VallaVio.Shared.WinApi;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ThemeElementExplorer;

public partial class MainForm: Form
{
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lazily maps each class to its tree node and drops classes for which ScanClass found no
        /// defined element, that is, where it returned null.
        /// </summary>
        static IEnumerable<PineappleTreeNode> ScanClasses(IEnumerable<ThemeClass> classes)
        {
            foreach (ThemeClass tc in classes)
            {
                PineappleTreeNode ptnClass = ScanClass(tc);
                if (ptnClass != null)
                    yield return ptnClass;
            }
        }

        /// <summary>
        /// Adds one child row for each theme property of the element that has a meaningful value.
        /// Properties that read as empty, zero or blank are left out to keep the tree short.
        /// </summary>
        static void PopulateClassData(PineappleTreeNode node, VisualStyleRenderer renderer)
        {
            foreach (ColorProperty colorProp in Enum.GetValues(typeof(ColorProperty)))
            {
                Color c = renderer.GetColor(colorProp);
                // Black is skipped along with empty colors, so a property that really is black
                // never appears.
                if ((c.IsEmpty) || (c == Color.Black))
                    continue;
                node.Nodes.Add(new ColorNode($"{colorProp}: {c.R};{c.G};{c.B}", c));
            }

            foreach (StringProperty strProp in Enum.GetValues(typeof(StringProperty)))
            {
                string s = renderer.GetString(strProp);
                if (String.IsNullOrWhiteSpace(s))
                    continue;
                node.Nodes.Add($"{strProp}: {s}");
            }

            foreach (FilenameProperty filenameProp in Enum.GetValues(typeof(FilenameProperty)))
            {
                string s = renderer.GetFilename(filenameProp);
                if (String.IsNullOrWhiteSpace(s))
                    continue;
                node.Nodes.Add($"{filenameProp}: {s}");
            }

            foreach (PointProperty pointProp in Enum.GetValues(typeof(PointProperty)))
            {
                Point p = renderer.GetPoint(pointProp);
                if (p == Point.Empty)
                    continue;
                node.Nodes.Add($"{pointProp}: {p.X};{p.Y}");
            }

            foreach (IntegerProperty integerProp in Enum.GetValues(typeof(IntegerProperty)))
            {
                int i = renderer.GetInteger(integerProp);
                // Zero counts as unset, just as Point.Empty does above.
                if (i == 0)
                    continue;
                node.Nodes.Add($"{integerProp}: {i}");
            }
        }

        /// <summary>
        /// Builds the node for one class from its candidate states. Only elements the theme defines
        /// are kept. The class node and each part node are created lazily, so a class with no
        /// defined element yields null.
        /// </summary>
        static PineappleTreeNode ScanClass(ThemeClass c)
        {
            PineappleTreeNode? ptnClass = null;
            PineappleTreeNode? ptnPart = null;
            // Part nodes are started whenever PartId differs from the previous defined state. This
            // relies on GetStates yielding all states of a part consecutively, which both
            // ThemeClass subclasses do.
            int prevPartId = -1;

            foreach (StateDescriptor state in c.GetStates())
            {
                VisualStyleElement ve = VisualStyleElement.CreateElement(c.Name, state.PartId, state.StateId);

                if (!VisualStyleRenderer.IsElementDefined(ve))
                    continue;

                VisualStyleRenderer vsr = new(ve);
                if (ptnClass == null)
                    ptnClass = new(c.Name);

                if (prevPartId!=state.PartId)
                {
                    ptnPart = new(state.PartName);
                    prevPartId = state.PartId;
                    ptnClass.Nodes.Add(ptnPart);
                }

                PineappleTreeNode ptn = new StyleElementNode(vsr, state.StateName);
                // These placeholder subitems give the node cells in columns 1 to 3.
                // StyleElementNode.DrawCell paints those cells with the background, sample text
                // and part size, not with this text.
                ptn.Subitems.Add("1");
                ptn.Subitems.Add("1");
                ptn.Subitems.Add("1");

                // Index 0 is the tree's only backlight, the pale tint set in the designer. It
                // marks states whose existence was guessed.
                if (state.Guess)
                    ptn.BacklightColorIndex = 0;

                ptnPart!.Nodes.Add(ptn);

                PopulateClassData(ptn, vsr);

                // The class is tinted only when a guessed non-default state exists. MsClass marks
                // only state 0 as a guess, so in practice only GuessClass classes get tinted.
                if ((state.Guess) && (state.StateId != 0))
                    ptnClass.BacklightColorIndex = 0;
            }

            return ptnClass!;
        }

        /// <summary>
        /// Shows the progress label and bar and disables the tree and toolbar. It uses a marquee
        /// bar and an indeterminate taskbar state when no measurable progress is available.
        /// </summary>
        void BeginProgress(string comment, bool haveProgress)
        {
            lblProgress.Text = comment;

            lblProgress.Visible = progressBar.Visible = true;
            ptvElements.Enabled = toolStrip.Enabled = false;
            progressBar.Style = haveProgress ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            Taskbar.SetTaskbarProgressState(this, haveProgress ? Taskbar.ThumbnailProgressState.Normal : Taskbar.ThumbnailProgressState.Indeterminate);
        }

        /// <summary>
        /// Undoes BeginProgress: it clears the taskbar state, re-enables input and hides the
        /// progress controls.
        /// </summary>
        void EndProgress()
        {
            Taskbar.SetTaskbarProgressState(this, Taskbar.ThumbnailProgressState.NoProgress);

            ptvElements.Enabled = toolStrip.Enabled = true;
            progressBar.Visible = lblProgress.Visible = false;
        }

        async void MainForm_Shown(object sender, EventArgs e)
        {
	        BeginProgress("Scanning Theme Classes...", false);

            // The scan is fully materialized on the thread pool. The tree itself is then filled
            // back on the UI thread after the await.
            List<PineappleTreeNode> nodes = await Task.Run(() => new List<PineappleTreeNode>(ScanClasses(ThemeClass.LoadClasses())));

            ptvElements.BeginUpdate();

            foreach (PineappleTreeNode n in nodes)
                ptvElements.Nodes.Add(n);

            // Every class starts collapsed so that only class names are visible at first.
            ptvElements.CollapseAll();

            ptvElements.EndUpdate();

            EndProgress();
        }

        void tbtnInfo_Click(object sender, EventArgs e)
        {
            string info = $"Description: {VisualStyleInformation.Description}\n" +
                $"Author: {VisualStyleInformation.Author}\nColorScheme: {VisualStyleInformation.ColorScheme}\n" +
                $"Company: {VisualStyleInformation.Company}\n" +
                $"ControlHighlightHot: {VisualStyleInformation.ControlHighlightHot}\n" +
                $"Copyright: {VisualStyleInformation.Copyright}\n" +
                $"DisplayName: {VisualStyleInformation.DisplayName}\n" +
                $"IsEnabledByUser: {VisualStyleInformation.IsEnabledByUser}\n" +
                $"MinimumColorDepth: {VisualStyleInformation.MinimumColorDepth}\n" +
                $"Size: {VisualStyleInformation.Size}\n" +
                $"SupportsFlatMenus: {VisualStyleInformation.SupportsFlatMenus}\n" +
                $"TextControlBorder: {VisualStyleInformation.TextControlBorder}\n" +
                $"Url: {VisualStyleInformation.Url}\n" +
                $"Version: {VisualStyleInformation.Version}";

            MessageBox.Show(this, info, "Theme Info", MessageBoxButtons.OK);
        }

        void miCopyCreationCode_Click(object sender, EventArgs e)
        {
            // The cast relies on contextMenuStrip_Opening, which enables this item only when the
            // selected node is a StyleElementNode.
            StyleElementNode ptn = (StyleElementNode)ptvElements.SelectedNode!;
            VisualStyleRenderer vsr = ptn.Renderer;

            // For example, class Button, part 1 and state 2 copy new VisualStyleRenderer("Button",
            // 1, 2).
            Clipboard.SetText($"new VisualStyleRenderer(\"{vsr.Class}\", {vsr.Part}, {vsr.State})");
        }

        void contextMenuStrip_Opening(object sender, CancelEventArgs e)
        {
            miCopyCreationCode.Enabled = ptvElements.SelectedNode is StyleElementNode;
        }

    void MainForm_Load(object sender, EventArgs e)
    {
        Icon = IconLoader.GetApplicationIcon();
    }

    void tbtnAbout_Click(object sender, EventArgs e)
    {
        Assembly asm = Assembly.GetEntryAssembly()!;
        string text = $"Theme Element Explorer {asm.GetCustomAttribute<AssemblyFileVersionAttribute>().Version}\n\n"+
            $"{asm.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright}\n\nhttps://vallavio.com";

        MessageBox.Show(this, text, "About Theme Element Explorer", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

}
