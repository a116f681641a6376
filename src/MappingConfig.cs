/*
 * Holds fixed lookup tables for numeric attribute ids, article rule ids and StdMode codes. It also
 * encodes and decodes two text fields: attribute lists in the form "prefix#id#value|…" and rule
 * lists in the form "id|id". The tables are filled once by the static constructor and are read and
 * written through public static fields.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace DbEditor
{
    /// <summary>
    /// Ties a numeric attribute id to a name and a short code; the short code is often empty.
    /// </summary>
    public class AttributeMap
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string ShortName { get; set; }

        public AttributeMap(int id, string name, string shortName)
        {
            Id = id;
            Name = name;
            ShortName = shortName;
        }
    }

    public class ArticleRule
    {
        public int Id { get; set; }
        public string Name { get; set; }

        public ArticleRule(int id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// Groups one or more StdMode codes under one name; IsMisc marks the catch-all group, which has
    /// no codes.
    /// </summary>
    public class StdModeCategory
    {
        public string Name { get; set; }
        public List<int> StdModes { get; set; }
        public bool IsMisc { get; set; }

        public StdModeCategory(string name, params int[] modes)
        {
            Name = name;
            StdModes = new List<int>(modes);
        }
    }

    public static class MappingConfig
    {
        public static List<AttributeMap> AttributeMaps;
        public static List<ArticleRule> ArticleRules;
        public static List<StdModeCategory> StdModeCategories;

        static MappingConfig()
        {
            // The ids skip some numbers, such as 24 and 35, so look entries up by Id and not by
            // list position.
            AttributeMaps = new List<AttributeMap>
            {
                new AttributeMap(1, "生命值", "HP"),
                new AttributeMap(2, "魔法值", "MP"),
                new AttributeMap(3, "攻击下限", "DC"),
                new AttributeMap(4, "攻击上限", "MAXDC"),
                new AttributeMap(5, "魔法下限", "MC"),
                new AttributeMap(6, "魔法上限", "MAXMC"),
                new AttributeMap(7, "道术下限", "SC"),
                new AttributeMap(8, "道术上限", "MAXSC"),
                new AttributeMap(9, "物防下限", "AC"),
                new AttributeMap(10, "物防上限", "MAXAC"),
                new AttributeMap(11, "魔防下限", "MAC"),
                new AttributeMap(12, "魔防上限", "MAXMA"),
                new AttributeMap(13, "准确", "HIT"),
                new AttributeMap(14, "敏捷", "SPD"),
                new AttributeMap(15, "魔法躲避", ""),
                new AttributeMap(16, "毒物躲避", ""),
                new AttributeMap(17, "中毒恢复", ""),
                new AttributeMap(18, "体力恢复", ""),
                new AttributeMap(19, "魔法恢复", ""),
                new AttributeMap(20, "攻速", ""),
                new AttributeMap(21, "暴击几率", ""),
                new AttributeMap(22, "暴击伤害", ""),
                new AttributeMap(23, "韧性", ""),
                new AttributeMap(25, "增加攻击伤害", ""),
                new AttributeMap(26, "物理伤害减少", ""),
                new AttributeMap(27, "魔法伤害减少", ""),
                new AttributeMap(28, "忽视目标防御", ""),
                new AttributeMap(29, "所有伤害反弹", ""),
                new AttributeMap(30, "人物体力增加", ""),
                new AttributeMap(31, "人物魔力增加", ""),
                new AttributeMap(32, "增加目标爆率", ""),
                new AttributeMap(33, "爆率降低", ""),
                new AttributeMap(34, "吸血", ""),
                new AttributeMap(36, "防御加成", ""),
                new AttributeMap(37, "魔防加成", ""),
                new AttributeMap(38, "神圣", ""),
                new AttributeMap(39, "幸运", ""),
                new AttributeMap(45, "防止麻痹", ""),
                new AttributeMap(51, "防止冰冻", ""),
                new AttributeMap(52, "防止蛛网", ""),
                new AttributeMap(60, "生命加成", ""),
                new AttributeMap(66, "经验倍率", ""),
                new AttributeMap(67, "基础倍攻", ""),
                new AttributeMap(68, "对人伤害", ""),
                new AttributeMap(69, "冰冻概率", ""),
                new AttributeMap(71, "生命恢复", ""),
                new AttributeMap(89, "HP加成", ""),
                new AttributeMap(91, "魔力恢复", "")
            };

            ArticleRules = new List<ArticleRule>
            {
                new ArticleRule(1, "禁止丢弃"),
                new ArticleRule(2, "禁止交易"),
                new ArticleRule(3, "禁止存仓库"),
                new ArticleRule(4, "禁止修理"),
                new ArticleRule(5, "禁止出售"),
                new ArticleRule(6, "上线消失"),
                new ArticleRule(7, "死亡必爆"),
                new ArticleRule(8, "禁止英雄使用"),
                new ArticleRule(9, "禁止摆摊和拍卖行"),
                new ArticleRule(10, "禁止存入个人商店"),
                new ArticleRule(11, "禁止挑战"),
                new ArticleRule(12, "禁止宝石升级"),
                new ArticleRule(13, "掉落提示"),
                new ArticleRule(14, "禁止人物爆出"),
                new ArticleRule(15, "禁止店铺打折"),
                new ArticleRule(16, "禁止拾取"),
                new ArticleRule(17, "下线必掉"),
                new ArticleRule(18, "丢弃消失"),
                new ArticleRule(19, "禁止人物使用"),
                new ArticleRule(20, "穿戴时不爆")
            };

            // No code appears in two groups, so the order of this list does not change lookups.
            // The catch-all comes last and holds no codes.
            StdModeCategories = new List<StdModeCategory>
            {
                new StdModeCategory("药品", 0),
                new StdModeCategory("食物", 1),
                new StdModeCategory("卷类", 3),
                new StdModeCategory("技能书", 4, 7),
                new StdModeCategory("武器", 5, 6),
                new StdModeCategory("男衣", 10),
                new StdModeCategory("女衣", 11),
                new StdModeCategory("头盔", 15),
                new StdModeCategory("斗笠", 16),
                new StdModeCategory("项链", 19, 20, 21),
                new StdModeCategory("戒指", 22, 23),
                new StdModeCategory("手镯", 24, 26),
                new StdModeCategory("符毒", 25),
                new StdModeCategory("马牌", 28),
                new StdModeCategory("天使", 29),
                new StdModeCategory("照明物", 30),
                new StdModeCategory("捆装物品", 31),
                new StdModeCategory("货币", 41),
                new StdModeCategory("盾牌", 48),
                new StdModeCategory("聚灵珠", 49),
                new StdModeCategory("面巾", 50),
                new StdModeCategory("符", 51),
                new StdModeCategory("鞋子", 52, 62),
                new StdModeCategory("宝石", 53, 63),
                new StdModeCategory("腰带", 54, 64),
                new StdModeCategory("军鼓", 65),
                new StdModeCategory("时装衣服", 66, 67),
                new StdModeCategory("时装武器", 68, 69),
                new StdModeCategory("时装斗笠", 71),
                new StdModeCategory("时装项链", 75, 76, 77),
                new StdModeCategory("时装头盔", 78),
                new StdModeCategory("时装手镯", 79, 80),
                new StdModeCategory("时装戒指", 81, 82),
                new StdModeCategory("时装勋章", 83),
                new StdModeCategory("时装腰带", 84, 85),
                new StdModeCategory("时装鞋子", 86, 87),
                new StdModeCategory("时装宝石", 88, 89),
                new StdModeCategory("时装马牌", 90),
                new StdModeCategory("时装符印", 91),
                new StdModeCategory("时装军鼓", 92),
                new StdModeCategory("时装盾牌", 93),
                new StdModeCategory("时装面巾", 94),
                new StdModeCategory("生肖", 100, 101, 102, 103, 104, 105, 106, 107, 108, 109, 110, 111),
                new StdModeCategory("杂物") { IsMisc = true }
            };
        }

        /// <summary>
        /// This is a linear search that skips the catch-all group. Zodiac codes get their one-based
        /// position appended: 100 gives "生肖1" and 105 gives "生肖6". An unlisted code such as 2 falls
        /// through to "杂物".
        /// </summary>
        public static string GetCategoryName(int stdMode)
        {
            foreach (var cat in StdModeCategories)
            {
                if (cat.IsMisc) continue;
                if (cat.StdModes.Contains(stdMode))
                {
                    if (cat.Name == "生肖")
                    {
                        int idx = cat.StdModes.IndexOf(stdMode);
                        return "生肖" + (idx + 1);
                    }
                    return cat.Name;
                }
            }
            return "杂物";
        }

        /// <summary>
        /// Only the second and third '#' fields are used; the first and any later fields are
        /// ignored. Parts with fewer than three fields or a non-numeric id are skipped, and a
        /// repeated id keeps its last value. For example, "3#1#100|3#5#20" gives {1:"100", 5:"20"}.
        /// </summary>
        public static Dictionary<int, string> ParseAttribute(string attrStr)
        {
            var result = new Dictionary<int, string>();
            if (string.IsNullOrWhiteSpace(attrStr)) return result;

            string[] parts = attrStr.Split('|');
            foreach (string part in parts)
            {
                if (string.IsNullOrWhiteSpace(part)) continue;
                string[] sub = part.Split('#');
                if (sub.Length < 3) continue;
                if (int.TryParse(sub[1], out int attrId))
                {
                    result[attrId] = sub[2];
                }
            }
            return result;
        }

        /// <summary>
        /// Ids are written in ascending order, and blank or "0" values are left out. Every entry
        /// gets the prefix 3 whatever the parsed input had. For example, {5:"20", 1:"100", 2:"0"}
        /// gives "3#1#100|3#5#20".
        /// </summary>
        public static string EncodeAttribute(Dictionary<int, string> attrs)
        {
            if (attrs == null || attrs.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            bool first = true;
            var keys = new List<int>(attrs.Keys);
            keys.Sort();
            foreach (int key in keys)
            {
                string val = attrs[key];
                if (string.IsNullOrWhiteSpace(val) || val == "0") continue;
                if (!first) sb.Append("|");
                sb.AppendFormat("3#{0}#{1}", key, val);
                first = false;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Each part is trimmed, non-numeric parts are silently dropped and duplicates are kept.
        /// For example, " 2| x |5" gives [2, 5].
        /// </summary>
        public static List<int> ParseArticle(string articleStr)
        {
            var result = new List<int>();
            if (string.IsNullOrWhiteSpace(articleStr)) return result;
            string[] parts = articleStr.Split('|');
            foreach (string part in parts)
            {
                if (int.TryParse(part.Trim(), out int id))
                    result.Add(id);
            }
            return result;
        }

        public static string EncodeArticle(List<int> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            // Sort reorders the caller's list in place.
            ids.Sort();
            return string.Join("|", ids);
        }
    }
}
