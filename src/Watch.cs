/*
 * Positions and aims an indoor spectator camera, and draws a blurred overlay with a sharp inset
 * around the watched player. Each frame IndoorDirector.Place picks a position, either gliding
 * between fixed points (Tripod) or following with wall avoidance and doorway steering (Dolly).
 * Compose then turns that into a rotation, and Frame pulls the camera back along it so the player
 * stays inside a margin. MotionAxis is the jerk-limited follower used for smoothing, and it keeps
 * its velocity between calls. ForegroundVeil.Prepare sizes an ellipse around the player, Refresh
 * downsamples the screen into a blur buffer, and a second camera with a pushed-forward near plane
 * renders the clear view that RevealImage shows.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using TMPro;
using DunGen;
namespace RenraDex.Watch
{
    internal sealed class IndoorDirector
    {
        private readonly Dolly dolly = new Dolly();
        /// <summary>
        /// Scratch buffer for Structure's multi-hit casts, shared by every instance; a full buffer
        /// counts as blocked.
        /// </summary>
        private static readonly RaycastHit[] contacts = new RaycastHit[16];
        private MotionAxis yaw, pitch;
        private readonly Tripod tripod = new Tripod();
        /// <summary>
        /// active is cleared by Reset or a mode change and set only by Compose, so a Place that is
        /// not followed by Compose makes the next Place reset again.
        /// </summary>
        private bool active, stationary;
        private Vector3 lead;
        /// <summary>
        /// heading and elevation are the smoothed yaw and pitch in degrees; retreat is Frame's
        /// pull-back distance and retreatSpeed its SmoothDamp velocity.
        /// </summary>
        private float heading, elevation, retreat, retreatSpeed;

        /// <summary>
        /// A new requested point is ignored while a move is under way; after that the camera
        /// travels to it along a curve.
        /// </summary>
        private sealed class Tripod
        {
            private Vector3 origin, target, pivot;
            private float elapsed, duration;

            internal Vector3 Place(Vector3 requested, Vector3 focus, float dt, bool reset)
            {
                // A reset snaps straight to the request with no move in progress.
                if (reset) { target = requested; elapsed = duration = 0f; }
                if (elapsed >= duration) {
                    // Requests within 0.1 units of the current point (squared distance below .01)
                    // keep the camera still.
                    if ((requested - target).sqrMagnitude < .01f) return target;
                    pivot = focus; origin = target; target = requested; elapsed = 0f;
                    // Moves run at 9.55 units per second with a .44 s floor: a 19.1 unit move
                    // takes 2 s, and a 2 unit move takes .44 s.
                    duration = Mathf.Max(.44f, (target - origin).magnitude / 9.55f);
                }
                elapsed += dt;
                if (elapsed >= duration) return target;
                float t = Shots.StationTravel(elapsed / duration);
                Vector3 before = origin - pivot, after = target - pivot;
                // side is the horizontal perpendicular of the move, flipped to point away from the
                // focus captured at the start; a purely vertical move gets a zero side and a
                // straight path.
                Vector3 side = Vector3.Cross(Vector3.up, after - before).normalized, center = (before + after) * .5f;
                if (Vector3.Dot(side, center) < 0f) side = -side;
                // Only paths whose midpoint passes within 1.6 units of the focus bow outward, and
                // 4t(1-t) peaks at 1 halfway, so a midpoint .6 units from the focus is pushed out
                // by 1 unit.
                float bend = Mathf.Max(0f, 1.6f - center.magnitude);
                return Vector3.Lerp(origin, target, t) + side * (4f * t * (1f - t) * bend);
            }
        }

        /// <summary>
        /// Follows the player with per-axis smoothing and remembers the current tile, so a room
        /// change can steer the camera through the connecting doorway.
        /// </summary>
        private sealed class Dolly
        {
            private MotionAxis x, y, z;
            private Vector3 position, last, direction, portal;
            private float bearing;
            private Tile room;
            private bool crossing;

            internal Vector3 Place(Vector3 desired, Vector3 focus, Vector3 velocity, Tile tile, int mask, float dt, float response, bool reset)
            {
                if (reset) { x = y = z = default; position = desired; last = focus; room = tile; crossing = false; direction = Vector3.zero; }
                // On a tile change, doorways of the old room that lead to the new tile are
                // searched within 4 units of the focus (16 squared), and the nearest one becomes
                // the portal, raised .38 above the focus height.
                if (tile && room && room != tile) {
                    crossing = false;
                    float best = 16f;
                    if (room.UsedDoorways != null)
                        foreach (Doorway doorway in room.UsedDoorways)
                            if (doorway && doorway.ConnectedDoorway && doorway.ConnectedDoorway.Tile == tile) {
                                Vector3 entrance = doorway.transform.position; entrance.y = focus.y + .38f;
                                float distance = (entrance - focus).sqrMagnitude;
                                if (distance < best) { portal = entrance; best = distance; crossing = true; }
                            }
                }
                if (tile) room = tile;
                Vector3 heading = focus - last; last = focus; heading.y = 0f;
                // turning compares this frame's focus movement with the direction smoothed over
                // earlier frames: 0 going straight, 1 at a right angle or sharper; it is read
                // before direction updates.
                float turning = direction.sqrMagnitude > .01f && heading.sqrMagnitude > .0004f ? 1f - Mathf.Clamp01(Vector3.Dot(direction.normalized, heading.normalized)) : 0f;
                direction = Vector3.Lerp(direction, velocity, 1f - Mathf.Exp(-dt * 4f));
                if (crossing) {
                    Vector3 through = focus - portal;
                    // Crossing ends once the focus is over 5 units from the portal or the camera
                    // is on the focus's side of it; until then the goal is pulled toward the
                    // portal with weight 1 - distance/3.6, so .9 units away gives .75.
                    if (through.sqrMagnitude > 25f || Vector3.Dot(position - portal, through) >= 0f) crossing = false;
                    else desired = Vector3.Lerp(desired, portal, Mathf.Clamp01(1f - (desired - portal).magnitude / 3.6f));
                }
                float speed = velocity.magnitude;
                Vector3 offset = desired - focus; float depth = new Vector2(offset.x, offset.z).magnitude;
                // The offset keeps its horizontal length and height, but its bearing turns toward
                // the requested one by the step Shots.BoomTurn returns, wrapped to 0-360.
                if (depth > .1f) {
                    float angle = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg;
                    if (reset) bearing = angle;
                    bearing = Mathf.Repeat(bearing + Shots.BoomTurn(Mathf.DeltaAngle(bearing, angle), speed, dt), 360f);
                    desired = focus + Quaternion.Euler(0f, bearing, 0f) * new Vector3(0f, offset.y, depth);
                }
                // Going straight gives slowing 0, floored to .05, so lead is about 11.8; turning
                // .5 at speed 2 gives slowing 1.25 and lead about 2.37. Velocity clamped to lead,
                // times .13, shifts the goal ahead of the player.
                float slowing = Mathf.Sqrt(2f * turning) / Mathf.Max(.8f, speed * .38f);
                float lead = Mathf.Sqrt(7f / Mathf.Max(.05f, slowing));
                Vector3 ahead = Vector3.ClampMagnitude(velocity, lead) * .13f;
                Vector3 goal = ClearApproach(focus, desired + ahead, position, mask);
                if (reset) position = goal;
                Vector3 move = goal - position;
                // Stiffness falls from 16 to 10 as speed exceeds lead by up to 2, then scales with
                // the square root of response.
                float bounds = Mathf.Lerp(16f, 10f, Mathf.Clamp01((speed - lead) * .5f)) * Mathf.Sqrt(response);
                // Height errors under .045 are ignored, and vertical moves get lower stiffness and
                // jerk than horizontal ones.
                position += new Vector3(x.Travel(move.x, dt, bounds, 2400f), y.Travel(MotionAxis.Outside(move.y, .045f), dt, Mathf.Min(bounds, 8f), 650f), z.Travel(move.z, dt, bounds, 2400f));
                return position;
            }

            /// <summary>
            /// Returns the goal unchanged when a sphere swept from the focus reaches it; otherwise
            /// compares a shortened direct path with six side legs and keeps the best score.
            /// </summary>
            private static Vector3 ClearApproach(Vector3 focus, Vector3 goal, Vector3 current, int mask)
            {
                Vector3 approach = goal - focus; float reach = approach.magnitude;
                if (reach < .1f) return goal;
                Vector3 dir = approach / reach;
                if (!Structure(focus, dir, reach, .22f, mask, out RaycastHit wall)) return goal;
                // The direct fallback stops .12 short of the wall but no closer than .85 to the
                // focus; its length is the score to beat.
                Vector3 best = dir * Mathf.Max(.85f, wall.distance - .12f);
                float score = best.magnitude;
                // side points from the focus to the current camera, so legs near the present view
                // angle cost less.
                Vector3 side = (current - focus).normalized;
                for (int step = 1; step <= 3; step++)
                    for (int sign = -1; sign <= 1; sign += 2) {
                        // Legs turn 24, 48 and 72 degrees each way, with their vertical part cut
                        // to 70 percent. Each step costs .34, and facing away from side costs up
                        // to 1.8. A clear 24 degree leg of reach 3 at dot .8 scores 2.48 and beats
                        // a direct path stopped at 1.5.
                        Vector3 leg = Quaternion.AngleAxis(24f * step * sign, Vector3.up) * dir; leg.y *= .7f; leg.Normalize();
                        float length = Structure(focus, leg, reach, .22f, mask, out RaycastHit hit) ? hit.distance - .12f : reach;
                        float candidate = length - .34f * step - .9f * (1f - Vector3.Dot(leg, side));
                        if (candidate > score) { score = candidate; best = leg * length; }
                    }
                return focus + best;
            }
        }

        /// <summary>
        /// World size comes from box size times lossy scale for box colliders and from bounds
        /// otherwise, taken separately for each axis.
        /// </summary>
        private static bool Slender(Collider collider) => Shots.Slender(Mathf.Abs((collider is BoxCollider boxX ? Vector3.Scale(boxX.size, boxX.transform.lossyScale) : collider.bounds.size).x), Mathf.Abs((collider is BoxCollider boxY ? Vector3.Scale(boxY.size, boxY.transform.lossyScale) : collider.bounds.size).y), Mathf.Abs((collider is BoxCollider boxZ ? Vector3.Scale(boxZ.size, boxZ.transform.lossyScale) : collider.bounds.size).z));

        /// <summary>
        /// Casts a ray, or a sphere when radius is positive, ignoring triggers; if the first hit is
        /// slender, all hits are gathered and the nearest non-slender one goes into hit.
        /// </summary>
        internal static bool Structure(Vector3 start, Vector3 dir, float length, float radius, int mask, out RaycastHit hit)
        {
            bool close = radius > 0f ? Physics.SphereCast(start, radius, dir, out hit, length, mask, QueryTriggerInteraction.Ignore) : Physics.Raycast(start, dir, out hit, length, mask, QueryTriggerInteraction.Ignore);
            if (!close || !Slender(hit.collider)) return close;
            int count = radius > 0f ? Physics.SphereCastNonAlloc(start, radius, dir, contacts, length, mask, QueryTriggerInteraction.Ignore) : Physics.RaycastNonAlloc(start, dir, contacts, length, mask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it reports blocked while hit is still the
            // slender first contact.
            if (count == contacts.Length) return true;
            float near = float.PositiveInfinity;
            // NonAlloc results are unordered, hence the search for the nearest; the result is
            // false when every contact is slender.
            for (int i = 0; i < count; i++) { RaycastHit contact = contacts[i]; if (contact.distance < near && !Slender(contact.collider)) { hit = contact; near = contact.distance; } }
            return near < float.PositiveInfinity;
        }
        internal static bool Blocked(Vector3 from, Vector3 to, int mask) { var delta = to - from; return Structure(from, delta.normalized, delta.magnitude, 0f, mask, out _); }

        internal void Reset() => active = false;

        /// <summary>
        /// monitor selects the tripod. A mode switch or a prior Reset clears lead, retreat and pan
        /// state, and passes reset to the chosen mover.
        /// </summary>
        internal Vector3 Place(bool monitor, Vector3 destination, Vector3 focus, Vector3 velocity, Tile tile, int mask, float dt, float response)
        {
            if (!active || stationary != monitor) { active = false; stationary = monitor; lead = Vector3.zero; retreat = retreatSpeed = 0f; yaw = pitch = default; }
            return monitor ? tripod.Place(destination, focus, dt, !active) : dolly.Place(destination, focus, velocity, tile, mask, dt, response, !active);
        }

        internal Quaternion Compose(Vector3 position, Vector3 focus, Vector3 velocity, float fov, float aspect, float dt, float response)
        {
            Vector3 offset = focus - position;
            // The aim leads the player by velocity, up to .18 units on the tripod or .52 when
            // following; following also adds .28 sideways, across the view. The lead eases in at
            // rate 6.
            Vector3 wanted = Vector3.ClampMagnitude(velocity * (stationary ? .045f : .15f), stationary ? .18f : .52f);
            if (!stationary) wanted += Vector3.Cross(offset, Vector3.up).normalized * .28f;
            lead = Vector3.Lerp(lead, wanted, 1f - Mathf.Exp(-dt * 6f));
            Vector3 aim = offset + lead;
            // When the aim is almost straight down or up, heading keeps its old value; a positive
            // elevation looks down.
            float distance = new Vector2(aim.x, aim.z).magnitude, targetHeading = distance < .02f ? heading : Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            float targetElevation = Mathf.Clamp(-Mathf.Atan2(aim.y, distance) * Mathf.Rad2Deg, -80f, 80f);
            if (!active) { heading = targetHeading; elevation = targetElevation; active = true; }
            // Dead zones are fractions of the half frame turned into angles. At 60 degrees and
            // 16:9 the horizontal half size is about 1.03, so the tripod's .074 band is about 4.3
            // degrees; when following, the band narrows from .033 to .012 as speed nears 5.
            float vertical = Mathf.Tan(fov * Mathf.Deg2Rad * .5f), horizontal = vertical * aspect;
            float horizontalBand = stationary ? .074f : Mathf.Lerp(.033f, .012f, velocity.magnitude / 5f);
            float horizontalError = MotionAxis.Outside(Mathf.DeltaAngle(heading, targetHeading), Mathf.Atan(horizontal * horizontalBand) * Mathf.Rad2Deg);
            float verticalError = MotionAxis.Outside(targetElevation - elevation, Mathf.Atan(vertical * (stationary ? .09f : .049f)) * Mathf.Rad2Deg);
            // closeness ramps from 0 at 10 degrees of error to 1 at 34; on the tripod it raises
            // the pan rate from 12 to 18.
            float closeness = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(10f, 34f, Mathf.Abs(horizontalError)));
            float speed = (stationary ? Mathf.Lerp(12f, 18f, closeness) : Shots.FollowPanRate(velocity.magnitude, closeness)) * Mathf.Sqrt(response);
            // grounded fades yaw out as the aim's horizontal distance drops from 1.75 to .35, so a
            // player right below doesn't spin the camera.
            float grounded = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.35f, 1.75f, distance));
            float previousHeading = heading, previousElevation = elevation;
            heading += yaw.Travel(horizontalError * grounded, dt, speed, (stationary ? 16500f : 34000f) * response);
            elevation += pitch.Travel(verticalError, dt, Mathf.Min(speed * .64f, 11f), 10500f * response);
            // The offset without lead is checked in the new rotation; past .68 of the half width
            // it adds up to 32 degrees per second of heading.
            Vector3 local = Quaternion.Inverse(Quaternion.Euler(elevation, heading, 0f)) * offset;
            float azimuth = MotionAxis.Outside(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, Mathf.Atan(horizontal * .68f) * Mathf.Rad2Deg);
            heading += Mathf.Clamp(azimuth * 4f, -32f, 32f) * dt * grounded;
            // The total turn per call is capped at 6.5 degrees, or dt times 120 on the tripod or
            // 165 when following, which is about 2.75 degrees at 60 fps. Heading is left
            // unwrapped; DeltaAngle copes with that.
            Vector2 motion = Vector2.ClampMagnitude(new Vector2(heading - previousHeading, elevation - previousElevation), Mathf.Min(6.5f, dt * (stationary ? 120f : 165f)));
            heading = previousHeading + motion.x; elevation = Mathf.Clamp(previousElevation + motion.y, -84f, 84f);
            return Quaternion.Euler(elevation, heading, 0f);
        }

        internal Vector3 Frame(Vector3 position, Quaternion rotation, Vector3 focus, Vector3 velocity, float fov, float aspect, float dt)
        {
            Quaternion looking = Quaternion.Inverse(rotation); Vector3 expected = looking * (focus - position), traveling = looking * Vector3.ClampMagnitude(velocity * .17f, 1.15f);
            float vertical = Mathf.Tan(fov * Mathf.Deg2Rad * .5f);
            // Margin is how much farther back the camera must go for v to fit within 78 percent of
            // the frame with .28 units of headroom; a negative value means it fits already. At x
            // 1.5, depth 1 and half width 1.03 it is about .87.
            float Margin(Vector3 v) => Mathf.Max(Mathf.Abs(v.x) / (vertical * aspect), (Mathf.Abs(v.y) + .28f) / vertical) / .78f - v.z;
            float current = Margin(expected);
            // The need is taken now and .17 s ahead on current velocity, clamped to 0-12.
            float wanted = Mathf.Clamp(Mathf.Max(current, Margin(expected + traveling)), 0f, 12f);
            // Backs out in .09 s but returns in .36 s at up to 11 units per second, and never
            // drops below 94 percent of what the current position needs.
            retreat = Mathf.SmoothDamp(retreat, wanted, ref retreatSpeed, wanted > retreat ? .09f : .36f, 11f, dt);
            retreat = Mathf.Max(retreat, Mathf.Min(12f, current * .94f));
            return position - rotation * Vector3.forward * retreat;
        }
    }

    /// <summary>
    /// Third-order follower: each call returns how far to move toward an error, while Velocity and
    /// Acceleration carry over, so a default value starts from rest.
    /// </summary>
    internal struct MotionAxis
    {
        internal float Velocity, Acceleration;
        /// <summary>
        /// maxJerk also fixes the speed cap at .006 and the acceleration cap at .028 of itself;
        /// 2400 gives 14.4 and 67.2.
        /// </summary>
        internal float Travel(float error, float dt, float frequency, float maxJerk)
        {
            if (dt <= 0f) return 0f;
            // Integrates in substeps of at most 1/240 s, so a .05 s frame takes 12; travel already
            // made in this call is subtracted from the error.
            int steps = Math.Max(1, (int)MathF.Ceiling(dt * 240f));
            float step = dt / steps, travel = 0f;
            for (int i = 0; i < steps; i++) {
                float speedLimit = .006f * maxJerk, accelerationLimit = .028f * maxJerk;
                float desired = Math.Clamp((error - travel) * frequency / 3f, -speedLimit, speedLimit);
                float targetAcceleration = Math.Clamp(frequency * (desired - Velocity), -accelerationLimit, accelerationLimit);
                float jerk = Math.Clamp(3f * frequency * (targetAcceleration - Acceleration), -maxJerk, maxJerk);
                travel += step * (Velocity + step * (Acceleration * .5f + step * jerk / 6f));
                Velocity += step * (Acceleration + .5f * step * jerk);
                Acceleration += step * jerk;
            }
            return travel;
        }
        /// <summary>
        /// Dead band: 5 with band 2 gives 3, and -1 gives 0.
        /// </summary>
        internal static float Outside(float error, float band) => error > band ? error - band : error < -band ? error + band : 0f;
    }

    /// <summary>
    /// Overlay child of the screen image, drawn over it but under its other children: a downsampled
    /// copy shown as a soft ring around the player, plus an optional sharp inset.
    /// </summary>
    internal sealed class ForegroundVeil : RawImage
    {
        private RenderTexture soft;
        private RenderTexture detail;
        private Camera inset;
        private RawImage reveal;
        private Texture source;
        private Vector2 center, radius;
        private float strength;
        private bool blur;
        private int preparedFrame = -1;
        /// <summary>
        /// True only if Prepare got past its early-outs this frame.
        /// </summary>
        internal bool PreparedThisFrame => preparedFrame == Time.frameCount;
        internal bool IsDetail(Camera camera) => camera && camera == inset;

        /// <summary>
        /// The camera starts disabled so it renders nothing until Prepare configures it; it copies
        /// the lens's HDRP settings and renders into a 288 by 360 target shown by a RevealImage
        /// child.
        /// </summary>
        private void CreateInset(Camera lens)
        {
            GameObject camera = new GameObject("Spectator local view");
            camera.SetActive(false); inset = camera.AddComponent<Camera>(); inset.enabled = false;
            HDAdditionalCameraData data = camera.AddComponent<HDAdditionalCameraData>(), lensData = lens.GetComponent<HDAdditionalCameraData>();
            if (lensData) lensData.CopyTo(data);
            camera.SetActive(true);
            detail = new RenderTexture(288, 360, 24, RenderTextureFormat.ARGB32) { name = "Spectator detail", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            GameObject image = new GameObject("Spectator reveal", typeof(RectTransform)); image.transform.SetParent(rectTransform, false);
            reveal = image.AddComponent<RevealImage>(); reveal.raycastTarget = false; reveal.texture = detail;
        }

        private void HideInset()
        {
            if (inset && inset.enabled) inset.enabled = false;
            if (reveal) reveal.canvasRenderer.SetAlpha(0f);
        }

        protected override void OnDisable()
        {
            HideInset();
            base.OnDisable();
        }

        internal static ForegroundVeil Create(RawImage screen)
        {
            GameObject image = new GameObject("Spectator foreground", typeof(RectTransform));
            image.transform.SetParent(screen.rectTransform, false);
            ForegroundVeil layer = image.AddComponent<ForegroundVeil>();
            layer.raycastTarget = false;
            layer.rectTransform.anchorMin = Vector2.zero;
            layer.rectTransform.anchorMax = Vector2.one;
            layer.rectTransform.offsetMin = layer.rectTransform.offsetMax = Vector2.zero;
            layer.transform.SetAsFirstSibling();
            return layer;
        }

        /// <summary>
        /// Returns at once when already hidden (strength 0).
        /// </summary>
        internal void Hide() { if (strength <= 0f) return; HideInset(); strength = 0f; canvasRenderer.SetAlpha(0f); }

        internal void Prepare(RawImage screen, Camera lens, Vector3 focus, Vector3 feet, float amount, bool soften, bool showDetail, float obstruction)
        {
            source = screen.texture; Vector3 face = lens.WorldToViewportPoint(focus);
            // Skips when there is no screen texture, the focus is under .8 units ahead of the
            // lens, or the layer is inactive; the last layout then stays as it was.
            if (!source || face.z < .8f || !gameObject.activeInHierarchy) return;
            blur = soften;
            // The blur buffer is a sixth of the screen, at least 32 by 18, and is rebuilt only
            // when that size changes.
            int width = Mathf.Max(32, source.width / 6), height = Mathf.Max(18, source.height / 6);
            if (blur && (!soft || soft.width != width || soft.height != height)) {
                ReleaseBuffer();
                soft = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32) { name = "Spectator soft foreground", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
                texture = soft;
            }
            uvRect = screen.uvRect;
            Vector3 ground = lens.WorldToViewportPoint(feet);
            // faceSize is the viewport fraction one world unit covers at the focus depth: at 60
            // degrees and 3 units it is about .29.
            float faceSize = .5f / (Mathf.Tan(.5f * lens.fieldOfView * Mathf.Deg2Rad) * face.z);
            // bodySize is the viewport height from feet to focus, capped at 1.6 units' worth and
            // set to one unit when the feet are behind the lens.
            float bodySize = ground.z > 0f ? Mathf.Clamp(face.y - ground.y, 0f, 1.6f * faceSize) : faceSize;
            center = new Vector2(face.x, face.y - .3f * bodySize);
            float tall = Mathf.Max(2.75f * faceSize, (.7f * bodySize + .48f * faceSize) / .5f);
            radius = new Vector2(Mathf.Clamp(3.6f * faceSize / lens.aspect, .28f, .85f), Mathf.Clamp(tall, .33f, .95f));
            strength = amount; enabled = true; canvasRenderer.SetAlpha(1f); SetVerticesDirty(); preparedFrame = Time.frameCount;
            if (!showDetail) { HideInset(); return; }
            if (!inset) CreateInset(lens);
            inset.CopyFrom(lens);
            inset.transform.SetPositionAndRotation(lens.transform.position, lens.transform.rotation);
            inset.rect = new Rect(0f, 0f, 1f, 1f); inset.depth = lens.depth - 1f; inset.targetTexture = detail; inset.useOcclusionCulling = false;
            // The near plane goes .42 past the obstruction, but no deeper than .42 before the
            // focus or .52 before the feet, and never under .04, so geometry in front of the
            // player is clipped.
            float targetDepth = Mathf.Min(face.z - .42f, ground.z - .52f), pastObstruction = obstruction > lens.nearClipPlane + .04f ? obstruction + .42f : targetDepth;
            inset.nearClipPlane = Mathf.Max(.04f, Mathf.Min(pastObstruction, targetDepth));
            float halfHeight = inset.nearClipPlane * Mathf.Tan(lens.fieldOfView * Mathf.Deg2Rad * .5f), halfWidth = halfHeight * lens.aspect;
            // Off-axis frustum covering only the ellipse's bounding rectangle: each viewport edge
            // u maps to (2u - 1) times the near-plane half size, so the inset lines up with the
            // main view.
            inset.projectionMatrix = Matrix4x4.Frustum((2f * (center.x - radius.x) - 1f) * halfWidth, (2f * (center.x + radius.x) - 1f) * halfWidth, (2f * (center.y - radius.y) - 1f) * halfHeight, (2f * (center.y + radius.y) - 1f) * halfHeight, inset.nearClipPlane, lens.farClipPlane);
            if (!inset.enabled) inset.enabled = true;
            RectTransform close = reveal.rectTransform;
            close.anchorMin = center - radius; close.anchorMax = center + radius;
            close.offsetMin = close.offsetMax = Vector2.zero;
            reveal.canvasRenderer.SetAlpha(amount);
        }

        /// <summary>
        /// Halves twice with bilinear filtering through a temporary buffer at twice the blur size;
        /// the active target is restored and the temporary released even if a blit throws.
        /// </summary>
        internal void Refresh()
        {
            if (!blur || strength <= 0f || !enabled || !source || !soft) return;
            RenderTexture previous = RenderTexture.active;
            RenderTexture small = RenderTexture.GetTemporary(soft.width * 2, soft.height * 2);
            try { small.filterMode = FilterMode.Bilinear; Graphics.Blit(source, small); Graphics.Blit(small, soft); }
            finally { RenderTexture.active = previous; RenderTexture.ReleaseTemporary(small); }
        }

        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            mesh.Clear();
            if (!blur || radius.x <= 0f || radius.y <= 0f) return;
            Rect quad = rectTransform.rect; const int steps = 24;
            for (int y=0;y<=steps;y++)for(int x=0;x<=steps;x++){
                // The grid spans 1.84 radii each way around the center, clamped to the screen, and
                // UVs come from the same viewport point.
                Vector2 p=center+Vector2.Scale(radius,new Vector2((2f*x/steps-1f)*1.84f,(2f*y/steps-1f)*1.84f));
                p.x=Mathf.Clamp01(p.x);p.y=Mathf.Clamp01(p.y);
                Vector2 offset=p-center;float edge=new Vector2(offset.x/radius.x,offset.y/radius.y).magnitude;
                // Alpha is 0 inside .62 of the ellipse, full from .96 to .98, and gone by 1.83,
                // then scaled by strength and .86.
                float alpha=Mathf.SmoothStep(0f,1f,(edge-.62f)/.34f)*Mathf.SmoothStep(1f,0f,(edge-.98f)/.85f);
                mesh.AddVert(Rect.NormalizedToPoint(quad,p),new Color(1f,1f,1f,strength*alpha*.86f),Rect.NormalizedToPoint(uvRect,p));
                // Rows hold steps + 1 vertices, so n - 1 is the left neighbour, n - steps - 1 the
                // one below, and n - steps - 2 the one below-left.
                if(x!=0&&y!=0){int n=mesh.currentVertCount-1;mesh.AddTriangle(n-steps-2,n-1,n);mesh.AddTriangle(n-steps-2,n,n-steps-1);}
            }
        }

        private void ReleaseBuffer() { if (!soft) return; soft.Release(); Destroy(soft); soft = null; }

        protected override void OnDestroy()
        {
            HideInset();
            // The camera's target is cleared before the camera is destroyed; then both render
            // textures are released.
            if (inset) { inset.targetTexture = null; Destroy(inset.gameObject); }
            if (detail) { detail.Release(); Destroy(detail); }
            ReleaseBuffer(); base.OnDestroy();
        }
    }

    /// <summary>
    /// Fully opaque out to half the inscribed circle's radius and clear from its edge on, corners
    /// included; UVs span the whole texture.
    /// </summary>
    internal sealed class RevealImage : RawImage
    {
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            for(int y=0;y<=24;y++)for(int x=0;x<=24;x++){
                Vector2 p=new Vector2(x/24f,y/24f);
                float d=(p*2f-Vector2.one).magnitude;
                float alpha=1f-Mathf.SmoothStep(0f,1f,(d-.5f)/.5f);
                vh.AddVert(Rect.NormalizedToPoint(r,p),new Color(1,1,1,alpha),p);
                if(x!=0&&y!=0){int n=vh.currentVertCount-1;vh.AddTriangle(n-26,n-1,n);vh.AddTriangle(n-26,n,n-25);}
            }
        }
    }
}
