/*
 * Steers the ship the local player controls toward a point picked on the map. Tick handles the
 * toggle key and watches for a finished route: Begin copies terrain access and settings into a
 * PlanConfig and queues Planner.Plan on the thread pool, and the worker publishes a PlanResult
 * under PlanLock, which Tick then adopts into path. Steer rewrites the caller's move input on each
 * call: it advances through the waypoints, probes for obstacles with sphere casts, sets a rudder
 * value and pulses the speed lever one step at a time. Watchdogs for being stuck, drifting and
 * holding a bad heading either back off and replan through Begin or end the trip through Stop,
 * which clears the route state.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace IxmeTec
{
    // Autopilot for the ship at the helm: plans a water route to a map point and steers along it.
    internal static class Pilot
    {
        /// <summary>
        /// True from Begin until Stop; while it is set, Tick checks the helm and the favor on every
        /// call, and StatusText reports progress.
        /// </summary>
        public static bool Active;
        /// <summary>
        /// The ship the route belongs to; Tick ends the trip as soon as the player controls any
        /// other ship or none.
        /// </summary>
        public static Ship CurrentShip;

        /// <summary>
        /// Waypoints from the planner in world x/z with y set to zero. It is null while planning or
        /// stopped, and then Steer only zeroes the input.
        /// </summary>
        private static List<Vector3> path;
        /// <summary>
        /// Waypoint currently steered toward; it only moves forward and is reset to 0 for each new
        /// route.
        /// </summary>
        private static int index;
        /// <summary>
        /// The spot the user picked. endPoint is where the route actually ends, which can fall
        /// short of this spot when it lies on land.
        /// </summary>
        private static Vector3 destination;
        private static Vector3 endPoint;
        /// <summary>
        /// Kept after Stop so that pressing the key with the map closed restarts the last trip.
        /// </summary>
        private static Vector3? lastDestination;

        /// <summary>
        /// Written by the pool thread and read by Tick on the main thread; volatile makes the write
        /// visible to the main thread without taking the lock on every read.
        /// </summary>
        private static volatile PlanResult planResult;
        private static int planId;          // counts Begin calls; only the latest worker's result is taken
        /// <summary>
        /// Guards planId and planResult together, so a worker can compare its id and publish in one
        /// step, and Begin can invalidate older workers in one step.
        /// </summary>
        private static readonly object PlanLock = new object();
        /// <summary>
        /// Set by Begin and cleared when Tick adopts a result or when Stop runs.
        /// </summary>
        private static bool planning;
        /// <summary>
        /// Start of the current plan or route; Steer ignores manual input for the first second
        /// after it.
        /// </summary>
        private static float startedAt;
        /// <summary>
        /// Time the last speed press was released; AdjustSpeed waits 0.5 s after it before the next
        /// press.
        /// </summary>
        private static float lastSpeedStep;
        /// <summary>
        /// Time of the last obstacle probe; probes run at most every 0.25 s.
        /// </summary>
        private static float lastAvoidProbe;
        /// <summary>
        /// Next time the stuck check runs, and the position it compares against.
        /// </summary>
        private static float stuckCheckAt;
        private static Vector3 stuckPos;
        /// <summary>
        /// Smoothed offset in degrees added to the waypoint bearing; positive values rotate
        /// clockwise seen from above, which PickAvoidAngle counts as the starboard side.
        /// </summary>
        private static float avoidAngle;
        /// <summary>
        /// Flips on each AdjustSpeed call that still wants a change, so the lever input is held on
        /// one call and released on the next.
        /// </summary>
        private static bool pulse;
        /// <summary>
        /// Set for drift and recovery replans; it suppresses the "Route set" message and changes
        /// the status text.
        /// </summary>
        private static bool planIsReplan;

        /// <summary>
        /// While recovering is set, Steer backs off until recoverUntil and then replans; lastReplan
        /// spaces drift replans at least 30 s apart.
        /// </summary>
        private static bool recovering;
        private static float recoverUntil;
        private static float lastReplan;

        private static float shipSpeed;     // smoothed ship speed (m/s)
        private static float remaining;     // metres left along the route
        private static float freeLeft;      // clear distance found to port
        private static float freeRight;     // clear distance found to starboard
        /// <summary>
        /// Number of back-off attempts; the trip is given up after more than three. A fresh Begin
        /// resets it, and so does moving more than 250 m from recoverPos.
        /// </summary>
        private static int retries;
        private static Vector3 routeStart;  // where this route began, for the corridor check
        private static Vector3 recoverPos;  // where the recovery started, for resetting the retry count

        /// <summary>
        /// Ends the trip when the player, the helm or the favor is gone, adopts a finished plan,
        /// and then handles the toggle key. The key stops an active trip when the map is closed;
        /// with the map open it starts a trip, or re-targets the current one, to the hovered point.
        /// With the map closed and the autopilot off it resumes the last destination.
        /// </summary>
        public static void Tick()
        {
            Player p = Player.m_localPlayer;

            // Without a local player the trip ends with no message.
            if (p == null)
            {
                if (Active)
                {
                    Stop(null);
                }
                return;
            }

            if (Active)
            {
                if (p.GetControlledShip() != CurrentShip)
                {
                    Stop("Autopilot off: you left the helm.");
                    return;
                }
                if (Plugin.RequireFavor.Value && !FavorActive(p))
                {
                    Stop("Autopilot off: Njord's Favor is gone.");
                    return;
                }

                // The volatile field is read once, so the check and the use below see the same
                // result.
                PlanResult done = planResult;
                // A result published after Stop is left unused, because planning is false; the
                // next Begin clears it.
                if (planning && done != null)
                {
                    planning = false;
                    planResult = null;
                    if (done.Error != null)
                    {
                        Stop(done.Error);
                        return;
                    }
                    path = done.Path;
                    index = 0;
                    endPoint = done.End;
                    // Timers restart when the route is adopted, so the first stuck check runs 8 s
                    // after the route is set, not after the key press.
                    startedAt = Time.time;
                    routeStart = CurrentShip.transform.position;
                    stuckPos = routeStart;
                    stuckCheckAt = Time.time + 8f;
                    // Horizontal gap between the route's end and the picked spot. With
                    // ArrivalRadius 50, a route ending 120 m from an inland spot reports the 120
                    // m, while a 60 m gap only says "Route set."
                    float gap = Vector2.Distance(new Vector2(endPoint.x, endPoint.z), new Vector2(destination.x, destination.z));
                    if (!planIsReplan)
                    {
                        Say(gap > Plugin.ArrivalRadius.Value + 30f
                            ? "Route set: nearest water is " + Mathf.RoundToInt(gap) + " m from the spot."
                            : "Route set.");
                    }
                    if (Plugin.DebugLog.Value)
                    {
                        Plugin.Log.LogInfo("Route with " + path.Count + " waypoints.");
                    }
                }
            }

            // Everything below runs only on the call where the toggle key goes down.
            KeyboardShortcut toggle = Plugin.ToggleKey.Value;
            if (!toggle.IsDown())
            {
                return;
            }

            bool mapOpen = Minimap.IsOpen();
            Ship ship = p.GetControlledShip();
            // Checked first, so the key typed into chat, the console, a menu or a name box neither
            // starts nor stops the autopilot; only the pin name box gets an explanation.
            string blocked = BlockedReason();
            Plugin.Log.LogInfo("Autosail key pressed: map open=" + mapOpen + ", at helm=" + (ship != null) + ", favor=" + FavorActive(p) + ", blocked=" + (blocked ?? "no") + ", active=" + Active);

            if (blocked != null)
            {
                if (blocked == "pin name box")
                {
                    Say("Finish or cancel the pin name box first, then press " + Plugin.ToggleKey.Value + " again.");
                }
                return;
            }

            // With the map open the key does not stop an active trip; it starts a new plan to the
            // hovered point instead.
            if (Active && !mapOpen)
            {
                Stop("Autopilot off.");
                return;
            }

            if (ship == null)
            {
                Say("Take the helm first.");
                return;
            }
            if (Plugin.RequireFavor.Value && !FavorActive(p))
            {
                Say("Put on Njord's Belt or Charm first.");
                return;
            }

            Vector3 goal;
            if (mapOpen)
            {
                goal = MapTarget();
            }
            else if (lastDestination != null)
            {
                goal = lastDestination.Value;
            }
            else
            {
                Say("Open the map, hover where you want to go and press " + Plugin.ToggleKey.Value + ".");
                return;
            }

            // Switching the map to its small mode happens after the target is read, because
            // MapTarget uses the mouse position on the large map.
            if (mapOpen && Plugin.CloseMap.Value)
            {
                Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            }

            // Passing false resets retries, avoidAngle and the replan timer, unlike internal
            // replans.
            Begin(ship, goal, false);
        }

        // Equipped items are matched by the name of their drop prefab.
        private static readonly string[] FavorPrefabs = { "TailwindBelt", "TailwindCharm" };

        /// <summary>
        /// True when any equipped item has a drop prefab whose name is in FavorPrefabs; items
        /// without a drop prefab are skipped.
        /// </summary>
        private static bool FavorActive(Player p)
        {
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (!item.m_equipped || item.m_dropPrefab == null)
                {
                    continue;
                }
                string prefab = item.m_dropPrefab.name;
                for (int i = 0; i < FavorPrefabs.Length; i++)
                {
                    if (prefab == FavorPrefabs[i])
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The map itself is not a blocker, only text input and menus are.
        private static string BlockedReason()
        {
            // Returns a short label for the first blocker found, in this order; Tick only logs the
            // label and compares it with "pin name box".
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return "chat";
            }
            if (Console.IsVisible())
            {
                return "console";
            }
            if (TextInput.IsVisible())
            {
                return "text input";
            }
            if (global::Menu.IsVisible())
            {
                return "menu";
            }
            if (Minimap.InTextInput())
            {
                return "pin name box";
            }
            return null;
        }

        // The world point under the mouse on the map, snapped to a nearby pin.
        private static Vector3 MapTarget()
        {
            Minimap map = Minimap.instance;
            // ScreenToWorldPoint is looked up by name through Harmony's AccessTools on each call
            // and invoked with the current mouse position.
            MethodInfo screenToWorld = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint");
            Vector3 world = (Vector3)screenToWorld.Invoke(map, new object[] { Input.mousePosition });
            Vector3 target = world;

            // Only pins closer than PinSnapRadius on the x/z plane can win, and the closest one
            // replaces the hovered point. With radius 100, pins at 40 m and 70 m leave the 40 m
            // pin.
            float best = Plugin.PinSnapRadius.Value;
            System.Collections.IEnumerable pins = AccessTools.Field(typeof(Minimap), "m_pins").GetValue(map) as System.Collections.IEnumerable;
            if (pins != null)
            {
                foreach (object o in pins)
                {
                    Minimap.PinData pin = o as Minimap.PinData;
                    if (pin == null)
                    {
                        continue;
                    }
                    float dist = Vector2.Distance(new Vector2(pin.m_pos.x, pin.m_pos.z), new Vector2(world.x, world.z));
                    if (dist < best)
                    {
                        best = dist;
                        target = pin.m_pos;
                    }
                }
            }

            // Height is dropped because routing, arrival and every distance use x and z only.
            return new Vector3(target.x, 0f, target.z);
        }

        /// <summary>
        /// Starts a new plan for ship to dest and drops any plan in flight along with the current
        /// route. A true replan keeps retries, avoidAngle and lastReplan, so recoveries count
        /// toward the give-up limit and drift replans stay 30 s apart.
        /// </summary>
        private static void Begin(Ship ship, Vector3 dest, bool replan)
        {
            CurrentShip = ship;
            destination = dest;
            lastDestination = dest;
            Active = true;
            planning = true;
            // Incrementing planId under the lock makes every earlier worker fail its id check, so
            // a stale route cannot overwrite a newer request.
            lock (PlanLock)
            {
                planId++;
                planResult = null;
            }
            path = null;
            index = 0;
            startedAt = Time.time;
            lastSpeedStep = 0f;
            lastAvoidProbe = 0f;
            // Reset so that a bad heading from the previous route does not carry over into the new
            // one.
            badHeadingSince = -1f;
            planIsReplan = replan;
            recovering = false;

            if (!replan)
            {
                retries = 0;
                avoidAngle = 0f;
                lastReplan = Time.time;
            }

            WorldGenerator wg = WorldGenerator.instance;
            ZoneSystem zs = ZoneSystem.instance;
            // Without a world generator or a zone system there is nothing to sample; Stop also
            // undoes the Active and planning flags set above.
            if (wg == null || zs == null)
            {
                Stop("World is not ready.");
                return;
            }

            // Config values are read now, so the worker sees fixed numbers; Height closes over the
            // world generator and is called from the pool thread.
            PlanConfig cfg = new PlanConfig
            {
                Height = (x, z) => wg.GetHeight(x, z),
                Water = zs.m_waterLevel,
                MinDepth = Plugin.MinDepth.Value,
                Cell = Plugin.CellSize.Value,
                Margin = Plugin.ShoreMargin.Value,
                ShoreCost = Plugin.ShoreCost.Value,
                Start = ship.transform.position,
                Dest = dest
            };

            Say(replan ? "Replanning route..." : "Planning route...");

            // The search only samples terrain heights, so it runs off the main thread.
            int id = planId;
            // The worker turns any exception into an Error result, which Tick later passes to Stop
            // as its message.
            ThreadPool.QueueUserWorkItem(delegate
            {
                PlanResult result;
                try
                {
                    result = Planner.Plan(cfg);
                }
                catch (Exception e)
                {
                    result = new PlanResult { Error = "Route planning failed: " + e.Message };
                }
                lock (PlanLock)
                {
                    // Only the worker started by the latest Begin may publish; older results are
                    // discarded.
                    if (id == planId)
                    {
                        planResult = result;
                    }
                }
            });
        }

        /// <summary>
        /// Clears the route state and releases the ship. If the lever is not at Stop, the ship's
        /// own Stop is called and any exception from it is ignored. The message is shown only when
        /// the autopilot was active, so repeated calls stay silent.
        /// </summary>
        public static void Stop(string message)
        {
            bool wasActive = Active;
            Ship was = CurrentShip;
            Active = false;
            planning = false;
            planResult = null;
            path = null;
            CurrentShip = null;

            if (was != null && was.GetSpeedSetting() != Ship.Speed.Stop)
            {
                try
                {
                    was.Stop();
                }
                catch
                {
                }
            }

            if (wasActive && message != null)
            {
                Say(message);
            }
        }

        /// <summary>
        /// Always logs the text, and shows it both centred and top-left when a local player exists.
        /// </summary>
        private static void Say(string text)
        {
            Player p = Player.m_localPlayer;
            Plugin.Log.LogInfo("Autosail: " + text);
            if (p != null)
            {
                p.Message(MessageHud.MessageType.Center, text, 0, null);
                p.Message(MessageHud.MessageType.TopLeft, text, 0, null);
            }
        }

        /// <summary>
        /// Replaces the caller's move input: x drives the rudder in -1..1 and z pushes the speed
        /// lever. In order, each call updates the smoothed speed, handles recovery, advances
        /// waypoints, checks arrival and drift, picks the avoidance offset and rudder, chooses a
        /// speed, and runs the bad-heading and stuck checks.
        /// </summary>
        public static void Steer(Ship ship, ref Vector3 moveDir)
        {
            // Manual steering is treated as a takeover only after the first second
            // of a route, so a glitch right after pressing the key does not cancel it.
            if (Time.time - startedAt > 1f)
            {
                // Sideways input above 0.5 or backward input below -0.5 counts as a takeover;
                // forward input alone does not.
                if (Mathf.Abs(moveDir.x) > 0.5f || moveDir.z < -0.5f)
                {
                    Stop("Autopilot off: manual steering.");
                    return;
                }
            }

            // From here on the autopilot owns the input; while a plan is still running, the ship
            // gets no input at all.
            moveDir = Vector3.zero;

            if (path == null)
            {
                return;
            }

            Vector3 pos = ship.transform.position;
            Vector3 fwd = Flat(ship.transform.forward);

            Rigidbody rb = ship.GetComponent<Rigidbody>();
            // Exponential smoothing with factor 0.05: starting from rest at a true speed of 10
            // m/s, the estimate reads 0.5 after one call and about 0.98 after two.
            shipSpeed = Mathf.Lerp(shipSpeed, rb != null ? rb.velocity.magnitude : 0f, 0.05f);

            if (recovering)
            {
                // For 4.5 s the lever is walked to Back and the rudder is driven toward
                // recoverSide. After that a replan starts from here, and this position becomes
                // recoverPos.
                if (Time.time < recoverUntil)
                {
                    AdjustSpeed(ship, Ship.Speed.Back, ref moveDir);
                    float turn = (recoverSide - ship.GetRudderValue()) * 4f;
                    moveDir.x = Mathf.Clamp(turn, -1f, 1f);
                    return;
                }
                recovering = false;
                recoverPos = pos;
                Begin(ship, destination, true);
                return;
            }

            // Being well clear of the last recovery point means the earlier trouble is over, so
            // the retry count starts again.
            if (Dist2D(pos, recoverPos) > 250f)
            {
                retries = 0;
            }

            // Skips every waypoint already within 45 m but never passes the last one, so index
            // always names a valid entry.
            while (index < path.Count - 1 && Dist2D(pos, path[index]) < 45f)
            {
                index++;
            }

            Vector3 target = path[index];
            float gap = Dist2D(pos, path[path.Count - 1]);

            // Arrival is judged against the route's last point. The message then compares that
            // point with the picked spot; with radius 50, a 120 m gap reads "Arrived: 120 m short
            // of the spot (land)."
            if (gap < Plugin.ArrivalRadius.Value)
            {
                float land = Dist2D(endPoint, destination);
                Stop(land > Plugin.ArrivalRadius.Value + 30f
                    ? "Arrived: " + Mathf.RoundToInt(land) + " m short of the spot (land)."
                    : "Arrived.");
                return;
            }

            // Distance to the current waypoint plus every later leg; StatusText divides it by
            // shipSpeed to get the ETA.
            remaining = Dist2D(pos, path[index]);
            for (int i = index; i < path.Count - 1; i++)
            {
                remaining += Dist2D(path[i], path[i + 1]);
            }

            // Drifted far off the route, search again from here.
            Vector3 legStart = index > 0 ? path[index - 1] : routeStart;
            // A drift replan needs more than 250 m from the current leg and more than 30 s since
            // the last replan, so a ship pushed off course does not replan on every call.
            if (DistToSegment(pos, legStart, path[index]) > 250f && Time.time - lastReplan > 30f)
            {
                lastReplan = Time.time;
                Begin(ship, destination, true);
                return;
            }

            Vector3 want = Flat(target - pos);
            // With the ship on top of its target there is no bearing, so the zeroed input stands
            // for this call.
            if (want.sqrMagnitude < 0.0001f)
            {
                return;
            }
            want.Normalize();

            // Local obstacle avoidance: probe fan-wise, ship-wide dynamic casts.
            // The static A* is only a guide, the ship keeps its own reflexes.
            if (Time.time - lastAvoidProbe > 0.25f)
            {
                lastAvoidProbe = Time.time;
                // Re-probed every 0.25 s and blended 60% toward the new pick, so a jump from 0 to
                // 40 degrees shows up as 24 and then 33.6.
                avoidAngle = Mathf.Lerp(avoidAngle, PickAvoidAngle(ship, pos, want), 0.6f);
            }
            Vector3 dir = Quaternion.AngleAxis(avoidAngle, Vector3.up) * want;

            // Signed angle in degrees from the bow to the wanted heading; it is positive when the
            // heading lies clockwise from the bow seen from above.
            float err = Vector3.SignedAngle(fwd, dir, Vector3.up);
            float yaw = rb != null ? rb.angularVelocity.y * Mathf.Rad2Deg : 0f;
            // The proportional term err/SteerRange, minus Damping times the yaw rate in degrees
            // per second, clamped to full lock. With SteerRange 45 and err 30 this gives 0.67
            // before damping.
            float rudder = Mathf.Clamp(err / Plugin.SteerRange.Value - Plugin.Damping.Value * yaw, -1f, 1f);
            if (Plugin.InvertRudder.Value)
            {
                rudder = -rudder;
            }

            // Steer by the difference to the current rudder value rather than the
            // raw target, so the wheel settles on the wanted position.
            moveDir.x = Mathf.Clamp((rudder - ship.GetRudderValue()) * 4f, -1f, 1f);

            // Starts at Full and only ever goes down: a wide heading error or avoidance offset,
            // nearness to the end and little free water each cap it. Slower keeps the stricter of
            // two settings.
            Ship.Speed wanted = Ship.Speed.Full;
            if (Mathf.Abs(err) > 60f || Mathf.Abs(avoidAngle) > 30f)
            {
                wanted = Ship.Speed.Half;
            }
            if (gap < 350f)
            {
                wanted = Ship.Speed.Half;
            }
            if (gap < 150f)
            {
                wanted = Ship.Speed.Slow;
            }
            // Taken from the last probe; it is 999 before the first probe, which leaves these caps
            // off.
            if (chosenFree < 70f)
            {
                wanted = Slower(wanted, Ship.Speed.Half);
            }
            if (chosenFree < 35f)
            {
                wanted = Slower(wanted, Ship.Speed.Slow);
            }

            AdjustSpeed(ship, wanted, ref moveDir);

            // A bearing the ship never manages to turn onto (e.g. a wrong rudder sign)
            // would otherwise sail on forever.
            if (Mathf.Abs(err) > 120f)
            {
                // A value of -1 means no bad-heading period is running. The first call above 120
                // degrees starts the clock, and any call at or below 120 degrees clears it.
                if (badHeadingSince < 0f)
                {
                    badHeadingSince = Time.time;
                }
                else if (Time.time - badHeadingSince > 25f)
                {
                    Stop("Autopilot off: cannot turn toward the route. Try the InvertRudder setting.");
                    return;
                }
            }
            else
            {
                badHeadingSince = -1f;
            }

            // Every 7 s (first 8 s after a route is set) the ship must have moved at least 6 m
            // while the lever is at Slow or faster; a stopped or backing lever does not count as
            // stuck.
            if (Time.time > stuckCheckAt)
            {
                if (Dist2D(pos, stuckPos) < 6f && Rank(ship.GetSpeedSetting()) >= Rank(Ship.Speed.Slow))
                {
                    retries++;
                    if (retries > 3)
                    {
                        Stop("Autopilot off: the ship cannot get free.");
                        return;
                    }
                    recovering = true;
                    recoverUntil = Time.time + 4.5f;
                    // -1 when port showed more clear distance in the last probe, 1 otherwise;
                    // during recovery the rudder is driven toward this value.
                    recoverSide = freeLeft > freeRight ? -1f : 1f;
                    Say("Stuck, backing off...");
                    return;
                }
                stuckPos = pos;
                stuckCheckAt = Time.time + 7f;
            }

            // Logs about once every 120 frames.
            if (Plugin.DebugLog.Value && Time.frameCount % 120 == 0)
            {
                Plugin.Log.LogInfo("wp " + index + "/" + path.Count + " toEnd " + Mathf.RoundToInt(gap) + " err " + Mathf.RoundToInt(err) + " avoid " + Mathf.RoundToInt(avoidAngle) + " rudder " + ship.GetRudderValue().ToString("0.00") + " speed " + ship.GetSpeedSetting());
            }
        }

        /// <summary>
        /// Orders lever settings from Back (0) to Full (4); any setting not listed ranks as 4.
        /// </summary>
        private static int Rank(Ship.Speed v)
        {
            switch (v)
            {
                case Ship.Speed.Back: return 0;
                case Ship.Speed.Stop: return 1;
                case Ship.Speed.Slow: return 2;
                case Ship.Speed.Half: return 3;
                default: return 4;
            }
        }

        /// <summary>
        /// Returns the lower-ranked of the two: Slower(Full, Half) is Half and Slower(Slow, Half)
        /// is Slow.
        /// </summary>
        private static Ship.Speed Slower(Ship.Speed a, Ship.Speed b) => Rank(a) > Rank(b) ? b : a;

        // The speed lever only moves one step per key press. Restating the target
        // every frame makes it hop between settings, so: one press, a fixed wait
        // for the change to register, then the next.
        // First-order and deterministic, no PID on a discrete lever.
        private static void AdjustSpeed(Ship ship, Ship.Speed wanted, ref Vector3 moveDir)
        {
            // One step takes two calls: the first holds z at plus or minus 1, the second releases
            // it and starts the 0.5 s wait. A lever two steps from its target therefore needs
            // about two waits.
            Ship.Speed have = ship.GetSpeedSetting();
            if (have == wanted)
            {
                return;
            }
            // Wait half a second after each step before the next press.
            if (Time.time - lastSpeedStep < 0.5f)
            {
                return;
            }
            pulse = !pulse;
            // Pulls back when the lever ranks at or above the target and pushes forward otherwise;
            // the equal case never gets here because of the early return.
            float sign = Rank(have) >= Rank(wanted) ? -1f : 1f;
            if (pulse)
            {
                moveDir.z = sign;
            }
            else
            {
                moveDir.z = 0f;
                lastSpeedStep = Time.time;
            }
        }

        /// <summary>
        /// Distance on the x/z plane from p to segment a–b, using the projection clamped to the
        /// segment; a segment shorter than 1 m is treated as point a. For p=(5,3), a=(0,0) and
        /// b=(10,0), t is 0.5 and the result is 3.
        /// </summary>
        private static float DistToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector2 ap = new Vector2(p.x - a.x, p.z - a.z);
            Vector2 ab = new Vector2(b.x - a.x, b.z - a.z);
            float len = ab.sqrMagnitude;
            float t = len < 1f ? 0f : Mathf.Clamp01(Vector2.Dot(ap, ab) / len);
            return (ap - ab * t).magnitude;
        }

        /// <summary>
        /// Returns the HUD line for the current state, or null when idle or before a route exists.
        /// The ETA shows only above 0.8 m/s smoothed speed, because slower values would give huge
        /// or jumpy times.
        /// </summary>
        public static string StatusText()
        {
            if (!Active || CurrentShip == null)
            {
                return null;
            }
            if (planning)
            {
                return planIsReplan ? "Autosail: replanning route..." : "Autosail: planning route...";
            }
            if (recovering)
            {
                return "Autosail: backing off...";
            }
            if (path == null)
            {
                return null;
            }

            string eta = shipSpeed > 0.8f ? FormatTime(remaining / shipSpeed) : "--";
            return "Autosail  " + FormatDist(remaining) + " to go  ETA " + eta + "  (" + Plugin.ToggleKey.Value + " to stop)";
        }

        private static string FormatDist(float m)
        {
            // Metres below 1 km and one decimal in kilometres above, so 999.4 reads "999 m" and
            // 1240 reads "1.2 km".
            return m < 1000f ? Mathf.RoundToInt(m) + " m" : (m / 1000f).ToString("0.0") + " km";
        }

        private static string FormatTime(float sec)
        {
            // Clamped to 0..359999 s, which keeps the display under 100 hours; 75 s reads 1:15 and
            // 3725 s reads 1:02:05.
            int s = Mathf.Clamp(Mathf.RoundToInt(sec), 0, 359999);
            return s < 3600 ? (s / 60) + ":" + (s % 60).ToString("00") : (s / 3600) + ":" + ((s / 60) % 60).ToString("00") + ":" + (s % 60).ToString("00");
        }

        /// <summary>
        /// -1 means no bad-heading period is running.
        /// </summary>
        private static float badHeadingSince = -1f;
        private static float recoverSide = 1f;
        /// <summary>
        /// The clear distance of the heading last picked by PickAvoidAngle; Steer uses it to cap
        /// the speed.
        /// </summary>
        private static float chosenFree = 999f;

        /// <summary>
        /// -1 marks the mask as not yet built; PickAvoidAngle fills it in on first use.
        /// </summary>
        private static int ObstacleMask = -1;

        // Scans a fan of headings, straight ahead first, and takes the first one
        // that stays free over a ship-wide corridor for the whole lookahead.
        // If none is free, the heading with the most free distance wins.
        private static float PickAvoidAngle(Ship ship, Vector3 pos, Vector3 want)
        {
            if (ObstacleMask == -1)
            {
                // The layer names are resolved once and reused by every later probe.
                ObstacleMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }

            // Lookahead grows with speed: eight seconds of travel, at least AvoidDistance, clamped
            // to 30..240 m. AvoidDistance 60 at 12 m/s gives 96 m.
            float range = Mathf.Clamp(Mathf.Max(Plugin.AvoidDistance.Value, shipSpeed * 8f), 30f, 240f);
            // Offsets alternate positive and negative with growing size, so the smallest clear
            // deviation wins, and at equal size the positive (starboard) side is tried first.
            float[] fan = { 0f, 12f, -12f, 24f, -24f, 40f, -40f, 60f, -60f, 85f, -85f };
            float bestAngle = 0f;
            float bestFree = -1f;

            // Both sides are rebuilt from scratch on each probe, as the largest clear distance
            // seen at any positive or negative offset.
            freeLeft = 0f;
            freeRight = 0f;
            chosenFree = range;
            bool picked = false;
            float pickedAngle = 0f;

            for (int i = 0; i < fan.Length; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(fan[i], Vector3.up) * want;
                // Cast from 1.5 m above the ship's position.
                float free = FreeDistance(ship, pos + Vector3.up * 1.5f, dir, range);

                if (fan[i] > 0f)
                {
                    freeRight = Mathf.Max(freeRight, free);
                }
                else if (fan[i] < 0f)
                {
                    freeLeft = Mathf.Max(freeLeft, free);
                }

                // A heading counts as clear only when nothing is hit within the whole range; later
                // clear headings in the fan are ignored.
                if (!picked && free >= range)
                {
                    picked = true;
                    pickedAngle = fan[i];
                    chosenFree = free;
                }
                if (free > bestFree)
                {
                    bestFree = free;
                    bestAngle = fan[i];
                }
            }

            if (picked)
            {
                return pickedAngle;
            }
            // When no heading is fully clear, the one with the longest free run wins; ties keep
            // the earlier entry in the fan.
            chosenFree = bestFree;
            return bestAngle;
        }

        // Distance along the direction until something the ship cannot pass
        // through. The ship's own colliders are ignored.
        private static float FreeDistance(Ship ship, Vector3 origin, Vector3 dir, float range)
        {
            // A 3.5 m sphere stands in for the hull width, and trigger colliders are ignored. The
            // nearest hit that does not belong to this ship bounds the result, and range is
            // returned when there is none.
            const float Corridor = 3.5f;
            RaycastHit[] hits = Physics.SphereCastAll(origin, Corridor, dir, range, ObstacleMask, QueryTriggerInteraction.Ignore);
            float free = range;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null)
                {
                    continue;
                }
                // Hits on any collider with this ship in its parent chain are skipped, since the
                // cast starts on board.
                if (c.GetComponentInParent<Ship>() == ship)
                {
                    continue;
                }
                if (hits[i].distance < free)
                {
                    free = hits[i].distance;
                }
            }
            return free;
        }

        /// <summary>
        /// Drops the vertical part, so angles and distances are taken on the water plane.
        /// </summary>
        private static Vector3 Flat(Vector3 v)
        {
            v.y = 0f;
            return v;
        }

        private static float Dist2D(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Values Begin hands to the worker: Height samples terrain at x,z, Water is the sea level,
        /// MinDepth, Cell, Margin and ShoreCost tune the search, and Start and Dest are the
        /// endpoints.
        /// </summary>
        public class PlanConfig
        {
            public Func<float, float, float> Height;
            public float Water;
            public float MinDepth;
            public float Cell;
            public float Margin;
            public float ShoreCost;
            public Vector3 Start;
            public Vector3 Dest;
        }

        /// <summary>
        /// A* over a square grid of Cell-sized cells keyed by integer indices. Navigability and
        /// shore penalty are computed on demand and cached in Ctx for one plan.
        /// </summary>
        private static class Planner
        {
            /// <summary>
            /// Points farther than this from the origin are never deep, which keeps the search
            /// inside the world disk.
            /// </summary>
            const float WorldLimit = 10400f;
            /// <summary>
            /// Caps the number of closed cells; when the cap is reached, the route ends at the
            /// closed cell nearest Dest found so far.
            /// </summary>
            const int MaxExpansions = 500000;

            /// <summary>
            /// Packs two indices into one long, each offset by 32768, with iz in the low 16 bits;
            /// iz must stay within -32768..32767 to unpack correctly. (1,-2) packs as (32769
            /// &lt;&lt; 16) | 32766.
            /// </summary>
            static long Key(int ix, int iz)
            {
                return (((long)(ix + 32768)) << 16) | (long)(iz + 32768);
            }
            static int KX(long k)
            {
                return (int)(k >> 16) - 32768;
            }
            static int KZ(long k)
            {
                return (int)(k & 0xFFFF) - 32768;
            }

            /// <summary>
            /// Centre of a cell in world x/z; with Cell 50, index -1 is centred at -25.
            /// </summary>
            static Vector3 Center(Ctx c, int ix, int iz)
            {
                return new Vector3((ix + 0.5f) * c.C.Cell, 0f, (iz + 0.5f) * c.C.Cell);
            }

            /// <summary>
            /// Floor rather than truncation, so negative coordinates map correctly: -10 with Cell
            /// 50 gives -1, not 0.
            /// </summary>
            static int Idx(Ctx c, float v)
            {
                return (int)Mathf.Floor(v / c.C.Cell);
            }

            // A point is deep when it lies inside the world and its terrain is at
            // least MinDepth below the water level.
            static bool Deep(Ctx c, float wx, float wz)
            {
                if (wx * wx + wz * wz > WorldLimit*WorldLimit)
                {
                    return false;
                }
                // With water level 30 and MinDepth 2, terrain must lie below 28.
                return c.C.Height(wx, wz) < c.C.Water - c.C.MinDepth;
            }

            // Cross radius for navigability (a ship body, not a point).
            private static bool Nav(Ctx c, int ix, int iz)
            {
                // Cached per cell in c.Nav. A cell is navigable when its centre and four points at
                // distance body along the axes are all deep, where body is at least 20 m or 40% of
                // Cell.
                long key = Key(ix, iz);
                bool r;
                if (c.Nav.TryGetValue(key, out r))
                {
                    return r;
                }

                Vector3 ce = Center(c, ix, iz);
                float body = Mathf.Max(20f, c.C.Cell * 0.4f);
                bool ok = Deep(c, ce.x, ce.z)
                    && Deep(c, ce.x + body, ce.z)
                    && Deep(c, ce.x - body, ce.z)
                    && Deep(c, ce.x, ce.z + body)
                    && Deep(c, ce.x, ce.z - body);
                c.Nav[key] = ok;
                return ok;
            }

            // Penalty for routing along a coast, 0..ShoreCost from eight samples on a ring.
            static float Penalty(Ctx c, int ix, int iz)
            {
                // A ShoreCost of zero or less turns the penalty off and skips all sampling.
                if (c.C.ShoreCost <= 0f)
                {
                    return 0f;
                }
                long key = Key(ix, iz);
                float got;
                if (c.Pen.TryGetValue(key, out got))
                {
                    return got;
                }

                Vector3 ce = Center(c, ix, iz);
                // The ring radius is at least 100 m or 1.5 cells; the diagonals use r times
                // 0.7071, so all eight samples lie on the same circle.
                float r = Mathf.Max(c.C.Cell * 1.5f, 100f);
                float d = r * 0.7071f;
                float blocked = 0f;
                if (!Deep(c, ce.x + r, ce.z)) blocked += 1f;
                if (!Deep(c, ce.x - r, ce.z)) blocked += 1f;
                if (!Deep(c, ce.x, ce.z + r)) blocked += 1f;
                if (!Deep(c, ce.x, ce.z - r)) blocked += 1f;
                if (!Deep(c, ce.x + d, ce.z + d)) blocked += 1f;
                if (!Deep(c, ce.x - d, ce.z + d)) blocked += 1f;
                if (!Deep(c, ce.x + d, ce.z - d)) blocked += 1f;
                if (!Deep(c, ce.x - d, ce.z - d)) blocked += 1f;
                // ShoreCost 4 with three dry samples gives 1.5, so stepping into that cell costs
                // 2.5 times its plain step.
                got = c.C.ShoreCost * blocked / 8f;
                c.Pen[key] = got;
                return got;
            }

            static bool LineClear(Ctx c, Vector3 a, Vector3 b)
            {
                // Walks from a toward b in steps of at least 24 m or half a cell, testing the
                // centre line and, when Margin exceeds 1, points Margin metres to each side. b
                // itself is tested at the end because the stepping can stop short of it.
                Vector3 d = b - a;
                d.y = 0f;
                float len = d.magnitude;
                if (len < 1f)
                {
                    return true;
                }
                Vector3 dir = d / len;
                // Horizontal perpendicular to the direction of travel, used for the side checks.
                Vector3 side = new Vector3(dir.z, 0f, -dir.x);
                float step = Mathf.Max(24f, c.C.Cell * 0.5f);

                for (float t = 0f; t <= len; t += step)
                {
                    Vector3 p = a + dir * t;
                    if (!Deep(c, p.x, p.z))
                    {
                        return false;
                    }
                    if (c.C.Margin > 1f)
                    {
                        if (!Deep(c, p.x + side.x * c.C.Margin, p.z + side.z * c.C.Margin))
                        {
                            return false;
                        }
                        if (!Deep(c, p.x - side.x * c.C.Margin, p.z - side.z * c.C.Margin))
                        {
                            return false;
                        }
                    }
                }
                return Deep(c, b.x, b.z);
            }

            // Nearest navigable cell to a point, expanding rings up to the limit.
            static bool Nearest(Ctx c, Vector3 p, int maxRings, out int bx, out int bz)
            {
                // Searches square rings of cells around the cell holding p, moving outward, and
                // keeps the navigable cell whose centre lies closest to p.
                int ix = Idx(c, p.x);
                int iz = Idx(c, p.z);
                bx = ix;
                bz = iz;
                float best = float.MaxValue;
                bool found = false;

                for (int ring = 0; ring <= maxRings; ring++)
                {
                    if (found)
                    {
                        // Every further ring is at least this far away, stop there.
                        if ((ring - 1) * c.C.Cell > best)
                        {
                            break;
                        }
                    }
                    for (int dx = -ring; dx <= ring; dx++)
                    {
                        for (int dz = -ring; dz <= ring; dz++)
                        {
                            // Only cells on the border of this ring are tested; the inner ones
                            // were covered by earlier rings.
                            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring)
                            {
                                continue;
                            }
                            if (!Nav(c, ix + dx, iz + dz))
                            {
                                continue;
                            }
                            Vector3 p2 = Center(c, ix + dx, iz + dz);
                            float d = Mathf.Sqrt((p2.x - p.x) * (p2.x - p.x) + (p2.z - p.z) * (p2.z - p.z));
                            if (d < best)
                            {
                                best = d;
                                bx = ix + dx;
                                bz = iz + dz;
                                found = true;
                            }
                        }
                    }
                }
                // False when no navigable cell lies within maxRings; bx and bz then still hold p's
                // own cell.
                return found;
            }

            /// <summary>
            /// Picks the start cell within 10 rings of the ship and the goal cell within 70 rings
            /// of Dest, falling back to Dest's own cell. It then runs A*, rebuilds the path from
            /// the cell it reached or from the closest one, and shortens it with straight, clear
            /// lines.
            /// </summary>
            public static PlanResult Plan(PlanConfig cfg)
            {
                Ctx c = new Ctx { C = cfg };

                int sx, sz;
                // A ship with no navigable cell within 10 rings cannot start, so the plan ends
                // with an error.
                if (!Nearest(c, cfg.Start, 10, out sx, out sz))
                {
                    return new PlanResult { Error = "No deep water near the ship." };
                }
                int gx, gz;
                // When no water lies near Dest, the goal cell may be dry and unreachable; the
                // search then runs until the queue empties or the cap is hit, and ends at the
                // nearest closed cell.
                bool waterNearGoal = Nearest(c, cfg.Dest, 70, out gx, out gz);
                if (!waterNearGoal)
                {
                    gx = Idx(c, cfg.Dest.x);
                    gz = Idx(c, cfg.Dest.z);
                }

                long start = Key(sx, sz);
                long goal = Key(gx, gz);

                Dictionary<long, float> dist = new Dictionary<long, float>();
                Dictionary<long, long> came = new Dictionary<long, long>();
                HashSet<long> done = new HashSet<long>();
                Heap queue = new Heap();

                dist[start] = 0f;
                queue.Push(start, Heur(sx, sz, gx, gz, cfg.Cell));

                long best = start;
                float bestH = float.MaxValue;
                bool reached = false;
                int steps = 0;

                while (queue.Count > 0 && steps < MaxExpansions)
                {
                    long cur = queue.Pop();
                    // A cell can be queued several times with falling costs; only its first pop is
                    // expanded, and later copies are skipped without counting as a step.
                    if (!done.Add(cur))
                    {
                        continue;
                    }
                    steps++;

                    int cx = KX(cur);
                    int cz = KZ(cur);
                    Vector3 cp = Center(c, cx, cz);
                    // Tracks the closed cell nearest Dest by squared distance, which becomes the
                    // end when the goal is never reached.
                    float h = (cp.x - cfg.Dest.x) * (cp.x - cfg.Dest.x) + (cp.z - cfg.Dest.z) * (cp.z - cfg.Dest.z);
                    if (h < bestH)
                    {
                        bestH = h;
                        best = cur;
                    }

                    if (cur == goal)
                    {
                        reached = true;
                        best = cur;
                        break;
                    }

                    // All eight neighbours are considered, straight and diagonal.
                    for (int di = -1; di <= 1; di++)
                    {
                        for (int dj = -1; dj <= 1; dj++)
                        {
                            if (di == 0 && dj == 0)
                            {
                                continue;
                            }
                            int nx = cx + di;
                            int nz = cz + dj;
                            if (!Nav(c, nx, nz))
                            {
                                continue;
                            }
                            if (di != 0 && dj != 0)
                            {
                                // No corner cutting across a wall.
                                if (!Nav(c, cx + di, cz) || !Nav(c, cx, cz + dj))
                                {
                                    continue;
                                }
                            }

                            long key = Key(nx, nz);
                            if (done.Contains(key))
                            {
                                continue;
                            }

                            // Edge cost in cells: 1 straight or 1.4142 diagonal, scaled by 1 plus
                            // the entered cell's shore penalty. A diagonal into a cell with
                            // penalty 0.5 adds about 2.12.
                            float step = (di == 0 || dj == 0) ? 1f : 1.4142f;
                            float cost = dist[cur] + step * (1f + Penalty(c, nx, nz));

                            float old;
                            if (dist.TryGetValue(key, out old) && old <= cost)
                            {
                                continue;
                            }
                            dist[key] = cost;
                            came[key] = cur;
                            queue.Push(key, cost + Heur(nx, nz, gx, gz, 1f));
                        }
                    }
                }

                // Rebuild, then pull the waypoints together wherever a straight line
                // between them is still clear of the shore.
                List<Vector3> raw = new List<Vector3>();
                // Follows came links from the end cell back to start; the walk also stops at a
                // cell with no recorded predecessor.
                long t = best;
                while (true)
                {
                    raw.Add(Center(c, KX(t), KZ(t)));
                    if (t == start)
                    {
                        break;
                    }
                    long prev;
                    if (!came.TryGetValue(t, out prev))
                    {
                        break;
                    }
                    t = prev;
                }
                raw.Reverse();

                if (raw.Count == 0)
                {
                    return new PlanResult { Error = "No water route found." };
                }

                List<Vector3> pts = new List<Vector3>();
                // The start cell's centre is replaced by the ship's exact position. The picked
                // spot is appended only when the goal cell was reached and the spot itself is
                // deep.
                pts.Add(new Vector3(cfg.Start.x, 0f, cfg.Start.z));
                for (int i = 1; i < raw.Count; i++)
                {
                    pts.Add(raw[i]);
                }
                if (reached && Deep(c, cfg.Dest.x, cfg.Dest.z))
                {
                    pts.Add(new Vector3(cfg.Dest.x, 0f, cfg.Dest.z));
                }

                // Greedy shortcutting: from each kept point, look at most 24 points ahead and step
                // back until the straight line is clear, always accepting the very next point. The
                // starting point is not added, so Steer uses routeStart as the first leg's origin.
                List<Vector3> smooth = new List<Vector3>();
                int a = 0;
                while (a < pts.Count - 1)
                {
                    int b = Math.Min(pts.Count - 1, a + 24);
                    while (b > a + 1 && !LineClear(c, pts[a], pts[b]))
                    {
                        b--;
                    }
                    smooth.Add(pts[b]);
                    a = b;
                }
                // A single-point list yields no segments, so that point alone becomes the route.
                if (smooth.Count == 0)
                {
                    smooth.Add(pts[pts.Count - 1]);
                }

                // End is the last smoothed point, which Tick and Steer compare with the picked
                // spot to report land gaps.
                return new PlanResult { Path = smooth, End = smooth[smooth.Count - 1] };
            }

            /// <summary>
            /// Octile distance, max plus 0.4142 times min, times scale; 3 cells by 1 gives 3.41
            /// times scale.
            /// </summary>
            static float Heur(int ax, int az, int bx, int bz, float scale)
            {
                float dx = Math.Abs(ax - bx);
                float dz = Math.Abs(az - bz);
                return (Math.Max(dx, dz) + 0.4142f * Math.Min(dx, dz)) * scale;
            }

            /// <summary>
            /// Created anew in each Plan call, so its caches belong to a single search.
            /// </summary>
            class Ctx
            {
                public PlanConfig C;
                public Dictionary<long, bool> Nav = new Dictionary<long, bool>();
                public Dictionary<long, float> Pen = new Dictionary<long, float>();
            }

            /// <summary>
            /// Binary min-heap stored as parallel key and priority lists, with the smallest
            /// priority at index 0; Plan checks Count before each Pop.
            /// </summary>
            class Heap
            {
                readonly List<long> keys = new List<long>();
                readonly List<float> pri = new List<float>();

                public int Count
                {
                    get { return keys.Count; }
                }

                /// <summary>
                /// Appends the entry and swaps it upward while its parent has a larger priority;
                /// equal priorities stop the climb.
                /// </summary>
                public void Push(long k, float p)
                {
                    keys.Add(k);
                    pri.Add(p);
                    int i = keys.Count - 1;
                    while (i > 0)
                    {
                        int parent = (i - 1) / 2;
                        if (pri[parent] <= pri[i])
                        {
                            break;
                        }
                        Swap(i, parent);
                        i = parent;
                    }
                }

                /// <summary>
                /// Moves the last entry to the root and swaps it down with the smaller child until
                /// neither child is smaller; the old root is returned.
                /// </summary>
                public long Pop()
                {
                    long top = keys[0];
                    int last = keys.Count - 1;
                    keys[0] = keys[last];
                    pri[0] = pri[last];
                    keys.RemoveAt(last);
                    pri.RemoveAt(last);

                    int i = 0;
                    while (true)
                    {
                        int left = 2 * i + 1;
                        int right = left + 1;
                        int min = i;
                        if (left < keys.Count && pri[left] < pri[min])
                        {
                            min = left;
                        }
                        if (right < keys.Count && pri[right] < pri[min])
                        {
                            min = right;
                        }
                        if (min == i)
                        {
                            break;
                        }
                        Swap(i, min);
                        i = min;
                    }
                    return top;
                }

                void Swap(int a, int b)
                {
                    long k = keys[a];
                    keys[a] = keys[b];
                    keys[b] = k;
                    float p = pri[a];
                    pri[a] = pri[b];
                    pri[b] = p;
                }
            }
        }

        /// <summary>
        /// Either Error is set, or Path holds at least one waypoint and End equals its last entry.
        /// </summary>
        private class PlanResult
        {
            public List<Vector3> Path;
            public string Error;
            public Vector3 End;
        }
    }
}
