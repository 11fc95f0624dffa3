/*
 * Keeps a per-character offset of position and rotation for each item hanging on the player's
 * back, keyed by the item's prefab name and layered on top of wherever the game first put that
 * item instance. The local player's offsets live as text in the player's custom data, and Publish
 * copies the same text into the character's ZDO so other clients read it through PlacesFor and
 * Parse. ApplyAll runs right after the game reattaches back items, and again whenever CheckOthers
 * sees a remote player's text change. Update is called every frame from outside; it reads the
 * hotkeys and hands presses to Press, which edits the offsets, then saves, publishes and reapplies
 * them. A quiver from another plugin is moved through that plugin's own config entries instead.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace AldeLio
{
    internal static class Holster
    {
        /// <summary>
        /// Used as the key in the player's custom data and, hashed, as the ZDO field that other
        /// clients read.
        /// </summary>
        internal const string SaveKey = "AldeLio.Holster";

        /// <summary>
        /// An offset from the game's own placement: Move is added to localPosition and Turn is
        /// multiplied in front of localRotation, so a zero Move with an identity Turn leaves the
        /// item untouched.
        /// </summary>
        private struct Place
        {
            internal Vector3 Move;
            internal Quaternion Turn;
        }

        private static readonly int ZdoKey = SaveKey.GetStableHashCode();
        /// <summary>
        /// Cache from serialized text to its parsed offsets, so remote players read every second
        /// don't re-parse unchanged text; callers always get a copy, so editing a result never
        /// changes a cached entry.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Place>> Parsed =
            new Dictionary<string, Dictionary<string, Place>>();
        /// <summary>
        /// Reads the character's m_nview field by name through Harmony.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// Text is entries separated by ';', each "name=x,y,z,ex,ey,ez", holding a position offset
        /// and Euler angles in invariant culture; e.g. "Axe=0,0.01,0,0,3,0" moves Axe 0.01 along
        /// local y and turns it 3 degrees about y. An entry with no name before '=', without
        /// exactly six fields, or with any unparsable number is dropped, and a later duplicate name
        /// overwrites an earlier one.
        /// </summary>
        private static Dictionary<string, Place> Parse(string text)
        {
            // Null or empty text means no offsets and isn't cached.
            if (string.IsNullOrEmpty(text)) return new Dictionary<string, Place>();
            Dictionary<string, Place> memo;
            if (Parsed.TryGetValue(text, out memo))
                return new Dictionary<string, Place>(memo);
            // Clearing happens before adding, so the cache holds at most 33 texts.
            if (Parsed.Count > 32) Parsed.Clear();
            var places = new Dictionary<string, Place>();
            foreach (string piece in text.Split(';'))
            {
                int equals = piece.IndexOf('=');
                if (equals <= 0) continue;
                string[] fields = piece.Substring(equals + 1).Split(',');
                if (fields.Length != 6) continue;
                var values = new float[6];
                bool good = true;
                // Stops at the first bad number, leaving good false so the whole entry is skipped.
                for (int i = 0; i < 6 && good; i++)
                    good = float.TryParse(fields[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]);
                if (good)
                    places[piece.Substring(0, equals)] = new Place
                    {
                        Move = new Vector3(values[0], values[1], values[2]),
                        Turn = Quaternion.Euler(values[3], values[4], values[5]),
                    };
            }
            Parsed[text] = places;
            return new Dictionary<string, Place>(places);
        }

        /// <summary>
        /// Inverse of Parse: the turn goes back out as Euler angles, which may differ from those
        /// parsed but describe the same rotation, and "R" formatting lets every float parse back to
        /// the same value.
        /// </summary>
        private static string Write(Dictionary<string, Place> places)
        {
            return string.Join(";", places.Select(pair =>
            {
                Vector3 m = pair.Value.Move;
                Vector3 t = pair.Value.Turn.eulerAngles;
                return pair.Key + "=" + string.Join(",", new[]
                {
                    m.x, m.y, m.z, t.x, t.y, t.z
                }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
            }));
        }

        /// <summary>
        /// The local transform the game gave each back item instance when first seen, so offsets
        /// are always added to that and never stacked on an already offset transform.
        /// </summary>
        private static readonly Dictionary<GameObject, Place> GamePlace =
            new Dictionary<GameObject, Place>();

        /// <summary>
        /// Never returns null: a null player or a missing entry gives an empty dictionary.
        /// </summary>
        private static Dictionary<string, Place> Mine(Player player)
        {
            string text;
            return Parse(player != null && player.m_customData.TryGetValue(SaveKey, out text) ? text : null);
        }

        private static void SaveMine(Player player, Dictionary<string, Place> places)
        {
            // An empty set removes the key instead of storing blank text; either way the ZDO copy
            // is refreshed.
            if (places.Count == 0) player.m_customData.Remove(SaveKey);
            else player.m_customData[SaveKey] = Write(places);
            Publish(player);
        }

        /// <summary>
        /// Only the ZDO owner writes, and the write is skipped when the stored text already
        /// matches.
        /// </summary>
        private static void Publish(Player player)
        {
            if (player == null) return;
            ZNetView view = CharacterView(player);
            ZDO zdo = view == null ? null : view.GetZDO();
            if (zdo == null || !zdo.IsOwner()) return;
            // A missing entry publishes as an empty string, which clears the offsets others see.
            string text = player.m_customData.TryGetValue(SaveKey, out text) ? text : "";
            if (zdo.GetString(ZdoKey, "") != text) zdo.Set(ZdoKey, text);
        }

        /// <summary>
        /// The local player reads its own custom data directly; anyone else is read from the synced
        /// ZDO. Non-players and players without a ZDO give null, which Apply treats as no offsets.
        /// </summary>
        private static Dictionary<string, Place> PlacesFor(VisEquipment vis)
        {
            Player player = vis.GetComponent<Player>();
            if (!player) return null;
            if (player == Player.m_localPlayer) return Mine(player);
            ZNetView view = CharacterView(player);
            ZDO zdo = view == null ? null : view.GetZDO();
            return zdo == null ? null : Parse(zdo.GetString(ZdoKey, ""));
        }

        /// <summary>
        /// Fields of VisEquipment read by name: the spawned back item objects and the item hashes
        /// they came from.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> LeftInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_leftBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightInstance =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightBackItemInstance");
        private static readonly AccessTools.FieldRef<VisEquipment, int> LeftHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_leftBackItem");
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightBackItem");

        /// <summary>
        /// Turns an item hash into the prefab name offsets are stored under; a zero hash, no
        /// ObjectDB or an unknown hash give null.
        /// </summary>
        private static string PrefabName(int hash)
        {
            GameObject asset = hash != 0 && ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            return asset ? asset.name : null;
        }

        /// <summary>
        /// Example: game position (0,0.1,0) plus Move (0,0.02,0) ends at (0,0.12,0). With the
        /// feature disabled or no entry for this name, the identity fallback restores the game's
        /// placement exactly.
        /// </summary>
        private static void Apply(GameObject item, string name, Dictionary<string, Place> places)
        {
            if (!item || string.IsNullOrEmpty(name)) return;
            Place game;
            if (!GamePlace.TryGetValue(item, out game))
            {
                // Past 64 recorded instances, entries whose objects were destroyed are dropped;
                // live ones stay, so the count can still grow.
                if (GamePlace.Count > 64)
                    foreach (GameObject used in GamePlace.Keys.Where(k => !k).ToList())
                        GamePlace.Remove(used);
                game = new Place { Move = item.transform.localPosition, Turn = item.transform.localRotation };
                GamePlace[item] = game;
            }
            // A default Quaternion is all zeros rather than a rotation, so the fallback must set
            // identity explicitly.
            Place mine = Enabled.Value && places != null && places.TryGetValue(name, out mine)
                ? mine : new Place { Turn = Quaternion.identity };
            item.transform.localPosition = game.Move + mine.Move;
            // Multiplying on the left turns the item about the attach point's axes rather than its
            // own, which is the frame Press builds its turn in.
            item.transform.localRotation = mine.Turn * game.Turn;
        }

        private static void ApplyAll(VisEquipment vis)
        {
            Dictionary<string, Place> places = PlacesFor(vis);
            Apply(LeftInstance(vis), PrefabName(LeftHash(vis)), places);
            Apply(RightInstance(vis), PrefabName(RightHash(vis)), places);
        }

        // A placement that arrives while its owner isn't loaded for us can only be
        // read back by looking. Never again than once a second.
        private static readonly Dictionary<ZDOID, string> Seen = new Dictionary<ZDOID, string>();
        private static float nextCheck;

        /// <summary>
        /// Reapplies a remote player's offsets only when their ZDO text differs from the last text
        /// seen for that ZDO id; the first sighting of a player always counts as a change.
        /// </summary>
        private static void CheckOthers()
        {
            if (Time.time < nextCheck) return;
            nextCheck = Time.time + 1f;
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player || player == Player.m_localPlayer) continue;
                ZNetView view = CharacterView(player);
                ZDO zdo = view == null ? null : view.GetZDO();
                if (zdo == null) continue;
                string text = zdo.GetString(ZdoKey, "");
                string seen;
                if (Seen.TryGetValue(zdo.m_uid, out seen) && seen == text) continue;
                Seen[zdo.m_uid] = text;
                VisEquipment vis = player.GetComponent<VisEquipment>();
                if (vis) ApplyAll(vis);
            }
        }

        /// <summary>
        /// Harmony runs the Postfix after every SetBackEquipped call, for remote players as well as
        /// the local one.
        /// </summary>
        [HarmonyPatch(typeof(VisEquipment), "SetBackEquipped")]
        internal static class Attached
        {
            // Drawing and holstering are the game screwing its own placement in. Waiting
            // for Update would show that badge-high every single time.
            private static void Postfix(VisEquipment __instance) { ApplyAll(__instance); }
        }

        /// <summary>
        /// Checked in this order, so if several go down in one frame the first listed wins.
        /// </summary>
        private static readonly KeyCode[] Keys =
        {
            KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow,
            KeyCode.PageUp, KeyCode.PageDown, KeyCode.Home, KeyCode.End,
        };

        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<KeyCode> AdjustKey;

        /// <summary>
        /// World units per press, converted into the attach point's local space in Press.
        /// </summary>
        private const float Step = 0.01f;
        private const float TiltStep = 3f;       // degrees per press
        private const float RepeatDelay = 0.35f;  // before holding a key starts repeating
        /// <summary>
        /// Seconds between repeats once repeating has started.
        /// </summary>
        private const float RepeatEvery = 0.08f;

        /// <summary>
        /// The key being held for repeat; cleared whenever the adjust key or a blocking window
        /// stops input.
        /// </summary>
        private static KeyCode held = KeyCode.None;
        private static float nextRepeat;
        /// <summary>
        /// Target index, advanced by Home and wrapped against however many targets exist at each
        /// press.
        /// </summary>
        private static int picked;
        /// <summary>
        /// Re-armed whenever there is no local player, so the next one publishes its stored text
        /// once on arrival.
        /// </summary>
        private static bool published;
        private static bool broken;

        /// <summary>
        /// Acts only while the adjust key is held and no chat, console, inventory or menu is open.
        /// Right Shift turns moving into tilting.
        /// </summary>
        internal static void Update()
        {
            // A failure in here can come every frame. Say it once and stop looking.
            try
            {
                Player player = Player.m_localPlayer;
                if (broken || !player) { published = false; return; }
                if (!published) { published = true; Publish(player); }
                CheckOthers();
                if (!Enabled.Value || !Input.GetKey(AdjustKey.Value)
                    || (Chat.instance && Chat.instance.HasFocus())
                    || Console.IsVisible() || InventoryGui.IsVisible() || Menu.IsVisible()) { held = KeyCode.None; return; }

                KeyCode pressed = KeyCode.None;
                foreach (KeyCode key in Keys)
                    if (Input.GetKeyDown(key)) { pressed = key; held = key; nextRepeat = Time.time + RepeatDelay; break; }
                // Home and End act once per press and never repeat. Example: UpArrow going down at
                // 10.00 sets nextRepeat to 10.35; still held, it steps again at 10.35, 10.43,
                // 10.51, checked once a frame.
                if (pressed == KeyCode.None && held != KeyCode.None && held != KeyCode.Home && held != KeyCode.End)
                {
                    // Letting go of the held key ends repeating.
                    if (!Input.GetKey(held)) { held = KeyCode.None; return; }
                    if (Time.time < nextRepeat) return;
                    nextRepeat = Time.time + RepeatEvery;
                    pressed = held;
                }
                if (pressed != KeyCode.None)
                    Press(player, pressed, Input.GetKey(KeyCode.RightShift));
            }
            catch (Exception error)
            {
                // GetBaseException unwraps nested exceptions, so the log shows the innermost
                // message.
                Plugin.Log.LogError("Holster adjusting is off until the game restarts: " + error.GetBaseException().Message);
                broken = true;
            }
        }

        // What the player has on their back: the weapon holders and the quiver Better
        // Archery adds.
        private sealed class Target { internal string Name, Shown; internal GameObject Item; internal bool Quiver; }

        /// <summary>
        /// Right slot first, then left, then the quiver; that is the order Home cycles through. A
        /// slot is skipped without both an instance and a prefab name, and the quiver is skipped
        /// unless the other plugin's settings were found.
        /// </summary>
        private static List<Target> Targets(Player player)
        {
            var targets = new List<Target>();
            VisEquipment vis = player.GetComponent<VisEquipment>();
            if (vis)
                foreach (var pair in new[] { new { item = RightInstance(vis), name = PrefabName(RightHash(vis)) },
                                             new { item = LeftInstance(vis), name = PrefabName(LeftHash(vis)) } })
                    if (pair.item && !string.IsNullOrEmpty(pair.name))
                        targets.Add(new Target { Name = pair.name, Shown = Shown(pair.name), Item = pair.item });

            GameObject quiver = Quiver(player);
            if (quiver && QuiverSettings())
                targets.Add(new Target { Name = "quiver", Shown = "Quiver", Item = quiver, Quiver = true });
            return targets;
        }

        /// <summary>
        /// Falls back to the prefab name when there is no ObjectDB or the prefab has no ItemDrop.
        /// </summary>
        private static string Shown(string prefab)
        {
            ItemDrop item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab)?.GetComponent<ItemDrop>() : null;
            return item ? Localization.instance.Localize(item.m_itemData.m_shared.m_name) : prefab;
        }

        /// <summary>
        /// The list is rebuilt on every press, so picked can land on a different item if what's on
        /// the back has changed.
        /// </summary>
        private static void Press(Player player, KeyCode key, bool tilt)
        {
            List<Target> targets = Targets(player);
            if (targets.Count == 0) { player.Message(MessageHud.MessageType.TopLeft, "Nothing on your back to move"); return; }
            if (key == KeyCode.Home) picked++;
            // The double modulo keeps the index in range even if picked has wrapped negative; e.g.
            // picked 5 with 2 targets gives 1.
            Target target = targets[(picked % targets.Count + targets.Count) % targets.Count];

            if (key == KeyCode.Home) { player.Message(MessageHud.MessageType.TopLeft, "Moving: " + target.Shown); return; }

            // Offsets are worked out in the parent's space, so an item with no parent can't be
            // moved.
            Transform attach = target.Item.transform.parent;
            if (!attach) return;

            if (key == KeyCode.End)
            {
                // The quiver gets its setting defaults back; anything else loses its saved entry
                // and is reapplied, which restores the recorded game placement.
                if (target.Quiver) SetQuiver(QuiverDefault(true), QuiverDefault(false), target.Item);
                else { Dictionary<string, Place> kept = Mine(player); kept.Remove(target.Name); SaveMine(player, kept); ApplyAll(player.GetComponent<VisEquipment>()); }
                player.Message(MessageHud.MessageType.TopLeft, target.Shown + ": back where the game puts it");
                return;
            }

            // Along the back, sideways, and straight out the way they can reach over there.
            Transform body = player.transform;
            Vector3 direction = key == KeyCode.UpArrow ? body.up : key == KeyCode.DownArrow ? -body.up
                : key == KeyCode.LeftArrow ? -body.right : key == KeyCode.RightArrow ? body.right
                : key == KeyCode.PageUp ? -body.forward : body.forward;
            // The tilt axis for each key: Up and Down turn about the body's sideways axis, since
            // the cross of up with forward is right, Left and Right about its up axis, and PageUp
            // and PageDown about its forward axis.
            Vector3 along = key == KeyCode.UpArrow || key == KeyCode.DownArrow ? Vector3.Cross(direction, body.forward)
                : key == KeyCode.LeftArrow || key == KeyCode.RightArrow ? body.up * (key == KeyCode.LeftArrow ? 1f : -1f)
                : body.forward * (key == KeyCode.PageUp ? 1f : -1f);

            // Converts the world step into the parent's local space so it can be added straight to
            // localPosition.
            Vector3 move = tilt ? Vector3.zero : attach.InverseTransformVector(direction * Step);
            // Conjugating by the parent's world rotation expresses a turn about a world axis in
            // the parent's space, so it can be multiplied onto the saved turn in front.
            Quaternion turn = tilt ? Quaternion.Inverse(attach.rotation) * Quaternion.AngleAxis(TiltStep, along.normalized) * attach.rotation
                                   : Quaternion.identity;

            if (target.Quiver)
            {
                // The quiver isn't tracked in GamePlace: its offset goes straight into the other
                // plugin's position and rotation settings, so it is never part of the saved text
                // or the ZDO.
                SetQuiver(quiverPosition.Value + move, (turn * Quaternion.Euler(quiverRotation.Value)).eulerAngles, target.Item);
                player.Message(MessageHud.MessageType.TopLeft, "Quiver " + (tilt ? "tilted" : "moved"));
                return;
            }

            // Steps accumulate: the move is added to the saved move, the turn goes in front of the
            // saved turn, then everything is saved, published and reapplied.
            Dictionary<string, Place> places = Mine(player);
            Place mine = places.TryGetValue(target.Name, out mine) ? mine : new Place { Turn = Quaternion.identity };
            mine.Move += move;
            mine.Turn = turn * mine.Turn;
            places[target.Name] = mine;
            SaveMine(player, places);
            ApplyAll(player.GetComponent<VisEquipment>());
            player.Message(MessageHud.MessageType.TopLeft, target.Shown + " " + (tilt ? "tilted" : "moved"));
        }

        // --- Better Archery's quiver -------------------------------------------------------

        private static ConfigEntry<Vector3> quiverPosition;
        private static ConfigEntry<Vector3> quiverRotation;
        private static bool quiverLooked;

        /// <summary>
        /// Looks for the other plugin only once; the outcome, found or not, is kept, so the warning
        /// is logged at most once.
        /// </summary>
        private static bool QuiverSettings()
        {
            if (quiverLooked) return quiverPosition != null && quiverRotation != null;
            quiverLooked = true;
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue("ishid4.mods.betterarchery", out info) || !info.Instance) return false;
            Type type = info.Instance.GetType();
            const BindingFlags Static = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
            quiverPosition = type.GetField("QuiverModelPosition", Static)?.GetValue(null) as ConfigEntry<Vector3>;
            quiverRotation = type.GetField("QuiverModelRotation", Static)?.GetValue(null) as ConfigEntry<Vector3>;
            if (quiverPosition == null || quiverRotation == null)
                Plugin.Log.LogWarning("Better Archery's quiver settings changed, so the quiver can't be moved from here.");
            return quiverPosition != null && quiverRotation != null;
        }

        private static GameObject Quiver(Player player)
        {
            // Returns the first child of the bow attach point whose name ends with
            // "_QuiverInstance", or null.
            Transform back = Utils.FindChild(player.transform, "BackBow_attach", Utils.IterativeSearchType.DepthFirst);
            if (!back) return null;
            foreach (Transform child in back)
                if (child.name.EndsWith("_QuiverInstance", StringComparison.Ordinal)) return child.gameObject;
            return null;
        }

        private static Vector3 QuiverDefault(bool position)
        {
            // Only reached for a quiver target, which exists only after QuiverSettings found both
            // entries, so neither is null here.
            return (Vector3)(position ? quiverPosition : quiverRotation).DefaultValue;
        }

        private static void SetQuiver(Vector3 position, Vector3 rotation, GameObject quiver)
        {
            // Writing the settings and the transform together keeps the plugin's values and the
            // visible quiver in step.
            quiverPosition.Value = position;
            quiverRotation.Value = rotation;
            quiver.transform.localPosition = position;
            quiver.transform.localEulerAngles = rotation;
        }
    }
}
