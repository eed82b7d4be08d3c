// Stand-in for the game's map, chat, input and inventory screens, and for its platform layer
// (Splatform), which cannot be had here. The game's renderer is not rebuilt: a world text that the
// chat shows is printed as "name: text" on standard output.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Splatform;
using UnityEngine;

public class Minimap : MonoBehaviour
{
    public enum PinType { Fire, House, Hammer, Dot, Death, Spawn, Portal }

    public class PinData
    {
        public PinType m_type;
        public string m_name = "";
        public Vector3 m_pos;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public int m_textureSize = 256;
    public List<PinData> m_pins = new List<PinData>();
    /// <summary>One bit a texel, row by row: what the player explored, and what others shared.</summary>
    public BitArray m_explored;
    public BitArray m_exploredOthers;
    public bool m_pinUpdateRequired;
    /// <summary>True while the player types a pin's name.</summary>
    public bool m_namingPin;

    private void Awake()
    {
        instance = this;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_exploredOthers = new BitArray(m_textureSize * m_textureSize);
    }

    private void OnDestroy() => instance = null;

    public static bool InTextInput() => instance && instance.m_namingPin;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID, PlatformUserID author)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
}

public class Talker : MonoBehaviour
{
    public enum Type { Whisper, Normal, Shout, Ping }
}

public class UserInfo
{
    public string Name = "";
    public PlatformUserID UserId;

    public static UserInfo GetLocalUser() => new UserInfo { Name = Player.m_localPlayer ? Player.m_localPlayer.GetPlayerName() : "" };
}

public class Chat : MonoBehaviour
{
    public class WorldTextInstance
    {
        public long m_talkerID;
        public float m_timer;
        public Vector3 m_position;
        public string m_name = "";
        public string m_text = "";
        public GameObject m_gui;
    }

    public static Chat instance;
    public List<WorldTextInstance> WorldTexts = new List<WorldTextInstance>();
    public bool m_focused;

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public bool HasFocus() => m_focused;

    private void AddInworldText(GameObject go, long senderID, Vector3 position, Talker.Type type, UserInfo user, string text)
    {
        WorldTexts.Add(new WorldTextInstance
        {
            m_talkerID = senderID, m_position = position, m_name = user.Name, m_text = text, m_gui = new GameObject("WorldText"),
        });
    }

    private void UpdateWorldTextField(WorldTextInstance text) => System.Console.WriteLine($"{text.m_name}: {text.m_text}");
}

/// <summary>The game's input: the host gives it the keys held and the pointer each frame.</summary>
public class ZInput
{
    public static ZInput instance;
    private static HashSet<KeyCode> held = new HashSet<KeyCode>();
    private static HashSet<KeyCode> down = new HashSet<KeyCode>();
    public static bool m_gamepad;

    public static Vector3 pointerPosition { get; set; }

    /// <summary>The keys held in this frame; those not held in the last one went down in it.</summary>
    public static void Hold(IEnumerable<KeyCode> keys)
    {
        var now = new HashSet<KeyCode>(keys);
        down = now.Where(key => !held.Contains(key)).ToHashSet();
        held = now;
    }

    public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    public static bool GetKey(KeyCode key) => held.Contains(key);
    public static bool IsExclusiveGamepadActive() => m_gamepad;
}

public static class Console
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public record struct Vector2i(int x, int y);

public class UIGroupHandler : MonoBehaviour
{
    public bool IsActive { get; set; }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public class SharedData
        {
            public string m_name = "";
        }

        public GameObject m_dropPrefab;
        public SharedData m_shared = new SharedData();
    }

    public ItemData m_itemData = new ItemData();
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
}

/// <summary>A grid of item slots, each a UI box on the screen.</summary>
public class InventoryGrid : MonoBehaviour
{
    public class Slot
    {
        public RectTransform m_rect;
        public ItemDrop.ItemData m_item;
    }

    public UIGroupHandler m_uiGroup;
    public List<Slot> m_slots = new List<Slot>();
    /// <summary>The slot a gamepad highlights.</summary>
    public ItemDrop.ItemData m_gamepadSelected;

    public ItemDrop.ItemData GetItem(Vector2i screenPoint) => m_slots.FirstOrDefault(slot =>
        RectTransformUtility.RectangleContainsScreenPoint(slot.m_rect, new Vector2(screenPoint.x, screenPoint.y)))?.m_item;

    public ItemDrop.ItemData GetGamepadSelectedItem() => m_gamepadSelected;
}

public class InventoryGui : MonoBehaviour
{
    /// <summary>A row of the crafting list: its recipe and the row's panel.</summary>
    public class RecipeRow
    {
        public Recipe Recipe { get; set; }
        public GameObject InterfaceElement { get; set; }
    }

    public static InventoryGui instance;
    public bool m_visible;
    public InventoryGrid m_playerGrid;
    public InventoryGrid m_containerGrid;
    public Container m_currentContainer;
    public RecipeRow m_selectedRecipe;
    public List<RecipeRow> m_availableRecipes = new List<RecipeRow>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = null;

    public static bool IsVisible() => instance && instance.m_visible;
    public bool IsContainerOpen() => m_currentContainer;
}

namespace Splatform
{
    /// <summary>A user on the game's platform; src/ only hands it on.</summary>
    public struct PlatformUserID { }
}
