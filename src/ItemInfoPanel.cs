/*
 * Shows one table row as a column of "label：value" labels inside a host panel. UpdateInfo reads
 * the row's StdMode, turns it into a category name through MappingConfig, and picks a rule list
 * for that category from static tables that the static constructor builds once. ExtractValue turns
 * each rule into a string: a named field, a slot of the parsed Attribute field, the category
 * itself, or the result of a custom function. Values that are empty or "0" are dropped.
 * RenderLines then replaces the panel's controls with one label for each remaining line and
 * records their total height in ContentHeight.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace DbEditor
{
    /// <summary>
    /// Every update disposes all child controls of the host panel, including any that this class
    /// did not add, so the host should be used for nothing else.
    /// </summary>
    public class ItemInfoPanel
    {
        private readonly Panel _host;
        // The labels keep using this font after RenderLines returns, so it lives as long as the panel.
        private readonly Font _lblFont = new Font("微软雅黑", 8.5f);
        /// <summary>
        /// Each label sits LineHeight + LineSpacing = 16 + 4 = 20 pixels below the one before it.
        /// </summary>
        private const int LineHeight = 16;
        private const int LineSpacing = 4;
        private const int MarginLeft = 6;

        /// <summary>
        /// Set to 0 by Clear and to 2 + 20 × lines by RenderLines; for example, three visible lines
        /// give 62.
        /// </summary>
        public int ContentHeight { get; private set; }

        private enum RuleType { Field, Attr, AttrRange, Category, Custom }

        /// <summary>
        /// Which members are read depends on Type: FieldName for Field, AttrId for Attr, AttrId and
        /// AttrIdHigh for AttrRange, CustomFn for Custom. Category uses only Label.
        /// </summary>
        private class InfoRule
        {
            public string Label;
            public RuleType Type;
            public string FieldName;       // Field 类型：DBF 字段名
            public int AttrId;             // Attr / AttrRange 低位
            public int AttrIdHigh = -1;    // AttrRange 高位（-1 = 无）
            /// <summary>
            /// Gets the table and the row index that UpdateInfo received; what it returns passes
            /// through the same empty-or-"0" filter as every other value.
            /// </summary>
            public Func<DataTable, int, string> CustomFn;

            public InfoRule(string label, RuleType type)
            {
                Label = label;
                Type = type;
            }
        }

        /// <summary>构建规则快捷方法</summary>
        private static class Make
        {
            /// <summary>
            /// Each helper sets only the member that its rule type reads, leaving the rest at their
            /// defaults.
            /// </summary>
            public static InfoRule Field(string label, string fieldName)
            {
                return new InfoRule(label, RuleType.Field) { FieldName = fieldName };
            }
            public static InfoRule Attr(string label, int attrId)
            {
                return new InfoRule(label, RuleType.Attr) { AttrId = attrId };
            }
            public static InfoRule AttrRange(string label, int low, int high)
            {
                return new InfoRule(label, RuleType.AttrRange) { AttrId = low, AttrIdHigh = high };
            }
            public static InfoRule Category(string label)
            {
                return new InfoRule(label, RuleType.Category);
            }
            public static InfoRule Custom(string label, Func<DataTable, int, string> fn)
            {
                return new InfoRule(label, RuleType.Custom) { CustomFn = fn };
            }
        }

        // === 规则表 ===
        private static readonly Dictionary<string, List<InfoRule>> _rules;
        /// <summary>
        /// Used for categories that are in _nonEquipmentCategories but have no list of their own in
        /// _rules.
        /// </summary>
        private static readonly List<InfoRule> _defaultRule;
        /// <summary>
        /// Decides whether a category that is missing from _rules gets _defaultRule or the weapon
        /// list.
        /// </summary>
        private static readonly HashSet<string> _nonEquipmentCategories;

        /// <summary>
        /// Runs once per process, before any panel exists; the order of the Add calls in each list
        /// is the order in which the lines appear on screen.
        /// </summary>
        static ItemInfoPanel()
        {
            _rules = new Dictionary<string, List<InfoRule>>();

            // 共用块：出售价格 / 重量 / 内观 / 颜色（追加到各规则末尾）
            Action<List<InfoRule>> AppendCommonTail = delegate(List<InfoRule> list)
            {
                list.Add(Make.Field("出售价格", "Price"));
                list.Add(Make.Field("物品重量", "Weight"));
                list.Add(Make.Field("物品内观", "Looks"));
                list.Add(Make.Field("物品颜色", "Color"));
            };

            // 杂物
            var zaWu = new List<InfoRule>();
            zaWu.Add(Make.Field("物品编号", "Idx"));
            zaWu.Add(Make.Field("物品名称", "Name"));
            zaWu.Add(Make.Category("物品类型"));
            AppendCommonTail(zaWu);
            // Food gets a Clone of this list: the list itself is new, but the InfoRule objects in
            // it are shared with 杂物.
            _rules["杂物"] = zaWu;
            // 食物（复用杂物规则）
            _rules["食物"] = Clone(zaWu);

            // 药品
            var yaoPin = new List<InfoRule>();
            yaoPin.Add(Make.Field("物品编号", "Idx"));
            yaoPin.Add(Make.Field("物品名称", "Name"));
            yaoPin.Add(Make.Category("物品类型"));
            yaoPin.Add(Make.Custom("恢复类型", delegate(DataTable t, int r)
            {
                int shape;
                // A missing or non-numeric Shape leaves shape at 0, so it shows 缓慢恢复; values above
                // 2 return "" and the line is hidden.
                int.TryParse(GetField(t, r, "Shape"), out shape);
                if (shape == 0) return "缓慢恢复";
                if (shape == 1) return "快速恢复";
                if (shape == 2) return "解除神秘";
                return "";
            }));
            yaoPin.Add(Make.Custom("恢复生命", delegate(DataTable t, int r)
            {
                // effectparam holds '#'-separated values, life first and mana second. For example,
                // "120#80" shows 120 and 80, while "0#50" hides the life line and shows 50 for
                // mana.
                string ep = GetField(t, r, "effectparam");
                if (string.IsNullOrEmpty(ep)) return "";
                var parts = ep.Split(new[] { '#' });
                return parts.Length >= 1 && parts[0] != "0" ? parts[0] : "";
            }));
            yaoPin.Add(Make.Custom("恢复蓝量", delegate(DataTable t, int r)
            {
                string ep = GetField(t, r, "effectparam");
                if (string.IsNullOrEmpty(ep)) return "";
                var parts = ep.Split(new[] { '#' });
                return parts.Length >= 2 && parts[1] != "0" ? parts[1] : "";
            }));
            AppendCommonTail(yaoPin);   // 药品也加出售价格/重量/内观/颜色
            _rules["药品"] = yaoPin;

            // 卷类
            var juanLei = new List<InfoRule>();
            juanLei.Add(Make.Field("物品编号", "Idx"));
            juanLei.Add(Make.Field("物品名称", "Name"));
            // A fixed text takes the place of the Category rule, so for scrolls the category name
            // from MappingConfig is not shown.
            juanLei.Add(Make.Custom("物品类型", delegate(DataTable t, int r) { return "自定义计次物品"; }));
            juanLei.Add(Make.Custom("触发脚本", delegate(DataTable t, int r)
            {
                // An Anicount of "12" gives "[@QFunction12]"; "0", empty or missing hides the
                // line.
                string anicount = GetField(t, r, "Anicount");
                if (string.IsNullOrEmpty(anicount) || anicount == "0") return "";
                return "[@QFunction" + anicount + "]";
            }));
            juanLei.Add(Make.Custom("可用次数", delegate(DataTable t, int r)
            {
                int duraMax;
                // Integer division: DuraMax 5000 gives "5", while 999 or a non-numeric value gives
                // 0, which returns "" and hides the line.
                int.TryParse(GetField(t, r, "DuraMax"), out duraMax);
                int n = duraMax / 1000;
                return n > 0 ? n.ToString() : "";
            }));
            AppendCommonTail(juanLei);   // 卷类也加出售价格/重量/内观/颜色
            _rules["卷类"] = juanLei;

            // 技能书
            var jiNengShu = new List<InfoRule>();
            jiNengShu.Add(Make.Field("物品编号", "Idx"));
            jiNengShu.Add(Make.Field("物品名称", "Name"));
            jiNengShu.Add(Make.Category("物品类型"));
            AppendCommonTail(jiNengShu);   // 技能书也加出售价格/重量/内观/颜色
            _rules["技能书"] = jiNengShu;

            // 武器（及其他装备类通用）
            var weapon = new List<InfoRule>();
            // Besides 武器, this list is used for every category that has no list in _rules and is
            // not in _nonEquipmentCategories.
            weapon.Add(Make.Field("物品编号", "Idx"));
            weapon.Add(Make.Field("物品名称", "Name"));
            weapon.Add(Make.Category("物品类型"));
            weapon.Add(Make.Attr("准确", 13));
            weapon.Add(Make.Attr("敏捷", 14));
            weapon.Add(Make.Attr("魔法躲避", 15));
            weapon.Add(Make.Attr("毒物躲避", 16));
            weapon.Add(Make.Attr("中毒恢复", 17));
            weapon.Add(Make.Attr("体力恢复", 18));
            weapon.Add(Make.Attr("魔法恢复", 19));
            weapon.Add(Make.Attr("幸运", 39));
            weapon.Add(Make.Attr("神圣", 38));
            // Each AttrRange pairs a low slot and a high slot, and ExtractValue joins them as
            // "low-high".
            weapon.Add(Make.AttrRange("防　　御", 9, 10));
            weapon.Add(Make.AttrRange("魔　　御", 11, 12));
            weapon.Add(Make.AttrRange("攻　　击", 3, 4));
            weapon.Add(Make.AttrRange("魔　　法", 5, 6));
            weapon.Add(Make.AttrRange("道　　术", 7, 8));
            weapon.Add(Make.Attr("韧性", 23));
            weapon.Add(Make.Attr("攻速", 20));
            weapon.Add(Make.Attr("暴击几率", 21));
            weapon.Add(Make.Attr("暴击伤害", 22));
            weapon.Add(Make.Attr("增加攻击伤害", 25));
            weapon.Add(Make.Attr("物理伤害减少", 26));
            weapon.Add(Make.Attr("魔法伤害减少", 27));
            weapon.Add(Make.Attr("忽视目标防御", 28));
            weapon.Add(Make.Attr("所有伤害反弹", 29));
            weapon.Add(Make.Attr("人物体力增加", 30));
            weapon.Add(Make.Attr("人物魔力增加", 31));
            weapon.Add(Make.Attr("增加目标爆率", 32));
            weapon.Add(Make.Attr("爆率降低", 33));
            weapon.Add(Make.Attr("防御加成", 36));
            weapon.Add(Make.Attr("魔防加成", 37));
            weapon.Add(Make.Attr("防止麻痹", 45));
            weapon.Add(Make.Attr("防止冰冻", 51));
            weapon.Add(Make.Attr("防止蛛网", 52));
            weapon.Add(Make.Attr("生命加成", 60));
            weapon.Add(Make.Attr("经验倍率", 66));
            weapon.Add(Make.Attr("基础倍功", 67));
            weapon.Add(Make.Attr("对人伤害", 68));
            weapon.Add(Make.Attr("冰冻概率", 69));
            weapon.Add(Make.Attr("生命恢复", 71));
            weapon.Add(Make.Attr("HP加成", 89));
            weapon.Add(Make.Attr("魔力恢复", 91));
            // The method group becomes a Func<DataTable, int, string>, just like the inline
            // delegates above.
            weapon.Add(Make.Custom("佩戴条件", GetEquipCondition));
            AppendCommonTail(weapon);
            _rules["武器"] = weapon;

            _defaultRule = new List<InfoRule>();
            _defaultRule.Add(Make.Field("物品编号", "Idx"));
            _defaultRule.Add(Make.Field("物品名称", "Name"));
            _defaultRule.Add(Make.Category("物品类型"));
            AppendCommonTail(_defaultRule);

            // 非装备类（不走装备规则的 fallback）
            _nonEquipmentCategories = new HashSet<string>
            {
                "药品", "食物", "卷类", "技能书", "捆装物品", "货币", "杂物"
            };
        }

        /// <summary>
        /// Shallow copy: the new list holds the same InfoRule references, so adding to or removing
        /// from one list leaves the other unchanged.
        /// </summary>
        private static List<InfoRule> Clone(List<InfoRule> src)
        {
            var dst = new List<InfoRule>(src.Count);
            foreach (var r in src) dst.Add(r);
            return dst;
        }

        /// <summary>
        /// 装备佩戴条件：根据 Need 字段取值判断。
        ///
        ///   Need = 0 → 需要等级
        ///   Need = 1 → 需要攻击力
        ///   Need = 2 → 需要魔法力
        ///   Need = 3 → 需要道术力
        ///   Need = 4 → 需要转生
        ///   Need = 5 → 需要声望值
        ///   Need = 6 → 加入行会
        ///   Need = 7 → 沙成员
        ///   Need = 8 → 会员等级
        ///   Need = 60 → 行会掌门
        ///   Need = 70 → 沙城主
        ///
        /// 数值取 NeedLevel 字段，为 0 时回退 Needlevel。
        /// </summary>
        private static string GetEquipCondition(DataTable table, int origRow)
        {
            int need;
            // TryParse leaves need at 0 when the field is missing or not a number.
            int.TryParse(GetField(table, origRow, "Need"), out need);

            int needLevel;
            int.TryParse(GetField(table, origRow, "NeedLevel"), out needLevel);

            // When NeedLevel is 0, missing or not numeric, a second lookup is made under the
            // spelling "Needlevel".
            if (needLevel == 0)
                int.TryParse(GetField(table, origRow, "Needlevel"), out needLevel);

            // Need=0、需要等级 空时直接不显示
            if (need == 0 && needLevel == 0) return "";

            // Codes 6, 7, 60 and 70 ignore needLevel. For the others the number is appended even
            // when it is 0, so Need=1 with no level gives "需要攻击力 0", which is not filtered because
            // it is not exactly "0". Need=3 with NeedLevel 20 gives "需要道术力 20".
            switch (need)
            {
                case 0: return "需要等级 " + needLevel;
                case 1: return "需要攻击力 " + needLevel;
                case 2: return "需要魔法力 " + needLevel;
                case 3: return "需要道术力 " + needLevel;
                case 4: return "需要转生 " + needLevel;
                case 5: return "需要声望值 " + needLevel;
                case 6: return "需要加入行会";
                case 7: return "沙成员";
                case 8: return "会员等级 " + needLevel;
                case 60: return "行会掌门";
                case 70: return "沙城主";
                // Unlisted codes still produce a visible line that shows the raw Need value.
                default: return "未测试(Need=" + need + ")";
            }
        }

        /// <summary>
        /// Finds the column by a linear, case-insensitive name search on every call. It returns ""
        /// for a null table or null FieldNames, an unknown field, or a row outside 0..RowCount-1,
        /// so callers may pass any index.
        /// </summary>
        private static string GetField(DataTable table, int origRow, string fieldName)
        {
            if (table == null || table.FieldNames == null) return "";

            int fieldIndex = -1;
            for (int i = 0; i < table.FieldNames.Length; i++)
            {
                if (table.FieldNames[i].Equals(fieldName, StringComparison.OrdinalIgnoreCase))
                {
                    fieldIndex = i;
                    break;
                }
            }

            if (fieldIndex < 0 || origRow < 0 || origRow >= table.RowCount) return "";
            return table.Rows[origRow][fieldIndex];
        }

        /// <summary>
        /// "0" counts as empty, so a zero price or weight, or a zero attribute, hides its line.
        /// </summary>
        private static bool IsEmptyValue(string v)
        {
            return string.IsNullOrEmpty(v) || v == "0";
        }

        public ItemInfoPanel(Panel host)
        {
            _host = host;
        }

        // === 公共接口 ===

        /// <summary>
        /// 根据 DBF 行渲染物品信息。
        /// origRowIndex 是表中行的索引。
        /// </summary>
        public void UpdateInfo(DataTable table, int origRowIndex)
        {
            // Clearing first means that an invalid row leaves an empty panel rather than the
            // previous item's lines.
            Clear();

            if (table == null || origRowIndex < 0 || origRowIndex >= table.RowCount) return;

            int stdMode = 0;
            // A missing or non-numeric StdMode leaves stdMode at 0, so the row is classed by
            // whatever MappingConfig maps 0 to.
            string stdRaw = GetField(table, origRowIndex, "StdMode");
            int.TryParse(stdRaw, out stdMode);

            string category = MappingConfig.GetCategoryName(stdMode);

            List<InfoRule> rules;
            // Lookup order: the category's own list, then _defaultRule for the listed
            // non-equipment categories, then the weapon list for anything else. For example, 货币
            // has no list of its own and falls to _defaultRule, while an unknown category name
            // falls to the weapon list.
            if (_rules.TryGetValue(category, out rules))
            {
                // 命中已知类型
            }
            else if (_nonEquipmentCategories.Contains(category))
            {
                rules = _defaultRule;
            }
            else
            {
                // 装备类
                rules = _rules["武器"];
            }

            // 解析 Attribute 槽
            Dictionary<int, string> attrs = null;
            // The Attribute column is found by name; if it is absent, attrs stays null and every
            // Attr and AttrRange rule yields "".
            int attrField = -1;
            if (table.FieldNames != null)
            {
                for (int i = 0; i < table.FieldNames.Length; i++)
                {
                    if (table.FieldNames[i]
                        .Equals("Attribute", StringComparison.OrdinalIgnoreCase))
                    {
                        attrField = i;
                        break;
                    }
                }
            }
            if (attrField >= 0)
                attrs = MappingConfig.ParseAttribute(table.Rows[origRowIndex][attrField]);

            var visibleLines = new List<KeyValuePair<string, string>>();
            foreach (var rule in rules)
            {
                string val = ExtractValue(rule, table, origRowIndex, attrs, category);
                // Hidden rules leave no gap, because only the visible lines reach RenderLines and
                // each one takes the next position.
                if (IsEmptyValue(val)) continue;
                visibleLines.Add(new KeyValuePair<string, string>(rule.Label, val));
            }

            RenderLines(visibleLines);
        }

        /// <summary>清空面板</summary>
        public void Clear()
        {
            // The old labels are disposed, not only removed, so their window handles are freed.
            while (_host.Controls.Count > 0) _host.Controls[0].Dispose();
            // Resetting the height keeps ContentHeight in step with the now-empty panel.
            ContentHeight = 0;
        }

        // === 内部方法 ===

        private string ExtractValue(InfoRule rule, DataTable table, int origRow,
            Dictionary<int, string> attrs, string category)
        {
            // Every branch returns a string and never null for a missing value, so the
            // IsEmptyValue check in UpdateInfo only has to handle "" and "0".
            switch (rule.Type)
            {
                case RuleType.Field:
                    return GetField(table, origRow, rule.FieldName);

                case RuleType.Attr:
                    if (attrs == null) return "";
                    string v;
                    return attrs.TryGetValue(rule.AttrId, out v) ? v : "";

                case RuleType.AttrRange:
                    if (attrs == null) return "";
                    // For example, lo "5" and hi "10" give "5-10"; lo "0" and hi "8" give just
                    // "8". A missing slot counts as "".
                    string lo = attrs.ContainsKey(rule.AttrId) ? attrs[rule.AttrId] : "";
                    string hi = attrs.ContainsKey(rule.AttrIdHigh) ? attrs[rule.AttrIdHigh] : "";
                    bool loEmpty = IsEmptyValue(lo);
                    bool hiEmpty = IsEmptyValue(hi);
                    if (loEmpty && hiEmpty) return "";
                    if (!loEmpty && !hiEmpty) return lo + "-" + hi;
                    return loEmpty ? hi : lo;

                case RuleType.Category:
                    // Returns the MappingConfig name that UpdateInfo used to pick the rule list.
                    return category;

                case RuleType.Custom:
                    // A Custom rule without a function gives "", so its line is hidden.
                    return rule.CustomFn != null ? rule.CustomFn(table, origRow) : "";

                default:
                    return "";
            }
        }

        private void RenderLines(List<KeyValuePair<string, string>> lines)
        {
            // Layout is suspended while labels are added and resumed once at the end, so the panel
            // is laid out once rather than once per label.
            _host.SuspendLayout();
            // Disposes anything still in the host so the new labels do not stack on top of older
            // ones.
            Clear();

            // The first label starts 2 pixels below the top of the panel.
            int y = 2;
            foreach (var kv in lines)
            {
                // AutoSize widens the label to fit its text; because y moves by a fixed 20 pixels,
                // a label that grows taller than that would overlap the next one.
                var lbl = new Label
                {
                    Text = kv.Key + "：" + kv.Value,
                    Font = _lblFont,
                    AutoSize = true,
                    Location = new Point(MarginLeft, y),
                    ForeColor = Color.FromArgb(60, 60, 60)
                };
                _host.Controls.Add(lbl);
                y += LineHeight + LineSpacing;
            }

            // y already includes the step after the last label, so the height counts that spacing
            // as well.
            ContentHeight = y;
            _host.ResumeLayout();
        }
    }
}
