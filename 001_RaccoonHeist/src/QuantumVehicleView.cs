/*
 * Presents one simulated vehicle entity in Unity. Each view update copies the vehicle's state from
 * the predicted frame, tracks the raccoon driving it and detects whether the local player drives.
 * LateUpdate then turns that copied state into wheel, body, window, steering, driver, light, trail
 * and engine-audio motion, and runs a chase camera while the local player drives. Entering takes
 * over from the player's follow camera and blends from its pose; leaving hands control back to it.
 * A shader flag on selected renderers hides them from occlusion reveal while the local player is
 * in or near the car. BlocksSceneryReveal answers ray queries against those same renderers.
 * OnActivate must run first, because it fills the config, the renderer list and the body's home
 * position that the other methods read.
 */
using UnityEngine;
using RaccoonHeist.Comic;

namespace RaccoonHeist {
	using Photon.Deterministic;
	using Quantum;

	/// <summary>
	/// Runs this component's LateUpdate after scripts with a lower execution order.
	/// </summary>
	[DefaultExecutionOrder(100)]
	public sealed class QuantumVehicleView : QuantumEntityViewComponent<HeistSession> {
		/// <summary>
		/// Renderers whose shared materials have this shader property make up the reveal set used
		/// by SetRevealProtection and BlocksSceneryReveal.
		/// </summary>
		private static readonly int OcclusionProtected = Shader.PropertyToID("_OcclusionProtected");
		public Transform Body;
		public Transform[] Wheels;
		public Transform SteeringWheel;
		public Vector3 SteeringAxis = Vector3.up;
		public GameObject DriverSilhouette;
		public RaccoonDriverRig DriverRig;
		public VehicleBoardingView Boarding;
		HeistVehicleConfig config; HeistVehicle state; QuantumRaccoonView cameraOwner;
		public string DisplayName = "NIGHT RUNNER";
		public string VehicleType = "MUSCLE CAR";
		public Vector3 CameraTarget = new Vector3(0, 1.25f, 0);
		public float CameraNearDistance = 6.6f, CameraFarDistance = 8.2f, EnginePitchScale = 1;
		public Transform[] DoorWindows = new Transform[0];
		public float WindowDrop = 0.46f;
		public Vector3 WindowDirection = Vector3.down;
		public Camera ChaseCamera;
		public AudioListener Listener;
		public Light[] Headlights, BrakeLights;
		public TrailRenderer[] TireTrails;
		public ParticleSystem[] TireSmoke;
		public AudioSource Engine, Tires;
		[SerializeField] Font comicDisplayFont;
		public LayerMask CameraObstructions = ~0;
		/// <summary>
		/// Fixed buffer for the non-allocating sphere cast; at most 24 hits per frame are
		/// considered.
		/// </summary>
		readonly RaycastHit[] cameraHits = new RaycastHit[24];
		Vector3 bodyAngles, bodyAngleVelocity, velocity, lastPosition, bodyHome;
		Quaternion steeringHome, cameraEntryAim = Quaternion.identity;
		float orbit, pitch = 13, lastLook, cameraFov, rpm, previousSpeed, acceleration;
		float cameraYaw, cameraPitch, cameraYawVelocity, cameraPitchVelocity;
		float cameraDistance, cameraDistanceVelocity, cameraClearance, cameraClearanceVelocity;
		float driverAnimationTime;
		float windowAmount, cameraEntryTime;
		Vector3 cameraEntryPosition;
		Quaternion cameraEntryRotation;
		Matrix4x4 cameraEntryProjection;
		QuantumRaccoonView occupantView;
		EntityRef occupant;
		/// <summary>
		/// Sentinel that no real slot matches (slots are -1 or a player number), so the first
		/// UpdateDriverTint always applies a tint.
		/// </summary>
		int driverTintSlot = int.MinValue;
		bool driving, initialized;
		MeshRenderer[] revealRenderers;
		MaterialPropertyBlock revealProperties, driverTintProperties;
		bool driverCleanSkin, protectedFromReveal;
		float revealProtectionUntil;
		EntityRef revealPlayer;
		static readonly Color Panel = ComicGui.Paper, Accent = ComicGui.Yellow;
		GUIStyle promptStyle, speedStyle, smallStyle, gearStyle;

		public override void OnActivate(Frame frame) {
			state = frame.Get<HeistVehicle>(EntityRef);
			config = frame.FindAsset<HeistVehicleConfig>(state.Config);
			var revealRendererList = new System.Collections.Generic.List<MeshRenderer>();
			// Includes inactive children; the inner break adds a renderer once even if several of
			// its materials carry the property.
			foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true)) {
				foreach (var material in renderer.sharedMaterials)
					if (material != null && material.HasProperty(OcclusionProtected)) {
						revealRendererList.Add(renderer);
						break;
					}
			}
			revealRenderers = revealRendererList.ToArray();
			revealProperties = new MaterialPropertyBlock();
			revealProtectionUntil = 0;
			revealPlayer = EntityRef.None;
			// Guards against registering twice if activation repeats without deactivation.
			if (!ViewContext.VehicleViews.Contains(this))
				ViewContext.VehicleViews.Add(this);
			if (Boarding != null) Boarding.Config = config;
			// LateUpdate writes this home position back every frame, so only rotation animates the
			// body.
			bodyHome = Body.localPosition;
			if (SteeringWheel != null) steeringHome = SteeringWheel.localRotation;
			// The initialized flag being false makes the first acceleration sample zero instead of
			// a jump from a stale previousSpeed.
			ChaseCamera.enabled = Listener.enabled = false; cameraFov = 60; initialized = false;
			driverTintSlot = int.MinValue;
			lastPosition = transform.position;
			// Seeds the driver animation clock from simulated time; for example, frame 600 at a
			// 1/60 step starts it at 10 seconds.
			driverAnimationTime = (frame.Number * frame.DeltaTime).AsFloat;
			// Snaps the windows to the simulated amount so they do not slide into place on
			// activation.
			windowAmount = state.WindowOpenAmount.AsFloat;
			PresentWindows();
			if (Engine != null) {
				Engine.volume = 0;
				Engine.Play();
			}
			if (Tires != null) {
				Tires.volume = 0;
				Tires.Play();
			}
			// Clears trails so no streak is drawn from wherever the view was before.
			foreach (var trail in TireTrails) {
				trail.emitting = false;
				trail.Clear();
			}
			// Resolves the driver and the driving state at once rather than waiting for the next
			// view update.
			OnUpdateView();
		}

		/// <summary>
		/// Unregisters, drops the reveal flag and, through SetDriving(false), returns the camera to
		/// the follow camera before resetting the driver mesh to white.
		/// </summary>
		public override void OnDeactivate() {
			ViewContext.VehicleViews.Remove(this);
			SetRevealProtection(false);
			SetDriving(false);
			if (Boarding != null)
				QuantumRaccoonView.ApplyPlayerAppearance(
					Boarding.DriverMesh, Color.white, false, ref driverTintProperties);
			if (DriverSilhouette != null) DriverSilhouette.SetActive(false);
			if (Engine != null) Engine.Stop();
			if (Tires != null) Tires.Stop();
		}

		public override void OnUpdateView() {
			// If the entity is missing from the predicted frame, the previous state copy stays in
			// use and the rest of the update is skipped.
			if (PredictedFrame == null ||
				!PredictedFrame.TryGet(EntityRef, out state))
				return;
			UpdateDriverTint();
			UpdateRevealProtection();
			if (DriverSilhouette != null &&
				DriverSilhouette.activeSelf != state.Driver.IsValid)
				DriverSilhouette.SetActive(state.Driver.IsValid);
			if (PredictedFrame.TryGet(EntityRef, out PhysicsBody3D body))
				velocity = body.Velocity.ToUnityVector3();
			var localView = ViewContext.LocalView;
			var localDriving = localView != null &&
				state.Driver == localView.EntityRef;
			// Looks the driver's view up again when the driver changes, or when an earlier lookup
			// returned nothing.
			if (occupant != state.Driver ||
				(state.Driver.IsValid && occupantView == null)) {
				occupant = state.Driver;
				var driver = occupant.IsValid ? ViewContext.ViewUpdater.GetView(occupant) : null;
				occupantView = driver != null ? driver.GetComponent<QuantumRaccoonView>() : null;
			}
			if (localDriving != driving) SetDriving(localDriving);
		}

		/// <summary>
		/// Reapplies the driver mesh appearance only when the driver's player slot or clean-skin
		/// choice changes, because the property block write is skipped otherwise.
		/// </summary>
		void UpdateDriverTint() {
			if (Boarding == null)
				return;
			HeistRaccoon driver = default;
			bool occupied = state.Driver.IsValid &&
				PredictedFrame.TryGet(state.Driver, out driver);
			// An empty seat gives slot -1.
			int slot = occupied ? (int)driver.Player : -1;
			bool cleanSkin = occupied &&
				PredictedFrame.GetPlayerData(driver.Player).CleanRaccoonSkin;
			if (slot == driverTintSlot && cleanSkin == driverCleanSkin)
				return;
			driverTintSlot = slot;
			driverCleanSkin = cleanSkin;
			QuantumRaccoonView.ApplyPlayerAppearance(
				Boarding.DriverMesh,
				QuantumRaccoonView.PlayerTint(slot, Game.Session.GameMode == DeterministicGameMode.Multiplayer),
				cleanSkin,
				ref driverTintProperties);
		}

		/// <summary>
		/// The local raccoon counts as protected while it is in this vehicle or support vehicle. On
		/// a walkable interior it also counts inside the body box or within one unit of an open
		/// entrance. Protection is then held for 1.2 seconds of unscaled time after it last
		/// applied.
		/// </summary>
		void UpdateRevealProtection() {
			var localView = ViewContext.LocalView;
			if (localView == null ||
				!PredictedFrame.TryGet(localView.EntityRef, out HeistRaccoon raccoon)) {
				revealProtectionUntil = 0;
				revealPlayer = EntityRef.None;
				SetRevealProtection(false);
				return;
			}
			// A new local player starts without the previous player's hold time.
			if (revealPlayer != localView.EntityRef) {
				revealPlayer = localView.EntityRef;
				revealProtectionUntil = 0;
			}
			bool protectedNow = raccoon.Vehicle == EntityRef || raccoon.SupportVehicle == EntityRef;
			if (config.WalkableInterior) {
				// Works in vehicle-local space so the body box stays aligned with the car as it
				// turns.
				var localPosition = transform.InverseTransformPoint(
					localView.Motor.transform.position);
				// Bounds takes a full size, so the extents are doubled.
				var bounds = new Bounds(
					config.BodyCenter.ToUnityVector3(),
					config.BodyExtents.ToUnityVector3() * 2);
				protectedNow |= bounds.Contains(localPosition);
				// The door must be open past 0.05, and the squared distance below 1 means the
				// player is within one unit of the entrance point.
				protectedNow |= state.EntranceDoorAmount.AsFloat > 0.05f &&
					(localPosition - config.Entrance.ToUnityVector3()).sqrMagnitude < 1;
			}
			if (protectedNow)
				revealProtectionUntil = Time.unscaledTime + 1.2f;
			SetRevealProtection(
				protectedNow || Time.unscaledTime < revealProtectionUntil);
		}

		/// <summary>
		/// Skips work when the value is unchanged. For each renderer, its existing block is read,
		/// the flag is set and the block is written back, so its other properties are kept; the
		/// shared block is then cleared for reuse.
		/// </summary>
		void SetRevealProtection(bool value) {
			if (protectedFromReveal == value)
				return;
			protectedFromReveal = value;
			if (revealRenderers == null)
				return;
			foreach (var renderer in revealRenderers) {
				if (renderer == null)
					continue;
				renderer.GetPropertyBlock(revealProperties);
				revealProperties.SetFloat(OcclusionProtected, value ? 1f : 0f);
				renderer.SetPropertyBlock(revealProperties);
				revealProperties.Clear();
			}
		}

		/// <summary>
		/// Tests the ray segment of the given length against each reveal renderer. The world bounds
		/// serve as a cheap first test, then local bounds give a fit that follows rotation. A hit
		/// returns true only if it lies more than 0.1 on the positive side of the plane ground (x,
		/// y, z, w). Protected or inactive views never block.
		/// </summary>
		internal bool BlocksSceneryReveal(
			Ray ray, float length, int mask, Vector4 ground) {
			if (!IsActive || protectedFromReveal ||
				revealRenderers == null)
				return false;
			foreach (var renderer in revealRenderers) {
				if (renderer == null || !renderer.enabled ||
					!renderer.gameObject.activeInHierarchy ||
					(mask & (1 << renderer.gameObject.layer)) == 0 ||
					!renderer.bounds.IntersectRay(ray))
					continue;
				Matrix4x4 inverse = renderer.transform.worldToLocalMatrix;
				Vector3 localOrigin = inverse.MultiplyPoint3x4(ray.origin);
				// The endpoint is transformed as a point, so localDirection includes the
				// renderer's scale and its magnitude is the segment length in local units.
				Vector3 localDirection = inverse.MultiplyPoint3x4(ray.GetPoint(length)) -
					localOrigin;
				float localLength = localDirection.magnitude;
				// Skips degenerate segments and hits that fall behind the origin or past the
				// segment's end.
				if (localLength <= 0.0001f ||
					!renderer.localBounds.IntersectRay(
						new Ray(localOrigin, localDirection / localLength),
						out float localDistance) ||
					localDistance < 0 || localDistance >= localLength)
					continue;
				// Converts the local distance back to world units; for example, length 10,
				// localLength 5 and localDistance 2 give a world distance of 4.
				Vector3 hitPosition = ray.GetPoint(localDistance * length / localLength);
				if (Vector4.Dot(ground, new Vector4(
					hitPosition.x, hitPosition.y, hitPosition.z, 1)) > 0.1f)
					return true;
			}
			return false;
		}

		void SetDriving(bool value) {
			if (value == driving) return;
			driving = value;
			// On entry, the follow camera's pose and projection are recorded for the blend in
			// UpdateCamera. The boom is set up from the current camera position so the first chase
			// frame does not jump.
			if (value) {
				cameraOwner = ViewContext.LocalView;
				var followCamera = cameraOwner.FollowCamera.GetComponent<Camera>();
				cameraEntryPosition = followCamera.transform.position;
				cameraEntryRotation = followCamera.transform.rotation;
				cameraEntryProjection = followCamera.projectionMatrix;
				cameraEntryTime = 0;
				ChaseCamera.transform.SetPositionAndRotation(followCamera.transform.position, followCamera.transform.rotation);
				cameraFov = followCamera.fieldOfView;
				foreach (var behaviour in cameraOwner.OwnerOnly)
					if (behaviour != null)
						behaviour.enabled = false;
				var toTarget = CameraFocus - followCamera.transform.position;
				// The boom starts no shorter than 0.5, matching the minimum used when it is pulled
				// in by obstructions.
				cameraClearance = cameraDistance = Mathf.Max(0.5f,
					toTarget.magnitude);
				var look = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
				cameraYaw = look.eulerAngles.y;
				// DeltaAngle turns a pitch of 350 degrees into -10 so the pitch can be smoothed
				// and compared around zero.
				cameraPitch = Mathf.DeltaAngle(0, look.eulerAngles.x);
				// Holds the rotation left over between looking at the focus and the follow
				// camera's real aim; UpdateCameraBoom decays it toward identity.
				cameraEntryAim = Quaternion.Inverse(look)
					* followCamera.transform.rotation;
				cameraClearanceVelocity = cameraDistanceVelocity =
					cameraPitchVelocity = cameraYawVelocity = 0;
				// Orbit is stored relative to the car's heading, because the boom adds it to the
				// body yaw each frame.
				orbit = Mathf.DeltaAngle(transform.eulerAngles.y,
					cameraYaw);
				pitch = 13;
				lastLook = Time.unscaledTime;
			} else if (cameraOwner != null) {
				foreach (var behaviour in cameraOwner.OwnerOnly)
					if (behaviour != null)
						behaviour.enabled = true;
				// The follow camera is snapped to its target, then blended from the chase camera's
				// last pose over 1.1 seconds.
				cameraOwner.FollowCamera.SnapToTarget();
				cameraOwner.FollowCamera.BlendFrom(ChaseCamera, 1.1f);
				cameraOwner = null;
			}
			ChaseCamera.enabled = Listener.enabled = value;
		}

		void LateUpdate() {
			if (!IsActive || config == null) return;
			// Caps the step at 0.05 seconds so frame hitches do not overshoot the smoothing; a
			// zero step, as when paused, skips the frame.
			float dt = Mathf.Min(Time.deltaTime, 0.05f);
			if (dt <= 0) return;
			float speed = state.Speed.AsFloat;
			float abs = Mathf.Abs(speed);
			var displacement = transform.position - lastPosition;
			// A move of more than 4 units (16 squared) in one frame is treated as a teleport, so
			// trails are cleared rather than stretched.
			if (displacement.sqrMagnitude > 16f) {
				foreach (var trail in TireTrails)
					trail.Clear();
			}
			lastPosition = transform.position;
			// Acceleration is the change in speed per second, clamped to -18..14 and eased at rate
			// 6; at dt 0.016 each frame moves it about 9% toward the new sample.
			acceleration = Mathf.Lerp(acceleration, initialized ? Mathf.Clamp((speed - previousSpeed) / dt, -18, 14) : 0, 1 - Mathf.Exp(-6 * dt));
			previousSpeed = speed; initialized = true;
			// Indexes config.Wheels, state.Suspension and state.WheelRotation by the Wheels array,
			// so each needs at least as many entries; only the first two wheels take the steering
			// angle.
			for (int i = 0; i < Wheels.Length; i++) {
				Vector3 position = config.Wheels[i].ToUnityVector3();
				position.y -= state.Suspension[i].AsFloat;
				Wheels[i].localPosition = Vector3.Lerp(Wheels[i].localPosition, position, 1 - Mathf.Exp(-22 * dt));
				Wheels[i].localRotation =
					Quaternion.Euler(0, i < 2 ? state.Steering.AsFloat : 0, 0) *
					Quaternion.Euler(state.WheelRotation[i].AsFloat * Mathf.Rad2Deg, 0, 0);
			}
			// Pitch (x) follows acceleration, so 10 gives 1.3 degrees, capped at 2. Roll (z)
			// follows steering times speed, so steering 20 at speed 10 gives -1.4 degrees.
			var bodyTarget = new Vector3(Mathf.Clamp(acceleration * 0.13f, -2, 2), 0, Mathf.Clamp(-state.Steering.AsFloat * speed * 0.007f, -2.5f, 2.5f));
			if (config.WalkableInterior) bodyTarget = Vector3.zero;
			bodyAngles = Vector3.SmoothDamp(bodyAngles, bodyTarget, ref bodyAngleVelocity, 0.16f, 100, dt);
			Body.localRotation = Quaternion.Euler(bodyAngles); Body.localPosition = bodyHome;
			windowAmount = Mathf.Lerp(
				windowAmount, state.WindowOpenAmount.AsFloat,
				1f - Mathf.Exp(-24f * dt));
			PresentWindows();
			if (SteeringWheel != null)
				SteeringWheel.localRotation = steeringHome * Quaternion.AngleAxis(state.Steering.AsFloat * 1.4f, SteeringAxis);
			driverAnimationTime += dt;
			if (Boarding != null)
				Boarding.RestoreDriver();
			if (state.Driver.IsValid && DriverRig != null)
				DriverRig.Present(driverAnimationTime, speed, state.Steering.AsFloat,
					acceleration, state.Handbraking);
			if (Boarding != null)
				Boarding.Present(state, occupantView, dt);
			foreach (var light in Headlights) if (light != null) light.enabled = state.Driver.IsValid;
			foreach (var light in BrakeLights) if (light != null) light.intensity = state.Brake > 0 || state.Handbraking ? 3.5f : 0.3f;
			// Tire intensity grows by a quarter per unit of slip beyond 1.2, plus 0.65 while
			// handbraking above speed 3; for example, slip 2.4 without the handbrake gives 0.3.
			float tire = Mathf.Clamp01((state.Slip.AsFloat - 1.2f) / 4 + (state.Handbraking && abs > 3 ? 0.65f : 0));
			// Trail i belongs to wheel i + 2, the wheels after the two steered ones; TireSmoke is
			// indexed alongside, so it needs at least as many entries as TireTrails.
			for (int i = 0; i < TireTrails.Length; i++) {
				// A wheel counts as grounded unless its suspension is within 0.01 of full length.
				bool grounded = state.Suspension[i + 2].AsFloat < config.SuspensionLength.AsFloat - 0.01f;
				Vector3 point = config.Wheels[i + 2].ToUnityVector3();
				// Places the trail at the contact patch: the wheel mount minus suspension and
				// wheel radius, lifted 0.018.
				point.y -= state.Suspension[i + 2].AsFloat + config.WheelRadius(i + 2).AsFloat - 0.018f;
				TireTrails[i].transform.localPosition = point;
				TireTrails[i].emitting = grounded && tire > 0.18f && abs > 2;
				var emission = TireSmoke[i].emission;
				emission.rateOverTime = grounded && abs > 3 ? tire * 18 : 0;
			}
			// For example, speed 20 gives gear 3 and progress (20 - 15) / 9 = 0.56; at full
			// throttle the rpm target is 850 + 5450 × 0.64, about 4360.
			int gear = Gear(abs); float gearSpan = 7.5f;
			float progress = Mathf.Clamp01((abs - (gear - 1) * gearSpan) / (gearSpan + 1.5f));
			rpm = Mathf.Lerp(rpm, Mathf.Lerp(850, 6300, Mathf.Clamp01(progress * 0.8f + Mathf.Abs(state.Throttle.AsFloat) * 0.2f)), 1 - Mathf.Exp(-9 * dt));
			// Engine pitch spans 0.65 to 2.25 over 0 to 6500 rpm; volume moves toward its target
			// at most 1 per second, and to silence when no one drives.
			if (Engine != null) { Engine.pitch = Mathf.Lerp(0.65f, 2.25f, rpm / 6500) * EnginePitchScale; Engine.volume = Mathf.MoveTowards(Engine.volume, state.Driver.IsValid ? 0.16f + Mathf.Abs(state.Throttle.AsFloat) * 0.23f : 0, dt); }
			if (Tires != null) { Tires.volume = Mathf.MoveTowards(Tires.volume, tire * 0.28f, dt * 2); Tires.pitch = .8f + abs / 60; }
			if (driving && cameraOwner != null) UpdateCamera(dt, abs);
		}

		/// <summary>
		/// Sets the local position absolutely, so each window's closed position is its parent's
		/// origin.
		/// </summary>
		void PresentWindows() {
			foreach (var window in DoorWindows)
				if (window != null)
					window.localPosition = WindowDirection *
						(WindowDrop * windowAmount);
		}
		void UpdateCamera(float dt, float speed) {
			if (!ViewContext.MenuOpen && cameraOwner.Input.GameplayActive) {
				Vector2 look = cameraOwner.Input.Look;
				if (look.sqrMagnitude > .02f) {
					// Pointer input is treated as a per-frame delta (0.13 degrees per unit); stick
					// input is a rate of 140 degrees per second.
					float delta = cameraOwner.Input.LookIsPointer ? 0.13f : 140 * dt;
					// Keeps orbit within -180..180 so the recentring below takes the short way
					// round.
					orbit = Mathf.Repeat(orbit + look.x * delta + 180, 360) - 180;
					pitch = Mathf.Clamp(pitch - look.y * delta, -8, 40);
					lastLook = Time.unscaledTime;
				}
			}
			// After 1.6 seconds without look input while moving, the view eases behind the car, or
			// in front of it when reversing faster than 1.
			if (Time.unscaledTime - lastLook > 1.6f && speed > 1) {
				orbit = Mathf.LerpAngle(orbit, state.Speed.AsFloat < -1 ? 180 : 0, 1 - Mathf.Exp(-2 * dt));
				pitch = Mathf.Lerp(pitch, 13, 1 - Mathf.Exp(-dt));
			}
			UpdateCameraBoom(dt, speed);
			// Widens the field of view from 60 toward 72 as speed rises to 32.
			cameraFov = Mathf.Lerp(cameraFov, 60 + Mathf.Clamp01(speed / 32) * 12, 1 - Mathf.Exp(-3 * dt));
			ChaseCamera.fieldOfView = cameraFov;
			// Resetting lets the field of view drive the projection again after the entry blend
			// wrote an explicit matrix.
			ChaseCamera.ResetProjectionMatrix();
			cameraEntryTime += dt;
			if (cameraEntryTime < 1.15f) {
				float blend = Mathf.Clamp01(cameraEntryTime / 1.15f);
				// Smootherstep (6t^5 - 15t^4 + 10t^3) eases position, rotation and every
				// projection element out of the follow camera's pose over 1.15 seconds; at t = 0.5
				// the blend is 0.5.
				blend = blend * blend * blend * (blend * (blend * 6 - 15) + 10);
				ChaseCamera.transform.SetPositionAndRotation(
					Vector3.Lerp(cameraEntryPosition, ChaseCamera.transform.position, blend),
					Quaternion.Slerp(cameraEntryRotation, ChaseCamera.transform.rotation, blend));
				var projectionMatrix = ChaseCamera.projectionMatrix;
				for (int i = 0; i < 16; i++)
					projectionMatrix[i] = Mathf.Lerp(
						cameraEntryProjection[i], projectionMatrix[i], blend);
				ChaseCamera.projectionMatrix = projectionMatrix;
			}
		}
		/// <summary>
		/// The camera target is given in vehicle-local space.
		/// </summary>
		Vector3 CameraFocus
			=> transform.position + transform.rotation * CameraTarget;
		void UpdateCameraBoom(float dt, float speed) {
			cameraYaw = Mathf.SmoothDampAngle(
				cameraYaw, transform.eulerAngles.y + orbit,
				ref cameraYawVelocity, 0.075f, float.PositiveInfinity, dt);
			cameraPitch = Mathf.SmoothDampAngle(
				cameraPitch, pitch, ref cameraPitchVelocity, 0.075f,
				float.PositiveInfinity, dt);
			// The boom's resting length runs from near to far as speed goes from 0 to 34; Lerp
			// clamps above that.
			cameraDistance = Mathf.SmoothDamp(
				cameraDistance, Mathf.Lerp(CameraNearDistance,
					CameraFarDistance, speed / 34),
				ref cameraDistanceVelocity, 0.25f, float.PositiveInfinity, dt);
			var rotation = Quaternion.Euler(cameraPitch, cameraYaw, 0);
			var focus = CameraFocus;
			var backward = -(rotation * Vector3.forward);
			int hitCount = Physics.SphereCastNonAlloc(focus, 0.25f, backward,
				cameraHits, cameraDistance, CameraObstructions,
				QueryTriggerInteraction.Ignore);
			float target = cameraDistance;
			for (int i = 0; i < hitCount; i++) {
				var hit = cameraHits[i];
				// Hits on the car itself or on the driving raccoon do not pull the camera in.
				if (hit.transform.IsChildOf(transform) ||
					(cameraOwner != null &&
					hit.transform.IsChildOf(cameraOwner.transform)))
					continue;
				// Stops 0.15 short of an obstruction but never closer than 0.5 to the focus.
				target = Mathf.Min(target, Mathf.Max(0.5f,
					hit.distance - 0.15f));
			}
			// Pulling in is immediate so walls are never crossed; moving back out is smoothed and
			// never passes the target.
			if (target < cameraClearance) {
				cameraClearance = target;
				cameraClearanceVelocity = 0;
			} else {
				cameraClearance = Mathf.Min(target, Mathf.SmoothDamp(
					cameraClearance, target,
					ref cameraClearanceVelocity, 0.2f, float.PositiveInfinity, dt));
			}
			cameraEntryAim = Quaternion.Slerp(cameraEntryAim, Quaternion.identity,
				1f - Mathf.Exp(-12f * dt));
			ChaseCamera.transform.SetPositionAndRotation(
				focus + backward * cameraClearance,
				rotation * cameraEntryAim);
		}
		/// <summary>
		/// Five gears in 7.5-wide speed bands; for example, 7.5 gives gear 2, and 30 or more gives
		/// gear 5.
		/// </summary>
		static int Gear(float speed) => Mathf.Clamp(1 + Mathf.FloorToInt(speed / 7.5f), 1, 5);
		void OnGUI() {
			if (!IsActive || ViewContext == null || ViewContext.MenuOpen || ViewContext.LocalView == null || config == null) return;
			// Styles are created lazily because GUI.skin is only usable inside OnGUI.
			if (promptStyle == null) promptStyle = new GUIStyle(GUI.skin.label) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter, normal = { textColor = RaccoonHeist.Comic.ComicGui.Ink } };
			if (speedStyle == null) speedStyle = new GUIStyle(promptStyle) { fontSize = 52, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
			if (smallStyle == null) smallStyle = new GUIStyle(promptStyle) { fontSize = 12, normal = { textColor = RaccoonHeist.Comic.ComicGui.Ink } };
			if (gearStyle == null) gearStyle = new GUIStyle(promptStyle) { fontSize = 24, fontStyle = FontStyle.Bold, normal = { textColor = ComicGui.Ink } };
			if (comicDisplayFont != null) {
				speedStyle.font = gearStyle.font = comicDisplayFont;
				speedStyle.fontStyle = gearStyle.fontStyle = FontStyle.Normal;
			}
			// Scales the HUD against a 900-pixel-tall screen, clamped to 0.75..1.4; w and h are in
			// scaled units, so the panels stay anchored to the bottom edge.
			float scale = Mathf.Clamp(Screen.height / 900f, 0.75f, 1.4f);
			var oldMatrix = GUI.matrix; GUI.matrix = Matrix4x4.Scale(new Vector3(scale, scale, 1));
			float w = Screen.width / scale, h = Screen.height / scale;
			if (driving) {
				float x = w - 260, y = h - 170;
				ComicGui.Panel(new Rect(x, y, 230, 138), Panel, true); Fill(new Rect(x + 2, y + 2, 226, 26), Accent); Fill(new Rect(x + 158, y + 40, 55, 35), Accent);
				GUI.Label(new Rect(x + 12, y + 8, 205, 20), DisplayName + "  /  RWD", smallStyle);
				// Converts speed to km/h and pads it to three digits; for example, 12.5 gives 045.
				GUI.Label(new Rect(x + 12, y + 30, 143, 62), Mathf.RoundToInt(Mathf.Abs(state.Speed.AsFloat) * 3.6f).ToString("000"), speedStyle);
				// Shows R when throttle is negative or the car rolls backward, otherwise the gear
				// from absolute speed.
				bool reverse = state.Throttle.AsFloat < -.05f || state.Speed.AsFloat < -.5f; GUI.Label(new Rect(x + 158, y + 42, 55, 32), reverse ? "R" : Gear(Mathf.Abs(state.Speed.AsFloat)).ToString(), gearStyle); GUI.Label(new Rect(x + 158, y + 73, 55, 18), "KM/H", smallStyle);
				// The rpm bar fills 194 × rpm / 6500 wide.
				Fill(new Rect(x + 18, y + 108, 194, 4), new Color(.18f, .21f, .25f)); Fill(new Rect(x + 18, y + 108, 194 * rpm / 6500, 4), Accent);
				string controls = state.Handbraking ? "HANDBRAKE" : "W  ACCELERATE   ·   HOLD S  BRAKE / REVERSE"; ComicGui.Panel(new Rect(w / 2 - 326, h - 92, 652, 82), Panel, true);
				GUI.Label(new Rect(w / 2 - 250, h - 56, 500, 25), controls, smallStyle); GUI.Label(new Rect(w / 2 - 320, h - 34, 640, 20), "A / D  STEER   ·   SPACE  HANDBRAKE" + (config.HasWindows ? "   ·   O  " + (state.WindowsOpen ? "CLOSE WINDOWS" : "OPEN WINDOWS") : ""), smallStyle);
				// A transfer in progress takes priority; otherwise exit is offered only while the
				// body speed is at most the configured exit speed.
				string prompt = state.TransferPhase == HeistVehicles.Entering ? "CLIMBING IN…" : state.TransferPhase == HeistVehicles.Exiting ? "CLIMBING OUT…" : velocity.magnitude <= config.ExitMaxSpeed.AsFloat ? (config.WalkableInterior ? "[ E ]  LEAVE DRIVER'S SEAT" : "[ E ]  EXIT VEHICLE") : "BRAKE TO EXIT";
				GUI.Label(new Rect(w / 2 - 250, h - 87, 500, 28), prompt, promptStyle);
			}
			GUI.matrix = oldMatrix;
		}
		/// <summary>
		/// Tints the white texture and restores GUI.color so later GUI calls are unaffected.
		/// </summary>
		static void Fill(Rect rect, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(rect, Texture2D.whiteTexture); GUI.color = old; }
	}
}
