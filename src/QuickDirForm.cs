/*
 * Keeps a saved list of directories and lets the user pick one, which is returned through
 * SelectedDir along with an OK dialog result. The constructor builds the controls, then loads the
 * list from a text file under the common application data folder, one path per line. Adding a path
 * (after checks for empty, nonexistent and duplicate paths) and deleting one both rewrite the
 * whole file from the list box, so the file mirrors the list after each change. Double-clicking an
 * entry records it and closes the form.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;

namespace DbEditor
{
    public class QuickDirForm : Form
    {
        public string SelectedDir { get; private set; }

        private TextBox _txtPath;
        private Button _btnBrowse;
        private Button _btnAdd;
        private ListBox _lstDirs;
        private ContextMenuStrip _ctxMenu;

        /// <summary>
        /// Creates the folder on every access, so LoadDirs and SaveDirs can rely on it existing;
        /// the file itself may still be absent.
        /// </summary>
        private static string DataFilePath
        {
            get
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DbEditor");
                if (!Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                return Path.Combine(dir, "quickdirs.dat");
            }
        }

        public QuickDirForm()
        {
            this.Text = "版本快速选择（双击选择需切换的版本）";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.SizableToolWindow;
            this.Width = 600;
            this.Height = 500;
            this.MinimizeBox = false;
            this.MaximizeBox = true;
            this.Font = new System.Drawing.Font("微软雅黑", 9f);

            BuildUI();
            LoadDirs();
        }

        private void BuildUI()
        {
            var pnlTop = new Panel { Dock = DockStyle.Top, Height = 36 };
            var lblAdd = new Label { Text = "添加版本目录：", AutoSize = true, Location = new System.Drawing.Point(10, 9) };
            _txtPath = new TextBox { Location = new System.Drawing.Point(100, 6), Width = 350 };
            _btnBrowse = new Button { Text = "...", Width = 30, Height = 23 };
            _btnBrowse.Click += BtnBrowse_Click;
            _btnAdd = new Button { Text = "添加", Width = 70, Height = 23 };
            _btnAdd.Click += BtnAdd_Click;

            pnlTop.Controls.Add(lblAdd);
            pnlTop.Controls.Add(_txtPath);
            pnlTop.Controls.Add(_btnBrowse);
            pnlTop.Controls.Add(_btnAdd);

            // Right-aligns Add 10 px from the edge, puts Browse 4 px left of it, and stretches the
            // text box to fill the gap; e.g. client width 600 gives Add.Left 520, Browse.Left 486,
            // text box width 486-100-4=382.
            pnlTop.Resize += (s, e) =>
            {
                int right = pnlTop.ClientSize.Width - 10;
                _btnAdd.Left = right - _btnAdd.Width;
                _btnBrowse.Left = _btnAdd.Left - _btnBrowse.Width - 4;
                _txtPath.Width = _btnBrowse.Left - _txtPath.Left - 4;
            };

            _lstDirs = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            _lstDirs.DoubleClick += LstDirs_DoubleClick;
            _lstDirs.KeyDown += LstDirs_KeyDown;

            _ctxMenu = new ContextMenuStrip();
            var miDelete = new ToolStripMenuItem("删除");
            miDelete.Click += MiDelete_Click;
            _ctxMenu.Items.Add(miDelete);
            _lstDirs.ContextMenuStrip = _ctxMenu;

            // The Fill list is added before the Top panel because docking lays out the last-added
            // control first; in this order the panel takes the top strip and the list fills the
            // rest.
            this.Controls.Add(_lstDirs);
            this.Controls.Add(pnlTop);

            pnlTop.ClientSize = new System.Drawing.Size(pnlTop.Width, pnlTop.Height);
        }

        /// <summary>
        /// A missing file yields an empty list; blank lines are skipped and entries trimmed, but
        /// duplicates already in the file are kept.
        /// </summary>
        private void LoadDirs()
        {
            _lstDirs.Items.Clear();
            if (File.Exists(DataFilePath))
            {
                foreach (string line in File.ReadAllLines(DataFilePath))
                {
                    if (!string.IsNullOrWhiteSpace(line))
                        _lstDirs.Items.Add(line.Trim());
                }
            }
        }

        /// <summary>
        /// Overwrites the file with every current item, in list order.
        /// </summary>
        private void SaveDirs()
        {
            var list = new List<string>();
            foreach (var item in _lstDirs.Items)
                list.Add(item.ToString());
            File.WriteAllLines(DataFilePath, list);
        }

        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "选择服务器根目录";
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    _txtPath.Text = dlg.SelectedPath;
                }
            }
        }

        /// <summary>
        /// Checks run in order: empty input, then a nonexistent directory, then a duplicate; any
        /// failure shows a message and leaves the text box unchanged so it can be corrected.
        /// </summary>
        private void BtnAdd_Click(object sender, EventArgs e)
        {
            string path = _txtPath.Text.Trim();
            if (string.IsNullOrEmpty(path))
            {
                MessageBox.Show(this, "请输入或选择目录路径", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!Directory.Exists(path))
            {
                MessageBox.Show(this, $"目录不存在：{path}", "错误", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            foreach (var item in _lstDirs.Items)
            {
                // The comparison ignores case but is otherwise exact on the trimmed text, so a
                // path with and without a trailing separator counts as two entries.
                if (item.ToString().Equals(path, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(this, "该目录已存在", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
            }

            _lstDirs.Items.Add(path);
            SaveDirs();
            _txtPath.Text = "";
        }

        /// <summary>
        /// Only this handler sets SelectedDir and an OK result; closing the form any other way
        /// leaves SelectedDir unset.
        /// </summary>
        private void LstDirs_DoubleClick(object sender, EventArgs e)
        {
            if (_lstDirs.SelectedIndex < 0) return;
            SelectedDir = _lstDirs.SelectedItem.ToString();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void LstDirs_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelected();
                // Marking the key handled stops the Delete key from being processed further.
                e.Handled = true;
            }
        }

        private void MiDelete_Click(object sender, EventArgs e)
        {
            DeleteSelected();
        }

        /// <summary>
        /// Shared by the Delete key and the context menu; it acts on the selected item, which a
        /// right-click on the list does not change, and saves only after the user confirms.
        /// </summary>
        private void DeleteSelected()
        {
            if (_lstDirs.SelectedIndex < 0) return;
            DialogResult r = MessageBox.Show(this, "确定要删除这个快捷目录吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            _lstDirs.Items.RemoveAt(_lstDirs.SelectedIndex);
            SaveDirs();
        }
    }
}
