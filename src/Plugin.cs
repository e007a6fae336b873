using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace StrikerExtraModules
{
    /// <summary>
    /// Loaded by BepInEx as a plugin; it waits for VoidManager to load first because of the
    /// dependency attribute.
    /// </summary>
    [BepInPlugin(MyPluginInfo.GUID, MyPluginInfo.Name, MyPluginInfo.Version)]
    [BepInDependency("VoidCrewModdingTeam.VoidManager")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake, so it is null until this plugin has started; the patches log through it.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// The walking-collider patch checks this for null before starting its coroutine on it.
        /// </summary>
        internal static Plugin Instance;

        /// <summary>
        /// Path prefixes of the Striker's hallway meshes, graphics and colliders for each wing,
        /// that the wall cut may touch.
        /// </summary>
        internal static readonly string[] CutMeshes =
        {
            "MTM_Striker_Interior_01/Graphics/RightWing_Hallway/MTM_Striker_Interior_RightWing_Hallway/",
            "MTM_Striker_Interior_01/Graphics/RightWing_Hallway/Colliders/",
            "MTM_Striker_Interior_01/Graphics/LeftWing_Hallway/MTM_Striker_Interior_LeftWing_Hallway/",
            "MTM_Striker_Interior_01/Graphics/LeftWing_Hallway/Colliders/",
        };

        /// <summary>
        /// The two extra slots: one on each wing.
        /// SourceSocket is the original slot's index in the vanilla socket list
        /// (3 = right wing, 6 = left). The offset moves the copy along that socket's own axis.
        /// </summary>
        internal static readonly SlotDef[] Slots =
        {
            new SlotDef
            {
                // A vanilla socket index, so it only means a right-wing slot while the game's
                // socket order stays as it is.
                SourceSocket = 3,
                Offset = new Vector3(ExtraSlots.SlotSize, 0f, 0f),
                CutCenter = new Vector3(0.1f, 1.5f, -2f),
                Remove = new[]
                {
                    // The corridor's own wall on the far side of the new room.
                    "Defects_Striker/DefectTubes/Defect_Tube_06",
                    // The cap on the outer end of the three-way junction, and the wall that
                    // closes off the corridor's dead end.
                    "Defects_Striker/Defect Pipes/Defect_WallBox_06",
                    "Defects_Striker/Defect Pipes/Defect_WallBox_07",
                    "MTM_Striker_Interior_01/Graphics/RightWing_Hallway/Colliders/MTM_Striker_Interior_RightWing_Hallway_Colliders/Striker_Interior_R_Wing_RearWallBlock_Collider"
                }
            },
            new SlotDef
            {
                SourceSocket = 6,
                Offset = new Vector3(-ExtraSlots.SlotSize, 0f, 0f),
                CutCenter = new Vector3(-0.1f, 1.5f, -2f),
                Remove = new[]
                {
                    "Defects_Striker/DefectTubes/Defect_Tube_05",
                    "MTM_Striker_Interior_01/Graphics/LeftWing_Hallway/Colliders/MTM_Striker_Interior_LeftWing_Hallway_Colliders/Striker_Interior_L_Wing_RearWallBlock_Collider"
                }
            }
        };

        /// <summary>
        /// Patches are applied only after Log is set, so no patch can run before it has a logger.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            Instance = this;
            // Applies every Harmony patch in this assembly, under the GUID as the Harmony id.
            new Harmony(MyPluginInfo.GUID).PatchAll();
            Log.LogInfo($"{MyPluginInfo.Name} {MyPluginInfo.Version} loaded");
        }
    }

    /// <summary>
    /// One place for the id, name and version that the plugin attribute and the load message both
    /// use.
    /// </summary>
    internal static class MyPluginInfo
    {
        /// <summary>
        /// Also the Harmony id, so changing it changes the owner name on every patch.
        /// </summary>
        public const string GUID = "StrikerExtraModules";
        public const string Name = "Striker Extra Modules";
        public const string Version = "1.0.0";
    }
}
