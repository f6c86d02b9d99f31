// Stand-in for Valheim, the game that hosts the mod (its own assembly, global namespace), so the mod runs here:
// the player, map, HUD switches, a world of sea and round islands, and a ship that sails on it.
// Only the members that Autosail, the example host and the tests call.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public static Player m_localPlayer;

    public Ship m_controlledShip;   // the ship whose helm this player holds
    public Vector3 m_moveDir;       // the player's move input, handed to the ship at the helm
    public readonly List<KeyValuePair<MessageHud.MessageType, string>> m_messages = new List<KeyValuePair<MessageHud.MessageType, string>>();
    private readonly Inventory inventory = new Inventory();

    public Ship GetControlledShip() => m_controlledShip;
    public Inventory GetInventory() => inventory;

    // Shows the text in the HUD place of that type; here they are kept for the host to print.
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon) =>
        m_messages.Add(new KeyValuePair<MessageHud.MessageType, string>(type, msg));
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => items;
}

public class ItemDrop
{
    public class ItemData
    {
        public bool m_equipped;
        public GameObject m_dropPrefab;
    }
}

public class MessageHud
{
    public enum MessageType
    {
        TopLeft,
        Center
    }
}

public class Minimap
{
    public enum MapMode
    {
        None,
        Small,
        Large
    }

    public class PinData
    {
        public Vector3 m_pos;
    }

    private const float MetresPerPixel = 12f;

    public static Minimap instance;
    public bool m_nameInput;        // a pin name box is open
    private MapMode mode = MapMode.Small;
    private readonly List<PinData> m_pins = new List<PinData>();

    public static bool IsOpen() => instance != null && instance.mode == MapMode.Large;
    public static bool InTextInput() => instance != null && instance.m_nameInput;

    public void SetMapMode(MapMode mode) => this.mode = mode;
    public void AddPin(Vector3 pos) => m_pins.Add(new PinData { m_pos = pos });

    // The large map shows the world centred on the screen, linearly.
    private Vector3 ScreenToWorldPoint(Vector3 screen) =>
        new Vector3((screen.x - Screen.width / 2f) * MetresPerPixel, 0f, (screen.y - Screen.height / 2f) * MetresPerPixel);

    public Vector3 WorldToScreenPoint(Vector3 world) =>
        new Vector3(world.x / MetresPerPixel + Screen.width / 2f, world.z / MetresPerPixel + Screen.height / 2f, 0f);
}

public class Chat
{
    public static Chat instance;
    public bool m_focus;

    public bool HasFocus() => m_focus;
}

public class Console
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class TextInput
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Menu
{
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class ZoneSystem
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
}

// A sea floor 30 m below the water, with round islands that rise 10 m above it.
public class WorldGenerator
{
    public static WorldGenerator instance;

    // x, z and radius; replaced whole on each add, so the planning thread always reads a complete array.
    private Vector3[] islands = new Vector3[0];

    public void AddIsland(float x, float z, float radius)
    {
        Vector3[] more = new Vector3[islands.Length + 1];
        islands.CopyTo(more, 0);
        more[islands.Length] = new Vector3(x, z, radius);
        islands = more;
    }

    public float GetHeight(float wx, float wz)
    {
        foreach (Vector3 i in islands)
        {
            if ((wx - i.x) * (wx - i.x) + (wz - i.y) * (wz - i.y) < i.z * i.z)
            {
                return 40f;
            }
        }
        return 0f;
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    // The lever's settings from back to front, and the speed (m/s) each one sails at.
    private static readonly Speed[] Lever = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };
    private static readonly float[] LeverSpeed = { -2f, 0f, 3f, 6f, 10f };
    private const float RudderRate = 2f;     // rudder travel a second
    private const float TurnRate = 2f;       // degrees a second, per unit of rudder and per m/s
    private const float Draft = 1.5f;

    private int lever = 1;
    private float rudder;
    private float lastPress;
    private float heading;
    private Rigidbody body;
    private SphereCollider hull;

    private void Awake()
    {
        body = gameObject.AddComponent<Rigidbody>();
        hull = gameObject.AddComponent<SphereCollider>();
        hull.radius = 3f;
    }

    public Speed GetSpeedSetting() => Lever[lever];
    public float GetRudderValue() => rudder;
    public void Stop() => lever = 1;

    // dir.x moves the rudder toward its sign; a press of dir.z steps the lever forward or back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyControlls(Vector3 dir)
    {
        rudder = Mathf.Clamp(rudder + Math.Sign(dir.x) * RudderRate * Time.deltaTime, -1f, 1f);
        if (Mathf.Abs(dir.z) > 0.5f && Mathf.Abs(lastPress) < 0.5f)
        {
            lever = Mathf.Clamp(lever + Math.Sign(dir.z), 0, Lever.Length - 1);
        }
        lastPress = dir.z;
    }

    private void FixedUpdate()
    {
        Player p = Player.m_localPlayer;
        ApplyControlls(p != null && p.GetControlledShip() == this ? p.m_moveDir : Vector3.zero);

        float speed = LeverSpeed[lever];
        float turn = rudder * TurnRate * Mathf.Abs(speed);
        heading += turn * Time.deltaTime;
        transform.rotation = Quaternion.AngleAxis(heading, Vector3.up);

        // It does not sail onto land or into another collider: it stays put.
        Vector3 step = transform.forward * (speed * Time.deltaTime);
        Vector3 next = transform.position + step;
        bool free = WorldGenerator.instance.GetHeight(next.x, next.z) < ZoneSystem.instance.m_waterLevel - Draft;
        foreach (RaycastHit hit in Physics.SphereCastAll(transform.position, hull.radius, step, step.magnitude, ~0, QueryTriggerInteraction.Ignore))
        {
            free &= hit.collider == hull;
        }
        if (free)
        {
            transform.position = next;
        }
        body.velocity = free ? step / Time.deltaTime : Vector3.zero;
        body.angularVelocity = new Vector3(0f, turn * Mathf.Deg2Rad, 0f);
    }
}
