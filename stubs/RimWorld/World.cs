// Stand-in for the game's world map (RimWorld.Planet): integer tiles, world objects, sites with
// parts and a timeout, caravans, tile finding, site making and the camera jump. World objects are
// saved with the game through Scribe.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;

namespace RimWorld.Planet
{
    public struct PlanetTile : IEquatable<PlanetTile>
    {
        public int tileId;
        public PlanetTile(int tileId) { this.tileId = tileId; }
        public static PlanetTile Invalid => new PlanetTile(-1);
        public static implicit operator int(PlanetTile tile) => tile.tileId;
        public static implicit operator PlanetTile(int tileId) => new PlanetTile(tileId);
        public static bool operator ==(PlanetTile a, PlanetTile b) => a.tileId == b.tileId;
        public static bool operator !=(PlanetTile a, PlanetTile b) => a.tileId != b.tileId;
        public bool Equals(PlanetTile other) => tileId == other.tileId;
        public override bool Equals(object obj) => obj is PlanetTile other && Equals(other);
        public override int GetHashCode() => tileId;
        public override string ToString() => tileId.ToString();
    }

    public class WorldObjectComp
    {
        public WorldObject parent;
        public virtual void PostExposeData() { }
    }

    public class TimeoutComp : WorldObjectComp
    {
        private int timeoutEndTick = -1;
        public bool Active => timeoutEndTick != -1;
        public bool Passed => Active && Find.TickManager.TicksGame >= timeoutEndTick;
        public int TicksLeft => Active ? Math.Max(0, timeoutEndTick - Find.TickManager.TicksGame) : 0;
        public void StartTimeout(int ticks) => timeoutEndTick = Find.TickManager.TicksGame + ticks;
        public override void PostExposeData() => Scribe_Values.Look(ref timeoutEndTick, "timeoutEndTick", -1);
    }

    public class WorldObject : ILoadReferenceable, IExposable
    {
        private static int nextId;
        /// <summary>
        /// IDs come from a static counter that loading pushes past every loaded ID (see
        /// ExposeData). The game instead assigns world object IDs from its unique-ID manager when
        /// it makes the object.
        /// </summary>
        public int ID = nextId++;
        public PlanetTile Tile;
        private Faction factionInt;
        public string Label = "";
        public bool Spawned { get; internal set; }
        public List<WorldObjectComp> comps = new List<WorldObjectComp>();

        public Faction Faction => factionInt;
        public void SetFaction(Faction faction) => factionInt = faction;
        public T GetComponent<T>() where T : WorldObjectComp => comps.OfType<T>().FirstOrDefault();
        public string GetUniqueLoadID() => "WorldObject_" + ID;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref ID, "id");
            nextId = Math.Max(nextId, ID + 1);
            int tile = Tile;
            Scribe_Values.Look(ref tile, "tile");
            Tile = tile;
            Scribe_References.Look(ref factionInt, "faction");
            Scribe_Values.Look(ref Label, "label");
            foreach (var comp in comps) comp.PostExposeData();
        }
    }

    public class MapParent : WorldObject
    {
        /// <summary>Set by the host when a map is generated for this object.</summary>
        public Map Map { get; set; }
        public bool HasMap => Map != null;
    }

    public class SitePart : IExposable
    {
        public SitePartDef def;
        public Site site;
        public float threatPoints;

        public void ExposeData()
        {
            Scribe_Defs.Look(ref def, "def");
            Scribe_Values.Look(ref threatPoints, "threatPoints");
        }
    }

    public class Site : MapParent
    {
        public List<SitePart> parts = new List<SitePart>();
        public Site() { comps.Add(new TimeoutComp { parent = this }); }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref parts, "parts", LookMode.Deep);
            if (Scribe.mode == LoadSaveMode.PostLoadInit) foreach (var part in parts) part.site = this;
        }
    }

    public class Settlement : MapParent { }

    public class Caravan : WorldObject
    {
        public List<Pawn> pawns = new List<Pawn>();
        public List<Pawn> PawnsListForReading => pawns;

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Collections.Look(ref pawns, "pawns", LookMode.Deep);
        }
    }

    public class WorldObjectsHolder
    {
        internal List<WorldObject> objects = new List<WorldObject>();
        public List<WorldObject> AllWorldObjects => objects;
        public List<Caravan> Caravans => objects.OfType<Caravan>().ToList();

        public void Add(WorldObject o)
        {
            if (!objects.Contains(o)) objects.Add(o);
            o.Spawned = true;
        }

        public void Remove(WorldObject o)
        {
            objects.Remove(o);
            o.Spawned = false;
        }

        public Caravan PlayerControlledCaravanAt(PlanetTile tile) =>
            Caravans.FirstOrDefault(c => c.Tile == tile && c.Faction != null && c.Faction.IsPlayer);

        public bool AnyWorldObjectAt(PlanetTile tile) => objects.Any(o => o.Tile == tile);
    }

    public class World
    {
        public WorldObjectsHolder worldObjects = new WorldObjectsHolder();
        public int TilesCount = 10000;
    }

    public struct GlobalTargetInfo
    {
        public WorldObject WorldObject;
        public GlobalTargetInfo(WorldObject worldObject) { WorldObject = worldObject; }
        public static GlobalTargetInfo Invalid => default;
    }

    public enum TileFinderMode { Random, Near, Furthest }

    public static class TileFinder
    {
        /// <summary>
        /// Finds a free tile between the distances from the player's home tile; tiles lie on a line,
        /// so the distance is the difference of their numbers.
        /// </summary>
        public static bool TryFindNewSiteTile(out PlanetTile tile, int minDist = 7, int maxDist = 27, bool allowCaravans = false,
            List<Def> allowedLandmarks = null, float selectLandmarkChance = 0.5f, bool canSelectComboLandmarks = true,
            TileFinderMode tileFinderMode = TileFinderMode.Near, bool exitOnFirstTileFound = false)
        {
            tile = PlanetTile.Invalid;
            var home = Find.AnyPlayerHomeMap;
            if (home == null) return false;
            var world = Current.Game.World;
            var candidates = new List<int>();
            for (int d = minDist; d <= maxDist; d++)
            {
                foreach (int t in new[] { home.Tile - d, home.Tile + d })
                {
                    if (t >= 0 && t < world.TilesCount && !world.worldObjects.AnyWorldObjectAt(t)) candidates.Add(t);
                }
                // Only Near stops at the first distance that has a free tile. Furthest is handled
                // exactly like Random here: tiles from every distance in the range are pooled and
                // one is picked at random, with no preference for the far end.
                if (tileFinderMode == TileFinderMode.Near && candidates.Count > 0) break;
            }
            if (candidates.Count == 0) return false;
            tile = candidates.RandomElement();
            return true;
        }
    }

    public static class SiteMaker
    {
        public static Site MakeSite(SitePartDef sitePart, PlanetTile tile, Faction faction, bool ifHostileThenMustRemainHostile = true,
            float? threatPoints = null, Def worldObjectDef = null)
        {
            var site = new Site { Tile = tile, Label = sitePart.label };
            site.SetFaction(faction);
            site.parts.Add(new SitePart { def = sitePart, site = site, threatPoints = threatPoints ?? 0f });
            return site;
        }

        public static Site TryMakeSite_SingleSitePart(string singleSitePartTag, PlanetTile tile, Faction faction = null,
            bool disallowNonHostileFactions = true, Predicate<Faction> extraFactionValidator = null,
            bool ifHostileThenMustRemainHostile = true, float? threatPoints = null)
        {
            var def = DefDatabase<SitePartDef>.AllDefsListForReading.Where(d => d.tags.Contains(singleSitePartTag)).RandomElement();
            return def == null ? null : MakeSite(def, tile, faction, ifHostileThenMustRemainHostile, threatPoints);
        }
    }
}

namespace RimWorld
{
    using RimWorld.Planet;

    public static class CameraJumper
    {
        /// <summary>Where the camera last jumped to; the host has no camera.</summary>
        public static GlobalTargetInfo LastTarget;
        public static void TryJump(GlobalTargetInfo target) => LastTarget = target;
        public static void TryJump(WorldObject worldObject) => TryJump(new GlobalTargetInfo(worldObject));
    }
}
