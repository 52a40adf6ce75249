/*
 * Lets the player place, break, save and restore stone-brick castle pieces in TABS. Update polls
 * keys and timers. A placement click raycasts to a surface, BuildSelected opens one
 * BuilderStructure, and a shape builder adds bricks through CreateBrick or
 * CreateCurvedTowerSegment to both that structure and the shared bricks list before support checks
 * run. Brick collision and trigger callbacks return through HandleBrickCollision and
 * HandleBrickTrigger, which pick an explosive breach, a single-brick projectile fracture or a
 * ground-impact fracture. Harmony hooks save a JSON baseline at battle start and reload it after a
 * reset, and a generation counter cancels stale coroutines.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.GameMode;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace PhysicsCastleBuilder
{
    /// <summary>
    /// BepInEx creates this single component. Awake binds config and hooks, Update drives input and
    /// the timed scans, OnGUI draws the builder window, and OnDestroy undoes the hooks, the
    /// layer-collision changes and the created assets.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class PhysicsCastleBuilderPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.openai.tabs.physicscastlebuilder";
        public const string PluginName = "Physics Castle Builder";
        public const string PluginVersion = "1.0.4";

        /// <summary>
        /// Shape used for the next placement. BuildSelected switches on it and passes its name to
        /// BeginStructure, so member names also appear in structure object names such as
        /// PhysicsCastle_Wall_3.
        /// </summary>
        private enum BuildTool
        {
            Brick,
            Wall,
            Tower,
            Platform,
            Stairs,
            RaisedDeck,
            Flag
        }

        // Manual color only. PhysicsCastleBuilder identifies no teams or
        // ownership automatically; the selected color applies only to new
        // flags until F11/the UI button changes it again.
        private enum FlagTeamMode
        {
            Red,
            Blue
        }

        /// <summary>
        /// Global registry of live bricks. The brick limit, saving, the window counter and layer
        /// changes all read it. RemoveBrickImmediately and UnregisterBrick take entries out, and
        /// SaveStructures also prunes destroyed entries it finds.
        /// </summary>
        private readonly List<BuilderBrick> bricks = new List<BuilderBrick>();
        /// <summary>
        /// Every structure created by BeginStructure, in creation order. Update's crowd-pressure
        /// pass drops destroyed entries from it, and ClearStructures empties it.
        /// </summary>
        private readonly List<BuilderStructure> structures = new List<BuilderStructure>();
        /// <summary>
        /// Fragments created by FractureBrick, oldest first. TrimDebrisList destroys from the front
        /// when the cap is reached.
        /// </summary>
        private readonly List<GameObject> debrisFragments = new List<GameObject>();
        /// <summary>
        /// Keys are placementLayer * 32 + otherLayer, so layers 8 and 9 give 265. The value true
        /// records that the pair was ignored before ApplyNamedLayerCollisionCompatibility enabled
        /// it. OnDestroy decodes each key with / 32 and % 32 to restore the ignore flag.
        /// </summary>
        private readonly Dictionary<int, bool> originalLayerCollisionStates = new Dictionary<int, bool>();

        // Reused scratch buffers for impact handling. Unity physics messages run
        // on the main thread, so one buffer per plugin instance is sufficient.
        private readonly Collider[] explosionColliderBuffer = new Collider[256];
        /// <summary>
        /// The set removes duplicates and the list keeps a sortable order. Both, and the structure
        /// set below, are filled and emptied within one ApplyExplosiveBreach call, and
        /// ResetDestructionRuntimeState clears them again before a load.
        /// </summary>
        private readonly HashSet<BuilderBrick> explosionBrickSet = new HashSet<BuilderBrick>();
        private readonly List<BuilderBrick> explosionBrickCandidates = new List<BuilderBrick>();
        private readonly HashSet<BuilderStructure> explosionAffectedStructures = new HashSet<BuilderStructure>();
        /// <summary>
        /// Maps a projectile root's instance ID to the Time.time of its last accepted detonation,
        /// so one bomb touching several bricks breaches only once per 1.25 seconds. Entries older
        /// than 5 seconds are pruned only when the map grows past 96.
        /// </summary>
        private readonly Dictionary<int, float> recentExplosiveDetonations = new Dictionary<int, float>();

        /// <summary>
        /// Built once. Every save, load and verification pass uses the same converters and
        /// invariant culture, so text written by SerializeStructureSave parses the same way in
        /// TryDeserializeStructureSave.
        /// </summary>
        private static readonly JsonSerializerSettings StructureJsonSettings = CreateStructureJsonSettings();

        private ConfigEntry<KeyCode> toggleKey;
        private ConfigEntry<KeyCode> removeStructureKey;
        private ConfigEntry<int> placeMouseButtonConfig;
        private ConfigEntry<int> maxBricksConfig;
        private ConfigEntry<float> placementDistanceConfig;
        private ConfigEntry<string> placementLayerNameConfig;
        private ConfigEntry<bool> enableNamedUnitLayerCollisionsConfig;
        private ConfigEntry<int> maximumDebrisFragmentsConfig;
        private ConfigEntry<float> debrisLifetimeConfig;
        private ConfigEntry<float> fractureImpactSpeedConfig;
        private ConfigEntry<bool> restoreStructuresAfterBattleResetConfig;

        /// <summary>
        /// Resolves to the PhysicsCastleBuilder folder under the BepInEx config path.
        /// SaveStructures creates that folder on demand and uses .tmp and .bak files next to this
        /// path while replacing it.
        /// </summary>
        private string SavePath =>
            Path.Combine(Path.Combine(Paths.ConfigPath, "PhysicsCastleBuilder"), "structures.json");

        private BuildTool selectedTool = BuildTool.Brick;
        private bool builderEnabled;
        private GameObject buildRoot;
        private Material stoneMaterial;
        private PhysicMaterial brickPhysicsMaterial;
        private Mesh curvedTowerSegmentMesh;
        private MaterialPropertyBlock curvedTowerPropertyBlock;
        /// <summary>
        /// Structure that CreateBrick and CreateCurvedTowerSegment attach new bricks to.
        /// BeginStructure sets it and EndStructure clears it. When it is null, creating a brick
        /// first opens a LoosePieces structure.
        /// </summary>
        private BuilderStructure activeStructure;
        private string statusText = "Ready";
        private float statusUntil;
        private int structureCounter;
        /// <summary>
        /// Yaw in degrees, changed in 15-degree steps by Q and E with no wrapping. Three presses of
        /// E give 45, and twenty-four presses of Q give -360.
        /// </summary>
        private float rotationY;
        /// <summary>
        /// Unity layer index, 0 to 31, given to every brick, fragment and flag pole. Its bit, 1
        /// &lt;&lt; placementLayer, is what the cursor masks and the layer-collision pairs are
        /// edited for.
        /// </summary>
        private int placementLayer;
        /// <summary>
        /// Position in CyclePlacementLayer's probe list. At -1, the next press starts at the first
        /// probe.
        /// </summary>
        private int layerCycleIndex = -1;
        // Diagnostics/guardrails that must not run every frame.
        private float nextPlacementMaskScanTime;
        private float nextCrowdPressureScanTime;
        private float nextAutomaticSupportScanTime;
        /// <summary>
        /// Keeps Update from starting a second support scan while the previous coroutine is still
        /// running.
        /// </summary>
        private bool automaticSupportScanRunning;
        private readonly List<BuilderStructure> automaticSupportStructureSnapshot = new List<BuilderStructure>();
        private Coroutine automaticSupportScanCoroutine;
        /// <summary>
        /// ClearStructures and OnDestroy increment this. A running support scan compares it with
        /// the value it captured before each structure and stops once they differ.
        /// </summary>
        private int automaticSupportScanGeneration;

        /// <summary>
        /// Step budget handed to each structure's incremental support check. ApplyExplosiveBreach
        /// also uses it as the map size above which old detonation entries are pruned.
        /// </summary>
        private const int AutomaticSupportChecksPerFrame = 96;
        private bool placementMaskSummaryLogged;
        private bool layerCycleStarted;
        /// <summary>
        /// Starts far in the past, and the point below starts far away, so the first projectile hit
        /// always passes ApplyProjectileBreach's 0.12-second, 1.5-metre duplicate filter.
        /// </summary>
        private float lastProjectileImpactTime = -100f;
        private Vector3 lastProjectileImpactPoint = new Vector3(999999f, 999999f, 999999f);
        private float lastUnknownImpactLogTime = -100f;
        /// <summary>
        /// GUI-space rectangle, with its origin at the top left, that GUI.Window updates when the
        /// window is dragged. IsPointerOverBuilderWindow tests the mouse against it so clicks on
        /// the window do not also place construction.
        /// </summary>
        private Rect windowRect = new Rect(12f, 12f, UiWidth, UiHeight);
        /// <summary>
        /// One material per flag pole made by SetPoleMaterial. They are kept only so OnDestroy can
        /// destroy them.
        /// </summary>
        private readonly List<Material> flagMaterials = new List<Material>();

        /// <summary>
        /// Placement heights are multiples of this: course n sits n * 0.5 above the origin.
        /// SnapPlacement lifts a piece by half of it so the piece's bottom face meets the hit
        /// surface.
        /// </summary>
        private const float BrickHeight = 0.5f;
        private const float DefaultBrickWidth = 1f;
        private const float DefaultBrickDepth = 0.5f;
        private const float RotationStep = 15f;
        private const float UiWidth = 470f;
        private const float UiHeight = 444f;

        private FlagTeamMode flagTeamMode = FlagTeamMode.Red;
        /// <summary>
        /// Lets the static Harmony callbacks reach the live plugin. Awake sets it before installing
        /// hooks, and OnDestroy clears it only if it still points to this instance.
        /// </summary>
        private static PhysicsCastleBuilderPlugin instance;
        private Harmony battleResetHarmony;
        /// <summary>
        /// True only after a non-empty save verified on disk or a complete load.
        /// RestoreBattleBaselineAfterReset requires it before reloading, so a battle started with
        /// no bricks leaves construction alone on reset.
        /// </summary>
        private bool battleResetBaselineReady;
        /// <summary>
        /// Set by the reset prefix and cleared when the restore coroutine finishes or bails out.
        /// While it is set, QueueBattleBaselineCapture and CaptureBattleBaseline skip taking a new
        /// baseline.
        /// </summary>
        private bool battleResetInProgress;
        /// <summary>
        /// Every lifecycle event increments this, and each coroutine remembers the value it started
        /// with. A coroutine that finds a different value after its wait has been superseded and
        /// exits without touching structures.
        /// </summary>
        private int battleLifecycleGeneration;
        private Coroutine battleLifecycleCoroutine;

        private const string BattleResetHarmonyId =
            "com.openai.tabs.physicscastlebuilder.BattleResetRestore";

        /// <summary>
        /// Order matters here. The layer is resolved before the collision and cursor-mask passes
        /// that use its bit. The physics material exists before any brick is made. The instance is
        /// set before Harmony can call the static callbacks. SaveOnConfigSet makes later config
        /// writes, such as CyclePlacementLayer's, persist immediately.
        /// </summary>
        private void Awake()
        {
            toggleKey = Config.Bind(
                "Controls",
                "ToggleBuilder",
                KeyCode.F8,
                "Toggles the construction mode.");

            removeStructureKey = Config.Bind(
                "Controls",
                "RemoveTargetStructure",
                KeyCode.Backspace,
                "Removes the complete Physics Castle Builder structure currently under the cursor. X still removes only one targeted brick; Delete still clears all construction.");

            placeMouseButtonConfig = Config.Bind(
                "Controls",
                "PlaceMouseButton",
                2,
                "Mouse button used to place construction. 0=left, 1=right, 2=middle. Default 2 keeps normal left-click unit placement free.");

            // Checked by CreateBrick and CreateCurvedTowerSegment before each brick, and by
            // LoadStructures against the whole save. Values below 1 act as 1.
            maxBricksConfig = Config.Bind(
                "Performance",
                "MaximumBricksV040",
                3000,
                "Maximum number of individual bricks allowed in one loaded scene (3x the previous default).");

            placementDistanceConfig = Config.Bind(
                "Performance",
                "PlacementDistance",
                250f,
                "Maximum distance for aiming and placing construction pieces.");

            placementLayerNameConfig = Config.Bind(
                "Placement",
                "UnitPlacementLayer",
                "Ground",
                "Layer assigned to construction colliders. It is included only in TABS PrimaryActionMask and removed from InvalidUnitPlacementMask. Press F9 to cycle available layers.");

            enableNamedUnitLayerCollisionsConfig = Config.Bind(
                "Placement",
                "EnableNamedUnitLayerCollisions",
                true,
                "Enables physics collision between the selected construction layer and common TABS unit/ground layers when those pairs were disabled by the game's layer matrix.");

            maximumDebrisFragmentsConfig = Config.Bind(
                "Destruction",
                "MaximumDebrisFragments",
                800,
                "Hard cap on temporary dynamic stone fragments to protect performance during large collapses.");

            debrisLifetimeConfig = Config.Bind(
                "Destruction",
                "DebrisLifetimeSeconds",
                14f,
                "How long small stone fragments remain before cleanup.");

            fractureImpactSpeedConfig = Config.Bind(
                "Destruction",
                "GroundImpactFractureSpeed",
                7.5f,
                "Minimum impact speed for a released brick to fracture when it hits a static surface.");

            restoreStructuresAfterBattleResetConfig = Config.Bind(
                "General",
                "RestoreStructuresAfterBattleReset",
                true,
                "Automatically saves the current construction when a battle begins and restores it after the game's Reset Match / Restart Match command.");

            Config.SaveOnConfigSet = true;
            placementLayer = ResolvePlacementLayer(placementLayerNameConfig.Value);
            ApplyNamedLayerCollisionCompatibility();
            CreateBrickPhysicsMaterial();
            ApplyTabsPlacementMaskCompatibility();
            instance = this;
            if (restoreStructuresAfterBattleResetConfig.Value)
            {
                InstallBattleResetHooks();
            }

            Logger.LogInfo("Physics Castle Builder 1.0.4 loaded (direct TABS integration / Newtonsoft save layer).");
            Logger.LogInfo("Construction mode is off by default. Press " + toggleKey.Value + " to enable it.");
            Logger.LogInfo("Controls: middle-click places construction; F1-F6 select building tools; F7 selects Flag; F8 toggles builder; Backspace removes the targeted structure; X removes one brick; Delete clears all; F9 cycles construction layers; F10 logs placement diagnostics; Q/E rotate; R resets rotation.");
            Logger.LogInfo("Construction colliders use layer '" + LayerMask.LayerToName(placementLayer) + "' (" + placementLayer + ").");
            Logger.LogInfo("Unit placement compatibility targets only PlacementCursor.PrimaryActionMask (include construction layer) and InvalidUnitPlacementMask (exclude construction layer). Other TABS masks are left untouched.");
            Logger.LogInfo("Flag colors are manual only: choose Red or Blue in the builder menu; F11 switches between them. No automatic team detection is used.");
            Logger.LogInfo("Projectile damage is localized: the directly struck brick fractures; only genuinely unsupported structure sections are released.");
            Logger.LogInfo("Available Unity layers: " + GetAvailableLayers());
        }

        /// <summary>
        /// Adds a postfix to BaseGameMode.OnEnterBattleState for baseline capture, and the same
        /// prefix and postfix pair to RestartMatch and ResetMatch. A missing target only logs a
        /// message. Any exception unpatches whatever was already applied, leaving automatic restore
        /// off while Ctrl+S and Ctrl+L still work.
        /// </summary>
        private void InstallBattleResetHooks()
        {
            try
            {
                // TABS owns these lifecycle methods. Patch them directly instead
                // of scanning a large assembly during startup.
                MethodBase enterBattle = AccessTools.Method(
                    typeof(BaseGameMode),
                    "OnEnterBattleState");
                MethodBase restartMatch = AccessTools.Method(
                    typeof(BaseGameMode),
                    "RestartMatch");
                MethodBase resetMatch = AccessTools.Method(
                    typeof(BaseGameMode),
                    "ResetMatch");
                MethodInfo enterPostfix = AccessTools.Method(
                    typeof(PhysicsCastleBuilderPlugin),
                    nameof(OnBattleEnteredPostfix));
                MethodInfo prefix = AccessTools.Method(
                    typeof(PhysicsCastleBuilderPlugin),
                    nameof(OnBattleResetPrefix));
                MethodInfo postfix = AccessTools.Method(
                    typeof(PhysicsCastleBuilderPlugin),
                    nameof(OnBattleResetPostfix));

                // AccessTools.Method returns null for a name it cannot resolve. The three
                // callbacks are private statics of this class, and failing here patches nothing.
                if (enterPostfix == null || prefix == null || postfix == null)
                {
                    throw new MissingMethodException(
                        "One or more Physics Castle Builder Harmony callbacks could not be resolved.");
                }

                battleResetHarmony = new Harmony(BattleResetHarmonyId);
                HarmonyMethod enterPatch = new HarmonyMethod(enterPostfix);
                HarmonyMethod prefixPatch = new HarmonyMethod(prefix);
                HarmonyMethod postfixPatch = new HarmonyMethod(postfix);

                int enterPatchedCount = 0;
                int patchedCount = 0;
                if (enterBattle != null)
                {
                    battleResetHarmony.Patch(enterBattle, postfix: enterPatch);
                    enterPatchedCount++;
                    Logger.LogInfo(
                        "Hooked direct TABS lifecycle target: " +
                        enterBattle.DeclaringType.FullName + "." + enterBattle.Name);
                }
                else
                {
                    Logger.LogWarning(
                        "TABS BaseGameMode.OnEnterBattleState was not found; automatic battle baseline capture cannot be installed.");
                }

                if (restartMatch != null)
                {
                    battleResetHarmony.Patch(restartMatch, prefixPatch, postfixPatch);
                    patchedCount++;
                    Logger.LogInfo(
                        "Hooked direct TABS lifecycle target: " +
                        restartMatch.DeclaringType.FullName + "." + restartMatch.Name);
                }

                // When both lookups resolve to the same method, this is skipped so that method
                // gets one prefix and one postfix rather than two of each.
                if (resetMatch != null && resetMatch != restartMatch)
                {
                    battleResetHarmony.Patch(resetMatch, prefixPatch, postfixPatch);
                    patchedCount++;
                    Logger.LogInfo(
                        "Hooked direct TABS lifecycle target: " +
                        resetMatch.DeclaringType.FullName + "." + resetMatch.Name);
                }

                Logger.LogInfo(
                    "Battle lifecycle integration installed through direct TABS references: " +
                    "Landfall.TABS.GameMode.BaseGameMode (enter=" + enterPatchedCount +
                    ", reset=" + patchedCount + ").");
                // Restoring needs both a capture hook and a reset hook, so a zero count on either
                // side leaves the feature only partly working.
                if (enterPatchedCount == 0 || patchedCount == 0)
                {
                    Logger.LogWarning(
                        "Automatic battle-reset restoration is only partially available for this TABS build. Ctrl+S and Ctrl+L remain available.");
                }
            }
            catch (Exception exception)
            {
                // Removes any patches applied before the failure. An exception from unpatching is
                // swallowed, and the warning below reports the original exception.
                if (battleResetHarmony != null)
                {
                    try
                    {
                        battleResetHarmony.UnpatchSelf();
                    }
                    catch
                    {
                    }

                    battleResetHarmony = null;
                }

                Logger.LogWarning("Battle reset hooks could not be installed: " + exception);
            }
        }

        /// <summary>
        /// Harmony postfix run after OnEnterBattleState. It is static because Harmony calls it
        /// without a plugin instance, and the null check covers calls after OnDestroy.
        /// </summary>
        private static void OnBattleEnteredPostfix()
        {
            if (instance != null)
            {
                instance.QueueBattleBaselineCapture();
            }
        }

        /// <summary>
        /// Harmony prefix run before RestartMatch or ResetMatch. Raising the generation and
        /// stopping the coroutine cancel any baseline capture still waiting, so it cannot save the
        /// state the reset discards.
        /// </summary>
        private static void OnBattleResetPrefix()
        {
            if (instance != null)
            {
                instance.Logger.LogInfo("TABS battle-reset prefix received; preserving current construction baseline.");
                instance.battleResetInProgress = true;
                instance.battleLifecycleGeneration++;
                if (instance.battleLifecycleCoroutine != null)
                {
                    instance.StopCoroutine(instance.battleLifecycleCoroutine);
                    instance.battleLifecycleCoroutine = null;
                }
            }
        }

        /// <summary>
        /// Runs after the reset method returns. The restore itself waits inside the coroutine that
        /// QueueBattleResetRestore starts.
        /// </summary>
        private static void OnBattleResetPostfix()
        {
            if (instance != null)
            {
                instance.Logger.LogInfo("TABS battle-reset postfix received; scheduling structure restoration.");
                instance.QueueBattleResetRestore();
            }
        }

        /// <summary>
        /// Starts CaptureBattleBaseline under a fresh generation, stopping any earlier lifecycle
        /// coroutine. Does nothing when restore is disabled or a reset is still being handled.
        /// </summary>
        private void QueueBattleBaselineCapture()
        {
            if (!restoreStructuresAfterBattleResetConfig.Value || battleResetInProgress)
            {
                return;
            }

            int generation = ++battleLifecycleGeneration;
            if (battleLifecycleCoroutine != null)
            {
                StopCoroutine(battleLifecycleCoroutine);
            }

            battleLifecycleCoroutine = StartCoroutine(CaptureBattleBaseline(generation));
        }

        /// <summary>
        /// Waits one frame plus 0.25 s of real time, which timeScale does not affect, then saves
        /// through SaveStructures(true); that call sets or clears battleResetBaselineReady. With no
        /// bricks it marks the baseline unavailable instead of saving, so an older file stays on
        /// disk but is not restored.
        /// </summary>
        private IEnumerator CaptureBattleBaseline(int generation)
        {
            // Let TABS finish placing units/props/colliders before taking a
            // transactional baseline. This timer never runs in the Update loop.
            yield return null;
            yield return new WaitForSecondsRealtime(0.25f);

            // Either a newer lifecycle event took over or a reset began during the wait.
            if (generation != battleLifecycleGeneration || battleResetInProgress)
            {
                yield break;
            }

            if (bricks.Count == 0)
            {
                battleResetBaselineReady = false;
                Logger.LogInfo("Battle started without Physics Castle Builder bricks; automatic reset restoration is inactive for this battle.");
            }
            else
            {
                SaveStructures(true);
                if (battleResetBaselineReady)
                {
                    Logger.LogInfo("Captured the pre-destruction battle structure layout for automatic reset restoration.");
                }
                else
                {
                    Logger.LogWarning("Battle structure baseline capture failed; automatic reset restoration is unavailable until a valid save succeeds.");
                }
            }

            battleLifecycleCoroutine = null;
        }

        /// <summary>
        /// Logs the values the restore depends on, then starts RestoreBattleBaselineAfterReset
        /// under a new generation. When the feature is off, it only clears the
        /// battleResetInProgress flag that the prefix set.
        /// </summary>
        private void QueueBattleResetRestore()
        {
            Logger.LogInfo(
                "Queueing battle structure restore: baselineReady=" + battleResetBaselineReady +
                ", saveExists=" + File.Exists(SavePath) + ", registeredBricks=" + bricks.Count + ".");

            if (!restoreStructuresAfterBattleResetConfig.Value)
            {
                battleResetInProgress = false;
                return;
            }

            int generation = ++battleLifecycleGeneration;
            if (battleLifecycleCoroutine != null)
            {
                StopCoroutine(battleLifecycleCoroutine);
            }

            battleLifecycleCoroutine = StartCoroutine(RestoreBattleBaselineAfterReset(generation));
        }

        /// <summary>
        /// Waits 1.5 s of real time, then reloads structures.json with LoadStructures(true), which
        /// clears current construction first. battleResetInProgress is cleared on every path except
        /// the superseded one, which leaves it set.
        /// </summary>
        private IEnumerator RestoreBattleBaselineAfterReset(int generation)
        {
            // Reset Match recreates the battle grid. Restore only after a lag so
            // our restored bricks become part of the same refreshed match state.
            yield return new WaitForSecondsRealtime(1.5f);

            if (generation != battleLifecycleGeneration)
            {
                Logger.LogInfo("Battle reset restore was superseded by a newer TABS lifecycle event; skipping this stale restore.");
                yield break;
            }

            if (!battleResetBaselineReady || !File.Exists(SavePath))
            {
                Logger.LogInfo("Battle reset detected, but no non-empty structure baseline is available. No construction was changed.");
                battleResetInProgress = false;
                battleLifecycleCoroutine = null;
                yield break;
            }

            // A refused load, such as an empty, invalid or over-limit file, leaves the existing
            // bricks as they are. LoadStructures sets battleResetBaselineReady only after a
            // complete rebuild.
            LoadStructures(true);
            battleResetInProgress = false;
            battleLifecycleCoroutine = null;
        }

        /// <summary>
        /// Called from OnDestroy. UnpatchSelf removes only the patches registered under this
        /// plugin's Harmony id.
        /// </summary>
        private void RemoveBattleResetHooks()
        {
            if (battleResetHarmony == null)
            {
                return;
            }

            try
            {
                battleResetHarmony.UnpatchSelf();
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not remove battle reset hooks cleanly: " + exception.Message);
            }

            battleResetHarmony = null;
        }

        /// <summary>
        /// Runs every frame. The timed jobs use unscaled time, so they keep their 0.5 s and 1 s
        /// intervals while the game is paused or slowed, and they run whether or not builder mode
        /// is on. Only the input handlers after the early return require builder mode.
        /// </summary>
        private void Update()
        {
            if (Input.GetKeyDown(toggleKey.Value))
            {
                builderEnabled = !builderEnabled;
                // Turning the builder on applies the cursor masks at once instead of waiting up to
                // 0.5 s for the periodic pass.
                if (builderEnabled)
                {
                    ApplyTabsPlacementMaskCompatibility();
                }
                SetStatus(builderEnabled ? "Builder enabled" : "Builder disabled");
            }

            // TABS can recreate placement cursors when game modes change. Re-apply
            // the exact mask compatibility at a low cost so newly created cursors
            // also understand construction pieces, without making construction
            // friendly to every modded layer.
            if (Time.unscaledTime >= nextPlacementMaskScanTime)
            {
                nextPlacementMaskScanTime = Time.unscaledTime + 0.5f;
                ApplyTabsPlacementMaskCompatibility();
            }

            if (Time.unscaledTime >= nextCrowdPressureScanTime)
            {
                nextCrowdPressureScanTime = Time.unscaledTime + 0.5f;
                // Walks backwards so RemoveAt does not skip entries. Destroyed structures compare
                // equal to null under Unity's overloaded == and are dropped here.
                for (int index = structures.Count - 1; index >= 0; index--)
                {
                    if (structures[index] == null)
                    {
                        structures.RemoveAt(index);
                        continue;
                    }

                    structures[index].CheckCrowdPressure();
                }
            }

            // Climbing/combat disturbance can undermine support after placement.
            // Run at most once per second and process only a bounded number of
            // checks per frame; never scan every brick every frame.
            if (!automaticSupportScanRunning && Time.unscaledTime >= nextAutomaticSupportScanTime)
            {
                // The next scan time moves forward before the snapshot is taken, so an empty
                // structures list still waits a full second before the next attempt. The snapshot
                // copies the non-null structures, so changes to structures during the scan do not
                // affect its loop.
                nextAutomaticSupportScanTime = Time.unscaledTime + 1f;
                automaticSupportStructureSnapshot.Clear();
                for (int index = 0; index < structures.Count; index++)
                {
                    if (structures[index] != null)
                    {
                        automaticSupportStructureSnapshot.Add(structures[index]);
                    }
                }

                if (automaticSupportStructureSnapshot.Count > 0)
                {
                    automaticSupportScanRunning = true;
                    automaticSupportScanCoroutine = StartCoroutine(
                        RefreshAllStructureSupportIncrementally(automaticSupportScanGeneration));
                }
            }

            // Without builder mode, keys such as G, X, Delete and Ctrl+S do nothing.
            if (!builderEnabled)
            {
                return;
            }

            HandleToolSelection();
            HandleRotation();

            if (Input.GetKeyDown(KeyCode.F10))
            {
                LogCursorAndPlacementDiagnostics();
            }

            if (Input.GetKeyDown(KeyCode.F11))
            {
                CycleFlagTeamMode();
            }

            if (Input.GetKeyDown(KeyCode.F9))
            {
                CyclePlacementLayer();
            }

            HandleBuilderActions();
        }

        /// <summary>
        /// Visits the snapshot in order and yields what each structure's
        /// CheckUnsupportedBricksIncremental(96) returns before moving to the next. The generation
        /// check before each structure ends the scan early after ClearStructures or OnDestroy.
        /// </summary>
        private IEnumerator RefreshAllStructureSupportIncrementally(int generation)
        {
            try
            {
                for (int index = 0; index < automaticSupportStructureSnapshot.Count; index++)
                {
                    if (generation != automaticSupportScanGeneration)
                    {
                        yield break;
                    }

                    BuilderStructure structure = automaticSupportStructureSnapshot[index];
                    if (structure != null)
                    {
                        yield return structure.CheckUnsupportedBricksIncremental(
                            AutomaticSupportChecksPerFrame);
                    }
                }
            }
            finally
            {
                // Only a scan whose generation is still current resets the shared flags. After a
                // bump, ClearStructures or OnDestroy has already reset them.
                if (generation == automaticSupportScanGeneration)
                {
                    automaticSupportStructureSnapshot.Clear();
                    automaticSupportScanRunning = false;
                    automaticSupportScanCoroutine = null;
                }
            }
        }

        /// <summary>
        /// Several F keys pressed in the same frame are each applied in order, so the last one
        /// listed wins.
        /// </summary>
        private void HandleToolSelection()
        {
            if (Input.GetKeyDown(KeyCode.F1)) SelectTool(BuildTool.Brick);
            if (Input.GetKeyDown(KeyCode.F2)) SelectTool(BuildTool.Wall);
            if (Input.GetKeyDown(KeyCode.F3)) SelectTool(BuildTool.Tower);
            if (Input.GetKeyDown(KeyCode.F4)) SelectTool(BuildTool.Platform);
            if (Input.GetKeyDown(KeyCode.F5)) SelectTool(BuildTool.Stairs);
            if (Input.GetKeyDown(KeyCode.F6)) SelectTool(BuildTool.RaisedDeck);
            if (Input.GetKeyDown(KeyCode.F7)) SelectTool(BuildTool.Flag);
        }

        private void HandleRotation()
        {
            // rotationY is never wrapped, and ToString("0") rounds it for display, for example
            // -15, 30 or 375.
            if (Input.GetKeyDown(KeyCode.Q))
            {
                rotationY -= RotationStep;
                SetStatus("Rotation: " + rotationY.ToString("0") + " degrees");
            }

            if (Input.GetKeyDown(KeyCode.E))
            {
                rotationY += RotationStep;
                SetStatus("Rotation: " + rotationY.ToString("0") + " degrees");
            }

            if (Input.GetKeyDown(KeyCode.R))
            {
                rotationY = 0f;
                SetStatus("Rotation reset");
            }
        }

        private void SelectTool(BuildTool tool)
        {
            selectedTool = tool;
            SetStatus("Selected: " + tool);
        }

        /// <summary>
        /// Placement is ignored while the cursor is over the builder window, so pressing its
        /// buttons with the placement button does not also build. The configured mouse button is
        /// clamped to 0 through 6.
        /// </summary>
        private void HandleBuilderActions()
        {
            if (Input.GetMouseButtonDown(Mathf.Clamp(placeMouseButtonConfig.Value, 0, 6)) && !IsPointerOverBuilderWindow())
            {
                Vector3 placementPosition;
                if (TryGetPlacementPosition(out placementPosition))
                {
                    BuildSelected(placementPosition);
                }
                else
                {
                    SetStatus("No placement surface found under the cursor");
                }
            }

            // G releases only the brick under the cursor. X removes that one
            // brick. Backspace removes the complete structure under the cursor.
            // Delete still clears the whole custom build.
            if (Input.GetKeyDown(KeyCode.G))
            {
                ReleaseTargetedBrick();
            }

            if (Input.GetKeyDown(KeyCode.X))
            {
                RemoveTargetedBrick();
            }

            if (removeStructureKey != null && Input.GetKeyDown(removeStructureKey.Value))
            {
                RemoveTargetedStructure();
            }

            // Either Control key enables the save and load shortcuts. Delete needs no modifier and
            // clears everything at once.
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (ctrl && Input.GetKeyDown(KeyCode.S)) SaveStructures();
            if (ctrl && Input.GetKeyDown(KeyCode.L)) LoadStructures(false);
            if (Input.GetKeyDown(KeyCode.Delete)) ClearStructures();
        }


        /// <summary>
        /// Input.mousePosition counts y from the bottom of the screen and GUI rectangles count from
        /// the top, so y is flipped first. Mouse y 1000 on a 1080-pixel screen becomes 80.
        /// </summary>
        private bool IsPointerOverBuilderWindow()
        {
            Vector3 mouse = Input.mousePosition;
            Vector2 point = new Vector2(mouse.x, Screen.height - mouse.y);
            return windowRect.Contains(point);
        }

        /// <summary>
        /// Returns true with a snapped centre position for the first acceptable hit along the
        /// cursor ray. Returns false when no camera exists or nothing qualifies within
        /// PlacementDistance. A hit on any face of an existing brick is accepted; other surfaces
        /// must look like ground and face mostly upward.
        /// </summary>
        private bool TryGetPlacementPosition(out Vector3 position)
        {
            position = Vector3.zero;
            Camera cameraForRay = Camera.main;
            // Fall back to any active camera when no camera is tagged as main.
            if (cameraForRay == null) cameraForRay = FindObjectOfType<Camera>();
            if (cameraForRay == null) return false;

            Ray ray = cameraForRay.ScreenPointToRay(Input.mousePosition);

            // The cursor crosses many TABS gameplay helpers, unit proxies and
            // effect colliders. Fetch every candidate, sort it by true ray
            // distance, and choose the first eligible *environment* hit instead
            // of trusting Physics.Raycast's arbitrary single-hit order.
            RaycastHit[] hits = Physics.RaycastAll(
                ray,
                placementDistanceConfig.Value,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);

            // Sorts by distance, nearest first, so the loop below takes the closest acceptable
            // surface.
            Array.Sort(
                hits,
                delegate(RaycastHit a, RaycastHit b)
                {
                    return a.distance.CompareTo(b.distance);
                });

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || collider.isTrigger) continue;

                // Never let the preview/cursor helpers, units, projectiles or
                // other dynamic gameplay actors become the build anchor.
                if (IsLikelyUnitCollider(collider) || IsPlacementHelperCollider(collider))
                {
                    continue;
                }

                BuilderBrick brick = collider.GetComponentInParent<BuilderBrick>();
                Rigidbody body = collider.attachedRigidbody;
                if (body != null && !body.isKinematic && brick == null)
                {
                    // Ignore arbitrary moving props. Existing construction may
                    // temporarily use a dynamic Rigidbody before settling.
                    continue;
                }

                // A hit on construction wins, side faces included, and SnapPlacement turns a side
                // hit into an outward step.
                if (brick != null)
                {
                    position = SnapPlacement(hits[i], true);
                    return true;
                }

                // A normal.y of at least 0.20 lets slopes up to about 78 degrees from horizontal
                // count. Steeper faces are skipped and the ray keeps looking behind them.
                if (IsLikelyGroundSurfaceCollider(collider) && hits[i].normal.y >= 0.20f)
                {
                    position = SnapPlacement(hits[i], false);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Rejects cursor previews and helper objects. It first checks the names of the collider's
        /// object and every ancestor, lower-cased, for known fragments, then the type names of
        /// components on the collider and its parents. The name test is broad: any ancestor whose
        /// name contains preview or ghost disqualifies the hit.
        /// </summary>
        private bool IsPlacementHelperCollider(Collider collider)
        {
            for (Transform t = collider == null ? null : collider.transform; t != null; t = t.parent)
            {
                string name = (t.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("placementcursor") ||
                    name.Contains("placement_cursor") ||
                    name.Contains("placement square") ||
                    name.Contains("placementsquare") ||
                    name.Contains("groundcaster") ||
                    name.Contains("groundchecker") ||
                    name.Contains("placementbrush") ||
                    name.Contains("placement_brush") ||
                    name.Contains("preview") ||
                    name.Contains("ghost"))
                {
                    return true;
                }
            }

            Component[] scripts = collider.GetComponentsInParent<Component>();
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] == null) continue;
                string typeName = scripts[i].GetType().Name;
                if (typeName.IndexOf("PlacementCursor", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("UnitPlacementBrush", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("GroundCaster", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("GroundChecker", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts, in this order: the construction layer; a layer whose name mentions ground,
        /// terrain, environment or map; a matching tag; a TerrainCollider; or an object or ancestor
        /// whose name mentions terrain, ground or floor, or equals map. Anything else is rejected,
        /// such as a prop on an unrelated layer.
        /// </summary>
        private bool IsLikelyGroundSurfaceCollider(Collider collider)
        {
            if (collider == null) return false;

            // A collider already assigned to TABS ground or our construction
            // layer is a safe primary-action surface.
            if (collider.gameObject.layer == placementLayer) return true;

            string layerName = (LayerMask.LayerToName(collider.gameObject.layer) ?? string.Empty).ToLowerInvariant();
            if (layerName.Contains("ground") || layerName.Contains("terrain") ||
                layerName.Contains("environment") || layerName.Contains("map"))
            {
                return true;
            }

            string tag = string.Empty;
            try
            {
                // Tag may legitimately be empty on TABS objects; fallback to
                // hierarchy names below. Untagged is not a safety criterion.
                tag = collider.tag ?? string.Empty;
            }
            catch
            {
            }

            string lowerTag = tag.ToLowerInvariant();
            if (lowerTag == "ground" || lowerTag == "terrain" || lowerTag == "map")
            {
                return true;
            }

            if (collider.GetType().Name.IndexOf("TerrainCollider", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                string name = (t.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("terrain") || name.Contains("ground") ||
                    name.Contains("mapground") || name == "map" || name.Contains("floor"))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The name test is a case-insensitive substring check over the object and all its
        /// ancestors, so an object whose parent's name merely contains unit or character is counted
        /// as a unit. Component type names must equal Unit or contain UnitRig or Character.
        /// </summary>
        private bool IsLikelyUnitCollider(Collider collider)
        {
            for (Transform t = collider == null ? null : collider.transform; t != null; t = t.parent)
            {
                string name = t.name ?? string.Empty;
                if (name.IndexOf("unit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("character", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("soldier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("ragdoll", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            Component[] scripts = collider == null ? null : collider.GetComponentsInParent<Component>();
            if (scripts != null)
            {
                for (int i = 0; i < scripts.Length; i++)
                {
                    if (scripts[i] == null) continue;
                    string typeName = scripts[i].GetType().Name;
                    if (typeName == "Unit" ||
                        typeName.IndexOf("UnitRig", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        typeName.IndexOf("Character", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the centre for a new piece 0.5 m tall. With a contact offset of 0.01,
        /// contactLift is 0.005 and the centre sits 0.255 above the hit point. A side hit on a
        /// brick (normal.y below 0.55) also moves the centre 0.255 outward horizontally, so the new
        /// piece starts just off that face.
        /// </summary>
        private Vector3 SnapPlacement(RaycastHit hit, bool onExistingBrick)
        {
            // Stand the piece exactly on the face that was hit. Give the physics
            // solver a whisker of contact offset so units can land on it without
            // visually floating over the original surface.
            float contactLift = Mathf.Max(0.004f, Physics.defaultContactOffset * 0.5f);
            Vector3 verticalLift = Vector3.up * (BrickHeight * 0.5f + contactLift);

            if (onExistingBrick && hit.normal.y < 0.55f)
            {
                // Stepping out from a wall creates the next course. A hit on the
                // top face returns an upward normal, so it falls through to the
                // normal vertical anchor below.
                Vector3 outward = new Vector3(hit.normal.x, 0f, hit.normal.z);
                if (outward.sqrMagnitude > 0.0001f)
                {
                    outward.Normalize();
                    return hit.point + outward * (BrickHeight * 0.5f + contactLift) + verticalLift;
                }
            }

            return hit.point + verticalLift;
        }

        /// <summary>
        /// Yaw only, so every piece stays level whatever rotationY holds.
        /// </summary>
        private Quaternion CurrentBuildRotation { get { return Quaternion.Euler(0f, rotationY, 0f); } }

        /// <summary>
        /// Creates a child of buildRoot named PhysicsCastle_&lt;label&gt;_&lt;n&gt; holding a new
        /// BuilderStructure, makes it active and adds it to structures. structureCounter only
        /// grows, so names stay distinct across clears.
        /// </summary>
        private void BeginStructure(string label)
        {
            EnsureBuildRoot();
            GameObject structureObject = new GameObject("PhysicsCastle_" + label + "_" + (++structureCounter));
            structureObject.transform.SetParent(buildRoot.transform, false);
            activeStructure = structureObject.AddComponent<BuilderStructure>();
            activeStructure.Initialize(this, placementLayer);
            structures.Add(activeStructure);
        }

        /// <summary>
        /// Only forgets the active structure. The structure object and its bricks stay registered.
        /// </summary>
        private void EndStructure()
        {
            activeStructure = null;
        }

        /// <summary>
        /// One placement makes exactly one new structure, even for a single brick. A builder that
        /// hits the brick limit returns early and keeps the pieces it already made, and those still
        /// get the support checks below. When reset restoration is on, every placement also
        /// rewrites structures.json as the new baseline.
        /// </summary>
        private void BuildSelected(Vector3 origin)
        {
            BeginStructure(selectedTool.ToString());
            Quaternion rotation = CurrentBuildRotation;

            // Each builder reads and extends activeStructure, so the switch has to run between
            // BeginStructure above and EndStructure below.
            switch (selectedTool)
            {
                case BuildTool.Brick:
                    CreateBrick(origin, rotation, new Vector3(DefaultBrickWidth, BrickHeight, DefaultBrickDepth), false);
                    break;
                case BuildTool.Wall:
                    BuildWall(origin, rotation);
                    break;
                case BuildTool.Tower:
                    BuildTower(origin, rotation);
                    break;
                case BuildTool.Platform:
                    BuildPlatform(origin, rotation);
                    break;
                case BuildTool.Stairs:
                    BuildStairs(origin, rotation);
                    break;
                case BuildTool.RaisedDeck:
                    BuildRaisedDeck(origin, rotation);
                    break;
                case BuildTool.Flag:
                    BuildFlag(origin, rotation);
                    break;
            }

            // Every built piece is registered to a single, independent
            // structure.
            BuilderStructure placedStructure = activeStructure;
            EndStructure();

            // A single structure support pass lets one genuinely unsupported
            // loose course fall while the rest remains frozen.
            Physics.SyncTransforms();
            if (placedStructure != null)
            {
                placedStructure.CheckUnsupportedBricks();

                // Collider overlap checks can still be refined one physics step
                // later. This work is per placed structure, not a permanent
                // every-frame loop.
                StartCoroutine(RefreshStructureSupport(placedStructure));
            }

            if (restoreStructuresAfterBattleResetConfig != null &&
                restoreStructuresAfterBattleResetConfig.Value && bricks.Count > 0)
            {
                SaveStructures(true);
            }
        }

        /// <summary>
        /// Re-runs the support check seven times over 2.2 s. The waits between checks are 0.08,
        /// 0.12, 0.22, 0.30, 0.38, 0.50 and 0.60 s. Stops early once the structure object has been
        /// destroyed.
        /// </summary>
        private IEnumerator RefreshStructureSupport(BuilderStructure structure)
        {
            // A fast sequence of bounded checks is more robust than one immediate
            // check. It still touches only the newly placed structure object.
            float[] checkpoints = { 0.08f, 0.20f, 0.42f, 0.72f, 1.10f, 1.60f, 2.20f };
            float elapsed = 0f;
            for (int i = 0; i < checkpoints.Length; i++)
            {
                // The checkpoints are times since the start, so only the difference from the
                // previous one is waited.
                float wait = checkpoints[i] - elapsed;
                if (wait > 0f) yield return new WaitForSecondsRealtime(wait);
                elapsed = checkpoints[i];

                if (structure == null) yield break;
                Physics.SyncTransforms();
                structure.CheckUnsupportedBricks();
            }
        }

        /// <summary>
        /// Builds 160 bricks: 8 courses of 2 rows by 10. The rows are centred 0.25 either side of
        /// the wall line, so with 0.5 m deep bricks they touch. Local x runs from -4.5 to 4.5,
        /// shifted to -4.0 to 5.0 on odd courses. A null from CreateBrick means the limit was
        /// reached, and the wall stops there.
        /// </summary>
        private void BuildWall(Vector3 origin, Quaternion rotation)
        {
            // Offset every second course by half a brick while keeping every
            // brick resting directly on the course below.
            for (int course = 0; course < 8; course++)
            {
                float offset = (course % 2 == 0) ? 0f : DefaultBrickWidth * 0.5f;
                for (int side = 0; side < 2; side++)
                {
                    float z = (side - 0.5f) * DefaultBrickDepth;
                    for (int x = 0; x < 10; x++)
                    {
                        float localX = (x - 4.5f) * DefaultBrickWidth + offset;
                        Vector3 local = new Vector3(localX, course * BrickHeight, z);
                        if (CreateBrick(origin + rotation * local, rotation,
                            new Vector3(DefaultBrickWidth, BrickHeight, DefaultBrickDepth), false) == null)
                            return;
                    }
                }
            }
            SetStatus("Wall placed");
        }

        /// <summary>
        /// Builds 289 pieces when all fit: 128 curved ring segments, a core of 128 bricks, a deck
        /// of 25 and 8 merlons. The core courses reach y 3.5, so the deck at y 4 is the ninth
        /// course and rests on them.
        /// </summary>
        private void BuildTower(Vector3 origin, Quaternion rotation)
        {
            // Sixteen curved segments per course form a ring of radius 2.25m,
            // eight courses high.
            Vector3 ringSize = new Vector3(0.9f, BrickHeight, 0.55f);
            for (int course = 0; course < 8; course++)
            {
                for (int segment = 0; segment < 16; segment++)
                {
                    // Segments are 22.5 degrees apart. LookRotation turns each one so its local
                    // forward points away from the centre, the axis the curved mesh is built
                    // around.
                    float angle = Mathf.PI * 2f * segment / 16f;
                    Vector3 radialOutward = new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle));

                    Vector3 local = radialOutward * 2.25f +
                        Vector3.up * (course * BrickHeight);
                    Vector3 place = origin + rotation * local;
                    Quaternion segmentRotation = rotation *
                        Quaternion.LookRotation(radialOutward, Vector3.up);

                    if (CreateCurvedTowerSegment(place, segmentRotation,
                        ringSize, false) == null)
                    {
                        return;
                    }
                }
            }

            // A solid 4x4 core inside the ring, eight courses high.
            for (int course = 0; course < 8; course++)
            {
                for (int x = 0; x < 4; x++)
                {
                    for (int z = 0; z < 4; z++)
                    {
                        // Columns at -1.5, -0.5, 0.5 and 1.5 on each axis fill a 4 x 4 m square
                        // centred on the origin.
                        Vector3 columnLocal = new Vector3(
                            x - 1.5f,
                            course * BrickHeight,
                            z - 1.5f);
                        if (CreateBrick(origin + rotation * columnLocal, rotation,
                            new Vector3(1f, BrickHeight, 1f), false) == null) return;
                    }
                }
            }

            // A 5x5 walkable deck on top, ringed by crenellated battlements.
            float platformY = 4f;
            // Deck cells from -2 to 2 on both axes form a 5 x 5 m floor, one metre wider than the
            // 4 x 4 core beneath it.
            Vector3 deckSize = new Vector3(1f, BrickHeight, 1f);
            for (int x = 0; x < 5; x++)
            {
                for (int z = 0; z < 5; z++)
                {
                    Vector3 local = new Vector3(x - 2f, platformY, z - 2f);
                    if (CreateBrick(origin + rotation * local, rotation, deckSize, false) == null) return;
                }
            }
            // wallTopSurfaceY is the deck's top face: 4 + 0.25 = 4.25.
            BuildCrenellatedPerimeter(origin, rotation, 5, 5, platformY + BrickHeight * 0.5f);
            SetStatus("Tower placed with a walkable top platform and crenellated battlements");
        }


        /// <summary>
        /// Same setup as CreateBrick, with three differences: the rendered mesh is swapped for the
        /// shared curved mesh, all segments share one colour block, and the brick is marked so
        /// saves restore it through this method. The collider stays the cube primitive's box at the
        /// given scale, so physics sees a box while the visual is curved.
        /// </summary>
        private BuilderBrick CreateCurvedTowerSegment(Vector3 position, Quaternion rotation,
            Vector3 size, bool makeDynamic)
        {
            // Same limit rule as CreateBrick: with the default of 3000, the 3001st brick is
            // refused.
            if (bricks.Count >= Mathf.Max(1, maxBricksConfig.Value))
            {
                SetStatus("Brick limit reached. Clear or remove some bricks first.");
                return null;
            }

            if (activeStructure == null) BeginStructure("LoosePieces");

            GameObject brickObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            brickObject.name = "PhysicsCastle_Brick";
            brickObject.layer = placementLayer;
            brickObject.transform.SetParent(activeStructure.transform, true);
            brickObject.transform.position = position;
            brickObject.transform.rotation = rotation;
            brickObject.transform.localScale = size;

            MeshFilter meshFilter = brickObject.GetComponent<MeshFilter>();
            if (meshFilter != null)
            {
                if (curvedTowerSegmentMesh == null)
                {
                    // The mesh is generated once, from the first size passed in, and is shared by
                    // every later segment whatever size it is given.
                    curvedTowerSegmentMesh = CreateCurvedTowerSegmentMesh(size);
                }
                meshFilter.sharedMesh = curvedTowerSegmentMesh;
            }

            Renderer renderer = brickObject.GetComponent<Renderer>();
            if (renderer != null)
            {
                EnsureStoneMaterial();
                if (stoneMaterial != null) renderer.sharedMaterial = stoneMaterial;
                // The single block is created for the first segment and reused, so every curved
                // segment in the session gets the same random tint, unlike CreateBrick's per-brick
                // block.
                if (curvedTowerPropertyBlock == null)
                {
                    curvedTowerPropertyBlock = new MaterialPropertyBlock();
                    Color stoneColor = new Color(
                        UnityEngine.Random.Range(0.78f, 0.94f),
                        UnityEngine.Random.Range(0.78f, 0.94f),
                        UnityEngine.Random.Range(0.78f, 0.94f),
                        1f);
                    curvedTowerPropertyBlock.SetColor("_Color", stoneColor);
                }
                renderer.SetPropertyBlock(curvedTowerPropertyBlock);
            }

            Collider collider = brickObject.GetComponent<Collider>();
            if (collider != null)
            {
                collider.isTrigger = false;
                collider.contactOffset = Mathf.Max(0.001f, Physics.defaultContactOffset);
                if (brickPhysicsMaterial != null) collider.sharedMaterial = brickPhysicsMaterial;
            }

            Rigidbody body = brickObject.AddComponent<Rigidbody>();
            body.mass = Mathf.Max(0.5f, size.x * size.y * size.z * 12f);
            body.drag = 0.05f;
            body.angularDrag = 0.35f;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            body.isKinematic = !makeDynamic;
            body.solverIterations = 12;
            body.solverVelocityIterations = 12;
            body.collisionDetectionMode = makeDynamic ?
                CollisionDetectionMode.ContinuousDynamic :
                CollisionDetectionMode.Discrete;

            BuilderBrick brickComponent = brickObject.AddComponent<BuilderBrick>();
            brickComponent.Initialize(body, makeDynamic, activeStructure, placementLayer,
                this, true);
            activeStructure.Register(brickComponent);
            bricks.Add(brickComponent);
            return brickComponent;
        }

        /// <summary>
        /// Builds a 22.5-degree sector of a ring centred 2.25 m from the tower axis, from radius
        /// 1.975 to 2.525 (2.25 ± 0.275, half the 0.55 depth) and 0.5 m tall, in 6 slices of 3.75
        /// degrees. Each slice adds outer, inner, top and bottom quads with their own vertices, and
        /// two flat end caps close the sector: 26 quads, 104 vertices, 156 indices. Vertices are
        /// divided by size so localScale brings them back to metres.
        /// </summary>
        private Mesh CreateCurvedTowerSegmentMesh(Vector3 size)
        {
            const int curveSlices = 6;
            // Half of one sixteenth of a turn (11.25 degrees).
            float halfSegmentAngle = Mathf.PI / 16f;
            float innerRadius = 1.975f;
            float outerRadius = 2.525f;
            List<Vector3> vertices = new List<Vector3>(256);
            List<Vector3> normals = new List<Vector3>(256);
            List<int> triangles = new List<int>(384);

            for (int slice = 0; slice < curveSlices; slice++)
            {
                // angle0 and angle1 split -11.25 to 11.25 degrees evenly. Slice 0 spans -11.25 to
                // -7.5.
                float angle0 = -halfSegmentAngle + 2f * halfSegmentAngle *
                    slice / curveSlices;
                float angle1 = -halfSegmentAngle + 2f * halfSegmentAngle *
                    (slice + 1) / curveSlices;
                float middleAngle = (angle0 + angle1) * 0.5f;
                // Each vertex gets the exact radial direction at its edge, so shading is smooth
                // across slices. The middle direction is used only to choose the winding.
                Vector3 outward0 = CurvedTowerNormal(angle0, size, 1f);
                Vector3 outward1 = CurvedTowerNormal(angle1, size, 1f);
                Vector3 inward0 = CurvedTowerNormal(angle0, size, -1f);
                Vector3 inward1 = CurvedTowerNormal(angle1, size, -1f);

                // Curved outer wall.
                AddCurvedTowerQuad(vertices, normals, triangles,
                    CurvedTowerPoint(outerRadius, angle0, -0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle1, -0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle1, 0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle0, 0.25f, 2.25f, size),
                    outward0, outward1, outward1, outward0,
                    CurvedTowerNormal(middleAngle, size, 1f));

                // Curved inner wall.
                AddCurvedTowerQuad(vertices, normals, triangles,
                    CurvedTowerPoint(innerRadius, angle0, -0.25f, 2.25f, size),
                    CurvedTowerPoint(innerRadius, angle0, 0.25f, 2.25f, size),
                    CurvedTowerPoint(innerRadius, angle1, 0.25f, 2.25f, size),
                    CurvedTowerPoint(innerRadius, angle1, -0.25f, 2.25f, size),
                    inward0, inward0, inward1, inward1,
                    CurvedTowerNormal(middleAngle, size, -1f));

                // Top face.
                AddCurvedTowerQuad(vertices, normals, triangles,
                    CurvedTowerPoint(innerRadius, angle0, 0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle0, 0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle1, 0.25f, 2.25f, size),
                    CurvedTowerPoint(innerRadius, angle1, 0.25f, 2.25f, size),
                    Vector3.up, Vector3.up, Vector3.up, Vector3.up, Vector3.up);

                // Bottom face.
                AddCurvedTowerQuad(vertices, normals, triangles,
                    CurvedTowerPoint(innerRadius, angle0, -0.25f, 2.25f, size),
                    CurvedTowerPoint(innerRadius, angle1, -0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle1, -0.25f, 2.25f, size),
                    CurvedTowerPoint(outerRadius, angle0, -0.25f, 2.25f, size),
                    Vector3.down, Vector3.down, Vector3.down, Vector3.down,
                    Vector3.down);
            }

            float flatAngle0 = -halfSegmentAngle;
            float flatAngle1 = halfSegmentAngle;
            // The end-cap normals are the circle's tangent at each edge, pointing away from the
            // segment, multiplied by size in the same way as in CurvedTowerNormal.
            Vector3 flatBOutward = new Vector3(
                -size.x * Mathf.Cos(flatAngle0),
                0f,
                size.z * Mathf.Sin(flatAngle0)).normalized;
            Vector3 flatCOutward = new Vector3(
                size.x * Mathf.Cos(flatAngle1),
                0f,
                -size.z * Mathf.Sin(flatAngle1)).normalized;

            // Flat end faces closing both sides of the segment.
            AddCurvedTowerQuad(vertices, normals, triangles,
                CurvedTowerPoint(innerRadius, flatAngle0, -0.25f, 2.25f, size),
                CurvedTowerPoint(outerRadius, flatAngle0, -0.25f, 2.25f, size),
                CurvedTowerPoint(outerRadius, flatAngle0, 0.25f, 2.25f, size),
                CurvedTowerPoint(innerRadius, flatAngle0, 0.25f, 2.25f, size),
                flatBOutward, flatBOutward, flatBOutward, flatBOutward,
                flatBOutward);
            AddCurvedTowerQuad(vertices, normals, triangles,
                CurvedTowerPoint(innerRadius, flatAngle1, -0.25f, 2.25f, size),
                CurvedTowerPoint(outerRadius, flatAngle1, -0.25f, 2.25f, size),
                CurvedTowerPoint(outerRadius, flatAngle1, 0.25f, 2.25f, size),
                CurvedTowerPoint(innerRadius, flatAngle1, 0.25f, 2.25f, size),
                flatCOutward, flatCOutward, flatCOutward, flatCOutward,
                flatCOutward);

            // The mesh has positions, normals and one triangle list but no UVs. RecalculateBounds
            // is called because the vertices were set directly.
            Mesh generatedMesh = new Mesh();
            generatedMesh.name = "PhysicsCastle_SmoothCurvedTowerSegment";
            generatedMesh.SetVertices(vertices);
            generatedMesh.SetNormals(normals);
            generatedMesh.SetTriangles(triangles, 0);
            generatedMesh.RecalculateBounds();
            return generatedMesh;
        }

        /// <summary>
        /// Maps polar coordinates around the tower axis into the segment's local space. z is
        /// measured from centerRadius, so the ring's middle lies at z = 0, where the segment's
        /// transform sits. For example, radius 2.525, angle 0 and y 0.25 with size (0.9, 0.5, 0.55)
        /// give (0, 0.5, 0.5), which localScale turns into (0, 0.25, 0.275).
        /// </summary>
        private static Vector3 CurvedTowerPoint(float radius, float angle, float y,
            float centerRadius, Vector3 size)
        {
            return new Vector3(
                radius * Mathf.Sin(angle) / Mathf.Max(0.001f, size.x),
                y / Mathf.Max(0.001f, size.y),
                (radius * Mathf.Cos(angle) - centerRadius) /
                    Mathf.Max(0.001f, size.z));
        }

        /// <summary>
        /// Radial direction for one side: direction 1 points outward and -1 inward. Unity
        /// transforms normals by the inverse scale, so multiplying by size here makes the normal
        /// point exactly radially once the segment's localScale is applied.
        /// </summary>
        private static Vector3 CurvedTowerNormal(float angle, Vector3 size, float direction)
        {
            return new Vector3(
                direction * size.x * Mathf.Sin(angle),
                0f,
                direction * size.z * Mathf.Cos(angle)).normalized;
        }

        /// <summary>
        /// Appends one quad as the two triangles (0,1,2) and (0,2,3), with four vertices of its
        /// own. If the cross product of the first two edges points against outward, p1 and p3 and
        /// their normals are swapped, which reverses the winding. Every face therefore ends up
        /// oriented the same way whatever order the caller listed its corners in.
        /// </summary>
        private static void AddCurvedTowerQuad(List<Vector3> vertices, List<Vector3> normals,
            List<int> triangles, Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3,
            Vector3 n0, Vector3 n1, Vector3 n2, Vector3 n3, Vector3 outward)
        {
            Vector3 clockwiseNormal = Vector3.Cross(p1 - p0, p2 - p0);
            if (Vector3.Dot(clockwiseNormal, outward) < 0f)
            {
                Vector3 swapPoint = p1;
                p1 = p3;
                p3 = swapPoint;
                Vector3 swapNormal = n1;
                n1 = n3;
                n3 = swapNormal;
            }

            int startIndex = vertices.Count;
            vertices.Add(p0);
            vertices.Add(p1);
            vertices.Add(p2);
            vertices.Add(p3);
            normals.Add(n0.normalized);
            normals.Add(n1.normalized);
            normals.Add(n2.normalized);
            normals.Add(n3.normalized);
            triangles.Add(startIndex);
            triangles.Add(startIndex + 1);
            triangles.Add(startIndex + 2);
            triangles.Add(startIndex);
            triangles.Add(startIndex + 2);
            triangles.Add(startIndex + 3);
        }

        /// <summary>
        /// Places merlons one course above wallTopSurfaceY on even-indexed cells. For a 5 x 5 deck
        /// that means x = -2, 0 and 2 on the front and back edges plus z = 0 on each side edge: 8
        /// merlons. The front and back loop covers the corners, so the side loop skips the first
        /// and last rows. Side merlons swap width and depth so their long side runs along the edge.
        /// </summary>
        private void BuildCrenellatedPerimeter(Vector3 origin, Quaternion rotation,
            int widthCount, int depthCount, float wallTopSurfaceY)
        {
            // A grid narrower than 2 on either axis gets no merlons at all.
            if (widthCount < 2 || depthCount < 2) return;

            Vector3 wideMerlon = new Vector3(
                DefaultBrickWidth, BrickHeight, DefaultBrickDepth);
            // Centre height is one course above the top surface; on the tower that is 4.25 + 0.25
            // = 4.5.
            float merlonCenterY = wallTopSurfaceY + BrickHeight * 0.5f;

            // One merlon on alternating cells along front and back, and on the
            // alternating inner cells of the left and right edges. Every merlon
            // rests on the deck cell below it.
            float halfX = (widthCount - 1) * 0.5f;
            float halfZ = (depthCount - 1) * 0.5f;

            for (int x = 0; x < widthCount; x++)
            {
                if ((x & 1) != 0) continue;
                float localX = x - halfX;
                Vector3 front = new Vector3(localX, merlonCenterY, -halfZ);
                Vector3 back = new Vector3(localX, merlonCenterY, halfZ);
                if (CreateBrick(origin + rotation * front, rotation, wideMerlon, false) == null) return;
                if (CreateBrick(origin + rotation * back, rotation, wideMerlon, false) == null) return;
            }

            Vector3 depthMerlon = new Vector3(
                DefaultBrickDepth, BrickHeight, DefaultBrickWidth);
            for (int z = 1; z < depthCount - 1; z++)
            {
                if ((z & 1) != 0) continue;
                float localZ = z - halfZ;
                Vector3 left = new Vector3(-halfX, merlonCenterY, localZ);
                Vector3 right = new Vector3(halfX, merlonCenterY, localZ);
                if (CreateBrick(origin + rotation * left, rotation, depthMerlon, false) == null) return;
                if (CreateBrick(origin + rotation * right, rotation, depthMerlon, false) == null) return;
            }
        }

        /// <summary>
        /// Builds 320 bricks when all fit: two walls of 7 courses by 8 bricks by 2 rows (224), a 9
        /// x 8 floor (72) and 24 parapet bricks. The wall geometry is passed to the structure
        /// before any brick exists, and SaveStructures stores it with each brick so a load can pass
        /// it again.
        /// </summary>
        private void BuildRaisedDeck(Vector3 origin, Quaternion rotation)
        {
            // Two double-thickness support walls 5m apart, each 8m long and
            // seven courses high, carry a single walkable floor layer.
            Vector3 brickSize = new Vector3(
                DefaultBrickWidth, BrickHeight, DefaultBrickDepth);

            // Bricks are turned 90 degrees relative to the construction
            // direction so their long side runs along the support walls.
            Quaternion deckOrientation = rotation * Quaternion.Euler(0f, 90f, 0f);
            Vector3 leftWallOrigin = origin + rotation *
                new Vector3(-2.5f, 0f, 0f);
            Vector3 rightWallOrigin = origin + rotation *
                new Vector3(2.5f, 0f, 0f);
            Vector3 bridgeForward = rotation * Vector3.forward;
            // Floor level: 7 courses * 0.5 = 3.5 above the origin, which is where the floor bricks
            // are centred.
            float bridgeCenterY = origin.y + 3.5f;
            if (activeStructure != null)
            {
                activeStructure.ConfigureRaisedDeckBridgeSupport(
                    leftWallOrigin, rightWallOrigin, bridgeForward, bridgeCenterY);
            }

            float[] lateralLines = { -2.5f, 2.5f };

            for (int side = 0; side < lateralLines.Length; side++)
            {
                for (int course = 0; course < 7; course++)
                {
                    for (int z = 0; z < 8; z++)
                    {
                        for (int sub = 0; sub < 2; sub++)
                        {
                            // Each wall is two 0.5 m rows, at 2.25 and 2.75 (or -2.25 and -2.75),
                            // covering 2.0 to 3.0 from the centre line.
                            float x = lateralLines[side] +
                                (sub == 0 ? -DefaultBrickDepth * 0.5f :
                                    DefaultBrickDepth * 0.5f);
                            // z from -3.5 to 3.5 in 1 m steps makes each wall 8 m long, with every
                            // brick's 1 m side along it.
                            float localZ = z - 3.5f;
                            Vector3 local = new Vector3(x, course * BrickHeight, localZ);
                            if (CreateBrick(origin + rotation * local,
                                deckOrientation, brickSize, false) == null)
                            {
                                return;
                            }
                        }
                    }
                }
            }

            // Exactly one walkable floor layer at the top of the two walls.
            for (int x = 0; x < 9; x++)
            {
                for (int z = 0; z < 8; z++)
                {
                    // Floor rows sit every 0.5 m from -2 to 2. The outer rows span 1.75 to 2.25,
                    // overlapping the inner wall rows by 0.25 m and resting on them.
                    float localX = (x - 4f) * (DefaultBrickWidth * 0.5f);
                    float localZ = z - 3.5f;
                    Vector3 local = new Vector3(localX, 7f * BrickHeight, localZ);
                    if (CreateBrick(origin + rotation * local,
                        deckOrientation, brickSize, false) == null) return;
                }
            }

            // Parapets run lengthwise along the platform. Stack three single
            // courses on every castellation cell; each course rests directly on
            // the one below, so the floor supports them.
            for (int side = 0; side < lateralLines.Length; side++)
            {
                // Parapets stand on the outermost floor rows at x = ±2, in four cells at z = -3.5,
                // -1.5, 0.5 and 2.5, with gaps between them.
                float x = side == 0 ? -2f : 2f;
                for (int cell = 0; cell < 4; cell++)
                {
                    float z = -3.5f + cell * 2f;
                    for (int level = 0; level < 3; level++)
                    {
                        // The three levels are centred at 4.0, 4.5 and 5.0, each one course above
                        // the floor or the level below.
                        float y = 7f * BrickHeight + BrickHeight * (level + 1);
                        Vector3 local = new Vector3(x, y, z);
                        if (CreateBrick(origin + rotation * local,
                            deckOrientation, brickSize, false) == null) return;
                    }
                }
            }

            SetStatus("Archer Stand placed: raised platform with triple-height supported crenellations");
        }

        /// <summary>
        /// Builds a two-part pole under a root inside activeStructure, so the caller (BuildSelected
        /// or LoadStructures) must have set activeStructure. The lower section is kinematic and,
        /// when a registered brick lies just under it, is held to that brick by a strong fixed
        /// joint. The upper section hangs from the lower one by a much weaker joint. The cloth is a
        /// child of the upper section, and SaveStructures relies on that to find the root again.
        /// </summary>
        private void BuildFlag(Vector3 origin, Quaternion rotation)
        {
            // Created inside the current structure. Do not call BeginStructure
            // here; pole parts must never spawn another structure object.
            EnsureBuildRoot();
            GameObject root = new GameObject("PhysicsCastle_TeamFlag");
            root.transform.SetParent(activeStructure.transform, true);
            // The rotation is yaw only, so this is simply 0.25 m straight down. SaveStructures
            // adds the same 0.25 back when recording the flag.
            root.transform.position = origin - rotation * Vector3.up * BrickHeight * 0.50f;
            root.transform.rotation = rotation;

            BuilderBrick supportBrick = FindFlagSupportBrick(root.transform.position);
            Rigidbody supportBody = supportBrick != null ? supportBrick.GetComponent<Rigidbody>() : null;

            // Lower pole section: fixed to the targeted builder-brick support
            // when one exists.
            GameObject lowerPoleSection = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            lowerPoleSection.name = "PhysicsCastle_FlagPole_Lower";
            lowerPoleSection.layer = placementLayer;
            lowerPoleSection.transform.SetParent(root.transform, false);
            // Unity's cylinder primitive is 2 units tall, so a y scale of 0.66 gives 1.32 m.
            // Centring it at 0.66 puts its base on the root.
            lowerPoleSection.transform.localPosition = new Vector3(0f, BrickHeight * 1.32f, 0f);
            lowerPoleSection.transform.localRotation = Quaternion.identity;
            lowerPoleSection.transform.localScale = new Vector3(0.14f, BrickHeight * 1.32f, 0.14f);
            Rigidbody lowerBody = lowerPoleSection.AddComponent<Rigidbody>();
            lowerBody.mass = 1.8f;
            lowerBody.useGravity = true;
            lowerBody.isKinematic = true;
            lowerBody.interpolation = RigidbodyInterpolation.Interpolate;
            Collider lowerCollider = lowerPoleSection.GetComponent<Collider>();
            if (lowerCollider != null && brickPhysicsMaterial != null)
                lowerCollider.sharedMaterial = brickPhysicsMaterial;
            SetPoleMaterial(lowerPoleSection);

            FixedJoint anchorJoint = null;
            if (supportBody != null)
            {
                anchorJoint = lowerPoleSection.AddComponent<FixedJoint>();
                anchorJoint.connectedBody = supportBody;
                anchorJoint.autoConfigureConnectedAnchor = true;
                // The anchor breaks only at a force or torque of 50000. The pole joint below
                // breaks at 950 force or 700 torque, so the upper section separates long before
                // the base.
                anchorJoint.breakForce = 50000f;
                anchorJoint.breakTorque = 50000f;
                anchorJoint.enableCollision = false;
            }

            // Upper pole section: blank pole plus a breakable fixed joint to the
            // lower section.
            GameObject upperPoleSection = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            upperPoleSection.name = "PhysicsCastle_FlagPole_Upper";
            upperPoleSection.layer = placementLayer;
            upperPoleSection.transform.SetParent(root.transform, false);
            // A scale of 0.55 gives 1.1 m centred at 1.72, so the upper section spans 1.17 to 2.27
            // and overlaps the top of the lower section at 1.32.
            upperPoleSection.transform.localPosition = new Vector3(0f, BrickHeight * 3.44f, 0f);
            upperPoleSection.transform.localRotation = Quaternion.identity;
            upperPoleSection.transform.localScale = new Vector3(0.14f, BrickHeight * 1.10f, 0.14f);
            Rigidbody upperBody = upperPoleSection.AddComponent<Rigidbody>();
            upperBody.mass = 1.25f;
            upperBody.useGravity = true;
            upperBody.isKinematic = true;
            upperBody.interpolation = RigidbodyInterpolation.Interpolate;
            upperBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            Collider upperCollider = upperPoleSection.GetComponent<Collider>();
            if (upperCollider != null && brickPhysicsMaterial != null)
                upperCollider.sharedMaterial = brickPhysicsMaterial;
            SetPoleMaterial(upperPoleSection);
            FixedJoint poleJoint = upperPoleSection.AddComponent<FixedJoint>();
            poleJoint.connectedBody = lowerBody;
            poleJoint.breakForce = 950f;
            poleJoint.breakTorque = 700f;
            upperPoleSection.AddComponent<BreakableFlagPoleSegment>()
                .Initialize(upperBody, poleJoint, 5f);

            // FlagBaseAttachment receives the support brick, both pole bodies and the anchor
            // joint. Without a support brick, the lower pole stays kinematic where it was placed.
            if (supportBody != null)
            {
                root.AddComponent<FlagBaseAttachment>()
                    .Initialize(supportBrick, supportBody, lowerBody, upperBody, anchorJoint);
                Logger.LogInfo(
                    "Flag base attached to support brick '" + supportBrick.name +
                    "'. The complete pole will follow that brick and release if its support is lost.");
            }
            else
            {
                Logger.LogInfo("Flag placed without a builder-brick support; lower pole remains world-anchored.");
            }

            // The blank waving banner hangs from the upper pole segment.
            Color teamColor;
            string teamLabel;
            ResolveFlagColor(out teamColor, out teamLabel);
            GameObject flag = new GameObject("PhysicsCastle_BlankWaving" + teamLabel + "Flag");
            flag.transform.SetParent(upperPoleSection.transform, false);
            // Undo the pole's scale on the banner so its visual size does not
            // depend on the pole's proportions.
            Vector3 poleScale = upperPoleSection.transform.localScale;
            // The upper pole is scaled (0.14, 0.55, 0.14). The inverse, about (7.14, 1.82, 7.14),
            // cancels that scale so the cloth works in metres.
            Vector3 inverseScale = new Vector3(
                1f / Mathf.Max(0.001f, Mathf.Abs(poleScale.x)),
                1f / Mathf.Max(0.001f, Mathf.Abs(poleScale.y)),
                1f / Mathf.Max(0.001f, Mathf.Abs(poleScale.z)));
            flag.layer = upperPoleSection.layer;
            // The offset is multiplied by the inverse scale too, so the cloth's origin lands 0.055
            // m beside the pole axis and 0.55 m above the pole's centre, which is the pole's top
            // end.
            flag.transform.localPosition = new Vector3(
                0.055f * inverseScale.x,
                0.55f * inverseScale.y,
                0f);
            flag.transform.localRotation = Quaternion.identity;
            flag.transform.localScale = inverseScale;
            WavingTeamFlag waving = flag.AddComponent<WavingTeamFlag>();
            waving.Initialize(teamColor, 1.25f, 0.72f);

            SetStatus(teamLabel + " blank flag placed; upper pole segment can break away");
        }


        /// <summary>
        /// The ray starts 0.18 above the pole foot and reaches 0.5 below it. Only faces with
        /// normal.y of 0.55 or more count. Non-brick hits are skipped rather than stopping the
        /// search, and so are bricks no longer registered, which a load's ClearStructures leaves
        /// in place until the frame ends.
        /// </summary>
        private BuilderBrick FindFlagSupportBrick(Vector3 poleFootPosition)
        {
            // Search slightly above the ground contact so a brick whose top face
            // is exactly at the construction base is included, but grass/ground
            // far below is not selected as a pole support.
            RaycastHit[] hits = Physics.RaycastAll(
                poleFootPosition + Vector3.up * 0.18f,
                Vector3.down,
                BrickHeight + 0.18f,
                Physics.AllLayers,
                QueryTriggerInteraction.Ignore);
            // Nearest hit first, so the brick directly under the pole foot is chosen over one
            // further down.
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                Collider collider = hits[i].collider;
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                if (hits[i].normal.y < 0.55f) continue;

                BuilderBrick brick = collider.GetComponentInParent<BuilderBrick>();
                // The brick must have a Rigidbody because the lower pole's anchor joint connects
                // to it.
                if (brick != null && brick.GetComponent<Rigidbody>() != null && bricks.Contains(brick))
                    return brick;
            }

            return null;
        }

        /// <summary>
        /// Creates a new brown material for every pole and records it in flagMaterials for
        /// OnDestroy. If neither the Standard nor the Diffuse shader is found, the pole keeps the
        /// primitive's default material.
        /// </summary>
        private void SetPoleMaterial(GameObject pole)
        {
            if (pole == null) return;
            Renderer renderer = pole.GetComponent<Renderer>();
            if (renderer == null) return;

            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader != null)
            {
                Material material = new Material(shader);
                material.color = new Color(0.34f, 0.25f, 0.16f, 1f);
                renderer.sharedMaterial = material;
                flagMaterials.Add(material);
            }
        }

        private void ResolveFlagColor(out Color color, out string teamLabel)
        {
            if (flagTeamMode == FlagTeamMode.Blue)
            {
                color = new Color(0.08f, 0.28f, 0.88f, 1f);
                teamLabel = "Blue";
                return;
            }

            // Anything other than Blue resolves to Red.
            color = new Color(0.86f, 0.08f, 0.08f, 1f);
            teamLabel = "Red";
        }

        /// <summary>
        /// Changes only the colour used by later BuildFlag calls; existing flags keep theirs.
        /// LoadStructures sets this field for each saved flag and restores the player's choice
        /// afterwards.
        /// </summary>
        private void SetFlagTeamMode(FlagTeamMode mode)
        {
            // Manual selection only; there is no scene, team-manager, spawn-order,
            // type-name, material, or GameObject-name based team detection.
            flagTeamMode = mode;
            SetStatus("Manual flag color set to " + flagTeamMode +
                " (applies to newly placed flags)");
        }

        /// <summary>
        /// F11 toggles between the two colours.
        /// </summary>
        private void CycleFlagTeamMode()
        {
            SetFlagTeamMode(flagTeamMode == FlagTeamMode.Red ? FlagTeamMode.Blue : FlagTeamMode.Red);
        }

        /// <summary>
        /// Lays 36 blocks of 1 x 0.5 x 1 m at -2.5 to 2.5 on both axes: one 6 x 6 m course centred
        /// on the click point.
        /// </summary>
        private void BuildPlatform(Vector3 origin, Quaternion rotation)
        {
            Vector3 platformBrickSize = new Vector3(
                1f, BrickHeight, 1f);
            for (int x = 0; x < 6; x++)
            {
                for (int z = 0; z < 6; z++)
                {
                    Vector3 local = new Vector3(x - 2.5f, 0f, z - 2.5f);
                    if (CreateBrick(origin + rotation * local, rotation,
                        platformBrickSize, false) == null) return;
                }
            }
            SetStatus("Platform placed");
        }

        /// <summary>
        /// Each step is one 0.5 m course higher and 1 m further along local z, three blocks wide.
        /// Step n is a solid column n + 1 blocks tall, giving (1 + ... + 8) * 3 = 108 blocks, so
        /// every block rests on another block or on the base course.
        /// </summary>
        private void BuildStairs(Vector3 origin, Quaternion rotation)
        {
            Vector3 stairBrickSize = new Vector3(
                1f, BrickHeight, 1f);
            for (int step = 0; step < 8; step++)
            {
                for (int width = 0; width < 3; width++)
                {
                    float localX = width - 1f;
                    for (int level = 0; level <= step; level++)
                    {
                        Vector3 local = new Vector3(localX, level * BrickHeight, step);
                        if (CreateBrick(origin + rotation * local, rotation,
                            stairBrickSize, false) == null) return;
                    }
                }
            }
            SetStatus("Supported solid stairs placed");
        }

        /// <summary>
        /// Creates one frozen or dynamic cube brick in activeStructure, opening a LoosePieces
        /// structure when none is active, and registers it in that structure and in bricks. Returns
        /// null without creating anything when bricks already holds the configured maximum, and
        /// every builder stops on null.
        /// </summary>
        private BuilderBrick CreateBrick(Vector3 position, Quaternion rotation, Vector3 size, bool makeDynamic)
        {
            // Configured values of 0 or below act as 1.
            if (bricks.Count >= Mathf.Max(1, maxBricksConfig.Value))
            {
                SetStatus("Brick limit reached. Clear or remove some bricks first.");
                return null;
            }

            if (activeStructure == null) BeginStructure("LoosePieces");

            GameObject brickObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
            brickObject.name = "PhysicsCastle_Brick";
            brickObject.layer = placementLayer;
            // SetParent keeps world space, so the position and rotation below are world values.
            // localScale is relative to the structure, which BeginStructure creates with unit
            // scale under buildRoot.
            brickObject.transform.SetParent(activeStructure.transform, true);
            brickObject.transform.position = position;
            brickObject.transform.rotation = rotation;
            brickObject.transform.localScale = size;

            Renderer renderer = brickObject.GetComponent<Renderer>();
            if (renderer != null)
            {
                EnsureStoneMaterial();
                if (stoneMaterial != null) renderer.sharedMaterial = stoneMaterial;

                // Each brick gets its own property block with a random light tint of 0.78 to 0.94
                // per channel over the shared stone material, which varies the colour without a
                // material per brick.
                Color stoneColor = new Color(
                    UnityEngine.Random.Range(0.78f, 0.94f),
                    UnityEngine.Random.Range(0.78f, 0.94f),
                    UnityEngine.Random.Range(0.78f, 0.94f),
                    1f);
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                block.SetColor("_Color", stoneColor);
                renderer.SetPropertyBlock(block);
            }

            Collider collider = brickObject.GetComponent<Collider>();
            if (collider != null)
            {
                collider.isTrigger = false;
                // Keeps the contact offset at no less than the physics default and never below
                // 0.001.
                collider.contactOffset = Mathf.Max(0.001f, Physics.defaultContactOffset);
                if (brickPhysicsMaterial != null)
                {
                    collider.sharedMaterial = brickPhysicsMaterial;
                }
            }

            Rigidbody body = brickObject.AddComponent<Rigidbody>();
            // Mass is volume * 12 with a floor of 0.5: 3 for a 1 x 0.5 x 0.5 brick and 6 for a 1 x
            // 0.5 x 1 block.
            body.mass = Mathf.Max(0.5f, size.x * size.y * size.z * 12f);
            body.drag = 0.05f;
            body.angularDrag = 0.35f;
            body.useGravity = true;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Construction is frozen by default. This preserves the performance
            // of very large builds and prevents the loaded/placed structure from
            // immediately collapsing under its own mass.
            body.isKinematic = !makeDynamic;
            body.solverIterations = 12;
            body.solverVelocityIterations = 12;
            // Frozen bricks use discrete detection. Dynamic ones use continuous detection, so fast
            // falling pieces do not pass through thin surfaces.
            body.collisionDetectionMode = makeDynamic ? CollisionDetectionMode.ContinuousDynamic : CollisionDetectionMode.Discrete;

            BuilderBrick brickComponent = brickObject.AddComponent<BuilderBrick>();
            // The last argument is the only difference from the Initialize call in
            // CreateCurvedTowerSegment, which passes true.
            brickComponent.Initialize(body, makeDynamic, activeStructure, placementLayer, this, false);
            activeStructure.Register(brickComponent);
            bricks.Add(brickComponent);
            return brickComponent;
        }

        /// <summary>
        /// buildRoot is the single parent of all structures. ClearStructures destroys it, and the
        /// next BeginStructure creates a fresh one.
        /// </summary>
        private void EnsureBuildRoot()
        {
            if (buildRoot == null)
            {
                buildRoot = new GameObject("PhysicsCastleBuilder_Structures");
            }
        }

        /// <summary>
        /// Created on the first brick and shared by all bricks and fragments. Stays null when
        /// neither shader is found, leaving the primitive's default material.
        /// </summary>
        private void EnsureStoneMaterial()
        {
            if (stoneMaterial != null) return;

            Shader shader = Shader.Find("Standard");
            if (shader == null) shader = Shader.Find("Diffuse");
            if (shader != null)
            {
                stoneMaterial = new Material(shader);
                stoneMaterial.color = new Color(0.72f, 0.72f, 0.68f, 1f);
            }
        }

        /// <summary>
        /// Stone with high friction and no bounce. Maximum friction combine makes a contact use the
        /// higher of the two surfaces' friction, and Minimum bounce combine lets this zero
        /// bounciness win over any other surface.
        /// </summary>
        private void CreateBrickPhysicsMaterial()
        {
            brickPhysicsMaterial = new PhysicMaterial("PhysicsCastle_Stone");
            brickPhysicsMaterial.staticFriction = 0.9f;
            brickPhysicsMaterial.dynamicFriction = 0.8f;
            brickPhysicsMaterial.bounciness = 0f;
            brickPhysicsMaterial.frictionCombine = PhysicMaterialCombine.Maximum;
            brickPhysicsMaterial.bounceCombine = PhysicMaterialCombine.Minimum;
        }

        /// <summary>
        /// Steps through Default, Ground, Terrain, Environment and GroundCollision, skips names
        /// this game does not define, and applies the first that exists. The new layer is written
        /// to config and to every registered brick, then layer collisions and cursor masks are
        /// reapplied for it. Flag poles and debris fragments keep their old layer. If none of the
        /// five names exists, nothing changes.
        /// </summary>
        private void CyclePlacementLayer()
        {
            string[] probes =
            {
                "Default", "Ground", "Terrain", "Environment", "GroundCollision"
            };

            // On first use, continue after Default when that is the current
            // layer; otherwise start the cycle at Default.
            if (!layerCycleStarted)
            {
                int existing = Array.IndexOf(
                    probes, LayerMask.LayerToName(placementLayer));
                layerCycleIndex = existing == 0 ? 0 : -1;
                layerCycleStarted = true;
            }

            // On a later press, starting from Ground (index 1) with no Terrain layer defined, this
            // tries Terrain, skips it and settles on Environment.
            for (int attempt = 0; attempt < probes.Length; attempt++)
            {
                layerCycleIndex = (layerCycleIndex + 1) % probes.Length;
                int candidate = LayerMask.NameToLayer(probes[layerCycleIndex]);
                if (candidate < 0) continue;

                placementLayer = candidate;
                // Because Awake enabled SaveOnConfigSet, this assignment also writes the config
                // file.
                placementLayerNameConfig.Value = probes[layerCycleIndex];
                for (int i = 0; i < bricks.Count; i++)
                {
                    if (bricks[i] != null) bricks[i].gameObject.layer = placementLayer;
                }

                ApplyNamedLayerCollisionCompatibility();
                ApplyTabsPlacementMaskCompatibility();
                Physics.SyncTransforms();
                SetStatus("Construction layer changed to " + probes[layerCycleIndex] + ". Test unit placement on a brick surface.");
                return;
            }

            SetStatus("No supported construction layers were found in this TABS installation");
        }

        /// <summary>
        /// For each listed name that exists and is not the construction layer, turns collision back
        /// on between it and the construction layer if the layer matrix had that pair ignored. Only
        /// pairs that were ignored are recorded, so OnDestroy restores just those. Does nothing
        /// when EnableNamedUnitLayerCollisions is false.
        /// </summary>
        private void ApplyNamedLayerCollisionCompatibility()
        {
            if (!enableNamedUnitLayerCollisionsConfig.Value) return;

            string[] candidateNames =
            {
                "Unit", "Units", "UnitCollision", "Character", "Characters",
                "Soldier", "Ragdoll", "CharacterController", "UnitController",
                "Ground", "GroundCollision", "Terrain", "Environment", "Default",
                // Arrows, bolts and the Ballista's loaded projectile are
                // dynamic Rigidbody colliders. Keep this explicit named-layer
                // opt-in so unrelated game layers are not reconfigured.
                "Projectile", "Projectiles", "Arrow", "Arrows", "Bolt", "Bolts",
                "Ballista", "BallistaProjectile", "BallistaArrow",
                "Weapon", "Weapons", "WeaponProjectile", "RangedProjectile",
                "RangedWeapon", "ProjectileCollision"
            };

            for (int i = 0; i < candidateNames.Length; i++)
            {
                int otherLayer = LayerMask.NameToLayer(candidateNames[i]);
                // NameToLayer returns -1 for names the project does not define.
                if (otherLayer < 0 || otherLayer == placementLayer) continue;
                // Pairs that already collide are left alone and are not recorded.
                if (!Physics.GetIgnoreLayerCollision(placementLayer, otherLayer)) continue;

                // For example, construction layer 8 with other layer 9 gives key 265.
                int key = placementLayer * 32 + otherLayer;
                if (!originalLayerCollisionStates.ContainsKey(key))
                {
                    originalLayerCollisionStates.Add(key, true);
                }

                Physics.IgnoreLayerCollision(placementLayer, otherLayer, false);
                Logger.LogWarning(
                    "Enabled physics collision between construction layer '" +
                    LayerMask.LayerToName(placementLayer) +
                    "' and TABS layer '" + candidateNames[i] +
                    "'. This may be needed for units to stand on construction.");
            }
        }

        /// <summary>
        /// Runs from Awake, when builder mode is switched on, after a layer change, and every 0.5 s
        /// from Update. The mask members are looked up by reflection under their private field
        /// names, with the public properties as a fallback. Every PlacementCursor gets the
        /// construction bit added to its primary action mask and removed from its invalid placement
        /// mask. No other bit and no other mask is changed.
        /// </summary>
        private void ApplyTabsPlacementMaskCompatibility()
        {
            try
            {
                // TABS calculates valid unit placement from these two cursor
                // masks. Patch only the exact construction layer bit, and only on
                // real PlacementCursor instances. This deliberately does not alter
                // damage layers, NavMesh layers, unit collision layers, or the
                // masks of unrelated gameplay objects.
                FieldInfo primaryMaskField = AccessTools.Field(
                    typeof(PlacementCursor), "m_primaryActionMask");
                PropertyInfo primaryMaskProperty = AccessTools.Property(
                    typeof(PlacementCursor), "PrimaryActionMask");
                FieldInfo invalidMaskField = AccessTools.Field(
                    typeof(PlacementCursor), "m_invalidUnitPlacementMask");
                PropertyInfo invalidMaskProperty = AccessTools.Property(
                    typeof(PlacementCursor), "InvalidUnitPlacementMask");
                // Both masks must be reachable. If either is missing, nothing is changed at all,
                // rather than one mask alone.
                if (primaryMaskField == null && primaryMaskProperty == null)
                {
                    Logger.LogWarning(
                        "TABS PlacementCursor.PrimaryActionMask backing member was not found. Unit placement compatibility was not changed.");
                    return;
                }

                if (invalidMaskField == null && invalidMaskProperty == null)
                {
                    Logger.LogWarning(
                        "TABS PlacementCursor.InvalidUnitPlacementMask backing member was not found. Unit placement compatibility was not changed.");
                    return;
                }

                // FindObjectsOfTypeAll also returns inactive cursors, so cursors that are disabled
                // when this runs are updated as well.
                PlacementCursor[] cursors = Resources.FindObjectsOfTypeAll<PlacementCursor>();
                if (cursors == null || cursors.Length == 0)
                {
                    return;
                }

                // Layer 8, for example, gives 0x00000100.
                int placementLayerBit = 1 << placementLayer;
                int primaryMaskChanges = 0;
                int invalidMaskChanges = 0;
                int primaryAlreadyCorrect = 0;
                int invalidAlreadyCorrect = 0;
                int inspected = 0;
                int lastPrimaryAfter = 0;
                int lastInvalidAfter = 0;
                for (int i = 0; i < cursors.Length; i++)
                {
                    PlacementCursor cursor = cursors[i];
                    if (cursor == null) continue;
                    int before;
                    int after;
                    if (TryUpdateExactMask(
                        cursor, primaryMaskField, primaryMaskProperty,
                        placementLayerBit, true, out before, out after))
                    {
                        inspected++;
                        lastPrimaryAfter = after;
                        if (before != after) primaryMaskChanges++;
                        else primaryAlreadyCorrect++;
                    }

                    if (TryUpdateExactMask(
                        cursor, invalidMaskField, invalidMaskProperty,
                        placementLayerBit, false, out before, out after))
                    {
                        lastInvalidAfter = after;
                        if (before != after) invalidMaskChanges++;
                        else invalidAlreadyCorrect++;
                    }
                }

                // Logs on the first pass and whenever a mask actually changed, so the 0.5 s rescan
                // stays silent once every cursor is correct.
                if (primaryMaskChanges > 0 || invalidMaskChanges > 0 ||
                    !placementMaskSummaryLogged)
                {
                    Logger.LogInfo(
                        "TABS PlacementCursor mask compatibility: live cursor instances=" +
                        cursors.Length + ", inspected=" + inspected +
                        ", construction layer='" + LayerMask.LayerToName(placementLayer) +
                        "' (" + placementLayer + "), PrimaryActionMask changed=" +
                        primaryMaskChanges + " (already correct=" + primaryAlreadyCorrect +
                        ", last=0x" + lastPrimaryAfter.ToString("X8") + ")" +
                        ", InvalidUnitPlacementMask changed=" + invalidMaskChanges +
                        " (already correct=" + invalidAlreadyCorrect +
                        ", last=0x" + lastInvalidAfter.ToString("X8") + ").");
                    placementMaskSummaryLogged = true;
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("Could not apply TABS PlacementCursor unit-placement compatibility: " + exception.Message);
            }
        }

        /// <summary>
        /// Reads the mask through the field, or through the property when no usable instance field
        /// exists, and accepts only LayerMask or int storage. Sets or clears the one bit, writes
        /// back only when that changes the value, then re-reads and reports whether the bit now has
        /// the wanted state. With bit 0x100: 0x00000001 becomes 0x00000101 when including, and
        /// 0x00000301 becomes 0x00000201 when excluding. Returns false on any exception, unusable
        /// member or other type.
        /// </summary>
        private bool TryUpdateExactMask(
            object target, FieldInfo field, PropertyInfo property, int layerBit,
            bool includeLayer, out int before, out int after)
        {
            before = 0;
            after = 0;
            if (target == null) return false;

            object currentValue = null;
            Type storageType = null;
            try
            {
                // A static field is never used, since only an instance member holds a per-cursor
                // mask.
                if (field != null && !field.IsStatic)
                {
                    currentValue = field.GetValue(target);
                    storageType = field.FieldType;
                }
                else if (property != null)
                {
                    MethodInfo getter = property.GetGetMethod(true);
                    if (getter == null || getter.IsStatic) return false;
                    currentValue = property.GetValue(target, null);
                    storageType = property.PropertyType;
                }

                // Any storage type other than LayerMask or int is reported as failure.
                if (storageType == typeof(LayerMask))
                {
                    before = ((LayerMask)currentValue).value;
                }
                else if (storageType == typeof(int))
                {
                    before = (int)currentValue;
                }
                else
                {
                    return false;
                }

                after = includeLayer ? (before | layerBit) : (before & ~layerBit);
                // Already correct: reported as success, with before equal to after, and nothing is
                // written.
                if (after == before) return true;

                object updated;
                if (storageType == typeof(LayerMask))
                {
                    LayerMask layerMask = (LayerMask)currentValue;
                    layerMask.value = after;
                    updated = layerMask;
                }
                else
                {
                    updated = after;
                }

                // A readonly or const field falls through to the property setter.
                if (field != null && !field.IsStatic &&
                    !field.IsInitOnly && !field.IsLiteral)
                {
                    field.SetValue(target, updated);
                }
                else
                {
                    MethodInfo setter = property != null ? property.GetSetMethod(true) : null;
                    if (setter == null || setter.IsStatic) return false;
                    property.SetValue(target, updated, null);
                }

                // Reading the value back catches a setter that ignores or alters what it was
                // given.
                object confirmedValue = field != null && !field.IsStatic ?
                    field.GetValue(target) : property.GetValue(target, null);
                if (storageType == typeof(LayerMask))
                {
                    after = ((LayerMask)confirmedValue).value;
                }
                else
                {
                    after = (int)confirmedValue;
                }
                return includeLayer ?
                    ((after & layerBit) != 0) : ((after & layerBit) == 0);
            }
            catch (Exception exception)
            {
                Logger.LogDebug("Could not update exact placement mask member " +
                    (field != null ? field.Name : property != null ? property.Name : "<missing>") +
                    ": " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Diagnostic dump of both masks for every PlacementCursor. Unlike the update path, it
        /// reads only the private fields, so it prints unavailable for any field that is missing.
        /// </summary>
        private void LogPlacementCursorMaskState()
        {
            try
            {
                FieldInfo primaryMaskField = AccessTools.Field(
                    typeof(PlacementCursor), "m_primaryActionMask");
                FieldInfo invalidMaskField = AccessTools.Field(
                    typeof(PlacementCursor), "m_invalidUnitPlacementMask");
                PlacementCursor[] cursors = Resources.FindObjectsOfTypeAll<PlacementCursor>();
                int constructionBit = 1 << placementLayer;

                Logger.LogInfo("TABS PlacementCursor diagnostics: instances=" +
                    (cursors != null ? cursors.Length : 0) +
                    ", construction bit=0x" + constructionBit.ToString("X8"));
                if (cursors == null) return;

                for (int i = 0; i < cursors.Length; i++)
                {
                    PlacementCursor cursor = cursors[i];
                    if (cursor == null) continue;

                    string primaryInfo = "unavailable";
                    string invalidInfo = "unavailable";
                    if (primaryMaskField != null)
                    {
                        object value = primaryMaskField.GetValue(cursor);
                        int bits = primaryMaskField.FieldType == typeof(LayerMask)
                            ? ((LayerMask)value).value : (int)value;
                        primaryInfo = "0x" + bits.ToString("X8") + ", constructionIncluded=" + ((bits & constructionBit) != 0);
                    }

                    if (invalidMaskField != null)
                    {
                        object value = invalidMaskField.GetValue(cursor);
                        int bits = invalidMaskField.FieldType == typeof(LayerMask)
                            ? ((LayerMask)value).value : (int)value;
                        invalidInfo = "0x" + bits.ToString("X8") + ", constructionIncluded=" + ((bits & constructionBit) != 0);
                    }

                    Logger.LogInfo("PlacementCursor[" + i + "]: PrimaryActionMask=" + primaryInfo + " | InvalidUnitPlacementMask=" + invalidInfo);
                }
            }
            catch (Exception exception)
            {
                Logger.LogWarning("PlacementCursor mask diagnostics failed: " + exception.Message);
            }
        }

        /// <summary>
        /// F10 handler. Logs up to the first 12 cursor-ray hits, each cursor's masks, and for every
        /// named layer whether collision with the construction layer is ignored.
        /// </summary>
        private void LogCursorAndPlacementDiagnostics()
        {
            Camera cameraForRay = Camera.main;
            if (cameraForRay == null) cameraForRay = FindObjectOfType<Camera>();

            Logger.LogInfo("========== Physics Castle Builder placement diagnostics ==========");
            Logger.LogInfo("Construction layer: " + LayerMask.LayerToName(placementLayer) + " (" + placementLayer + ")");

            if (cameraForRay != null)
            {
                Ray ray = cameraForRay.ScreenPointToRay(Input.mousePosition);
                // Includes triggers, unlike placement, so the log shows every collider the ray
                // crosses.
                RaycastHit[] hits = Physics.RaycastAll(
                    ray,
                    placementDistanceConfig.Value,
                    Physics.AllLayers,
                    QueryTriggerInteraction.Collide);
                Array.Sort(
                    hits,
                    delegate(RaycastHit a, RaycastHit b)
                    {
                        return a.distance.CompareTo(b.distance);
                    });

                Logger.LogInfo("Cursor ray hits: " + hits.Length);
                for (int i = 0; i < hits.Length && i < 12; i++)
                {
                    Collider collider = hits[i].collider;
                    if (collider == null) continue;
                    BuilderBrick brick = collider.GetComponentInParent<BuilderBrick>();

                    Logger.LogInfo(
                        "Hit " + i + ": " + collider.name +
                        " | layer=" + LayerMask.LayerToName(collider.gameObject.layer) + "(" + collider.gameObject.layer + ")" +
                        " | collider=" + collider.GetType().Name +
                        " | trigger=" + collider.isTrigger +
                        " | builderBrick=" + (brick != null));
                }
            }
            else
            {
                Logger.LogWarning("No active camera found for cursor diagnostics.");
            }

            LogPlacementCursorMaskState();

            // Unity has 32 layers, and unnamed ones are skipped.
            for (int i = 0; i < 32; i++)
            {
                string name = LayerMask.LayerToName(i);
                if (string.IsNullOrEmpty(name)) continue;
                bool ignored = Physics.GetIgnoreLayerCollision(placementLayer, i);
                Logger.LogInfo("Layer " + i + " '" + name + "': construction collision ignored=" + ignored);
            }

            Logger.LogInfo("========== End placement diagnostics ==========");
            SetStatus("Placement diagnostics written to BepInEx LogOutput.log");
        }

        /// <summary>
        /// Returns the first existing layer among the configured name (trimmed), Ground,
        /// GroundCollision, Terrain and Default, skipping duplicates. If none exists, returns layer
        /// 0.
        /// </summary>
        private int ResolvePlacementLayer(string requestedName)
        {
            List<string> candidates = new List<string>();
            if (!string.IsNullOrEmpty(requestedName)) candidates.Add(requestedName.Trim());
            if (!candidates.Contains("Ground")) candidates.Add("Ground");
            if (!candidates.Contains("GroundCollision")) candidates.Add("GroundCollision");
            if (!candidates.Contains("Terrain")) candidates.Add("Terrain");
            if (!candidates.Contains("Default")) candidates.Add("Default");

            for (int i = 0; i < candidates.Count; i++)
            {
                int layer = LayerMask.NameToLayer(candidates[i]);
                if (layer >= 0) return layer;
            }

            return 0;
        }

        /// <summary>
        /// Lists every named layer as index:name separated by commas, for example 0:Default,
        /// 1:TransparentFX.
        /// </summary>
        private string GetAvailableLayers()
        {
            StringBuilder layers = new StringBuilder();
            for (int i = 0; i < 32; i++)
            {
                string name = LayerMask.LayerToName(i);
                if (!string.IsNullOrEmpty(name))
                {
                    if (layers.Length > 0) layers.Append(", ");
                    layers.Append(i).Append(":").Append(name);
                }
            }
            return layers.ToString();
        }

        /// <summary>
        /// Returns the nearest BuilderStructure found on a hit collider or its parents along the
        /// cursor ray, so aiming at a flag pole selects the pole's structure. Hits on other objects
        /// in front are skipped rather than blocking the search.
        /// </summary>
        private BuilderStructure FindTargetedStructure()
        {
            Camera cameraForRay = Camera.main;
            if (cameraForRay == null) cameraForRay = FindObjectOfType<Camera>();
            if (cameraForRay == null) return null;

            Ray ray = cameraForRay.ScreenPointToRay(Input.mousePosition);
            // DefaultRaycastLayers holds every bit except bit 2, Unity's built-in Ignore Raycast layer.
            int anyLayerMask = Physics.DefaultRaycastLayers; // Every layer except Ignore Raycast.
            RaycastHit[] hits = Physics.RaycastAll(
                ray, placementDistanceConfig.Value, anyLayerMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i].collider == null) continue;
                BuilderStructure structure = hits[i].collider.GetComponentInParent<BuilderStructure>();
                if (structure != null) return structure;
            }

            return null;
        }

        /// <summary>
        /// Nearest brick along the cursor ray. Colliders in front that are not bricks do not block
        /// the search.
        /// </summary>
        private BuilderBrick FindTargetedBrick()
        {
            Camera cameraForRay = Camera.main;
            if (cameraForRay == null) cameraForRay = FindObjectOfType<Camera>();
            if (cameraForRay == null) return null;

            Ray ray = cameraForRay.ScreenPointToRay(Input.mousePosition);
            int anyLayerMask = Physics.DefaultRaycastLayers; // Every layer except Ignore Raycast, including our construction layer.

            RaycastHit[] hits = Physics.RaycastAll(ray, placementDistanceConfig.Value, anyLayerMask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });

            for (int i = 0; i < hits.Length; i++)
            {
                BuilderBrick brick = hits[i].collider.GetComponentInParent<BuilderBrick>();
                if (brick != null) return brick;
            }
            return null;
        }

        /// <summary>
        /// Makes the targeted brick dynamic, then reruns its structure's support check so anything
        /// resting on it can be released as well.
        /// </summary>
        private void ReleaseTargetedBrick()
        {
            BuilderBrick brick = FindTargetedBrick();
            if (brick == null)
            {
                SetStatus("Aim at one of your bricks first");
                return;
            }

            brick.SetDynamic(true);
            if (brick.Structure != null) brick.Structure.CheckUnsupportedBricks();
            SetStatus("Brick released to gravity physics");
        }

        /// <summary>
        /// Removes every brick under the structure, inactive ones included, with no physics sync
        /// per brick. Then it drops and destroys the structure object itself, which also removes
        /// its flags, and syncs once. The logged count covers BuilderBrick components only, not
        /// flag poles.
        /// </summary>
        private void RemoveTargetedStructure()
        {
            BuilderStructure structure = FindTargetedStructure();
            if (structure == null)
            {
                SetStatus("Aim at a brick or pole in the structure you want to remove");
                return;
            }

            string removedName = structure.gameObject.name;
            BuilderBrick[] structureBricks = structure.GetComponentsInChildren<BuilderBrick>(true);
            int removedCount = 0;
            for (int i = 0; i < structureBricks.Length; i++)
            {
                BuilderBrick brick = structureBricks[i];
                if (brick == null) continue;
                // The brick is removed without its own sync; the single sync follows after the
                // structure is destroyed.
                RemoveBrickImmediately(brick, false);
                removedCount++;
            }

            // Drop the structure itself once its bricks are gone; a single
            // transform sync follows.
            structures.Remove(structure);
            if (activeStructure == structure) activeStructure = null;
            UnityEngine.Object.Destroy(structure.gameObject);
            Physics.SyncTransforms();

            Logger.LogInfo("Removed complete structure '" + removedName +
                "' containing " + removedCount + " registered brick(s).");
            SetStatus("Removed structure: " + removedName + " (" + removedCount + " bricks)");
        }

        /// <summary>
        /// X handler. Removes one brick, then reruns the owner's support check.
        /// </summary>
        private void RemoveTargetedBrick()
        {
            BuilderBrick brick = FindTargetedBrick();
            if (brick == null)
            {
                SetStatus("Aim at one of your bricks first");
                return;
            }

            BuilderStructure structure = brick.Structure;
            RemoveBrickImmediately(brick);
            if (structure != null) structure.CheckUnsupportedBricks();
            SetStatus("Brick removed; unsupported courses released to gravity");
        }

        /// <summary>
        /// Replaces a brick with 8 dynamic fragments, each a 0.48-scale block centred in one
        /// octant, that inherit the brick's velocity, colour and material. Each fragment gets an
        /// outward impulse from the impact point with extra lift, plus a random spin.
        /// refreshSupport and syncTransforms let batch callers defer the sync and the support check
        /// to once per event.
        /// </summary>
        private void FractureBrick(BuilderBrick brick, Vector3 impactPoint, float impactSpeed,
            bool refreshSupport = true, bool syncTransforms = true)
        {
            if (brick == null) return;

            Vector3 position = brick.transform.position;
            Quaternion rotation = brick.transform.rotation;
            // lossyScale is the brick's size in world units. For a 1 x 0.5 x 0.5 brick the
            // fragments are 0.48 x 0.24 x 0.24, centred at ±0.25, ±0.125 and ±0.125 from the
            // middle.
            Vector3 parentScale = brick.transform.lossyScale;
            if (parentScale.sqrMagnitude < 0.001f) parentScale = brick.transform.localScale;
            Rigidbody oldBody = brick.GetComponent<Rigidbody>();
            // Each fragment weighs an eighth of this, with a floor of 0.035, so a brick of mass 3
            // gives 0.375 per fragment.
            float oldMass = oldBody != null ? oldBody.mass : Mathf.Max(0.5f, parentScale.x * parentScale.y * parentScale.z * 12f);
            Vector3 oldVelocity = oldBody != null ? oldBody.velocity : Vector3.zero;
            Vector3 oldAngularVelocity = oldBody != null ? oldBody.angularVelocity : Vector3.zero;
            Renderer oldRenderer = brick.GetComponent<Renderer>();
            Material sharedStone = oldRenderer != null ? oldRenderer.sharedMaterial : stoneMaterial;
            MaterialPropertyBlock oldBlock = new MaterialPropertyBlock();
            if (oldRenderer != null) oldRenderer.GetPropertyBlock(oldBlock);

            BuilderStructure oldOwner = brick.Structure;
            // The brick is removed before any fragment exists, so the fragments' colliders do not
            // start inside its collider.
            RemoveBrickImmediately(brick, syncTransforms);

            // blast is 0.22 times the impact speed, held between 2 and 9: speed 5 gives 2, speed
            // 20 gives 4.4 and speed 50 gives 9.
            float blast = Mathf.Clamp(impactSpeed * 0.22f, 2.0f, 9.0f);
            for (int ix = 0; ix < 2; ix++)
            {
                for (int iy = 0; iy < 2; iy++)
                {
                    for (int iz = 0; iz < 2; iz++)
                    {
                        // Trimming before each fragment keeps the tracked count at or below the
                        // configured cap.
                        TrimDebrisList();

                        GameObject fragment = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        fragment.name = "PhysicsCastle_BrickFragment";
                        fragment.layer = placementLayer;
                        Vector3 localCenter = new Vector3(
                            ix == 0 ? -0.25f : 0.25f,
                            iy == 0 ? -0.25f : 0.25f,
                            iz == 0 ? -0.25f : 0.25f);
                        fragment.transform.position = position + rotation * Vector3.Scale(localCenter, parentScale);
                        fragment.transform.rotation = rotation;
                        // Each fragment is just under half the brick's size on
                        // every axis.
                        fragment.transform.localScale = parentScale * 0.48f;

                        Renderer renderer = fragment.GetComponent<Renderer>();
                        if (renderer != null)
                        {
                            EnsureStoneMaterial();
                            renderer.sharedMaterial = sharedStone != null ? sharedStone : stoneMaterial;
                            renderer.SetPropertyBlock(oldBlock);
                        }

                        Collider collider = fragment.GetComponent<Collider>();
                        if (collider != null)
                        {
                            collider.isTrigger = false;
                            collider.contactOffset = Mathf.Max(0.001f, Physics.defaultContactOffset);
                            if (brickPhysicsMaterial != null) collider.sharedMaterial = brickPhysicsMaterial;
                        }

                        Rigidbody body = fragment.AddComponent<Rigidbody>();
                        body.mass = Mathf.Max(0.035f, oldMass / 8f);
                        body.drag = 0.12f;
                        body.angularDrag = 0.24f;
                        body.useGravity = true;
                        body.interpolation = RigidbodyInterpolation.Interpolate;
                        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                        body.velocity = oldVelocity;
                        body.angularVelocity = oldAngularVelocity;

                        // A fragment exactly at the impact point gets a random direction instead
                        // of a zero vector. The +0.35 on y tilts every push upward before
                        // normalising.
                        Vector3 outward = fragment.transform.position - impactPoint;
                        if (outward.sqrMagnitude < 0.0001f) outward = UnityEngine.Random.insideUnitSphere;
                        outward.y += 0.35f;
                        outward.Normalize();
                        // The impulse is blast along that direction plus 12% of blast straight up.
                        // For a blast of 2, that is 2 outward and 0.24 upward.
                        body.AddForce(outward * blast + Vector3.up * (blast * 0.12f), ForceMode.Impulse);
                        body.AddTorque(UnityEngine.Random.insideUnitSphere * blast * 0.32f, ForceMode.Impulse);

                        fragment.AddComponent<BrickDebris>().Initialize(debrisLifetimeConfig.Value);
                        debrisFragments.Add(fragment);
                    }
                }
            }

            // When the caller deferred the sync, it must sync before its own support checks.
            if (syncTransforms) Physics.SyncTransforms();
            if (refreshSupport && oldOwner != null) oldOwner.CheckUnsupportedBricks();
            Logger.LogInfo("Brick fractured into dynamic stone fragments after impact speed " + impactSpeed.ToString("0.0") + ".");
        }

        /// <summary>
        /// Drops destroyed fragments from the list, then destroys the oldest until fewer than the
        /// cap remain, so the caller can add one and end at the cap. The cap never goes below 32.
        /// With a cap of 800 and 800 tracked, the oldest is destroyed to leave 799, and the new
        /// fragment brings the count back to 800.
        /// </summary>
        private void TrimDebrisList()
        {
            for (int i = debrisFragments.Count - 1; i >= 0; i--)
            {
                if (debrisFragments[i] == null) debrisFragments.RemoveAt(i);
            }

            int maximum = Mathf.Max(32, maximumDebrisFragmentsConfig.Value);
            while (debrisFragments.Count >= maximum)
            {
                GameObject oldFragment = debrisFragments[0];
                debrisFragments.RemoveAt(0);
                if (oldFragment != null) UnityEngine.Object.Destroy(oldFragment);
            }
        }

        /// <summary>
        /// Disables the brick's colliders and renderers first. Then it unregisters the brick
        /// through its structure, or directly from bricks when it has none, and queues the object
        /// for destruction. Only components on the brick's own object are disabled, not those on
        /// children.
        /// </summary>
        private void RemoveBrickImmediately(BuilderBrick brick, bool syncTransforms = true)
        {
            if (brick == null) return;
            BuilderStructure owner = brick.Structure;

            // Destroy() only takes effect at the end of the frame, so disable
            // the brick's colliders and renderers right away.
            Collider[] colliders = brick.GetComponents<Collider>();
            for (int i = 0; i < colliders.Length; i++)
            {
                if (colliders[i] != null) colliders[i].enabled = false;
            }

            Renderer[] renderers = brick.GetComponents<Renderer>();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i] != null) renderers[i].enabled = false;
            }

            // A brick that has a structure is handed to that structure's RemoveBrick; only a brick
            // without one is removed from bricks here.
            if (owner != null)
            {
                owner.RemoveBrick(brick);
            }
            else
            {
                UnregisterBrick(brick);
            }

            UnityEngine.Object.Destroy(brick.gameObject);

            if (syncTransforms) Physics.SyncTransforms();
        }

        /// <summary>
        /// Internal entry point for structure code. Removes the brick and reruns its structure's
        /// support check; a brick without an owner is only removed.
        /// </summary>
        internal void CollapseFromCrowd(BuilderBrick brick)
        {
            if (brick == null) return;

            BuilderStructure owner = brick.Structure;
            RemoveBrickImmediately(brick);
            if (owner != null)
            {
                owner.CheckUnsupportedBricks();
                SetStatus("Crowd pressure caused a wall section to fail");
            }
        }

        /// <summary>
        /// Routes a brick collision to one outcome, in priority order. First an explosive breach,
        /// then a projectile breach at 2.5 m/s or more. Next, a dynamic brick hitting a static
        /// surface that is neither a brick nor a unit at GroundImpactFractureSpeed or more
        /// fractures itself. Otherwise a fast unexplained hit is logged.
        /// </summary>
        internal void HandleBrickCollision(BuilderBrick brick, Collision collision)
        {
            if (brick == null || collision == null || collision.collider == null) return;

            // Relative velocity, so a falling brick hitting a still floor counts its own speed.
            float impactSpeed = collision.relativeVelocity.magnitude;
            Vector3 contactPoint = brick.transform.position;
            if (collision.contacts != null && collision.contacts.Length > 0)
                contactPoint = collision.contacts[0].point;

            // Bombs, grenades and rockets should blast the whole brick cluster,
            // including neighbouring bricks of the same structure. Check only
            // likely explosive projectiles so ordinary bullets, brick stacking
            // and arbitrary dynamic crates do not trigger this path.
            if (IsLikelyExplosiveProjectile(collision.collider))
            {
                ApplyExplosiveBreach(brick, collision.collider, impactSpeed, contactPoint);
                return;
            }

            if (impactSpeed >= 2.5f && IsLikelySiegeProjectile(collision.collider, impactSpeed))
            {
                ApplyProjectileBreach(brick, impactSpeed, contactPoint);
                return;
            }

            // A released brick that hits a static, non-brick surface hard
            // enough fractures.
            BuilderBrick struckBrick = collision.collider.GetComponentInParent<BuilderBrick>();
            Rigidbody otherBody = collision.collider.attachedRigidbody;
            // No Rigidbody, or a kinematic one, counts as static. Other bricks are excluded
            // separately, so released bricks landing on frozen ones do not fracture this way.
            bool isStaticSurface = otherBody == null || otherBody.isKinematic;

            if (brick.IsDynamic &&
                impactSpeed >= fractureImpactSpeedConfig.Value &&
                struckBrick == null &&
                isStaticSurface &&
                !IsLikelyUnitCollider(collision.collider))
            {
                FractureBrick(brick, contactPoint, impactSpeed);
                return;
            }

            // Hits at 8 m/s or more that matched nothing are logged at most once per second of
            // game time.
            if (impactSpeed >= 8f && Time.time - lastUnknownImpactLogTime > 1f)
            {
                lastUnknownImpactLogTime = Time.time;
                Logger.LogInfo(
                    "Unclassified high-speed brick collision: object='" +
                    collision.collider.name +
                    "', speed=" + impactSpeed.ToString("0.0") +
                    ", attachedBody=" + (collision.collider.attachedRigidbody != null) + ".");
            }
        }

        /// <summary>
        /// Trigger contacts carry no relative velocity, so the other body's own speed stands in for
        /// it. Without a Rigidbody that speed is 0, which rules out the projectile path. The
        /// contact point is the point on the other collider closest to the brick's centre.
        /// </summary>
        internal void HandleBrickTrigger(BuilderBrick brick, Collider other)
        {
            if (brick == null || other == null) return;

            Rigidbody otherBody = other.attachedRigidbody;
            float impactSpeed = otherBody != null ? otherBody.velocity.magnitude : 0f;
            Vector3 contactPoint = other.ClosestPoint(brick.transform.position);
            if (IsLikelyExplosiveProjectile(other))
            {
                ApplyExplosiveBreach(brick, other, impactSpeed, contactPoint);
                return;
            }

            if (impactSpeed < 2.5f || !IsLikelySiegeProjectile(other, impactSpeed)) return;
            ApplyProjectileBreach(brick, impactSpeed, contactPoint);
        }

        /// <summary>
        /// True only when the collider's object or an ancestor has an explosive-sounding name, the
        /// collider is not a unit by IsLikelyUnitCollider, and it has an attached Rigidbody. The
        /// name test is a case-insensitive substring check, so any name containing tnt or rocket
        /// qualifies.
        /// </summary>
        private bool IsLikelyExplosiveProjectile(Collider collider)
        {
            if (collider == null) return false;

            bool explosiveName = false;
            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                string name = t.name ?? string.Empty;
                if (name.IndexOf("bomb", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("grenade", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("dynamite", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("tnt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("explosive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("firework", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("rocket", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    explosiveName = true;
                    break;
                }
            }

            if (!explosiveName) return false;
            if (IsLikelyUnitCollider(collider)) return false;

            // The temporary exploding projectile/pickup parts are dynamic. Static
            // surfaces may share bomb-named objects; never let those trigger a
            // structural breach on mere contact.
            return collider.attachedRigidbody != null;
        }

        /// <summary>
        /// Searches the projectile's Rigidbody object and all its children for a component whose
        /// type is named Explosion, then reads its originalExplosionRadius by reflection. The first
        /// usable value above 0.1 is clamped to 1.5 to 7 m, so 10 becomes 7 and 1 becomes 1.5.
        /// Otherwise the radius is 3.5 m.
        /// </summary>
        private float ResolveExplosiveBlastRadius(Collider source)
        {
            if (source == null) return 3.5f;
            Transform root = source.attachedRigidbody != null ? source.attachedRigidbody.transform : source.transform;
            Component[] scripts = root.GetComponentsInChildren<Component>(true);
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] == null) continue;
                Type type = scripts[i].GetType();
                if (type.Name != "Explosion") continue;

                FieldInfo radiusField = type.GetField("originalExplosionRadius",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (radiusField == null || radiusField.FieldType != typeof(float)) continue;
                try
                {
                    float radius = (float)radiusField.GetValue(scripts[i]);
                    // Rejects NaN, infinity and radii of 0.1 or less.
                    if (!float.IsNaN(radius) && !float.IsInfinity(radius) && radius > 0.1f)
                        return Mathf.Clamp(radius, 1.5f, 7f);
                }
                catch (Exception) { }
            }
            // Fallback radius when no Explosion component reports one.
            return 3.5f;
        }

        /// <summary>
        /// Adds the brick that owns the collider only once; the set skips repeats, such as a brick
        /// reached through several colliders. Inactive bricks are ignored.
        /// </summary>
        private void AddExplosionCandidate(Collider collider)
        {
            if (collider == null) return;
            BuilderBrick brick = collider.GetComponentInParent<BuilderBrick>();
            if (brick != null && brick.gameObject.activeInHierarchy && explosionBrickSet.Add(brick))
                explosionBrickCandidates.Add(brick);
        }

        /// <summary>
        /// Allows one breach per projectile per 1.25 s. The directly hit brick always comes first,
        /// followed by up to 23 more bricks from colliders inside the blast sphere, sorted by
        /// distance to the impact. The first three in that order that lie within the radius
        /// fracture; the rest are made dynamic and pushed away. Sync and support checks wait for
        /// one pass per affected structure at the end.
        /// </summary>
        private void ApplyExplosiveBreach(BuilderBrick directHit, Collider source,
            float impactSpeed, Vector3 impactPoint)
        {
            if (directHit == null || source == null) return;

            // The Rigidbody's object identifies the projectile, or the collider's root when there
            // is no Rigidbody, so hits from its different colliders share one token.
            Transform projectileRoot = source.attachedRigidbody != null ? source.attachedRigidbody.transform : source.transform.root;
            int projectileId = projectileRoot != null ? projectileRoot.gameObject.GetInstanceID() : source.gameObject.GetInstanceID();
            float lastDetonation;
            // Within 1.25 s of the same projectile's last accepted hit, the call does nothing.
            if (recentExplosiveDetonations.TryGetValue(projectileId, out lastDetonation) &&
                Time.time - lastDetonation < 1.25f)
            {
                return;
            }
            recentExplosiveDetonations[projectileId] = Time.time;

            // Forget old one-shot tokens without scanning every structure every
            // frame. This cleanup only runs when an explosion is accepted.
            if (recentExplosiveDetonations.Count > AutomaticSupportChecksPerFrame)
            {
                List<int> staleTokens = new List<int>();
                foreach (KeyValuePair<int, float> token in recentExplosiveDetonations)
                {
                    if (Time.time - token.Value > 5f) staleTokens.Add(token.Key);
                }
                for (int i = 0; i < staleTokens.Count; i++)
                    recentExplosiveDetonations.Remove(staleTokens[i]);
            }

            float blastRadius = ResolveExplosiveBlastRadius(source);
            float radiusSquared = blastRadius * blastRadius;
            explosionBrickSet.Clear();
            explosionBrickCandidates.Clear();
            explosionAffectedStructures.Clear();
            explosionBrickSet.Add(directHit);
            explosionBrickCandidates.Add(directHit);

            // Bound the search and gather all nearby owners. A large bomb may
            // cross a neighbouring structure, not only the block it touched.
            int collidersFound = Physics.OverlapSphereNonAlloc(
                impactPoint, blastRadius, explosionColliderBuffer,
                Physics.AllLayers, QueryTriggerInteraction.Ignore);
            // Colliders beyond the buffer's 256 slots are simply not considered.
            collidersFound = Mathf.Min(collidersFound, explosionColliderBuffer.Length);
            // Collection stops at 24 bricks, the direct hit included.
            for (int i = 0; i < collidersFound && explosionBrickCandidates.Count < 24; i++)
                AddExplosionCandidate(explosionColliderBuffer[i]);

            // Keeps directHit at index 0 and orders the rest by squared distance, with nulls last.
            explosionBrickCandidates.Sort(delegate(BuilderBrick a, BuilderBrick b)
            {
                if (a == directHit) return b == directHit ? 0 : -1;
                if (b == directHit) return 1;
                float aDistance = a != null ? (a.transform.position - impactPoint).sqrMagnitude : float.MaxValue;
                float bDistance = b != null ? (b.transform.position - impactPoint).sqrMagnitude : float.MaxValue;
                return aDistance.CompareTo(bDistance);
            });

            int fracturedCount = 0;
            int kickedCount = 0;
            // Peak fragment speed: the impact speed with a floor of 8 and a cap of 14, so slow
            // bombs still shatter bricks.
            float maximumBlast = Mathf.Clamp(Mathf.Max(impactSpeed, 8f), 3f, 14f);
            for (int i = 0; i < explosionBrickCandidates.Count; i++)
            {
                BuilderBrick brick = explosionBrickCandidates[i];
                if (brick == null) continue;
                Vector3 delta = brick.transform.position - impactPoint;
                float distanceSquared = delta.sqrMagnitude;
                // A brick whose collider reaches into the sphere but whose centre lies outside the
                // radius is skipped, except the direct hit.
                if (brick != directHit && distanceSquared > radiusSquared) continue;
                BuilderStructure owner = brick.Structure;
                if (owner != null) explosionAffectedStructures.Add(owner);

                if (fracturedCount < 3)
                {
                    float distance = Mathf.Sqrt(distanceSquared);
                    // closeness falls from 1 at the impact point to 0.35 at the radius. With a
                    // radius of 3.5 and a distance of 1.75 it is 1 - 0.5 * 0.65 = 0.675, so with a
                    // maximumBlast of 8 the brick speed is 5.4, which FractureBrick turns into a
                    // blast of 2.
                    float closeness = Mathf.Clamp01(1f - distance / Mathf.Max(0.01f, blastRadius) * 0.65f);
                    float brickSpeed = Mathf.Clamp(maximumBlast * closeness, 3f, 14f);
                    // Defer per-brick support graph traversal and transform sync
                    // until after the whole explosion has been processed, then
                    // evaluate each structure once.
                    FractureBrick(brick, impactPoint, brickSpeed, false, false);
                    fracturedCount++;
                }
                else
                {
                    // Bricks without a Rigidbody are skipped.
                    Rigidbody body = brick.GetComponent<Rigidbody>();
                    if (body == null) continue;
                    brick.SetDynamic(true);
                    if (delta.sqrMagnitude < 0.0001f) delta = Vector3.up;
                    Vector3 impulseDirection = (delta.normalized + Vector3.up * 0.25f).normalized;
                    float distance = Mathf.Sqrt(distanceSquared);
                    // The push falls linearly from 8 at the centre to 2 at the radius; at half the
                    // radius it is 5.
                    float falloff = 1f - Mathf.Clamp01(distance / Mathf.Max(0.01f, blastRadius));
                    float supportingImpulse = Mathf.Lerp(2f, 8f, falloff);
                    body.AddForce(impulseDirection * supportingImpulse, ForceMode.Impulse);
                    kickedCount++;
                }
            }

            // The fractures above skipped syncing; this single sync lets removed
            // colliders be absent before the deferred checks below.
            Physics.SyncTransforms();
            foreach (BuilderStructure structure in explosionAffectedStructures)
            {
                if (structure != null) structure.CheckUnsupportedBricks();
            }

            explosionBrickSet.Clear();
            explosionBrickCandidates.Clear();
            explosionAffectedStructures.Clear();

            Logger.LogInfo("Explosive structural breach: fractured " + fracturedCount +
                " brick(s) and knocked loose " + kickedCount + " nearby brick(s); unsupported sections were recalculated.");
        }

        /// <summary>
        /// Fractures only the struck brick and defers the sync and support check so they run once
        /// here. A hit within 0.12 s and 1.5 m of the last accepted one counts as the same
        /// projectile and is ignored. The speed is held to 2.5 to 12, so FractureBrick's blast
        /// stays between 2 and 2.64.
        /// </summary>
        private void ApplyProjectileBreach(BuilderBrick brick, float speed, Vector3 impactPoint)
        {
            if (brick == null) return;

            // Multiple TABS colliders can report almost the same projectile contact.
            // Fracture only the directly struck brick for one event, then release
            // only the sections that genuinely lost structural support.
            if (Time.time - lastProjectileImpactTime < 0.12f &&
                Vector3.Distance(lastProjectileImpactPoint, impactPoint) < 1.5f)
                return;
            lastProjectileImpactTime = Time.time;
            lastProjectileImpactPoint = impactPoint;

            BuilderStructure owner = brick.Structure;
            float fractureSpeed = Mathf.Clamp(speed, 2.5f, 12f);
            // Defer the graph traversal; release only genuinely unsupported
            // sections once after the direct fracture is complete.
            FractureBrick(brick, impactPoint, fractureSpeed, false);
            Physics.SyncTransforms();
            if (owner != null) owner.CheckUnsupportedBricks();
            Logger.LogInfo("Localized projectile breach: fractured the struck brick; support check released only unsupported sections.");
        }

        /// <summary>
        /// Checks, in order: lower-cased name fragments on the collider and every ancestor, then
        /// type names of components on the collider and its parents, then a fallback. The fallback
        /// accepts any Rigidbody of mass 0.8 or more moving at 9 m/s or more, so a heavy thrown
        /// object counts as a projectile even without a matching name.
        /// </summary>
        private bool IsLikelySiegeProjectile(Collider collider, float speed)
        {
            if (collider == null || speed < 2.5f) return false;

            for (Transform t = collider.transform; t != null; t = t.parent)
            {
                string name = (t.name ?? string.Empty).ToLowerInvariant();
                if (name.Contains("rock") ||
                    name.Contains("projectile") ||
                    name.Contains("catapult") ||
                    name.Contains("cannonball") ||
                    name.Contains("siege") ||
                    name.Contains("stone shot") ||
                    name.Contains("ballista") ||
                    name.Contains("arrow") ||
                    name.Contains("bolt") ||
                    name.Contains("crossbow"))
                {
                    return true;
                }
            }

            Component[] scripts = collider.GetComponentsInParent<Component>();
            for (int i = 0; i < scripts.Length; i++)
            {
                if (scripts[i] == null) continue;
                string typeName = scripts[i].GetType().Name;
                if (typeName.IndexOf("ProjectileEntity", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("PooledProjectile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("ProjectileHit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Projectile", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Ballista", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    typeName.IndexOf("Bolt", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            Rigidbody attachedBody = collider.attachedRigidbody;
            return attachedBody != null && attachedBody.mass >= 0.8f && speed >= 9f;
        }

        /// <summary>
        /// Stops and invalidates any running support scan, queues buildRoot and everything under it
        /// for destruction at the end of the frame, and empties bricks and structures at once.
        /// Debris fragments are left in place; LoadStructures clears them separately through
        /// ResetDestructionRuntimeState.
        /// </summary>
        private void ClearStructures()
        {
            if (automaticSupportScanCoroutine != null) StopCoroutine(automaticSupportScanCoroutine);
            automaticSupportScanCoroutine = null;
            // Incrementing makes any scan still in flight see a stale generation, so its finally
            // block leaves this cleared state alone.
            automaticSupportScanGeneration++;
            automaticSupportScanRunning = false;
            automaticSupportStructureSnapshot.Clear();
            if (buildRoot != null) UnityEngine.Object.Destroy(buildRoot);
            buildRoot = null;
            activeStructure = null;
            bricks.Clear();
            structures.Clear();
            SetStatus("All construction pieces cleared");
        }

        /// <summary>
        /// Writes every registered brick, its structure grouping and raised-deck data, plus each
        /// flag, to structures.json. The text is verified three times: in memory, in the .tmp file
        /// and in the final file. The old file is replaced only after the temporary copy checks
        /// out. An empty brick list never writes a file. Success always sets
        /// battleResetBaselineReady, and a failed automatic capture clears it.
        /// </summary>
        private void SaveStructures(bool automaticBaselineCapture = false)
        {
            string temporaryPath = null;
            try
            {
                string directory = Path.GetDirectoryName(SavePath);
                if (string.IsNullOrEmpty(directory)) throw new InvalidOperationException("The structure save folder could not be resolved.");
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

                List<PhysicsCastleBrickSaveData> saveRecords =
                    new List<PhysicsCastleBrickSaveData>(bricks.Count);
                Dictionary<BuilderStructure, int> structureIndexes =
                    new Dictionary<BuilderStructure, int>();
                int nextStructureIndex = 0;
                // Iterates backwards so destroyed entries can be removed in place. As a result,
                // the file lists bricks newest first.
                for (int i = bricks.Count - 1; i >= 0; i--)
                {
                    BuilderBrick brick = bricks[i];
                    if (brick == null) { bricks.RemoveAt(i); continue; }

                    // Structure indexes are assigned from 0 in the order structures are first met,
                    // and a brick with no structure keeps index 0. LoadStructures starts a new
                    // structure whenever the index changes between consecutive records.
                    int groupIndex = 0;
                    if (brick.Structure != null &&
                        !structureIndexes.TryGetValue(brick.Structure, out groupIndex))
                    {
                        groupIndex = nextStructureIndex++;
                        structureIndexes.Add(brick.Structure, groupIndex);
                    }

                    PhysicsCastleBrickSaveData record = new PhysicsCastleBrickSaveData();
                    record.position = brick.transform.position;
                    record.rotation = brick.transform.rotation;
                    record.scale = brick.transform.localScale;
                    record.isDynamic = brick.IsDynamic;
                    record.isCurvedTowerSegment = brick.IsCurvedTowerSegment;
                    record.structureIndex = groupIndex;
                    // Raised-deck geometry is copied onto every brick of such a structure, so
                    // whichever record opens the group on load can configure it.
                    if (brick.Structure != null &&
                        brick.Structure.RaisedDeckBridgeSupportEnabled)
                    {
                        record.raisedDeckBridgeSupportEnabled = true;
                        record.raisedDeckLeftWallLine =
                            brick.Structure.RaisedDeckLeftWallLine;
                        record.raisedDeckRightWallLine =
                            brick.Structure.RaisedDeckRightWallLine;
                        record.raisedDeckWallForward =
                            brick.Structure.RaisedDeckWallForward;
                        record.raisedDeckCenterY =
                            brick.Structure.RaisedDeckCenterY;
                    }
                    saveRecords.Add(record);
                }

                if (saveRecords.Count == 0)
                {
                    // Never overwrite a real artifact with an empty JSON file.
                    if (automaticBaselineCapture) battleResetBaselineReady = false;
                    SetStatus("No registered construction bricks were found; no empty save was written");
                    Logger.LogWarning("Save skipped because the registered brick list is empty. Save path: " + SavePath);
                    return;
                }

                // Each flag whose cloth still hangs from its upper pole is recorded from its root,
                // two parents above the cloth. A flag whose upper pole broke away is not saved.
                List<PhysicsCastleFlagSaveData> flagRecords = new List<PhysicsCastleFlagSaveData>();
                WavingTeamFlag[] flagCloths = buildRoot.GetComponentsInChildren<WavingTeamFlag>(true);
                for (int i = 0; i < flagCloths.Length; i++)
                {
                    Transform flagRoot = flagCloths[i].transform.parent.parent;
                    PhysicsCastleFlagSaveData flagRecord = new PhysicsCastleFlagSaveData();
                    // Adds back the 0.25 m that BuildFlag subtracted, so the saved position is the
                    // original placement point.
                    flagRecord.position = flagRoot.position + flagRoot.rotation * Vector3.up * BrickHeight * 0.50f;
                    flagRecord.rotation = flagRoot.rotation;
                    // The colour is read from the cloth's name, which BuildFlag sets to
                    // PhysicsCastle_BlankWavingBlueFlag or PhysicsCastle_BlankWavingRedFlag.
                    flagRecord.isBlue = flagCloths[i].name.Contains("Blue");
                    flagRecords.Add(flagRecord);
                }

                string serialized = SerializeStructureSave(saveRecords, flagRecords);
                List<PhysicsCastleBrickSaveData> inMemoryVerification;
                int inMemoryHeader;
                // The JSON must parse back with the same number of bricks and a matching
                // brickCount header before anything touches disk.
                if (!TryDeserializeStructureSave(serialized, out inMemoryVerification, out inMemoryHeader) ||
                    inMemoryVerification.Count != saveRecords.Count || inMemoryHeader != saveRecords.Count)
                {
                    throw new InvalidDataException(
                        "In-memory save verification failed: expected " + saveRecords.Count +
                        " brick records but parsed " + (inMemoryVerification == null ? -1 : inMemoryVerification.Count) +
                        " (header=" + inMemoryHeader + "). Preview: " +
                        serialized.Substring(0, Math.Min(serialized.Length, 240)));
                }

                temporaryPath = SavePath + ".tmp";
                // UTF-8 without a byte-order mark.
                File.WriteAllText(temporaryPath, serialized, new UTF8Encoding(false));

                string writtenText = File.ReadAllText(temporaryPath);
                List<PhysicsCastleBrickSaveData> onDiskVerification;
                int onDiskHeader;
                if (!TryDeserializeStructureSave(writtenText, out onDiskVerification, out onDiskHeader) ||
                    onDiskVerification.Count != saveRecords.Count || onDiskHeader != saveRecords.Count)
                {
                    throw new InvalidDataException(
                        "Temporary structure save verification failed: expected " + saveRecords.Count +
                        " brick records but parsed " + (onDiskVerification == null ? -1 : onDiskVerification.Count) +
                        " (header=" + onDiskHeader + "). File bytes=" + writtenText.Length);
                }

                if (File.Exists(SavePath))
                {
                    string backupPath = SavePath + ".bak";
                    if (File.Exists(backupPath)) File.Delete(backupPath);
                    // File.Replace swaps the verified temporary file in and moves the old file to
                    // .bak, which is deleted once the replacement has gone through. temporaryPath
                    // is cleared so the catch block does not try to delete a file that is already
                    // gone.
                    File.Replace(temporaryPath, SavePath, backupPath);
                    temporaryPath = null;
                    if (File.Exists(backupPath)) File.Delete(backupPath);
                }
                else
                {
                    File.Move(temporaryPath, SavePath);
                    temporaryPath = null;
                }

                // Re-reads the final file, so a replace that left different content fails the save
                // rather than reporting success.
                string finalText = File.ReadAllText(SavePath);
                List<PhysicsCastleBrickSaveData> finalVerification;
                int finalHeader;
                if (!TryDeserializeStructureSave(finalText, out finalVerification, out finalHeader) ||
                    finalVerification.Count != saveRecords.Count || finalHeader != saveRecords.Count)
                {
                    throw new InvalidDataException(
                        "Final structure save verification failed: expected " + saveRecords.Count +
                        " brick records but parsed " + (finalVerification == null ? -1 : finalVerification.Count) +
                        " (header=" + finalHeader + "). File bytes=" + finalText.Length);
                }
                battleResetBaselineReady = true;
                Logger.LogInfo((automaticBaselineCapture ? "Updated battle-reset baseline with " : "Saved and verified ") + saveRecords.Count + " bricks to " + SavePath);
                if (!automaticBaselineCapture)
                    SetStatus("Saved and verified " + saveRecords.Count + " bricks");
            }
            catch (Exception exception)
            {
                // A leftover .tmp file is deleted. A failed manual save does not change
                // battleResetBaselineReady.
                if (automaticBaselineCapture) battleResetBaselineReady = false;
                if (!string.IsNullOrEmpty(temporaryPath))
                {
                    try { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); } catch { }
                }

                Logger.LogError("Could not save structures to '" + SavePath + "': " + exception);
                SetStatus("Save failed - see BepInEx log");
            }
        }

        /// <summary>
        /// Validates the whole file before touching the scene. A missing, blank or unparsable file,
        /// zero bricks, any invalid record, more bricks than the limit, or a disagreeing header
        /// count each return with existing construction kept. Only then are debris, detonation
        /// state and all structures cleared and rebuilt record by record, followed by flags and
        /// support checks. afterBattleReset only changes the status text.
        /// </summary>
        private void LoadStructures(bool afterBattleReset)
        {
            try
            {
                if (!File.Exists(SavePath))
                {
                    SetStatus("No saved structure file exists yet");
                    return;
                }

                string json = File.ReadAllText(SavePath);
                if (string.IsNullOrEmpty(json) || string.IsNullOrEmpty(json.Trim()))
                {
                    Logger.LogError("Structure load refused: save file is empty. Existing structures were left untouched. Path: " + SavePath);
                    SetStatus("Save file is empty; existing structures were kept");
                    return;
                }

                List<PhysicsCastleBrickSaveData> saves;
                int jsonBrickCount;
                // Returns false for a missing bricks array, an empty one, a record that fails
                // validation or any parse error.
                if (!TryDeserializeStructureSave(json, out saves, out jsonBrickCount) || saves == null)
                {
                    Logger.LogError("Structure load refused: could not parse the 'bricks' array or one of its records. Existing structures were left untouched. Path: " + SavePath);
                    SetStatus("Save file is invalid; existing structures were kept");
                    return;
                }

                int actualBrickCount = saves.Count;
                if (actualBrickCount == 0)
                {
                    Logger.LogError("Structure load refused: save JSON contains zero bricks (bytes=" + json.Length + "). Existing structures were left untouched. Path: " + SavePath);
                    SetStatus("Save contains 0 bricks; existing structures were kept");
                    return;
                }
                for (int recordIndex = 0; recordIndex < actualBrickCount; recordIndex++)
                {
                    if (!IsValidBrickSaveRecord(saves[recordIndex]))
                    {
                        Logger.LogError("Structure load refused: invalid brick record at index " + recordIndex + " of " + actualBrickCount + ". Existing structures were left untouched.");
                        SetStatus("Save has an invalid brick record; existing structures were kept");
                        return;
                    }
                }

                // Checked before anything is cleared, so an oversized save leaves the scene as it
                // was.
                int configuredLimit = Mathf.Max(1, maxBricksConfig.Value);
                if (actualBrickCount > configuredLimit)
                {
                    Logger.LogError("Structure load refused: save contains " + actualBrickCount + " bricks but the configured brick limit is " + configuredLimit + ". Raise the limit before loading. Existing structures were left untouched.");
                    SetStatus("Save exceeds brick limit; existing structures were kept");
                    return;
                }

                int brickLimit = actualBrickCount;
                // A header of 0 or less skips this check, which covers a file without brickCount.
                if (jsonBrickCount > 0 && jsonBrickCount != actualBrickCount)
                {
                    Logger.LogError("Structure load refused: header brickCount=" + jsonBrickCount + " does not match the actual bricks array count=" + actualBrickCount + ". Existing structures were left untouched.");
                    SetStatus("Save count mismatch; existing structures were kept");
                    return;
                }

                Logger.LogInfo("Loading " + brickLimit + " saved bricks from " + SavePath + " (file bytes=" + json.Length + ").");
                // Flags come from a second parse of the same text. A file without a flags array
                // gives null, which the flag loop below accepts.
                PhysicsCastleFlagSaveData[] flagSaves =
                    JsonConvert.DeserializeObject<PhysicsCastleStructureSaveData>(json, StructureJsonSettings).flags;
                // Nothing in the scene has changed before this point.
                ResetDestructionRuntimeState();
                // ClearStructures only queues buildRoot for destruction, so the old bricks stay in
                // the scene until the frame ends. They are already gone from bricks, and
                // FindFlagSupportBrick uses that to skip them.
                ClearStructures();
                int activeGroup = int.MinValue;
                bool hasActiveGroup = false;
                int createdCount = 0;
                int failedIndex = -1;

                for (int i = 0; i < brickLimit; i++)
                {
                    PhysicsCastleBrickSaveData saveRecord = saves[i];

                    // Records with the same structureIndex must be consecutive to rebuild a single
                    // structure. The first record of each group also restores the raised-deck
                    // support data.
                    if (!hasActiveGroup || saveRecord.structureIndex != activeGroup)
                    {
                        if (hasActiveGroup) EndStructure();
                        BeginStructure("Loaded_" + saveRecord.structureIndex);
                        if (saveRecord.raisedDeckBridgeSupportEnabled && activeStructure != null)
                        {
                            activeStructure.ConfigureRaisedDeckBridgeSupport(
                                saveRecord.raisedDeckLeftWallLine,
                                saveRecord.raisedDeckRightWallLine,
                                saveRecord.raisedDeckWallForward,
                                saveRecord.raisedDeckCenterY);
                        }
                        activeGroup = saveRecord.structureIndex;
                        hasActiveGroup = true;
                    }

                    // Positions, rotations and scales are the saved world values, and bricks saved
                    // as dynamic come back dynamic.
                    BuilderBrick restoredBrick = saveRecord.isCurvedTowerSegment
                        ? CreateCurvedTowerSegment(saveRecord.position, saveRecord.rotation, saveRecord.scale, saveRecord.isDynamic)
                        : CreateBrick(saveRecord.position, saveRecord.rotation, saveRecord.scale, saveRecord.isDynamic);
                    // A null result stops the loop; bricks created before it stay.
                    if (restoredBrick == null)
                    {
                        failedIndex = i;
                        break;
                    }
                    createdCount++;
                }

                if (hasActiveGroup) EndStructure();
                Physics.SyncTransforms();

                // Flags come back once every brick exists, so each finds its support brick again,
                // and each in its own structure as when it was placed. The chosen colour is kept.
                FlagTeamMode selectedFlagTeamMode = flagTeamMode;
                for (int flagIndex = 0; flagSaves != null && flagIndex < flagSaves.Length; flagIndex++)
                {
                    if (flagSaves[flagIndex] == null) continue;
                    // Each saved flag is built with its own colour and in a structure of its own.
                    flagTeamMode = flagSaves[flagIndex].isBlue ? FlagTeamMode.Blue : FlagTeamMode.Red;
                    BeginStructure("Loaded_Flag");
                    BuildFlag(flagSaves[flagIndex].position, flagSaves[flagIndex].rotation);
                    EndStructure();
                }
                flagTeamMode = selectedFlagTeamMode;

                // Each loaded structure is checked once after all of its bricks
                // exist.
                for (int structureIndex = 0; structureIndex < structures.Count; structureIndex++)
                {
                    if (structures[structureIndex] != null)
                    {
                        structures[structureIndex].CheckUnsupportedBricks();
                        StartCoroutine(RefreshStructureSupport(structures[structureIndex]));
                    }
                }

                // A partial load leaves battleResetBaselineReady as it was.
                if (failedIndex >= 0)
                {
                    Logger.LogError("Structure load stopped at saved record " + failedIndex + ". Created " + createdCount + " of " + brickLimit + " requested bricks.");
                    SetStatus("Loaded " + createdCount + " of " + actualBrickCount + " bricks; see BepInEx log");
                }
                else if (brickLimit < actualBrickCount)
                {
                    SetStatus("Loaded " + createdCount + " of " + actualBrickCount + " bricks (brick limit reached)");
                }
                else
                {
                    // A successful non-empty reconstruction becomes the baseline
                    // for the next battle and can satisfy an in-progress reset
                    // restoration. Never enable this for an empty/failed load.
                    battleResetBaselineReady = true;
                    SetStatus(afterBattleReset ?
                        "Battle reset: restored " + createdCount + " saved bricks" :
                        "Loaded " + createdCount + " saved bricks");
                }

                Logger.LogInfo("Structure load result: created=" + createdCount +
                    ", saved=" + actualBrickCount + ", structures=" + structures.Count + ".");
            }
            catch (Exception exception)
            {
                // Closes any half-built structure so later placements open their own. Bricks
                // created before the failure remain.
                EndStructure();
                Logger.LogError("Could not load structures from '" + SavePath + "': " + exception);
                SetStatus("Load failed - see BepInEx log");
            }
        }

        /// <summary>
        /// Invariant culture writes decimal points as dots in any locale, and unknown JSON members
        /// are ignored. The converters below write Vector3 and Quaternion as plain objects of x, y
        /// and z, plus w for quaternions.
        /// </summary>
        private static JsonSerializerSettings CreateStructureJsonSettings()
        {
            return new JsonSerializerSettings
            {
                Culture = CultureInfo.InvariantCulture,
                MissingMemberHandling = MissingMemberHandling.Ignore,
                NullValueHandling = NullValueHandling.Include,
                FloatParseHandling = FloatParseHandling.Double,
                Converters =
                {
                    new Vector3JsonConverter(),
                    new QuaternionJsonConverter()
                }
            };
        }

        /// <summary>
        /// Validates every record again, then wraps them with dataVersion 1 and a brickCount header
        /// equal to the array length, as compact JSON. flagRecords must not be null.
        /// </summary>
        private static string SerializeStructureSave(List<PhysicsCastleBrickSaveData> records, List<PhysicsCastleFlagSaveData> flagRecords)
        {
            if (records == null) throw new ArgumentNullException("records");
            for (int recordIndex = 0; recordIndex < records.Count; recordIndex++)
            {
                if (!IsValidBrickSaveRecord(records[recordIndex]))
                {
                    throw new InvalidDataException("Cannot save invalid brick record at index " + recordIndex + ".");
                }
            }

            PhysicsCastleStructureSaveData saveData = new PhysicsCastleStructureSaveData();
            saveData.dataVersion = 1;
            saveData.brickCount = records.Count;
            saveData.bricks = records.ToArray();
            saveData.flags = flagRecords.ToArray();
            return JsonConvert.SerializeObject(saveData, Formatting.None, StructureJsonSettings);
        }

        /// <summary>
        /// Returns true only for a parsed object with a non-empty bricks array in which every
        /// record passes IsValidBrickSaveRecord. declaredCount holds the header once the object
        /// parses (0 when the field is absent) and -1 otherwise. records is null on every failure
        /// except an empty array, where it is an empty list.
        /// </summary>
        private static bool TryDeserializeStructureSave(string json, out List<PhysicsCastleBrickSaveData> records, out int declaredCount)
        {
            records = null;
            declaredCount = -1;
            if (string.IsNullOrEmpty(json)) return false;

            try
            {
                PhysicsCastleStructureSaveData saveData = JsonConvert.DeserializeObject<PhysicsCastleStructureSaveData>(json, StructureJsonSettings);
                if (saveData == null || saveData.bricks == null) return false;

                declaredCount = saveData.brickCount;
                records = new List<PhysicsCastleBrickSaveData>(saveData.bricks);
                if (records.Count == 0) return false;
                for (int recordIndex = 0; recordIndex < records.Count; recordIndex++)
                {
                    if (!IsValidBrickSaveRecord(records[recordIndex]))
                    {
                        records = null;
                        return false;
                    }
                }
                return true;
            }
            catch (JsonException)
            {
                records = null;
                return false;
            }
            catch (Exception)
            {
                records = null;
                return false;
            }
        }

        /// <summary>
        /// Rejects null, NaN or infinite components, and a scale of 0.0001 or less on any axis,
        /// negatives included. Rotations are not checked for unit length.
        /// </summary>
        private static bool IsValidBrickSaveRecord(PhysicsCastleBrickSaveData record)
        {
            if (record == null) return false;
            return IsFinite(record.position.x) && IsFinite(record.position.y) && IsFinite(record.position.z) &&
                IsFinite(record.rotation.x) && IsFinite(record.rotation.y) &&
                IsFinite(record.rotation.z) && IsFinite(record.rotation.w) &&
                IsFinite(record.scale.x) && IsFinite(record.scale.y) && IsFinite(record.scale.z) &&
                record.scale.x > 0.0001f && record.scale.y > 0.0001f && record.scale.z > 0.0001f;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Writes a Vector3 as an object with keys x, y and z. Reading loads the whole object and
        /// requires all three keys; a missing one throws JsonSerializationException, which
        /// TryDeserializeStructureSave turns into false.
        /// </summary>
        private sealed class Vector3JsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(Vector3); }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                Vector3 vector = (Vector3)value;
                writer.WriteStartObject();
                writer.WritePropertyName("x"); writer.WriteValue(vector.x);
                writer.WritePropertyName("y"); writer.WriteValue(vector.y);
                writer.WritePropertyName("z"); writer.WriteValue(vector.z);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Keep vector schema errors isolated from unrelated JSON values.
                JObject obj = JObject.Load(reader);
                if (obj["x"] == null || obj["y"] == null || obj["z"] == null)
                {
                    throw new JsonSerializationException("A saved Vector3 is missing x, y, or z.");
                }
                // Value<float> converts each stored number; a value that is not numeric throws and
                // fails the whole parse.
                return new Vector3(obj.Value<float>("x"), obj.Value<float>("y"), obj.Value<float>("z"));
            }
        }

        /// <summary>
        /// Same shape as the Vector3 converter with a fourth key, w, which reading also requires.
        /// </summary>
        private sealed class QuaternionJsonConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType) { return objectType == typeof(Quaternion); }
            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                Quaternion quaternion = (Quaternion)value;
                writer.WriteStartObject();
                writer.WritePropertyName("x"); writer.WriteValue(quaternion.x);
                writer.WritePropertyName("y"); writer.WriteValue(quaternion.y);
                writer.WritePropertyName("z"); writer.WriteValue(quaternion.z);
                writer.WritePropertyName("w"); writer.WriteValue(quaternion.w);
                writer.WriteEndObject();
            }
            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                // Keep quaternion schema errors isolated from unrelated JSON values.
                JObject obj = JObject.Load(reader);
                if (obj["x"] == null || obj["y"] == null || obj["z"] == null || obj["w"] == null)
                {
                    throw new JsonSerializationException("A saved Quaternion is missing x, y, z, or w.");
                }
                return new Quaternion(obj.Value<float>("x"), obj.Value<float>("y"), obj.Value<float>("z"), obj.Value<float>("w"));
            }
        }

        /// <summary>
        /// Destroys every tracked fragment still alive and empties the list.
        /// </summary>
        private void ClearTrackedDebrisFragments()
        {
            for (int i = debrisFragments.Count - 1; i >= 0; i--)
            {
                GameObject fragment = debrisFragments[i];
                if (fragment != null) UnityEngine.Object.Destroy(fragment);
            }
            debrisFragments.Clear();
        }

        /// <summary>
        /// Forgets fragments, detonation tokens, the explosion scratch sets and the projectile
        /// duplicate filter, so the first hit after a load is never filtered as a repeat of one
        /// from before it.
        /// </summary>
        private void ResetDestructionRuntimeState()
        {
            ClearTrackedDebrisFragments();
            recentExplosiveDetonations.Clear();
            explosionBrickSet.Clear();
            explosionBrickCandidates.Clear();
            explosionAffectedStructures.Clear();
            lastProjectileImpactTime = -100f;
            lastProjectileImpactPoint = new Vector3(999999f, 999999f, 999999f);
        }

        /// <summary>
        /// Internal so other brick and structure code can drop a brick from the global list.
        /// Removes only the first occurrence, and a brick not in the list is ignored.
        /// </summary>
        internal void UnregisterBrick(BuilderBrick brick)
        {
            bricks.Remove(brick);
        }

        /// <summary>
        /// Shows the message in the builder window for 4 s of real time and always writes it to the
        /// log.
        /// </summary>
        private void SetStatus(string message)
        {
            statusText = message;
            statusUntil = Time.unscaledTime + 4f;
            Logger.LogInfo(message);
        }

        /// <summary>
        /// Draws nothing while builder mode is off.
        /// </summary>
        private void OnGUI()
        {
            if (!builderEnabled) return;
            // 78304 is a fixed window id. GUI.Window returns the possibly dragged rectangle, which
            // is stored back for the next frame and for IsPointerOverBuilderWindow.
            windowRect = GUI.Window(78304, windowRect, DrawBuilderWindow, PluginName);
        }

        /// <summary>
        /// Fixed layout for the 470 x 444 window. Its buttons call the same SelectTool and
        /// SetFlagTeamMode as the F keys, and brackets mark the active flag colour.
        /// </summary>
        private void DrawBuilderWindow(int windowId)
        {
            GUI.Label(new Rect(12f, 28f, 440f, 20f), "Tool: " + selectedTool + "   |   Bricks: " + bricks.Count + "/" + maxBricksConfig.Value);
            GUI.Label(new Rect(12f, 49f, 440f, 20f), "Rotation: " + rotationY.ToString("0") + " degrees");

            const float buttonWidth = 84f;
            const float firstButtonY = 76f;
            if (GUI.Button(new Rect(12f, firstButtonY, buttonWidth, 28f), "Brick (F1)")) SelectTool(BuildTool.Brick);
            if (GUI.Button(new Rect(102f, firstButtonY, buttonWidth, 28f), "Wall (F2)")) SelectTool(BuildTool.Wall);
            if (GUI.Button(new Rect(192f, firstButtonY, buttonWidth, 28f), "Tower (F3)")) SelectTool(BuildTool.Tower);
            if (GUI.Button(new Rect(282f, firstButtonY, buttonWidth, 28f), "Platform (F4)")) SelectTool(BuildTool.Platform);
            if (GUI.Button(new Rect(372f, firstButtonY, buttonWidth, 28f), "Stairs (F5)")) SelectTool(BuildTool.Stairs);
            if (GUI.Button(new Rect(12f, 110f, 150f, 28f), "Archer Stand (F6)")) SelectTool(BuildTool.RaisedDeck);
            if (GUI.Button(new Rect(174f, 110f, 110f, 28f), "Flag (F7)")) SelectTool(BuildTool.Flag);
            GUI.Label(new Rect(294f, 108f, 56f, 28f), "Flag:");
            if (GUI.Button(new Rect(350f, 110f, 48f, 28f), flagTeamMode == FlagTeamMode.Red ? "[Red]" : "Red")) SetFlagTeamMode(FlagTeamMode.Red);
            if (GUI.Button(new Rect(404f, 110f, 52f, 28f), flagTeamMode == FlagTeamMode.Blue ? "[Blue]" : "Blue")) SetFlagTeamMode(FlagTeamMode.Blue);

            GUI.Label(new Rect(12f, 146f, 440f, 20f), "Tower: flat top platform + crenellated battlements");
            GUI.Label(new Rect(12f, 168f, 440f, 20f), "Archer Stand: platform spanning two raised support walls");
            GUI.Label(new Rect(12f, 190f, 440f, 20f), "Flags: blank animated red/blue cloth; upper pole section breaks away");

            GUI.Label(new Rect(12f, 222f, 440f, 20f), "Middle-click: build  |  Left-click: normal TABS unit placement");
            GUI.Label(new Rect(12f, 244f, 440f, 20f), "Q/E: rotate 15 degrees  |  R: reset rotation");
            GUI.Label(new Rect(12f, 266f, 440f, 20f), "G: release  |  X: remove brick  |  Backspace: remove targeted structure");
            GUI.Label(new Rect(12f, 288f, 440f, 20f), "Delete: clear all  |  Ctrl+S: save  |  Ctrl+L: load  |  F8: close");
            GUI.Label(new Rect(12f, 310f, 440f, 20f), "F9: cycle collision layer (now " + LayerMask.LayerToName(placementLayer) + ")");
            GUI.Label(new Rect(12f, 332f, 440f, 20f), "F10: placement diagnostics  |  F11: switch manual flag color Red/Blue");
            GUI.Label(new Rect(12f, 354f, 440f, 20f), "Released bricks fracture on hard static-surface impacts");
            // The status line disappears once statusUntil has passed.
            if (Time.unscaledTime <= statusUntil) GUI.Label(new Rect(12f, 386f, 440f, 30f), statusText);

            // Only the top 22 pixels act as the drag handle, so clicks on the buttons do not move
            // the window.
            GUI.DragWindow(new Rect(0f, 0f, UiWidth, 22f));
        }

        /// <summary>
        /// Undoes what the plugin changed: the Harmony patches, pending coroutines, the static
        /// instance and the re-enabled layer-collision pairs. Also destroys the created objects,
        /// materials and mesh.
        /// </summary>
        private void OnDestroy()
        {
            RemoveBattleResetHooks();
            if (battleLifecycleCoroutine != null)
            {
                StopCoroutine(battleLifecycleCoroutine);
                battleLifecycleCoroutine = null;
            }
            if (instance == this)
            {
                instance = null;
            }
            // Every stored value is true, so each pair this plugin enabled is set to ignore
            // collisions again.
            foreach (KeyValuePair<int, bool> entry in originalLayerCollisionStates)
            {
                int firstLayer = entry.Key / 32;
                int secondLayer = entry.Key % 32;
                // A failure for one pair is swallowed so the remaining pairs and the cleanup below
                // still run.
                try { Physics.IgnoreLayerCollision(firstLayer, secondLayer, entry.Value); } catch { }
            }
            originalLayerCollisionStates.Clear();
            if (automaticSupportScanCoroutine != null) StopCoroutine(automaticSupportScanCoroutine);
            automaticSupportScanCoroutine = null;
            automaticSupportScanGeneration++;
            automaticSupportScanRunning = false;
            automaticSupportStructureSnapshot.Clear();

            // Destroying buildRoot also removes every structure, brick and flag under it.
            if (buildRoot != null) UnityEngine.Object.Destroy(buildRoot);
            for (int i = 0; i < debrisFragments.Count; i++)
            {
                if (debrisFragments[i] != null) UnityEngine.Object.Destroy(debrisFragments[i]);
            }
            debrisFragments.Clear();
            if (stoneMaterial != null) UnityEngine.Object.Destroy(stoneMaterial);
            if (curvedTowerSegmentMesh != null) UnityEngine.Object.Destroy(curvedTowerSegmentMesh);
            curvedTowerSegmentMesh = null;
            if (brickPhysicsMaterial != null) UnityEngine.Object.Destroy(brickPhysicsMaterial);
            for (int i = 0; i < flagMaterials.Count; i++)
            {
                if (flagMaterials[i] != null) UnityEngine.Object.Destroy(flagMaterials[i]);
            }
            flagMaterials.Clear();
        }
    }
}
