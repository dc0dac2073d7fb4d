/*
 * Adds terrain editing to the game as a BepInEx plugin. Holding a key with a pickaxe flattens the
 * ground under the player. Two extra Hoe pieces either build a ramp from the player's feet to the
 * placement ghost or reset terrain under the camera's aim. Hoe and Cultivator operations also get
 * an adjustable radius. Update drives each frame: it registers the extra pieces, refreshes the
 * line-renderer previews, reads the radius keys and throttles flattening, while Harmony prefixes
 * on Player.TryPlacePiece and Player.SetControls reach the same state through the static
 * _instance. Flatten, ramp and revert all write into private TerrainComp height and paint arrays
 * found by reflection, then save the compiler and poke its heightmap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Flattenheim
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class FlattenheimPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf in OnDestroy removes every patch the three
        /// Patch methods added under it.
        /// </summary>
        public const string PluginGuid = "Flattenheim.Valheim";
        public const string PluginName = "Flattenheim";
        public const string PluginVersion = "1.0.0";
        /// <summary>
        /// Spacing of the world grid the flatten centre snaps to in x and z; with 1 m, a player
        /// standing at x = 12.7 flattens around x = 13.
        /// </summary>
        private const float GridSize = 1f;

        /// <summary>
        /// Square measures distance as the larger of |dx| and |dz|, Circle as the Euclidean
        /// distance, both in ApplyFlatten and in UpdatePreview.
        /// </summary>
        private enum FlattenShape
        {
            Square,
            Circle
        }

        /// <summary>
        /// Dirt overwrites the colour of every touched paint cell while keeping that cell's alpha;
        /// KeepExisting leaves both paint arrays untouched and changes heights only.
        /// </summary>
        private enum GroundTextureMode
        {
            Dirt,
            KeepExisting
        }

        /// <summary>
        /// Minimum horizontal move of the snapped centre that allows a repeat flatten while the key
        /// stays held. Snapped centres sit on a 1 m grid, so moving to another cell (at least 1 m)
        /// always passes and staying in the same cell (0 m) never does.
        /// </summary>
        private const float ApplyMoveThreshold = 0.5f;
        /// <summary>
        /// Minimum unscaled seconds between repeat flattens triggered by movement alone; a change
        /// of size, smoothness, shape or texture skips this wait.
        /// </summary>
        private const float ApplyInterval = 0.15f;
        /// <summary>
        /// Bound applied to each vertex's accumulated level delta after every flatten and ramp
        /// edit, keeping the stored value within −8 to +8.
        /// </summary>
        private const float MaxTerrainOffset = 8f;
        /// <summary>
        /// Names of the created piece roots; IsRampPiece and IsRevertPiece also match objects with
        /// these names plus the "(Clone)" suffix Unity gives instantiated copies.
        /// </summary>
        private const string RampPrefabName = "Flattenheim_Ramp";
        private const string RevertPrefabName = "Flattenheim_RevertOriginalTerrain";

        /// <summary>
        /// Config entries bound in Awake. Every reader checks for null and falls back to the bind
        /// default, so code running before Awake finishes still gets usable values.
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<float> _size;
        private ConfigEntry<float> _hardnessSmoothness;
        private ConfigEntry<FlattenShape> _shape;
        private ConfigEntry<GroundTextureMode> _groundTexture;
        private ConfigEntry<bool> _gridMovement;
        private ConfigEntry<bool> _toolRadiusEnabled;
        private ConfigEntry<float> _hoeRadius;
        private ConfigEntry<float> _cultivatorRadius;
        private ConfigEntry<KeyboardShortcut> _radiusIncreaseKey;
        private ConfigEntry<KeyboardShortcut> _radiusDecreaseKey;
        /// <summary>
        /// Which terrain tool is equipped, decided by name matching in GetTerrainToolKind; None
        /// turns off both the radius keys and the radius scaling at placement.
        /// </summary>
        private enum TerrainToolKind
        {
            None,
            Hoe,
            Cultivator
        }

        /// <summary>
        /// Radius state shared between HandleTerrainToolRadius, which refreshes it every frame in
        /// place mode, and the static TryPlacePiece prefix, which reads _radiusToolActive,
        /// _radiusToolKind and _radiusTarget. ResetRadiusToolState puts all of it back to these
        /// defaults.
        /// </summary>
        private static bool _radiusToolActive = false;
        /// <summary>
        /// Largest enabled radius of the selected TerrainOp, recorded when the tool state was last
        /// initialised.
        /// </summary>
        private static float _radiusOriginal = 0f;
        /// <summary>
        /// Configured radius for the current tool, 2 to 20 m, which the placement prefix scales
        /// radii toward.
        /// </summary>
        private static float _radiusTarget = 0f;
        private static float _radiusDelta = 0f;
        private static Vector3 _radiusGhostScale = Vector3.one;
        /// <summary>
        /// Instance id of the selected piece; a different id makes HandleTerrainToolRadius
        /// reinitialise the state.
        /// </summary>
        private static int _radiusSelectedPieceId = 0;
        private static TerrainToolKind _radiusToolKind = TerrainToolKind.None;

        /// <summary>
        /// Captures the four TerrainOp radii at construction so Restore can put them back after one
        /// placement. The op is held by reference, so Restore writes into the same settings object
        /// that was scaled.
        /// </summary>
        private sealed class TerrainOpRadiusSnapshot
        {
            private readonly TerrainOp _terrainOp;
            private readonly float _levelRadius;
            private readonly float _raiseRadius;
            private readonly float _smoothRadius;
            private readonly float _paintRadius;

            internal TerrainOpRadiusSnapshot(TerrainOp terrainOp)
            {
                _terrainOp = terrainOp;
                _levelRadius = terrainOp.m_settings.m_levelRadius;
                _raiseRadius = terrainOp.m_settings.m_raiseRadius;
                _smoothRadius = terrainOp.m_settings.m_smoothRadius;
                _paintRadius = terrainOp.m_settings.m_paintRadius;
            }

            internal void Restore()
            {
                // Unity's overloaded null check also treats a destroyed op as null, so an op
                // destroyed during placement is skipped rather than written to.
                if (_terrainOp == null || _terrainOp.m_settings == null)
                {
                    return;
                }
                _terrainOp.m_settings.m_levelRadius = _levelRadius;
                _terrainOp.m_settings.m_raiseRadius = _raiseRadius;
                _terrainOp.m_settings.m_smoothRadius = _smoothRadius;
                _terrainOp.m_settings.m_paintRadius = _paintRadius;
            }
        }

        /// <summary>
        /// Same role as TerrainOpRadiusSnapshot for a TerrainModifier, which only has level and
        /// smooth radii.
        /// </summary>
        private sealed class TerrainModifierRadiusSnapshot
        {
            private readonly TerrainModifier _modifier;
            private readonly float _levelRadius;
            private readonly float _smoothRadius;

            internal TerrainModifierRadiusSnapshot(TerrainModifier modifier)
            {
                _modifier = modifier;
                _levelRadius = modifier.m_levelRadius;
                _smoothRadius = modifier.m_smoothRadius;
            }

            internal void Restore()
            {
                if (_modifier == null)
                {
                    return;
                }
                _modifier.m_levelRadius = _levelRadius;
                _modifier.m_smoothRadius = _smoothRadius;
            }
        }

        /// <summary>
        /// Snapshots taken for one TryPlacePiece call. SeenObjects holds the instance ids already
        /// handled, so a component reachable from both the placed piece and the selected piece is
        /// snapshotted and scaled only once.
        /// </summary>
        private sealed class PlacementRadiusScope
        {
            internal readonly List<TerrainOpRadiusSnapshot> TerrainOps = new List<TerrainOpRadiusSnapshot>();
            internal readonly List<TerrainModifierRadiusSnapshot> TerrainModifiers = new List<TerrainModifierRadiusSnapshot>();
            internal readonly HashSet<int> SeenObjects = new HashSet<int>();

            internal int TerrainOpCount
            {
                get { return TerrainOps.Count; }
            }

            internal int TerrainModifierCount
            {
                get { return TerrainModifiers.Count; }
            }

            /// <summary>
            /// Restores every op snapshot, then every modifier snapshot, and empties all three
            /// collections, so a second call on the same scope restores nothing.
            /// </summary>
            internal void Restore()
            {
                for (int i = 0; i < TerrainOps.Count; i++)
                {
                    TerrainOps[i].Restore();
                }
                for (int j = 0; j < TerrainModifiers.Count; j++)
                {
                    TerrainModifiers[j].Restore();
                }
                TerrainOps.Clear();
                TerrainModifiers.Clear();
                SeenObjects.Clear();
            }
        }

        /// <summary>
        /// True when the flatten key was held on the previous Update; false makes the next held
        /// frame apply at once.
        /// </summary>
        private bool _wasHolding;
        /// <summary>
        /// Shape and texture of the last successful flatten; if either differs from the current
        /// setting, Update applies again without waiting for movement or the interval.
        /// </summary>
        private FlattenShape _lastAppliedShape;
        private GroundTextureMode _lastAppliedTexture;
        /// <summary>
        /// Set in Awake and cleared in OnDestroy. Static Harmony patches and the static
        /// IsRampPiece/IsRevertPiece reach instance state through it and return early while it is
        /// null.
        /// </summary>
        private static FlattenheimPlugin _instance;
        private Harmony _harmony;
        /// <summary>
        /// Private Player field holding the placement ghost, found in PatchTerrainToolRadius; the
        /// ramp and tool-radius previews read the ghost's position through it.
        /// </summary>
        private static FieldInfo _placementGhostField;
        /// <summary>
        /// Humanoid.GetRightItem, tried first by GetEquippedTerrainToolItem.
        /// </summary>
        private static MethodInfo _getRightItemMethod;
        /// <summary>
        /// Scope whose radii are enlarged during the current TryPlacePiece call. The prefix sets
        /// it; the finalizer, or the next prefix call, restores and clears it.
        /// </summary>
        private static PlacementRadiusScope _activePlacementRadiusScope;
        private GameObject _rampPiecePrefab;
        /// <summary>
        /// Hoe piece table that received the ramp, remembered so RemoveRampPiece can take the
        /// prefab out again.
        /// </summary>
        private PieceTable _rampHoeTable;
        private Texture2D _rampIconTexture;
        private Sprite _rampIconSprite;
        private Material _rampGhostMaterial;
        /// <summary>
        /// Player.UpdateAvailablePiecesList, invoked after a piece is inserted into the Hoe table
        /// so the player's available-piece list is rebuilt.
        /// </summary>
        private static MethodInfo _updateAvailablePiecesMethod;
        private GameObject _rampTrajectoryRoot;
        private LineRenderer _rampTrajectoryOutline;
        private LineRenderer _rampTrajectoryCenter;
        private Material _rampTrajectoryMaterial;
        /// <summary>
        /// Set only when UpdateRampTrajectoryPreview drew a usable trajectory; the start and end
        /// below are meaningful only while this is true.
        /// </summary>
        private bool _rampTrajectoryValid;
        private Vector3 _rampTrajectoryStart;
        private Vector3 _rampTrajectoryEnd;
        private ConfigEntry<float> _rampThickness;
        private GameObject _toolRadiusPreviewRoot;
        private LineRenderer _toolRadiusPreviewLine;
        private Material _toolRadiusPreviewMaterial;
        private GameObject _revertPiecePrefab;
        private PieceTable _revertHoeTable;
        private Texture2D _revertIconTexture;
        private Sprite _revertIconSprite;
        private GameObject _revertPreviewRoot;
        private LineRenderer _revertPreviewLine;
        private Material _revertPreviewMaterial;
        /// <summary>
        /// Same role for the revert tool: the centre below is the terrain aim point from the last
        /// successful revert preview.
        /// </summary>
        private bool _revertPreviewValid;
        private Vector3 _revertPreviewCenter;
        private ConfigEntry<float> _revertRadius;
        private ConfigEntry<KeyboardShortcut> _flattenHold;

        private GameObject _previewRoot;
        private LineRenderer _previewLine;
        private Material _previewMaterial;
        /// <summary>
        /// Far-away starting value, so the first distance check always counts as moved.
        /// </summary>
        private Vector3 _lastApplyPosition = new Vector3(999999f, 999999f, 999999f);
        /// <summary>
        /// Starting value far enough in the past that the first interval check passes.
        /// </summary>
        private float _lastApplyTime = -10f;
        /// <summary>
        /// Negative starting values that differ from any clamped setting, so the first comparison
        /// reports a change. They stay negative until a flatten succeeds, which makes failed
        /// attempts retry on every held frame.
        /// </summary>
        private float _lastAppliedSize = -1f;
        private float _lastAppliedSmoothness = -1f;

        /// <summary>
        /// Reflection handles for private TerrainComp members, filled by CacheTerrainMembers. A
        /// missing handle makes GetField return null, and the edit loops then skip that compiler.
        /// </summary>
        private static FieldInfo _fieldHmap;
        private static FieldInfo _fieldSize;
        private static FieldInfo _fieldLevelDelta;
        private static FieldInfo _fieldSmoothDelta;
        private static FieldInfo _fieldModifiedHeight;
        private static FieldInfo _fieldPaintMask;
        private static FieldInfo _fieldModifiedPaint;
        private static FieldInfo _fieldNview;
        private static MethodInfo _saveMethod;

        /// <summary>
        /// Limits LogBackendError to one warning for the life of the plugin instance.
        /// </summary>
        private bool _loggedBackendError;

        /// <summary>
        /// Binds every config entry, then caches the reflection members, builds the flatten outline
        /// and installs the Harmony patches. PatchMovementControls creates _harmony, and the two
        /// patch methods after it reuse that instance.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            _enabled = Config.Bind("General", "Enabled", true, "Enable or disable Flattenheim.");
            // AcceptableValueRange makes BepInEx clamp the stored value; Update and the tool code
            // clamp again with the same bounds when they read it.
            _size = Config.Bind(
                "Flattening",
                "Size (m)",
                10f,
                new ConfigDescription("Total width/depth or diameter of the flattened area in meters.", new AcceptableValueRange<float>(1f, 20f)));
            // Sets the edge blend: the band width is half-size × 0.5 × value / 100. At 100 the
            // blend covers the outer half of the area; at 0 the edge is hard.
            _hardnessSmoothness = Config.Bind(
                "Flattening",
                "Hardness / Smoothness",
                35f,
                new ConfigDescription("0 = hardest/sharpest edge, 100 = widest/smoothest edge blend.", new AcceptableValueRange<float>(0f, 100f)));
            _shape = Config.Bind("Flattening", "Shape", FlattenShape.Square, "Shape of the flattened area.");
            _groundTexture = Config.Bind(
                "Flattening",
                "Ground Texture",
                GroundTextureMode.Dirt,
                "Dirt paints the flattened area with Valheim dirt. KeepExisting changes terrain height only and preserves the current ground texture.");
            _gridMovement = Config.Bind(
                "Movement",
                "8 Direction Grid Movement",
                true,
                "While Flatten Hold is pressed with a pickaxe equipped, movement is locked to world-grid N/NE/E/SE/S/SW/W/NW directions regardless of camera angle.");
            _toolRadiusEnabled = Config.Bind(
                "Hoe & Cultivator Radius",
                "Enabled",
                true,
                "Enable adjustable radius for vanilla Hoe and Cultivator terrain operations.");
            // Stored per tool and changed in 1 m steps by HandleTerrainToolRadius; the same 2 to
            // 20 m bounds are enforced again in SetConfiguredToolRadius and
            // GetConfiguredToolRadius.
            _hoeRadius = Config.Bind(
                "Hoe & Cultivator Radius",
                "Hoe Radius (m)",
                2f,
                new ConfigDescription("Current Hoe terrain-operation radius in meters.", new AcceptableValueRange<float>(2f, 20f)));
            _cultivatorRadius = Config.Bind(
                "Hoe & Cultivator Radius",
                "Cultivator Radius (m)",
                2f,
                new ConfigDescription("Current Cultivator terrain-operation radius in meters.", new AcceptableValueRange<float>(2f, 20f)));
            _radiusIncreaseKey = Config.Bind(
                "Hoe & Cultivator Radius",
                "Increase Radius",
                new KeyboardShortcut(KeyCode.PageUp),
                "Increase the radius of the currently equipped Hoe or Cultivator by 1 meter. Fully remappable.");
            _radiusDecreaseKey = Config.Bind(
                "Hoe & Cultivator Radius",
                "Decrease Radius",
                new KeyboardShortcut(KeyCode.PageDown),
                "Decrease the radius of the currently equipped Hoe or Cultivator by 1 meter. Fully remappable.");
            // Full width of the ramp; the ramp code uses half of it on each side of the centre
            // line.
            _rampThickness = Config.Bind(
                "Ramp",
                "Thickness (m)",
                4f,
                new ConfigDescription("Total width of the Ramp in meters.", new AcceptableValueRange<float>(1f, 20f)));
            _revertRadius = Config.Bind(
                "Revert Original Terrain",
                "Radius (m)",
                5f,
                new ConfigDescription("Radius of the Revert Original Terrain Hoe tool.", new AcceptableValueRange<float>(1f, 20f)));
            // Read through ShortcutIsHeld both in Update and in the SetControls prefix, so
            // flattening and grid-locked movement turn on and off together.
            _flattenHold = Config.Bind(
                "Hotkeys",
                "Flatten Hold",
                new KeyboardShortcut(KeyCode.Mouse1),
                "Hold this while a pickaxe is equipped to flatten terrain under your character. Default: Right Mouse Button.");

            // Cached here for the first edit; each edit method calls this again, and it returns
            // early once the key members are found.
            CacheTerrainMembers();
            _updateAvailablePiecesMethod = AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
            CreatePreviewObjects();
            PatchMovementControls();
            PatchTerrainToolRadius();
            PatchRampPlacement();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// Removes all patches made under the plugin id, ignoring any failure. It then takes the
        /// ramp and revert pieces out of the Hoe table and destroys every object, material, texture
        /// and sprite the plugin created.
        /// </summary>
        private void OnDestroy()
        {
            try
            {
                if (_harmony != null)
                {
                    _harmony.UnpatchSelf();
                }
            }
            catch
            {
            }
            RemoveRampPiece();
            RemoveRevertPiece();
            DestroyRampTrajectoryPreview();
            DestroyTerrainToolRadiusPreview();
            DestroyRevertPreview();
            // Cleared before the last preview is destroyed; a static patch that still fires sees
            // null and returns without touching plugin state.
            _instance = null;
            DestroyPreviewObjects();
        }

        /// <summary>
        /// Per-frame driver. It hides everything when disabled or without a live local player.
        /// Otherwise it keeps the extra Hoe pieces registered, refreshes the three previews and the
        /// radius state, and, only with a pickaxe equipped, shows the flatten outline and applies
        /// flattening under the throttle rules below.
        /// </summary>
        private void Update()
        {
            // Disabled: hide all previews and reset the hold state and both validity flags before
            // leaving.
            if (_enabled == null || !_enabled.Value)
            {
                _wasHolding = false;
                SetPreviewVisible(false);
                SetRampTrajectoryVisible(false);
                SetTerrainToolRadiusPreviewVisible(false);
                SetRevertPreviewVisible(false);
                _rampTrajectoryValid = false;
                _revertPreviewValid = false;
                return;
            }

            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // Runs every frame a local player exists, even while dead. It only inserts pieces
                // that are missing from the Hoe table, so repeated calls leave the table as it is.
                EnsureRampPieceRegistered(player);
            }
            if (player == null || player.IsDead() || ZoneSystem.instance == null)
            {
                _wasHolding = false;
                SetPreviewVisible(false);
                SetRampTrajectoryVisible(false);
                SetTerrainToolRadiusPreviewVisible(false);
                SetRevertPreviewVisible(false);
                _rampTrajectoryValid = false;
                _revertPreviewValid = false;
                return;
            }

            // Previews and radius handling run before the pickaxe check because they depend on the
            // selected build piece, not on holding a pickaxe.
            UpdateRampTrajectoryPreview(player);
            UpdateTerrainToolRadiusPreview(player);
            UpdateRevertPreview(player);
            ItemDrop.ItemData currentItem = player.GetCurrentWeapon();
            HandleTerrainToolRadius(player);
            // Without a pickaxe only the flatten outline is hidden; the previews updated above
            // keep whatever state they just set.
            if (!IsPickaxe(currentItem))
            {
                _wasHolding = false;
                SetPreviewVisible(false);
                return;
            }

            // Clamped again to the config ranges, with the bind defaults as fallbacks.
            float size = Mathf.Clamp(_size != null ? _size.Value : 10f, 1f, 20f);
            float smoothness = Mathf.Clamp(_hardnessSmoothness != null ? _hardnessSmoothness.Value : 35f, 0f, 100f);
            FlattenShape shape = _shape != null ? _shape.Value : FlattenShape.Square;
            GroundTextureMode texture = _groundTexture != null ? _groundTexture.Value : GroundTextureMode.Dirt;
            Vector3 playerPosition = player.transform.position;
            // Snapped in x and z only; y stays at the player's height. Mathf.Round rounds halves
            // to the even integer, so x = 12.5 snaps to 12 and x = 13.5 to 14.
            Vector3 snappedCenter = GetSnappedCenter(playerPosition);

            // The outline follows the snapped centre whenever a pickaxe is equipped, whether or
            // not the key is held.
            UpdatePreview(snappedCenter, size, shape);

            bool holdingFlatten = ShortcutIsHeld(_flattenHold != null ? _flattenHold.Value : new KeyboardShortcut(KeyCode.Mouse1));
            if (!holdingFlatten)
            {
                _wasHolding = false;
                return;
            }

            // A flatten runs on the first held frame, or at once when size, smoothness, shape or
            // texture differ from the last successful apply. Otherwise it needs both a move of at
            // least ApplyMoveThreshold and ApplyInterval seconds since the last apply. Example:
            // walking from x = 12.4 to 12.8 moves the snapped centre from 12 to 13, a 1 m step, so
            // it reapplies once 0.15 s have passed.
            bool firstHold = !_wasHolding;
            bool movedEnough = HorizontalDistance(snappedCenter, _lastApplyPosition) >= ApplyMoveThreshold;
            bool sizeChanged = Mathf.Abs(size - _lastAppliedSize) > 0.01f;
            bool smoothnessChanged = Mathf.Abs(smoothness - _lastAppliedSmoothness) > 0.01f;
            bool shapeChanged = shape != _lastAppliedShape;
            bool textureChanged = texture != _lastAppliedTexture;
            bool intervalReached = Time.unscaledTime - _lastApplyTime >= ApplyInterval;

            // Marked as held before the apply, so a failed apply does not count as a first hold
            // again; the negative last-applied values above still force retries.
            _wasHolding = true;

            if (!firstHold && !sizeChanged && !smoothnessChanged && !shapeChanged && !textureChanged)
            {
                if (!movedEnough || !intervalReached)
                {
                    return;
                }
            }

            // Target height is the ground under the unsnapped player position, not under the grid
            // point, so the flattened area is levelled to where the player actually stands.
            float targetWorldHeight = ZoneSystem.instance.GetGroundHeight(playerPosition);
            bool applied = ApplyFlatten(snappedCenter, targetWorldHeight, size, smoothness, shape, texture);
            // The last-applied bookkeeping advances only when at least one vertex was written.
            if (applied)
            {
                _lastApplyPosition = snappedCenter;
                _lastAppliedSize = size;
                _lastAppliedSmoothness = smoothness;
                _lastAppliedShape = shape;
                _lastAppliedTexture = texture;
                _lastApplyTime = Time.unscaledTime;
            }
        }

        /// <summary>
        /// Pulls every heightmap vertex inside the shape toward targetWorldHeight by editing each
        /// TerrainComp's level delta directly, with a smoothstep blend at the edge, and paints dirt
        /// when asked. Returns true when any vertex was written, false when no compiler was found
        /// or an exception was logged.
        /// </summary>
        private bool ApplyFlatten(Vector3 center, float targetWorldHeight, float size, float smoothnessPercent, FlattenShape shape, GroundTextureMode groundTexture)
        {
            try
            {
                CacheTerrainMembers();

                // Example: size 10 gives halfSize 5. Smoothness 35 gives 0.35 and a blend band of
                // 5 × 0.5 × 0.35 = 0.875 m, so influence is full up to 4.125 m from the centre and
                // falls to zero at 5 m.
                float halfSize = Mathf.Clamp(size * 0.5f, 0.5f, 10f);
                float smoothness = Mathf.Clamp01(smoothnessPercent / 100f);
                float edgeBlendRadius = halfSize * 0.5f * smoothness;
                // The search radius is padded by 4 m here and by another 4 m inside
                // CollectTerrainCompilers, so halfSize 5 samples out to 13 m from the centre.
                HashSet<TerrainComp> compilers = CollectTerrainCompilers(center, halfSize + 4f);
                // An empty set is logged once and reported as failure, so Update keeps its old
                // bookkeeping and tries again on the next held frame.
                if (compilers.Count == 0)
                {
                    LogBackendError("No TerrainComp could be found or created for the selected area.");
                    return false;
                }

                bool changedAny = false;

                foreach (TerrainComp compiler in compilers)
                {
                    if (compiler == null)
                    {
                        continue;
                    }

                    // Network ownership of each compiler is claimed before its arrays are edited
                    // and saved.
                    ClaimOwnership(compiler);

                    // FieldInfo.GetValue returns the array references themselves, so the writes
                    // below go straight into the compiler's own arrays.
                    Heightmap hmap = GetField<Heightmap>(_fieldHmap, compiler);
                    float[] levelDelta = GetField<float[]>(_fieldLevelDelta, compiler);
                    float[] smoothDelta = GetField<float[]>(_fieldSmoothDelta, compiler);
                    bool[] modifiedHeight = GetField<bool[]>(_fieldModifiedHeight, compiler);
                    Color[] paintMask = GetField<Color[]>(_fieldPaintMask, compiler);
                    bool[] modifiedPaint = GetField<bool[]>(_fieldModifiedPaint, compiler);

                    // The paint arrays are optional: a compiler without them still gets its height
                    // edits.
                    if (hmap == null || levelDelta == null || smoothDelta == null || modifiedHeight == null)
                    {
                        continue;
                    }

                    // The heightmap has (width + 1)² vertices stored row by row and centred on its
                    // transform. Example with width 4, scale 1 and origin x = 100: half is 2, and
                    // vertex columns 0 to 4 map to world x 98 to 102.
                    int width = hmap.m_width;
                    float scale = hmap.m_scale;
                    Vector3 origin = hmap.transform.position;
                    int half = width / 2;
                    bool compilerChanged = false;

                    for (int z = 0; z <= width; z++)
                    {
                        for (int x = 0; x <= width; x++)
                        {
                            float worldX = origin.x + (x - half) * scale;
                            float worldZ = origin.z + (z - half) * scale;
                            float dx = worldX - center.x;
                            float dz = worldZ - center.z;
                            float distance;
                            // Square uses the larger axis offset, so points at equal distance form
                            // an axis-aligned square; Circle uses straight-line distance. A vertex
                            // 3 m east and 4 m north of the centre is at 4 for Square and 5 for
                            // Circle.
                            if (shape == FlattenShape.Square)
                            {
                                distance = Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dz));
                            }
                            else
                            {
                                distance = Mathf.Sqrt(dx * dx + dz * dz);
                            }

                            // Vertices up to half a cell plus 0.05 m beyond halfSize are still
                            // processed; with scale 1 and halfSize 5 the cutoff is 5.55 m. Past
                            // halfSize the blend gives zero influence, but when the blend band is
                            // zero every processed vertex, including this outer ring, is flattened
                            // fully.
                            if (distance > halfSize + scale * 0.5f + 0.05f)
                            {
                                continue;
                            }

                            // Row-major index in the (width + 1)-wide vertex arrays; with width 4,
                            // vertex (3, 1) is 1 × 5 + 3 = 8. An index past the end of any array
                            // is skipped instead of throwing.
                            int index = z * (width + 1) + x;
                            if (index < 0 || index >= levelDelta.Length || index >= smoothDelta.Length || index >= modifiedHeight.Length)
                            {
                                continue;
                            }

                            float currentWorldHeight = hmap.GetHeight(x, z);
                            float influence = 1f;

                            // Smoothstep falloff: n is 1 inside halfSize − edgeBlendRadius and 0
                            // at halfSize and beyond, and 3n² − 2n³ eases between them. With
                            // halfSize 5 and a 0.875 m band, a vertex at 4.5 m gives n = 0.571 and
                            // influence 0.606.
                            if (edgeBlendRadius > 0.001f)
                            {
                                float normalized = Mathf.Clamp01((halfSize - distance) / edgeBlendRadius);
                                influence = normalized * normalized * (3f - 2f * normalized);
                            }

                            // Moves the height the fraction influence of the way to the target;
                            // influence 0 gives a world delta of zero.
                            float requestedWorldHeight = Mathf.Lerp(currentWorldHeight, targetWorldHeight, influence);
                            float requestedWorldDelta = requestedWorldHeight - currentWorldHeight;

                            // The pending smooth delta is added into the level delta and then
                            // cleared, so the sum levelDelta + smoothDelta changes by exactly
                            // requestedWorldDelta before clamping. Example: level 1.0, smooth 0.3
                            // and a requested −0.5 leave level 0.8 and smooth 0.
                            float requestedLevelDelta = requestedWorldDelta + smoothDelta[index];

                            smoothDelta[index] = 0f;
                            levelDelta[index] += requestedLevelDelta;
                            // When the accumulated offset would pass ±8 the clamp stops the vertex
                            // short of the requested height.
                            levelDelta[index] = Mathf.Clamp(levelDelta[index], -MaxTerrainOffset, MaxTerrainOffset);
                            // Marks the vertex as edited; RevertTerrainAt later counts and clears
                            // these marks.
                            modifiedHeight[index] = true;

                            // The paint mask has width × width cells, one fewer per side than the
                            // vertices, so the last vertex row and column have no cell. Cell (x,
                            // z) is at z × width + x, so (3, 1) with width 4 is 7. Painting
                            // ignores influence: every processed cell becomes dirt, even in the
                            // outer ring where the height does not change.
                            if (groundTexture == GroundTextureMode.Dirt && paintMask != null && modifiedPaint != null && x < width && z < width)
                            {
                                int maskIndex = z * width + x;
                                if (maskIndex >= 0 && maskIndex < paintMask.Length && maskIndex < modifiedPaint.Length)
                                {
                                    // Keep the cell's existing alpha and use the game's dirt paint color.
                                    Color dirtPaint = Heightmap.m_paintMaskDirt;
                                    // The alpha is read through the heightmap first; if that
                                    // throws, the alpha already stored in the compiler's mask is
                                    // kept instead.
                                    try
                                    {
                                        dirtPaint.a = hmap.GetPaintMask(x, z).a;
                                    }
                                    catch
                                    {
                                        dirtPaint.a = paintMask[maskIndex].a;
                                    }
                                    paintMask[maskIndex] = dirtPaint;
                                    modifiedPaint[maskIndex] = true;
                                }
                            }

                            // A vertex counts as changed even at zero influence, because its
                            // smooth delta was still moved and its edit flag set.
                            compilerChanged = true;
                            changedAny = true;
                        }
                    }

                    // Each changed compiler is saved through the reflected Save(false) and its
                    // heightmap poked. Grass within halfSize + 2 m of the centre is reset once for
                    // every changed compiler, not once per call.
                    if (compilerChanged)
                    {
                        SaveTerrainComp(compiler);
                        hmap.Poke(0, false);
                        if (ClutterSystem.instance != null)
                        {
                            ClutterSystem.instance.ResetGrass(center, halfSize + 2f);
                        }
                    }
                }

                return changedAny;
            }
            catch (Exception ex)
            {
                // Any exception ends the whole call with false; compilers processed before it keep
                // their edits.
                Logger.LogWarning("Flattenheim direct TerrainComp operation failed: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Samples an 8 m lattice over the square of half-width halfSize + 4 around the centre,
        /// plus the centre itself, and gathers the TerrainComps found or created there; the HashSet
        /// drops repeats from samples that land in the same heightmap. With halfSize 9 the
        /// half-width is 13 and each axis samples −13, −5, 3 and 11, giving 16 lattice points plus
        /// the centre.
        /// </summary>
        private static HashSet<TerrainComp> CollectTerrainCompilers(Vector3 center, float halfSize)
        {
            HashSet<TerrainComp> compilers = new HashSet<TerrainComp>();
            float radius = halfSize + 4f;

            for (float x = -radius; x <= radius; x += 8f)
            {
                for (float z = -radius; z <= radius; z += 8f)
                {
                    Vector3 sample = new Vector3(center.x + x, center.y, center.z + z);
                    TerrainComp compiler = GetOrCreateCompiler(sample);
                    if (compiler != null)
                    {
                        compilers.Add(compiler);
                    }
                }
            }

            TerrainComp centerCompiler = GetOrCreateCompiler(center);
            if (centerCompiler != null)
            {
                compilers.Add(centerCompiler);
            }

            return compilers;
        }

        /// <summary>
        /// Returns the compiler that already covers the point. Otherwise it asks the heightmap
        /// under the point to create one, and returns null when there is no heightmap there.
        /// </summary>
        private static TerrainComp GetOrCreateCompiler(Vector3 point)
        {
            TerrainComp existing = TerrainComp.FindTerrainCompiler(point);
            if (existing != null)
            {
                return existing;
            }

            Heightmap hmap = Heightmap.FindHeightmap(point);
            if (hmap == null)
            {
                return null;
            }

            return hmap.GetAndCreateTerrainCompiler();
        }

        /// <summary>
        /// Takes ownership of the compiler's network view when the view is valid and owned by
        /// someone else. A missing reflection handle returns quietly and exceptions are swallowed,
        /// so the edit goes ahead either way.
        /// </summary>
        private static void ClaimOwnership(TerrainComp comp)
        {
            if (comp == null || _fieldNview == null)
            {
                return;
            }

            try
            {
                ZNetView nview = _fieldNview.GetValue(comp) as ZNetView;
                if (nview != null && nview.IsValid() && !nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Calls the private Save(bool) overload with false through reflection; it does nothing
        /// when that method was not found and swallows any exception it throws.
        /// </summary>
        private static void SaveTerrainComp(TerrainComp comp)
        {
            if (comp == null || _saveMethod == null)
            {
                return;
            }

            try
            {
                _saveMethod.Invoke(comp, new object[] { false });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads a reflected field and casts with as, so a missing field, a null instance or a
        /// value of another type all give null instead of an exception.
        /// </summary>
        private static T GetField<T>(FieldInfo field, object instance) where T : class
        {
            if (field == null || instance == null)
            {
                return null;
            }

            return field.GetValue(instance) as T;
        }

        /// <summary>
        /// While the Ramp piece is selected, draws the ramp footprint from the player's feet to the
        /// placement ghost and stores both ends for ApplyRampFromPlayerToCursor. The validity flag
        /// is cleared first and set only at the very end, so every early return leaves it false.
        /// </summary>
        private void UpdateRampTrajectoryPreview(Player player)
        {
            _rampTrajectoryValid = false;
            if (player == null || ZoneSystem.instance == null)
            {
                SetRampTrajectoryVisible(false);
                return;
            }

            Piece selectedPiece = null;
            // An exception from GetSelectedPiece is treated as nothing selected.
            try { selectedPiece = player.GetSelectedPiece(); } catch { }
            if (!IsRampPiece(selectedPiece))
            {
                SetRampTrajectoryVisible(false);
                return;
            }

            GameObject ghost = null;
            try
            {
                if (_placementGhostField != null)
                {
                    ghost = _placementGhostField.GetValue(player) as GameObject;
                }
            }
            catch
            {
            }
            if (ghost == null)
            {
                SetRampTrajectoryVisible(false);
                return;
            }

            Vector3 start = player.transform.position;
            Vector3 end = ghost.transform.position;
            // Both ends are put on the ground, so the ramp runs from ground level at the feet to
            // ground level under the ghost.
            start.y = ZoneSystem.instance.GetGroundHeight(start);
            end.y = ZoneSystem.instance.GetGroundHeight(end);

            float dx = end.x - start.x;
            float dz = end.z - start.z;
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            // Under 0.25 m of horizontal length there is no usable direction;
            // ApplyRampFromPlayerToCursor asks for at least 0.5 m.
            if (length < 0.25f)
            {
                SetRampTrajectoryVisible(false);
                return;
            }

            float thickness = Mathf.Clamp(_rampThickness != null ? _rampThickness.Value : 4f, 1f, 20f);
            float halfWidth = thickness * 0.5f;
            EnsureRampTrajectoryPreview();
            // Leaves without showing anything when line creation failed; the validity flag stays
            // false.
            if (_rampTrajectoryOutline == null || _rampTrajectoryCenter == null)
            {
                return;
            }

            float dirX = dx / length;
            float dirZ = dz / length;
            // left is the horizontal perpendicular of the unit direction. Example: start (0, 0),
            // end (10, 0) and thickness 4 give direction (1, 0), left (0, 0, 1) and corners at z =
            // +2 and −2.
            Vector3 left = new Vector3(-dirZ, 0f, dirX);
            Vector3 leftStart = start + left * halfWidth;
            Vector3 leftEnd = end + left * halfWidth;
            Vector3 rightStart = start - left * halfWidth;
            Vector3 rightEnd = end - left * halfWidth;
            leftStart.y = start.y + 0.10f;
            rightStart.y = start.y + 0.10f;
            leftEnd.y = end.y + 0.10f;
            rightEnd.y = end.y + 0.10f;
            Vector3 centerStart = start;
            Vector3 centerEnd = end;
            centerStart.y += 0.13f;
            centerEnd.y += 0.13f;

            // Five points because loop is off: the last repeats the first and closes the
            // rectangle.
            _rampTrajectoryOutline.positionCount = 5;
            _rampTrajectoryOutline.SetPosition(0, leftStart);
            _rampTrajectoryOutline.SetPosition(1, leftEnd);
            _rampTrajectoryOutline.SetPosition(2, rightEnd);
            _rampTrajectoryOutline.SetPosition(3, rightStart);
            _rampTrajectoryOutline.SetPosition(4, leftStart);

            _rampTrajectoryCenter.positionCount = 2;
            _rampTrajectoryCenter.SetPosition(0, centerStart);
            _rampTrajectoryCenter.SetPosition(1, centerEnd);

            _rampTrajectoryStart = start;
            _rampTrajectoryEnd = end;
            _rampTrajectoryValid = true;
            SetRampTrajectoryVisible(true);
        }

        /// <summary>
        /// Builds the trajectory root once, with two child LineRenderers sharing one material;
        /// later calls return immediately. HideAndDontSave keeps these objects out of the hierarchy
        /// and out of saved scenes, and DontDestroyOnLoad keeps them across scene loads.
        /// </summary>
        private void EnsureRampTrajectoryPreview()
        {
            if (_rampTrajectoryRoot != null)
            {
                return;
            }

            _rampTrajectoryRoot = new GameObject("Flattenheim_Ramp_Trajectory");
            _rampTrajectoryRoot.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_rampTrajectoryRoot);

            // Falls back to Unlit/Color when Sprites/Default is not found; the colour is set on
            // the material and copied to the line ends.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            _rampTrajectoryMaterial = new Material(shader);
            _rampTrajectoryMaterial.hideFlags = HideFlags.HideAndDontSave;
            _rampTrajectoryMaterial.color = new Color(1f, 0.82f, 0.18f, 0.95f);

            GameObject outlineObject = new GameObject("RampOutline");
            outlineObject.transform.SetParent(_rampTrajectoryRoot.transform, false);
            _rampTrajectoryOutline = outlineObject.AddComponent<LineRenderer>();
            ConfigureRampLine(_rampTrajectoryOutline, 0.065f);

            GameObject centerObject = new GameObject("RampCenter");
            centerObject.transform.SetParent(_rampTrajectoryRoot.transform, false);
            _rampTrajectoryCenter = centerObject.AddComponent<LineRenderer>();
            ConfigureRampLine(_rampTrajectoryCenter, 0.035f);

            SetRampTrajectoryVisible(false);
        }

        /// <summary>
        /// Must run after _rampTrajectoryMaterial exists, because it copies the material's colour
        /// to both line ends; points are in world space and the lines neither cast nor receive
        /// shadows.
        /// </summary>
        private void ConfigureRampLine(LineRenderer line, float width)
        {
            if (line == null)
            {
                return;
            }
            line.useWorldSpace = true;
            line.loop = false;
            line.startWidth = width;
            line.endWidth = width;
            line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            line.receiveShadows = false;
            line.numCornerVertices = 2;
            line.numCapVertices = 1;
            line.material = _rampTrajectoryMaterial;
            line.startColor = _rampTrajectoryMaterial.color;
            line.endColor = _rampTrajectoryMaterial.color;
        }

        /// <summary>
        /// Calls SetActive only when the state actually changes, and does nothing before the root
        /// has been built.
        /// </summary>
        private void SetRampTrajectoryVisible(bool visible)
        {
            if (_rampTrajectoryRoot != null && _rampTrajectoryRoot.activeSelf != visible)
            {
                _rampTrajectoryRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// Clears validity and destroys the material and the root. The child line renderers are
        /// destroyed with their root, so only their references are nulled here.
        /// </summary>
        private void DestroyRampTrajectoryPreview()
        {
            _rampTrajectoryValid = false;
            if (_rampTrajectoryMaterial != null)
            {
                Destroy(_rampTrajectoryMaterial);
                _rampTrajectoryMaterial = null;
            }
            if (_rampTrajectoryRoot != null)
            {
                Destroy(_rampTrajectoryRoot);
                _rampTrajectoryRoot = null;
            }
            _rampTrajectoryOutline = null;
            _rampTrajectoryCenter = null;
        }


        /// <summary>
        /// Draws a circle of the configured radius around the placement ghost while a Hoe or
        /// Cultivator piece with a TerrainOp is selected, leaving out Ramp and Revert. The radius
        /// shown is the same configured value the placement prefix scales toward.
        /// </summary>
        private void UpdateTerrainToolRadiusPreview(Player player)
        {
            if (player == null || ZoneSystem.instance == null || _toolRadiusEnabled == null || !_toolRadiusEnabled.Value)
            {
                SetTerrainToolRadiusPreviewVisible(false);
                return;
            }

            Piece selectedPiece = null;
            try { selectedPiece = player.GetSelectedPiece(); } catch { }
            ItemDrop.ItemData equippedItem = GetEquippedTerrainToolItem(player);
            if (selectedPiece == null || IsRampPiece(selectedPiece) || IsRevertPiece(selectedPiece) || selectedPiece.GetComponent<TerrainOp>() == null)
            {
                SetTerrainToolRadiusPreviewVisible(false);
                return;
            }

            TerrainToolKind toolKind = GetTerrainToolKind(equippedItem);
            if (toolKind == TerrainToolKind.None)
            {
                SetTerrainToolRadiusPreviewVisible(false);
                return;
            }

            GameObject ghost = null;
            try
            {
                if (_placementGhostField != null)
                {
                    ghost = _placementGhostField.GetValue(player) as GameObject;
                }
            }
            catch
            {
            }
            if (ghost == null)
            {
                SetTerrainToolRadiusPreviewVisible(false);
                return;
            }

            float radius = GetConfiguredToolRadius(toolKind);
            Vector3 center = ghost.transform.position;
            center.y = ZoneSystem.instance.GetGroundHeight(center);

            EnsureTerrainToolRadiusPreview();
            if (_toolRadiusPreviewLine == null)
            {
                return;
            }

            // 65 points for 64 segments, the last matching the first to close the circle. Each
            // point's height is sampled from the ground under it plus 0.10 m, so the ring follows
            // slopes.
            _toolRadiusPreviewLine.positionCount = 65;
            for (int i = 0; i <= 64; i++)
            {
                float angle = (i / 64f) * Mathf.PI * 2f;
                Vector3 point = new Vector3(
                    center.x + Mathf.Cos(angle) * radius,
                    center.y,
                    center.z + Mathf.Sin(angle) * radius);
                point.y = ZoneSystem.instance.GetGroundHeight(point) + 0.10f;
                _toolRadiusPreviewLine.SetPosition(i, point);
            }
            SetTerrainToolRadiusPreviewVisible(true);
        }

        /// <summary>
        /// Same one-time construction as the ramp preview, except the LineRenderer sits on the root
        /// itself.
        /// </summary>
        private void EnsureTerrainToolRadiusPreview()
        {
            if (_toolRadiusPreviewRoot != null)
            {
                return;
            }

            _toolRadiusPreviewRoot = new GameObject("Flattenheim_ToolRadius_Preview");
            _toolRadiusPreviewRoot.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_toolRadiusPreviewRoot);
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            _toolRadiusPreviewMaterial = new Material(shader);
            _toolRadiusPreviewMaterial.hideFlags = HideFlags.HideAndDontSave;
            _toolRadiusPreviewMaterial.color = new Color(1f, 0.9f, 0.35f, 0.95f);
            _toolRadiusPreviewLine = _toolRadiusPreviewRoot.AddComponent<LineRenderer>();
            _toolRadiusPreviewLine.useWorldSpace = true;
            _toolRadiusPreviewLine.loop = false;
            _toolRadiusPreviewLine.startWidth = 0.055f;
            _toolRadiusPreviewLine.endWidth = 0.055f;
            _toolRadiusPreviewLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _toolRadiusPreviewLine.receiveShadows = false;
            _toolRadiusPreviewLine.numCornerVertices = 2;
            _toolRadiusPreviewLine.material = _toolRadiusPreviewMaterial;
            _toolRadiusPreviewLine.startColor = _toolRadiusPreviewMaterial.color;
            _toolRadiusPreviewLine.endColor = _toolRadiusPreviewMaterial.color;
            SetTerrainToolRadiusPreviewVisible(false);
        }

        private void SetTerrainToolRadiusPreviewVisible(bool visible)
        {
            if (_toolRadiusPreviewRoot != null && _toolRadiusPreviewRoot.activeSelf != visible)
            {
                _toolRadiusPreviewRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// Destroys material and root and drops the line reference; the next
        /// EnsureTerrainToolRadiusPreview call would build them again.
        /// </summary>
        private void DestroyTerrainToolRadiusPreview()
        {
            if (_toolRadiusPreviewMaterial != null)
            {
                Destroy(_toolRadiusPreviewMaterial);
                _toolRadiusPreviewMaterial = null;
            }
            if (_toolRadiusPreviewRoot != null)
            {
                Destroy(_toolRadiusPreviewRoot);
                _toolRadiusPreviewRoot = null;
            }
            _toolRadiusPreviewLine = null;
        }

        /// <summary>
        /// Creates the revert prefab on first use from the table's level-ground source and inserts
        /// it once: right after the ramp when the ramp is in this table, otherwise at the end.
        /// Returns true only when it inserted, which tells the caller to rebuild the player's piece
        /// list; false covers both "already present" and failure.
        /// </summary>
        private bool EnsureRevertPieceInTable(PieceTable table)
        {
            if (table == null)
            {
                return false;
            }

            if (_revertPiecePrefab == null)
            {
                GameObject source = FindHoeLevelGroundSource(table);
                if (source == null)
                {
                    return false;
                }
                _revertPiecePrefab = CreateRevertPiecePrefab(source);
                if (_revertPiecePrefab == null)
                {
                    return false;
                }
            }

            bool inserted = false;
            if (!table.m_pieces.Contains(_revertPiecePrefab))
            {
                int rampIndex = _rampPiecePrefab != null ? table.m_pieces.IndexOf(_rampPiecePrefab) : -1;
                int insertIndex = rampIndex >= 0 ? rampIndex + 1 : table.m_pieces.Count;
                table.m_pieces.Insert(insertIndex, _revertPiecePrefab);
                inserted = true;
            }
            _revertHoeTable = table;
            return inserted;
        }

        /// <summary>
        /// Builds an inactive root kept across scene loads that carries only a Piece component with
        /// a name, description and icon. It has no TerrainOp; the TryPlacePiece prefix recognises
        /// it and runs the revert instead of a normal placement. The build category is copied from
        /// the source piece when there is one.
        /// </summary>
        private GameObject CreateRevertPiecePrefab(GameObject source)
        {
            Piece sourcePiece = source != null ? source.GetComponent<Piece>() : null;
            GameObject root = new GameObject(RevertPrefabName);
            // Made inactive before components are added, so the template's components do not start
            // running.
            root.SetActive(false);
            DontDestroyOnLoad(root);
            Piece piece = root.AddComponent<Piece>();
            piece.m_name = "Revert Original Terrain";
            piece.m_description = "Restores terrain modifications inside the selected radius.";
            piece.m_enabled = true;
            piece.m_canBeRemoved = false;
            if (sourcePiece != null)
            {
                try { piece.m_category = sourcePiece.m_category; } catch { }
            }
            if (_revertIconSprite == null)
            {
                _revertIconSprite = CreateRevertIcon();
            }
            if (_revertIconSprite != null)
            {
                piece.m_icon = _revertIconSprite;
            }

            GameObject ghostContainer = new GameObject("_GhostOnly");
            ghostContainer.transform.SetParent(root.transform, false);

            return root;
        }

        /// <summary>
        /// Paints a 64×64 point-filtered icon: a filled disc of radius 22 around (32, 32), a ring
        /// band between radii 16 and 20 limited to x ≤ 48 and y ≥ 18, and a triangle with its flat
        /// side at x = 7 and its tip at (25, 26). Texture and sprite are kept in fields so
        /// RemoveRevertPiece can destroy them.
        /// </summary>
        private Sprite CreateRevertIcon()
        {
            _revertIconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _revertIconTexture.filterMode = FilterMode.Point;
            Color[] pixels = new Color[64 * 64];
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color wood = new Color(0.44f, 0.28f, 0.13f, 1f);
            Color arrow = new Color(0.88f, 0.88f, 0.62f, 1f);
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = clear;
            }

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - 32f;
                    float dy = y - 32f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    if (distance <= 22f) pixels[y * 64 + x] = wood;
                    if (distance >= 16f && distance <= 20f && x <= 48 && y >= 18) pixels[y * 64 + x] = arrow;
                }
            }
            for (int y = 17; y <= 35; y++)
            {
                for (int x = 7; x <= 26; x++)
                {
                    // Row y covers x from 7 to 25 − |y − 26|: 19 pixels at y = 26 and 10 pixels at
                    // y = 17 or 35.
                    if (x - 7 + Mathf.Abs(y - 26) <= 18) pixels[y * 64 + x] = arrow;
                }
            }

            _revertIconTexture.SetPixels(pixels);
            _revertIconTexture.Apply(false, false);
            // Uses the whole texture at 64 pixels per unit with a centred pivot.
            _revertIconSprite = Sprite.Create(_revertIconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            _revertIconSprite.name = "Flattenheim_Revert_Icon";
            return _revertIconSprite;
        }

        /// <summary>
        /// Matches the prefab's own Piece, or any Piece whose object has the prefab name with or
        /// without "(Clone)". Returns false while no prefab exists or the plugin instance is gone.
        /// </summary>
        private static bool IsRevertPiece(Piece piece)
        {
            FlattenheimPlugin plugin = _instance;
            if (piece == null || piece.gameObject == null || plugin == null || plugin._revertPiecePrefab == null)
            {
                return false;
            }
            Piece expected = plugin._revertPiecePrefab.GetComponent<Piece>();
            if (piece == expected)
            {
                return true;
            }
            string pieceName = piece.gameObject.name ?? "";
            return string.Equals(pieceName, RevertPrefabName, StringComparison.Ordinal)
                || string.Equals(pieceName, RevertPrefabName + "(Clone)", StringComparison.Ordinal);
        }

        /// <summary>
        /// Casts a ray from the main camera along its forward axis for up to 100 m against all
        /// layers, ignoring triggers. It returns the nearest hit whose collider, or one of its
        /// parents, has a Heightmap, with y replaced by the ground height at that point. RaycastAll
        /// gives hits in no set order, so they are sorted by distance first and any nearer
        /// non-terrain hits are passed over.
        /// </summary>
        private static bool TryGetLiveTerrainAimPoint(Player player, out Vector3 terrainPoint)
        {
            terrainPoint = Vector3.zero;
            if (player == null || ZoneSystem.instance == null)
            {
                return false;
            }
            Camera cam = Camera.main;
            if (cam == null)
            {
                return false;
            }
            Ray ray = new Ray(cam.transform.position, cam.transform.forward);
            RaycastHit[] hits;
            try
            {
                hits = Physics.RaycastAll(ray, 100f, ~0, QueryTriggerInteraction.Ignore);
            }
            catch
            {
                return false;
            }
            if (hits == null || hits.Length == 0)
            {
                return false;
            }

            Array.Sort(hits, delegate(RaycastHit a, RaycastHit b)
            {
                return a.distance.CompareTo(b.distance);
            });
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null)
                {
                    continue;
                }
                Heightmap h = c.GetComponent<Heightmap>();
                if (h == null)
                {
                    h = c.GetComponentInParent<Heightmap>();
                }
                if (h == null)
                {
                    continue;
                }
                terrainPoint = hits[i].point;
                terrainPoint.y = ZoneSystem.instance.GetGroundHeight(terrainPoint);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike the ramp, the revert centre comes from the camera's aim point rather than the
        /// placement ghost. Validity and the stored centre are set only when a terrain point was
        /// found and the line exists.
        /// </summary>
        private void UpdateRevertPreview(Player player)
        {
            _revertPreviewValid = false;
            if (player == null || ZoneSystem.instance == null)
            {
                SetRevertPreviewVisible(false);
                return;
            }
            Piece selectedPiece = null;
            try { selectedPiece = player.GetSelectedPiece(); } catch { }
            if (!IsRevertPiece(selectedPiece))
            {
                SetRevertPreviewVisible(false);
                return;
            }
            Vector3 center;
            if (!TryGetLiveTerrainAimPoint(player, out center))
            {
                SetRevertPreviewVisible(false);
                return;
            }
            // ApplyRevertOriginalTerrain repeats this clamp, so the circle shown and the area
            // reverted use the same radius.
            float radius = Mathf.Clamp(_revertRadius != null ? _revertRadius.Value : 5f, 1f, 20f);
            EnsureRevertPreview();
            if (_revertPreviewLine == null)
            {
                return;
            }
            _revertPreviewLine.positionCount = 65;
            for (int i = 0; i <= 64; i++)
            {
                float angle = (i / 64f) * Mathf.PI * 2f;
                Vector3 point = new Vector3(center.x + Mathf.Cos(angle) * radius, center.y, center.z + Mathf.Sin(angle) * radius);
                point.y = ZoneSystem.instance.GetGroundHeight(point) + 0.10f;
                _revertPreviewLine.SetPosition(i, point);
            }
            _revertPreviewCenter = center;
            _revertPreviewValid = true;
            SetRevertPreviewVisible(true);
        }

        private void EnsureRevertPreview()
        {
            if (_revertPreviewRoot != null)
            {
                return;
            }
            _revertPreviewRoot = new GameObject("Flattenheim_Revert_Preview");
            _revertPreviewRoot.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(_revertPreviewRoot);
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null)
            {
                shader = Shader.Find("Unlit/Color");
            }
            _revertPreviewMaterial = new Material(shader);
            _revertPreviewMaterial.hideFlags = HideFlags.HideAndDontSave;
            _revertPreviewMaterial.color = new Color(0.7f, 0.95f, 0.58f, 0.95f);
            _revertPreviewLine = _revertPreviewRoot.AddComponent<LineRenderer>();
            _revertPreviewLine.useWorldSpace = true;
            _revertPreviewLine.loop = false;
            _revertPreviewLine.startWidth = 0.065f;
            _revertPreviewLine.endWidth = 0.065f;
            _revertPreviewLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _revertPreviewLine.receiveShadows = false;
            _revertPreviewLine.numCornerVertices = 2;
            _revertPreviewLine.material = _revertPreviewMaterial;
            _revertPreviewLine.startColor = _revertPreviewMaterial.color;
            _revertPreviewLine.endColor = _revertPreviewMaterial.color;
            SetRevertPreviewVisible(false);
        }

        private void SetRevertPreviewVisible(bool visible)
        {
            if (_revertPreviewRoot != null && _revertPreviewRoot.activeSelf != visible)
            {
                _revertPreviewRoot.SetActive(visible);
            }
        }

        private void DestroyRevertPreview()
        {
            _revertPreviewValid = false;
            if (_revertPreviewMaterial != null)
            {
                Destroy(_revertPreviewMaterial);
                _revertPreviewMaterial = null;
            }
            if (_revertPreviewRoot != null)
            {
                Destroy(_revertPreviewRoot);
                _revertPreviewRoot = null;
            }
            _revertPreviewLine = null;
        }

        /// <summary>
        /// Runs the preview again to get a fresh aim point, reverts inside the configured radius
        /// and shows the count. Returns true only when at least one modified vertex was found, so a
        /// revert that only cleared paint reports false even though it saved.
        /// </summary>
        private bool ApplyRevertOriginalTerrain(Player player)
        {
            if (player == null)
            {
                return false;
            }
            UpdateRevertPreview(player);
            if (!_revertPreviewValid)
            {
                player.Message(MessageHud.MessageType.Center, "Revert: no valid target.");
                return false;
            }
            float radius = Mathf.Clamp(_revertRadius != null ? _revertRadius.Value : 5f, 1f, 20f);
            int vertices = RevertTerrainAt(_revertPreviewCenter, radius);
            player.Message(MessageHud.MessageType.Center, "Reverted terrain: " + vertices.ToString() + " vertices");
            return vertices > 0;
        }

        /// <summary>
        /// Within the radius, clears level and smooth deltas and edit flags on every vertex, and
        /// resets each paint cell to the game's no-paint colour while keeping its alpha. Returns
        /// how many vertices had been modified. A compiler is saved and poked when any of its
        /// vertices or paint cells had been modified.
        /// </summary>
        private int RevertTerrainAt(Vector3 center, float radius)
        {
            CacheTerrainMembers();
            // Padded by 4 m here and 4 m more inside CollectTerrainCompilers, so radius 5 searches
            // out to 13 m.
            HashSet<TerrainComp> compilers = CollectTerrainCompilers(center, radius + 4f);
            int vertices = 0;
            foreach (TerrainComp compiler in compilers)
            {
                if (compiler == null)
                {
                    continue;
                }
                ClaimOwnership(compiler);
                Heightmap hmap = GetField<Heightmap>(_fieldHmap, compiler);
                float[] levelDelta = GetField<float[]>(_fieldLevelDelta, compiler);
                float[] smoothDelta = GetField<float[]>(_fieldSmoothDelta, compiler);
                bool[] modifiedHeight = GetField<bool[]>(_fieldModifiedHeight, compiler);
                Color[] paintMask = GetField<Color[]>(_fieldPaintMask, compiler);
                bool[] modifiedPaint = GetField<bool[]>(_fieldModifiedPaint, compiler);
                if (hmap == null || levelDelta == null || smoothDelta == null || modifiedHeight == null)
                {
                    continue;
                }
                int width = hmap.m_width;
                float scale = hmap.m_scale;
                int half = width / 2;
                Vector3 origin = hmap.transform.position;
                bool changed = false;
                for (int z = 0; z <= width; z++)
                {
                    for (int x = 0; x <= width; x++)
                    {
                        float worldX = origin.x + (x - half) * scale;
                        float worldZ = origin.z + (z - half) * scale;
                        float dx = worldX - center.x;
                        float dz = worldZ - center.z;
                        // Compares squared distances with no half-cell allowance. With radius 5, a
                        // vertex offset by (3, 4) is kept (25 ≤ 25) and one offset by (4, 4) is
                        // skipped (32 > 25).
                        if (dx * dx + dz * dz > radius * radius)
                        {
                            continue;
                        }
                        int index = z * (width + 1) + x;
                        if (index < 0 || index >= levelDelta.Length || index >= smoothDelta.Length || index >= modifiedHeight.Length)
                        {
                            continue;
                        }
                        // Counted when flagged or when either delta exceeds 0.0001; the reset
                        // below runs for every vertex in range either way.
                        if (modifiedHeight[index] || Mathf.Abs(levelDelta[index]) > 0.0001f || Mathf.Abs(smoothDelta[index]) > 0.0001f)
                        {
                            vertices++;
                            changed = true;
                        }
                        levelDelta[index] = 0f;
                        smoothDelta[index] = 0f;
                        modifiedHeight[index] = false;
                        if (paintMask != null && modifiedPaint != null && x < width && z < width)
                        {
                            int maskIndex = z * width + x;
                            if (maskIndex >= 0 && maskIndex < paintMask.Length && maskIndex < modifiedPaint.Length)
                            {
                                // Modified paint marks the compiler for saving but does not add to
                                // the vertex count.
                                if (modifiedPaint[maskIndex])
                                {
                                    changed = true;
                                }
                                Color cleared = Heightmap.m_paintMaskNothing;
                                try { cleared.a = hmap.GetPaintMask(x, z).a; } catch { }
                                paintMask[maskIndex] = cleared;
                                modifiedPaint[maskIndex] = false;
                            }
                        }
                    }
                }
                if (changed)
                {
                    SaveTerrainComp(compiler);
                    hmap.Poke(0, false);
                }
            }
            // Grass is reset once for the whole area, and only when modified vertices were found.
            if (vertices > 0 && ClutterSystem.instance != null)
            {
                ClutterSystem.instance.ResetGrass(center, radius + 2f);
            }
            return vertices;
        }

        /// <summary>
        /// Removes the prefab from the remembered table, ignoring errors, then destroys prefab,
        /// sprite and texture and nulls the references, so a later registration would build them
        /// again.
        /// </summary>
        private void RemoveRevertPiece()
        {
            try
            {
                if (_revertHoeTable != null && _revertPiecePrefab != null)
                {
                    _revertHoeTable.m_pieces.Remove(_revertPiecePrefab);
                }
            }
            catch
            {
            }
            _revertHoeTable = null;
            if (_revertPiecePrefab != null)
            {
                Destroy(_revertPiecePrefab);
                _revertPiecePrefab = null;
            }
            if (_revertIconSprite != null)
            {
                Destroy(_revertIconSprite);
                _revertIconSprite = null;
            }
            if (_revertIconTexture != null)
            {
                Destroy(_revertIconTexture);
                _revertIconTexture = null;
            }
        }

        /// <summary>
        /// Adds a prefix to Player.TryPlacePiece(Piece) with priority 1000, which orders it ahead
        /// of the radius prefix added with Harmony's default priority. If either method cannot be
        /// found, it logs a warning and adds no hook.
        /// </summary>
        private void PatchRampPlacement()
        {
            try
            {
                if (_harmony == null)
                {
                    _harmony = new Harmony(PluginGuid);
                }
                MethodInfo original = AccessTools.Method(typeof(Player), "TryPlacePiece", new Type[] { typeof(Piece) });
                MethodInfo prefix = AccessTools.Method(typeof(FlattenheimPlugin), "RampTryPlacePiecePrefix");
                if (original == null || prefix == null)
                {
                    Logger.LogWarning("Could not hook Player.TryPlacePiece for Ramp.");
                    return;
                }
                HarmonyMethod harmonyPrefix = new HarmonyMethod(prefix);
                harmonyPrefix.priority = 1000;
                _harmony.Patch(original, harmonyPrefix, null);
                Logger.LogInfo("Flattenheim Ramp placement hook initialized.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not initialize Ramp placement: " + ex.Message);
            }
        }

        /// <summary>
        /// For the local player, replaces placement of the Ramp or Revert piece with the plugin's
        /// own terrain edit: __result receives the edit's outcome and returning false skips the
        /// original method. Any other piece or player, or a missing plugin instance, returns true
        /// and lets the game proceed.
        /// </summary>
        private static bool RampTryPlacePiecePrefix(Player __instance, Piece piece, ref bool __result)
        {
            FlattenheimPlugin plugin = _instance;
            if (plugin == null || __instance == null || __instance != Player.m_localPlayer)
            {
                return true;
            }
            if (IsRampPiece(piece))
            {
                __result = plugin.ApplyRampFromPlayerToCursor(__instance);
                return false;
            }
            if (IsRevertPiece(piece))
            {
                __result = plugin.ApplyRevertOriginalTerrain(__instance);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the Hoe item's piece table, creates the ramp prefab once from the table's
        /// level-ground piece, and inserts it right after that piece when it is missing. It then
        /// makes sure the revert piece follows the ramp. UpdateAvailablePiecesList is called only
        /// after an actual insertion, so frames with nothing to insert rebuild nothing.
        /// </summary>
        private void EnsureRampPieceRegistered(Player player)
        {
            if (ObjectDB.instance == null)
            {
                return;
            }
            GameObject hoePrefab = ObjectDB.instance.GetItemPrefab("Hoe");
            if (hoePrefab == null)
            {
                return;
            }
            ItemDrop itemDrop = hoePrefab.GetComponent<ItemDrop>();
            if (itemDrop == null || itemDrop.m_itemData == null || itemDrop.m_itemData.m_shared == null || itemDrop.m_itemData.m_shared.m_buildPieces == null)
            {
                return;
            }
            PieceTable table = itemDrop.m_itemData.m_shared.m_buildPieces;
            if (_rampPiecePrefab == null)
            {
                GameObject level = FindHoeLevelGroundSource(table);
                if (level == null)
                {
                    return;
                }
                _rampPiecePrefab = CreateRampPiecePrefab(level);
                if (_rampPiecePrefab == null)
                {
                    return;
                }
            }

            if (!table.m_pieces.Contains(_rampPiecePrefab))
            {
                // The insert position comes from the current table; with the level piece at index
                // 3, the ramp goes in at index 4.
                int levelIndex = table.m_pieces.IndexOf(FindHoeLevelGroundSource(table));
                if (levelIndex >= 0 && levelIndex + 1 <= table.m_pieces.Count)
                {
                    table.m_pieces.Insert(levelIndex + 1, _rampPiecePrefab);
                }
                else
                {
                    table.m_pieces.Add(_rampPiecePrefab);
                }
                try
                {
                    if (player != null && _updateAvailablePiecesMethod != null)
                    {
                        _updateAvailablePiecesMethod.Invoke(player, null);
                    }
                }
                catch
                {
                }
            }
            // Remembered for RemoveRampPiece; the revert piece goes into the same table.
            _rampHoeTable = table;
            if (EnsureRevertPieceInTable(table))
            {
                try
                {
                    if (player != null && _updateAvailablePiecesMethod != null)
                    {
                        _updateAvailablePiecesMethod.Invoke(player, null);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Removes the ramp from the remembered table, ignoring errors, then destroys prefab, ghost
        /// material, sprite and texture and nulls each reference.
        /// </summary>
        private void RemoveRampPiece()
        {
            try
            {
                if (_rampHoeTable != null && _rampPiecePrefab != null)
                {
                    _rampHoeTable.m_pieces.Remove(_rampPiecePrefab);
                }
            }
            catch
            {
            }
            _rampHoeTable = null;
            if (_rampPiecePrefab != null)
            {
                Destroy(_rampPiecePrefab);
                _rampPiecePrefab = null;
            }
            if (_rampGhostMaterial != null)
            {
                Destroy(_rampGhostMaterial);
                _rampGhostMaterial = null;
            }
            if (_rampIconSprite != null)
            {
                Destroy(_rampIconSprite);
                _rampIconSprite = null;
            }
            if (_rampIconTexture != null)
            {
                Destroy(_rampIconTexture);
                _rampIconTexture = null;
            }
        }

        /// <summary>
        /// Returns the first entry whose object name contains "mud_road" or whose piece name
        /// contains "level", ignoring case. If none matches it returns the first entry with a
        /// TerrainOp, and null for a missing or empty table.
        /// </summary>
        private static GameObject FindHoeLevelGroundSource(PieceTable table)
        {
            if (table == null || table.m_pieces == null)
            {
                return null;
            }
            GameObject fallback = null;
            for (int i = 0; i < table.m_pieces.Count; i++)
            {
                GameObject go = table.m_pieces[i];
                if (go == null)
                {
                    continue;
                }
                TerrainOp terrainOp = go.GetComponent<TerrainOp>();
                Piece piece = go.GetComponent<Piece>();
                if (terrainOp != null && fallback == null)
                {
                    fallback = go;
                }
                string objectName = go.name ?? "";
                string pieceName = piece != null ? piece.m_name ?? "" : "";
                if (objectName.IndexOf("mud_road", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    pieceName.IndexOf("level", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return go;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Builds the Ramp template the same way as the revert one: an inactive root kept across
        /// scene loads, with a Piece taking its category from the source and an icon. It has no
        /// TerrainOp, so building happens in the TryPlacePiece prefix.
        /// </summary>
        private GameObject CreateRampPiecePrefab(GameObject source)
        {
            Piece sourcePiece = source != null ? source.GetComponent<Piece>() : null;
            GameObject root = new GameObject(RampPrefabName);
            root.SetActive(false);
            DontDestroyOnLoad(root);
            Piece piece = root.AddComponent<Piece>();
            piece.m_name = "Ramp";
            piece.m_description = "Creates a terrain ramp from your feet to the cursor.";
            piece.m_enabled = true;
            piece.m_canBeRemoved = false;
            if (sourcePiece != null)
            {
                try
                {
                    piece.m_category = sourcePiece.m_category;
                }
                catch
                {
                }
            }
            if (_rampIconSprite == null)
            {
                _rampIconSprite = CreateRampIcon();
            }
            if (_rampIconSprite != null)
            {
                piece.m_icon = _rampIconSprite;
            }

            CreateRampGhostVisual(root);

            return root;
        }

        private void CreateRampGhostVisual(GameObject root)
        {
            if (root == null) return;
            GameObject ghostContainer = new GameObject("_GhostOnly");
            ghostContainer.transform.SetParent(root.transform, false);
        }

        /// <summary>
        /// Draws a wedge. Columns 7 to 56 are filled from row 8 up to a height that rises linearly
        /// from 8 to 52; column 31, for example, has progress 24/49 and height 30. The bottom row,
        /// the top two rows of each column and the two end columns use the outline colour. Interior
        /// pixels where (17x + 31y) mod 23 &lt; 3, roughly 3 in 23, get the highlight colour; (10,
        /// 10) gives 480 mod 23 = 20 and stays plain wood.
        /// </summary>
        private Sprite CreateRampIcon()
        {
            _rampIconTexture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            _rampIconTexture.name = "Flattenheim_Ramp_Icon";
            _rampIconTexture.filterMode = FilterMode.Point;
            Color clear = new Color(0f, 0f, 0f, 0f);
            Color wood = new Color(0.44f, 0.28f, 0.12f, 1f);
            Color woodHighlight = new Color(0.65f, 0.44f, 0.20f, 1f);
            Color outline = new Color(0.18f, 0.10f, 0.04f, 1f);
            Color[] pixels = new Color[64 * 64];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = clear;
            }
            for (int x = 7; x <= 56; x++)
            {
                float progress = (x - 7f) / 49f;
                int height = Mathf.RoundToInt(Mathf.Lerp(8f, 52f, progress));
                for (int y = 8; y <= height; y++)
                {
                    bool edge = y == 8 || y >= height - 1 || x == 7 || x == 56;
                    Color c = edge ? outline : wood;
                    if (!edge && ((x * 17 + y * 31) % 23) < 3) c = woodHighlight;
                    pixels[y * 64 + x] = c;
                }
            }
            _rampIconTexture.SetPixels(pixels);
            _rampIconTexture.Apply(false, false);
            Sprite sprite = Sprite.Create(_rampIconTexture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            sprite.name = "Flattenheim_Ramp_Icon";
            return sprite;
        }

        /// <summary>
        /// Same matching rule as IsRevertPiece, applied to the ramp prefab and its name.
        /// </summary>
        private static bool IsRampPiece(Piece piece)
        {
            FlattenheimPlugin plugin = _instance;
            if (piece == null || piece.gameObject == null || plugin == null || plugin._rampPiecePrefab == null)
            {
                return false;
            }
            Piece rampPiece = plugin._rampPiecePrefab.GetComponent<Piece>();
            if (piece == rampPiece)
            {
                return true;
            }
            string pieceName = piece.gameObject.name ?? "";
            return string.Equals(pieceName, RampPrefabName, StringComparison.Ordinal)
                || string.Equals(pieceName, RampPrefabName + "(Clone)", StringComparison.Ordinal);
        }

        /// <summary>
        /// Refreshes the trajectory so both ends are current for this frame, rejects ramps shorter
        /// than 0.5 m with a message, and builds the ramp using the ramp thickness together with
        /// the smoothness and texture settings shared with flattening.
        /// </summary>
        private bool ApplyRampFromPlayerToCursor(Player player)
        {
            if (player == null || ZoneSystem.instance == null)
            {
                return false;
            }
            UpdateRampTrajectoryPreview(player);
            if (!_rampTrajectoryValid)
            {
                player.Message(MessageHud.MessageType.Center, "Ramp: no valid trajectory.");
                return false;
            }
            Vector3 start = _rampTrajectoryStart;
            Vector3 end = _rampTrajectoryEnd;
            float dx = end.x - start.x;
            float dz = end.z - start.z;
            float length = Mathf.Sqrt(dx * dx + dz * dz);
            if (length < 0.5f)
            {
                player.Message(MessageHud.MessageType.Center, "Ramp: aim farther away.");
                return false;
            }
            float thickness = Mathf.Clamp(_rampThickness != null ? _rampThickness.Value : 4f, 1f, 20f);
            float halfWidth = thickness * 0.5f;
            float smoothness = Mathf.Clamp(_hardnessSmoothness != null ? _hardnessSmoothness.Value : 35f, 0f, 100f);
            GroundTextureMode texture = _groundTexture != null ? _groundTexture.Value : GroundTextureMode.Dirt;
            bool changed = ApplyRampTerrain(start, end, halfWidth, smoothness, texture);
            if (changed)
            {
                // The rise uses a three-part format: positive; negative; zero. A rise of 2.34
                // shows "+2.3", −1.06 shows "-1.1" and 0 shows "0.0".
                player.Message(MessageHud.MessageType.Center, "Ramp: " + length.ToString("0.0") + " m | rise " + (end.y - start.y).ToString("+0.0;-0.0;0.0") + " m");
            }
            return changed;
        }

        /// <summary>
        /// Projects each vertex's offset from start onto the ramp direction (along) and its
        /// perpendicular. Vertices between the two ends and within the half-width are pulled toward
        /// the straight-line height from start.y to end.y at that point, with the same smoothstep
        /// edge as flattening but measured across the ramp only. Returns whether any vertex was
        /// written.
        /// </summary>
        private bool ApplyRampTerrain(Vector3 start, Vector3 end, float halfWidth, float smoothnessPercent, GroundTextureMode texture)
        {
            CacheTerrainMembers();
            float directionX = end.x - start.x;
            float directionZ = end.z - start.z;
            float lengthSq = directionX * directionX + directionZ * directionZ;
            if (lengthSq < 0.01f)
            {
                return false;
            }
            float length = Mathf.Sqrt(lengthSq);
            // Search centre is the ramp's midpoint, and the radius covers half the length plus the
            // half-width plus 4 m. A 20 m ramp 4 m wide gives 16, which CollectTerrainCompilers
            // pads to 20 m.
            Vector3 regionCenter = new Vector3((start.x + end.x) * 0.5f, (start.y + end.y) * 0.5f, (start.z + end.z) * 0.5f);
            float regionRadius = length * 0.5f + halfWidth + 4f;
            HashSet<TerrainComp> compilers = CollectTerrainCompilers(regionCenter, regionRadius);
            if (compilers.Count == 0)
            {
                return false;
            }
            float smoothness = Mathf.Clamp01(smoothnessPercent / 100f);
            // halfWidth 2 and smoothness 35 give a 0.35 m band, so influence is full within 1.65 m
            // of the centre line and falls to zero at 2 m.
            float edgeBlendRadius = halfWidth * 0.5f * smoothness;
            bool changedAny = false;
            foreach (TerrainComp compiler in compilers)
            {
                if (compiler == null)
                {
                    continue;
                }
                ClaimOwnership(compiler);
                Heightmap hmap = GetField<Heightmap>(_fieldHmap, compiler);
                float[] levelDelta = GetField<float[]>(_fieldLevelDelta, compiler);
                float[] smoothDelta = GetField<float[]>(_fieldSmoothDelta, compiler);
                bool[] modifiedHeight = GetField<bool[]>(_fieldModifiedHeight, compiler);
                Color[] paintMask = GetField<Color[]>(_fieldPaintMask, compiler);
                bool[] modifiedPaint = GetField<bool[]>(_fieldModifiedPaint, compiler);
                if (hmap == null || levelDelta == null || smoothDelta == null || modifiedHeight == null)
                {
                    continue;
                }
                int width = hmap.m_width;
                float scale = hmap.m_scale;
                int half = width / 2;
                Vector3 origin = hmap.transform.position;
                bool compilerChanged = false;
                for (int gridZ = 0; gridZ <= width; gridZ++)
                {
                    for (int gridX = 0; gridX <= width; gridX++)
                    {
                        float worldX = origin.x + (gridX - half) * scale;
                        float worldZ = origin.z + (gridZ - half) * scale;
                        float relativeX = worldX - start.x;
                        float relativeZ = worldZ - start.z;
                        // Dot products with the unit direction and with its perpendicular.
                        // Example: start (0, 0), end (20, 0) and a vertex at (5, 3) give along 5
                        // and perpendicular 3.
                        float along = (relativeX * directionX / length) + (relativeZ * directionZ / length);
                        // No end caps: vertices behind the start or beyond the end are left
                        // untouched.
                        if (along < 0f || along > length)
                        {
                            continue;
                        }
                        float perpendicular = (relativeX * -directionZ / length) + (relativeZ * directionX / length);
                        float distanceFromCenterLine = Mathf.Abs(perpendicular);
                        // The sideways tolerance is a quarter cell past the half-width, smaller
                        // than the half cell plus 0.05 m that flattening allows.
                        if (distanceFromCenterLine > halfWidth + scale * 0.25f)
                        {
                            continue;
                        }
                        float progress = Mathf.Clamp01(along / length);
                        int index = gridZ * (width + 1) + gridX;
                        if (index < 0 || index >= levelDelta.Length || index >= smoothDelta.Length || index >= modifiedHeight.Length)
                        {
                            continue;
                        }
                        float influence = 1f;
                        if (edgeBlendRadius > 0.001f)
                        {
                            float normalized = Mathf.Clamp01((halfWidth - distanceFromCenterLine) / edgeBlendRadius);
                            influence = normalized * normalized * (3f - 2f * normalized);
                        }
                        // Target height rises linearly with progress; with start.y 10, end.y 14
                        // and along 5 of 20, progress 0.25 gives 11.
                        float requestedHeight = Mathf.Lerp(start.y, end.y, progress);
                        float currentHeight = hmap.GetHeight(gridX, gridZ);
                        float requestedWorldHeight = Mathf.Lerp(currentHeight, requestedHeight, influence);
                        // As in flattening, the pending smooth delta is moved into the level
                        // delta, so the stored sum changes by exactly the requested world delta
                        // before the ±8 clamp.
                        float requestedLevelDelta = requestedWorldHeight - currentHeight + smoothDelta[index];
                        smoothDelta[index] = 0f;
                        levelDelta[index] += requestedLevelDelta;
                        levelDelta[index] = Mathf.Clamp(levelDelta[index], -MaxTerrainOffset, MaxTerrainOffset);
                        modifiedHeight[index] = true;
                        if (texture == GroundTextureMode.Dirt && paintMask != null && modifiedPaint != null && gridX < width && gridZ < width)
                        {
                            int maskIndex = gridZ * width + gridX;
                            if (maskIndex >= 0 && maskIndex < paintMask.Length && maskIndex < modifiedPaint.Length)
                            {
                                Color dirtPaint = Heightmap.m_paintMaskDirt;
                                try
                                {
                                    dirtPaint.a = hmap.GetPaintMask(gridX, gridZ).a;
                                }
                                catch
                                {
                                    dirtPaint.a = paintMask[maskIndex].a;
                                }
                                paintMask[maskIndex] = dirtPaint;
                                modifiedPaint[maskIndex] = true;
                            }
                        }
                        compilerChanged = true;
                        changedAny = true;
                    }
                }
                if (compilerChanged)
                {
                    SaveTerrainComp(compiler);
                    hmap.Poke(0, false);
                }
            }
            if (changedAny && ClutterSystem.instance != null)
            {
                // Grass is reset once over the whole search circle after all compilers are done.
                ClutterSystem.instance.ResetGrass(regionCenter, regionRadius);
            }
            return changedAny;
        }

        /// <summary>
        /// Caches the ghost field and GetRightItem, then adds a prefix and a finalizer to
        /// Player.TryPlacePiece. The prefix enlarges terrain radii just before placement; the
        /// finalizer restores them whether the original returned or threw.
        /// </summary>
        private void PatchTerrainToolRadius()
        {
            try
            {
                if (_harmony == null)
                {
                    _harmony = new Harmony(PluginGuid);
                }

                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                _placementGhostField = typeof(Player).GetField("m_placementGhost", flags);
                _getRightItemMethod = typeof(Humanoid).GetMethod("GetRightItem", flags);

                MethodInfo original = AccessTools.Method(typeof(Player), "TryPlacePiece");
                MethodInfo prefix = AccessTools.Method(typeof(FlattenheimPlugin), "PlayerTryPlacePiecePrefix");
                MethodInfo finalizer = AccessTools.Method(typeof(FlattenheimPlugin), "PlayerTryPlacePieceFinalizer");
                if (original == null || prefix == null || finalizer == null)
                {
                    Logger.LogWarning("Could not locate Player.TryPlacePiece for Hoe/Cultivator radius support.");
                    return;
                }

                _harmony.Patch(
                    original: original,
                    prefix: new HarmonyMethod(prefix),
                    postfix: null,
                    transpiler: null,
                    finalizer: new HarmonyMethod(finalizer),
                    ilmanipulator: null);
                Logger.LogInfo("Flattenheim Hoe/Cultivator radius hooked to Player.TryPlacePiece.");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not initialize Hoe/Cultivator radius support: " + ex.Message);
            }
        }

        /// <summary>
        /// First restores any scope left from an earlier call. Then, when the plugin, the radius
        /// feature and the tool state are all active for the local player, it scales every
        /// TerrainOp and TerrainModifier on the placed piece and on the selected piece toward
        /// _radiusTarget, keeping snapshots in a new scope. A scope where nothing was scaled is
        /// discarded; otherwise it becomes the active scope and the radius and counts are shown.
        /// </summary>
        private static void PlayerTryPlacePiecePrefix(Player __instance, Piece piece)
        {
            FlattenheimPlugin plugin = _instance;
            RestoreActivePlacementRadiusScope();

            if (plugin == null || plugin._enabled == null || !plugin._enabled.Value || plugin._toolRadiusEnabled == null || !plugin._toolRadiusEnabled.Value || __instance == null || __instance != Player.m_localPlayer || piece == null || !_radiusToolActive || _radiusToolKind == TerrainToolKind.None)
            {
                return;
            }

            // Clamped to 2 to 20 m again, since _radiusTarget is shared static state.
            float targetRadius = Mathf.Clamp(_radiusTarget, 2f, 20f);
            PlacementRadiusScope scope = new PlacementRadiusScope();
            try
            {
                ScaleTerrainComponentsForPlacement(piece.gameObject, targetRadius, scope);

                Piece selectedPiece = null;
                try { selectedPiece = __instance.GetSelectedPiece(); } catch { }
                // The selected piece is scaled as well when it is a different object; SeenObjects
                // keeps a shared component from being scaled twice.
                if (selectedPiece != null && selectedPiece != piece)
                {
                    ScaleTerrainComponentsForPlacement(selectedPiece.gameObject, targetRadius, scope);
                }

                if (scope.TerrainOpCount == 0 && scope.TerrainModifierCount == 0)
                {
                    scope.Restore();
                    return;
                }

                _activePlacementRadiusScope = scope;
                __instance.Message(
                    MessageHud.MessageType.TopLeft,
                    "Placement radius: " + targetRadius.ToString("0") + " m | ops: " + scope.TerrainOpCount.ToString() + " | mods: " + scope.TerrainModifierCount.ToString());
            }
            catch
            {
                // On failure, radii already scaled are put back and the scope is cleared before
                // the exception is rethrown.
                scope.Restore();
                _activePlacementRadiusScope = null;
                throw;
            }
        }

        /// <summary>
        /// Runs after TryPlacePiece whether it returned or threw, restores the active scope, and
        /// hands the exception back unchanged (null when there was none), so Harmony rethrows only
        /// what the method threw.
        /// </summary>
        private static Exception PlayerTryPlacePieceFinalizer(Exception __exception)
        {
            RestoreActivePlacementRadiusScope();
            return __exception;
        }

        /// <summary>
        /// The finally block clears the active scope even when a Restore throws, so one failure
        /// cannot leave a stale scope for the next call.
        /// </summary>
        private static void RestoreActivePlacementRadiusScope()
        {
            if (_activePlacementRadiusScope == null)
            {
                return;
            }

            try
            {
                _activePlacementRadiusScope.Restore();
            }
            finally
            {
                _activePlacementRadiusScope = null;
            }
        }

        /// <summary>
        /// Searches the root and all its children, including inactive ones. Each component's radii
        /// are multiplied by targetRadius divided by that component's own largest enabled radius,
        /// so its largest radius lands on the target, within the 0.5 to 20 m clamp. Example: level
        /// 2 and smooth 3 with target 6 give scale 2, so level becomes 4 and smooth 6. Components
        /// without a positive radius are neither snapshotted nor changed.
        /// </summary>
        private static void ScaleTerrainComponentsForPlacement(GameObject root, float targetRadius, PlacementRadiusScope scope)
        {
            if (root == null || scope == null)
            {
                return;
            }

            TerrainOp[] terrainOps = root.GetComponentsInChildren<TerrainOp>(true);
            for (int i = 0; i < terrainOps.Length; i++)
            {
                TerrainOp terrainOp = terrainOps[i];
                if (terrainOp == null || terrainOp.m_settings == null)
                {
                    continue;
                }

                int instanceId = terrainOp.GetInstanceID();
                if (!scope.SeenObjects.Add(instanceId))
                {
                    continue;
                }

                float originalMaximumRadius;
                if (!TryGetMaximumRadius(terrainOp, out originalMaximumRadius) || originalMaximumRadius <= 0.001f)
                {
                    continue;
                }

                // The snapshot is taken before scaling, so Restore returns the values from before
                // this placement.
                scope.TerrainOps.Add(new TerrainOpRadiusSnapshot(terrainOp));

                float scale = targetRadius / originalMaximumRadius;
                ScaleTerrainOpSettings(terrainOp, scale);
            }

            TerrainModifier[] modifiers = root.GetComponentsInChildren<TerrainModifier>(true);
            for (int i = 0; i < modifiers.Length; i++)
            {
                TerrainModifier modifier = modifiers[i];
                if (modifier == null)
                {
                    continue;
                }

                int instanceId = modifier.GetInstanceID();
                if (!scope.SeenObjects.Add(instanceId))
                {
                    continue;
                }

                float originalMaximumRadius = GetTerrainModifierMaximumRadius(modifier);
                if (originalMaximumRadius <= 0.001f)
                {
                    continue;
                }

                scope.TerrainModifiers.Add(new TerrainModifierRadiusSnapshot(modifier));

                float scale = targetRadius / originalMaximumRadius;
                ScaleTerrainModifier(modifier, scale);
            }
        }

        /// <summary>
        /// Scales only radii whose feature flag is on; scale is floored at 0.01 and each result is
        /// clamped to 0.5 to 20 m.
        /// </summary>
        private static void ScaleTerrainOpSettings(TerrainOp terrainOp, float scale)
        {
            if (terrainOp == null || terrainOp.m_settings == null)
            {
                return;
            }

            scale = Mathf.Max(0.01f, scale);
            if (terrainOp.m_settings.m_level)
            {
                terrainOp.m_settings.m_levelRadius = Mathf.Clamp(terrainOp.m_settings.m_levelRadius * scale, 0.5f, 20f);
            }
            if (terrainOp.m_settings.m_raise)
            {
                terrainOp.m_settings.m_raiseRadius = Mathf.Clamp(terrainOp.m_settings.m_raiseRadius * scale, 0.5f, 20f);
            }
            if (terrainOp.m_settings.m_smooth)
            {
                terrainOp.m_settings.m_smoothRadius = Mathf.Clamp(terrainOp.m_settings.m_smoothRadius * scale, 0.5f, 20f);
            }
            if (terrainOp.m_settings.m_paintCleared)
            {
                terrainOp.m_settings.m_paintRadius = Mathf.Clamp(terrainOp.m_settings.m_paintRadius * scale, 0.5f, 20f);
            }
        }

        /// <summary>
        /// Largest of the enabled level and smooth radii, or 0 when neither is enabled, which makes
        /// the caller skip the modifier.
        /// </summary>
        private static float GetTerrainModifierMaximumRadius(TerrainModifier modifier)
        {
            if (modifier == null)
            {
                return 0f;
            }

            float maximumRadius = 0f;
            if (modifier.m_level)
            {
                maximumRadius = Mathf.Max(maximumRadius, modifier.m_levelRadius);
            }
            if (modifier.m_smooth)
            {
                maximumRadius = Mathf.Max(maximumRadius, modifier.m_smoothRadius);
            }
            return maximumRadius;
        }

        /// <summary>
        /// Same flag-gated, floored and clamped scaling as ScaleTerrainOpSettings, for the level
        /// and smooth radii only.
        /// </summary>
        private static void ScaleTerrainModifier(TerrainModifier modifier, float scale)
        {
            if (modifier == null)
            {
                return;
            }

            scale = Mathf.Max(0.01f, scale);
            if (modifier.m_level)
            {
                modifier.m_levelRadius = Mathf.Clamp(modifier.m_levelRadius * scale, 0.5f, 20f);
            }
            if (modifier.m_smooth)
            {
                modifier.m_smoothRadius = Mathf.Clamp(modifier.m_smoothRadius * scale, 0.5f, 20f);
            }
        }

        /// <summary>
        /// Runs every Update. In place mode, with a Hoe or Cultivator equipped and a selected piece
        /// that has a TerrainOp and is neither Ramp nor Revert, it reinitialises the shared radius
        /// state whenever the piece, tool kind or the op's largest radius changes. It then applies
        /// one radius step per key press and publishes the configured radius as _radiusTarget. If
        /// any condition fails, it resets the state, which makes the placement prefix do nothing.
        /// </summary>
        private void HandleTerrainToolRadius(Player player)
        {
            if (_toolRadiusEnabled == null || !_toolRadiusEnabled.Value || player == null || !player.InPlaceMode())
            {
                ResetRadiusToolState(player);
                return;
            }

            Piece selectedPiece = null;
            try
            {
                selectedPiece = player.GetSelectedPiece();
            }
            catch
            {
            }

            if (IsRampPiece(selectedPiece))
            {
                ResetRadiusToolState(player);
                return;
            }

            if (IsRevertPiece(selectedPiece))
            {
                ResetRadiusToolState(player);
                return;
            }

            TerrainOp terrainOp = selectedPiece != null ? selectedPiece.GetComponent<TerrainOp>() : null;
            if (selectedPiece == null || terrainOp == null)
            {
                ResetRadiusToolState(player);
                return;
            }

            ItemDrop.ItemData currentItem = GetEquippedTerrainToolItem(player);
            TerrainToolKind toolKind = GetTerrainToolKind(currentItem);
            if (toolKind == TerrainToolKind.None)
            {
                ResetRadiusToolState(player);
                return;
            }

            float originalMaximumRadius;
            if (!TryGetMaximumRadius(terrainOp, out originalMaximumRadius))
            {
                ResetRadiusToolState(player);
                return;
            }

            int selectedPieceId = selectedPiece.GetInstanceID();
            // A change in the op's largest radius also counts as a tool change and refreshes
            // _radiusOriginal.
            bool toolChanged = !_radiusToolActive || _radiusSelectedPieceId != selectedPieceId || _radiusToolKind != toolKind || Mathf.Abs(_radiusOriginal - originalMaximumRadius) > 0.001f;
            if (toolChanged)
            {
                _radiusToolActive = true;
                _radiusSelectedPieceId = selectedPieceId;
                _radiusToolKind = toolKind;
                _radiusOriginal = originalMaximumRadius;
            }

            bool increasePressed = _radiusIncreaseKey != null && ShortcutIsDown(_radiusIncreaseKey.Value);
            bool decreasePressed = _radiusDecreaseKey != null && ShortcutIsDown(_radiusDecreaseKey.Value);
            // Exactly one of the two keys must go down this frame; both at once do nothing.
            // Example: Hoe radius 19 plus one increase gives 20, and a further increase stays at
            // 20.
            if (increasePressed != decreasePressed)
            {
                float currentRadius = GetConfiguredToolRadius(toolKind);
                float newRadius = Mathf.Clamp(currentRadius + (increasePressed ? 1f : -1f), 2f, 20f);
                SetConfiguredToolRadius(toolKind, newRadius);
                player.Message(MessageHud.MessageType.Center, (toolKind == TerrainToolKind.Hoe ? "Hoe Radius: " : "Cultivator Radius: ") + newRadius.ToString("0") + " m");
            }

            // Read back after any change, so the target is the clamped config value.
            _radiusTarget = GetConfiguredToolRadius(toolKind);
            _radiusDelta = _radiusTarget - _radiusOriginal;
            float ghostScaleValue = (_radiusOriginal > 0.001f) ? (_radiusTarget / _radiusOriginal) : 1f;
            _radiusGhostScale = new Vector3(ghostScaleValue, ghostScaleValue, ghostScaleValue);
        }

        /// <summary>
        /// Puts the shared radius state back to its inactive defaults; the placement prefix does
        /// nothing while _radiusToolActive is false.
        /// </summary>
        private static void ResetRadiusToolState(Player player)
        {
            _radiusToolActive = false;
            _radiusOriginal = 0f;
            _radiusTarget = 0f;
            _radiusDelta = 0f;
            _radiusGhostScale = Vector3.one;
            _radiusSelectedPieceId = 0;
            _radiusToolKind = TerrainToolKind.None;
        }

        private static void ApplyRadiusDeltaToTerrainOp(TerrainOp terrainOp, float delta)
        {
            if (terrainOp == null)
            {
                return;
            }

            if (terrainOp.m_settings.m_level)
            {
                terrainOp.m_settings.m_levelRadius = ModifyTerrainRadius(terrainOp.m_settings.m_levelRadius, delta);
            }
            if (terrainOp.m_settings.m_raise)
            {
                terrainOp.m_settings.m_raiseRadius = ModifyTerrainRadius(terrainOp.m_settings.m_raiseRadius, delta);
            }
            if (terrainOp.m_settings.m_smooth)
            {
                terrainOp.m_settings.m_smoothRadius = ModifyTerrainRadius(terrainOp.m_settings.m_smoothRadius, delta);
            }
            if (terrainOp.m_settings.m_paintCleared)
            {
                terrainOp.m_settings.m_paintRadius = ModifyTerrainRadius(terrainOp.m_settings.m_paintRadius, delta);
            }
        }

        /// <summary>
        /// Writes the clamped radius to the entry for the given tool; None, or a missing entry,
        /// changes nothing.
        /// </summary>
        private void SetConfiguredToolRadius(TerrainToolKind kind, float radius)
        {
            radius = Mathf.Clamp(radius, 2f, 20f);
            if (kind == TerrainToolKind.Hoe && _hoeRadius != null)
            {
                _hoeRadius.Value = radius;
            }
            else if (kind == TerrainToolKind.Cultivator && _cultivatorRadius != null)
            {
                _cultivatorRadius.Value = radius;
            }
        }

        /// <summary>
        /// Clamped config value for the tool, and 2 m for None or a missing entry.
        /// </summary>
        private float GetConfiguredToolRadius(TerrainToolKind kind)
        {
            if (kind == TerrainToolKind.Hoe)
            {
                return Mathf.Clamp(_hoeRadius != null ? _hoeRadius.Value : 2f, 2f, 20f);
            }
            if (kind == TerrainToolKind.Cultivator)
            {
                return Mathf.Clamp(_cultivatorRadius != null ? _cultivatorRadius.Value : 2f, 2f, 20f);
            }
            return 2f;
        }

        /// <summary>
        /// Exceptions and a missing GetRightItem handle fall through to the next source; if the
        /// current-weapon lookup also throws, the result is null.
        /// </summary>
        private static ItemDrop.ItemData GetEquippedTerrainToolItem(Player player)
        {
            if (player == null)
            {
                return null;
            }

            // Prefer the right-hand item; fall back to the current weapon.
            try
            {
                if (_getRightItemMethod != null)
                {
                    ItemDrop.ItemData rightItem = _getRightItemMethod.Invoke(player, null) as ItemDrop.ItemData;
                    if (rightItem != null)
                    {
                        return rightItem;
                    }
                }
            }
            catch
            {
            }

            try
            {
                return player.GetCurrentWeapon();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Matches the drop prefab name, the shared item name and the piece table name, ignoring
        /// case. Cultivator is tested first, so a name containing both words counts as Cultivator;
        /// any name containing "hoe" otherwise counts as Hoe.
        /// </summary>
        private static TerrainToolKind GetTerrainToolKind(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return TerrainToolKind.None;
            }

            string dropName = "";
            try { if (item.m_dropPrefab != null) dropName = item.m_dropPrefab.name ?? ""; } catch { }
            string sharedName = item.m_shared.m_name ?? "";
            string pieceTableName = "";
            try { if (item.m_shared.m_buildPieces != null) pieceTableName = item.m_shared.m_buildPieces.name ?? ""; } catch { }

            if (ContainsIgnoreCase(dropName, "cultivator") || ContainsIgnoreCase(sharedName, "cultivator") || ContainsIgnoreCase(pieceTableName, "cultivator"))
            {
                return TerrainToolKind.Cultivator;
            }
            if (ContainsIgnoreCase(dropName, "hoe") || ContainsIgnoreCase(sharedName, "hoe") || ContainsIgnoreCase(pieceTableName, "hoe"))
            {
                return TerrainToolKind.Hoe;
            }
            return TerrainToolKind.None;
        }

        /// <summary>
        /// Ordinal, case-insensitive substring test that is false for a null or empty value.
        /// </summary>
        private static bool ContainsIgnoreCase(string value, string text)
        {
            return !string.IsNullOrEmpty(value) && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Largest radius among the enabled level, raise, smooth and paint settings, true only when
        /// it exceeds 0.001. Example: level on at 2, smooth on at 3 and raise off at 10 give 3.
        /// </summary>
        private static bool TryGetMaximumRadius(TerrainOp terrainOp, out float maximumRadius)
        {
            maximumRadius = 0f;
            if (terrainOp == null)
            {
                return false;
            }
            if (terrainOp.m_settings.m_level)
            {
                maximumRadius = Mathf.Max(maximumRadius, terrainOp.m_settings.m_levelRadius);
            }
            if (terrainOp.m_settings.m_raise)
            {
                maximumRadius = Mathf.Max(maximumRadius, terrainOp.m_settings.m_raiseRadius);
            }
            if (terrainOp.m_settings.m_smooth)
            {
                maximumRadius = Mathf.Max(maximumRadius, terrainOp.m_settings.m_smoothRadius);
            }
            if (terrainOp.m_settings.m_paintCleared)
            {
                maximumRadius = Mathf.Max(maximumRadius, terrainOp.m_settings.m_paintRadius);
            }
            return maximumRadius > 0.001f;
        }

        private static float ModifyTerrainRadius(float radius, float delta)
        {
            return Mathf.Clamp(radius + delta, 0.5f, 20f);
        }

        private static void RefreshRadiusGhostScale(Player player)
        {
            if (!_radiusToolActive || player == null)
            {
                return;
            }
            SetPlacementGhostScale(player, _radiusGhostScale);
        }

        private static void SetPlacementGhostScale(Player player, Vector3 scale)
        {
            if (player == null || _placementGhostField == null)
            {
                return;
            }

            try
            {
                GameObject ghost = _placementGhostField.GetValue(player) as GameObject;
                if (ghost == null)
                {
                    return;
                }

                Transform ghostOnly = ghost.transform.Find("_GhostOnly");
                if (ghostOnly == null)
                {
                    ghostOnly = ghost.transform;
                }

                Component[] components = ghostOnly.GetComponentsInChildren<Component>(true);
                for (int i = 0; i < components.Length; i++)
                {
                    Component component = components[i];
                    if (component == null || !string.Equals(component.GetType().Name, "ParticleSystem", StringComparison.Ordinal))
                    {
                        continue;
                    }

                    component.transform.localScale = scale;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// True only on the frame the main key goes down while every modifier is held; other keys
        /// are ignored. Holding the key fires once, so each press moves the radius by a single
        /// step.
        /// </summary>
        private static bool ShortcutIsDown(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None || !Input.GetKeyDown(main))
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the shared Harmony instance and prefixes every Player.SetControls overload that
        /// has a Vector3 parameter named movedir, because Harmony binds the prefix's parameter by
        /// that name. Overloads that fail to patch are skipped, and the number patched is logged.
        /// </summary>
        private void PatchMovementControls()
        {
            try
            {
                _harmony = new Harmony(PluginGuid);
                MethodInfo prefix = AccessTools.Method(typeof(FlattenheimPlugin), "PlayerSetControlsPrefix");
                MethodInfo[] methods = typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                int patched = 0;
                for (int i = 0; i < methods.Length; i++)
                {
                    MethodInfo method = methods[i];
                    if (method == null || method.Name != "SetControls")
                    {
                        continue;
                    }
                    ParameterInfo[] parameters = method.GetParameters();
                    bool hasMoveDir = false;
                    for (int p = 0; p < parameters.Length; p++)
                    {
                        if (parameters[p].Name == "movedir" && parameters[p].ParameterType == typeof(Vector3))
                        {
                            hasMoveDir = true;
                            break;
                        }
                    }
                    if (!hasMoveDir)
                    {
                        continue;
                    }
                    try
                    {
                        _harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                        patched += 1;
                    }
                    catch
                    {
                    }
                }
                Logger.LogInfo("Flattenheim grid movement hooked to " + patched.ToString() + " Player.SetControls method(s).");
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not initialize grid movement: " + ex.Message);
            }
        }

        /// <summary>
        /// While the local player holds the flatten key with a pickaxe and grid movement is on,
        /// rewrites movedir so the resulting world motion points to the nearest of the eight
        /// compass directions at the same input strength. It turns the look-relative input into a
        /// world vector, snaps its heading to 45°, and projects the result back onto the same look
        /// frame.
        /// </summary>
        private static void PlayerSetControlsPrefix(Player __instance, ref Vector3 movedir)
        {
            FlattenheimPlugin plugin = _instance;
            if (plugin == null || plugin._enabled == null || !plugin._enabled.Value || plugin._gridMovement == null || !plugin._gridMovement.Value || __instance == null || __instance != Player.m_localPlayer)
            {
                return;
            }

            ItemDrop.ItemData currentItem = __instance.GetCurrentWeapon();
            if (!IsPickaxe(currentItem))
            {
                return;
            }

            KeyboardShortcut shortcut = plugin._flattenHold != null ? plugin._flattenHold.Value : new KeyboardShortcut(KeyCode.Mouse1);
            if (!ShortcutIsHeld(shortcut))
            {
                return;
            }

            // Input strength is capped at 1, and input of near-zero size is left unchanged.
            Vector2 input = new Vector2(movedir.x, movedir.z);
            float magnitude = Mathf.Clamp01(input.magnitude);
            if (magnitude < 0.001f)
            {
                return;
            }

            Vector3 lookDir = __instance.GetLookDir();
            lookDir.y = 0f;
            // When the look direction has almost no horizontal part, the body's forward axis is
            // used instead.
            if (lookDir.sqrMagnitude < 0.001f)
            {
                lookDir = __instance.transform.forward;
                lookDir.y = 0f;
            }
            lookDir.Normalize();

            // Horizontal perpendicular of the look direction; looking along (0, 0, 1) gives (1, 0,
            // 0).
            Vector3 right = Vector3.Cross(Vector3.up, lookDir);
            right.Normalize();

            Vector3 inputWorld = (lookDir * movedir.z) + (right * movedir.x);
            inputWorld.y = 0f;
            if (inputWorld.sqrMagnitude < 0.001f)
            {
                return;
            }
            inputWorld.Normalize();

            // Heading is measured from +z toward +x. Example: looking 30° from +z and pressing
            // forward gives 30°, rounded to 45°. The snapped vector (0.707, 0, 0.707) maps back to
            // movedir.z 0.966 and movedir.x 0.259, a small strafe that offsets the camera's turn.
            float angle = Mathf.Atan2(inputWorld.x, inputWorld.z) * Mathf.Rad2Deg;
            float snappedAngle = Mathf.Round(angle / 45f) * 45f;
            float rad = snappedAngle * Mathf.Deg2Rad;
            Vector3 snappedWorld = new Vector3(Mathf.Sin(rad), 0f, Mathf.Cos(rad)) * magnitude;

            movedir.x = Vector3.Dot(snappedWorld, right);
            movedir.z = Vector3.Dot(snappedWorld, lookDir);
            movedir.y = 0f;
        }

        /// <summary>
        /// Looks up the private TerrainComp fields and Save(bool). It returns early only when the
        /// heightmap, level-delta and Save handles are all present; otherwise every call repeats
        /// the lookups.
        /// </summary>
        private static void CacheTerrainMembers()
        {
            if (_fieldHmap != null && _fieldLevelDelta != null && _saveMethod != null)
            {
                return;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            _fieldHmap = typeof(TerrainComp).GetField("m_hmap", flags);
            _fieldSize = typeof(TerrainComp).GetField("m_size", flags);
            _fieldLevelDelta = typeof(TerrainComp).GetField("m_levelDelta", flags);
            _fieldSmoothDelta = typeof(TerrainComp).GetField("m_smoothDelta", flags);
            _fieldModifiedHeight = typeof(TerrainComp).GetField("m_modifiedHeight", flags);
            _fieldPaintMask = typeof(TerrainComp).GetField("m_paintMask", flags);
            _fieldModifiedPaint = typeof(TerrainComp).GetField("m_modifiedPaint", flags);
            _fieldNview = typeof(TerrainComp).GetField("m_nview", flags);
            _saveMethod = typeof(TerrainComp).GetMethod("Save", flags, null, new Type[] { typeof(bool) }, null);
        }

        /// <summary>
        /// Logs the first backend warning only; later messages are dropped silently.
        /// </summary>
        private void LogBackendError(string message)
        {
            if (_loggedBackendError)
            {
                return;
            }
            _loggedBackendError = true;
            Logger.LogWarning("Flattenheim terrain backend: " + message);
        }

        /// <summary>
        /// Builds the flatten outline once in Awake: a hidden LineRenderer root with its own
        /// material, left inactive. An error only logs, leaving _previewLine null so UpdatePreview
        /// does nothing.
        /// </summary>
        private void CreatePreviewObjects()
        {
            try
            {
                _previewRoot = new GameObject("FlattenheimPreview");
                _previewRoot.hideFlags = HideFlags.HideAndDontSave;
                _previewLine = _previewRoot.AddComponent<LineRenderer>();
                _previewLine.useWorldSpace = true;
                _previewLine.loop = false;
                _previewLine.startWidth = 0.06f;
                _previewLine.endWidth = 0.06f;
                _previewLine.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _previewLine.receiveShadows = false;
                _previewLine.numCornerVertices = 2;
                _previewLine.numCapVertices = 0;

                Shader shader = Shader.Find("Sprites/Default");
                if (shader == null)
                {
                    shader = Shader.Find("Unlit/Color");
                }
                _previewMaterial = new Material(shader);
                _previewMaterial.hideFlags = HideFlags.HideAndDontSave;
                _previewMaterial.color = new Color(1f, 0.95f, 0.6f, 0.95f);
                _previewLine.material = _previewMaterial;
                _previewLine.startColor = _previewMaterial.color;
                _previewLine.endColor = _previewMaterial.color;
                SetPreviewVisible(false);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Could not create preview objects: " + ex.Message);
            }
        }

        private void DestroyPreviewObjects()
        {
            if (_previewMaterial != null)
            {
                Destroy(_previewMaterial);
                _previewMaterial = null;
            }

            if (_previewRoot != null)
            {
                Destroy(_previewRoot);
                _previewRoot = null;
                _previewLine = null;
            }
        }

        /// <summary>
        /// Outlines the flatten area at the ground height under the snapped centre plus 0.08 m, so
        /// the line is flat and does not follow slopes. Square uses five corner points to close the
        /// loop; Circle uses 49 points for 48 segments.
        /// </summary>
        private void UpdatePreview(Vector3 snappedCenter, float size, FlattenShape shape)
        {
            if (_previewLine == null)
            {
                return;
            }

            float y = ZoneSystem.instance.GetGroundHeight(snappedCenter) + 0.08f;
            if (shape == FlattenShape.Square)
            {
                float half = size * 0.5f;
                _previewLine.positionCount = 5;
                _previewLine.SetPosition(0, new Vector3(snappedCenter.x - half, y, snappedCenter.z - half));
                _previewLine.SetPosition(1, new Vector3(snappedCenter.x - half, y, snappedCenter.z + half));
                _previewLine.SetPosition(2, new Vector3(snappedCenter.x + half, y, snappedCenter.z + half));
                _previewLine.SetPosition(3, new Vector3(snappedCenter.x + half, y, snappedCenter.z - half));
                _previewLine.SetPosition(4, new Vector3(snappedCenter.x - half, y, snappedCenter.z - half));
            }
            else
            {
                float radius = size * 0.5f;
                _previewLine.positionCount = 49;
                for (int i = 0; i <= 48; i++)
                {
                    float angle = (i / 48f) * Mathf.PI * 2f;
                    _previewLine.SetPosition(
                        i,
                        new Vector3(
                            snappedCenter.x + Mathf.Cos(angle) * radius,
                            y,
                            snappedCenter.z + Mathf.Sin(angle) * radius));
                }
            }
            SetPreviewVisible(true);
        }

        private void SetPreviewVisible(bool visible)
        {
            if (_previewRoot != null && _previewRoot.activeSelf != visible)
            {
                _previewRoot.SetActive(visible);
            }
        }

        /// <summary>
        /// The main test is the item's skill type. If reading it throws, the item counts as a
        /// pickaxe when its pickaxe damage is above zero, and as not one if that also throws.
        /// </summary>
        private static bool IsPickaxe(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return false;
            }
            try
            {
                return item.m_shared.m_skillType == Skills.SkillType.Pickaxes;
            }
            catch
            {
                try
                {
                    return item.GetDamage().m_pickaxe > 0f;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Mouse buttons 0 to 2 are read with GetMouseButton and every other key with GetKey; then
        /// every modifier must be held too, while other keys are ignored.
        /// </summary>
        private static bool ShortcutIsHeld(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            if (main == KeyCode.None)
            {
                return false;
            }
            bool mainHeld;
            if (main == KeyCode.Mouse1)
            {
                mainHeld = Input.GetMouseButton(1);
            }
            else if (main == KeyCode.Mouse0)
            {
                mainHeld = Input.GetMouseButton(0);
            }
            else if (main == KeyCode.Mouse2)
            {
                mainHeld = Input.GetMouseButton(2);
            }
            else
            {
                mainHeld = Input.GetKey(main);
            }
            if (!mainHeld)
            {
                return false;
            }

            foreach (KeyCode modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        private static Vector3 GetSnappedCenter(Vector3 playerPosition)
        {
            float gridX = Mathf.Round(playerPosition.x / GridSize) * GridSize;
            float gridZ = Mathf.Round(playerPosition.z / GridSize) * GridSize;
            return new Vector3(gridX, playerPosition.y, gridZ);
        }

        /// <summary>
        /// Distance in the x–z plane only, ignoring height.
        /// </summary>
        private static float HorizontalDistance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }
    }
}
