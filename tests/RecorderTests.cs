using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using RimWorld;
using Verse;
using WorldBreakRecorder;
using Xunit;

static class Records
{
    /// <summary>
    /// The build output folder, which supplies the example program, the mod's dlls and the default
    /// About.xml.
    /// </summary>
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>Reads the records, sharing the file so the mod's writer can still append.</summary>
    public static List<JObject> Read(string log)
    {
        // FileShare.ReadWrite lets this open succeed while the mod still holds the log for
        // writing; blank lines are dropped, so a trailing newline gives no empty record.
        using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            return reader.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(JObject.Parse).ToList();
    }

    /// <summary>Polls the log until a record with this message is there, or fails after ten seconds.</summary>
    public static List<JObject> WaitFor(string log, string message)
    {
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(10); Thread.Sleep(50))
        {
            // A read can fail while the writer holds the file or has written only half a JSON
            // line, so those two error kinds just mean another try 50 ms later; any other
            // exception escapes at once.
            try { var records = Read(log); if (records.Any(r => (string)r["m"] == message)) return records; }
            catch (Exception e) when (e is IOException || e is Newtonsoft.Json.JsonException) { }
        }
        throw new TimeoutException("no record \"" + message + "\" in " + log);
    }

    /// <summary>A mod folder in a temporary place, holding the built mod and an About.xml.</summary>
    public static string NewModFolder(string packageId = null)
    {
        // A fresh GUID name per call keeps each test's folder apart; only the rotation test
        // deletes its folder afterwards.
        string folder = Path.Combine(Path.GetTempPath(), "wbr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(folder, "About"));
        Directory.CreateDirectory(Path.Combine(folder, "Assemblies"));
        // With no packageId the build's About.xml is copied; otherwise a minimal one names the
        // given id, e.g. "another.copy".
        File.WriteAllText(Path.Combine(folder, "About", "About.xml"), packageId == null ? File.ReadAllText(Path.Combine(Bin, "About.xml")) : "<ModMetaData><packageId>" + packageId + "</packageId></ModMetaData>");
        foreach (var dll in new[] { "WorldBreakRecorder.dll", "0Harmony.dll" })
            File.Copy(Path.Combine(Bin, dll), Path.Combine(folder, "Assemblies", dll));
        return folder;
    }

    /// <summary>Starts the example on the folder, plays the commands and returns what it printed.</summary>
    public static string RunExample(string folder, params string[] commands)
    {
        string exe = Path.Combine(Bin, "Example.exe"), arguments = "\"" + folder + "\" --dev";
        // When the tests run under Mono, the example is started through the mono command with the
        // exe as its first argument; otherwise the exe is started directly.
        bool mono = Type.GetType("Mono.Runtime") != null;
        var start = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + arguments : arguments)
        { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
        using (var process = Process.Start(start))
        {
            foreach (var command in commands) process.StandardInput.WriteLine(command);
            // Closing stdin ends the example's ReadLine loop; stdout is read to the end before
            // WaitForExit so a full output pipe cannot stall the child.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // A nonzero exit, such as an uncaught exception in the example, fails the calling test
            // here.
            Assert.Equal(0, process.ExitCode);
            return output;
        }
    }
}

/// <summary>Each test starts the mod in its own process through the example.</summary>
public class ExampleStartTests
{
    [Fact]
    public void ModConstructorStartsTheLogUnderTheModFolder()
    {
        // Another packageId, so the static-constructor lookup finds nothing and only the constructor starts it.
        string folder = Records.NewModFolder("another.copy");
        string output = Records.RunExample(folder);

        Assert.Contains("[World Break] Sentinel Observer — ONLINE.", output);
        // With no commands played, the log holds just the start record.
        var record = Assert.Single(Records.Read(Path.Combine(folder, "Logs", "world_break.jsonl")));
        Assert.Equal("foundation", (string)record["s"]);
        Assert.Equal("World Sentry Active", (string)record["m"]);
    }

    [Fact]
    public void FullLogRotatesAtStartupAndSmallerLogIsAppended()
    {
        string folder = Records.NewModFolder(), log = Path.Combine(folder, "Logs", "world_break.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(log));
        // 10 MiB of filler makes the log count as full at startup; the .1 to .3 contents mark each
        // backup so its shift can be traced.
        File.WriteAllText(log, new string('x', 10 * 1024 * 1024));
        File.WriteAllText(log + ".1", "one");
        File.WriteAllText(log + ".2", "two");
        File.WriteAllText(log + ".3", "three");

        Records.RunExample(folder);
        // Traced: log becomes .1, "one" moves to .2, "two" to .3, and "three" is gone, so three
        // backups are kept and the new log holds only this run's record.
        Assert.Equal(10 * 1024 * 1024, new FileInfo(log + ".1").Length);
        Assert.Equal("one", File.ReadAllText(log + ".2"));
        Assert.Equal("two", File.ReadAllText(log + ".3"));
        Assert.Single(Records.Read(log));

        // On the second run the log is small, so it is appended to (two foundation records) and
        // the backups stay where they were.
        Records.RunExample(folder);
        Assert.Equal(2, Records.Read(log).Count(r => (string)r["s"] == "foundation"));
        Assert.Equal("one", File.ReadAllText(log + ".2"));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void LogsFolderThatCannotBeMadeIsReportedWithoutCrash()
    {
        string folder = Records.NewModFolder();
        // A plain file named Logs stops the Logs directory from being created; the incident
        // command makes the mod try to record, and RunExample's exit-code check shows the failure
        // is printed without ending the process abnormally.
        File.WriteAllText(Path.Combine(folder, "Logs"), "");
        Assert.Contains("[World Break] Recorder failure: ", Records.RunExample(folder, "incident RaidEnemy Map1"));
    }
}

/// <summary>Starts the mod once in this process through its [StaticConstructorOnStartup] class alone.</summary>
public class StaticStart
{
    /// <summary>
    /// Field initializers run before the constructor, so Folder exists when Log is built from it.
    /// </summary>
    public readonly string Folder = Records.NewModFolder(), Log;

    public StaticStart()
    {
        Log = Path.Combine(Folder, "Logs", "world_break.jsonl");
        Prefs.DevMode = true;
        // Logged before the class constructor runs, so this record has to wait and still reach the
        // file later, which InProcessTests checks.
        RobustLogger.Log("early", "queued before the writer runs");
        // Registers the folder under the packageId the static constructor looks up, so the log
        // starts without any Mod instance.
        ModLister.AddActiveMod("sentinel.world.recorder", Folder);
        // The runtime runs a static constructor at most once, so the mod's static start happens
        // here and not again in this test process.
        RuntimeHelpers.RunClassConstructor(typeof(RecorderCore).TypeHandle);
    }
}

/// <summary>
/// xUnit builds one StaticStart for all tests in this class and does not run them in parallel with
/// each other, so they share the mod's single log and the game's static state.
/// </summary>
public class InProcessTests : IClassFixture<StaticStart>
{
    private readonly StaticStart start;

    public InProcessTests(StaticStart start) { this.start = start; }

    [Fact]
    public void StaticConstructorFindsTheModByPackageIdAndLaterInitializeIsNoOp()
    {
        string other = Records.NewModFolder();
        // A second start, through the Mod constructor and with another folder, must not open a
        // second log.
        new RecorderMod(new ModContentPack(other));
        RecorderCore.WriteToLog("check", "after second start");

        var records = Records.WaitFor(start.Log, "after second start");
        // A single foundation record means the mod started once; no Logs folder under the other
        // folder confirms nothing was written there.
        Assert.Single(records, r => (string)r["s"] == "foundation");
        Assert.Single(records, r => (string)r["m"] == "queued before the writer runs");
        Assert.False(Directory.Exists(Path.Combine(other, "Logs")));
    }

    [Fact]
    public void IncidentThatExecutesIsAudited()
    {
        // The stub's TryExecute writes nothing itself, so the incident_trigger record can only
        // come from the mod's hook on it.
        new IncidentWorker { def = new IncidentDef { defName = "RaidEnemy" } }.TryExecute(new IncidentParms { target = "Map1" });
        string message = "Incident RaidEnemy started for target Map1";
        Assert.Single(Records.WaitFor(start.Log, message), r => (string)r["m"] == message && (string)r["s"] == "incident_trigger");
    }

    [Fact]
    public void DictionaryLoadIsAudited()
    {
        Scribe_Collections.BuildDictionary("pawnRelations");
        string message = "Loading dictionary: pawnRelations";
        Assert.Single(Records.WaitFor(start.Log, message), r => (string)r["m"] == message && (string)r["s"] == "scribe_audit");
    }

    [Fact]
    public void ReceivedLetterIsRecordedAndNullLetterIsSkipped()
    {
        var letters = new LetterStack();
        // The null letter comes first; it must neither throw nor add a record, which the single
        // world_event match below confirms.
        letters.ReceiveLetter(null, null, 0, true);
        letters.ReceiveLetter(new Letter { def = new LetterDef { defName = "ThreatBig" }, Label = "Raid!" }, null, 0, true);
        var letter = Assert.Single(Records.WaitFor(start.Log, "Raid! (ThreatBig)"), r => (string)r["s"] == "world_event");
        Assert.Equal("Raid! (ThreatBig)", (string)letter["m"]);
    }

    [Fact]
    public void RecordsCarryGameStateEscapedTextAndMetadata()
    {
        // Quotes, a backslash, a newline and a tab must survive JSON escaping and parse back
        // unchanged.
        string text = "say \"hi\" \\ back\nnew\ttab";
        RobustLogger.Log("format", text, new Dictionary<string, string> { { "key \"q\"", "v\\1" } });
        // With developer mode off this record is dropped, so only two format records are expected.
        Prefs.DevMode = false;
        RobustLogger.Log("format", "outside developer mode");
        Prefs.DevMode = true;
        Current.ProgramState = ProgramState.Playing;
        Find.TickManager = new TickManager { TicksGame = 1200, CurTimeSpeed = TimeSpeed.Fast };
        Find.CurrentMap = new Map();
        Find.CurrentMap.mapPawns.AllPawnsCount = 7;
        RobustLogger.Log("format", "in play", new Dictionary<string, string>());
        // Restores Entry so that records from the other tests sharing this process read as outside
        // play again.
        Current.ProgramState = ProgramState.Entry;

        var all = Records.WaitFor(start.Log, "in play");
        var records = all.Where(r => (string)r["s"] == "format").ToList();
        Assert.Equal(2, records.Count);
        // Checks every record in the shared log, not just the format ones, for these seven keys
        // first and in this order.
        Assert.All(all, r => Assert.Equal(new[] { "t", "s", "m", "tick", "state", "speed", "pawns" }, r.Properties().Select(p => p.Name).Take(7)));
        Assert.Equal(text, (string)records[0]["m"]);
        Assert.Equal("v\\1", (string)records[0]["meta"]["key \"q\""]);
        // Outside play the state fields take fixed values: tick -1, state MainMenu, speed None,
        // pawns 0.
        Assert.Equal(new object[] { -1, "MainMenu", "None", 0 }, new object[] { (int)records[0]["tick"], (string)records[0]["state"], (string)records[0]["speed"], (int)records[0]["pawns"] });
        Assert.Equal(new object[] { 1200, "Playing", "Fast", 7 }, new object[] { (int)records[1]["tick"], (string)records[1]["state"], (string)records[1]["speed"], (int)records[1]["pawns"] });
        // An empty metadata dictionary writes no meta field.
        Assert.Null(records[1]["meta"]);
    }
}
