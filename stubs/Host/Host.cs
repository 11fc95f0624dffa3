// The host stand-in: plays BepInEx (loads the plug-ins once, as at the game's start), Unity (runs the
// frames, answers Input) and the game (a world with items, the barber window and players), driven by
// typed commands, one a line, each followed by one frame. What a player would see is printed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BetterArchery;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public sealed class World
{
    private const float FrameTime = 0.02f;
    private const Utils.IterativeSearchType Deep = Utils.IterativeSearchType.DepthFirst;
    private const string Usage = "commands: wear <cape|none>, back <right|none> <left|none>, barber, hide, show, " +
        "slide <hue|saturation|brightness> <0..1>, nodye, apply, cancel, stand, hold|release|press <key>, menu, " +
        "wait <seconds>, peer, config \"<key>\" <value>, look, quit";
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static List<GameObject> plugins;
    private static World current;

    private readonly List<GameObject> Scene = new List<GameObject>();
    public readonly Player Local;
    public readonly PlayerCustomizaton Barber;
    public readonly RectTransform Frame;
    public Player Peer;

    // A new world unloads the last one; the plug-ins stay loaded.
    public World()
    {
        current?.Scene.ForEach(Object.Destroy);
        current = this;
        Player.m_localPlayer = null;
        Input.Held.Clear();
        Menu.m_visible = false;
        // Only these two assemblies are searched in this stub; the BepInEx Chainloader finds
        // plug-ins in the assemblies of its plugins folder instead.
        plugins ??= Chainloader.Start(typeof(AldeLio.Plugin).Assembly, typeof(BetterArcheryPlugin).Assembly);
        Step(); // the loading screen: the plug-ins run before there is a player

        ObjectDB.instance = Add(new GameObject("ObjectDB")).AddComponent<ObjectDB>();
        MaterialMan.instance = new MaterialMan();
        Item("CapeDeerHide", "Deer Hide Cape", new Color(0.6f, 0.45f, 0.3f, 1f), true);
        Item("CapeTrollHide", "Troll Hide Cape", new Color(0.3f, 0.4f, 0.7f, 1f), false);
        Item("AxeBronze", "Bronze Axe", new Color(0.7f, 0.5f, 0.2f, 1f), false, new Vector3(0.05f, 0.1f, -0.02f), new Vector3(10f, 20f, 30f));
        Item("BowFineWood", "Finewood Bow", new Color(0.5f, 0.35f, 0.2f, 1f), false, new Vector3(-0.03f, 0.2f, 0.01f), new Vector3(5f, 70f, 100f));

        var canvas = (RectTransform)Add(new GameObject("GUI", typeof(RectTransform), typeof(Canvas))).transform;
        canvas.sizeDelta = new Vector2(1920f, 1080f);
        canvas.anchoredPosition = new Vector2(960f, 540f);
        Barber = PlayerCustomizaton.m_barberInstance = Child(canvas, "Barber").AddComponent<PlayerCustomizaton>();
        var root = (RectTransform)Child(Barber.transform, "Root").transform;
        root.anchorMin = Vector2.zero;
        root.anchorMax = new Vector2(1f, 1f);
        root.sizeDelta = Vector2.zero;
        Barber.m_rootPanel = root.gameObject;
        root.gameObject.SetActive(false);
        Frame = (RectTransform)Child(root, "Frame", typeof(Image)).transform;
        Frame.sizeDelta = new Vector2(800f, 700f);
        Frame.GetComponent<Image>().sprite = new Sprite();
        Barber.m_hairLevel = Child(Frame, "HairLevel", typeof(Slider), typeof(UIGamePad)).GetComponent<Slider>();
        Child(Barber.m_hairLevel.transform, "Background", typeof(Image)).GetComponent<Image>().sprite = new Sprite();
        Child(Child(Barber.m_hairLevel.transform, "Fill Area").transform, "Fill", typeof(Image));
        var handle = Child(Child(Barber.m_hairLevel.transform, "Handle Slide Area").transform, "Handle", typeof(Image));
        Barber.m_hairLevel.handleRect = (RectTransform)handle.transform;
        Barber.m_selectedHair = Child(Frame, "SelectedHair", typeof(TMP_Text), typeof(Localize), typeof(LayoutElement)).GetComponent<TMP_Text>();
        Barber.m_cancel = Child(Frame, "Cancel", typeof(Image), typeof(Button), typeof(UIGamePad)).GetComponent<Button>();
        Child(Barber.m_cancel.transform, "Text", typeof(TMP_Text), typeof(Localize)).GetComponent<TMP_Text>().text = "Cancel";

        Player.m_localPlayer = Local = NewPlayer("You", true, Vector3.zero);
    }

    private GameObject Add(GameObject root)
    {
        Scene.Add(root);
        return root;
    }

    private static GameObject Child(Transform parent, string name, params Type[] components)
    {
        var child = new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray());
        child.transform.SetParent(parent, false);
        return child;
    }

    private static Transform Place(Transform parent, string name, Vector3 at, Vector3 turn)
    {
        var child = new GameObject(name).transform;
        child.SetParent(parent, false);
        child.localPosition = at;
        child.localEulerAngles = turn;
        return child;
    }

    // An item prefab: its name to localize and an "attach" child where it hangs, with a coloured
    // material (on an ItemStyle object below it, where styled).
    private static void Item(string prefab, string shown, Color color, bool styled, Vector3 at = default, Vector3 turn = default)
    {
        var item = new GameObject(prefab, typeof(ItemDrop));
        var token = "item_" + prefab.ToLowerInvariant();
        item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$" + token;
        Localization.instance.m_translations[token] = shown;
        var look = Place(item.transform, "attach", at, turn).gameObject;
        if (styled)
        {
            look = Place(look.transform, "model", Vector3.zero, Vector3.zero).gameObject;
            look.AddComponent<ItemStyle>();
        }

        var material = new Material();
        material.SetColor(ColorId, color);
        look.AddComponent<Renderer>().sharedMaterial = material;
        ObjectDB.instance.m_items.Add(item);
    }

    // A body turned away from the world's axes, with a spine turned again and the back's attach points.
    private Player NewPlayer(string name, bool local, Vector3 at)
    {
        var body = Add(new GameObject(name)).transform;
        body.localPosition = at;
        body.localEulerAngles = new Vector3(0f, 40f, 0f);
        var spine = Place(body, "Spine", new Vector3(0f, 1.3f, -0.1f), new Vector3(-80f, 10f, 5f));
        body.gameObject.AddComponent<ZNetView>().m_zdo = new ZDO { m_owned = local };
        var visuals = body.gameObject.AddComponent<VisEquipment>();
        visuals.m_isPlayer = true;
        visuals.m_shoulders = spine;
        visuals.m_backMelee = Place(spine, "BackOneHanded_attach", new Vector3(0.1f, 0.2f, -0.15f), new Vector3(0f, 90f, 170f));
        visuals.m_backBow = Place(spine, "BackBow_attach", new Vector3(-0.1f, 0.25f, -0.15f), new Vector3(20f, -90f, 0f));
        return body.gameObject.AddComponent<Player>();
    }

    // One frame: the peer's client gets this player's ZDO, then every live behaviour's Update runs.
    private void Step()
    {
        // Time.time grows by a fixed 0.02 seconds a frame in this stub; in Unity it grows by
        // however long the previous frame took.
        Time.time += FrameTime;
        if (Peer)
        {
            Zdo(Peer).m_data = new Dictionary<int, object>(Zdo(Local).m_data);
        }

        // This loop calls only Update, on each enabled behaviour of an active object; Unity also
        // calls Start, LateUpdate and the other frame messages, which this loop never calls.
        foreach (var behaviour in plugins.Concat(Scene).SelectMany(root => root.GetComponentsInChildren<MonoBehaviour>(false)))
        {
            try
            {
                if (behaviour && behaviour.enabled)
                {
                    behaviour.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
                }
            }
            catch (TargetInvocationException e)
            {
                System.Console.WriteLine("[Exception] " + e.InnerException);
            }
        }

        Input.Down.Clear();
    }

    public static ZDO Zdo(Player player) => player.GetComponent<ZNetView>().GetZDO();

    // Runs one command and its frame (look prints after it); returns what was printed meanwhile.
    public string Do(string line)
    {
        var console = System.Console.Out;
        var printed = new StringWriter();
        System.Console.SetOut(printed);
        try
        {
            var words = Regex.Matches(line, "\"([^\"]*)\"|\\S+").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
            var tapped = Command(words);
            Step();
            Input.Held.Remove(tapped);
            System.Console.Write(words.FirstOrDefault() == "look" ? Look() : "");
        }
        catch (Exception e) when (e is ArgumentException or FormatException or IndexOutOfRangeException or InvalidCastException)
        {
            System.Console.WriteLine(e.Message + "\n" + Usage);
        }
        finally
        {
            System.Console.SetOut(console);
        }

        return printed.ToString();
    }

    // Returns a key pressed for this frame only.
    private KeyCode Command(string[] words)
    {
        string Word(int i) => i < words.Length ? words[i] : throw new ArgumentException("a word is missing");
        KeyCode Key() => Enum.Parse<KeyCode>(Word(1), true);
        switch (words.FirstOrDefault())
        {
            case "wear": Wear(ZDOVars.s_shoulderItem, Word(1)); break;
            case "back": Wear(ZDOVars.s_rightBackItem, Word(1)); Wear(ZDOVars.s_leftBackItem, Word(2)); break;
            case "barber": Local.m_attached = true; Barber.ShowBarberGui(); break;
            case "hide": Barber.HideBarberGui(); break;
            case "show": Barber.ShowBarberGui(); break;
            case "slide": Slide(Array.IndexOf(new[] { "hue", "saturation", "brightness" }, Word(1)), float.Parse(Word(2), CultureInfo.InvariantCulture)); break;
            case "nodye": Panel().GetComponentInChildren<Button>(true).onClick.Invoke(); break;
            case "apply": Barber.OnApply(); break;
            case "cancel": Barber.OnCancel(); break;
            case "stand": Local.m_attached = false; break;
            case "hold": Input.Held.Add(Key()); Input.Down.Add(Key()); break;
            case "release": Input.Held.Remove(Key()); break;
            case "press": Input.Down.Add(Key()); return Input.Held.Add(Key()) ? Key() : KeyCode.None;
            case "menu": Menu.m_visible = !Menu.m_visible; System.Console.WriteLine(Menu.m_visible ? "menu open" : "menu closed"); break;
            case "wait":
                for (var i = (int)Math.Round(float.Parse(Word(1), CultureInfo.InvariantCulture) / FrameTime); i > 1; i--) Step();
                break;
            case "peer": Peer = Peer ?? NewPlayer("Peer", false, new Vector3(3f, 0f, 1f)); break;
            case "config": Configure(Word(1), Word(2)); break;
            case "look": break;
            default: throw new ArgumentException("unknown command");
        }

        return KeyCode.None;
    }

    private void Wear(int slot, string prefab)
    {
        var hash = prefab == "none" ? 0
            : ObjectDB.instance.GetItemPrefab(prefab) ? prefab.GetStableHashCode() : throw new ArgumentException("no item " + prefab);
        Zdo(Local).Set(slot, hash);
    }

    private void Slide(int index, float value)
    {
        var slider = Panel().GetComponentsInChildren<Slider>(true)[index];
        if (slider.interactable)
        {
            slider.value = value;
        }
        else
        {
            System.Console.WriteLine("the slider is off");
        }
    }

    private static void Configure(string key, string text)
    {
        var entry = plugins.SelectMany(holder => holder.GetComponent<BaseUnityPlugin>().Config.Entries).FirstOrDefault(e => e.Key == key)
            ?? throw new ArgumentException("no setting " + key);
        var type = entry.DefaultValue.GetType();
        entry.BoxedValue = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        System.Console.WriteLine(key + " = " + entry.BoxedValue);
    }

    // The cape colour panel, when it is on screen, else null.
    private Transform ShownPanel()
    {
        var panel = Utils.FindChild(Barber.m_rootPanel.transform, "AldeLio_CapePanel", Deep);
        return Barber.m_rootPanel.activeSelf && panel && panel.gameObject.activeSelf ? panel : null;
    }

    private GameObject Panel() => ShownPanel()?.gameObject ?? throw new ArgumentException("the cape color panel is not open");

    // What a player would see, without running a frame.
    public string Look()
    {
        var seen = new StringWriter();
        var panel = ShownPanel();
        if (panel)
        {
            seen.WriteLine("panel: " + string.Join(" | ", panel.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text)) +
                "; swatch " + Utils.FindChild(panel, "AldeLio_Swatch", Deep).GetComponent<Image>().color +
                "; sliders " + (panel.GetComponentsInChildren<Slider>(true).All(s => s.interactable) ? "on" : "off"));
        }

        foreach (var player in new[] { Local, Peer }.Where(p => p))
        {
            var cape = player.GetComponent<VisEquipment>().m_shoulderItemInstances?.FirstOrDefault();
            var drawn = cape ? cape.GetComponentInChildren<Renderer>(true) : null;
            seen.WriteLine(player.name + ": cape " + (drawn ? cape.name + " " + MaterialMan.instance.GetColor(drawn, ColorId) : "none"));
            foreach (var attach in new[] { "BackOneHanded_attach", "BackBow_attach" })
            {
                foreach (Transform item in Utils.FindChild(player.transform, attach, Deep))
                {
                    seen.WriteLine($"  {item.name}: local {item.localPosition} {item.localEulerAngles}, world {item.position} {item.rotation.eulerAngles}");
                }
            }
        }

        seen.WriteLine($"quiver entries: {BetterArcheryPlugin.QuiverModelPosition.Value} {BetterArcheryPlugin.QuiverModelRotation.Value}");
        seen.WriteLine("custom data: " + string.Join("; ", Local.m_customData.Select(pair => pair.Key + "=" + pair.Value)));
        return seen.ToString();
    }

    public static void Main()
    {
        var world = new World();
        System.Console.WriteLine("Loaded " + string.Join(", ", Chainloader.PluginInfos.Keys) + ". " + Usage);
        for (string line; (line = System.Console.ReadLine()) != null && line.Trim() != "quit";)
        {
            System.Console.Write(world.Do(line));
        }
    }
}
