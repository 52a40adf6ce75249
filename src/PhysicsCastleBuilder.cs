/*
 * Defines the JSON save records for bricks and flags, and the runtime behaviours that keep a built
 * structure standing or bring it down. BuilderStructure keeps a list of its bricks. A support
 * scan, either all at once or spread over frames, turns any static brick with nothing static below
 * it into a falling dynamic body, and repeats passes so collapses cascade upward. Wall structures
 * also sample nearby characters and ask the plugin to collapse the lowest pressed brick when a
 * crowd lingers. BuilderBrick wraps one rigidbody, forwards collisions to the plugin and
 * unregisters itself on destruction. The flag classes build and animate a cloth mesh and drop the
 * flag pole when its support brick moves or vanishes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PhysicsCastleBuilder
{
    /// <summary>
    /// Root save record. dataVersion and brickCount carry no Required attribute, so they read as 0
    /// when missing. Json.NET rejects the whole file if bricks is absent or null.
    /// </summary>
    [System.Serializable]
    public sealed class PhysicsCastleStructureSaveData
    {
        public int dataVersion;
        public int brickCount;

        [JsonProperty(Required = Required.Always)]
        public PhysicsCastleBrickSaveData[] bricks;

        /// <summary>
        /// Optional, so a save without flags still loads.
        /// </summary>
        public PhysicsCastleFlagSaveData[] flags;
    }

    /// <summary>
    /// position and rotation are the placement origin and rotation BuildFlag takes; isBlue reads
    /// as false (Red) when absent.
    /// </summary>
    [System.Serializable]
    public sealed class PhysicsCastleFlagSaveData
    {
        public Vector3 position;
        public Quaternion rotation;
        public bool isBlue;
    }

    /// <summary>
    /// Per-brick save record. A missing position, rotation, scale, isDynamic or structureIndex
    /// fails deserialization. The curved-tower flag and the raised-deck fields are optional and
    /// fall back to false or zero. A zero raisedDeckWallForward is replaced by Vector3.forward if
    /// it is passed to ConfigureRaisedDeckBridgeSupport.
    /// </summary>
    [System.Serializable]
    public sealed class PhysicsCastleBrickSaveData
    {
        [JsonProperty(Required = Required.Always)]
        public Vector3 position;

        [JsonProperty(Required = Required.Always)]
        public Quaternion rotation;

        [JsonProperty(Required = Required.Always)]
        public Vector3 scale;

        [JsonProperty(Required = Required.Always)]
        public bool isDynamic;

        public bool isCurvedTowerSegment;

        [JsonProperty(Required = Required.Always)]
        public int structureIndex;

        public bool raisedDeckBridgeSupportEnabled;
        public Vector3 raisedDeckLeftWallLine;
        public Vector3 raisedDeckRightWallLine;
        public Vector3 raisedDeckWallForward;
        public float raisedDeckCenterY;
    }

    /// <summary>
    /// Owns one group of bricks and decides when its static bricks lose support or are pushed over
    /// by a crowd. All collapses happen through BuilderBrick.SetDynamic or the plugin.
    /// </summary>
    public sealed class BuilderStructure : MonoBehaviour
    {
        /// <summary>
        /// Probe points in the brick's local XZ plane: the centre plus four points at ±0.36 of the
        /// unit cube. After scaling they sit inside each face, at 72% of the half-extent.
        /// HasStaticSupportBelow needs at least two of them to find support.
        /// </summary>
        private static readonly Vector2[] SupportProbeSamples =
        {
            new Vector2(0f, 0f),
            new Vector2(-0.36f, -0.36f),
            new Vector2(0.36f, -0.36f),
            new Vector2(-0.36f, 0.36f),
            new Vector2(0.36f, 0.36f)
        };

        /// <summary>
        /// Shared by every structure. Each query reads its hits before the next raycast overwrites
        /// the buffer.
        /// </summary>
        private static readonly RaycastHit[] SupportRaycastBuffer = new RaycastHit[64];

        private readonly Collider[] crowdOverlapBuffer = new Collider[64];
        /// <summary>
        /// Holds instance IDs of hierarchy roots, so a character with many colliders counts once
        /// per crowd scan.
        /// </summary>
        private readonly HashSet<int> crowdUnitRoots = new HashSet<int>();
        /// <summary>
        /// Copy of the brick list taken when an incremental scan starts. Register, RemoveBrick and
        /// destroyed bricks during the yielded frames therefore do not shift what is walked. Bricks
        /// registered mid-scan are not checked in that run.
        /// </summary>
        private readonly List<BuilderBrick> supportScanSnapshot = new List<BuilderBrick>();
        /// <summary>
        /// Static bricks near the deck's support level, rebuilt at the start of every scan and read
        /// by HasStaticRaisedDeckSupport.
        /// </summary>
        private readonly List<BuilderBrick> raisedDeckSupportCandidates = new List<BuilderBrick>();
        /// <summary>
        /// Lets only one incremental scan run per structure. A second start exits at once.
        /// </summary>
        private bool incrementalSupportScanRunning;

        private readonly List<BuilderBrick> bricks = new List<BuilderBrick>();
        private PhysicsCastleBuilderPlugin plugin;
        private int placementLayer;
        /// <summary>
        /// Pressure accumulator: rises 0.45 per crowded sample, falls 0.35 per quiet one, and
        /// triggers a collapse at 1.8.
        /// </summary>
        private float crowdPressureSeconds;
        private float lastCrowdScanTime;

        private bool raisedDeckBridgeSupportEnabled;
        private Vector3 raisedDeckLeftWallLine;
        private Vector3 raisedDeckRightWallLine;
        /// <summary>
        /// Kept unit length: it starts as Vector3.forward and is normalized in
        /// ConfigureRaisedDeckBridgeSupport.
        /// </summary>
        private Vector3 raisedDeckWallForward = Vector3.forward;
        private float raisedDeckCenterY;

        public bool RaisedDeckBridgeSupportEnabled
        {
            get { return raisedDeckBridgeSupportEnabled; }
        }

        public Vector3 RaisedDeckLeftWallLine
        {
            get { return raisedDeckLeftWallLine; }
        }

        public Vector3 RaisedDeckRightWallLine
        {
            get { return raisedDeckRightWallLine; }
        }

        public Vector3 RaisedDeckWallForward
        {
            get { return raisedDeckWallForward; }
        }

        public float RaisedDeckCenterY
        {
            get { return raisedDeckCenterY; }
        }

        /// <summary>
        /// Stores the plugin used for unregistering bricks and crowd collapses. Methods check it
        /// for null, so a structure without an owner still runs support scans.
        /// </summary>
        public void Initialize(PhysicsCastleBuilderPlugin owner, int groundLayer)
        {
            plugin = owner;
            placementLayer = groundLayer;
        }

        /// <summary>
        /// Switches the deck test on; nothing shown switches it off again. Each wall line is a
        /// point on its wall, and the along-wall offset is measured from the left one. A forward
        /// vector such as (0,0,0.01) has a squared length of 0.0001, under 0.001, so
        /// Vector3.forward is used instead of normalizing noise.
        /// </summary>
        public void ConfigureRaisedDeckBridgeSupport(
            Vector3 leftWallLine,
            Vector3 rightWallLine,
            Vector3 wallForward,
            float deckCenterY)
        {
            raisedDeckBridgeSupportEnabled = true;
            raisedDeckLeftWallLine = leftWallLine;
            raisedDeckRightWallLine = rightWallLine;
            raisedDeckWallForward = wallForward.sqrMagnitude > 0.001f
                ? wallForward.normalized
                : Vector3.forward;
            raisedDeckCenterY = deckCenterY;
        }

        /// <summary>
        /// Ignores null and bricks already present. Contains is a linear scan, so registering n
        /// bricks costs O(n²) comparisons.
        /// </summary>
        public void Register(BuilderBrick brick)
        {
            if (brick != null && !bricks.Contains(brick))
                bricks.Add(brick);
        }

        /// <summary>
        /// Clears the brick's structure reference last, so its later OnDestroy does not call
        /// UnregisterDestroyedBrick on this structure again.
        /// </summary>
        public void RemoveBrick(BuilderBrick brick)
        {
            if (brick == null)
                return;

            bricks.Remove(brick);
            if (plugin != null)
                plugin.UnregisterBrick(brick);
            brick.DetachStructure();
        }

        /// <summary>
        /// Called from BuilderBrick.OnDestroy. It leaves the brick's structure field alone because
        /// the brick is already being destroyed.
        /// </summary>
        internal void UnregisterDestroyedBrick(BuilderBrick brick)
        {
            bricks.Remove(brick);

            if (plugin != null)
                plugin.UnregisterBrick(brick);
        }

        /// <summary>
        /// Synchronous scan. Dynamic bricks never count as support, so each collapse can expose the
        /// brick above. Example with bricks listed top, middle, bottom and the ground under the
        /// bottom one removed: pass 1 drops the bottom, pass 2 the middle, pass 3 the top, and pass
        /// 4 changes nothing and ends. Chains needing more than 32 passes are left for the next
        /// call.
        /// </summary>
        public void CheckUnsupportedBricks()
        {
            RebuildRaisedDeckSupportCandidates();
            // Pushes pending transform changes into the physics scene so the raycasts below see
            // current brick positions.
            Physics.SyncTransforms();

            bool changed = true;
            int pass = 0;
            while (changed && pass < 32)
            {
                changed = false;
                pass++;

                for (int i = 0; i < bricks.Count; i++)
                {
                    BuilderBrick brick = bricks[i];
                    // A brick that is already dynamic is falling and is not rechecked.
                    if (brick == null || brick.IsDynamic || HasStaticSupportBelow(brick))
                        continue;

                    brick.SetDynamic(true);
                    changed = true;
                }

                if (changed)
                    Physics.SyncTransforms();
            }
        }

        /// <summary>
        /// Same cascade as CheckUnsupportedBricks, spread across frames. At least 8 bricks are
        /// checked per frame: checksPerFrame 3 becomes 8, while 100 stays 100. The finally block
        /// clears the snapshot and the running flag when the iterator completes or is disposed.
        /// </summary>
        public IEnumerator CheckUnsupportedBricksIncremental(int checksPerFrame)
        {
            if (incrementalSupportScanRunning || bricks.Count == 0)
                yield break;

            incrementalSupportScanRunning = true;
            try
            {
                supportScanSnapshot.Clear();
                for (int i = 0; i < bricks.Count; i++)
                {
                    if (bricks[i] != null)
                        supportScanSnapshot.Add(bricks[i]);
                }

                RebuildRaisedDeckSupportCandidates();
                Physics.SyncTransforms();
                int budget = Mathf.Max(8, checksPerFrame);

                // Repeat until a full pass does not collapse anything. Each collapsed brick can
                // reveal another brick that no longer has static support under it.
                bool changed = true;
                int pass = 0;
                while (changed && pass < 32)
                {
                    changed = false;
                    pass++;
                    // Reset at each pass, so checks left at the end of one pass and the start of
                    // the next can share a frame. Null and dynamic entries still use up budget.
                    int checksThisFrame = 0;

                    for (int i = 0; i < supportScanSnapshot.Count; i++)
                    {
                        BuilderBrick brick = supportScanSnapshot[i];
                        if (brick != null && !brick.IsDynamic && !HasStaticSupportBelow(brick))
                        {
                            brick.SetDynamic(true);
                            changed = true;
                        }

                        checksThisFrame++;
                        if (checksThisFrame >= budget)
                        {
                            checksThisFrame = 0;
                            yield return null;
                            // Unity's overloaded equality reports true once this component has
                            // been destroyed. The scan stops instead of touching a dead structure.
                            if (this == null)
                                yield break;
                        }
                    }

                    if (changed)
                        Physics.SyncTransforms();
                }
            }
            finally
            {
                supportScanSnapshot.Clear();
                incrementalSupportScanRunning = false;
            }
        }

        /// <summary>
        /// Deck supports are expected one unit below the deck centre. For raisedDeckCenterY 5.0 the
        /// level is 4.5, and static bricks with y between 4.2 and 4.8 qualify. The list stays empty
        /// while deck mode is off.
        /// </summary>
        private void RebuildRaisedDeckSupportCandidates()
        {
            raisedDeckSupportCandidates.Clear();
            if (!raisedDeckBridgeSupportEnabled)
                return;

            float deckLevel = raisedDeckCenterY - 0.5f;
            for (int i = 0; i < bricks.Count; i++)
            {
                BuilderBrick brick = bricks[i];
                if (brick == null || brick.IsDynamic)
                    continue;

                if (Mathf.Abs(brick.transform.position.y - deckLevel) > 0.30f)
                    continue;

                raisedDeckSupportCandidates.Add(brick);
            }
        }

        /// <summary>
        /// A brick whose collider is missing or disabled reports no support, so the scans turn it
        /// dynamic. Bricks within 0.12 of the deck centre height use the two-wall test instead of
        /// raycasts.
        /// </summary>
        private bool HasStaticSupportBelow(BuilderBrick brick)
        {
            Collider ownCollider = brick ? brick.CachedCollider : null;
            if (ownCollider == null || !ownCollider.enabled)
                return false;

            if (raisedDeckBridgeSupportEnabled && Mathf.Abs(brick.transform.position.y - raisedDeckCenterY) <= 0.12f)
                return HasRaisedDeckBridgeSupport(brick);

            Vector3 size = brick.transform.localScale;
            // Local y just above the bottom face. Dividing 0.035 by scale.y makes the start 0.035
            // above the face once TransformPoint applies the brick's scale, with an unscaled
            // parent. For scale.y 0.5: -0.5 + 0.07 = -0.43 local, 0.215 below centre, 0.035 above
            // the face at -0.25. The 0.01 floor avoids dividing by zero for flat bricks.
            float probeBase = -0.5f + 0.035f / Mathf.Max(0.01f, Mathf.Abs(size.y));
            int supportingSamples = 0;

            for (int n = 0; n < SupportProbeSamples.Length; n++)
            {
                Vector2 localSample = SupportProbeSamples[n];
                Vector3 localOrigin = new Vector3(localSample.x, probeBase, localSample.y);
                Vector3 origin = brick.transform.TransformPoint(localOrigin);

                // The rays run 0.24 downward over all layers and ignore triggers, so they reach
                // about 0.2 below the bottom face.
                int hitCount = Physics.RaycastNonAlloc(
                    origin,
                    Vector3.down,
                    SupportRaycastBuffer,
                    0.24f,
                    ~0,
                    QueryTriggerInteraction.Ignore);

                // The preallocated buffer can contain only the nearest requested hits.
                // If it fills completely, use the rare allocating fallback so a static
                // support below unrelated bricks is not ignored during collapse checks.
                if (hitCount == SupportRaycastBuffer.Length)
                {
                    RaycastHit[] allHits = Physics.RaycastAll(
                        origin,
                        Vector3.down,
                        0.24f,
                        ~0,
                        QueryTriggerInteraction.Ignore);
                    if (HasEligibleSupportHit(allHits, allHits.Length, ownCollider, brick))
                    {
                        supportingSamples++;
                        // Stops as soon as two probe points are supported; the remaining rays are
                        // skipped.
                        if (supportingSamples >= 2)
                            return true;
                    }
                    continue;
                }

                if (HasEligibleSupportHit(SupportRaycastBuffer, hitCount, ownCollider, brick))
                {
                    supportingSamples++;
                    if (supportingSamples >= 2)
                        return true;
                }
            }

            // A fractional brick scale can mathematically leave its corner sample just above
            // its own support surface. At least two supporting rays provide enough clearance.
            return supportingSamples >= 2;
        }

        /// <summary>
        /// Raycast hits are not sorted, so any one acceptable hit counts. The filters reject, in
        /// order: the brick's own or disabled or trigger colliders, other colliders under the same
        /// brick, dynamic bricks, character colliders, and free non-kinematic bodies that are not
        /// bricks. Static geometry, kinematic bodies and static bricks all count as support.
        /// </summary>
        private bool HasEligibleSupportHit(
            RaycastHit[] hits,
            int hitCount,
            Collider ownCollider,
            BuilderBrick brick)
        {
            for (int i = 0; i < hitCount; i++)
            {
                Collider hit = hits[i].collider;
                if (hit == null || hit == ownCollider || !hit.enabled || hit.isTrigger)
                    continue;

                BuilderBrick hitBrick = hit.GetComponentInParent<BuilderBrick>();
                if (hitBrick == brick)
                    continue;

                // A neighbouring dynamic brick is never a reliable load path. It can settle in
                // an overlapping state while the original support below is being removed.
                if (hitBrick != null && hitBrick.IsDynamic)
                    continue;

                if (IsUnitCollider(hit))
                    continue;

                Rigidbody hitBody = hit.attachedRigidbody;
                if (hitBody != null && !hitBody.isKinematic && hitBrick == null)
                    continue;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Projects the deck brick onto the wall direction and requires a static support on both
        /// walls at that same distance. Example: left line (0,5,0), right line (4,5,0), forward
        /// (0,0,1), brick at (2,5,3) gives along = 3. Supports are then needed near (0,5,3) and
        /// (4,5,3) at a height of about 4.5.
        /// </summary>
        private bool HasRaisedDeckBridgeSupport(BuilderBrick deckBrick)
        {
            float along = Vector3.Dot(
                deckBrick.transform.position - raisedDeckLeftWallLine,
                raisedDeckWallForward);
            Vector3 leftPoint = raisedDeckLeftWallLine + raisedDeckWallForward * along;
            Vector3 rightPoint = raisedDeckRightWallLine + raisedDeckWallForward * along;
            float expectedCenterY = raisedDeckCenterY - 0.5f;
            return HasStaticRaisedDeckSupport(leftPoint, expectedCenterY) &&
                HasStaticRaisedDeckSupport(rightPoint, expectedCenterY);
        }

        /// <summary>
        /// A candidate supports the point when its height is within 0.30 of the expected level and
        /// it lies within 0.6 horizontally (0.36 is 0.6 squared). IsDynamic is checked again
        /// because candidates collapse during the scan that built the list.
        /// </summary>
        private bool HasStaticRaisedDeckSupport(Vector3 point, float expectedCenterY)
        {
            for (int i = 0; i < raisedDeckSupportCandidates.Count; i++)
            {
                BuilderBrick candidate = raisedDeckSupportCandidates[i];
                if (candidate == null || candidate.IsDynamic)
                    continue;

                Vector3 candidatePosition = candidate.transform.position;
                if (Mathf.Abs(candidatePosition.y - expectedCenterY) > 0.30f)
                    continue;

                Vector3 horizontal = candidatePosition - point;
                horizontal.y = 0f;
                if (horizontal.sqrMagnitude <= 0.36f)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Runs at most every 0.45 unscaled seconds, and only for structures whose GameObject name
        /// contains "Wall". It counts distinct characters touching any static brick and remembers
        /// the lowest touched brick. Example: four crowded samples in a row give 0.45, 0.9, 1.35
        /// and 1.8, so the plugin collapses that brick and the pressure resets to 0. One quiet
        /// sample in between only removes 0.35.
        /// </summary>
        public void CheckCrowdPressure()
        {
            if (plugin == null || bricks.Count == 0)
                return;

            // Sample occasionally. Physics.SyncTransforms would be expensive every frame.
            if (Time.unscaledTime - lastCrowdScanTime < 0.45f)
                return;
            lastCrowdScanTime = Time.unscaledTime;

            if (name.IndexOf("Wall", StringComparison.OrdinalIgnoreCase) < 0)
                return;

            crowdUnitRoots.Clear();
            BuilderBrick lowest = null;
            float lowestY = float.MaxValue;

            for (int i = 0; i < bricks.Count; i++)
            {
                BuilderBrick brick = bricks[i];
                if (brick == null || brick.IsDynamic)
                    continue;

                Collider brickCollider = brick.CachedCollider;
                if (brickCollider == null || !brickCollider.enabled)
                    continue;

                Bounds bounds = brickCollider.bounds;
                // Collider bounds are a world-space axis-aligned box, so the identity rotation
                // matches them. The box grows by 0.18 horizontally and 0.14 vertically to catch
                // characters pressing against the faces.
                Vector3 halfExtents = bounds.extents + new Vector3(0.18f, 0.14f, 0.18f);
                int overlapCount = Physics.OverlapBoxNonAlloc(
                    bounds.center,
                    halfExtents,
                    crowdOverlapBuffer,
                    Quaternion.identity,
                    ~0,
                    QueryTriggerInteraction.Ignore);
                Collider[] overlaps = crowdOverlapBuffer;

                // Crowded walls can contain more nearby colliders than the preallocated
                // buffer. An allocating fallback is rare; missing the first units hitting a
                // wall is not acceptable for stampede detection.
                if (overlapCount == crowdOverlapBuffer.Length)
                {
                    overlaps = Physics.OverlapBox(
                        bounds.center,
                        halfExtents,
                        Quaternion.identity,
                        ~0,
                        QueryTriggerInteraction.Ignore);
                    overlapCount = overlaps.Length;
                }

                for (int c = 0; c < overlapCount; c++)
                {
                    Collider hit = overlaps[c];
                    if (hit == null || hit == brickCollider)
                        continue;
                    // Colliders under any brick are skipped, even if an ancestor name also matches
                    // a character keyword.
                    if (hit.GetComponentInParent<BuilderBrick>() != null)
                        continue;
                    if (!IsUnitCollider(hit))
                        continue;

                    // Characters are keyed by hierarchy root, so several characters parented under
                    // one shared root count as one.
                    Transform root = hit.transform.root;
                    if (root == null)
                        continue;

                    crowdUnitRoots.Add(root.GetInstanceID());
                    // Only bricks actually touched by a character can become the collapse start.
                    float brickY = brick.transform.position.y;
                    if (brickY < lowestY)
                    {
                        lowestY = brickY;
                        lowest = brick;
                    }
                }
            }

            if (crowdUnitRoots.Count >= 6)
                crowdPressureSeconds += 0.45f;
            else
                crowdPressureSeconds = Mathf.Max(0f, crowdPressureSeconds - 0.35f);

            if (crowdPressureSeconds >= 1.8f && lowest != null)
            {
                crowdPressureSeconds = 0f;
                plugin.CollapseFromCrowd(lowest);
            }
        }

        /// <summary>
        /// Walks from the collider's transform up to the root and matches any ancestor whose name
        /// contains one of the four keywords, ignoring case. A null collider returns false. The
        /// result excludes characters from support and counts them for crowd pressure.
        /// </summary>
        private static bool IsUnitCollider(Collider collider)
        {
            Transform t = collider ? collider.transform : null;
            while (t != null)
            {
                string n = t.name ?? string.Empty;
                if (n.IndexOf("unit", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("character", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("soldier", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    n.IndexOf("ragdoll", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }

                t = t.parent;
            }

            return false;
        }
    }

    /// <summary>
    /// Destroys its GameObject after a lifetime clamped to 3–45 seconds: 60 becomes 45 and 1
    /// becomes 3. Before Initialize, expireAt is 0 and the object is never removed.
    /// </summary>
    public sealed class BrickDebris : MonoBehaviour
    {
        private float expireAt;

        public void Initialize(float lifetimeSeconds)
        {
            expireAt = Time.time + Mathf.Clamp(lifetimeSeconds, 3f, 45f);
        }

        private void Update()
        {
            if (expireAt > 0f && Time.time >= expireAt)
                Destroy(gameObject);
        }
    }

    /// <summary>
    /// Runtime link between one brick GameObject, its rigidbody and its structure. The structure
    /// reads IsDynamic and CachedCollider during support and crowd scans.
    /// </summary>
    public sealed class BuilderBrick : MonoBehaviour
    {
        private Rigidbody body;
        private Collider cachedCollider;
        private BuilderStructure structure;
        private PhysicsCastleBuilderPlugin plugin;
        private int placementLayer;

        public bool IsDynamic { get; private set; }
        public bool IsCurvedTowerSegment { get; private set; }
        public BuilderStructure Structure { get { return structure; } }

        internal Collider CachedCollider
        {
            get { return cachedCollider; }
        }

        /// <summary>
        /// Records state only and does not reconfigure the rigidbody, so IsDynamic reflects
        /// dynamicState until SetDynamic runs. CachedCollider is the collider on this GameObject,
        /// not on its children.
        /// </summary>
        public void Initialize(Rigidbody rigidbody, bool dynamicState, BuilderStructure owner, int groundLayer, PhysicsCastleBuilderPlugin pluginOwner, bool curvedTowerSegment = false)
        {
            body = rigidbody;
            cachedCollider = GetComponent<Collider>();
            structure = owner;
            placementLayer = groundLayer;
            plugin = pluginOwner;
            IsDynamic = dynamicState;
            IsCurvedTowerSegment = curvedTowerSegment;
        }

        internal void DetachStructure()
        {
            structure = null;
        }

        /// <summary>
        /// Falls back to GetComponent for the body. With no Rigidbody the call does nothing, and
        /// IsDynamic keeps its old value. Falling bricks use continuous detection to limit
        /// tunnelling through neighbours; static ones go kinematic with discrete detection.
        /// </summary>
        public void SetDynamic(bool makeDynamic)
        {
            if (body == null)
                body = GetComponent<Rigidbody>();

            if (body == null)
                return;

            IsDynamic = makeDynamic;
            body.useGravity = true;
            body.isKinematic = !makeDynamic;
            body.collisionDetectionMode = makeDynamic
                ? CollisionDetectionMode.ContinuousDynamic
                : CollisionDetectionMode.Discrete;

            // A body may be asleep, and waking it makes the fall start on the next physics step.
            if (makeDynamic)
                body.WakeUp();
        }

        /// <summary>
        /// Events before Initialize, or without an owner, are dropped.
        /// </summary>
        private void OnCollisionEnter(Collision collision)
        {
            if (plugin != null)
                plugin.HandleBrickCollision(this, collision);
        }

        private void OnTriggerEnter(Collider other)
        {
            if (plugin != null)
                plugin.HandleBrickTrigger(this, other);
        }

        /// <summary>
        /// A brick removed through RemoveBrick has a null structure here, so it is not unregistered
        /// twice.
        /// </summary>
        private void OnDestroy()
        {
            if (structure != null)
                structure.UnregisterDestroyedBrick(this);
        }
    }

    /// <summary>
    /// Builds a 12×6 grid mesh hanging from its origin, from x = 0 to width and from y = 0 down to
    /// -height. Every frame it moves the vertices in sine waves that grow with distance from the x
    /// = 0 edge, so that edge stays attached to the pole.
    /// </summary>
    public sealed class WavingTeamFlag : MonoBehaviour
    {
        private Mesh flagMesh;
        private Vector3[] restVertices;
        private Vector3[] animatedVertices;
        private float flagWidth;
        private float flagHeight;
        private float phase;
        private Material runtimeMaterial;

        public void Initialize(Color color, float width, float height)
        {
            // Sizes are floored at 0.25 by 0.20; the random phase stops neighbouring flags waving
            // in step.
            flagWidth = Mathf.Max(0.25f, width);
            flagHeight = Mathf.Max(0.20f, height);
            phase = UnityEngine.Random.Range(0f, 10f);

            const int columns = 12;
            const int rows = 6;
            // 13 × 7 = 91 vertices. Each of the 72 cells gets two triangles for each side, giving
            // 12 indices per cell and 864 in total.
            int vertexCount = (columns + 1) * (rows + 1);
            restVertices = new Vector3[vertexCount];
            animatedVertices = new Vector3[vertexCount];
            Vector2[] uvs = new Vector2[vertexCount];
            int[] triangles = new int[columns * rows * 12];
            int triangle = 0;

            for (int row = 0; row <= rows; row++)
            {
                for (int column = 0; column <= columns; column++)
                {
                    float x = (float)column / columns;
                    float y = (float)row / rows;
                    int index = row * (columns + 1) + column;
                    // Rows step downward, so the top edge lies on the object's origin and v runs 0
                    // at the top to 1 at the bottom.
                    restVertices[index] = new Vector3(x * flagWidth, -y * flagHeight, 0f);
                    animatedVertices[index] = restVertices[index];
                    uvs[index] = new Vector2(x, y);
                }
            }

            for (int row = 0; row < rows; row++)
            {
                for (int column = 0; column < columns; column++)
                {
                    int topLeft = row * (columns + 1) + column;
                    int topRight = topLeft + 1;
                    int bottomLeft = topLeft + columns + 1;
                    int bottomRight = bottomLeft + 1;

                    // Draw both sides with the same geometry. This avoids back-face culling
                    // making the custom flag disappear from some cameras in standalone Unity.
                    triangles[triangle++] = topLeft;
                    triangles[triangle++] = bottomLeft;
                    triangles[triangle++] = topRight;
                    triangles[triangle++] = topRight;
                    triangles[triangle++] = bottomLeft;
                    triangles[triangle++] = bottomRight;
                    // The same two triangles again with reversed winding form the back face.
                    triangles[triangle++] = topRight;
                    triangles[triangle++] = bottomLeft;
                    triangles[triangle++] = topLeft;
                    triangles[triangle++] = bottomRight;
                    triangles[triangle++] = bottomLeft;
                    triangles[triangle++] = topRight;
                }
            }

            flagMesh = new Mesh();
            flagMesh.name = "PhysicsCastle_WavingFlagMesh";
            flagMesh.vertices = restVertices;
            flagMesh.uv = uvs;
            flagMesh.triangles = triangles;
            flagMesh.RecalculateNormals();
            flagMesh.RecalculateBounds();
            // Marks the mesh for frequent updates, since Update rewrites its vertices every frame.
            flagMesh.MarkDynamic();

            MeshFilter filter = gameObject.AddComponent<MeshFilter>();
            filter.sharedMesh = flagMesh;
            MeshRenderer renderer = gameObject.AddComponent<MeshRenderer>();

            // Tried in order. The first shader that exists and is supported on this device is
            // used.
            string[] shaderCandidates =
            {
                "Unlit/Color",
                "Sprites/Default",
                "Universal Render Pipeline/Unlit",
                "Standard",
                "Diffuse"
            };

            Shader selectedShader = null;
            for (int i = 0; i < shaderCandidates.Length; i++)
            {
                Shader candidate = Shader.Find(shaderCandidates[i]);
                if (candidate != null && candidate.isSupported)
                {
                    selectedShader = candidate;
                    break;
                }
            }

            if (selectedShader != null)
            {
                runtimeMaterial = new Material(selectedShader);
                runtimeMaterial.color = color;

                // Different shaders expose the tint through different color properties. Set
                // every common one, otherwise the shader can render its default colour.
                string[] colorProperties = { "_Color", "_BaseColor", "_MainColor", "_TintColor" };
                for (int i = 0; i < colorProperties.Length; i++)
                {
                    if (runtimeMaterial.HasProperty(colorProperties[i]))
                        runtimeMaterial.SetColor(colorProperties[i], color);
                }

                // Places the cloth in the transparent render queue.
                runtimeMaterial.renderQueue = (int)RenderQueue.Transparent;
                renderer.sharedMaterial = runtimeMaterial;

                if (runtimeMaterial.HasProperty("_Color"))
                    runtimeMaterial.SetColor("_Color", color);
                if (runtimeMaterial.HasProperty("_BaseColor"))
                    runtimeMaterial.SetColor("_BaseColor", color);
                renderer.enabled = true;

                Debug.Log("[Physics Castle Builder] Flag cloth renderer initialized with shader '" +
                    selectedShader.name + "' and color " + color + ".");
            }
            else
            {
                // Without a shader the renderer stays off. The mesh still exists and is animated
                // and freed as usual.
                renderer.enabled = false;
                Debug.LogError("[Physics Castle Builder] No supported flag shader was found. Tried: " +
                    string.Join(", ", shaderCandidates));
            }

            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        /// <summary>
        /// Recovers u and v from each rest vertex and scales all motion by u². The pole edge (u =
        /// 0) never moves and the free edge (u = 1) swings fully. At u = 0.5 the largest z offset
        /// is (0.105 + 0.035) × 0.25 = 0.035.
        /// </summary>
        private void Update()
        {
            if (flagMesh == null || restVertices == null)
                return;

            float time = Time.time;
            for (int i = 0; i < restVertices.Length; i++)
            {
                Vector3 rest = restVertices[i];
                float u = rest.x / Mathf.Max(0.001f, flagWidth);
                float v = (-rest.y / Mathf.Max(0.001f, flagHeight));
                float attachmentFade = u * u;

                float wave = Mathf.Sin(time * 4.2f - u * 5.1f + v * 0.65f + phase) * 0.105f;
                float sway = Mathf.Sin(time * 2.7f - u * 2.5f + phase * 1.7f) * 0.035f;
                float flutter = Mathf.Sin(time * 5.4f - u * 7.8f + v * 1.8f + phase) * 0.018f;

                animatedVertices[i] = new Vector3(
                    rest.x,
                    rest.y + flutter * attachmentFade,
                    (wave + sway) * attachmentFade);
            }

            // Normals are recalculated for lit fallback shaders, and the bounds are refreshed so
            // culling follows the moving cloth.
            flagMesh.vertices = animatedVertices;
            flagMesh.RecalculateNormals();
            flagMesh.RecalculateBounds();
        }

        /// <summary>
        /// Mesh and Material objects created at runtime are not freed with the GameObject, so they
        /// are destroyed here.
        /// </summary>
        private void OnDestroy()
        {
            if (flagMesh != null)
                Destroy(flagMesh);
            if (runtimeMaterial != null)
                Destroy(runtimeMaterial);
        }
    }

    /// <summary>
    /// Watches the brick a flag pole stands on and releases the two pole bodies once, either riding
    /// the moving brick or dropping when the support is gone. The released flag makes every later
    /// check a no-op.
    /// </summary>
    public sealed class FlagBaseAttachment : MonoBehaviour
    {
        private BuilderBrick supportBrick;
        private Rigidbody supportBody;
        private Rigidbody lowerBody;
        private Rigidbody upperBody;
        private FixedJoint supportJoint;
        private bool released;

        /// <summary>
        /// Checks right away, so a flag placed on a missing or already moving brick releases
        /// without waiting for the next physics step.
        /// </summary>
        public void Initialize(
            BuilderBrick brick,
            Rigidbody brickBody,
            Rigidbody lowerPoleBody,
            Rigidbody upperPoleBody,
            FixedJoint joint)
        {
            supportBrick = brick;
            supportBody = brickBody;
            lowerBody = lowerPoleBody;
            upperBody = upperPoleBody;
            supportJoint = joint;

            if (supportBrick == null || supportBody == null || supportJoint == null)
            {
                ReleaseFromLostSupport();
                return;
            }

            if (supportBrick.IsDynamic || !supportBody.isKinematic)
                ReleaseWithMovingSupport();
        }

        /// <summary>
        /// Polls every physics step. Unity's null check also catches a brick, body or joint that
        /// has been destroyed.
        /// </summary>
        private void FixedUpdate()
        {
            if (released)
                return;

            if (supportBrick == null || supportBody == null || supportJoint == null)
            {
                ReleaseFromLostSupport();
                return;
            }

            if (supportBrick.IsDynamic || !supportBody.isKinematic)
                ReleaseWithMovingSupport();
        }

        private void ReleaseWithMovingSupport()
        {
            if (released)
                return;

            // Keep the attachment joints. They preserve the actual brick offset and
            // orientation, so the whole assembly stays connected when the support
            // model become dynamic instead of being towed by the support's root pivot.
            released = true;
            SetDynamicAndWake(lowerBody);
            SetDynamicAndWake(upperBody);
            Debug.Log("[Physics Castle Builder] Flag assembly joined the moving support brick.");
        }

        /// <summary>
        /// Removes the joint first so the pole no longer hangs on a support that is going away,
        /// then lets both pole bodies fall.
        /// </summary>
        private void ReleaseFromLostSupport()
        {
            if (released)
                return;

            released = true;
            if (supportJoint != null)
                Destroy(supportJoint);
            SetDynamicAndWake(lowerBody);
            SetDynamicAndWake(upperBody);
            Debug.Log("[Physics Castle Builder] Flag support brick was removed; flag assembly released to gravity.");
        }

        /// <summary>
        /// Null bodies are skipped. Otherwise the body is switched to non-kinematic with gravity
        /// and continuous detection and woken so it moves at once.
        /// </summary>
        private static void SetDynamicAndWake(Rigidbody body)
        {
            if (body == null)
                return;

            body.useGravity = true;
            body.isKinematic = false;
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            body.WakeUp();
        }
    }
}
