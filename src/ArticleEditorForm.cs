/*
 * Shows one check box per entry of MappingConfig.ArticleRules, ticked where the current mask
 * parsed by MappingConfig.ParseArticle holds that rule's id. On OK the ticked ids go through
 * MappingConfig.EncodeArticle into ResultValue. BuildUI fills the check box list in rule order,
 * and the OK handler reads it back, so callers should read ResultValue only after the dialog
 * returns OK.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>
    /// 物品规则（Article）编辑对话框：每条规则一个复选框，确定后 ResultValue 为勾选规则的编码，如 "2|5"。
    /// </summary>
    public class ArticleEditorForm : Form
    {
        /// <summary>Set only when the dialog closes with OK; "" when no rule is ticked.</summary>
        public string ResultValue { get; private set; }

        private readonly List<CheckBox> _ruleCheckboxes = new List<CheckBox>();

        public ArticleEditorForm(string currentMask)
        {
            this.Text = "物品规则";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MinimizeBox = false;
            this.MaximizeBox = false;
            this.ShowInTaskbar = false;
            this.Font = new Font("微软雅黑", 9f);

            BuildUI(MappingConfig.ParseArticle(currentMask));
        }

        private void BuildUI(List<int> checkedIds)
        {
            // 两列排列，每行 26 像素
            int i = 0;
            foreach (ArticleRule rule in MappingConfig.ArticleRules)
            {
                var chk = new CheckBox();
                chk.Text = rule.Name;
                chk.Tag = rule.Id;
                chk.AutoSize = true;
                // Two columns 170 pixels apart, 26 pixels per row: the fourth rule (i = 3) sits at
                // (185, 38).
                chk.Location = new Point(15 + (i % 2) * 170, 12 + (i / 2) * 26);
                // Ids in the mask that match no rule get no box, so OK drops them from the result.
                chk.Checked = checkedIds.Contains(rule.Id);
                this.Controls.Add(chk);
                _ruleCheckboxes.Add(chk);
                i++;
            }

            // The buttons sit 10 pixels below the last row. With 5 rules, (5 + 1) / 2 = 3 rows
            // give y = 12 + 78 + 10 = 100.
            int y = 12 + (i + 1) / 2 * 26 + 10;
            var btnOk = new Button { Text = "确定", Size = new Size(75, 25), Location = new Point(170, y) };
            btnOk.Click += BtnOk_Click;
            var btnCancel = new Button { Text = "取消", Size = new Size(75, 25), Location = new Point(255, y) };
            // Cancel closes through DialogResult alone and leaves ResultValue unset.
            btnCancel.DialogResult = DialogResult.Cancel;
            this.Controls.Add(btnOk);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnOk;
            this.CancelButton = btnCancel;
            this.ClientSize = new Size(350, y + 40);
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            var ids = new List<int>();
            foreach (CheckBox chk in _ruleCheckboxes)
            {
                // Tag holds the rule id as a boxed int, set in BuildUI.
                if (chk.Checked) ids.Add((int)chk.Tag);
            }
            ResultValue = MappingConfig.EncodeArticle(ids);
            this.DialogResult = DialogResult.OK;
        }
    }
}
