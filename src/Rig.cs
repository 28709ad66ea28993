/*
 * Drives a spectator camera that takes over the round's spectate camera for each rendered frame
 * and poses it in one of four perspectives: the stock pose, a route that trails the watched player
 * or picks a fixed station, the player's own eye view, or a scripted rail shot. Input switches
 * perspective, rail style and zoom, and starts a blend from the last recorded pose. Pose
 * classifies the player's surroundings, builds a desired point, pulls it clear of walls with
 * sphere casts, and smooths it against state kept for the current subject. BeforeCamera then hides
 * the body and toggles a fill light, and AfterCamera calls Restore to put the camera and renderers
 * back. Leave and Dispose clear all per-subject state.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace RenraDex.Watch
{
    /// <summary>
    /// One instance follows one subject at a time. A change of subject, a large jump or a
    /// perspective switch resets placement state through Restart, while the last world pose
    /// survives so that blends can start from it.
    /// </summary>
    internal sealed class Rig
    {
        /// <summary>
        /// Radius of every sphere cast along the camera arm (focus to camera). The overlap checks
        /// at the resulting point use the smaller ClearanceRadius.
        /// </summary>
        private const float ProbeRadius = 0.27f;
        private const float ClearanceRadius = 0.24f;
        /// <summary>
        /// Arm length below which the watched body is hidden.
        /// </summary>
        private const float CloseHideDistance = 0.58f;
        /// <summary>
        /// Distance from the eye camera below which the watched body is hidden.
        /// </summary>
        private const float EyeBodyHideDistance = 0.6f;
        /// <summary>
        /// Arm length below which first-person arms stay visible during a blend.
        /// </summary>
        private const float EyeArmsShowDistance = 0.18f;

        /// <summary>
        /// Yaw offsets tried around the focus when the straight arm is blocked. The ±25° pair is
        /// scored ×0.94 and the ±48° pair ×0.86, so nearer angles win ties.
        /// </summary>
        private static readonly float[] DodgeAngles = new float[] { 25f, -25f, 48f, -48f };

        /// <summary>
        /// Set each frame by Classify. A change of value triggers either a reset or a blend in
        /// PoseCore.
        /// </summary>
        private enum Area
        {
            Inside,
            Ship,
            Vehicle,
            Outside,
            Elevator
        }

        /// <summary>
        /// Native leaves the stock camera alone, Route goes through Follow (trailing or fixed
        /// station), Eyes uses the gameplay camera, and Rail runs the scripted styles.
        /// </summary>
        private enum Perspective 
        { 
            Native, 
            Route, 
            Eyes, 
            Rail 
        }
        
        private Perspective mode;
        /// <summary>
        /// Index into the 12 rail styles, wrapped by Shots.Cycle. It also indexes the zh and en
        /// caption arrays. Style 10 takes its own polar-orbit path in PoseCore.
        /// </summary>
        private int style;
        /// <summary>
        /// In Route, chooses the station search over trailing. The previous/next style keys flip
        /// it.
        /// </summary>
        private bool fixedPoint;
        /// <summary>
        /// False after every Restart. The first placed frame then snaps the arm and aim instead of
        /// smoothing them.
        /// </summary>
        private bool placed;
        private bool hasStation;
        /// <summary>
        /// Set by whichever placement branch ran. When true it forces the body hidden and the near
        /// clip shortened.
        /// </summary>
        private bool hideCloseSubject;
        private bool hasFpPitch;
        private bool hasLastPose;
        /// <summary>
        /// True while blending back to Native. PoseCore keeps posing the camera until the blend
        /// ends and only then lets the stock view through.
        /// </summary>
        private bool returningNative;
        private bool hideBodyNow;
        private bool showArmsNow;
        /// <summary>
        /// Set by any perspective key. Once set, the automatic switch to Route indoors is
        /// suppressed until Leave clears it.
        /// </summary>
        private bool manualChosenThisLife;
        private bool hasSmoothFocusY;
        /// <summary>
        /// Time at which the hidden-renderer list may next be rebuilt. Every rebuild pushes it 0.5
        /// s ahead.
        /// </summary>
        private float refresh;
        /// <summary>
        /// The arms renderer's enabled flag, forceRenderingOff and shadow mode are saved in
        /// BeforeCamera and written back in Restore.
        /// </summary>
        private SkinnedMeshRenderer arms;
        private bool enabled;
        private bool off;
        private ShadowCastingMode shadow;
        private int mask;
        /// <summary>
        /// Renderers to force off while hideBodyNow is set. Rebuilt by RefreshHiddenRenderers.
        /// </summary>
        private readonly List<Renderer> hide = new List<Renderer>();
        /// <summary>
        /// Each hidden renderer paired with its prior forceRenderingOff value. A non-empty list
        /// means hiding is currently applied, so BeforeCamera will not save again until Restore
        /// clears it.
        /// </summary>
        private readonly List<(Renderer renderer, bool wasHidden)> saved = new List<(Renderer renderer, bool wasHidden)>();
        /// <summary>
        /// Formats a key name for captions through Shots.FormatKeyName.
        /// </summary>
        private static string Label(Key key)
        {
            return Shots.FormatKeyName(key.ToString());
        }
        /// <summary>
        /// Returns false for a missing keyboard or Key.None. A key lookup that throws
        /// ArgumentOutOfRangeException also counts as not pressed instead of breaking input
        /// handling.
        /// </summary>
        internal static bool Pressed(Keyboard keys, Key key)
        {
            if (keys == null || key == Key.None)
            {
                return false;
            }
            try
            {
                return keys[key]?.wasPressedThisFrame ?? false;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return false;
            }
        }

        /// <summary>
        /// Copies settings into fields and clamps them. For example fpFov 30 gives 0 (keep the
        /// stock FOV), fpFov 120 gives 110, and liftStrength 3 gives 2.5.
        /// </summary>
        public void Configure(
            bool autoTrack,
            bool liftDarkness,
            float liftStrength,
            int followTier,
            float fpFov,
            bool cutaway,
            bool blur,
            bool reveal)
        {
            indoorCutaway = cutaway;
            foregroundBlur = blur;
            localReveal = reveal;
            autoTrackIndoors = autoTrack;
            darknessLift = liftDarkness;
            darknessStrength = Mathf.Clamp(liftStrength, 0f, 2.5f);
            // followTier becomes the responseScale multiplier. Smoothing times are divided by it
            // and rates multiplied, so a higher scale gives a tighter follow.
            responseScale = Shots.ResponseMultiplier(followTier);
            firstPersonFov = fpFov >= 40f ? Mathf.Clamp(fpFov, 40f, 110f) : 0f;
        }

        /// <summary>
        /// Decides each frame whether the fill light is wanted. It is wanted only when posing is
        /// allowed, a spectate camera exists, darkness lift is on with a strength above 0.01, the
        /// player is inside the factory and the mode is Route or Rail. When wanted, the light is
        /// moved to 3.6 m above the player and 2.6 m out on the camera's side.
        /// </summary>
        public void SyncLightTarget(StartOfRound round, PlayerControllerB p, bool canPose)
        {
            activeSpectateCam = canPose && round ? round.spectateCamera : null;
            wantFillLight = canPose &&
                activeSpectateCam &&
                darknessLift &&
                darknessStrength > 0.01f &&
                p &&
                p.isInsideFactory &&
                (mode == Perspective.Route || mode == Perspective.Rail);
            if (wantFillLight)
            {
                EnsureFillLight();
                if (fillLight)
                {
                    // Horizontal direction from the last focus to the last camera position, so the
                    // light sits on the camera's side of the player.
                    Vector3 away = Vector3.ProjectOnPlane(
                        lastWorldPos - lastFocus,
                        Vector3.up);
                    // With no last pose, or an offset under 0.1 m, the light goes behind the
                    // player instead.
                    if (!hasLastPose || away.sqrMagnitude < 0.01f)
                    {
                        away = -p.transform.forward;
                    }
                    Vector3 target = p.transform.position +
                        Vector3.up * 3.6f +
                        away.normalized * 2.6f;
                    Transform lightTransform = fillLight.transform;
                    // A jump of more than 6 m (36 squared) snaps the light. Otherwise it eases
                    // with rate 5: at 60 fps about 8% of the gap closes per frame.
                    lightTransform.position = (lightTransform.position - target).sqrMagnitude > 36f
                        ? target
                        : Vector3.Lerp(
                            lightTransform.position,
                            target,
                            1f - Mathf.Exp(-5f * Time.unscaledDeltaTime));
                    // 48 cd scaled by strength, for example strength 2.5 gives 120 cd.
                    fillData.SetIntensity(48f * darknessStrength, LightUnit.Candela);
                    // Reaches at least 12 m, or the player's night-vision light range if that is
                    // larger.
                    fillLight.range = Mathf.Max(
                        12f,
                        p.nightVision ? p.nightVision.range : 0f);
                }
            }
            else if (fillLight && fillLight.enabled)
            {
                fillLight.enabled = false;
            }
        }

        /// <summary>
        /// Creates the point light once and keeps it across scene loads. It starts disabled, and
        /// only BeforeCamera turns it on, for the spectate camera or the veil's detail camera.
        /// </summary>
        private void EnsureFillLight()
        {
            if (fillLight)
            {
                return;
            }
            GameObject holder = new GameObject("MELRANOR SpectatorFill");
            Object.DontDestroyOnLoad(holder);
            fillLight = holder.AddComponent<Light>();
            fillLight.type = LightType.Point;
            fillData = holder.AddComponent<HDAdditionalLightData>();
            fillData.shapeRadius = 1.6f;
            fillData.affectSpecular = false;
            fillLight.shadows = LightShadows.None;
            fillLight.color = new Color(0.92f, 0.96f, 1f);
            fillLight.range = 16f;
            // Placeholder brightness. SyncLightTarget sets the real intensity through the HD light
            // data before it is shown.
            fillLight.intensity = 0.025f;
            fillLight.enabled = false;
        }

        /// <summary>
        /// Builds the on-screen key hint for the current mode. cn selects the first string of each
        /// pair. The zoom suffix appears only when zoom differs from 1 by more than 0.04, for
        /// example 1.3 gives " · 1.3x". The Route label depends on fixedPoint and area, the Rail
        /// label comes from zh or en at style, and the Native hint adds the cards key only when it
        /// is bound.
        /// </summary>
        public string Caption(bool cn, KeyMap map)
        {
            string track = Label(map.Track);
            string first = Label(map.FirstPerson);
            string film = Label(map.Film);
            string restore = Label(map.Native);
            string cycle = Label(map.PrevStyle) + "/" + Label(map.NextStyle);
            string toggleCards = map.ToggleCards == Key.None ? "" : (cn ? "  " + Label(map.ToggleCards) + " 卡片" : "  " + Label(map.ToggleCards) + " Cards");
            string zoomText = Mathf.Abs(zoom - 1f) > 0.04f ? $" · {zoom:0.0}x" : "";
            return mode switch
            {
                Perspective.Eyes => cn ? $"{first} 第一人称 · {restore} 原版" : $"{first} First person / {restore} Back",
                Perspective.Route => (fixedPoint
                    ? (area == Area.Outside || area == Area.Vehicle ? (cn ? $"{track} 室外航拍  {cycle}{zoomText} · {restore} 原版" : $"{track} Aerial  {cycle}{zoomText} / {restore} Back") : area == Area.Elevator ? (cn ? $"{track} 电梯轿厢  {cycle}{zoomText} · {restore} 原版" : $"{track} Elevator  {cycle}{zoomText} / {restore} Back") : (cn ? $"{track} 定点监视  {cycle}{zoomText} · {restore} 原版" : $"{track} Monitor  {cycle}{zoomText} / {restore} Back"))
                    : area == Area.Elevator ? (cn ? $"{track} 电梯轿厢  {cycle}{zoomText} · {restore} 原版" : $"{track} Elevator  {cycle}{zoomText} / {restore} Back") : area == Area.Vehicle ? (cn ? $"{track} 载具追拍  {cycle}{zoomText} · {restore} 原版" : $"{track} Chase  {cycle}{zoomText} / {restore} Back") : area == Area.Outside ? (cn ? $"{track} 室外跟拍  {cycle}{zoomText} · {restore} 原版" : $"{track} Outdoor Track  {cycle}{zoomText} / {restore} Back") : (cn ? $"{track} 路径跟随  {cycle}{zoomText} · {restore} 原版" : $"{track} Travelling  {cycle}{zoomText} / {restore} Back")),
                Perspective.Rail => cn ? $"{film} {zh[style]}  {cycle}{zoomText} · {restore} 原版" : $"{film} {en[style]}  {cycle}{zoomText} / {restore} Back",
                _ => (cn ? $"{track} 运镜  {first} 第一人称  {film} 电影  {restore} 原版" : $"{track} Track  {first} POV  {film} Film  {restore} Back") + toggleCards,
            };
        }

        /// <summary>
        /// Starts a blend from the last recorded pose. It stores that pose's offset from its focus
        /// and its rotation, and resets blendT to 0, which PoseCore reads as "blend active" until
        /// blendT reaches blendDur. With no last pose it does nothing, so the next pose simply cuts
        /// in.
        /// </summary>
        private void BeginBlend(float duration)
        {
            if (!hasLastPose)
            {
                return;
            }
            blendFromOffset = lastWorldPos - lastFocus;
            blendTurn = 0f;
            blendFromRot = lastWorldRot;
            // Never shorter than 0.05 s, which also keeps blendT / blendDur finite.
            blendDur = Mathf.Max(0.05f, duration);
            blendT = 0f;
        }

        /// <summary>
        /// Interpolates an offset around the origin in horizontal polar form, so the camera swings
        /// on an arc instead of cutting across the chord. turn accumulates the signed shortest
        /// angle each call, so a target that keeps rotating is followed past 180°. Example: from
        /// (0,0,2) to (2,0,0) gives turn 90. At progress 0.5 the yaw is 45° and the radius 2, while
        /// the chord midpoint would be only 1.41 from the origin.
        /// </summary>
        private static Vector3 LevelArc(Vector3 from, Vector3 to, float progress, ref float turn)
        {
            float startAngle = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
            float targetAngle = Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg;
            turn += Mathf.DeltaAngle(startAngle + turn, targetAngle);
            float startDistance = new Vector2(from.x, from.z).magnitude;
            float targetDistance = new Vector2(to.x, to.z).magnitude;
            return Quaternion.Euler(0f, startAngle + turn * progress, 0f)
                * new Vector3(0f, Mathf.Lerp(from.y, to.y, progress), Mathf.Lerp(startDistance, targetDistance, progress));
        }

        /// <summary>
        /// Drops the subject entirely. Restore runs first so the camera, renderers and night vision
        /// are put back before the state they depend on is cleared.
        /// </summary>
        public void Leave()
        {
            Restore();
            if (veil)
            {
                veil.Hide();
            }

            subject = null;
            mode = Perspective.Native;
            zoom = 1f;
            hasLastPose = false;
            returningNative = false;
            hideBodyNow = false;
            showArmsNow = false;
            manualChosenThisLife = false;
            wantFillLight = false;
            activeSpectateCam = null;
            if (fillLight)
            {
                fillLight.enabled = false;
            }
            // Clearing the elevator and dungeon caches with a zero probe time makes the next
            // subject search again at once.
            cachedElevator = null;
            nextElevatorProbe = 0f;
            cachedDungeon = null;
            cachedTile = null;
            cachedTileCount = 0;
            Restart();
        }

        /// <summary>
        /// Resets placement for a fresh start. arrivalTime 2 disables the arrival arc, length 0
        /// empties the trail, and placed false makes the next frame snap. With keepBlend true, a
        /// blend just started by BeginBlend and the returningNative flag survive; otherwise blendT
        /// = blendDur ends any blend.
        /// </summary>
        private void Restart(bool keepBlend = false)
        {
            arrivalTime = 2f;
            length = 0;
            placed = false;
            hasStation = false;
            hideCloseSubject = false;
            hasFpPitch = false;
            hasPolarShining = false;
            hasSmoothFocusY = false;
            time = 0f;
            probe = 0f;
            refresh = 0f;
            nextTileProbe = 0f;
            blockedSince = -1f;
            holdStationUntil = 0f;
            clipDepth = 0f;
            blurWeight = 0f;
            armVelocity = 0f;
            director.Reset();
            indoorActive = false;
            anchorVelocity = Vector3.zero;
            smoothVel = Vector3.zero;
            trailForward = Vector3.zero;
            cachedTile = null;
            hide.Clear();
            if (!keepBlend)
            {
                blendT = blendDur;
                returningNative = false;
                hideBodyNow = false;
                showArmsNow = false;
            }
        }

        /// <summary>
        /// Leave first restores everything, then the veil and the light objects are destroyed.
        /// </summary>
        public void Dispose()
        {
            Leave();
            if (veil)
            {
                Object.Destroy(veil.gameObject);
            }
            if (fillLight)
            {
                Object.Destroy(fillLight.gameObject);
                fillLight = null;
            }
        }

        /// <summary>
        /// Inside-factory only. While no elevator is cached, FindFirstObjectByType runs at most
        /// every 2 s. The focus counts as inside if the elevator bounds contain it, or if it lies
        /// within 2.2 m vertically and about 1.67 m (√2.8) horizontally of the inside point.
        /// </summary>
        private bool IsInsideMineshaftElevator(PlayerControllerB p, Vector3 focus)
        {
            if (!p || !p.isInsideFactory)
            {
                return false;
            }
            if (!cachedElevator && Time.unscaledTime >= nextElevatorProbe)
            {
                nextElevatorProbe = Time.unscaledTime + 2f;
                cachedElevator = Object.FindFirstObjectByType<MineshaftElevatorController>();
            }
            if (!cachedElevator)
            {
                return false;
            }
            if (cachedElevator.elevatorBounds &&
                cachedElevator.elevatorBounds.bounds.Contains(focus))
            {
                return true;
            }
            if (cachedElevator.elevatorInsidePoint)
            {
                Vector3 offset = focus - cachedElevator.elevatorInsidePoint.position;
                // Example: an offset of (1.2, 0.5, 1.0) gives 1.44 + 1.0 = 2.44 < 2.8, which
                // counts as inside.
                if (Mathf.Abs(offset.y) < 2.2f &&
                    offset.x * offset.x + offset.z * offset.z < 2.8f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The order of checks decides overlaps: vehicle beats elevator, elevator beats inside, and
        /// the ship applies only when not in the factory.
        /// </summary>
        private Area Classify(PlayerControllerB p, Vector3 focus)
        {
            if (p.inVehicleAnimation)
            {
                return Area.Vehicle;
            }
            if (IsInsideMineshaftElevator(p, focus))
            {
                return Area.Elevator;
            }
            if (p.isInsideFactory)
            {
                return Area.Inside;
            }
            return p.isInHangarShipRoom ? Area.Ship : Area.Outside;
        }

        /// <summary>
        /// Turns the rotation toward lookDelta while staying upright. The current rotation is split
        /// into yaw, pitch and roll, where roll is the signed angle around forward between an
        /// unrolled up and the actual up. Those angles, the delta and the rate limits go to
        /// Shots.UprightLookAngles. A delta shorter than 0.02 (0.0004 squared) leaves the rotation
        /// unchanged.
        /// </summary>
        private static Quaternion UprightAim(
            Quaternion current,
            Vector3 lookDelta,
            float dt,
            float response,
            float maxDegPerSec)
        {
            if (lookDelta.sqrMagnitude < 0.0004f)
            {
                return current;
            }
            Vector3 forward = current * Vector3.forward;
            float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            // Unity's positive x rotation tilts down, so pitch is the negative arcsine of
            // forward.y.
            float pitch = -Mathf.Asin(Mathf.Clamp(forward.y, -1f, 1f)) * Mathf.Rad2Deg;
            float roll = Vector3.SignedAngle(
                Quaternion.Euler(pitch, yaw, 0f) * Vector3.up,
                current * Vector3.up,
                forward);
            var (nextYaw, nextPitch, nextRoll) = Shots.UprightLookAngles(
                yaw,
                pitch,
                roll,
                lookDelta.x,
                lookDelta.y,
                lookDelta.z,
                dt,
                response,
                maxDegPerSec);
            return Quaternion.Euler(nextPitch, nextYaw, nextRoll);
        }

        /// <summary>
        /// Reads the keys once per frame and returns true if mode, style, station toggle or zoom
        /// changed. When several perspective keys are pressed in the same frame, Native wins, then
        /// FirstPerson, then Film, then Track.
        /// </summary>
        public bool Input(Keyboard keys, Mouse mouse, KeyMap map)
        {
            if (keys == null || !Application.isFocused)
            {
                return false;
            }
            bool changed = false;
            Perspective previous = mode;
            if (Pressed(keys, map.Native)) mode = Perspective.Native;
            else if (Pressed(keys, map.FirstPerson)) mode = Perspective.Eyes;
            else if (Pressed(keys, map.Film)) mode = Perspective.Rail;
            else if (Pressed(keys, map.Track)) mode = Perspective.Route;
            if (previous != mode)
            {
                // Any manual change stops the automatic indoor Route switch for the rest of this
                // life.
                manualChosenThisLife = true;
                if (mode == Perspective.Native)
                {
                    // With a pose to blend from, the return to Native plays a 0.25 s blend and
                    // stays custom until it ends. Without one, it cuts straight to the stock
                    // camera.
                    if (hasLastPose)
                    {
                        BeginBlend(0.25f);
                        returningNative = true;
                        Restart(true);
                    }
                    else
                    {
                        returningNative = false;
                        Restart();
                    }
                }
                else
                {
                    returningNative = false;
                    // 0.28 s for any switch into or out of Eyes, 0.26 s from Native, otherwise
                    // 0.28 s.
                    float duration = previous == Perspective.Eyes || mode == Perspective.Eyes ? 0.28f : previous == Perspective.Native ? 0.26f : 0.28f;
                    if (hasLastPose)
                    {
                        BeginBlend(duration);
                    }
                    // Restart keeps blend state only when a blend was actually started just
                    // before.
                    Restart(hasLastPose);
                }
                changed = true;
            }
            // Next minus previous, so pressing both in the same frame cancels out.
            int direction = (Pressed(keys, map.NextStyle) ? 1 : 0) - (Pressed(keys, map.PrevStyle) ? 1 : 0);
            // In Rail, cycles through the 12 styles and resets time so the new rail path starts at
            // its beginning. In Route, flips fixedPoint and forces an immediate station search.
            if (direction != 0 && mode == Perspective.Rail) { BeginBlend(0.32f); style = Shots.Cycle(style, direction, 12); time = 0f; changed = true; }
            else if (direction != 0 && mode == Perspective.Route) { BeginBlend(0.32f); fixedPoint = !fixedPoint; hasStation = false; probe = 0f; changed = true; }
            // Scroll zoom applies only to Route and Rail. Shots.ClampZoom receives the bounds 0.7
            // and 1.8, and changes under 0.001 are ignored.
            if (mouse != null && (mode == Perspective.Route || mode == Perspective.Rail))
            {
                float scroll = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(scroll) > 0.01f)
                {
                    float next = Shots.ClampZoom(zoom, scroll, 0.7f, 1.8f);
                    if (Mathf.Abs(next - zoom) > 0.001f)
                    {
                        zoom = next;
                        changed = true;
                    }
                }
            }
            return changed;
        }

        /// <summary>
        /// The camera's local position, rotation, near clip, culling mask and FOV are snapshotted
        /// in PoseCore just before it is moved, and written back by Restore.
        /// </summary>
        private Vector3 original;
        private Vector3 filtered;
        /// <summary>
        /// Fixed-point camera spot in Route. It is reused between probes and replaced only when
        /// Follow decides to recompute.
        /// </summary>
        private Vector3 station;
        /// <summary>
        /// The smoothed camera arm: a unit direction and a length from the placement focus.
        /// </summary>
        private Vector3 armDir;
        private Vector3 trailForward;
        private Vector3 smoothVel;
        private Vector3 lastSubjectPos;
        private Vector3 lastWorldPos;
        private Vector3 lastFocus;
        private Vector3 blendFromOffset;
        private Quaternion orientation;
        private Quaternion aim;
        private Quaternion lastWorldRot;
        private Quaternion blendFromRot;
        private float clip;
        private float time;
        private float probe;
        private float heading;
        private float armDist;
        private float fpPitch;
        /// <summary>
        /// Ring-buffer cursor and fill count for trail. head points at the newest sample.
        /// </summary>
        private int head;
        private int length;

        /// <summary>
        /// Up to 48 recent focus points, spaced at least 0.25 m apart.
        /// </summary>
        private readonly Vector3[] trail = new Vector3[48];

        /// <summary>
        /// Shortens an arm from focus toward desired until it clears geometry. A sphere cast stops
        /// 0.06 m before any hit, never closer than 0.18 m. If the resulting point still overlaps,
        /// it first tries stepping 0.14 m out along the hit normal, accepted only if that spot is
        /// free and in line of sight of the focus. Otherwise it pulls in another 0.16 m. Example:
        /// desired 3 m with a hit at 1.0 gives 0.94, or 0.78 if still overlapping.
        /// </summary>
        private static Vector3 ProbeArm(
            Vector3 focus,
            Vector3 desired,
            int worldMask,
            out float clearDist)
        {
            Vector3 arm = desired - focus;
            float distance = arm.magnitude;
            // Arms under 0.02 m are returned unchanged with their own length.
            if (distance < 0.02f)
            {
                clearDist = distance;
                return desired;
            }

            Vector3 armDirLocal = arm / distance;
            Vector3 point = desired;
            float usable = distance;
            // Without a hit, the normal defaults to pointing back at the focus, so the push-out
            // step moves inward.
            Vector3 normal = -armDirLocal;
            if (Physics.SphereCast(
                focus,
                ProbeRadius,
                armDirLocal,
                out RaycastHit hit,
                distance,
                worldMask,
                QueryTriggerInteraction.Ignore))
            {
                usable = Mathf.Max(0.18f, hit.distance - 0.06f);
                point = focus + armDirLocal * usable;
                normal = hit.normal;
            }

            if (Physics.CheckSphere(
                point,
                ClearanceRadius,
                worldMask,
                QueryTriggerInteraction.Ignore))
            {
                Vector3 outside = point + normal * 0.14f;
                if (!Physics.CheckSphere(
                        outside,
                        ClearanceRadius,
                        worldMask,
                        QueryTriggerInteraction.Ignore) &&
                    !Physics.Linecast(
                        focus,
                        outside,
                        worldMask,
                        QueryTriggerInteraction.Ignore))
                {
                    point = outside;
                    usable = (point - focus).magnitude;
                }
                else
                {
                    usable = Mathf.Max(
                        0.18f,
                        usable - 0.16f);
                    point = focus + armDirLocal * usable;
                }
            }

            clearDist = usable;
            return point;
        }

        /// <summary>
        /// Arm placement for Rail shots indoors with cutaway on. The anchor eases toward the focus,
        /// the arm direction turns at a limited angular speed, the length is cut at walls
        /// (including one predicted from the subject's motion), and the length eases in faster
        /// (0.23 s) than it grows back (0.55 s).
        /// </summary>
        private void PlaceRail(Vector3 focus, Vector3 desired, float dt, int worldMask)
        {
            // The first call after indoorActive was cleared snaps the anchor to the focus and
            // zeroes both velocities.
            if (!indoorActive)
            {
                armVelocity = 0f;
                anchorVelocity = Vector3.zero;
                anchorPosition = focus;
                indoorActive = true;
            }

            // SmoothDamp with time 0.13 / responseScale and a 25 m/s cap, so the anchor lags the
            // focus slightly.
            anchorPosition = Vector3.SmoothDamp(
                anchorPosition,
                focus,
                ref anchorVelocity,
                0.13f / responseScale,
                25f,
                dt);
            Vector3 offset = desired - focus;
            float distance = Mathf.Max(0.1f, offset.magnitude);
            Vector3 direction = offset.sqrMagnitude > 0.001f
                ? offset.normalized
                : Vector3.back;
            if (placed)
            {
                // The turn limit in radians per second is min(1.95, 6 / armDist). For example a 4
                // m arm turns at most 1.5 rad/s, while arms under about 3.08 m hit the 1.95 cap.
                // It is then scaled by dt and responseScale.
                float angularLimit = Mathf.Min(
                    1.95f,
                    6f / Mathf.Max(1f, armDist)) *
                    dt *
                    responseScale;
                direction = Vector3.RotateTowards(
                    armDir,
                    direction,
                    angularLimit,
                    0f).normalized;
            }

            // Looks 0.32 s ahead along the smoothed velocity, capped at 1.35 m. If that lead point
            // is reachable and the arm from it hits a wall, the distance becomes at most hit +
            // 0.68, but not below 1.55.
            Vector3 lead = Vector3.ClampMagnitude(smoothVel * 0.32f, 1.35f);
            if (lead.sqrMagnitude > 0.04f &&
                !Physics.Linecast(
                    focus,
                    focus + lead,
                    worldMask,
                    QueryTriggerInteraction.Ignore) &&
                Physics.SphereCast(
                    focus + lead,
                    ProbeRadius,
                    direction,
                    out RaycastHit leadHit,
                    distance,
                    worldMask,
                    QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Min(
                    distance,
                    Mathf.Max(1.55f, leadHit.distance + 0.68f));
            }

            // Casts as far as the longer of the new and current arm, so a wall in front of an
            // already long arm still shortens it. The result is not cut below 1.25.
            if (Physics.SphereCast(
                focus,
                ProbeRadius,
                direction,
                out RaycastHit hit,
                Mathf.Max(distance, armDist),
                worldMask,
                QueryTriggerInteraction.Ignore))
            {
                distance = Mathf.Min(
                    distance,
                    Mathf.Max(1.25f, hit.distance + 0.55f));
            }

            armDir = direction;
            // The first placement takes the distance directly instead of smoothing up to it.
            if (!placed)
            {
                armDist = distance;
            }
            // Shrinking uses the quicker 0.23 s time so the camera leaves walls faster than it
            // returns.
            float response = distance < armDist ? 0.23f : 0.55f;
            armDist = Mathf.SmoothDamp(
                armDist,
                distance,
                ref armVelocity,
                response / responseScale,
                9f,
                dt);
            // The position hangs off the smoothed anchor, not the raw focus.
            filtered = anchorPosition + armDir * armDist;
            hideCloseSubject = armDist < CloseHideDistance;
        }

        /// <summary>
        /// Returns a near-clip depth that cuts away a wall between the camera and the focus. Short
        /// arms (under 0.8 m) and clear arms return original. Otherwise the depth is the smaller of
        /// (focus depth − 0.6) and (hit depth + 0.22), never below original. Example: focus 3 m
        /// ahead and wall 1 m ahead gives min(2.4, 1.22) = 1.22.
        /// </summary>
        private static float ForegroundClip(
            Vector3 position,
            Quaternion rotation,
            Vector3 focus,
            int mask,
            float original)
        {
            Vector3 segment = position - focus;
            float length = segment.magnitude;
            if (length < 0.8f ||
                !Physics.SphereCast(
                    focus,
                    ProbeRadius,
                    segment / length,
                    out RaycastHit hit,
                    length,
                    mask,
                    QueryTriggerInteraction.Ignore))
            {
                return original;
            }

            Vector3 forward = rotation * Vector3.forward;
            float focusDepth = Vector3.Dot(
                focus - position,
                forward);
            float hitDepth = Vector3.Dot(
                hit.point - position,
                forward);
            return Mathf.Max(
                original,
                Mathf.Min(
                    focusDepth - 0.6f,
                    hitDepth + 0.22f));
        }

        /// <summary>
        /// Tests four lines from camPos: to the eye, the chest, and 0.24 m either side of the
        /// chest. It returns the unblocked fraction in quarter steps, 0 to 1. structural swaps the
        /// plain linecast for IndoorDirector.Blocked.
        /// </summary>
        private static float ScoreVisibility(
            PlayerControllerB p,
            Vector3 camPos,
            int worldMask,
            bool structural = false)
        {
            Vector3 body = p.transform.position;
            Vector3 side = p.transform.right * 0.24f;
            Vector3 eye = p.gameplayCamera
                ? p.gameplayCamera.transform.position
                : body + Vector3.up * 1.55f;
            // The chest sits 0.78 m up when crouching and 1.15 m otherwise.
            Vector3 chest = body + Vector3.up *
                (p.isCrouching ? 0.78f : 1.15f);
            bool[] hits =
            {
                IsBlocked(eye), IsBlocked(chest),
                IsBlocked(chest + side), IsBlocked(chest - side),
            };
            bool IsBlocked(Vector3 point)
            {
                return structural
                    ? IndoorDirector.Blocked(camPos, point, worldMask)
                    : Physics.Linecast(
                        camPos,
                        point,
                        worldMask,
                        QueryTriggerInteraction.Ignore);
            }
            int count = 0;
            for (int index = 0; index < hits.Length; index++)
            {
                if (!hits[index])
                {
                    count++;
                }
            }
            return count * 0.25f;
        }

        /// <summary>
        /// Outside and in vehicles only: keeps the candidate at least 0.65 m above ground found by
        /// a 3 m downward ray started 1 m above it. The lift is limited so the camera stays 0.35 m
        /// below any ceiling. Example: ground at 0 and candidate at 0.2 gives a lift of 0.45,
        /// reduced if a ceiling is within 0.8 m.
        /// </summary>
        private static Vector3 ApplyGroundClearance(
            PlayerControllerB p,
            Vector3 candidate,
            Area currentArea,
            int worldMask)
        {
            if (currentArea != Area.Outside &&
                currentArea != Area.Vehicle)
            {
                return candidate;
            }

            // Prefers the walkable-surface mask, falling back to the world mask when that mask is
            // zero.
            int groundMask = (StartOfRound.Instance &&
                StartOfRound.Instance.walkableSurfacesMask != 0)
                ? StartOfRound.Instance.walkableSurfacesMask
                : worldMask;
            if (!Physics.Raycast(
                candidate + Vector3.up,
                Vector3.down,
                out RaycastHit groundHit,
                3f,
                groundMask,
                QueryTriggerInteraction.Ignore))
            {
                return candidate;
            }

            float minimum = groundHit.point.y + 0.65f;
            if (candidate.y >= minimum)
            {
                return candidate;
            }
            float lift = minimum - candidate.y;
            if (Physics.Raycast(
                candidate,
                Vector3.up,
                out RaycastHit ceilingHit,
                lift + 0.35f,
                worldMask,
                QueryTriggerInteraction.Ignore))
            {
                lift = Mathf.Max(0f, ceilingHit.distance - 0.35f);
            }
            candidate.y += lift;
            return candidate;
        }

        /// <summary>
        /// Chooses where to put the camera when the straight arm is badly blocked. The straight
        /// result is kept if its clear length reaches min(0.62 × desired length, 1.15). Otherwise
        /// candidates are scored as length × (0.4 + 0.6 × visibility) and the best wins: the
        /// straight result, four yaw-rotated arms and one arm raised 0.38 m (×0.92).
        /// </summary>
        private static
        Vector3 ResolveDodgedTarget(
            PlayerControllerB p,
            Vector3 focus,
            Vector3 desired,
            Area currentArea,
            int worldMask)
        {
            Vector3 safeDesired = ApplyGroundClearance(
                p,
                desired,
                currentArea,
                worldMask);
            Vector3 best = ProbeArm(
                focus,
                safeDesired,
                worldMask,
                out float bestDistance);
            float desiredDistance = (safeDesired - focus).magnitude;
            // Example: a desired length of 3 gives a threshold of min(1.86, 1.15) = 1.15, so any
            // clear arm of 1.15 or more is used as is.
            if (desiredDistance < 0.05f ||
                bestDistance >= Mathf.Min(desiredDistance * 0.62f, 1.15f))
            {
                return best;
            }

            Vector3 arm = desired - focus;
            float bestScore = bestDistance * (
                0.4f + 0.6f *
                ScoreVisibility(p, best, worldMask));
            for (int index = 0; index < DodgeAngles.Length; index++)
            {
                float angle = DodgeAngles[index];
                Vector3 rotated = focus +
                    Quaternion.Euler(0f, angle, 0f) * arm;
                Vector3 safeCandidate = ApplyGroundClearance(
                    p,
                    rotated,
                    currentArea,
                    worldMask);
                Vector3 point = ProbeArm(
                    focus,
                    safeCandidate,
                    worldMask,
                    out float distance);
                float visibility = ScoreVisibility(
                    p,
                    point,
                    worldMask);
                float angleWeight = Mathf.Abs(angle) < 35f
                    ? 0.94f
                    : 0.86f;
                // Example: the straight result at 1.0 m with full visibility scores 1.0. A 25° arm
                // clear for 2 m with visibility 0.75 scores 2 × 0.85 × 0.94 ≈ 1.6 and wins.
                float score = distance *
                    (0.4f + 0.6f * visibility) *
                    angleWeight;
                if (score > bestScore)
                {
                    bestScore = score;
                    best = point;
                }
            }

            Vector3 raised = ApplyGroundClearance(
                p,
                desired + Vector3.up * 0.38f,
                currentArea,
                worldMask);
            Vector3 raisedPoint = ProbeArm(
                focus,
                raised,
                worldMask,
                out float raisedDistance);
            float raisedVisibility = ScoreVisibility(
                p,
                raisedPoint,
                worldMask);
            float raisedScore = raisedDistance *
                (0.4f + 0.6f * raisedVisibility) * 0.92f;
            if (raisedScore > bestScore)
            {
                best = raisedPoint;
            }
            return best;
        }

        /// <summary>
        /// Finds the dungeon tile holding the player, cached per dungeon and tile count. A
        /// still-valid cached tile is reused for 0.25 s. After that, the tile owning the floor
        /// collider under the feet is tried, then the cached tile if it still contains the player,
        /// then the smallest-volume tile that contains the player. Returns null when there is no
        /// dungeon or no tile matches.
        /// </summary>
        private DunGen.Tile ResolveIndoorTile(PlayerControllerB p)
        {
            var gen = RoundManager.Instance
                ? RoundManager.Instance.dungeonGenerator
                : null;
            var dungeon = gen != null
                ? gen.Generator.CurrentDungeon
                : null;
            if (dungeon == null ||
                dungeon.AllTiles == null ||
                dungeon.AllTiles.Count == 0)
            {
                cachedDungeon = null;
                cachedTile = null;
                cachedTileCount = 0;
                return null;
            }
            // A new dungeon or a changed tile count invalidates the cache and forces a probe now.
            if (dungeon != cachedDungeon ||
                cachedTileCount != dungeon.AllTiles.Count)
            {
                cachedDungeon = dungeon;
                cachedTileCount = dungeon.AllTiles.Count;
                cachedTile = null;
                nextTileProbe = 0f;
            }

            if (Time.unscaledTime < nextTileProbe &&
                cachedTile &&
                cachedTile.HasValidBounds &&
                cachedTile.gameObject.activeInHierarchy)
            {
                return cachedTile;
            }
            nextTileProbe = Time.unscaledTime + 0.25f;

            Vector3 origin = p.transform.position;
            int groundMask = (StartOfRound.Instance &&
                StartOfRound.Instance.walkableSurfacesMask != 0)
                ? StartOfRound.Instance.walkableSurfacesMask
                : StartOfRound.Instance.collidersAndRoomMaskAndDefault;
            // Casts 3.5 m down from 0.4 m above the feet and takes the tile that owns the floor
            // collider.
            if (Physics.Raycast(
                origin + Vector3.up * 0.4f,
                Vector3.down,
                out RaycastHit floor,
                3.5f,
                groundMask,
                QueryTriggerInteraction.Ignore))
            {
                DunGen.Tile beneath = floor.collider.GetComponentInParent<DunGen.Tile>();
                if (IsTileValidFor(beneath, dungeon, origin))
                {
                    cachedTile = beneath;
                    return cachedTile;
                }
            }
            if (IsTileValidFor(cachedTile, dungeon, origin))
            {
                return cachedTile;
            }

            // Where tile bounds overlap, the containing tile with the smallest local volume is
            // chosen.
            DunGen.Tile best = null;
            float bestSize = float.PositiveInfinity;
            for (int index = 0; index < dungeon.AllTiles.Count; index++)
            {
                DunGen.Tile tile = dungeon.AllTiles[index];
                if (!IsTileValidFor(tile, dungeon, origin))
                {
                    continue;
                }
                Vector3 size = tile.Placement.LocalBounds.size;
                float volume = size.x * size.y * size.z;
                if (volume < bestSize)
                {
                    bestSize = volume;
                    best = tile;
                }
            }
            cachedTile = best;
            return cachedTile;
        }

        /// <summary>
        /// A tile qualifies only if it belongs to this dungeon, has valid bounds, is active and
        /// contains the point. The point is tested in tile-local space against bounds whose size
        /// grows by 0.4, 0.8, 0.4 (half of that on each side).
        /// </summary>
        private static bool IsTileValidFor(
            DunGen.Tile tile,
            DunGen.Dungeon dungeon,
            Vector3 worldPos)
        {
            if (!tile ||
                tile.Dungeon != dungeon ||
                !tile.HasValidBounds ||
                !tile.gameObject.activeInHierarchy)
            {
                return false;
            }

            Vector3 localPos = tile.transform
                .InverseTransformPoint(worldPos);
            Bounds bounds = tile.Placement.LocalBounds;
            bounds.Expand(new Vector3(0.4f, 0.8f, 0.4f));
            return bounds.Contains(localPos);
        }

        /// <summary>
        /// Clamps a point into the tile's local bounds, 0.35 m in from each face. An axis narrower
        /// than 0.7 m has min above max and is left unclamped; for example local x bounds 0..0.5
        /// give 0.35 &gt; 0.15, so x is kept.
        /// </summary>
        private static Vector3 ClampInsideTile(
            DunGen.Tile tile,
            Vector3 worldCandidate)
        {
            if (!tile || !tile.HasValidBounds)
            {
                return worldCandidate;
            }

            Vector3 localCandidate = tile.transform
                .InverseTransformPoint(worldCandidate);
            Bounds bounds = tile.Placement.LocalBounds;
            Vector3 min = bounds.min +
                new Vector3(0.35f, 0.35f, 0.35f);
            Vector3 max = bounds.max -
                new Vector3(0.35f, 0.35f, 0.35f);
            if (min.x <= max.x)
            {
                localCandidate.x = Mathf.Clamp(
                    localCandidate.x,
                    min.x,
                    max.x);
            }
            if (min.y <= max.y)
            {
                localCandidate.y = Mathf.Clamp(
                    localCandidate.y,
                    min.y,
                    max.y);
            }
            if (min.z <= max.z)
            {
                localCandidate.z = Mathf.Clamp(
                    localCandidate.z,
                    min.z,
                    max.z);
            }
            return tile.transform
                .TransformPoint(localCandidate);
        }

        /// <summary>
        /// Route placement. The trail is extended, and a travel direction is derived from it. In
        /// trailing mode the camera is placed behind the subject along the most recent clear trail
        /// point. In fixed-point mode a scored station is searched for and held until it goes stale
        /// or blocked.
        /// </summary>
        private Vector3 Follow(
            PlayerControllerB p,
            Vector3 focus,
            Vector3 fallbackBack,
            Area currentArea,
            int worldMask)
        {
            // A new sample is added only when the focus has moved more than 0.25 m (0.0625
            // squared) from the newest one.
            if (length == 0 ||
                (trail[head] - focus).sqrMagnitude > 0.0625f)
            {
                head = (head + 1) % trail.Length;
                trail[head] = focus;
                length = System.Math.Min(length + 1, trail.Length);
            }
            if (length >= 3)
            {
                // Compares against the sample up to 6 steps back. Horizontal travel over 0.3 m
                // eases trailForward toward it at rate 4.5.
                Vector3 oldPosition = trail[
                    Shots.Cycle(head, -System.Math.Min(length - 1, 6), trail.Length)];
                Vector3 travel = focus - oldPosition;
                travel.y = 0f;
                if (travel.sqrMagnitude > 0.09f)
                {
                    Vector3 travelForwardRaw = travel.normalized;
                    trailForward = trailForward.sqrMagnitude < 0.01f
                        ? travelForwardRaw
                        : Vector3.Slerp(
                            trailForward,
                            travelForwardRaw,
                            1f - Mathf.Exp(-4.5f * Time.unscaledDeltaTime))
                            .normalized;
                }
            }
            // Behind the travel direction if there is one, else behind the smoothed body heading.
            Vector3 fallback = trailForward.sqrMagnitude > 0.01f
                ? -trailForward
                : fallbackBack;

            if (!fixedPoint)
            {
                float baseTrailDistance;
                switch (currentArea)
                {
                    // Base distances per area, scaled by zoom and the posture factor. For example
                    // inside at zoom 1.2 with scale 1 gives 2.94 m.
                    case Area.Ship: baseTrailDistance = 1.75f * zoom; break;
                    case Area.Vehicle: baseTrailDistance = 4.2f * zoom; break;
                    case Area.Outside: baseTrailDistance = 3.6f * zoom; break;
                    default: baseTrailDistance = 2.45f * zoom; break;
                }
                float trailDistance = baseTrailDistance *
                    postureDistScale;
                float baseHeight;
                switch (currentArea)
                {
                    case Area.Ship: baseHeight = 0.42f; break;
                    case Area.Vehicle: baseHeight = 1.65f; break;
                    case Area.Outside: baseHeight = 1.15f; break;
                    default: baseHeight = 0.68f; break;
                }
                // Never lower than 0.22 m above the focus.
                float height = Mathf.Max(
                    0.22f,
                    baseHeight + postureHeightOffset + headroomOffset);
                int lookBack = currentArea == Area.Outside
                    ? 14
                    : currentArea == Area.Ship ? 6 : 10;
                int limit = System.Math.Min(
                    length - 1,
                    lookBack);
                Vector3 clearTrailPoint = trail[head];
                // Walks back through the trail and keeps the last clear point. Blocked points in
                // the first two steps are skipped, but a blocked point at step 3 or later ends the
                // walk, so the chosen point stays on the near side of the first lasting
                // obstruction.
                for (int steps = 1; steps <= limit; steps++)
                {
                    Vector3 candidate = trail[
                        Shots.Cycle(head, -steps, trail.Length)];
                    if (indoorCutaway && currentArea == Area.Inside
                        ? IndoorDirector.Blocked(focus, candidate, worldMask)
                        : Physics.Linecast(
                            focus,
                            candidate,
                            worldMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        if (steps >= 3)
                        {
                            break;
                        }
                        continue;
                    }
                    clearTrailPoint = candidate;
                }

                Vector3 observedOffset = clearTrailPoint - focus;
                float observedDistance = observedOffset.magnitude;
                // Shots.TrailBlendWeight turns the clear trail distance into a 0..1 weight, which
                // steers both the direction and the distance below.
                float trailWeight = Shots.TrailBlendWeight(
                    observedDistance,
                    0.6f,
                    1.5f);
                Vector3 observedDirection = observedDistance > 0.05f
                    ? observedOffset / observedDistance
                    : fallback;
                fallback = Vector3.Slerp(
                    fallback,
                    observedDirection,
                    trailWeight);
                Vector3 direction = fallback.normalized;
                // The distance moves toward the observed trail distance, clamped to 0.78–1.15 of
                // the base distance. Example: base 2.45 and observed 4 gives a clamped 2.82, mixed
                // by the trail weight.
                float blendedTrailDistance = Mathf.Lerp(
                    trailDistance,
                    Mathf.Clamp(
                        observedDistance,
                        trailDistance * 0.78f,
                        trailDistance * 1.15f),
                    trailWeight);
                // Cutaway indoors: the arm is 19% longer, shifted right by 0.16 to 0.56 m as the
                // observed distance goes from 0.85 to 2.65, and raised 0.12 m. Example: observed
                // 1.75 sits halfway, SmoothStep gives 0.5, and the shift is 0.36 m.
                if (indoorCutaway && currentArea == Area.Inside)
                {
                    Vector3 railRight = Vector3.Cross(
                        direction,
                        Vector3.up).normalized;
                    float approach = Mathf.SmoothStep(
                        0f,
                        1f,
                        Mathf.InverseLerp(
                            0.85f,
                            2.65f,
                            observedDistance));
                    float railDistance = Mathf.Lerp(
                        trailDistance * 1.19f,
                        blendedTrailDistance * 1.19f,
                        trailWeight);
                    return focus + direction * railDistance +
                        railRight * (0.16f + 0.40f * approach) +
                        Vector3.up * (height + 0.12f);
                }
                return focus + direction * blendedTrailDistance +
                    Vector3.up * height;
            }

            // Stations farther than this from the focus are stale: 15 m outside or in vehicles,
            // 8.5 m elsewhere, scaled up (never down) by zoom.
            float maxDistance = (currentArea == Area.Outside ||
                currentArea == Area.Vehicle ? 15f : 8.5f) *
                Mathf.Max(1f, zoom);
            // Re-evaluated every 0.16 s for structural indoor dodging, 0.3 s otherwise, and at
            // once when there is no station.
            if (time >= probe || !hasStation)
            {
                bool dodgeStructure = indoorCutaway &&
                    currentArea == Area.Inside;
                probe = time + (dodgeStructure ? 0.16f : 0.3f);
                // A station is blocked when visibility drops below 0.75 (structural) or 0.5.
                // blockedSince records when the current blocked run started, and -1 means not
                // blocked.
                bool blocked = hasStation && ScoreVisibility(
                    p,
                    station,
                    worldMask,
                    dodgeStructure) < (dodgeStructure ? 0.75f : 0.5f);
                if (!blocked)
                {
                    blockedSince = -1f;
                }
                else if (blockedSince < 0f)
                {
                    blockedSince = time;
                }

                float stationDistance = Vector3.Distance(
                    station,
                    focus);
                float keepRange = dodgeStructure && !blocked
                    ? maxDistance * 1.2f
                    : maxDistance;
                // Recompute when there is no station or it is out of range, or when a structural
                // station is within 1 m. Keep it while unblocked. Otherwise recompute at once,
                // except in structural mode, which waits until it has been blocked for 0.32 s or
                // the 1.15 s hold has expired.
                bool recompute;
                if (!hasStation ||
                    stationDistance > keepRange)
                {
                    recompute = true;
                }
                else if (dodgeStructure && stationDistance < 1f)
                {
                    recompute = true;
                }
                else if (!blocked)
                {
                    recompute = false;
                }
                else if (!dodgeStructure)
                {
                    recompute = true;
                }
                else
                {
                    recompute = time - blockedSince >= 0.32f ||
                        time >= holdStationUntil;
                }

                if (recompute)
                {
                    bool hadStation = hasStation;
                    DunGen.Tile indoorTile = currentArea == Area.Inside
                        ? ResolveIndoorTile(p)
                        : null;
                    bool outdoorRecenter =
                        currentArea == Area.Outside ||
                        currentArea == Area.Vehicle;
                    // Outside, candidates circle a point led by 1.4 s of velocity, capped at 4.5
                    // m, so the station lands ahead of the subject's path.
                    Vector3 recenterFocus = outdoorRecenter
                        ? focus + Vector3.ClampMagnitude(
                            smoothVel * 1.4f,
                            4.5f)
                        : focus;
                    // Two passes of 8 azimuths 45° apart, relative to the fallback direction: pass
                    // 0 offset by 22.5° at +0.35 m, pass 1 unshifted at −0.25 m, 16 candidates in
                    // total.
                    int azimuthSamples = 8;
                    float principalDistance;
                    switch (currentArea)
                    {
                        case Area.Ship: principalDistance = 2.2f * zoom; break;
                        case Area.Vehicle: principalDistance = 8.5f * zoom; break;
                        case Area.Outside: principalDistance = 6.8f * zoom; break;
                        default: principalDistance = 4.3f * zoom; break;
                    }
                    float principalHeight;
                    switch (currentArea)
                    {
                        case Area.Ship: principalHeight = 0.58f; break;
                        case Area.Vehicle: principalHeight = 3.5f; break;
                        case Area.Outside: principalHeight = 3.1f; break;
                        default: principalHeight = 1.75f; break;
                    }
                    float bestScore = -1f;
                    // Fallback if no candidate survives: 65% of the principal distance along the
                    // fallback direction at principal height.
                    Vector3 bestPoint = focus +
                        fallback * (principalDistance * 0.65f) +
                        Vector3.up * principalHeight;
                    bool found = false;
                    // Predicted focus 0.6 s ahead, capped at 2.3 m. Structural candidates that can
                    // see it earn a bonus.
                    Vector3 predictedFocus = focus +
                        Vector3.ClampMagnitude(
                            smoothVel * 0.6f,
                            2.3f);
                    float stationClearance = currentArea == Area.Ship
                        ? 1f
                        : 1.5f;
                    for (int pass = 0; pass < 2; pass++)
                    {
                        float passHeight = principalHeight +
                            (pass == 0 ? 0.35f : -0.25f);
                        for (
                            int sample = 0;
                            sample < azimuthSamples;
                            sample++)
                        {
                        float azimuth = 360f / azimuthSamples * sample +
                            (pass == 0 ? 22.5f : 0f);
                        Vector3 candidateDirection =
                            Quaternion.Euler(0f, azimuth, 0f) * fallback;
                        Vector3 candidate = recenterFocus +
                            candidateDirection * principalDistance +
                            Vector3.up * passHeight;
                        if (indoorTile)
                        {
                            candidate = ClampInsideTile(
                                indoorTile,
                                candidate);
                        }
                        candidate = ApplyGroundClearance(
                            p,
                            candidate,
                            currentArea,
                            worldMask);
                        Vector3 candidatePoint = ProbeArm(
                            focus,
                            candidate,
                            worldMask,
                            out float candidateDistance);
                        // Rejects candidates whose clear arm is shorter than 1 m (ship) or 1.5 m,
                        // or that overlap geometry.
                        if (candidateDistance < stationClearance ||
                            Physics.CheckSphere(
                                candidatePoint,
                                ClearanceRadius,
                                worldMask,
                                QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }

                        float floorRange = outdoorRecenter ? 18f : 10f;
                        // Rejects points with no surface within 10 m (18 m outside) below them.
                        if (!Physics.Raycast(
                            candidatePoint,
                            Vector3.down,
                            floorRange,
                            worldMask,
                            QueryTriggerInteraction.Ignore))
                        {
                            continue;
                        }

                        float visibility = ScoreVisibility(
                            p,
                            candidatePoint,
                            worldMask,
                            dodgeStructure);
                        // At least three of the four body points must be visible.
                        if (visibility < 0.75f)
                        {
                            continue;
                        }

                        // The 0.372 m overlap test only affects scoring: a candidate with nothing
                        // nearby earns 0.45 extra.
                        bool exposed = Physics.CheckSphere(
                            candidatePoint,
                            0.372f,
                            worldMask,
                            QueryTriggerInteraction.Ignore);
                        float closeness = principalDistance * 0.78f;
                        // Prefers arms near 78% of the principal distance. Example: principal 4.3
                        // makes the preferred length 3.35, and a 2.5 m arm scores 1 − 0.85 / 4.3 ≈
                        // 0.80.
                        float principal = 1f - Mathf.Clamp01(
                            Mathf.Abs(candidateDistance - closeness) /
                            Mathf.Max(1f, principalDistance));
                        float score = visibility * 2f + principal +
                            (exposed ? 0f : 0.45f) +
                            Mathf.Min(candidateDistance, principalDistance) *
                                0.12f;
                        // Structural extras. A candidate must sit at least 1.5 m (2.25 squared) to
                        // the side of the run line. With a current station, it must stay within
                        // about 55° (dot 0.57) of the station's side and within 9.5 m of it, and
                        // it earns up to 1.25 for agreeing with that side. Without one, alignment
                        // with the fallback direction adds up to 1.
                        if (dodgeStructure)
                        {
                            Vector3 runDirection = smoothVel.sqrMagnitude > 0.36f
                                ? smoothVel.normalized
                                : -fallback;
                            Vector3 candidateOffset = candidatePoint - focus;
                            candidateOffset.y = 0f;
                            float longitudinal = Mathf.Clamp(
                                Vector3.Dot(candidateOffset, runDirection),
                                0f,
                                5f);
                            Vector3 lateral = candidateOffset -
                                runDirection * longitudinal;
                            if (lateral.sqrMagnitude < 2.25f)
                            {
                                continue;
                            }
                            if (hadStation)
                            {
                                Vector3 stationOffset = station - focus;
                                stationOffset.y = 0f;
                                if (Vector3.Dot(
                                    candidateOffset.normalized,
                                    stationOffset.normalized) < 0.57f)
                                {
                                    continue;
                                }
                                lateral = candidatePoint - station;
                                if (lateral.sqrMagnitude > 90.25f)
                                {
                                    continue;
                                }
                            }
                            if (!hadStation)
                            {
                                score += Vector3.Dot(
                                    candidateOffset.normalized,
                                    fallback);
                            }
                            if (!IndoorDirector.Blocked(
                                    candidatePoint,
                                    predictedFocus,
                                    worldMask))
                            {
                                score += 0.6f;
                            }

                            if (hadStation)
                            {
                                score += 1.25f *
                                    Vector3.Dot(
                                        (station - focus).normalized,
                                        (candidatePoint - focus).normalized);
                            }
                        }

                        if (score <= bestScore)
                        {
                            continue;
                        }
                        bestScore = score;
                        bestPoint = candidatePoint;
                        found = true;
                        }
                    }

                    if (found)
                    {
                        // Outside structural mode, replacing a station by more than 1 m starts a
                        // 0.28 s blend instead of a cut.
                        if (!dodgeStructure && hadStation)
                        {
                            Vector3 jump = bestPoint - station;
                            if (jump.sqrMagnitude > 1f &&
                                hasLastPose)
                            {
                                BeginBlend(0.28f);
                            }
                        }
                        blockedSince = -1f;
                        // A fresh station is held at least 1.15 s before a structural block may
                        // replace it.
                        holdStationUntil = time + 1.15f;
                        station = bestPoint;
                        hasStation = true;
                    }
                    else if (dodgeStructure &&
                        (!hasStation ||
                            stationDistance > maxDistance ||
                            blocked))
                    {
                        station = ProbeArm(
                            focus,
                            focus + fallback * 2.75f +
                                Vector3.up * 0.55f,
                            worldMask,
                            out _);
                        hasStation = true;
                        holdStationUntil = time + 1.15f;
                        blockedSince = -1f;
                    }
                    else if (!hasStation)
                    {
                        station = ResolveDodgedTarget(
                            p,
                            focus,
                            bestPoint,
                            currentArea,
                            worldMask);
                        hasStation = true;
                    }
                }
            }
            return station;
        }

        /// <summary>
        /// Rebuilds the list of renderers to hide. That list covers the model LODs, costume
        /// renderers and every other mesh or skinned-mesh renderer on the player, except the
        /// first-person arms, anything under the item holders or inside a GrabbableObject, and
        /// anything inside a Canvas. Callers throttle it to once per 0.5 s.
        /// </summary>
        private void RefreshHiddenRenderers(PlayerControllerB p)
        {
            hide.Clear();
            AddHidden(p.thisPlayerModel);
            AddHidden(p.thisPlayerModelLOD1);
            AddHidden(p.thisPlayerModelLOD2);
            if (p.headCostumeContainer)
            {
                Renderer[] headCostumes = p.headCostumeContainer
                    .GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in headCostumes)
                {
                    AddHidden(renderer);
                }
            }
            if (p.lowerTorsoCostumeContainer)
            {
                Renderer[] lowerCostumes = p.lowerTorsoCostumeContainer
                    .GetComponentsInChildren<Renderer>(true);
                foreach (Renderer renderer in lowerCostumes)
                {
                    AddHidden(renderer);
                }
            }
            Renderer[] renderers = p.GetComponentsInChildren<Renderer>(true);
            foreach (Renderer renderer in renderers)
            {
                if (!renderer || renderer == p.thisPlayerModelArms ||
                    !(renderer is MeshRenderer ||
                        renderer is SkinnedMeshRenderer))
                {
                    continue;
                }
                Transform owned = renderer.transform;
                if (IsDescendantOf(owned, p.localItemHolder) ||
                    IsDescendantOf(owned, p.serverItemHolder) ||
                    IsDescendantOf(
                        owned,
                        p.serverItemHolderNonTorsoRelative) ||
                    renderer.GetComponentInParent<GrabbableObject>() != null ||
                    renderer.GetComponentInParent<Canvas>() != null)
                {
                    continue;
                }
                AddHidden(renderer);
            }
        }

        /// <summary>
        /// Skips null and destroyed renderers and ones already listed, so costumes found again in
        /// the children scan are added once.
        /// </summary>
        private void AddHidden(Renderer r)
        {
            if (r && !hide.Contains(r))
            {
                hide.Add(r);
            }
        }

        /// <summary>
        /// Walks up the parent chain, so a transform counts as a descendant of itself. A null on
        /// either side returns false.
        /// </summary>
        private static bool IsDescendantOf(
            Transform child,
            Transform ancestor)
        {
            if (!child || !ancestor)
            {
                return false;
            }
            for (Transform cursor = child;
                cursor != null;
                cursor = cursor.parent)
            {
                if (cursor == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The finally block hides the veil whenever PoseCore did not prepare it this frame,
        /// including early returns and exceptions, so a stale overlay does not stay up.
        /// </summary>
        public void Pose(StartOfRound round, PlayerControllerB p)
        {
            try
            {
                PoseCore(round, p);
            }
            finally
            {
                if (veil && !veil.PreparedThisFrame)
                {
                    veil.Hide();
                }
            }
        }

        /// <summary>
        /// Screen overlay used for foreground blur and native reveal. It is created on demand and
        /// re-parented by recreation.
        /// </summary>
        private ForegroundVeil veil;
        private bool autoTrackIndoors = true;
        private bool darknessLift = true;
        private float firstPersonFov;
        /// <summary>
        /// Smoothed FOV applied to the spectate camera. A value under 1 means not yet initialised.
        /// </summary>
        private float smoothFov;
        private float smoothFovVel;
        private float postureDistVel;
        private float postureHeightOffset;
        private float postureHeightVel;
        private float headroomOffset;
        private float headroomVel;
        private float blockedSince = -1f;
        /// <summary>
        /// Placement, composition and framing for Route indoors with cutaway. It is reset whenever
        /// that path is not taken.
        /// </summary>
        private readonly IndoorDirector director = new IndoorDirector();
        private float smoothFocusY;
        private float smoothFocusYVel;
        /// <summary>
        /// Polar orbit state for rail style 10: yaw, radius and height with their spring
        /// velocities.
        /// </summary>
        private float polarYaw;
        private float polarYawVel;
        private float polarRadiusVel;
        private float polarHeightVel;
        /// <summary>
        /// Player currently watched. A different player in PoseCore triggers a full Restart.
        /// </summary>
        private PlayerControllerB subject;
        private Area area = Area.Outside;
        /// <summary>
        /// Camera currently moved by this rig. It is set only at the end of PoseCore and cleared by
        /// Restore.
        /// </summary>
        private Camera borrowed;
        private Camera activeSpectateCam;
        private Light fillLight;
        private bool wantFillLight;
        private float darknessStrength = 1f;
        private float responseScale = 1f;
        private bool hasSavedFov;
        private float zoom = 1f;
        /// <summary>
        /// Camera offset frozen when the subject jumps. The arrival arc swings from it to the new
        /// pose.
        /// </summary>
        private Vector3 arrivalOffset;
        private float arrivalTurn;
        private bool indoorCutaway;
        private bool foregroundBlur;
        private bool localReveal;
        private float holdStationUntil;
        private float clipDepth;
        private float blurWeight;
        private float armVelocity;
        private float savedFov = 66f;
        private float postureDistScale = 1f;
        private bool indoorActive;
        private Vector3 anchorVelocity;
        private Vector3 anchorPosition;
        private float polarRadius = 2.8f;
        private float polarHeight = 1.45f;
        private float arrivalTime = 2f;
        private float blendTurn;
        /// <summary>
        /// Equal values mean no blend is running at start-up.
        /// </summary>
        private float blendT = 0.26f;
        private float blendDur = 0.26f;
        private bool hasPolarShining;
        private DunGen.Dungeon cachedDungeon;
        private DunGen.Tile cachedTile;
        private int cachedTileCount;
        private float nextTileProbe;

        private HDAdditionalLightData fillData;
        private Light mutedVision;
        private MineshaftElevatorController cachedElevator;
        private float nextElevatorProbe;

        /// <summary>
        /// Caption names for the 12 rail styles, indexed by style. Both arrays must keep 12 entries
        /// to match the count passed to Shots.Cycle.
        /// </summary>
        private readonly string[] zh = new string[] { "环绕", "右侧平移", "左侧平移", "越肩", "迎面", "升降", "俯瞰", "低机位", "推拉", "弧线", "闪灵跟拍", "居中" };
        private readonly string[] en = new string[] { "Orbit", "Truck R", "Truck L", "Shoulder", "Lead", "Crane", "Aerial", "Low", "Dolly", "Arc", "Shining", "Center" };

        /// <summary>
        /// Computes and applies the camera pose for one frame. In order, it validates the inputs,
        /// measures the focus and area, handles a subject jump or change and the automatic indoor
        /// switch, leaves early for Native, and updates velocity, posture and headroom. It then
        /// places the camera for the mode, applies any blend, arrival arc and aim limit, records
        /// the last pose and finally writes the camera.
        /// </summary>
        private void PoseCore(StartOfRound round, PlayerControllerB p)
        {
            // Only a live, controlled player with a gameplay camera is posed. Otherwise the camera
            // is left untouched.
            if (!round || !round.spectateCamera || !p ||
                p.isPlayerDead || !p.isPlayerControlled || !p.gameplayCamera)
            {
                return;
            }

            // Unscaled, and capped at 0.09 s so a hitch cannot throw the springs far.
            float dt = Mathf.Min(0.09f, Time.unscaledDeltaTime);
            Transform owner = p.gameplayCamera.transform;
            Vector3 bodyPosition = p.transform.position;
            // 69% of the way from the feet to the eye camera, for example 1.1 m up when the eyes
            // are 1.6 m up.
            Vector3 focus = Vector3.Lerp(
                bodyPosition,
                owner.position,
                0.69f);
            Area currentArea = Classify(p, focus);
            // Detects the same subject suddenly relocating in Route: more than 5 m since the last
            // frame, or more than 1.5 m right after an arrival began.
            bool arcFromSubject =
                subject == p &&
                mode == Perspective.Route &&
                (bodyPosition - lastSubjectPos).sqrMagnitude >
                    (arrivalTime < 0.01f
                        ? 2.25f
                        : 25f);
            // The arrival arc needs a previous pose whose offset is at least 0.5 m. That offset is
            // frozen as the arc's start.
            if (arcFromSubject && arrivalTime >= 0.01f)
            {
                Vector3 frozenOffset = lastWorldPos - lastFocus;
                if (!hasLastPose ||
                    frozenOffset.sqrMagnitude < 0.25f)
                {
                    arcFromSubject = false;
                }
                else
                {
                    arrivalOffset = frozenOffset;
                }
            }
            // Indoors, a player who has not picked a mode this life is moved to trailing Route,
            // blending from the last pose when there is one.
            if (autoTrackIndoors &&
                !manualChosenThisLife &&
                mode == Perspective.Native &&
                !returningNative &&
                p.isInsideFactory)
            {
                mode = Perspective.Route;
                fixedPoint = false;
                if (hasLastPose)
                {
                    BeginBlend(0.35f);
                }
                Restart(hasLastPose);
            }

            // The vertical focus is smoothed with a 0.25 s spring so steps and stairs do not
            // bounce the camera. Jumps over 1.35 m and elevator rides snap it instead.
            if (!hasSmoothFocusY ||
                Mathf.Abs(focus.y - smoothFocusY) > 1.35f ||
                currentArea == Area.Elevator)
            {
                smoothFocusY = focus.y;
                smoothFocusYVel = 0f;
                hasSmoothFocusY = true;
            }
            else
            {
                smoothFocusY = Shots.SpringDamp(
                    smoothFocusY,
                    focus.y,
                    ref smoothFocusYVel,
                    dt,
                    0.25f);
            }
            // Eyes keeps the true height. Every other mode places around the smoothed height.
            Vector3 placementFocus = new Vector3(
                focus.x,
                mode == Perspective.Eyes
                    ? focus.y
                    : smoothFocusY,
                focus.z);
            if (subject != p)
            {
                subject = p;
                area = currentArea;
                lastSubjectPos = bodyPosition;
                hasLastPose = false;
                Restart();
            }
            else if (area != currentArea)
            {
                bool highSpeedTransition =
                    (bodyPosition - lastSubjectPos).sqrMagnitude > 25f;
                area = currentArea;
                if (highSpeedTransition)
                {
                    lastSubjectPos = bodyPosition;
                    hasLastPose = false;
                    Restart();
                }
                else
                {
                    if (hasLastPose && mode != Perspective.Native)
                    {
                        BeginBlend(0.32f);
                    }
                    hasStation = false;
                    probe = 0f;
                    cachedTile = null;
                }
            }

            // Plain Native records the stock camera as the last pose, so a later switch can blend
            // from it, and returns without borrowing the camera.
            if (mode == Perspective.Native && !returningNative)
            {
                Transform native = round.spectateCamera.transform;
                lastWorldPos = native.position;
                lastWorldRot = native.rotation;
                lastFocus = placementFocus;
                hasLastPose = true;
                hideBodyNow = false;
                showArmsNow = false;
                lastSubjectPos = bodyPosition;
                return;
            }

            // Horizontal velocity from frame motion, eased at rate 5. Readings above 20 m/s (400
            // squared) are treated as a jump and replaced by zero.
            if (dt > 0.0001f)
            {
                Vector3 observed = (bodyPosition - lastSubjectPos) / dt;
                observed.y = 0f;
                if (observed.sqrMagnitude > 400f)
                {
                    observed = Vector3.zero;
                }
                smoothVel = Vector3.Lerp(
                    smoothVel,
                    observed,
                    1f - Mathf.Exp(-dt * 5f));
            }
            lastSubjectPos = bodyPosition;
            int worldMask = round.collidersAndRoomMaskAndDefault;
            // Sprinting, or moving faster than 4.2 m/s, and crouching choose target distance and
            // height factors, eased by springs of 0.35 and 0.32 s.
            var (desiredScale, desiredHeight) =
                Shots.PostureFramingScale(
                    p.isSprinting || smoothVel.magnitude >
                        4.2f,
                    p.isCrouching);
            postureDistScale = Shots.SpringDamp(
                postureDistScale,
                desiredScale,
                ref postureDistVel,
                dt,
                0.35f);
            postureHeightOffset = Shots.SpringDamp(
                postureHeightOffset,
                desiredHeight,
                ref postureHeightVel,
                dt,
                0.32f);

            float targetHeadroom = 0f;
            if (currentArea == Area.Inside)
            {
                // Looks up to 3 m for a ceiling. One under 1.5 m lowers the camera by up to 0.42,
                // for example 1.2 m gives −0.3. One over 2.3 m raises it 0.2, and no ceiling
                // raises it 0.22.
                if (IndoorDirector.Structure(
                        placementFocus,
                        Vector3.up,
                        3f,
                        0f,
                        worldMask,
                        out RaycastHit ceiling))
                {
                    targetHeadroom = ceiling.distance < 1.5f
                        ? Mathf.Clamp(
                            ceiling.distance - 1.5f,
                            -0.42f,
                            0f)
                        : ceiling.distance > 2.3f ? 0.20f : 0f;
                }
                else
                {
                    targetHeadroom = 0.22f;
                }
            }
            headroomOffset = Shots.SpringDamp(
                headroomOffset,
                targetHeadroom,
                ref headroomVel,
                dt,
                0.35f);

            // Defaults to the gameplay camera pose, which Eyes keeps.
            Vector3 worldPos = owner.position;
            Quaternion worldRot = owner.rotation;
            // Indoors with cutaway, Route goes through the director and Rail goes through
            // PlaceRail.
            bool indoorAttempt = indoorCutaway &&
                currentArea == Area.Inside &&
                (mode == Perspective.Route ||
                 mode == Perspective.Rail);
            bool resolvedIndoor = indoorAttempt && mode == Perspective.Route;
            if (!resolvedIndoor)
            {
                director.Reset();
            }
            // Cleared on every frame outside the PlaceRail path, so the rail anchor snaps again
            // when that path resumes.
            if (!indoorAttempt || resolvedIndoor)
            {
                indoorActive = false;
            }
            // time runs only while a custom pose is computed. It drives the probes, refresh
            // throttles and rail paths.
            time += dt;

            // Reached only while returningNative: the blend target is the stock camera pose.
            if (mode == Perspective.Native)
            {
                Transform native = round.spectateCamera.transform;
                worldPos = native.position;
                worldRot = native.rotation;
                hideCloseSubject = false;
            }
            else if (mode == Perspective.Eyes)
            {
                hideCloseSubject = false;
                if (time >= refresh)
                {
                    refresh = time + 0.5f;
                    RefreshHiddenRenderers(p);
                }
                // For remote players without vehicle, ladder or jetpack control, the camera pitch
                // is stabilised: jumps are clamped to 28° by Shots.ClampPitchJump and eased at
                // rate 18, then recombined with the parent rotation.
                if (!p.IsOwner &&
                    !p.inVehicleAnimation &&
                    !p.isClimbingLadder &&
                    !p.jetpackControls)
                {
                    Vector3 localAngles = owner.localEulerAngles;
                    if (!hasFpPitch)
                    {
                        fpPitch = localAngles.x;
                        hasFpPitch = true;
                    }
                    else
                    {
                        float stableTarget = Shots.ClampPitchJump(
                            fpPitch,
                            localAngles.x,
                            28f);
                        fpPitch = Shots.SmoothAngleDelta(
                            fpPitch,
                            stableTarget,
                            dt,
                            18f);
                    }
                    localAngles.x = fpPitch;
                    Quaternion parentRotation = owner.parent != null
                        ? owner.parent.rotation
                        : Quaternion.identity;
                    worldRot = parentRotation * Quaternion.Euler(localAngles);
                }
                else
                {
                    hasFpPitch = false;
                }
                placed = true;
            }
            else
            {
                if (placed)
                {
                    // A jump across the arrival arc, or a focus move of more than 6 m (director
                    // path) or 12 m since the last frame, restarts placement instead of smoothing
                    // across it.
                    bool recentre =
                        arcFromSubject ||
                        (lastFocus - placementFocus).sqrMagnitude >
                            (resolvedIndoor
                                ? 36f
                                : 144f);
                    if (recentre)
                    {
                        Restart();
                        time = dt;
                    }
                }
                float facingY = p.transform.eulerAngles.y;
                // The body heading is eased at rate 5, or 2.5 for style 10, times responseScale.
                // The first placed frame takes it directly.
                heading = placed
                    ? Shots.SmoothAngleDelta(
                        heading,
                        facingY,
                        dt,
                        (style == 10
                            ? 2.5f
                            : 5f) *
                            responseScale)
                    : facingY;
                Quaternion bodyRotation = Quaternion.Euler(
                    0f,
                    heading,
                    0f);
                Vector3 desired;
                // In the mineshaft elevator the camera goes to a fixed corner of the car, given in
                // the inside point's local space.
                if (currentArea == Area.Elevator &&
                    cachedElevator &&
                    cachedElevator.elevatorInsidePoint)
                {
                    desired = cachedElevator.elevatorInsidePoint
                        .TransformPoint(new Vector3(0.95f, 1.85f, -0.95f));
                }
                else if (mode == Perspective.Route)
                {
                    desired = Follow(
                        p,
                        placementFocus,
                        bodyRotation * Vector3.back,
                        currentArea,
                        worldMask);
                }
                else
                {
                    float yaw = facingY + 180f;
                    if (style == 10)
                    {
                        // Style 10 orbits the player at a polar yaw, radius and height, each eased
                        // by a 0.22 / responseScale spring toward a point behind the player.
                        float shiningDistance =
                            2.85f *
                            Shots.ContextScale(
                                currentArea == Area.Inside,
                                currentArea == Area.Ship,
                                currentArea == Area.Vehicle) *
                            zoom * postureDistScale;
                        float shiningHeadroom =
                            1.45f +
                            postureHeightOffset +
                            headroomOffset;
                        if (!hasPolarShining)
                        {
                            // On entry, the orbit starts from where the last camera was relative
                            // to the body, with the radius clamped to 1.3 .. 1.4 × target
                            // distance.
                            Vector3 from = (hasLastPose
                                ? lastWorldPos
                                : bodyPosition +
                                    bodyRotation * Vector3.back *
                                        shiningDistance) -
                                bodyPosition;
                            from.y = 0f;
                            polarYaw = from.sqrMagnitude > 0.04f
                                ? Mathf.Atan2(from.x, from.z) *
                                    Mathf.Rad2Deg
                                : yaw;
                            polarRadius = Mathf.Clamp(
                                from.magnitude,
                                1.3f,
                                shiningDistance * 1.4f);
                            polarHeight = shiningHeadroom;
                            polarYawVel = polarRadiusVel =
                                polarHeightVel = 0f;
                            hasPolarShining = true;
                        }
                        // Unwraps the target yaw next to the current one, so the spring takes the
                        // short way around.
                        float shiningYaw = polarYaw +
                            Mathf.DeltaAngle(polarYaw, yaw);
                        float shiningResponse =
                            0.22f / responseScale;
                        polarYaw = Shots.SpringDamp(
                            polarYaw,
                            shiningYaw,
                            ref polarYawVel,
                            dt,
                            shiningResponse);
                        polarRadius = Shots.SpringDamp(
                            polarRadius,
                            shiningDistance,
                            ref polarRadiusVel,
                            dt,
                            shiningResponse);
                        polarHeight = Shots.SpringDamp(
                            polarHeight,
                            shiningHeadroom,
                            ref polarHeightVel,
                            dt,
                            shiningResponse);
                        desired = bodyPosition + Quaternion.Euler(
                            0f,
                            polarYaw,
                            0f) * Vector3.forward *
                                Mathf.Max(1.1f, polarRadius) +
                            Vector3.up * polarHeight;
                    }
                    else
                    {
                        hasPolarShining = false;
                        // Other styles take sideways, height and backward factors from Shots.Rail
                        // at the current time, scaled by area and zoom. The height scale is capped
                        // at 1.35.
                        var (sideways, height, backward) =
                            Shots.Rail(style, time);
                        float railScale =
                            Shots.ContextScale(
                                currentArea == Area.Inside,
                                currentArea == Area.Ship,
                                currentArea == Area.Vehicle) * zoom;
                        desired = bodyPosition + bodyRotation * new Vector3(
                            sideways * railScale,
                            height * Mathf.Min(railScale, 1.35f),
                            backward * railScale);
                    }
                }

                if (resolvedIndoor)
                {
                    filtered = director.Place(
                        fixedPoint,
                        desired,
                        placementFocus,
                        smoothVel,
                        fixedPoint
                            ? null
                            : ResolveIndoorTile(p),
                        worldMask,
                        dt,
                        responseScale);
                    hideCloseSubject = (filtered - placementFocus).sqrMagnitude <
                        CloseHideDistance * CloseHideDistance;
                }
                else if (indoorAttempt)
                {
                    PlaceRail(placementFocus, desired, dt, worldMask);
                }
                else if (mode == Perspective.Route && fixedPoint ||
                    currentArea == Area.Elevator)
                {
                    Vector3 safeDesired = ApplyGroundClearance(
                        p,
                        desired,
                        currentArea,
                        worldMask);
                    filtered = ProbeArm(
                        placementFocus,
                        safeDesired,
                        worldMask,
                        out float straightDistance);
                    armDist = straightDistance;
                    Vector3 filteredArm =
                        filtered - placementFocus;
                    armDir = filteredArm.sqrMagnitude >
                        0.0001f
                        ? filteredArm / Mathf.Max(
                            0.01f,
                            straightDistance)
                        : bodyRotation * Vector3.back;
                    hideCloseSubject = straightDistance < CloseHideDistance;
                }
                else
                {
                    // Trailing Route, and Rail outdoors or without cutaway: the dodge-resolved
                    // target is smoothed. The direction slerps at rate 9, and urgency 1.8 applies
                    // when the arm is over 1.75 × the target, so a wall pulls it in faster.
                    Vector3 raw = ResolveDodgedTarget(
                        p,
                        placementFocus,
                        desired,
                        currentArea,
                        worldMask) - placementFocus;
                    float targetDistance = Mathf.Max(
                        0.22f,
                        raw.magnitude);
                    Vector3 targetDir = raw.sqrMagnitude > 0.0001f
                        ? raw / targetDistance
                        : bodyRotation * Vector3.back;
                    if (!placed)
                    {
                        armDir = targetDir;
                        armDist = targetDistance;
                    }
                    else
                    {
                        float urgency = armDist >
                            targetDistance * 1.75f
                            ? 1.8f
                            : 1f;
                        armDir = Vector3.Slerp(
                            armDir,
                            targetDir,
                            1f - Mathf.Exp(
                                -dt * 9f *
                                responseScale * urgency)).normalized;
                        float followAlpha = Shots.AsymmetricAlpha(
                            armDist,
                            targetDistance,
                            dt,
                            30f * responseScale,
                            3.4f * responseScale * urgency);
                        armDist = Mathf.Lerp(
                            armDist,
                            targetDistance,
                            followAlpha);
                    }
                    Vector3 safeCandidate = ApplyGroundClearance(
                            p,
                            placementFocus + armDir * armDist,
                            currentArea,
                            worldMask);
                    filtered = ProbeArm(
                            placementFocus,
                            safeCandidate,
                            worldMask,
                            out float usable);
                    // After re-probing, the smoothed length is cut to what is clear, so the arm
                    // never stays longer than the wall allows.
                    armDist = Mathf.Min(armDist, usable);
                    hideCloseSubject = usable < CloseHideDistance;
                }

                if (hideCloseSubject && time >= refresh)
                {
                    refresh = time + 0.5f;
                    RefreshHiddenRenderers(p);
                }

                Vector3 toSubject = placementFocus - filtered;
                // The director composes the aim toward a point 0.28 m below the focus (0.12 m when
                // crouching), then may adjust the position for framing.
                if (resolvedIndoor)
                {
                    Camera frameCamera = round.spectateCamera;
                    Vector3 aimPoint = placementFocus - Vector3.up *
                        (p.isCrouching
                            ? 0.12f
                            : 0.28f);
                    aim = director.Compose(
                        filtered,
                        aimPoint,
                        smoothVel,
                        frameCamera.fieldOfView,
                        frameCamera.aspect,
                        dt,
                        responseScale);
                    filtered = director.Frame(
                        filtered,
                        aim,
                        placementFocus,
                        smoothVel,
                        frameCamera.fieldOfView,
                        frameCamera.aspect,
                        dt);
                }
                else if (!placed)
                {
                    // The first placed frame looks straight at the focus. Later frames turn
                    // through UprightAim, capped at 160 deg/s indoors and 280 deg/s elsewhere,
                    // times responseScale.
                    aim = toSubject.sqrMagnitude > 0.0004f
                        ? Quaternion.LookRotation(toSubject)
                        : owner.rotation;
                }
                else
                {
                    aim = UprightAim(
                        aim,
                        toSubject,
                        dt,
                        0.09f / responseScale,
                        (indoorAttempt
                            ? 160f
                            : 280f) *
                            responseScale);
                }
                placed = true;
                worldPos = filtered;
                worldRot = aim;
            }

            bool blend = blendT < blendDur;
            if (blend)
            {
                Vector3 offset = worldPos - placementFocus;
                // On the first blend frame, Route outside the director and Rail stretch the blend
                // to cover the move: the longer of angle / 92 and distance / 15, capped at 1.65 s.
                // Example: a 3 m move gives 0.2, a 120° swing gives 1.3 s.
                if (((mode == Perspective.Route && !resolvedIndoor) ||
                    mode == Perspective.Rail) &&
                    blendT == 0f)
                {
                    float turn = Vector3.Angle(
                        blendFromOffset,
                        offset);
                    float travel = Vector3.Distance(
                        blendFromOffset,
                        offset);
                    blendDur = Mathf.Max(
                        blendDur,
                        Mathf.Min(
                            1.65f,
                            Mathf.Max(
                                turn / 92f,
                                travel / 15f)));
                }
                // Director blends estimate path length as the arc turn × mean radius combined with
                // the radius change. Example: 90° at radii 2 and 3 gives about 3.93 m, and
                // Shots.IndoorBlendSeconds sets the duration from that and the larger of the
                // offset and rotation turns.
                if (resolvedIndoor && blendT == 0f)
                {
                    float turn = Vector3.Angle(
                        blendFromOffset,
                        offset);
                    float yawTurn = Quaternion.Angle(
                        blendFromRot,
                        worldRot);
                    float radiusChange = Mathf.Abs(
                        blendFromOffset.magnitude - offset.magnitude);
                    float travel = turn * Mathf.Deg2Rad * 0.5f *
                        (blendFromOffset.magnitude + offset.magnitude);
                    float effectiveTurn = Mathf.Max(turn, yawTurn);
                    float effectiveTravel = Mathf.Sqrt(
                        radiusChange * radiusChange + travel * travel);
                    blendDur = Shots.IndoorBlendSeconds(
                        blendDur,
                        effectiveTurn,
                        effectiveTravel);
                }
                blendT += dt;
                // Outside Route, a start and end more than 10 m apart cancel the blend and cut.
                if (mode != Perspective.Route &&
                    (blendFromOffset - offset).sqrMagnitude > 100f)
                {
                    blendT = blendDur;
                    returningNative = false;
                    blend = false;
                }
                else
                {
                    // When a blend back to Native ends, the pose is recorded and the camera is not
                    // borrowed, so the stock view resumes.
                    if (blendT >= blendDur && returningNative)
                    {
                        returningNative = false;
                        lastWorldPos = worldPos;
                        lastWorldRot = worldRot;
                        lastFocus = placementFocus;
                        hasLastPose = true;
                        hideBodyNow = false;
                        showArmsNow = false;
                        return;
                    }
                    float normalized = blendT / blendDur;
                    float amount = resolvedIndoor
                        ? Shots.StationTravel(normalized)
                        : Shots.SmootherStep(normalized);
                    float fromLength = blendFromOffset.magnitude;
                    float toLength = offset.magnitude;
                    Vector3 blended;
                    // Arms over 0.75 m swing level along LevelArc. Nearly opposite directions go
                    // via a side vector so the camera does not pass through the focus. Other arms
                    // slerp direction and lerp length, and tiny arms lerp linearly.
                    if ((mode == Perspective.Route ||
                        mode == Perspective.Rail) &&
                        fromLength > 0.75f && toLength > 0.75f)
                    {
                        blended = placementFocus + LevelArc(
                            blendFromOffset,
                            offset,
                            amount,
                            ref blendTurn);
                    }
                    else if (fromLength > 0.08f && toLength > 0.08f)
                    {
                        Vector3 fromDirection = blendFromOffset / fromLength;
                        Vector3 toDirection = offset / toLength;
                        if (Vector3.Dot(fromDirection, toDirection) < -0.98f)
                        {
                            Vector3 side = Vector3.Cross(
                                Vector3.up,
                                fromDirection);
                            if (side.sqrMagnitude < 0.01f)
                            {
                                side = Vector3.right;
                            }
                            side.Normalize();
                            Vector3 direction = amount < 0.5f
                                ? Vector3.Slerp(
                                    fromDirection,
                                    side,
                                    amount * 2f)
                                : Vector3.Slerp(
                                    side,
                                    toDirection,
                                    (amount - 0.5f) * 2f);
                            blended = placementFocus + direction.normalized *
                                Mathf.Lerp(
                                    fromLength,
                                    toLength,
                                    amount);
                        }
                        else
                        {
                            blended = placementFocus + Vector3.Slerp(
                                fromDirection,
                                toDirection,
                                amount).normalized *
                                Mathf.Lerp(
                                    fromLength,
                                    toLength,
                                    amount);
                        }
                    }
                    else
                    {
                        blended = placementFocus + Vector3.Lerp(
                            blendFromOffset,
                            offset,
                            amount);
                    }
                    Vector3 blendedArm = blended - placementFocus;
                    // Blended points over 0.25 m out are lifted off the ground and, except in the
                    // cutaway paths, probed clear of walls.
                    if (blendedArm.magnitude > 0.25f)
                    {
                        blended = ApplyGroundClearance(
                            p,
                            blended,
                            currentArea,
                            worldMask);
                        worldPos = indoorAttempt
                            ? blended
                            : ProbeArm(
                                placementFocus,
                                blended,
                                worldMask,
                                out _);
                    }
                    else
                    {
                        worldPos = blended;
                    }
                    worldRot = Quaternion.Slerp(
                        blendFromRot,
                        worldRot,
                        amount);
                    // Route and Rail blends are also pulled toward looking at the focus, with
                    // weight 4a(1−a): 0 at both ends and 1 at the midpoint.
                    if (mode == Perspective.Route ||
                        mode == Perspective.Rail)
                    {
                        Vector3 blendFacing = placementFocus - worldPos;
                        if (blendFacing.sqrMagnitude > 0.04f)
                        {
                            Quaternion blendAim = Quaternion.LookRotation(
                                placementFocus - worldPos);
                            worldRot = Quaternion.Slerp(
                                worldRot,
                                blendAim,
                                4f * amount * (1f - amount));
                        }
                    }
                    blend = blendT < blendDur;
                }
            }
            // A subject jump cancels any blend and starts the arrival arc at time 0.
            if (arcFromSubject)
            {
                arrivalTime = 0f;
                arrivalTurn = 0f;
                blendT = blendDur;
                blend = false;
            }
            // For 1.55 s after a jump, Route swings from the frozen offset toward the live one by
            // 1 − Shots.ArrivalWeight and turns toward the subject by that weight. Its time does
            // not advance on the frame the jump is detected.
            if (mode == Perspective.Route && !blend &&
                arrivalTime < Shots.ArrivalDuration)
            {
                float arrivalAmount = Shots.ArrivalWeight(arrivalTime);
                Vector3 step = LevelArc(
                    arrivalOffset,
                    worldPos - focus,
                    1f - arrivalAmount,
                    ref arrivalTurn);
                Vector3 requested = focus + step;
                worldPos = indoorAttempt
                    ? requested
                    : ProbeArm(
                        focus,
                        requested,
                        worldMask,
                        out _);
                Vector3 toSubject = focus - worldPos;
                if (toSubject.sqrMagnitude > 0.01f)
                {
                    worldRot = Quaternion.Slerp(
                        worldRot,
                        Quaternion.LookRotation(toSubject),
                        arrivalAmount);
                }
                if (!arcFromSubject)
                {
                    arrivalTime += dt;
                }
            }
            else
            {
                arrivalTime = 2f;
            }

            // In Route and Rail, once more than 0.6 m away, the camera may point at most 20° off
            // the focus.
            if ((mode == Perspective.Route ||
                 mode == Perspective.Rail) &&
                (focus - worldPos).sqrMagnitude > 0.36f &&
                Vector3.Angle(
                    worldRot * Vector3.forward,
                    focus - worldPos) > 20f)
            {
                worldRot = Quaternion.RotateTowards(
                    Quaternion.LookRotation(focus - worldPos),
                    worldRot,
                    20f);
            }

            float distance = (worldPos - owner.position).magnitude;
            // Arms show only in Eyes for the local owner, and during a blend only once within 0.18
            // m of the eye camera.
            showArmsNow =
                mode == Perspective.Eyes &&
                p.IsOwner &&
                (!blend || distance <= EyeArmsShowDistance);
            // The body hides in Eyes (during a blend, once within 0.6 m), whenever the camera is
            // within 0.6 m of the eye camera, or when placement flagged it as too close.
            hideBodyNow =
                (mode == Perspective.Eyes &&
                    (!blend || distance <= EyeBodyHideDistance)) ||
                distance <= EyeBodyHideDistance ||
                hideCloseSubject;
            if (hideBodyNow && (hide.Count == 0 || time >= refresh))
            {
                refresh = time + 0.5f;
                RefreshHiddenRenderers(p);
            }

            // Recorded every posed frame. It is the start point of every later blend and arrival
            // arc.
            lastWorldPos = worldPos;
            lastWorldRot = worldRot;
            lastFocus = placementFocus;
            hasLastPose = true;

            // The camera's own values are read right before it is moved. They equal its real
            // settings only if Restore ran since the previous Pose, so each Pose needs a render
            // (AfterCamera) or Restore between them.
            borrowed = round.spectateCamera;
            Transform camera = borrowed.transform;
            original = camera.localPosition;
            orientation = camera.localRotation;
            clip = borrowed.nearClipPlane;
            mask = borrowed.cullingMask;
            savedFov = borrowed.fieldOfView;
            hasSavedFov = true;
            camera.SetPositionAndRotation(worldPos, worldRot);
            if (hideBodyNow)
            {
                // A hidden body lets the camera sit close, so the near clip drops to at most 0.04.
                borrowed.nearClipPlane = Mathf.Min(clip, 0.04f);
            }
            else if (indoorAttempt)
            {
                // Native reveal applies only when it is enabled and the HUD screen texture exists,
                // is active and has a texture.
                bool sharpNative =
                    localReveal &&
                    HUDManager.Instance &&
                    HUDManager.Instance.playerScreenTexture &&
                    HUDManager.Instance.playerScreenTexture
                        .isActiveAndEnabled &&
                    HUDManager.Instance.playerScreenTexture.texture;
                float nearest = ForegroundClip(
                    worldPos,
                    worldRot,
                    placementFocus,
                    worldMask,
                    clip);
                Vector3 cameraForward =
                    worldRot * Vector3.forward;
                float focusDepth = Vector3.Dot(
                    placementFocus - worldPos,
                    cameraForward);
                // Planned clip depth: 0.49 m short of the focus, at most 2.15 and at least the
                // camera's own clip. Example: a focus 2 m ahead gives 1.51.
                float plannedDepth = Mathf.Max(
                    clip,
                    Mathf.Min(
                        2.15f,
                        focusDepth - 0.49f));
                // Moves toward the smaller of the planned and wall-based depths, at 11/s when the
                // wall depth lies beyond the current depth and at 2.8/s otherwise.
                clipDepth = Mathf.MoveTowards(
                    clipDepth,
                    Mathf.Min(plannedDepth, nearest),
                    dt * (nearest > clipDepth
                        ? 11f
                        : 2.8f));
                if (!sharpNative)
                {
                    borrowed.nearClipPlane = Mathf.Clamp(
                        clipDepth,
                        clip,
                        plannedDepth);
                }

                // Blur weight rises at 6/s while fewer than three of the four body points are
                // visible, and falls at 2.7/s.
                bool blocked = ScoreVisibility(
                    p,
                    worldPos,
                    worldMask,
                    false) <
                    0.75f;
                blurWeight = Mathf.MoveTowards(
                    blurWeight,
                    blocked ? 1f : 0f,
                    dt * (blocked
                        ? 6f
                        : 2.7f));
                if (sharpNative || foregroundBlur)
                {
                    if (blurWeight > 0.01f &&
                        HUDManager.Instance &&
                        HUDManager.Instance.playerScreenTexture)
                    {
                        // A veil parented anywhere but the current HUD texture is destroyed and
                        // created again under it.
                        if (veil &&
                            veil.transform.parent !=
                                HUDManager.Instance.playerScreenTexture
                                    .rectTransform)
                        {
                            Object.Destroy(veil.gameObject);
                            veil = null;
                        }
                        if (!veil)
                        {
                            veil = ForegroundVeil.Create(
                                HUDManager.Instance.playerScreenTexture);
                        }
                        veil.Prepare(
                            HUDManager.Instance.playerScreenTexture,
                            borrowed,
                            placementFocus,
                            p.transform.position,
                            blurWeight,
                            foregroundBlur,
                            sharpNative,
                            nearest);
                    }
                }
            }

            // The target FOV is at least 90 in the elevator, the configured first-person FOV in
            // Eyes when it was set, and otherwise the camera's own FOV. It is eased with
            // SmoothDamp at 0.35 s and up to 90 deg/s, and written only when it differs by more
            // than 0.05.
            float targetFov =
                currentArea == Area.Elevator
                    ? Mathf.Max(90f, savedFov)
                    : mode == Perspective.Eyes &&
                        firstPersonFov >= 40f
                            ? firstPersonFov
                            : savedFov;
            if (smoothFov < 1f) smoothFov = savedFov;
            smoothFov = Mathf.SmoothDamp(
                smoothFov,
                targetFov,
                ref smoothFovVel,
                0.35f,
                90f,
                dt);
            if (Mathf.Abs(smoothFov - savedFov) > 0.05f)
            {
                borrowed.fieldOfView = smoothFov;
            }
        }

        /// <summary>
        /// Runs for each camera about to render. It enables the fill light only for the spectate
        /// camera or the veil's detail camera, and mutes the subject's night vision while the light
        /// is on. On the borrowed camera it forces the listed renderers off and, if wanted, shows
        /// the arms.
        /// </summary>
        public void BeforeCamera(
            ScriptableRenderContext _,
            Camera camera)
        {
            if (fillLight)
            {
                fillLight.enabled =
                    wantFillLight &&
                    activeSpectateCam &&
                    (camera == activeSpectateCam ||
                     (veil && veil.IsDetail(camera)));
            }
            if (fillLight && fillLight.enabled && subject && subject.nightVision &&
                subject.nightVision.enabled)
            {
                mutedVision = subject.nightVision;
                mutedVision.enabled = false;
            }
            // A non-empty saved list means hiding is already applied, so their original states are
            // not overwritten.
            if (!borrowed || borrowed != camera || !subject ||
                saved.Count > 0)
            {
                return;
            }
            if (!hideBodyNow) return;
            foreach (Renderer r in hide)
            {
                if (!r)
                {
                    continue;
                }
                // The prior value is kept so renderers already forced off stay off after Restore.
                saved.Add((r, r.forceRenderingOff));
                r.forceRenderingOff = true;
            }
            if (!showArmsNow)
            {
                return;
            }
            // Arms are forced visible without shadows, and their layer is added to the culling
            // mask. Restore writes back both the arms state and the mask.
            arms = subject.thisPlayerModelArms;
            if (!arms)
            {
                return;
            }
            enabled = arms.enabled;
            off = arms.forceRenderingOff;
            shadow = arms.shadowCastingMode;
            arms.enabled = true;
            arms.forceRenderingOff = false;
            arms.shadowCastingMode = ShadowCastingMode.Off;
            camera.cullingMask |= 1 << arms.gameObject.layer;
        }

        /// <summary>
        /// After the spectate or detail camera renders, night vision comes back and the light goes
        /// off. Only the borrowed camera refreshes the veil and restores.
        /// </summary>
        public void AfterCamera(
            ScriptableRenderContext _,
            Camera camera)
        {
            if (fillLight &&
                (camera == activeSpectateCam ||
                 (veil && veil.IsDetail(camera))))
            {
                RestoreVision();
                fillLight.enabled = false;
            }
            if (camera != borrowed)
            {
                return;
            }
            if (veil)
            {
                veil.Refresh();
            }
            Restore();
        }

        /// <summary>
        /// Re-enables only a light muted in BeforeCamera, then forgets it.
        /// </summary>
        private void RestoreVision()
        {
            if (mutedVision)
            {
                mutedVision.enabled = true;
            }
            mutedVision = null;
        }

        /// <summary>
        /// Undoes everything BeforeCamera and PoseCore applied: night vision, fill light, arms,
        /// hidden renderers, then the camera's local pose, near clip, culling mask and FOV. Returns
        /// early when nothing is borrowed.
        /// </summary>
        public void Restore()
        {
            RestoreVision();
            if (fillLight && fillLight.enabled)
            {
                fillLight.enabled = false;
            }
            // is null skips Unity's destroyed-object check, so a destroyed camera still lets
            // renderers be restored while the camera writes below are skipped.
            if (borrowed is null)
            {
                return;
            }
            if (arms)
            {
                arms.enabled = enabled;
                arms.forceRenderingOff = off;
                arms.shadowCastingMode = shadow;
            }
            arms = null;
            foreach ((Renderer renderer, bool wasHidden) in saved)
            {
                if (renderer)
                {
                    renderer.forceRenderingOff = wasHidden;
                }
            }
            saved.Clear();
            if (borrowed)
            {
                borrowed.transform.SetLocalPositionAndRotation(
                    original,
                    orientation);
                borrowed.nearClipPlane = clip;
                borrowed.cullingMask = mask;
                // FOV is written back only if this frame saved it.
                if (hasSavedFov) borrowed.fieldOfView = savedFov;
            }
            hasSavedFov = false;
            borrowed = null;
        }
    }
}
