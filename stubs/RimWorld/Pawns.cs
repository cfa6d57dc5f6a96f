// Stand-in for the game's things, pawns and their trackers (relations and opinions, skills, traits,
// social memories), factions and maps: only what the mod calls, doing that work for real, and
// saved with the game through Scribe.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public enum Gender { None, Male, Female }

    public abstract class Name { public abstract string ToStringShort { get; } }

    public class NameSingle : Name
    {
        private readonly string name;
        public NameSingle(string name) { this.name = name; }
        public override string ToStringShort => name;
    }

    public class Thing : ILoadReferenceable, IExposable
    {
        private static int nextId;
        public int thingIDNumber = nextId++;
        public string label = "";
        public Map Map { get; internal set; }
        public bool Spawned => Map != null;
        public virtual string LabelShort => label;
        public string GetUniqueLoadID() => "Thing_" + thingIDNumber;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref thingIDNumber, "id");
            nextId = Math.Max(nextId, thingIDNumber + 1); // new things after a load take ids the save does not hold
            Scribe_Values.Look(ref label, "label");
        }
    }

    public class RaceProperties { public bool Humanlike = true; }

    public class Pawn : Thing
    {
        public Name Name;
        public Gender gender;
        private Faction factionInt;
        public RaceProperties RaceProps = new RaceProperties();
        /// <summary>Host settings: whether the pawn is dead or downed.</summary>
        public bool Dead { get; set; }
        public bool Downed { get; set; }
        public Pawn_RelationsTracker relations;
        public Pawn_SkillTracker skills = new Pawn_SkillTracker();
        public Pawn_StoryTracker story = new Pawn_StoryTracker();
        public Pawn_NeedsTracker needs;

        public Pawn()
        {
            relations = new Pawn_RelationsTracker(this);
            needs = new Pawn_NeedsTracker(this);
        }

        public override string LabelShort => Name?.ToStringShort ?? label;
        public Faction Faction => factionInt;
        public bool IsColonist => Faction != null && Faction.IsPlayer && RaceProps.Humanlike;
        /// <summary>
        /// Only the field is set and the recruiter argument is ignored, unlike the game's
        /// SetFaction, which also updates the pawn's other state when its faction changes.
        /// </summary>
        public void SetFaction(Faction newFaction, Pawn recruiter = null) => factionInt = newFaction;

        public override void ExposeData()
        {
            base.ExposeData();
            string name = Name?.ToStringShort;
            Scribe_Values.Look(ref name, "name");
            if (Scribe.mode == LoadSaveMode.LoadingVars && name != null) Name = new NameSingle(name);
            Scribe_Values.Look(ref gender, "gender");
            Scribe_References.Look(ref factionInt, "faction");
            bool dead = Dead, downed = Downed;
            Scribe_Values.Look(ref dead, "dead");
            Scribe_Values.Look(ref downed, "downed");
            (Dead, Downed) = (dead, downed);
            Scribe_Deep.Look(ref relations, "relations", this);
            Scribe_Collections.Look(ref skills.skills, "skills", LookMode.Deep);
            Scribe_Collections.Look(ref story.traits.allTraits, "traits", LookMode.Deep);
            Scribe_Deep.Look(ref needs.mood.thoughts.memories, "memories", this);
        }
    }

    public class Map : IExposable
    {
        public MapPawns mapPawns = new MapPawns();
        public MapParent Parent;
        public PlanetTile Tile => Parent?.Tile ?? PlanetTile.Invalid;

        public void ExposeData()
        {
            Scribe_References.Look(ref Parent, "parent");
            Scribe_Collections.Look(ref mapPawns.pawns, "pawns", LookMode.Deep);
            if (Scribe.mode != LoadSaveMode.PostLoadInit) return;
            Parent.Map = this;
            foreach (var pawn in mapPawns.pawns) pawn.Map = this;
        }
    }

    public class MapPawns
    {
        internal List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> AllPawns => pawns.ToList();
        public List<Pawn> FreeColonists => pawns.Where(p => p.IsColonist && !p.Dead).ToList();
        public int FreeColonistsSpawnedCount => FreeColonists.Count;
    }
}

namespace RimWorld
{
    using Verse;

    public class Faction : ILoadReferenceable, IExposable
    {
        private static int nextId;
        public int loadID = nextId++;
        public string Name;
        public bool isPlayer;
        public bool defeated;
        public bool Hidden;
        /// <summary>Factions this one is hostile to; hostility holds both ways.</summary>
        public readonly HashSet<Faction> hostileFactions = new HashSet<Faction>();

        public bool IsPlayer => isPlayer;
        public static Faction OfPlayer => Find.FactionManager.AllFactions.FirstOrDefault(f => f.IsPlayer);
        public bool HostileTo(Faction other) =>
            other != null && other != this && (hostileFactions.Contains(other) || other.hostileFactions.Contains(this));
        public string GetUniqueLoadID() => "Faction_" + loadID;
        public override string ToString() => Name;

        public void ExposeData()
        {
            Scribe_Values.Look(ref loadID, "loadID");
            nextId = Math.Max(nextId, loadID + 1);
            Scribe_Values.Look(ref Name, "name");
            Scribe_Values.Look(ref isPlayer, "isPlayer");
            Scribe_Values.Look(ref defeated, "defeated");
            Scribe_Values.Look(ref Hidden, "hidden");
            var hostile = hostileFactions.ToList();
            Scribe_Collections.Look(ref hostile, "hostileFactions", LookMode.Reference);
            if (Scribe.mode == LoadSaveMode.ResolvingCrossRefs) hostileFactions.UnionWith(hostile);
        }
    }

    public class FactionManager
    {
        internal List<Faction> factions = new List<Faction>();
        public IEnumerable<Faction> AllFactions => factions;
        public void Add(Faction faction) => factions.Add(faction);
    }

    public class DirectPawnRelation : IExposable
    {
        public PawnRelationDef def;
        public Pawn otherPawn;
        public DirectPawnRelation() { }
        public DirectPawnRelation(PawnRelationDef def, Pawn otherPawn) { this.def = def; this.otherPawn = otherPawn; }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_References.Look(ref otherPawn, "otherPawn");
        }
    }

    public class Pawn_RelationsTracker : IExposable
    {
        private readonly Pawn pawn;
        public List<DirectPawnRelation> DirectRelations = new List<DirectPawnRelation>();
        private Dictionary<Pawn, int> baseOpinions = new Dictionary<Pawn, int>();

        public Pawn_RelationsTracker(Pawn pawn) { this.pawn = pawn; }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref DirectRelations, "directRelations", LookMode.Deep);
            Scribe_Collections.Look(ref baseOpinions, "baseOpinions", LookMode.Reference, LookMode.Value);
        }

        public IEnumerable<Pawn> RelatedPawns => DirectRelations.Select(r => r.otherPawn).Distinct();

        /// <summary>Adds the relation on both sides, as the game does for the relations used here.</summary>
        public void AddDirectRelation(PawnRelationDef def, Pawn otherPawn)
        {
            DirectRelations.Add(new DirectPawnRelation(def, otherPawn));
            otherPawn.relations.DirectRelations.Add(new DirectPawnRelation(def, pawn));
        }

        /// <summary>Host setting: the opinion before social memories.</summary>
        public void SetBaseOpinion(Pawn other, int opinion) => baseOpinions[other] = opinion;

        /// <summary>Base opinion plus the offsets of social memories about the other pawn, within -100..100.</summary>
        public int OpinionOf(Pawn other)
        {
            if (other == null || other == pawn || !other.RaceProps.Humanlike) return 0;
            baseOpinions.TryGetValue(other, out int opinion);
            float offsets = pawn.needs.mood.thoughts.memories.Memories
                .OfType<Thought_MemorySocial>()
                .Where(m => m.otherPawn == other)
                .Sum(m => m.OpinionOffset());
            return Math.Max(-100, Math.Min(100, (int)Math.Round(opinion + offsets)));
        }
    }

    public static class PawnRelationUtility
    {
        public static PawnRelationDef GetMostImportantRelation(this Pawn me, Pawn other) =>
            me.relations.DirectRelations.Where(r => r.otherPawn == other)
                .OrderByDescending(r => r.def.importance).Select(r => r.def).FirstOrDefault();
    }

    public class SkillRecord : IExposable
    {
        public SkillDef def;
        public int Level { get; set; }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            int level = Level;
            Scribe_Values.Look(ref level, "level");
            Level = level;
        }
    }

    public class Pawn_SkillTracker
    {
        public List<SkillRecord> skills = new List<SkillRecord>();

        public SkillRecord GetSkill(SkillDef def)
        {
            var record = skills.FirstOrDefault(s => s.def == def);
            // A missing record is made on the spot here, while the game's skill tracker holds a
            // record for every skill def from the start.
            if (record == null) skills.Add(record = new SkillRecord { def = def });
            return record;
        }
    }

    public class Trait : IExposable
    {
        public TraitDef def;
        public int Degree;
        public Trait() { }
        /// <summary>
        /// The forced argument is ignored in this stub, unlike the game's Trait, which keeps it.
        /// </summary>
        public Trait(TraitDef def, int degree = 0, bool forced = false) { this.def = def; Degree = degree; }

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref Degree, "degree");
        }
    }

    public class TraitSet
    {
        public List<Trait> allTraits = new List<Trait>();
        /// <summary>
        /// The trait is always added and suppressConflicts is ignored, while the game's TraitSet
        /// refuses a second trait of the same def.
        /// </summary>
        public void GainTrait(Trait trait, bool suppressConflicts = false) => allTraits.Add(trait);
    }

    public class Pawn_StoryTracker { public TraitSet traits = new TraitSet(); }

    public class Pawn_NeedsTracker
    {
        public Need_Mood mood;
        public Pawn_NeedsTracker(Pawn pawn) { mood = new Need_Mood(pawn); }
    }

    public class Need_Mood
    {
        public ThoughtHandler thoughts;
        public Need_Mood(Pawn pawn) { thoughts = new ThoughtHandler(pawn); }
    }

    public class ThoughtHandler
    {
        public MemoryThoughtHandler memories;
        public ThoughtHandler(Pawn pawn) { memories = new MemoryThoughtHandler(pawn); }
    }

    public class Thought_Memory : IExposable
    {
        public ThoughtDef def;
        public Pawn pawn;
        public Pawn otherPawn;
        public int age;
        /// <summary>
        /// Always the first stage in this stub, whereas the game's memory picks its stage by its
        /// current stage index.
        /// </summary>
        public ThoughtStage CurStage => def.stages.FirstOrDefault();

        public virtual void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_References.Look(ref otherPawn, "otherPawn");
            Scribe_Values.Look(ref age, "age");
        }
    }

    public class Thought_MemorySocial : Thought_Memory
    {
        public float opinionOffset;
        public float OpinionOffset() => opinionOffset;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Values.Look(ref opinionOffset, "opinionOffset");
        }
    }

    public static class ThoughtMaker
    {
        public static Thought_Memory MakeThought(ThoughtDef def)
        {
            var thought = (Thought_Memory)Activator.CreateInstance(def.thoughtClass);
            thought.def = def;
            if (thought is Thought_MemorySocial social) social.opinionOffset = thought.CurStage?.baseOpinionOffset ?? 0f;
            return thought;
        }
    }

    public class MemoryThoughtHandler : IExposable
    {
        public Pawn pawn;
        private List<Thought_Memory> memories = new List<Thought_Memory>();
        public MemoryThoughtHandler(Pawn pawn) { this.pawn = pawn; }

        public void ExposeData()
        {
            Scribe_Collections.Look(ref memories, "memories", LookMode.Deep);
            if (Scribe.mode != LoadSaveMode.PostLoadInit) return;
            // A memory whose def could not be found is dropped, as the game does.
            memories.RemoveAll(m => m.def == null);
            foreach (var memory in memories) memory.pawn = pawn;
        }

        public List<Thought_Memory> Memories => memories;

        public void TryGainMemory(ThoughtDef def, Pawn otherPawn = null) => TryGainMemory(ThoughtMaker.MakeThought(def), otherPawn);

        /// <summary>Adds the memory; past the def's stack limit (per other pawn when set) the oldest one goes.</summary>
        public void TryGainMemory(Thought_Memory newThought, Pawn otherPawn = null)
        {
            newThought.pawn = pawn;
            newThought.otherPawn = otherPawn;
            var same = memories.Where(m => m.def == newThought.def).ToList();
            var sameOther = same.Where(m => m.otherPawn == otherPawn).ToList();
            if (newThought.def.stackLimitForSameOtherPawn > 0 && sameOther.Count >= newThought.def.stackLimitForSameOtherPawn)
                memories.Remove(sameOther.OrderByDescending(m => m.age).First());
            else if (same.Count >= newThought.def.stackLimit)
                memories.Remove(same.OrderByDescending(m => m.age).First());
            memories.Add(newThought);
        }

        public void RemoveMemory(Thought_Memory thought) => memories.Remove(thought);
    }
}
