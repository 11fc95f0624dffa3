/*
 * Lets players dye their capes and shows those colors to every client. Each player's colors are
 * kept in their custom data as "CapeName=RRGGBB" pairs joined by ';'. Publish runs on the local
 * player's update. It writes the color for the worn cape, or a live preview, into the player's
 * ZDO, next to the hash of the cape that color belongs to. On every client, Draw reads those two
 * values after each visual update and tints the cape instances through MaterialMan. It remembers
 * what it tinted so it can reset it later. Awake binds all settings, including Holster's, and
 * applies the patches; Update drives Holster every frame.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace AldeLio
{
    [BepInPlugin(Id, "AldeLio", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Id = "potato.dye";
        public const string Version = "1.0.0";

        // A cape's color travels in the wearer's ZDO, so it reaches every player next to the wearer.
        internal static readonly int ZdoKey = "AldeLio.Cape".GetStableHashCode();
        // The cape that color was picked for, so a color from another cape can't land on this one.
        internal static readonly int ZdoFor = "AldeLio.CapeFor".GetStableHashCode();

        /// <summary>
        /// The custom-data key under which Save stores all of a player's cape colors as one string.
        /// </summary>
        internal const string SaveKey = "AldeLio.Capes";

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ShowColors;
        internal static ConfigEntry<bool> BarberPanel;

        /// <summary>
        /// While Previewing is set, Publish sends this color instead of the saved one; Publish
        /// clears both once the player is no longer attached.
        /// </summary>
        internal static Color? Preview;
        internal static bool Previewing;

        /// <summary>
        /// Reads Character's m_nview so ShownCape and Publish can reach the player's ZDO.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterView =
            AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        private void Awake()
        {
            Log = Logger;
            ShowColors = Config.Bind("General", "Show cape colors", true,
                "Show dyed capes in their colors, yours and other players'.");
            BarberPanel = Config.Bind("General", "Barber panel", true,
                "Show the Cape color panel at the barber.");
            Holster.Enabled = Config.Bind("Holster", "Enabled", true,
                "Let the adjust key move and tilt what hangs on your back.");
            Holster.AdjustKey = Config.Bind("Holster", "Adjust key", KeyCode.RightControl,
                "Hold it and use the arrows, Page Up/Down, Home and End to place what hangs on your back.");
            // Applies every Harmony patch class in this assembly, Publish and Draw among them.
            new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
        }

        private void Update()
        {
            Holster.Update();
        }

        // A color is the six hex digits of the 0xRRGGBB it is shown as.
        internal static bool TryParse(string text, out Color color)
        {
            // On failure the result is white, which IsPlain treats as undyed.
            color = Color.white;

            // Only exactly six characters are accepted. For example, "FF8000" parses to 0xFF8000
            // and becomes (1, 128/255, 0).
            if (string.IsNullOrEmpty(text) || text.Length != 6)
            {
                return false;
            }

            int rgb;
            if (!int.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out rgb))
            {
                return false;
            }

            color = FromRgb(rgb);
            return true;
        }

        internal static string ToHex(Color color)
        {
            // ToRgb already fits in 24 bits; "X6" pads with zeros, so pure green becomes "00FF00".
            return (ToRgb(color) & 0xFFFFFF).ToString("X6", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal static int ToRgb(Color color)
        {
            // Each channel is clamped to 0..1 and scaled to 0..255 before packing, so over-bright
            // values such as r = 1.4 still give 0xFF in the red byte.
            return Mathf.RoundToInt(Mathf.Clamp01(color.r) * 255f) << 16 |
                Mathf.RoundToInt(Mathf.Clamp01(color.g) * 255f) << 8 |
                Mathf.RoundToInt(Mathf.Clamp01(color.b) * 255f);
        }

        internal static Color FromRgb(int rgb)
        {
            // Alpha is always 1; only RGB is carried.
            return new Color(((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);
        }

        // White is what's there to be looked at: not dyed.
        internal static bool IsPlain(Color color)
        {
            // The comparison happens after rounding to bytes, so a channel of 0.999 still counts
            // as plain.
            return ToRgb(color) == 0xFFFFFF;
        }

        // 0 is "no color"; 0x1000000 | 0xRRGGBB is one, so black reads as a color and not as none.
        internal static int Packed(Color? color)
        {
            // Black packs to 0x1000000, while white and null both pack to 0.
            return color == null || IsPlain(color.Value) ? 0 : (0x1000000 | ToRgb(color.Value));
        }

        internal static Dictionary<string, Color> Saved(Player player)
        {
            var saved = new Dictionary<string, Color>();
            string data;
            // A null player or no stored key gives an empty dictionary rather than null.
            if (player == null || !player.m_customData.TryGetValue(SaveKey, out data))
            {
                return saved;
            }

            foreach (var part in data.Split(';'))
            {
                var equals = part.IndexOf('=');
                Color color;
                // A part with no '=', an empty name or bad hex is skipped. A repeated name keeps
                // the last value.
                if (equals > 0 && TryParse(part.Substring(equals + 1), out color))
                {
                    saved[part.Substring(0, equals)] = color;
                }
            }

            return saved;
        }

        internal static void Save(Player player, string cape, Color? color)
        {
            if (player == null || string.IsNullOrEmpty(cape))
            {
                return;
            }

            // The whole string is rebuilt from Saved, so malformed entries disappear on the next
            // save.
            var saved = Saved(player);
            if (color == null || IsPlain(color.Value))
            {
                saved.Remove(cape);
            }
            else
            {
                saved[cape] = color.Value;
            }

            // With no colors left, the key is removed instead of storing an empty string.
            if (saved.Count == 0)
            {
                player.m_customData.Remove(SaveKey);
            }
            else
            {
                player.m_customData[SaveKey] = string.Join(";", saved.Select(
                    pair => pair.Key + "=" + ToHex(pair.Value)));
            }
        }

        // The cape the player's ZDO says is worn.
        internal static int ShownCape(Player player)
        {
            if (!player)
            {
                return 0;
            }

            // A missing view or ZDO yields 0, the same as wearing no cape.
            return CharacterView(player)?.GetZDO()?.GetInt(ZDOVars.s_shoulderItem, 0) ?? 0;
        }

        internal static GameObject CapePrefab(int hash)
        {
            // Hash 0 means no cape is worn.
            if (hash == 0 || !ObjectDB.instance)
            {
                return null;
            }

            return ObjectDB.instance.GetItemPrefab(hash);
        }

        internal static Color? SavedColor(Player player, int hash)
        {
            var prefab = CapePrefab(hash);
            Color color;
            // Colors are saved under the prefab's name, so the hash is first resolved to a prefab.
            return prefab && Saved(player).TryGetValue(prefab.name, out color) ? color : null;
        }

        // Writes the color the wearer asked for into the player's ZDO, which everyone's client reads.
        [HarmonyPatch(typeof(Player), "Update")]
        internal static class Publish
        {
            /// <summary>
            /// The earliest time the next throttled publish may run.
            /// </summary>
            private static float next;

            private static void Postfix(Player __instance)
            {
                // Only the local player publishes. Normally this happens at most every 0.25 s, but
                // while previewing it happens every frame so color changes show at once.
                if (__instance != Player.m_localPlayer || (!Previewing && Time.time < next))
                {
                    return;
                }

                // Previewing ends as soon as the player gets up, and the saved color takes over.
                if (Previewing && !__instance.IsAttached())
                {
                    Previewing = false;
                    Preview = null;
                }

                next = Time.time + 0.25f;

                var zdo = CharacterView(__instance)?.GetZDO();
                // Only the ZDO's owner may write it; other clients just read it in Draw.
                if (zdo == null || !zdo.IsOwner())
                {
                    return;
                }

                var shoulder = zdo.GetInt(ZDOVars.s_shoulderItem, 0);
                // With no cape worn, 0 is sent so nothing gets tinted.
                var packed = shoulder == 0
                    ? 0
                    : Packed(Previewing ? Preview : SavedColor(__instance, shoulder));
                // Values are written only when they change, so unchanged frames don't modify the
                // ZDO.
                if (zdo.GetInt(ZdoKey, 0) != packed)
                {
                    zdo.Set(ZdoKey, packed);
                }
                // This records which cape the color was chosen for; Draw compares it with the cape
                // it actually draws.
                if (zdo.GetInt(ZdoFor, 0) != shoulder)
                {
                    zdo.Set(ZdoFor, shoulder);
                }
            }
        }

        // Tints the cape through MaterialMan (_Color * tint).
        [HarmonyPatch(typeof(VisEquipment), "UpdateVisuals")]
        internal static class Draw
        {
            private static readonly AccessTools.FieldRef<VisEquipment, ZNetView> View =
                AccessTools.FieldRefAccess<VisEquipment, ZNetView>("m_nview");
            private static readonly AccessTools.FieldRef<VisEquipment, List<GameObject>> Instances =
                AccessTools.FieldRefAccess<VisEquipment, List<GameObject>>("m_shoulderItemInstances");
            private static readonly AccessTools.FieldRef<VisEquipment, int> Drawn =
                AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
            private static readonly int ColorId = Shader.PropertyToID("_Color");
            // What each VisEquipment tinted last time, and what it was tinted to.
            private static readonly ConditionalWeakTable<VisEquipment, State> States =
                new ConditionalWeakTable<VisEquipment, State>();

            /// <summary>
            /// Instances is the list seen last, Packed is the color last applied, Next is when a
            /// dyed cape is tinted again, and Tinted holds the objects to reset.
            /// </summary>
            private sealed class State
            {
                public List<GameObject> Instances;
                public int Packed;
                public float Next;
                public readonly List<GameObject> Tinted = new List<GameObject>();
            }

            private static void Postfix(VisEquipment __instance)
            {
                // Armor stands, non-player characters, and the case with no MaterialMan are left
                // alone.
                if (!__instance.m_isPlayer || __instance.m_isArmorStand || MaterialMan.instance == null)
                {
                    return;
                }

                var zdo = View(__instance)?.GetZDO();
                // The color is used only if ZdoFor matches the cape being drawn. During a swap the
                // stale color reads as 0, so the old tint is cleared rather than moved to the new
                // cape.
                var packed = ShowColors.Value && zdo != null &&
                    zdo.GetInt(ZdoFor, 0) == Drawn(__instance)
                    ? zdo.GetInt(ZdoKey, 0)
                    : 0;

                var instances = Instances(__instance);
                var state = States.GetOrCreateValue(__instance);
                // Nothing is done when the list and color are unchanged and the cape is either
                // undyed or was tinted less than 2 s ago; dyed capes are re-tinted every 2 s.
                if (ReferenceEquals(state.Instances, instances) && state.Packed == packed && (packed == 0 || Time.time < state.Next))
                {
                    return;
                }

                // A rebuilt cape comes with new instances; what was tinted before is forgotten.
                if (!ReferenceEquals(state.Instances, instances))
                {
                    state.Tinted.Clear();
                }

                state.Instances = instances;
                state.Packed = packed;
                state.Next = Time.time + 2f;

                try
                {
                    // An error here is logged instead of escaping from UpdateVisuals.
                    Apply(instances, packed, state);
                }
                catch (Exception ex)
                {
                    Log.LogWarning("Couldn't color a cape: " + ex.Message);
                }
            }

            private static void Apply(List<GameObject> instances, int packed, State state)
            {
                // No color: every tinted object that still exists is reset to its material's own
                // value.
                if (packed == 0)
                {
                    foreach (var cape in state.Tinted)
                    {
                        if (cape)
                        {
                            MaterialMan.instance.ResetValue(cape, ColorId);
                        }
                    }

                    state.Tinted.Clear();
                    return;
                }

                if (instances == null)
                {
                    return;
                }

                // This strips the 0x1000000 "has a color" flag and keeps only the RGB.
                var color = FromRgb(packed & 0xFFFFFF);
                foreach (var cape in instances)
                {
                    if (!cape)
                    {
                        continue;
                    }

                    // The tint goes on the ItemStyle object where there is one.
                    var style = cape.GetComponentInChildren<ItemStyle>(true);
                    // Without an ItemStyle, the cape object itself is tinted.
                    var tintRoot = style ? style.gameObject : cape;

                    // The tint multiplies the color of the first material under it that has one.
                    var existing = Color.white;
                    foreach (var renderer in tintRoot.GetComponentsInChildren<Renderer>(true))
                    {
                        // sharedMaterial is read so the base color is the material's own, not a
                        // tinted one. A base of (0.5, 0.5, 0.5) with dye FF0000 gives (0.5, 0, 0).
                        var material = renderer.sharedMaterial;
                        if (material && material.HasProperty(ColorId))
                        {
                            existing = material.GetColor(ColorId);
                            break;
                        }
                    }

                    MaterialMan.instance.SetValue(tintRoot, ColorId, existing * color, true);
                    // Each root is listed once, so a later reset touches it only once.
                    if (!state.Tinted.Contains(tintRoot))
                    {
                        state.Tinted.Add(tintRoot);
                    }
                }
            }
        }
    }
}
