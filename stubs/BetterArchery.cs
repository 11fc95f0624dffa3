// Stand-in for Better Archery, another BepInEx plug-in: its two quiver settings, and a quiver that hangs
// on the local player's BackBow_attach while a bow hangs there, placed where those settings say.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace BetterArchery
{
    [BepInPlugin("ishid4.mods.betterarchery", "Better Archery", "1.0.0")]
    public class BetterArcheryPlugin : BaseUnityPlugin
    {
        public static ConfigEntry<Vector3> QuiverModelPosition;
        public static ConfigEntry<Vector3> QuiverModelRotation;

        private void Awake()
        {
            QuiverModelPosition = Config.Bind("Quiver", "Position", new Vector3(0.1f, -0.05f, 0.15f), "Where the quiver hangs.");
            QuiverModelRotation = Config.Bind("Quiver", "Rotation", new Vector3(10f, 80f, 20f), "How the quiver is turned.");
        }

        private void Update()
        {
            var player = Player.m_localPlayer;
            var back = player ? Utils.FindChild(player.transform, "BackBow_attach", Utils.IterativeSearchType.DepthFirst) : null;
            if (!back)
            {
                return;
            }

            Transform quiver = null;
            var bow = false;
            foreach (Transform child in back)
            {
                if (child.name.EndsWith("_QuiverInstance"))
                {
                    quiver = child;
                }
                else
                {
                    bow = true;
                }
            }

            if (bow && !quiver)
            {
                quiver = new GameObject("BetterArchery_QuiverInstance").transform;
                quiver.SetParent(back, false);
                quiver.localPosition = QuiverModelPosition.Value;
                quiver.localEulerAngles = QuiverModelRotation.Value;
            }
            else if (!bow && quiver)
            {
                Object.Destroy(quiver.gameObject);
            }
        }
    }
}
