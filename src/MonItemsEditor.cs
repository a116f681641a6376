using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>
    /// 怪物暴率编辑：显示 MonItems\怪物名.txt 的全文供编辑，保存写回同一文件。
    /// 行格式如 "1/10 金创药(小量)"、"1/2 金币 30"，";" 开头为注释。
    /// </summary>
    public class MonItemsEditor
    {
        #region 字段

        private readonly Panel _host;
        private Label _lblFile;
        private TextBox _txtContent;
        private Button _btnSave;

        /// <summary>The file shown now; null when no monster is selected.</summary>
        private string _currentFile;

        #endregion

        /// <summary>
        /// Drop-list folder, Envir\MonItems beside the data folder; null when nothing is open.
        /// </summary>
        public string MonItemsDir { get; set; }

        public MonItemsEditor(Panel host)
        {
            _host = host;
            BuildUI();
        }

        private void BuildUI()
        {
            _lblFile = new Label();
            _lblFile.Dock = DockStyle.Top;
            _lblFile.Height = 22;
            _lblFile.TextAlign = ContentAlignment.MiddleLeft;
            _lblFile.Font = new Font("微软雅黑", 9f);

            _txtContent = new TextBox();
            _txtContent.Dock = DockStyle.Fill;
            _txtContent.Multiline = true;
            _txtContent.WordWrap = false;
            _txtContent.ScrollBars = ScrollBars.Both;
            _txtContent.AcceptsTab = true;
            _txtContent.Font = new Font("微软雅黑", 9f);

            _btnSave = new Button();
            _btnSave.Text = "保存";
            _btnSave.Dock = DockStyle.Bottom;
            _btnSave.Height = 28;
            _btnSave.Font = new Font("微软雅黑", 9f);
            _btnSave.Click += (s, e) => SaveFile();

            // The fill box is added first so the docked label and button take their edges first.
            _host.Controls.Add(_txtContent);
            _host.Controls.Add(_lblFile);
            _host.Controls.Add(_btnSave);

            Clear();
        }

        /// <summary>
        /// Shows MonItemsDir\monName.txt; a monster without a file shows an empty list, and saving
        /// creates the file. Bytes are decoded and encoded in the system ANSI code page, with no
        /// byte-order mark added or dropped, so unchanged lines are written back as they were.
        /// </summary>
        public void LoadFile(string monName)
        {
            if (string.IsNullOrEmpty(MonItemsDir) || string.IsNullOrEmpty(monName))
            {
                Clear();
                return;
            }

            _currentFile = Path.Combine(MonItemsDir, monName + ".txt");
            bool exists = File.Exists(_currentFile);
            _txtContent.Text = exists ? Encoding.Default.GetString(File.ReadAllBytes(_currentFile)) : "";
            _txtContent.Enabled = true;
            _btnSave.Enabled = true;
            _lblFile.Text = monName + ".txt" + (exists ? "" : "（无暴率文件，保存后新建）");
        }

        /// <summary>清空编辑器（未选中怪物或离开怪物标签页）</summary>
        public void Clear()
        {
            _currentFile = null;
            _txtContent.Text = "";
            _txtContent.Enabled = false;
            _btnSave.Enabled = false;
            _lblFile.Text = "未选择怪物";
        }

        private void SaveFile()
        {
            if (_currentFile == null) return;
            try
            {
                Directory.CreateDirectory(MonItemsDir);
                File.WriteAllBytes(_currentFile, Encoding.Default.GetBytes(_txtContent.Text));
                _lblFile.Text = Path.GetFileName(_currentFile) + "（已保存）";
            }
            catch (Exception ex)
            {
                MessageBox.Show(_host.FindForm(), "保存失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
