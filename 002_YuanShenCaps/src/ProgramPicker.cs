/*
 * Presents a dialog for choosing a program, either from entries supplied by a source delegate
 * (RunningPrograms.Enumerate by default) or by browsing for an .exe file, and reports the name
 * through Chosen with DialogResult.OK. The list fills only after the dialog is shown: the source
 * runs on a worker thread, then each entry becomes a row tagged with its process name and an
 * extracted icon. Names already in the existing array stay listed but greyed, and SelectedName
 * refuses them, so they can never be accepted from the list. Controls are placed through the
 * inherited Add, and OnRelayout resizes the columns.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

// "Add program" dialog: lists the programs that are running, with their icons,
// and also lets the user browse for an executable.
internal sealed class ProgramPicker : ScaledForm
{
    private readonly Func<List<RunningProgram>> source;
    /// <summary>
    /// Names already configured; a null argument becomes an empty array, so lookups never see null.
    /// </summary>
    private readonly string[] existing;
    private readonly ListView list = new ListView
    {
        View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false,
        BorderStyle = BorderStyle.None, HeaderStyle = ColumnHeaderStyle.Nonclickable
    };
    private readonly ImageList icons = new ImageList { ColorDepth = ColorDepth.Depth32Bit };
    private readonly SmoothLabel status = new SmoothLabel { ForeColor = Theme.Muted };
    private readonly SoftButton add = new SoftButton { Name = "AddProgram", Text = "添加", Primary = true, Enabled = false };
    private string chosen;

    internal string Chosen
    {
        get { return chosen; }
        private set { chosen = value; }
    }

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(IntPtr window, string application, string idList);

    internal ProgramPicker(string[] existing, Func<List<RunningProgram>> source = null)
        : base(new Size(560, 518), false)
    {
        this.existing = existing ?? new string[0];
        this.source = source ?? RunningPrograms.Enumerate;
        this.Text = "添加生效程序";
        this.ShowInTaskbar = false;
        this.MinimizeBox = false;
        this.StartPosition = FormStartPosition.CenterParent;

        this.Add(this, new SmoothLabel { Text = "添加生效程序", TextAlign = ContentAlignment.MiddleLeft }, 28, 20, 400, 36,
            22, FontStyle.Bold, AnchorStyles.Top | AnchorStyles.Left);
        this.Add(this, status, 28, 58, 504, 20, 13, FontStyle.Regular, AnchorStyles.Top | AnchorStyles.Left);

        var panel = this.Add(this, new Card(), 20, 90, 520, 348, 13, FontStyle.Regular,
            AnchorStyles.Top | AnchorStyles.Left);

        // Ask the common control for the Explorer presentation.
        this.Add(panel, list, 12, 12, 496, 324, 13, FontStyle.Regular,
            AnchorStyles.Top | AnchorStyles.Left);
        list.Columns.Add("程序");
        list.Columns.Add("进程名");
        list.SmallImageList = icons;
        // Add is enabled only while the selected row is a program not already added.
        list.SelectedIndexChanged += delegate { add.Enabled = SelectedName() != null; };
        list.ItemActivate += delegate { Accept(SelectedName()); };
        // The theme applies to a native handle, so hooking HandleCreated reapplies it if the
        // handle is recreated.
        list.HandleCreated += delegate { SetWindowTheme(list.Handle, "Explorer", null); };

        var browse = new SoftButton { Name = "BrowseProgram", Text = "浏览 EXE…", TextPixels = 13 };
        browse.Click += delegate { Browse(); };
        this.Add(this, browse, 20, 458, 132, 40, 13, FontStyle.Regular,
            AnchorStyles.Top | AnchorStyles.Left);

        var cancel = new SoftButton { Name = "CancelPicker", Text = "取消" };
        cancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        this.Add(this, cancel, 304, 458, 112, 40, 13, FontStyle.Regular,
            AnchorStyles.Top | AnchorStyles.Left);

        add.Click += delegate { Accept(SelectedName()); };
        this.Add(this, add, 428, 458, 112, 40, 13, FontStyle.Regular,
            AnchorStyles.Top | AnchorStyles.Left);

        // Enter triggers Add, which does nothing while disabled, and Escape triggers Cancel.
        this.AcceptButton = add;
        this.CancelButton = cancel;

        // Loaded after the dialog is shown, so opening it is immediate.
        this.Shown += async delegate { await Populate(); };
    }

    // Fixed width for the process-name column; the program column takes the rest.
    protected override void OnRelayout()
    {
        if (list.Columns.Count < 2) { return; }
        // At UiScale 1.5 the name column is 255 pixels; with a 496-pixel client area the program
        // column gets 496 - 255 - 4 = 237, never below 80.
        list.Columns[1].Width = (int)Math.Round(170 * UiScale);
        list.Columns[0].Width = Math.Max(80, list.ClientSize.Width - list.Columns[1].Width - 4);
    }

    private async Task Populate()
    {
        status.Text = "正在读取正在运行的程序…";
        List<RunningProgram> running;
        // A failing source yields an empty list, so the dialog still offers browsing.
        try { running = await Task.Run(source); } catch (Exception) { running = new List<RunningProgram>(); }
        // The user may close the dialog while the worker runs; touching disposed controls after
        // the await would throw.
        if (IsDisposed) { return; }
        // Icons are 22 logical pixels, so UiScale 1.5 gives 33 by 33 images.
        int size = (int)Math.Round(22 * UiScale);
        icons.ImageSize = new Size(size, size);
        list.BeginUpdate();
        list.Items.Clear();
        foreach (var program in running)
        {
            bool already = TargetPrograms.Contains(existing, program.Name);
            var item = new ListViewItem(program.Title)
            {
                Tag = program.Name,
                ForeColor = already ? Theme.Faint : Theme.Ink
            };
            // The second column shows the process name with .exe and an already-added marker.
            item.SubItems.Add(program.Name + ".exe" + (already ? "（已添加）" : ""));
            item.ImageIndex = IconIndex(program.Path);
            list.Items.Add(item);
        }
        list.EndUpdate();
        status.Text = running.Count == 0
            ? "没有找到带窗口的程序，可点“浏览 EXE…”选择。"
            : "从正在运行的程序中选择，双击即可添加；也可以浏览选择 EXE 文件。";
        // Columns are sized again once rows exist.
        OnRelayout();
    }

    private int IconIndex(string path)
    {
        // -1 leaves the row without an image; extraction failures are treated the same way.
        if (string.IsNullOrEmpty(path)) { return -1; }
        try
        {
            using (var icon = Icon.ExtractAssociatedIcon(path))
            {
                if (icon == null) { return -1; }
                // The image is added while the icon is still alive; the using block then disposes
                // the icon.
                icons.Images.Add(icon);
                return icons.Images.Count - 1;
            }
        }
        catch (Exception) { return -1; }
    }

    private string SelectedName()
    {
        if (list.SelectedItems.Count == 0) { return null; }
        string name = list.SelectedItems[0].Tag as string;
        // Already-added names read as no selection, which also blocks double-click activation.
        return TargetPrograms.Contains(existing, name) ? null : name;
    }

    // Select a program without accepting it.
    internal void Pick(string name)
    {
        foreach (ListViewItem item in list.Items)
        {
            // Matching is case-insensitive, and every other row is deselected, so at most one row
            // stays selected.
            item.Selected = string.Equals(item.Tag as string, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    internal int Count { get { return list.Items.Count; } }

    private void Browse()
    {
        using (var dialog = new OpenFileDialog
        {
            Title = "选择程序",
            Filter = "程序 (*.exe)|*.exe",
            CheckFileExists = true
        })
        {
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                // Browsed paths skip the already-added check; Accept only rejects empty names.
                Accept(TargetPrograms.Normalize(dialog.FileName));
            }
        }
    }

    private void Accept(string name)
    {
        // A null or empty name leaves the dialog open with no result set.
        if (string.IsNullOrEmpty(name)) { return; }
        Chosen = name;
        DialogResult = DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        // The image list is not a child control, so the form must dispose it here.
        if (disposing) { icons.Dispose(); }
        base.Dispose(disposing);
    }
}
