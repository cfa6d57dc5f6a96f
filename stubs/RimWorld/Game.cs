// Stand-in for the game's running game (Verse.Game, its components, Current, Find, ticks,
// messages and letters), plus the host controls a run uses in place of a player: a new game,
// colonists, ticks, caravans, entering a site, saving and loading.
using System;
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using RimWorld.Planet;

namespace Verse
{
    public abstract class GameComponent : IExposable
    {
        public virtual void StartedNewGame() { }
        public virtual void LoadedGame() { }
        public virtual void GameComponentTick() { }
        public virtual void ExposeData() { }
    }

    public class TickManager { public int TicksGame; }

    public class Game
    {
        public List<GameComponent> components = new List<GameComponent>();
        public List<Map> Maps = new List<Map>();
        public World World = new World();
        public TickManager tickManager = new TickManager();
        public FactionManager factionManager = new FactionManager();
        public LetterStack letterStack = new LetterStack();

        public T GetComponent<T>() where T : GameComponent => components.OfType<T>().FirstOrDefault();

        /// <summary>Every GameComponent subclass of the loaded mods, made through its (Game) constructor.</summary>
        internal void FillComponents()
        {
            components.Clear();
            foreach (var type in LoadedModManager.ModTypes().Where(t => t.IsSubclassOf(typeof(GameComponent)) && !t.IsAbstract))
                components.Add((GameComponent)Activator.CreateInstance(type, this));
        }
    }

    public static class Current { public static Game Game; }

    public static class Find
    {
        public static TickManager TickManager => Current.Game.tickManager;
        public static List<Map> Maps => Current.Game.Maps;
        public static WorldObjectsHolder WorldObjects => Current.Game.World.worldObjects;
        public static FactionManager FactionManager => Current.Game.factionManager;
        public static LetterStack LetterStack => Current.Game.letterStack;
        public static WindowStack WindowStack { get; } = new WindowStack();
        public static Map AnyPlayerHomeMap => Maps.FirstOrDefault(m => m.Parent is Settlement && m.Parent.Faction.IsPlayer);
    }

    public static class Messages
    {
        /// <summary>Every message shown, in order; async callers add from other threads.</summary>
        public static readonly List<string> Shown = new List<string>();

        public static void Message(string text, MessageTypeDef def, bool historical = true)
        {
            lock (Shown) Shown.Add(text);
            if (Log.Print) Console.WriteLine("[message] " + text);
        }

        public static List<string> Snapshot() { lock (Shown) return Shown.ToList(); }
    }

    public class Letter
    {
        public string label;
        public string text;
        public LetterDef def;
        public GlobalTargetInfo lookTargets;
    }

    public class LetterStack
    {
        public readonly List<Letter> LettersListForReading = new List<Letter>();

        public void ReceiveLetter(string label, string text, LetterDef textLetterDef, GlobalTargetInfo lookTargets = default)
        {
            LettersListForReading.Add(new Letter { label = label, text = text, def = textLetterDef, lookTargets = lookTargets });
            if (Log.Print) Console.WriteLine("[letter] " + label + "\n" + text);
        }
    }

    /// <summary>Host controls: what the player and the game's own loop do, for runs and tests.</summary>
    public static class Host
    {
        /// <summary>A new game: the player's faction, a hostile and a friendly one, a home map; components get StartedNewGame.</summary>
        public static Game NewGame(int homeTile = 5000)
        {
            var game = StartPlay();
            var player = new Faction { Name = "殖民地", isPlayer = true };
            var pirates = new Faction { Name = "海盗团" };
            pirates.hostileFactions.Add(player);
            game.factionManager.Add(player);
            game.factionManager.Add(pirates);
            game.factionManager.Add(new Faction { Name = "外来者联盟" });
            var home = new Settlement { Tile = homeTile, Label = "家园" };
            home.SetFaction(player);
            game.World.worldObjects.Add(home);
            home.Map = new Map { Parent = home };
            game.Maps.Add(home.Map);
            game.FillComponents();
            foreach (var component in game.components) component.StartedNewGame();
            return game;
        }

        public static Pawn MakeColonist(string name, Gender gender = Gender.Male)
        {
            var pawn = new Pawn { Name = new NameSingle(name), gender = gender };
            pawn.SetFaction(Faction.OfPlayer);
            Spawn(pawn, Find.AnyPlayerHomeMap);
            return pawn;
        }

        /// <summary>A direct relation both ways with the given opinions before memories.</summary>
        public static void Relate(Pawn a, Pawn b, PawnRelationDef def, int opinionOfB, int opinionOfA)
        {
            a.relations.AddDirectRelation(def, b);
            a.relations.SetBaseOpinion(b, opinionOfB);
            b.relations.SetBaseOpinion(a, opinionOfA);
        }

        public static void Spawn(Pawn pawn, Map map)
        {
            Despawn(pawn);
            map.mapPawns.pawns.Add(pawn);
            pawn.Map = map;
        }

        private static void Despawn(Pawn pawn)
        {
            pawn.Map?.mapPawns.pawns.Remove(pawn);
            pawn.Map = null;
            // A caravan left with no pawns is removed from the world, as the game does.
            foreach (var caravan in Find.WorldObjects.Caravans)
            {
                caravan.pawns.Remove(pawn);
                if (caravan.pawns.Count == 0) Find.WorldObjects.Remove(caravan);
            }
        }

        /// <summary>
        /// Advances the game: each tick raises TicksGame, removes the map-less sites whose timeout
        /// has passed, and calls every component's GameComponentTick.
        /// </summary>
        public static void Tick(int ticks = 1)
        {
            for (int i = 0; i < ticks; i++)
            {
                Current.Game.tickManager.TicksGame++;
                foreach (var site in Find.WorldObjects.AllWorldObjects.OfType<Site>().Where(s => !s.HasMap && s.GetComponent<TimeoutComp>().Passed).ToList())
                    Find.WorldObjects.Remove(site);
                foreach (var component in Current.Game.components.ToList()) component.GameComponentTick();
            }
        }

        /// <summary>A player caravan on the tile, holding the given pawns.</summary>
        public static Caravan FormCaravan(PlanetTile tile, params Pawn[] pawns)
        {
            var caravan = new Caravan { Tile = tile, Label = "商队" };
            caravan.SetFaction(Faction.OfPlayer);
            foreach (var pawn in pawns) Despawn(pawn);
            caravan.pawns.AddRange(pawns);
            Find.WorldObjects.Add(caravan);
            return caravan;
        }

        /// <summary>A map for the site, with the pawns sent there and the site's hostiles of its faction.</summary>
        public static Map EnterSite(MapParent site, IEnumerable<Pawn> pawns, int hostiles = 0)
        {
            if (site.Map == null)
            {
                site.Map = new Map { Parent = site };
                Find.Maps.Add(site.Map);
                for (int i = 0; i < hostiles; i++)
                    Spawn(new Pawn { label = "敌人" + (i + 1) }.WithFaction(site.Faction), site.Map);
            }
            foreach (var pawn in pawns) Spawn(pawn, site.Map);
            return site.Map;
        }

        private static Pawn WithFaction(this Pawn pawn, Faction faction)
        {
            pawn.SetFaction(faction);
            return pawn;
        }

        /// <summary>Saves the tick count, the factions, the world objects, the maps and every game component through Scribe.</summary>
        public static void SaveGame(string path) => Scribe.SaveFile(path, "savegame", ExposeGame);

        /// <summary>
        /// Loads a saved file as a fresh game, as the game does: components built from the file
        /// through their (Game) constructor, references resolved against the objects the file holds,
        /// the world objects spawned, then LoadedGame.
        /// </summary>
        public static void LoadGame(string path)
        {
            var game = StartPlay();
            Scribe.LoadFile(path, ExposeGame);
            foreach (var worldObject in game.World.worldObjects.objects) worldObject.Spawned = true;
            foreach (var component in game.components) component.LoadedGame();
        }

        /// <summary>An empty game made current, on a play screen that opens with no windows.</summary>
        private static Game StartPlay()
        {
            var game = new Game();
            Current.Game = game;
            Find.WindowStack.Windows.Clear();
            return game;
        }

        private static void ExposeGame()
        {
            var game = Current.Game;
            Scribe_Values.Look(ref game.tickManager.TicksGame, "ticksGame");
            Scribe_Collections.Look(ref game.factionManager.factions, "factions", LookMode.Deep);
            Scribe_Collections.Look(ref game.World.worldObjects.objects, "worldObjects", LookMode.Deep);
            Scribe_Collections.Look(ref game.Maps, "maps", LookMode.Deep);
            Scribe_Collections.Look(ref game.components, "components", LookMode.Deep, game);
        }
    }
}
