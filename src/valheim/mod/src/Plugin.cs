/*
 * Adds an autopilot for ships. The plugin registers its settings, then installs a Harmony prefix
 * on Ship.ApplyControlls, calls Pilot.Tick every frame and draws Pilot's status line on screen.
 * The prefix passes the control input to Pilot.Steer only while Pilot.Active is set and the ship
 * is Pilot.CurrentShip. Settings must be bound before the patch can run. Errors from Tick or Steer
 * are logged and passed on to Pilot.Stop.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxmeTec
{
    // Soft dependency: Njord's Belt / Charm come from Sailing Progression; the mod does not need
    // it to be loaded.
    [BepInPlugin(Guid, "Autosail", "0.2.0")]
    [BepInDependency("branchofyore.sailingprogression", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Used both as the plugin id and as the Harmony instance id, so the patches applied in
        /// Awake are grouped under this id.
        /// </summary>
        public const string Guid = "telronex.autosail";

        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<bool> RequireFavor;
        internal static ConfigEntry<bool> InvertRudder;
        internal static ConfigEntry<bool> DebugLog;
        internal static ConfigEntry<bool> CloseMap;
        internal static ConfigEntry<bool> ShowStatus;
        internal static ConfigEntry<float> CellSize;
        internal static ConfigEntry<float> MinDepth;
        internal static ConfigEntry<float> ShoreMargin;
        internal static ConfigEntry<float> ArrivalRadius;
        internal static ConfigEntry<float> PinSnapRadius;
        internal static ConfigEntry<float> SteerRange;
        internal static ConfigEntry<float> Damping;
        internal static ConfigEntry<float> AvoidDistance;
        internal static ConfigEntry<float> ShoreCost;

        /// <summary>
        /// Set in Awake. These are static so that the static patch class and other static code can
        /// reach the plugin and its logger.
        /// </summary>
        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Built lazily in OnGUI, because Unity's GUI.skin can only be read inside OnGUI.
        /// </summary>
        private GUIStyle statusStyle;

        private void Awake()
        {
            // Settings must exist before Harmony applies the patch class, which runs on every Update.
            Instance = this;
            Log = Logger;
            // Each Bind returns the value stored in the config file, or the given default if there
            // is none. Where an AcceptableValueRange is given, stored values are limited to that
            // range.
            ToggleKey = Config.Bind("Controls", "AutopilotKey",
                new KeyboardShortcut(KeyCode.H),
                "Map open: hover a pin or any spot and press to sail there (press again with the map open to change destination). Map closed: press to switch autopilot off. You must be at the helm.");
            CloseMap = Config.Bind("Controls", "CloseMapAfterStart", true,
                "Close the map after choosing a destination so you can watch the ship.");
            ShowStatus = Config.Bind("Controls", "ShowStatus", true,
                "Show distance to go and estimated arrival time on screen while the autopilot is on.");
            ShoreCost = Config.Bind("Route", "ShoreCost", 2.5f,
                new ConfigDescription("How strongly routes avoid coastlines. 0 hugs the shore, higher keeps to open water. Raise it for jagged coasts.",
                    new AcceptableValueRange<float>(0f, 10f)));
            RequireFavor = Config.Bind("Safety", "RequireNjordsFavor", true,
                "Only start while wearing Njord's Belt or Charm (steady tailwind in the direction the ship faces). Without it the wind decides the speed and the autopilot cannot tack.");
            CellSize = Config.Bind("Route", "CellSize", 64f,
                new ConfigDescription("Route grid cell size in metres. Smaller finds narrower channels but plans slower.",
                    new AcceptableValueRange<float>(32f, 192f)));
            MinDepth = Config.Bind("Route", "MinDepth", 3f,
                new ConfigDescription("Metres of water required under the route.", new AcceptableValueRange<float>(1f, 12f)));
            ShoreMargin = Config.Bind("Route", "ShoreMargin", 25f,
                new ConfigDescription("Sideways clearance (m) kept when shortening the route.", new AcceptableValueRange<float>(0f, 120f)));
            ArrivalRadius = Config.Bind("Route", "ArrivalRadius", 45f,
                new ConfigDescription("Stop when this close (m) to the end of the route.", new AcceptableValueRange<float>(15f, 200f)));
            PinSnapRadius = Config.Bind("Route", "PinSnapRadius", 300f,
                new ConfigDescription("A pin this close (m) to the map cursor is used instead of the cursor spot.",
                    new AcceptableValueRange<float>(0f, 1500f)));
            SteerRange = Config.Bind("Steering", "SteerRange", 35f,
                new ConfigDescription("Heading error (degrees) that asks for full rudder.", new AcceptableValueRange<float>(10f, 90f)));
            Damping = Config.Bind("Steering", "Damping", 0.02f,
                new ConfigDescription("Counter-steer per degree/second of turn rate. Raise it if the ship swings past its heading.",
                    new AcceptableValueRange<float>(0f, 0.1f)));
            AvoidDistance = Config.Bind("Steering", "AvoidDistance", 80f,
                new ConfigDescription("How far ahead (m) it looks for rocks, ships and shores.", new AcceptableValueRange<float>(30f, 200f)));
            InvertRudder = Config.Bind("Steering", "InvertRudder", false,
                "Test option: flip the rudder direction if the ship turns away from its target.");
            DebugLog = Config.Bind("Debug", "Log", false,
                "Log route and steering details to LogOutput.log.");
            // A failed patch is caught so the plugin still loads and Update keeps calling
            // Pilot.Tick. Only the steering hook is lost.
            try
            {
                new Harmony(Guid).PatchAll(typeof(ShipPatch));
                Logger.LogInfo("Loaded. Steering hook installed. Autopilot key: " + ToggleKey.Value);
            }
            catch (Exception e)
            {
                Logger.LogError("Steering hook failed, autopilot cannot steer: " + e.Message);
            }
        }

        private void OnGUI()
        {
            if (!ShowStatus.Value)
            {
                return;
            }
            string text = Pilot.StatusText();
            // A null from StatusText means there is nothing to show this frame.
            if (text == null)
            {
                return;
            }
            if (statusStyle == null)
            {
                statusStyle = new GUIStyle(GUI.skin.label);
                statusStyle.fontSize = 18;
            }
            Vector2 size = statusStyle.CalcSize(new GUIContent(text));
            // Centres the label horizontally, 118 px below the top of the screen, with 8 px of
            // extra width and 4 px of extra height. For example, a 200 px wide text on a 1920 px
            // screen gets x = 960 - 100 = 860.
            Rect r = new Rect(Screen.width / 2f - size.x / 2f, 118f, size.x + 8f, size.y + 4f);
            Color prev = GUI.color;
            // Draws a near-black copy offset by 1.5 px first, as a drop shadow, then the
            // warm-coloured text on top.
            GUI.color = new Color(0f, 0f, 0f, 0.9f);
            GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), text, statusStyle);
            GUI.color = new Color(1f, 0.93f, 0.65f, 1f);
            GUI.Label(r, text, statusStyle);
            // Restores the previous colour so later OnGUI drawing is not tinted.
            GUI.color = prev;
        }

        private void Update()
        {
            // Catching here stops an exception in Tick from being thrown again on every frame.
            // After logging, the pilot is handed to Stop with a short message.
            try
            {
                Pilot.Tick();
            }
            catch (Exception e)
            {
                Log.LogError("Autosail error: " + e);
                Pilot.Stop("Autosail error, see log");
            }
        }
    }

    /// <summary>
    /// Drives the rudder while the autopilot is on.
    /// </summary>
    [HarmonyPatch(typeof(Ship), "ApplyControlls")]
    internal static class ShipPatch
    {
        /// <summary>
        /// __0 is the first argument of ApplyControlls, taken by ref so that Steer can rewrite it
        /// before the original method uses it. The prefix returns void, so the original method
        /// always runs afterwards.
        /// </summary>
        private static void Prefix(Ship __instance, ref Vector3 __0)
        {
            // Ships other than the one Pilot is tracking keep their normal controls.
            if (!Pilot.Active || __instance != Pilot.CurrentShip)
            {
                return;
            }
            try
            {
                Pilot.Steer(__instance, ref __0);
            }
            catch (Exception e)
            {
                // Mirrors the handling in Plugin.Update, so an exception during steering also ends
                // the autopilot instead of repeating on every control update.
                Plugin.Log.LogError("Autosail steer error: " + e);
                Pilot.Stop("Autosail error, see log");
            }
        }
    }
}
