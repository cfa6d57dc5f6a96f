/*
 * Converts between SideQuestType and the Chinese labels used in AI text, and maps rescue types to
 * RimWorld skills. Parsing tries exact labels first, then keyword containment. Null, empty or
 * unrecognized input falls back to GatherResource, so parsing never yields None. ToChinese emits
 * exactly the labels that the exact-match branch accepts, so each of the seven named types
 * survives a round trip.
 */
using System;
using RimWorld;

namespace SmartQuestGenerator
{
    /// <summary>
    /// SideQuestType 扩展方法
    /// </summary>
    public static class SideQuestTypeExtensions
    {
        /// <summary>
        /// 从 AI 返回的中文字符串解析为枚举
        /// </summary>
        public static SideQuestType ParseFromChinese(string typeStr)
        {
            // Null or empty input becomes GatherResource rather than None.
            if (string.IsNullOrEmpty(typeStr))
                return SideQuestType.GatherResource;

            // 精确匹配优先
            switch (typeStr)
            {
                case "搜集资源":
                    return SideQuestType.GatherResource;
                case "攻打指定地点":
                    return SideQuestType.AttackLocation;
                case "救助他人（社交）":
                    return SideQuestType.RescueSocial;
                case "救助他人（智识）":
                    return SideQuestType.RescueIntellectual;
                case "救助他人（近战）":
                    return SideQuestType.RescueMelee;
                case "救助他人（医疗）":
                    return SideQuestType.RescueMedical;
                case "到达指定地点":
                    return SideQuestType.ReachLocation;
            }

            // 模糊匹配兜底
            if (typeStr.Contains("搜集")) return SideQuestType.GatherResource;
            // The keyword checks run in order, so a string containing both 搜集 and 攻打 resolves to
            // GatherResource.
            if (typeStr.Contains("攻打")) return SideQuestType.AttackLocation;
            // Rescue needs both 救助 and one of the four skill words; a rescue string without a
            // skill word falls through to the 到达 check or the default.
            if (typeStr.Contains("救助") && typeStr.Contains("社交")) return SideQuestType.RescueSocial;
            if (typeStr.Contains("救助") && typeStr.Contains("智识")) return SideQuestType.RescueIntellectual;
            if (typeStr.Contains("救助") && typeStr.Contains("近战")) return SideQuestType.RescueMelee;
            if (typeStr.Contains("救助") && typeStr.Contains("医疗")) return SideQuestType.RescueMedical;
            if (typeStr.Contains("到达")) return SideQuestType.ReachLocation;

            // Any text matching neither pass, such as an English label, ends here.
            return SideQuestType.GatherResource; // 默认
        }

        public static string ToChinese(this SideQuestType type)
        {
            // None and any other value give 未知, which ParseFromChinese reads back as
            // GatherResource.
            return type switch
            {
                SideQuestType.GatherResource => "搜集资源",
                SideQuestType.AttackLocation => "攻打指定地点",
                SideQuestType.RescueSocial => "救助他人（社交）",
                SideQuestType.RescueIntellectual => "救助他人（智识）",
                SideQuestType.RescueMelee => "救助他人（近战）",
                SideQuestType.RescueMedical => "救助他人（医疗）",
                SideQuestType.ReachLocation => "到达指定地点",
                _ => "未知"
            };
        }

        /// <summary>
        /// 获取对应的 RimWorld 技能定义
        /// </summary>
        public static SkillDef GetSkillDef(this SideQuestType type)
        {
            // Only the rescue types have a skill; every other type, None included, returns null,
            // so callers must check the result before using it.
            return type switch
            {
                SideQuestType.RescueSocial => SkillDefOf.Social,
                SideQuestType.RescueIntellectual => SkillDefOf.Intellectual,
                SideQuestType.RescueMelee => SkillDefOf.Melee,
                SideQuestType.RescueMedical => SkillDefOf.Medicine,
                _ => null
            };
        }
    }
}
