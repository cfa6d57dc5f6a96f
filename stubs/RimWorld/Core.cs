// Stand-in for the game's core (Verse/RimWorld): log, defs and their database, the core defs the
// mod names, translation, random numbers and small helpers.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Verse
{
    /// <summary>
    /// Imitates the game's core types that the mod uses: log calls that also keep each line in
    /// lists, a def database looked up by defName, keyed translation, a seedable random source, a
    /// few small helpers, and the fixed core defs that CoreDefs.Load adds ahead of the mod's own
    /// defs.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class Log
    {
        public static readonly List<string> Messages = new List<string>();
        public static readonly List<string> Warnings = new List<string>();
        public static readonly List<string> Errors = new List<string>();
        /// <summary>Host setting: print each line to the console.</summary>
        public static bool Print = true;

        private static void Add(List<string> list, string kind, string text)
        {
            lock (list) list.Add(text);
            if (Print) Console.WriteLine(kind + text);
        }

        public static void Message(string text) => Add(Messages, "[log] ", text);
        public static void Warning(string text) => Add(Warnings, "[warning] ", text);
        public static void Error(string text) => Add(Errors, "[error] ", text);
    }

    public class Def
    {
        public string defName;
        public string label;
        public string description;
        public string LabelCap => string.IsNullOrEmpty(label) ? defName : char.ToUpper(label[0]) + label.Substring(1);
        public override string ToString() => defName;
    }

    public static class DefDatabase<T> where T : Def
    {
        private static readonly List<T> defs = new List<T>();

        public static List<T> AllDefsListForReading => defs;

        public static void Add(T def)
        {
            defs.RemoveAll(d => d.defName == def.defName);
            defs.Add(def);
        }

        public static void Clear() => defs.Clear();

        public static T GetNamedSilentFail(string defName) => defs.FirstOrDefault(d => d.defName == defName);

        public static T GetNamed(string defName)
        {
            var def = GetNamedSilentFail(defName);
            if (def == null) Log.Error($"Failed to find {typeof(T).Name} named {defName}");
            return def;
        }
    }

    public struct TaggedString
    {
        private readonly string text;
        public TaggedString(string text) { this.text = text; }
        public static implicit operator string(TaggedString s) => s.text;
        public override string ToString() => text;
    }

    public static class Translator
    {
        /// <summary>Keyed strings of the active language, filled by the mod loader.</summary>
        public static readonly Dictionary<string, string> Keyed = new Dictionary<string, string>();

        public static TaggedString Translate(this string key) =>
            new TaggedString(Keyed.TryGetValue(key, out var text) ? text : key);
    }

    public static class Rand
    {
        private static Random random = new Random();
        public static int Seed { set { random = new Random(value); } }
        public static float Value => (float)random.NextDouble();
        public static bool Chance(float chance) => Value < chance;
        public static float Range(float min, float max) => min + (max - min) * Value;
        public static int Range(int min, int maxExclusive) => maxExclusive <= min ? min : random.Next(min, maxExclusive);
    }

    public static class GenCollection
    {
        public static T RandomElement<T>(this IEnumerable<T> source)
        {
            var list = source as IList<T> ?? source.ToList();
            return list.Count == 0 ? default : list[Rand.Range(0, list.Count)];
        }
    }

    public static class GenUI
    {
        public static UnityEngine.Rect ContractedBy(this UnityEngine.Rect rect, float margin) =>
            new UnityEngine.Rect(rect.x + margin, rect.y + margin, rect.width - 2f * margin, rect.height - 2f * margin);
    }

    public class ThingDef : Def { }

    public class StatWorker
    {
        /// <summary>The stand-in computes no stat values, so there is no cache to clear.</summary>
        public void ClearCacheForThing(Thing thing) { }
    }
}

namespace RimWorld
{
    using Verse;

    public static class GenDate
    {
        public const int TicksPerDay = 60000;
        public const int TicksPerHour = 2500;

        /// <summary>
        /// This stub gives only days at or above 60000 ticks and hours below that, with one decimal
        /// and fixed Chinese units (90000 ticks gives "1.5天", 3000 gives "1.2小时"), unlike the game,
        /// which also breaks periods into years and quadrums and takes its unit words from
        /// translation.
        /// </summary>
        public static string ToStringTicksToPeriod(this int numTicks)
        {
            if (numTicks >= TicksPerDay) return (numTicks / (float)TicksPerDay).ToString("0.0") + "天";
            return (numTicks / (float)TicksPerHour).ToString("0.0") + "小时";
        }
    }

    public class SkillDef : Def { }
    public class StatDef : Def { public StatWorker Worker = new StatWorker(); }
    public class TraitDef : Def { public List<TraitDef> conflictingTraits = new List<TraitDef>(); }
    public class SitePartDef : Def { public List<string> tags = new List<string>(); public bool hostile; }
    public class LetterDef : Def { }
    public class MessageTypeDef : Def { }
    public class MainButtonDef : Def { public Type tabWindowClass; public int order; }

    public class PawnRelationDef : Def
    {
        public string labelFemale;
        public float importance;
        public string GetGenderSpecificLabelCap(Pawn pawn) =>
            pawn?.gender == Gender.Female && !string.IsNullOrEmpty(labelFemale) ? labelFemale : LabelCap;
    }

    public class ThoughtStage
    {
        public string label;
        public string labelSocial;
        public string description;
        public float baseMoodEffect;
        public float baseOpinionOffset;
    }

    public class ThoughtDef : Def
    {
        public Type thoughtClass = typeof(Thought_Memory);
        public List<ThoughtStage> stages = new List<ThoughtStage>();
        public float durationDays;
        public int stackLimit = 1;
        public int stackLimitForSameOtherPawn = -1;
        public bool IsSocial => typeof(Thought_MemorySocial).IsAssignableFrom(thoughtClass);
    }

    public static class SkillDefOf
    {
        public static SkillDef Social => DefDatabase<SkillDef>.GetNamed("Social");
        public static SkillDef Intellectual => DefDatabase<SkillDef>.GetNamed("Intellectual");
        public static SkillDef Melee => DefDatabase<SkillDef>.GetNamed("Melee");
        public static SkillDef Medicine => DefDatabase<SkillDef>.GetNamed("Medicine");
    }

    public static class LetterDefOf
    {
        public static LetterDef PositiveEvent => DefDatabase<LetterDef>.GetNamed("PositiveEvent");
        public static LetterDef NegativeEvent => DefDatabase<LetterDef>.GetNamed("NegativeEvent");
        public static LetterDef NeutralEvent => DefDatabase<LetterDef>.GetNamed("NeutralEvent");
    }

    public static class MessageTypeDefOf
    {
        public static MessageTypeDef RejectInput => DefDatabase<MessageTypeDef>.GetNamed("RejectInput");
        public static MessageTypeDef PositiveEvent => DefDatabase<MessageTypeDef>.GetNamed("PositiveEvent");
        public static MessageTypeDef NegativeEvent => DefDatabase<MessageTypeDef>.GetNamed("NegativeEvent");
        public static MessageTypeDef TaskCompletion => DefDatabase<MessageTypeDef>.GetNamed("TaskCompletion");
        public static MessageTypeDef NeutralEvent => DefDatabase<MessageTypeDef>.GetNamed("NeutralEvent");
    }

    public static class PawnRelationDefOf
    {
        public static PawnRelationDef Lover => DefDatabase<PawnRelationDef>.GetNamed("Lover");
        public static PawnRelationDef Spouse => DefDatabase<PawnRelationDef>.GetNamed("Spouse");
        public static PawnRelationDef Sibling => DefDatabase<PawnRelationDef>.GetNamed("Sibling");
    }

    /// <summary>The game's own core defs that the mod names, added before the mod's defs load.</summary>
    public static class CoreDefs
    {
        public static void Load()
        {
            foreach (var (name, label) in new[] { ("Social", "社交"), ("Intellectual", "智识"), ("Melee", "格斗"), ("Medicine", "医疗") })
                DefDatabase<SkillDef>.Add(new SkillDef { defName = name, label = label });
            var kind = new TraitDef { defName = "Kind", label = "善良" };
            var psychopath = new TraitDef { defName = "Psychopath", label = "精神变态" };
            kind.conflictingTraits.Add(psychopath);
            psychopath.conflictingTraits.Add(kind);
            DefDatabase<TraitDef>.Add(kind);
            DefDatabase<TraitDef>.Add(psychopath);
            foreach (var (name, label) in new[] { ("Tough", "坚韧"), ("Nimble", "灵巧"), ("QuickSleeper", "浅睡者"), ("GreatMemory", "过目不忘"), ("NightOwl", "夜猫子"), ("Brawler", "斗殴者") })
                DefDatabase<TraitDef>.Add(new TraitDef { defName = name, label = label });
            DefDatabase<StatDef>.Add(new StatDef { defName = "MoveSpeed", label = "移动速度" });
            DefDatabase<StatDef>.Add(new StatDef { defName = "WorkSpeedGlobal", label = "全局工作速度" });
            DefDatabase<SitePartDef>.Add(new SitePartDef { defName = "Outpost", label = "前哨站", tags = { "Outpost" }, hostile = true });
            DefDatabase<SitePartDef>.Add(new SitePartDef { defName = "ItemStash", label = "物资堆", tags = { "ItemStash" } });
            DefDatabase<SitePartDef>.Add(new SitePartDef { defName = "PrisonerWillingToJoin", label = "囚犯", tags = { "PrisonerWillingToJoin" }, hostile = true });
            foreach (var name in new[] { "PositiveEvent", "NegativeEvent", "NeutralEvent" })
                DefDatabase<LetterDef>.Add(new LetterDef { defName = name });
            foreach (var name in new[] { "RejectInput", "PositiveEvent", "NegativeEvent", "TaskCompletion", "NeutralEvent" })
                DefDatabase<MessageTypeDef>.Add(new MessageTypeDef { defName = name });
            DefDatabase<PawnRelationDef>.Add(new PawnRelationDef { defName = "Lover", label = "恋人", importance = 3 });
            DefDatabase<PawnRelationDef>.Add(new PawnRelationDef { defName = "Spouse", label = "丈夫", labelFemale = "妻子", importance = 4 });
            DefDatabase<PawnRelationDef>.Add(new PawnRelationDef { defName = "Sibling", label = "兄弟", labelFemale = "姐妹", importance = 2 });
        }
    }
}
