// Example host: does the game's part for the Autosail plug-in on the stand-ins in stubs/. It lays a world,
// loads the plug-in as BepInEx does, and turns player actions read from standard input, one a line,
// into the game's input, playing frames at 50 a second.
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using IxmeTec;
using UnityEngine;

public static class Host
{
    private const string Usage = "actions: island X Z R | rock X Z R | helm | leave | equip NAME | unequip | map | close | cursor X Z | pin X Z | key | steer | open chat|console|textinput|menu|pinname | shut ... | wait S";

    public static Ship Ship;
    private static readonly List<GameObject> made = new List<GameObject>();

    public static void Main()
    {
        World();
        Load();
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            Do(line);
        }
    }

    // Water level 30, open sea, the map, chat, a ship at the origin heading north and the local player.
    public static void World()
    {
        made.ForEach(Object.Destroy);
        made.Clear();
        ZoneSystem.instance = new ZoneSystem { m_waterLevel = 30f };
        WorldGenerator.instance = new WorldGenerator();
        Minimap.instance = new Minimap();
        Chat.instance = new Chat();
        Console.m_visible = TextInput.m_visible = Menu.m_visible = false;
        GameObject ship = new GameObject("Ship");
        made.Add(ship);
        Ship = ship.AddComponent<Ship>();
        Player.m_localPlayer = new Player();
    }

    // As BepInEx does: the plug-in is a component on a game object of its own; its settings come from BepInEx/config.
    public static void Load() => new GameObject("BepInEx").AddComponent<Plugin>();

    public static void Do(string line)
    {
        string[] w = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0)
        {
            return;
        }
        Player player = Player.m_localPlayer;
        float a = w.Length > 1 ? Num(w[1]) : 0f;
        float b = w.Length > 2 ? Num(w[2]) : 0f;
        float c = w.Length > 3 ? Num(w[3]) : 0f;
        switch (w[0])
        {
            case "island":
                WorldGenerator.instance.AddIsland(a, b, c);
                break;
            case "rock":
                GameObject rock = new GameObject("Rock");
                made.Add(rock);
                rock.transform.position = new Vector3(a, 0f, b);
                rock.AddComponent<SphereCollider>().radius = c;
                break;
            case "helm":
                player.m_controlledShip = Ship;
                break;
            case "leave":
                player.m_controlledShip = null;
                break;
            case "equip":
                player.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_equipped = true, m_dropPrefab = new GameObject(w[1]) });
                break;
            case "unequip":
                player.GetInventory().GetAllItems().ForEach(i => i.m_equipped = false);
                break;
            case "map":
            case "close":
                Minimap.instance.SetMapMode(w[0] == "map" ? Minimap.MapMode.Large : Minimap.MapMode.Small);
                break;
            case "cursor":
                Input.mousePosition = Minimap.instance.WorldToScreenPoint(new Vector3(a, 0f, b));
                break;
            case "pin":
                Minimap.instance.AddPin(new Vector3(a, 0f, b));
                break;
            case "key":
                Input.PressKey(Plugin.ToggleKey.Value.MainKey);
                Frames(1);
                break;
            case "steer":
                player.m_moveDir = new Vector3(1f, 0f, 0f);
                Frames(25);
                player.m_moveDir = Vector3.zero;
                break;
            case "open":
            case "shut":
                bool on = w[0] == "open";
                switch (w.Length > 1 ? w[1] : "")
                {
                    case "chat":
                        Chat.instance.m_focus = on;
                        break;
                    case "console":
                        Console.m_visible = on;
                        break;
                    case "textinput":
                        TextInput.m_visible = on;
                        break;
                    case "menu":
                        Menu.m_visible = on;
                        break;
                    case "pinname":
                        Minimap.instance.m_nameInput = on;
                        break;
                    default:
                        System.Console.WriteLine(Usage);
                        break;
                }
                break;
            case "wait":
                Frames(Mathf.RoundToInt(a * 50f));
                Vector3 p = Ship.transform.position;
                Vector3 f = Ship.transform.forward;
                System.Console.WriteLine("status: " + (GUI.labels.Count > 0 ? GUI.labels[GUI.labels.Count - 1] : "(none)"));
                System.Console.WriteLine("ship: x " + Mathf.RoundToInt(p.x) + " z " + Mathf.RoundToInt(p.z)
                    + " heading " + (Mathf.RoundToInt(System.MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg) + 360) % 360
                    + " lever " + Ship.GetSpeedSetting());
                break;
            default:
                System.Console.WriteLine(Usage);
                break;
        }
    }

    // Plays frames, printing each message the player gets once (the Center one of its HUD places).
    // Each frame takes at least a millisecond, so work on other threads, such as route planning,
    // spans a number of frames as it would in the game, at up to 50 times its speed.
    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            PlayerLoop.Step();
            Thread.Sleep(1);
            foreach (KeyValuePair<MessageHud.MessageType, string> m in Player.m_localPlayer.m_messages)
            {
                if (m.Key == MessageHud.MessageType.Center)
                {
                    System.Console.WriteLine("message: " + m.Value);
                }
            }
            Player.m_localPlayer.m_messages.Clear();
        }
    }

    private static float Num(string s)
    {
        float v;
        return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) ? v : 0f;
    }
}
