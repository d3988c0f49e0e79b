/*
 * Renders a spherical zone as a fill sphere plus a slightly larger glow shell, with optional
 * surface cutlines, swirl lines and floating motes, and a looping 3D hum. Initialize must run
 * first: it clamps settings, creates the materials, and then builds the child objects that use
 * them. After that, UpdateRadius is called repeatedly with the zone's position, radius and timing,
 * and it moves, scales, redraws and retunes everything. Cutlines are drawn only when no
 * depth-intersection material could be made: physics queries on the Default layer find nearby
 * surfaces as planes, and each plane's circle cut through the sphere is kept where solid geometry
 * lies. The static query buffers and the generated hum clip are shared by every instance.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RepoTwitchIntegration
{
    // Cached, non-persisted renderer for a custom armed zone.
    internal sealed class RtiTimezonesCustomZoneVisual : MonoBehaviour
    {
        /// <summary>
        /// Caps both the pooled cutline LineRenderers and the segments gathered per refresh; any
        /// extra segments are dropped.
        /// </summary>
        private const int MaxContactLines = 48;
        /// <summary>
        /// The sampling loop runs to this value inclusive, giving 73 points; the last uses i % 72
        /// == 0, so it repeats the first angle and closes the circle.
        /// </summary>
        private const int CutlineSampleCount = 72;
        /// <summary>
        /// UpdateSwirlLines divides by the literal 79f, one less than this, so t reaches exactly 1
        /// at the last point only while this stays 80.
        /// </summary>
        private const int SwirlSegments = 80;
        private const int MoteCount = 14;
        /// <summary>
        /// Base volume ceilings that UpdateHum scales further. Inside, the peak is 0.5 * 1.18 swell
        /// * 1.08 breathing * 1.18 clarity ≈ 0.75 before Clamp01; outside it is about 0.25.
        /// </summary>
        private const float HumOutsideMaxVolume = 0.20f;
        private const float HumInsideMaxVolume = 0.50f;

        /// <summary>
        /// Every raycast and overlap in this class sees only colliders on the Default layer.
        /// </summary>
        private static readonly int DefaultLayerMask = LayerMask.GetMask("Default");
        /// <summary>
        /// Shared by all instances. OverlapSphereNonAlloc fills at most 80 entries, so any further
        /// colliders around a large zone are ignored when planes are built.
        /// </summary>
        private static readonly Collider[] SurfaceOverlapHits = new Collider[80];
        /// <summary>
        /// Only the hit count is read from this buffer, so 16 slots are enough.
        /// </summary>
        private static readonly Collider[] CutlineValidationHits = new Collider[16];
        /// <summary>
        /// Built once by GetHumClip and assigned to every zone's AudioSource.
        /// </summary>
        private static AudioClip cachedHumClip;

        private GameObject fillSphere;
        private GameObject glowShell;
        private GameObject audioObject;
        private AudioSource humSource;
        /// <summary>
        /// All five materials come from RtiTimezonesManager and are destroyed in OnDestroy.
        /// </summary>
        private Material fillMaterial;
        private Material glowMaterial;
        private Material contactMaterial;
        private Material moteMaterial;
        private Material lineMaterial;

        private readonly List<LineRenderer> contactLines = new List<LineRenderer>();
        private readonly List<LineRenderer> swirlLines = new List<LineRenderer>();
        private readonly List<GameObject> motes = new List<GameObject>();
        /// <summary>
        /// Zone centre used by CreateSphereChild, the hum object and the player-inside test;
        /// UpdateRadius refreshes it.
        /// </summary>
        private Vector3 position;
        private float opacity;
        private float outlineOpacity;
        private float outlineWidth;
        /// <summary>
        /// Random per-zone offset, so several zones do not breathe, swirl or drift in step.
        /// </summary>
        private float phase;
        private bool contactOutlineEnabled;
        private bool swirlLinesEnabled;
        private bool floatingMotesEnabled;
        /// <summary>
        /// True when the manager returned an intersection material. The shader then shows the
        /// contact edge, and no cutline pool is built.
        /// </summary>
        private bool usingDepthIntersectionMaterial;
        /// <summary>
        /// Time.time after which UpdateRadius may rebuild cutlines again.
        /// </summary>
        private float nextCutlineRefreshTime;

        internal static void PrewarmResources()
        {
            // Synthesizes the shared hum clip ahead of time, so the first Initialize finds it
            // cached.
            GetHumClip();
        }

        public void Initialize(Vector3 zonePosition, float zoneOpacity, bool zoneContactOutlineEnabled, float zoneOutlineOpacity, float zoneOutlineWidth, bool zoneSwirlLinesEnabled, bool zoneFloatingMotesEnabled)
        {
            // Fields are set before any Create call, because CreateSphereChild reads position and
            // CreateLineRenderer reads outlineOpacity.
            position = zonePosition;
            // Clamps keep values in range: opacity 0 becomes 0.02 and 1.5 becomes 1; width 2
            // becomes 0.5.
            opacity = Mathf.Clamp(zoneOpacity, 0.02f, 1f);
            outlineOpacity = Mathf.Clamp(zoneOutlineOpacity, 0.02f, 1f);
            outlineWidth = Mathf.Clamp(zoneOutlineWidth, 0.005f, 0.5f);
            contactOutlineEnabled = zoneContactOutlineEnabled;
            swirlLinesEnabled = zoneSwirlLinesEnabled;
            floatingMotesEnabled = zoneFloatingMotesEnabled;
            phase = Random.Range(0f, 100f);

            // The camera depth texture is requested before the intersection material is tried.
            RtiTimezonesManager.EnsureTimezonesCameraDepthTexture();
            fillMaterial = RtiTimezonesManager.CreateTimezonesIntersectionMaterial(opacity, outlineOpacity);
            usingDepthIntersectionMaterial = fillMaterial != null;
            // A null material from the manager means the depth path is unavailable, so a plain
            // purple material is used and cutlines may be drawn instead.
            if (fillMaterial == null)
            {
                fillMaterial = RtiTimezonesManager.CreatePurpleZoneMaterial(opacity);
            }

            // Glow is dimmer than the fill: opacity 0.5 gives 0.225, opacity 1 gives 0.45, clamped
            // to 0.30, and 0.02 gives 0.009, raised to 0.01.
            glowMaterial = RtiTimezonesManager.CreatePurpleZoneMaterial(Mathf.Clamp(opacity * 0.45f, 0.01f, 0.30f));
            contactMaterial = RtiTimezonesManager.CreatePurpleOutlineMaterial(outlineOpacity);
            moteMaterial = RtiTimezonesManager.CreatePurpleOutlineMaterial(0.78f);
            lineMaterial = RtiTimezonesManager.CreatePurpleOutlineMaterial(0.42f);

            // Either sphere may come back null if creation threw; UpdateRadius checks both before
            // use.
            fillSphere = CreateSphereChild(usingDepthIntersectionMaterial ? "RTI Timezones Depth Intersection Sphere" : "RTI Timezones Fill Sphere", fillMaterial, 1f);
            glowShell = CreateSphereChild("RTI Timezones Outer Glow Shell", glowMaterial, 1.035f);

            // The line pool exists only on the fallback path, so with the depth material
            // contactLines stays empty.
            if (!usingDepthIntersectionMaterial && contactOutlineEnabled)
            {
                CreateContactLinePool();
            }

            if (swirlLinesEnabled)
            {
                CreateSwirlLines();
            }

            if (floatingMotesEnabled)
            {
                CreateFloatingMotes();
            }

            // The hum is set up whatever visual options are chosen.
            CreateHumSource();
        }

        /// <summary>
        /// Per-update driver. Geometry uses a radius floored at 0.001, but the visibility
        /// thresholds test the raw currentRadius, so a zero or negative radius hides the spheres.
        /// </summary>
        public void UpdateRadius(Vector3 zonePosition, float currentRadius, float fullRadius, float elapsedSeconds, float growSeconds, float lingerSeconds, float shrinkSeconds)
        {
            position = zonePosition;
            transform.position = zonePosition;
            float radius = Mathf.Max(0.001f, currentRadius);
            float diameter = radius * 2f;

            if (fillSphere != null)
            {
                fillSphere.transform.position = zonePosition;
                // Unity's primitive sphere has a diameter of one unit, so scaling by the diameter
                // gives the requested radius.
                fillSphere.transform.localScale = Vector3.one * diameter;
                fillSphere.SetActive(currentRadius > 0.01f);
            }

            if (glowShell != null)
            {
                glowShell.transform.position = zonePosition;
                // The shell is 3.5% wider than the fill, matching the multiplier used at creation.
                glowShell.transform.localScale = Vector3.one * diameter * 1.035f;
                glowShell.SetActive(currentRadius > 0.01f);
            }

            if (usingDepthIntersectionMaterial)
            {
                // The depth texture and material settings are re-applied on every update while the
                // depth path is active.
                RtiTimezonesManager.EnsureTimezonesCameraDepthTexture();
                RtiTimezonesManager.ConfigureTimezonesIntersectionMaterial(fillMaterial, opacity, outlineOpacity);
                DisableContactLines();
            }
            else if (contactOutlineEnabled && currentRadius > 0.05f)
            {
                // Rebuilding cutlines costs many physics queries, so it runs at most every 0.06 s.
                // In between, lines keep their last world positions even if the zone moved or
                // grew.
                if (Time.time >= nextCutlineRefreshTime)
                {
                    nextCutlineRefreshTime = Time.time + 0.06f;
                    UpdateSurfaceCutlines(zonePosition, radius);
                }
            }
            else
            {
                DisableContactLines();
            }

            if (swirlLinesEnabled)
            {
                UpdateSwirlLines(zonePosition, radius);
            }

            if (floatingMotesEnabled)
            {
                UpdateFloatingMotes(zonePosition, radius);
            }

            // Hum updates receive the floored radius and a full radius of at least 0.01, which
            // keeps the volume ratio finite.
            UpdateHum(radius, Mathf.Max(0.01f, fullRadius), elapsedSeconds, growSeconds, lingerSeconds, shrinkSeconds);
        }

        private GameObject CreateSphereChild(string objectName, Material material, float scaleMultiplier)
        {
            try
            {
                // Creation throws only rarely, but any exception leaves the caller with null
                // rather than a half-built object.
                GameObject sphereObject = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                sphereObject.name = objectName;
                // Hidden from the hierarchy and never saved with the scene.
                sphereObject.hideFlags = HideFlags.HideAndDontSave;
                sphereObject.transform.SetParent(transform, true);
                sphereObject.transform.position = position;
                // Placeholder scale; UpdateRadius overwrites it with the diameter.
                sphereObject.transform.localScale = Vector3.one * scaleMultiplier;

                // The collider is removed so the visual neither blocks physics nor shows up in
                // this class's Default-layer raycasts and overlaps.
                Collider col = sphereObject.GetComponent<Collider>();
                if (col != null)
                {
                    Destroy(col);
                }

                Renderer renderer = sphereObject.GetComponent<Renderer>();
                if (renderer != null)
                {
                    if (material != null)
                    {
                        renderer.material = material;
                    }
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }

                return sphereObject;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Builds the whole pool up front, all disabled. ApplyCutlineSegments enables lines by
        /// index. Entries that failed to create are skipped, so the pool can hold fewer than 48.
        /// </summary>
        private void CreateContactLinePool()
        {
            for (int i = 0; i < MaxContactLines; i++)
            {
                LineRenderer line = CreateLineRenderer("RTI Timezones Surface Cutline " + (i + 1), contactMaterial, outlineWidth);
                if (line == null)
                {
                    continue;
                }

                // Extra cap and corner vertices round the arc ends and bends.
                line.numCapVertices = 3;
                line.numCornerVertices = 2;
                line.enabled = false;
                contactLines.Add(line);
            }
        }

        private void CreateSwirlLines()
        {
            // Always three swirl lines. The 0.012 width is only initial, because UpdateSwirlLines
            // resets widthMultiplier each update.
            for (int i = 0; i < 3; i++)
            {
                LineRenderer line = CreateLineRenderer("RTI Timezones Swirl Line " + (i + 1), lineMaterial, 0.012f);
                if (line == null)
                {
                    continue;
                }

                line.positionCount = SwirlSegments;
                line.loop = false;
                swirlLines.Add(line);
            }
        }

        private void CreateFloatingMotes()
        {
            for (int i = 0; i < MoteCount; i++)
            {
                // Motes are built like the zone spheres, but with no position or scale here;
                // UpdateFloatingMotes sets both every update.
                GameObject mote = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                mote.name = "RTI Timezones Floating Mote " + (i + 1);
                mote.hideFlags = HideFlags.HideAndDontSave;
                mote.transform.SetParent(transform, true);

                Collider col = mote.GetComponent<Collider>();
                if (col != null)
                {
                    Destroy(col);
                }

                Renderer renderer = mote.GetComponent<Renderer>();
                if (renderer != null)
                {
                    if (moteMaterial != null)
                    {
                        renderer.material = moteMaterial;
                    }
                    renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    renderer.receiveShadows = false;
                }

                motes.Add(mote);
            }
        }

        /// <summary>
        /// Shared factory for cutline and swirl lines. Positions are in world space, so lines do
        /// not follow this transform. Every line gets the outline colour at outlineOpacity whatever
        /// its material.
        /// </summary>
        private LineRenderer CreateLineRenderer(string objectName, Material material, float width)
        {
            try
            {
                GameObject lineObject = new GameObject(objectName);
                lineObject.hideFlags = HideFlags.HideAndDontSave;
                lineObject.transform.SetParent(transform, true);

                LineRenderer line = lineObject.AddComponent<LineRenderer>();
                line.useWorldSpace = true;
                line.positionCount = 2;
                line.widthMultiplier = Mathf.Max(0.001f, width);
                line.alignment = LineAlignment.View;
                line.textureMode = LineTextureMode.Stretch;
                line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                line.receiveShadows = false;

                if (material != null)
                {
                    line.material = material;
                }

                Color color = RtiTimezonesManager.GetZoneOutlinePurple(outlineOpacity);
                line.startColor = color;
                line.endColor = color;
                return line;
            }
            catch
            {
                return null;
            }
        }

        private void CreateHumSource()
        {
            try
            {
                // The hum lives on its own child object, which UpdateHum re-centres every update.
                audioObject = new GameObject("RTI Timezones Zone Hum");
                audioObject.hideFlags = HideFlags.HideAndDontSave;
                audioObject.transform.SetParent(transform, true);
                audioObject.transform.position = position;

                humSource = audioObject.AddComponent<AudioSource>();
                humSource.clip = GetHumClip();
                humSource.loop = true;
                humSource.playOnAwake = false;
                // Fully 3D sound. The distance settings here are starting values that UpdateHum
                // recomputes from the radius.
                humSource.spatialBlend = 1f;
                humSource.rolloffMode = AudioRolloffMode.Linear;
                humSource.minDistance = 2f;
                humSource.maxDistance = 18f;
                humSource.dopplerLevel = 0f;
                humSource.spread = 35f;
                humSource.priority = 160;
                // The clip starts silent but already playing, so UpdateHum normally only has to
                // change volume and pitch.
                humSource.volume = 0f;
                humSource.pitch = 0.78f;
                humSource.Play();
            }
            catch
            {
                // Both references are cleared on failure, and UpdateHum then returns immediately.
                humSource = null;
                audioObject = null;
            }
        }

        /// <summary>
        /// Synthesizes one second of mono audio at 22050 Hz, which is 22050 samples, from three
        /// summed sine terms. The peak stays under (0.38 + 0.16 + 0.08) * 0.45 ≈ 0.28. The clip is
        /// cached in the static field after the first success.
        /// </summary>
        private static AudioClip GetHumClip()
        {
            if (cachedHumClip != null)
            {
                return cachedHumClip;
            }

            try
            {
                int sampleRate = 22050;
                float duration = 1f;
                int sampleCount = Mathf.CeilToInt(sampleRate * duration);
                float[] samples = new float[sampleCount];

                for (int i = 0; i < sampleCount; i++)
                {
                    float t = (float)i / sampleRate;
                    float tone = Mathf.Sin(t * 471.2389f) * 0.38f + Mathf.Sin(t * 644.0265f) * 0.16f + Mathf.Sin(t * 816.8141f) * 0.08f;
                    samples[i] = tone * 0.45f;
                }

                cachedHumClip = AudioClip.Create("RTI Timezones Low Hum", sampleCount, 1, sampleRate, false);
                cachedHumClip.SetData(samples, 0);
                return cachedHumClip;
            }
            catch
            {
                // On failure null is returned, and the AudioSource is given no clip.
                return null;
            }
        }

        /// <summary>
        /// Volume follows the radius fraction, a grow/shrink swell, a slow breathing wobble and an
        /// inside boost. Pitch follows the swell plus one sine cycle over the lifetime. Example
        /// with grow 2, linger 3, shrink 2 and elapsed 1: growPortion 0.5 gives swell 0.09, and
        /// wave = sin(2π/7) ≈ 0.78.
        /// </summary>
        private void UpdateHum(float currentRadius, float fullRadius, float elapsedSeconds, float growSeconds, float lingerSeconds, float shrinkSeconds)
        {
            if (humSource == null)
            {
                return;
            }

            if (audioObject != null)
            {
                audioObject.transform.position = position;
            }

            float normalized = Mathf.Clamp01(currentRadius / Mathf.Max(0.01f, fullRadius));
            // Total duration with each phase floored, e.g. 2 + 3 + 2 = 7 s; shrinkStart is then 5.
            float totalLifetime = Mathf.Max(0.05f, growSeconds) + Mathf.Max(0f, lingerSeconds) + Mathf.Max(0.05f, shrinkSeconds);
            float growPortion = Mathf.Clamp01(elapsedSeconds / Mathf.Max(0.05f, growSeconds));
            float shrinkStart = Mathf.Max(0.05f, growSeconds) + Mathf.Max(0f, lingerSeconds);
            float shrinkPortion = Mathf.Clamp01((elapsedSeconds - shrinkStart) / Mathf.Max(0.05f, shrinkSeconds));
            // One full sine period over the lifetime: positive while growing and lingering early,
            // negative later, scaled by 0.035 in the pitch.
            float wave = Mathf.Sin(Mathf.Clamp01(elapsedSeconds / totalLifetime) * Mathf.PI * 2f);
            float swellVolume = 0f;
            float swellPitch = 0f;
            // Between growing and shrinking both swells are 0. Volume swell therefore drops from
            // 0.18 to 0 when growth ends, then starts at 0.12 when shrinking begins; at elapsed 6
            // in the example it is 0.06, with pitch swell 0.11.
            if (elapsedSeconds < growSeconds)
            {
                swellVolume = Mathf.Lerp(0f, 0.18f, growPortion);
                swellPitch = Mathf.Lerp(0f, 0.18f, growPortion);
            }
            else if (elapsedSeconds >= shrinkStart)
            {
                swellVolume = Mathf.Lerp(0.12f, 0f, shrinkPortion);
                swellPitch = Mathf.Lerp(0.22f, 0f, shrinkPortion);
            }

            bool localPlayerInside = IsLocalPlayerInsideAudioZone(currentRadius);
            float targetMax = localPlayerInside ? HumInsideMaxVolume : HumOutsideMaxVolume;
            // About ±8% volume wobble, offset by the per-zone phase.
            float breathing = 1f + Mathf.Sin(Time.time * 2.1f + phase) * 0.08f;
            float clarityBoost = localPlayerInside ? 1.18f : 1f;
            float targetVolume = targetMax * normalized * (1f + swellVolume) * breathing * clarityBoost;
            humSource.volume = Mathf.Clamp01(targetVolume);
            // Base pitch 0.78. In the example, a player inside gets 0.78 + 0.09 + 0.78 * 0.035 +
            // 0.035 ≈ 0.93, clamped to the 0.62–1.08 range.
            humSource.pitch = Mathf.Clamp(0.78f + swellPitch + wave * 0.035f + (localPlayerInside ? 0.035f : 0f), 0.62f, 1.08f);
            // Audible range grows with the zone. At radius 4, min is 2.8 and max is max(10.8, 13)
            // = 13. At radius 12, min is 8.4 and max is 39, clamped to 32.
            humSource.minDistance = Mathf.Clamp(Mathf.Max(2f, currentRadius * 0.70f), 2f, 12f);
            humSource.maxDistance = Mathf.Clamp(Mathf.Max(humSource.minDistance + 8f, currentRadius * 3.25f), humSource.minDistance + 1f, 32f);

            // A source that has stopped is restarted only once its volume is above 0.005.
            if (!humSource.isPlaying && humSource.volume > 0.005f)
            {
                humSource.Play();
            }
        }

        /// <summary>
        /// Tests three body heights against the sphere, then falls back to a vertical cylinder.
        /// Example: with radius 1 and the player 1.5 directly above the centre, all three points
        /// lie outside the sphere, but horizontal 0 ≤ 1 and vertical 1.5 ≤ 1.75, so the result is
        /// true.
        /// </summary>
        private bool IsLocalPlayerInsideAudioZone(float radius)
        {
            PlayerAvatar localAvatar = PlayerAvatar.instance;
            if (localAvatar == null)
            {
                // With no avatar the player counts as outside, and the lower volume ceiling
                // applies.
                return false;
            }

            Vector3 playerPosition = localAvatar.transform.position;
            Vector3 feetPoint = playerPosition + Vector3.up * 0.15f;
            Vector3 bodyPoint = playerPosition + Vector3.up * 0.75f;
            Vector3 headPoint = playerPosition + Vector3.up * 1.35f;

            if (Vector3.Distance(feetPoint, position) <= radius
                || Vector3.Distance(bodyPoint, position) <= radius
                || Vector3.Distance(headPoint, position) <= radius)
            {
                return true;
            }

            float horizontalDistance = Vector2.Distance(new Vector2(playerPosition.x, playerPosition.z), new Vector2(position.x, position.z));
            float verticalDistance = Mathf.Abs(playerPosition.y - position.y);
            // The height allowance never drops below 1.75, so small zones still count a player
            // standing over them.
            return horizontalDistance <= radius && verticalDistance <= Mathf.Max(radius, 1.75f);
        }
        /// <summary>
        /// Fresh lists are built on each refresh. Planes are sliced in the order they were found,
        /// and the loop stops once 48 segments exist.
        /// </summary>
        private void UpdateSurfaceCutlines(Vector3 center, float radius)
        {
            List<SurfacePlane> planes = BuildSurfacePlanes(center, radius);
            List<CutlineSegment> segments = new List<CutlineSegment>();

            foreach (SurfacePlane plane in planes)
            {
                BuildCutlineSegmentsForPlane(segments, center, radius, plane);
                if (segments.Count >= MaxContactLines)
                {
                    break;
                }
            }

            ApplyCutlineSegments(segments);
        }

        /// <summary>
        /// Collects up to 24 distinct surface planes from two sources. The first is 70 inward rays
        /// from just outside the sphere; the second is closest-point samples on colliders
        /// overlapping the sphere. Raycast planes come first, so they take the slots ahead of
        /// collider samples.
        /// </summary>
        private List<SurfacePlane> BuildSurfacePlanes(Vector3 center, float radius)
        {
            List<SurfacePlane> planes = new List<SurfacePlane>();
            Vector3[] directions = BuildSampleDirections();

            foreach (Vector3 sampleDirection in directions)
            {
                if (sampleDirection.sqrMagnitude < 0.001f)
                {
                    continue;
                }

                Vector3 direction = sampleDirection.normalized;
                // The ray starts 0.18 outside the surface and runs radius*2 + 0.4, so it crosses
                // the whole sphere and ends 0.22 past the far side.
                Vector3 rayStart = center + direction * (radius + 0.18f);
                RaycastHit hit;
                if (!Physics.Raycast(rayStart, -direction, out hit, radius * 2f + 0.4f, DefaultLayerMask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }

                if (hit.collider == null)
                {
                    continue;
                }

                float distanceToCenter = Vector3.Distance(center, hit.point);
                // Hits on the far side or more than 0.16 beyond the surface are dropped, leaving
                // surfaces that touch this side of the zone.
                if (distanceToCenter > radius + 0.16f)
                {
                    continue;
                }

                AddUniquePlane(planes, hit.point, hit.normal);
            }

            // The overlap is 0.10 wider than the zone, so colliders just grazing the surface are
            // sampled too.
            int hitCount = Physics.OverlapSphereNonAlloc(center, radius + 0.10f, SurfaceOverlapHits, DefaultLayerMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hitCount; i++)
            {
                Collider col = SurfaceOverlapHits[i];
                if (col == null)
                {
                    continue;
                }

                AddPlaneFromColliderSample(planes, col, center, radius, Vector3.up);
                AddPlaneFromColliderSample(planes, col, center, radius, Vector3.down);
                AddPlaneFromColliderSample(planes, col, center, radius, Vector3.right);
                AddPlaneFromColliderSample(planes, col, center, radius, Vector3.left);
                AddPlaneFromColliderSample(planes, col, center, radius, Vector3.forward);
                AddPlaneFromColliderSample(planes, col, center, radius, Vector3.back);
            }

            return planes;
        }

        private void AddPlaneFromColliderSample(List<SurfacePlane> planes, Collider collider, Vector3 center, float radius, Vector3 sampleDirection)
        {
            if (planes == null || collider == null || sampleDirection.sqrMagnitude < 0.001f)
            {
                return;
            }

            // Unity can report Collider.ClosestPoint as unreliable with non-convex mesh colliders.
            // Avoid those here instead of drawing a fake circular cutline from unsupported collider data.
            if (!(collider is BoxCollider) && !(collider is SphereCollider) && !(collider is CapsuleCollider))
            {
                MeshCollider meshCollider = collider as MeshCollider;
                if (meshCollider == null || !meshCollider.convex)
                {
                    return;
                }
            }

            // Point on the sphere in the sample direction. For a floor box whose top is at y = 0
            // below a radius-2 zone at y = 1, sampling up gives (0, 3, 0). ClosestPoint returns
            // (0, 0, 0), and the normal points up.
            Vector3 outside = center + sampleDirection.normalized * radius;
            Vector3 surfacePoint = collider.ClosestPoint(outside);
            if (Vector3.Distance(center, surfacePoint) > radius + 0.18f)
            {
                return;
            }

            Vector3 normal = outside - surfacePoint;
            if (normal.sqrMagnitude < 0.001f)
            {
                // ClosestPoint returns a query point that already lies inside the collider, which
                // leaves a zero normal; the sample direction is used instead.
                normal = sampleDirection.normalized;
            }
            else
            {
                normal.Normalize();
            }

            AddUniquePlane(planes, surfacePoint, normal);
        }

        /// <summary>
        /// Treats a plane as a duplicate when its normal is within about 20° of an existing one,
        /// facing either way (|dot| &gt; 0.94), and its point lies within 0.22 of that plane. New
        /// planes are ignored once 24 exist.
        /// </summary>
        private void AddUniquePlane(List<SurfacePlane> planes, Vector3 point, Vector3 normal)
        {
            if (planes == null || normal.sqrMagnitude < 0.001f)
            {
                return;
            }

            normal.Normalize();
            foreach (SurfacePlane existing in planes)
            {
                if (existing == null)
                {
                    continue;
                }

                float normalAlignment = Mathf.Abs(Vector3.Dot(existing.Normal, normal));
                float pointDistanceFromPlane = Mathf.Abs(Vector3.Dot(existing.Normal, point - existing.Point));
                if (normalAlignment > 0.94f && pointDistanceFromPlane < 0.22f)
                {
                    return;
                }
            }

            if (planes.Count >= 24)
            {
                return;
            }

            planes.Add(new SurfacePlane
            {
                Point = point,
                Normal = normal
            });
        }

        /// <summary>
        /// Six axes plus rings at five heights, 12 points each except 16 on the equator, for 70
        /// directions. The equator repeats the four horizontal axes; rays that repeat a direction
        /// find the same plane, which AddUniquePlane drops.
        /// </summary>
        private Vector3[] BuildSampleDirections()
        {
            List<Vector3> directions = new List<Vector3>();
            directions.Add(Vector3.up);
            directions.Add(Vector3.down);
            directions.Add(Vector3.right);
            directions.Add(Vector3.left);
            directions.Add(Vector3.forward);
            directions.Add(Vector3.back);

            float[] latitudes = new float[] { -0.80f, -0.45f, 0f, 0.45f, 0.80f };
            foreach (float y in latitudes)
            {
                // The ring radius keeps each vector unit length: y = 0.8 gives 0.6, and y = 0.45
                // gives about 0.89.
                float ringRadius = Mathf.Sqrt(Mathf.Max(0f, 1f - y * y));
                int steps = y == 0f ? 16 : 12;
                for (int i = 0; i < steps; i++)
                {
                    float angle = ((float)i / steps) * Mathf.PI * 2f;
                    directions.Add(new Vector3(Mathf.Cos(angle) * ringRadius, y, Mathf.Sin(angle) * ringRadius));
                }
            }

            return directions.ToArray();
        }

        /// <summary>
        /// Slices the sphere with the plane and walks the resulting circle. Runs of consecutive
        /// points near solid geometry become segments, and a run needs at least two points.
        /// Example: radius 2 and plane distance 1.2 give a circle of radius 1.6 centred at the zone
        /// centre's projection.
        /// </summary>
        private void BuildCutlineSegmentsForPlane(List<CutlineSegment> segments, Vector3 center, float radius, SurfacePlane plane)
        {
            if (segments == null || plane == null || plane.Normal.sqrMagnitude < 0.001f)
            {
                return;
            }

            Vector3 normal = plane.Normal.normalized;
            float signedDistance = Vector3.Dot(center - plane.Point, normal);
            float absoluteDistance = Mathf.Abs(signedDistance);
            // A plane at or beyond the radius does not cut the sphere. Circles under 0.04 across
            // in radius are also skipped.
            if (absoluteDistance >= radius)
            {
                return;
            }

            Vector3 circleCenter = center - normal * signedDistance;
            float circleRadius = Mathf.Sqrt(Mathf.Max(0f, radius * radius - signedDistance * signedDistance));
            if (circleRadius < 0.04f)
            {
                return;
            }

            // Builds an in-plane orthonormal basis from the up axis. Forward is used when the
            // normal is vertical, where the cross with up vanishes.
            Vector3 x = Vector3.Cross(normal, Vector3.up);
            if (x.sqrMagnitude < 0.001f)
            {
                x = Vector3.Cross(normal, Vector3.forward);
            }
            if (x.sqrMagnitude < 0.001f)
            {
                return;
            }

            x.Normalize();
            Vector3 y = Vector3.Cross(normal, x).normalized;

            CutlineSegment current = null;
            List<Vector3> fallbackPoints = new List<Vector3>();

            for (int i = 0; i <= CutlineSampleCount; i++)
            {
                float angle = ((float)(i % CutlineSampleCount) / CutlineSampleCount) * Mathf.PI * 2f;
                Vector3 point = circleCenter + (x * Mathf.Cos(angle) + y * Mathf.Sin(angle)) * circleRadius;
                // The solidity probe scales with line width: a width of 0.05 gives 0.075, and thin
                // lines use the 0.025 floor.
                bool validPoint = IsSolidSurfaceAtCutlinePoint(point, normal, Mathf.Max(0.025f, outlineWidth * 1.5f));
                if (validPoint)
                {
                    // Lifted 0.025 along the normal, so the line sits just off the surface.
                    Vector3 offsetPoint = point + normal * 0.025f;
                    if (current == null)
                    {
                        current = new CutlineSegment();
                    }
                    current.Points.Add(offsetPoint);

                    // fallbackPoints fills only while the shared list is empty, so the join below
                    // runs only for the plane that produced the list's first segments.
                    if (segments.Count == 0)
                    {
                        fallbackPoints.Add(offsetPoint);
                    }
                }
                else if (current != null)
                {
                    if (current.Points.Count >= 2)
                    {
                        segments.Add(current);
                    }
                    current = null;

                    if (segments.Count >= MaxContactLines)
                    {
                        return;
                    }
                }
            }

            if (current != null && current.Points.Count >= 2)
            {
                segments.Add(current);
            }

            // An arc crossing angle zero is split into a first and a last run. If the last run
            // ends within 0.18 of the first run's start, the two are joined into one line. Arcs
            // split this way on later planes stay as two lines.
            if (segments.Count > 1 && fallbackPoints.Count > 0)
            {
                CutlineSegment first = segments[0];
                CutlineSegment last = segments[segments.Count - 1];
                if (first.Points.Count > 0 && last.Points.Count > 0 && Vector3.Distance(first.Points[0], last.Points[last.Points.Count - 1]) < 0.18f)
                {
                    last.Points.AddRange(first.Points);
                    segments.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Counts a point as solid if any Default-layer collider lies within the tolerance.
        /// Otherwise short rays are cast along and against the normal; each starts 0.08 off the
        /// point and reaches 0.10 past it.
        /// </summary>
        private bool IsSolidSurfaceAtCutlinePoint(Vector3 point, Vector3 normal, float tolerance)
        {
            int hitCount = Physics.OverlapSphereNonAlloc(point, tolerance, CutlineValidationHits, DefaultLayerMask, QueryTriggerInteraction.Ignore);
            if (hitCount > 0)
            {
                return true;
            }

            RaycastHit hit;
            if (Physics.Raycast(point + normal * 0.08f, -normal, out hit, 0.18f, DefaultLayerMask, QueryTriggerInteraction.Ignore))
            {
                return hit.collider != null;
            }

            if (Physics.Raycast(point - normal * 0.08f, normal, out hit, 0.18f, DefaultLayerMask, QueryTriggerInteraction.Ignore))
            {
                return hit.collider != null;
            }

            return false;
        }

        /// <summary>
        /// Fills pooled lines in order, one segment each. Width and colour are re-applied each
        /// time, and every pool entry past the last used one is disabled.
        /// </summary>
        private void ApplyCutlineSegments(List<CutlineSegment> segments)
        {
            int used = 0;
            if (segments != null)
            {
                foreach (CutlineSegment segment in segments)
                {
                    if (segment == null || segment.Points == null || segment.Points.Count < 2)
                    {
                        continue;
                    }

                    if (used >= contactLines.Count)
                    {
                        break;
                    }

                    LineRenderer line = contactLines[used];
                    line.enabled = true;
                    line.positionCount = segment.Points.Count;
                    line.widthMultiplier = outlineWidth;
                    Color color = RtiTimezonesManager.GetZoneOutlinePurple(outlineOpacity);
                    line.startColor = color;
                    line.endColor = color;

                    for (int i = 0; i < segment.Points.Count; i++)
                    {
                        line.SetPosition(i, segment.Points[i]);
                    }

                    used++;
                }
            }

            for (int i = used; i < contactLines.Count; i++)
            {
                if (contactLines[i] != null)
                {
                    contactLines[i].enabled = false;
                }
            }
        }

        /// <summary>
        /// Hides every pooled line without clearing positions; the next ApplyCutlineSegments
        /// overwrites them.
        /// </summary>
        private void DisableContactLines()
        {
            foreach (LineRenderer line in contactLines)
            {
                if (line != null)
                {
                    line.enabled = false;
                }
            }
        }

        /// <summary>
        /// Each line is a spiral making 1.35 turns, widening from 18% to 72% of the radius. With
        /// three lines the height bands sit at -0.225, 0 and 0.225 of the radius, and the lines
        /// rotate at 0.28, 0.36 and 0.44 rad/s plus the zone phase.
        /// </summary>
        private void UpdateSwirlLines(Vector3 center, float radius)
        {
            if (swirlLines.Count == 0)
            {
                return;
            }

            for (int lineIndex = 0; lineIndex < swirlLines.Count; lineIndex++)
            {
                LineRenderer line = swirlLines[lineIndex];
                if (line == null)
                {
                    continue;
                }

                line.enabled = radius > 0.05f;
                line.positionCount = SwirlSegments;
                // Width follows size, with a floor: radius 2 gives 0.008 and radius 1 gives 0.006.
                line.widthMultiplier = Mathf.Max(0.006f, radius * 0.004f);

                float verticalBias = Mathf.Lerp(-0.45f, 0.45f, (lineIndex + 1f) / (swirlLines.Count + 1f));
                float localPhase = Time.time * (0.28f + lineIndex * 0.08f) + phase + lineIndex;

                for (int i = 0; i < SwirlSegments; i++)
                {
                    float t = i / 79f;
                    float angle = t * Mathf.PI * 2f * 1.35f + localPhase;
                    float innerRadius = radius * Mathf.Lerp(0.18f, 0.72f, t);
                    float y = verticalBias * radius + Mathf.Sin((t * Mathf.PI * 2f) + localPhase) * radius * 0.08f;
                    Vector3 point = center + new Vector3(Mathf.Cos(angle) * innerRadius, y, Mathf.Sin(angle) * innerRadius);
                    line.SetPosition(i, point);
                }
            }
        }

        /// <summary>
        /// Each mote orbits at a fixed fraction of the radius and bobs ±48% of the radius
        /// vertically. Example: i = 1 gives (37 % 100) / 100 = 0.37, an orbit of 0.402 × radius,
        /// and speed index 1 of five steps gives 0.41.
        /// </summary>
        private void UpdateFloatingMotes(Vector3 center, float radius)
        {
            if (motes.Count == 0)
            {
                return;
            }

            for (int i = 0; i < motes.Count; i++)
            {
                GameObject mote = motes[i];
                if (mote == null)
                {
                    continue;
                }

                float moteSeed = phase + i * 1.723f;
                float speed = Mathf.Lerp(0.32f, 0.68f, (i % 5) / 4f);
                float time = Time.time * speed + moteSeed;
                float moteRadius = radius * Mathf.Lerp(0.18f, 0.78f, ((i * 37) % 100) / 100f);
                float height = Mathf.Sin(time * 0.83f) * radius * 0.48f;
                float angle = time + i;
                Vector3 offset = new Vector3(Mathf.Cos(angle) * moteRadius, height, Mathf.Sin(angle) * moteRadius);
                mote.transform.position = center + offset;

                // Size follows the radius between 0.025 and 0.09, then pulses between 65% and
                // 125%; radius 2 gives a base of 0.05.
                float scale = Mathf.Clamp(radius * 0.025f, 0.025f, 0.09f);
                float pulse = (Mathf.Sin(Time.time * 3.5f + moteSeed) + 1f) * 0.5f;
                mote.transform.localScale = Vector3.one * scale * Mathf.Lerp(0.65f, 1.25f, pulse);
                // Motes hide once the radius reaches 0.05 or less, the same threshold swirl lines
                // use.
                mote.SetActive(radius > 0.05f);
            }
        }

        /// <summary>
        /// Only the five materials and the hum object are released explicitly here. The fields are
        /// cleared so no destroyed material is reused.
        /// </summary>
        private void OnDestroy()
        {
            if (fillMaterial != null) Destroy(fillMaterial);
            if (glowMaterial != null) Destroy(glowMaterial);
            if (contactMaterial != null) Destroy(contactMaterial);
            if (moteMaterial != null) Destroy(moteMaterial);
            if (lineMaterial != null) Destroy(lineMaterial);

            fillMaterial = null;
            glowMaterial = null;
            contactMaterial = null;
            moteMaterial = null;
            lineMaterial = null;

            if (audioObject != null)
            {
                Destroy(audioObject);
            }
        }

        /// <summary>
        /// A surface plane as a point on it plus a normal, normalized when added.
        /// </summary>
        private sealed class SurfacePlane
        {
            internal Vector3 Point { get; set; }
            internal Vector3 Normal { get; set; }
        }

        /// <summary>
        /// Ordered world-space points of one contiguous arc, drawn by a single pooled LineRenderer.
        /// </summary>
        private sealed class CutlineSegment
        {
            internal List<Vector3> Points { get; } = new List<Vector3>();
        }
    }
}
