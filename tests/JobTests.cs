/*
 * Runs the Autosail plug-in through the example host and checks what it prints and where the ship
 * ends up. The static constructor writes a config file and loads the plug-in once, keeping that
 * console output in LoadLog. Each test's constructor then lets go of the previous ship, lays a new
 * world and sends the console into a fresh buffer. Tests issue host actions and play frames until
 * the expected lines appear. They then assert on message counts, the lever setting and the ship's
 * distance to a spot. All of this shares static state, so the tests run one at a time in a single
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using IxmeTec;
using UnityEngine;
using Xunit;

// The plug-in is loaded once, as the example host loads it; the stand-ins and the pilot hold static state,
// so every test runs in one collection, one at a time, on a world laid anew.
[CollectionDefinition("Game", DisableParallelization = true)]
public class GameCollection
{
}

[Collection("Game")]
public abstract class GameTest : IDisposable
{
    /// <summary>
    /// Load happens only once, before any test has its own buffer, so its output is kept here for
    /// the test that checks it.
    /// </summary>
    protected static readonly string LoadLog;
    private readonly TextWriter console = System.Console.Out;
    private readonly StringWriter output = new StringWriter();

    static GameTest()
    {
        // The test runner holds pool threads too; route planning must not wait for the pool to grow.
        System.Threading.ThreadPool.SetMinThreads(8, 8);
        // The file is written before Host.Load, so it is already on disk when the plug-in binds
        // its settings.
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText("BepInEx/config/telronex.autosail.cfg", "[Route]\nPinSnapRadius = 9000\n");
        // The writer in use is saved and put back afterwards, so that only the load's own lines
        // end up in LoadLog.
        TextWriter console = System.Console.Out;
        StringWriter load = new StringWriter();
        System.Console.SetOut(load);
        Host.World();
        Host.Load();
        System.Console.SetOut(console);
        LoadLog = load.ToString();
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so this reset and a fresh output buffer come
    /// before every test.
    /// </summary>
    protected GameTest()
    {
        // With no local player the pilot lets go of the last test's ship; no destination is left over.
        Player.m_localPlayer = null;
        // This frame is played before Host.World destroys the old ship, while that ship is still
        // in the player loop.
        PlayerLoop.Step();
        typeof(Pilot).GetField("lastDestination", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Host.World();
        System.Console.SetOut(output);
    }

    public void Dispose()
    {
        // Puts back the writer saved when this instance was built, so later tests and the runner
        // write to the real console.
        System.Console.SetOut(console);
    }

    /// <summary>
    /// Everything printed since this test began, including the host's "message:", "status:" and
    /// "ship:" lines.
    /// </summary>
    protected string Out => output.ToString();

    protected static void Do(params string[] actions)
    {
        foreach (string a in actions)
        {
            Host.Do(a);
        }
    }

    // Plays frames until the text has been printed so many times, for at most the given seconds of game time.
    protected bool Until(string text, float seconds, int times = 1)
    {
        // Gives at most seconds times 50 frames, so 20 s is 1000 frames, and stops early once the
        // count is reached. The count covers all output so far, so times is a running total and
        // not the number of new lines.
        for (int i = 0; i < seconds * 50f && Count(text) < times; i++)
        {
            Host.Frames(1);
        }
        return Count(text) >= times;
    }

    // At the helm with Njord's Belt, the map open, the cursor over the spot, and the key.
    protected bool Sail(float x, float z)
    {
        // The count taken first makes the route message of an earlier Sail in the same test not
        // count. The text is a prefix, so "Route set: nearest water..." also matches.
        int routes = Count("message: Route set");
        // The "key" action plays one frame itself, so planning starts before Until begins counting
        // frames.
        Do("helm", "equip TailwindBelt", "map", "cursor " + x + " " + z, "key");
        return Until("message: Route set", 20f, routes + 1);
    }

    /// <summary>
    /// Horizontal distance only; the height of the ship is ignored.
    /// </summary>
    protected static float DistanceTo(float x, float z) => Vector2.Distance(new Vector2(Host.Ship.transform.position.x, Host.Ship.transform.position.z), new Vector2(x, z));

    /// <summary>
    /// Regex.Escape makes dots and parentheses in the text match literally. Matches do not overlap.
    /// </summary>
    protected int Count(string text) => Regex.Matches(Out, Regex.Escape(text)).Count;
}

public class JobTests : GameTest
{
    [Fact]
    public void LoadBindsSettingsFromTheConfigFileAndInstallsTheHook()
    {
        Assert.Contains("[Info   :Autosail] Loaded. Steering hook installed. Autopilot key: H", LoadLog);
        Assert.Equal(1500f, Plugin.PinSnapRadius.Value);
        Assert.Equal(64f, Plugin.CellSize.Value);
        // Checks that a prefix from ShipPatch is attached to Ship.ApplyControls through Harmony.
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Ship), "ApplyControlls")).Prefixes, p => p.PatchMethod.DeclaringType == typeof(ShipPatch));
    }

    [Fact]
    public void StartChangeAndResumeTowardMapSpots()
    {
        // Once the route is set, the map is expected to be closed again.
        Assert.True(Sail(0f, 600f), Out);
        Assert.False(Minimap.IsOpen());
        Do("map", "cursor 500 300", "key");
        Assert.True(Until("message: Route set.", 20f, 2), Out);
        Do("key");
        Assert.Contains("message: Autopilot off.", Out);
        Do("key");
        // One "Planning route..." each for the first spot, the changed spot and the resume after
        // the key turned it off.
        Assert.Equal(3, Count("message: Planning route..."));
        Assert.True(Until("message: Arrived.", 120f), Out);
        Assert.InRange(DistanceTo(500f, 300f), 0f, 50f);
        Assert.Contains("Autosail key pressed: map open=False, at helm=True, favor=True, blocked=no, active=False", Out);

        // A second spot chosen while the first route is still being planned replaces it.
        Do("island 3500 0 1500", "island -5000 300 4000", "map", "cursor 6000 0", "key", "map", "cursor -9700 300", "key");
        Assert.True(Until("message: Route set", 20f, 4), Out);
        Assert.DoesNotContain("nearest water", Out);
    }

    [Fact]
    public void PlansWaterRouteAroundAnIsland()
    {
        // The island, 200 m in radius and centred at z 500, lies across the straight line from the
        // origin to z 1000.
        Do("island 0 500 200");
        Assert.True(Sail(0f, 1000f), Out);
        Assert.True(Until("message: Arrived.", 200f), Out);
        Assert.DoesNotContain("Stuck", Out);
        Assert.InRange(DistanceTo(0f, 1000f), 0f, 50f);
    }

    [Fact]
    public void SailsTheRouteAndStopsOnArrival()
    {
        Assert.True(Sail(0f, 900f), Out);
        HashSet<Ship.Speed> levers = new HashSet<Ship.Speed>();
        for (int i = 0; i < 150 * 50 && !Out.Contains("message: Arrived."); i++)
        {
            Host.Frames(1);
            levers.Add(Host.Ship.GetSpeedSetting());
        }
        Assert.Contains("message: Arrived.", Out);
        // levers is the superset argument here, so Full, Half and Slow must each have been set at
        // some frame.
        Assert.Subset(levers, new HashSet<Ship.Speed> { Ship.Speed.Full, Ship.Speed.Half, Ship.Speed.Slow });
        Assert.Equal(Ship.Speed.Stop, Host.Ship.GetSpeedSetting());
        Assert.InRange(DistanceTo(0f, 900f), 0f, 50f);
    }

    [Fact]
    public void PassesARockOnTheRouteWithoutTouchingIt()
    {
        Do("rock 0 350 10");
        Assert.True(Sail(0f, 800f), Out);
        float closest = float.MaxValue;
        for (int i = 0; i < 150 * 50 && !Out.Contains("message: Arrived."); i++)
        {
            Host.Frames(1);
            closest = Math.Min(closest, DistanceTo(0f, 350f));
        }
        Assert.Contains("message: Arrived.", Out);
        // The rock's 10 m radius, plus the hull's 3 m radius, plus 0.5 m of room: the centres must
        // stay more than 13.5 m apart.
        Assert.True(closest > 10f + 3f + 0.5f, "closest " + closest);
    }

    [Fact]
    public void BacksOffWhenStuckAndGivesUpTheFourthTime()
    {
        // There are twelve rocks of radius 7, every 30 degrees on a circle of 12.5 m around the
        // ship. Neighbours are 2·12.5·sin 15° ≈ 6.5 m apart, so the ring is closed. The ship's 3 m
        // hull has only 12.5 − 7 − 3 = 2.5 m of room.
        for (int a = 0; a < 360; a += 30)
        {
            Do(FormattableString.Invariant($"rock {12.5 * Math.Sin(a * Math.PI / 180)} {12.5 * Math.Cos(a * Math.PI / 180)} 7"));
        }
        Assert.True(Sail(0f, 800f), Out);
        Assert.True(Until("message: Stuck, backing off...", 20f), Out);
        Do("wait 0.5");
        Assert.Contains("status: Autosail: backing off...", Out);
        Assert.True(Until("message: Autopilot off: the ship cannot get free.", 120f), Out);
        // Three back-offs and three replans; the fourth time stuck gives the cannot-get-free
        // message instead.
        Assert.Equal(3, Count("message: Stuck, backing off..."));
        Assert.Equal(3, Count("message: Replanning route..."));
        Assert.Equal(Ship.Speed.Stop, Host.Ship.GetSpeedSetting());
    }

    [Fact]
    public void StopsOnKeySteeringLeavingTheHelmAndLosingTheFavor()
    {
        // Stop actions and the messages they should give are paired by index. Each round sails
        // again from wherever the ship stopped.
        string[][] stops =
        {
            new[] { "key" }, new[] { "steer" }, new[] { "leave" }, new[] { "unequip" }
        };
        string[] messages =
        {
            "Autopilot off.", "Autopilot off: manual steering.", "Autopilot off: you left the helm.", "Autopilot off: Njord's Favor is gone."
        };
        for (int i = 0; i < stops.Length; i++)
        {
            Assert.True(Sail(0f, 800f), Out);
            Do("wait 3");
            Assert.NotEqual(Ship.Speed.Stop, Host.Ship.GetSpeedSetting());
            Do(stops[i]);
            Do("wait 0.1");
            Assert.Contains("message: " + messages[i], Out);
            Assert.Equal(Ship.Speed.Stop, Host.Ship.GetSpeedSetting());
        }
    }

    [Fact]
    public void ShowsStatusWhileOn()
    {
        // "wait 0" plays no frames and prints the last status label that the frame before drew.
        Do("helm", "equip TailwindBelt", "map", "cursor 0 800", "key", "wait 0");
        Assert.Contains("status: Autosail: planning route...", Out);
        Assert.True(Until("message: Route set.", 20f), Out);
        Do("wait 5");
        Assert.Matches(@"status: Autosail  \d+ m to go  ETA \d+:\d\d  \(H to stop\)\n", Out);
        // The last frame drew two labels; the host prints only the last one.
        Assert.Equal(2, GUI.labels.Count);
        Do("close", "key", "wait 0");
        // The regex asks that "status: (none)" be followed by just one more line, the ship line,
        // and then the end.
        Assert.Matches(@"status: \(none\)\n[^\n]*\n$", Out);
    }

    [Fact]
    public void WritesTheDebugLog()
    {
        // Plugin settings are static and shared by every test, so the finally block sets this one
        // back even if an assertion fails.
        Plugin.DebugLog.Value = true;
        try
        {
            Assert.True(Sail(0f, 800f), Out);
            Do("wait 5");
        }
        finally
        {
            Plugin.DebugLog.Value = false;
        }
        Assert.Matches(@"\[Info   :Autosail\] Route with \d+ waypoints\.", Out);
        Assert.Matches(@"\[Info   :Autosail\] wp \d+/\d+ toEnd \d+ err -?\d+ avoid -?\d+ rudder -?\d\.\d\d speed \w+", Out);
    }
}

public class RuleTests : GameTest
{
    [Fact]
    public void RefusesWithoutHelmFavorOrMapAndIgnoresTheKeyBehindTextInputAndMenus()
    {
        // Traced in order: key without the helm gives the helm message. Key at the helm without a
        // belt or charm gives the Njord message. With the charm, the map open and the pin name box
        // open, key gives the pin-name message. Keys behind chat, console, text input and menu
        // give no message. With the map closed, key gives the map message.
        Do("key", "helm", "key", "equip TailwindCharm", "map", "open pinname", "key", "shut pinname");
        foreach (string ui in new[] { "chat", "console", "textinput", "menu" })
        {
            Do("open " + ui, "key", "shut " + ui);
        }
        Do("close", "key");
        Assert.Equal(
            "Take the helm first.|Put on Njord's Belt or Charm first.|Finish or cancel the pin name box first, then press H again.|Open the map, hover where you want to go and press H.",
            string.Join("|", Regex.Matches(Out, "message: (.*)\n").Select(m => m.Groups[1].Value)));
        foreach (string blocked in new[] { "chat", "console", "text input", "menu" })
        {
            Assert.Contains("blocked=" + blocked + ", active=False", Out);
        }
    }

    [Fact]
    public void TakesTheNearestPinNearTheCursor()
    {
        // The cursor at z 850 is 250 m from the pin at z 600, but about 1101 m from the pin at x
        // 700, so the ship should end near the first pin.
        Do("pin 0 600", "pin 700 0");
        Assert.True(Sail(0f, 850f), Out);
        Assert.True(Until("message: Arrived.", 100f), Out);
        Assert.InRange(DistanceTo(0f, 600f), 0f, 50f);
    }

    [Fact]
    public void ASpotOnLandEndsAtTheNearestWater()
    {
        // The spot is the island's centre, 200 m inside its shore.
        Do("island 0 700 200");
        Assert.True(Sail(0f, 700f), Out);
        Assert.True(Until("message: Arrived", 100f), Out);
        Assert.Contains("message: Route set: nearest water is 223 m from the spot.", Out);
        Assert.Contains("message: Arrived: 223 m short of the spot (land).", Out);
    }

    [Fact]
    public void RefusesWithNoDeepWaterNearTheShip()
    {
        // The ship at the origin sits inside an island 1200 m in radius.
        Do("island 0 0 1200", "helm", "equip TailwindBelt", "map", "cursor 0 2000", "key");
        Assert.True(Until("message: No deep water near the ship.", 20f), Out);
        Assert.DoesNotContain("Route set", Out);
    }

    [Fact]
    public void InvertedRudderEndsWhenTheShipCannotTurn()
    {
        Plugin.InvertRudder.Value = true;
        try
        {
            // The spot lies due east, while the ship heads along +z, so the route needs a turn
            // from the start.
            Assert.True(Sail(800f, 0f), Out);
            Assert.True(Until("message: Autopilot off: cannot turn toward the route. Try the InvertRudder setting.", 60f), Out);
        }
        finally
        {
            Plugin.InvertRudder.Value = false;
        }
    }
}
