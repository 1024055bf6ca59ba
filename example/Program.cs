/*
 * Does the game's part for a mod folder: lists the mod as active under the packageId of its
 * About/About.xml, constructs each Mod subclass of its assemblies, runs each
 * [StaticConstructorOnStartup] class, then plays the commands read from standard input into the
 * game's stand-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using RimWorld;
using Verse;

static class Program
{
    const string Usage = "commands: play <ticks> <speed> <pawns> | incident <defName> <target> | letter <defName> <label...> | scribe <label>";

    static void Main(string[] args)
    {
        if (args.Length == 0) { Console.WriteLine("usage: Example <mod folder> [--dev]"); return; }
        string folder = Path.GetFullPath(args[0]);
        Prefs.DevMode = args.Contains("--dev");

        string packageId = XDocument.Load(Path.Combine(folder, "About", "About.xml")).Root.Element("packageId").Value;
        ModLister.AddActiveMod(packageId, folder);
        var types = Directory.GetFiles(Path.Combine(folder, "Assemblies"), "*.dll").SelectMany(dll => Assembly.LoadFrom(dll).GetTypes()).ToList();
        foreach (var type in types.Where(t => t.IsSubclassOf(typeof(Mod)) && !t.IsAbstract))
            Activator.CreateInstance(type, new ModContentPack(folder));
        foreach (var type in types.Where(t => t.IsDefined(typeof(StaticConstructorOnStartupAttribute), false)))
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            string[] words = line.Split(' ');
            int ticks, pawns;
            TimeSpeed speed;
            if (words[0] == "play" && words.Length == 4 && int.TryParse(words[1], out ticks) && Enum.TryParse(words[2], out speed) && int.TryParse(words[3], out pawns))
            {
                Current.ProgramState = ProgramState.Playing;
                Find.TickManager = new TickManager { TicksGame = ticks, CurTimeSpeed = speed };
                Find.CurrentMap = new Map();
                Find.CurrentMap.mapPawns.AllPawnsCount = pawns;
            }
            else if (words[0] == "incident" && words.Length == 3)
                new IncidentWorker { def = new IncidentDef { defName = words[1] } }.TryExecute(new IncidentParms { target = words[2] });
            else if (words[0] == "letter" && words.Length >= 3)
                new LetterStack().ReceiveLetter(new Letter { def = new LetterDef { defName = words[1] }, Label = string.Join(" ", words.Skip(2)) });
            else if (words[0] == "scribe" && words.Length >= 2)
                Scribe_Collections.BuildDictionary(string.Join(" ", words.Skip(1)));
            else
                Console.WriteLine(Usage);
        }
        // The mod's writer is woken by each record; give it time to append what is queued.
        Thread.Sleep(1000);
    }
}
