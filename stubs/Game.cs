/*
 * A plain stand-in for the game (RimWorld's Assembly-CSharp), which can't be had here. It holds only
 * the types and members the mod uses, with plain bodies, and a way for the example to list a mod as
 * active and to set the game's state. It is not the game.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Verse
{
    public class ModContentPack
    {
        public string RootDir;
        public ModContentPack(string rootDir) { RootDir = rootDir; }
    }

    public abstract class Mod
    {
        /// <summary>
        /// The content pack is ignored in this stub, while the game's Mod keeps it and offers it
        /// through its Content property.
        /// </summary>
        protected Mod(ModContentPack content) { }
    }

    public static class ModLister
    {
        private static readonly Dictionary<string, ModContentPack> activeMods = new Dictionary<string, ModContentPack>();

        public static void AddActiveMod(string packageId, string rootDir) { activeMods[packageId] = new ModContentPack(rootDir); }

        public static ModContentPack GetActiveModWithIdentifier(string identifier)
        {
            ModContentPack mod;
            return activeMods.TryGetValue(identifier, out mod) ? mod : null;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class StaticConstructorOnStartupAttribute : Attribute { }

    public static class Prefs
    {
        public static bool DevMode;
    }

    public static class Log
    {
        public static void Message(string text) { Console.WriteLine(text); }
        public static void Warning(string text) { Console.WriteLine(text); }
        public static void Error(string text) { Console.WriteLine(text); }
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState;
    }

    public enum TimeSpeed { Paused, Normal, Fast, Superfast, Ultrafast }

    public class TickManager
    {
        public int TicksGame;
        public TimeSpeed CurTimeSpeed;
    }

    public class MapPawns
    {
        public int AllPawnsCount;
    }

    public class Map
    {
        public MapPawns mapPawns = new MapPawns();
    }

    public static class Find
    {
        public static TickManager TickManager;
        public static Map CurrentMap;
    }

    public class Def
    {
        public string defName;
    }

    public class LetterDef : Def { }

    public class Letter
    {
        public LetterDef def;
        public string Label;
    }

    public class LetterStack
    {
        /// <summary>
        /// Does nothing in this stub, whereas the game's LetterStack adds the letter to its list
        /// and shows it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReceiveLetter(Letter let, string debugInfo = null, int delayTicks = 0, bool playSound = true) { }
    }

    public static class Scribe_Collections
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void BuildDictionary(string label) { }
    }
}

namespace RimWorld
{
    public class IncidentDef : Verse.Def { }

    public class IncidentParms
    {
        public object target;
    }

    public class IncidentWorker
    {
        public IncidentDef def;

        /// <summary>
        /// Always returns true here without running anything, whereas the game's worker can fail
        /// and return false.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryExecute(IncidentParms parms) { return true; }
    }
}
