// Stand-in for the game's own classes (Valheim, global namespace): players, their ZDOs and visible
// equipment, the barber window, the item database and the few UI states the plug-in asks about.
// Only what the plug-in and the host use; the methods the plug-in patches are single and never inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class StringExtensionMethods
{
    // The same number in every run and on every machine (FNV-1a), unlike string.GetHashCode.
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = (int)2166136261;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619;
            }

            return hash;
        }
    }
}

public readonly record struct ZDOID(uint ID);

// A networked object's data; the client that owns it writes it, the others get copies.
public class ZDO
{
    private static uint made;
    public ZDOID m_uid = new ZDOID(++made);
    public bool m_owned;
    public Dictionary<int, object> m_data = new Dictionary<int, object>();

    public bool IsOwner() => m_owned;
    public int GetInt(int hash, int defaultValue) => m_data.TryGetValue(hash, out var value) && value is int i ? i : defaultValue;
    public string GetString(int hash, string defaultValue) => m_data.TryGetValue(hash, out var value) && value is string s ? s : defaultValue;
    public void Set(int hash, int value) => m_data[hash] = value;
    public void Set(int hash, string value) => m_data[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
}

public static class ZDOVars
{
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_leftBackItem = "LeftBackItem".GetStableHashCode();
    public static readonly int s_rightBackItem = "RightBackItem".GetStableHashCode();
}

public class Character : MonoBehaviour
{
    private ZNetView m_nview;
    protected virtual void Awake() => m_nview = GetComponent<ZNetView>();
}

public class Player : Character
{
    private static readonly List<Player> s_players = new List<Player>();
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_attached;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
    }

    public static List<Player> GetAllPlayers()
    {
        s_players.RemoveAll(player => !player);
        return s_players;
    }

    public bool IsAttached() => m_attached;
    public void Message(MessageHud.MessageType type, string msg) => System.Console.WriteLine("[HUD] " + msg);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
}

// The barber's window: shown when the player sits in the chair, hidden for a while (the window comes
// back), closed by Apply, Cancel or leaving the chair.
public class PlayerCustomizaton : MonoBehaviour
{
    public static PlayerCustomizaton m_barberInstance;
    private static bool m_barberWasHidden;
    public GameObject m_rootPanel;
    public Slider m_hairLevel;
    public Slider m_hairTone;
    public TMP_Text m_selectedHair;
    public Button m_cancel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowBarberGui() => Open(true);

    public void HideBarberGui()
    {
        Open(false);
        m_barberWasHidden = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnApply() => Open(false);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCancel() => Open(false);

    private void Open(bool shown)
    {
        m_rootPanel.SetActive(shown);
        m_barberWasHidden = false;
    }

    private void Update()
    {
        if (m_rootPanel.activeSelf && Player.m_localPlayer && !Player.m_localPlayer.IsAttached())
        {
            Open(false);
        }
    }
}

// Shows what the character's ZDO says is worn: the cape on the shoulders and the items on the back.
public class VisEquipment : MonoBehaviour
{
    public bool m_isPlayer;
    public bool m_isArmorStand;
    private ZNetView m_nview;
    public Transform m_shoulders;
    public Transform m_backMelee;
    public Transform m_backBow;
    public List<GameObject> m_shoulderItemInstances;
    public int m_currentShoulderItemHash;
    public GameObject m_leftBackItemInstance;
    public GameObject m_rightBackItemInstance;
    public int m_leftBackItem;
    public int m_rightBackItem;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    private void Update() => UpdateVisuals();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateVisuals()
    {
        var zdo = m_nview.GetZDO();
        var shoulder = zdo.GetInt(ZDOVars.s_shoulderItem, 0);
        if (shoulder != m_currentShoulderItemHash)
        {
            m_shoulderItemInstances?.ForEach(Destroy);
            m_currentShoulderItemHash = shoulder;
            var cape = Attach(shoulder, m_shoulders);
            m_shoulderItemInstances = cape ? new List<GameObject> { cape } : null;
        }

        int left = zdo.GetInt(ZDOVars.s_leftBackItem, 0), right = zdo.GetInt(ZDOVars.s_rightBackItem, 0);
        if (left != m_leftBackItem || right != m_rightBackItem)
        {
            SetBackEquipped(left, right);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetBackEquipped(int leftItem, int rightItem)
    {
        if (leftItem != m_leftBackItem)
        {
            Destroy(m_leftBackItemInstance);
            m_leftBackItemInstance = Attach(m_leftBackItem = leftItem, m_backBow);
        }

        if (rightItem != m_rightBackItem)
        {
            Destroy(m_rightBackItemInstance);
            m_rightBackItemInstance = Attach(m_rightBackItem = rightItem, m_backMelee);
        }

        return true;
    }

    // A copy of the item's "attach" child, placed where the prefab says.
    private static GameObject Attach(int hash, Transform at)
    {
        var prefab = hash == 0 ? null : ObjectDB.instance.GetItemPrefab(hash);
        if (!prefab)
        {
            return null;
        }

        var item = Instantiate(Utils.FindChild(prefab.transform, "attach", Utils.IterativeSearchType.DepthFirst).gameObject, at, false);
        item.name = prefab.name;
        return item;
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(item => item.name.GetStableHashCode() == hash);
    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item.name == name);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name;
        }
    }
}

public class ItemStyle : MonoBehaviour { }

// Per-renderer overrides of material properties, as a property block would hold them.
public class MaterialMan
{
    public static MaterialMan instance;
    private readonly Dictionary<(Renderer, int), Color> m_values = new Dictionary<(Renderer, int), Color>();

    public void SetValue(GameObject go, int nameID, Color value, bool children)
    {
        foreach (var renderer in children ? go.GetComponentsInChildren<Renderer>(true) : go.GetComponents<Renderer>())
        {
            m_values[(renderer, nameID)] = value;
        }
    }

    public void ResetValue(GameObject go, int nameID)
    {
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
        {
            m_values.Remove((renderer, nameID));
        }
    }

    // The colour a renderer shows: the value set on it, else its material's.
    public Color GetColor(Renderer renderer, int nameID) =>
        m_values.TryGetValue((renderer, nameID), out var value) ? value : renderer.sharedMaterial.GetColor(nameID);
}

public class Localization
{
    public static Localization instance = new Localization();
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();

    // Each $word that has a translation is replaced by it.
    public string Localize(string text) =>
        Regex.Replace(text, @"\$(\w+)", word => m_translations.TryGetValue(word.Groups[1].Value, out var shown) ? shown : word.Value);
}

// Marks a text that the game translates; the stand-in does nothing with it.
public class Localize : MonoBehaviour { }

// Marks a widget that a gamepad can reach; the stand-in does nothing with it.
public class UIGamePad : MonoBehaviour { }

// The host opens no chat, console or inventory; only the menu.
public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool HasFocus() => false;
}

public class Console
{
    public static bool IsVisible() => false;
}

public class InventoryGui
{
    public static bool IsVisible() => false;
}

public class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Utils
{
    public enum IterativeSearchType { DepthFirst }

    public static Transform FindChild(Transform parent, string name, IterativeSearchType searchType)
    {
        foreach (Transform child in parent)
        {
            if (child.name == name)
            {
                return child;
            }

            var found = FindChild(child, name, searchType);
            if (found)
            {
                return found;
            }
        }

        return null;
    }
}
