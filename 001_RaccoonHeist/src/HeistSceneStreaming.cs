/*
 * Streams additive area scenes around the local player with a coroutine that polls every 0.2
 * seconds of real time. On each pass it either loads and binds the single nearest area that should
 * be resident, or unloads at most one area that has stayed beyond its unload radius for
 * UnloadDelay seconds. Distances come from the local raccoon, or the vehicle it rides, in the
 * predicted frame; without a running game they come from the menu camera and spawn points.
 * PrepareAsync polls the same bound state until every area that should be loaded is bound. Any
 * Fail stops the coroutine loop and makes PrepareAsync throw.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Photon.Analyzer;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace RaccoonHeist {
	/// First-party co-op area streaming: load resident regions around the live
	/// raccoon, unload away from that view, and bind into the persistent session.
	[DisallowMultipleComponent]
	public sealed class HeistSceneStreaming : MonoBehaviour {
		/// <summary>
		/// Holds inspector settings, baked data that Bind checks (Bounds and the door and camera
		/// counts), and runtime state: the bound View and the time the area was first seen outside
		/// its unload radius.
		/// </summary>
		[Serializable] public sealed class Area {
			[Tooltip("Full path, for example Assets/Scenes/Areas/MallInterior.unity. Included by the co-op bake/build.")] public string ScenePath;
			public bool AlwaysLoaded;
			[Min(0), Tooltip("Metres from the area bounds. Zero uses the streamer's default; outdoor districts need more notice than interiors.")] public float LoadDistance;
			[Min(0), Tooltip("Zero uses the streamer's default. Must exceed this area's load distance to avoid repeated loading at the boundary.")] public float UnloadDistance;
			[NonSerialized] internal HeistArea View;
			/// <summary>
			/// A value of -1 means no unload timer is running.
			/// </summary>
			[NonSerialized] internal float OutsideSince = -1;
			[HideInInspector] public Bounds Bounds;
			[HideInInspector] public int DoorCount;
			[HideInInspector] public int CameraCount;
		}

		public HeistSession Session;
		public Area[] Areas = Array.Empty<Area>();
		[Min(1)] public float LoadDistance = 25;
		[Min(1)] public float UnloadDistance = 40;
		[Min(0)] public float UnloadDelay = 3;
		[Tooltip("Area Unlit shader for fading legacy video screens and particle materials.")] public Shader UnlitFadeShader;
		[Tooltip("Seconds to reveal a newly loaded area during a heist. Zero disables the visual fade."), Min(0)] public float FadeInDuration = 0.65f;
		public string Error { get; private set; }
		/// <summary>
		/// stopping is set in OnDestroy, quitting by Application.quitting, and reclaimAssets after
		/// each unload.
		/// </summary>
		private bool stopping, quitting, reclaimAssets;

		private IEnumerator Start () {
			if (Session == null || Session.World == null) {
				Fail("Assign the persistent HeistSession and baked world.");
				yield break;
			}
			Application.quitting += Quitting;
			foreach (var area in Areas) {
				// Rejects a null area, an empty path, this streamer's own scene, or a scene that
				// cannot be loaded.
				if (area == null || string.IsNullOrEmpty(area.ScenePath)
					|| area.ScenePath == gameObject.scene.path || !Application.CanStreamedLevelBeLoaded(area.ScenePath)) {
					Fail("A registered area is missing from Build Settings. Bake the co-op level."); yield break;
				}
				Scene scene = SceneManager.GetSceneByPath(area.ScenePath);
				// Areas that are already loaded are bound directly instead of being loaded a
				// second time.
				if (scene.isLoaded && !Bind(area, scene)) yield break;
			}
			while (!stopping && Error == null) {
				Area nearest = null;
				float nearestDistance = float.MaxValue;
				foreach (var area in Areas) {
					// Always-loaded areas get a distance of -1, so they skip the radius test and
					// are chosen before any distance-based area.
					float distance = area.AlwaysLoaded ? -1 : Distance(area);
					if (area.View == null && (area.AlwaysLoaded || distance <= LoadRadius(area))
						&& distance < nearestDistance) {
						nearest = area;
						nearestDistance = distance;
					}
				}
				if (nearest != null) {
					string path = nearest.ScenePath;
					AsyncOperation operation;
					try { operation = SceneManager.LoadSceneAsync(path, LoadSceneMode.Additive); }
					catch (Exception exception) { Fail(exception.Message); yield break; }
					if (operation == null) { Fail("Could not load " + path); yield break; }
					// If the streamer is destroyed while the load is running, the finished scene
					// is unloaded again, except during application quit.
					operation.completed += _ => { if (stopping && !quitting && Application.isPlaying) Unload(path); };
					yield return operation;
					if (stopping || !Bind(nearest, SceneManager.GetSceneByPath(path))) yield break;
					// Skips the unload pass and the 0.2 second wait, so the next missing area
					// starts loading at once.
					continue;
				}
				foreach (var area in Areas) {
					if (area.View == null || area.AlwaysLoaded) continue;
					// Coming back inside the radius resets the timer. With defaults of 25 and 40,
					// an area loads within 25 m and unloads only after 3 seconds spent
					// continuously beyond 40 m.
					if (Distance(area) <= UnloadRadius(area)) { area.OutsideSince = -1; continue; }
					if (area.OutsideSince < 0) area.OutsideSince = Time.unscaledTime;
					if (Time.unscaledTime - area.OutsideSince < UnloadDelay) continue;
					area.View.Unbind();
					area.View = null;
					area.OutsideSince = -1;
					var operation = Unload(area.ScenePath);
					if (operation != null) yield return operation;
					if (LightmapSettings.lightProbes != null && LightmapSettings.lightProbes.count > 0)
						LightProbes.TetrahedralizeAsync();
					reclaimAssets = true;
					// Unloads at most one area per pass.
					break;
				}
				// Unused assets are reclaimed only when no runner exists and the session is not
				// busy.
				if (reclaimAssets && Session.Runner == null && !Session.Busy) {
					reclaimAssets = false;
					yield return Resources.UnloadUnusedAssets();
				}
				yield return new WaitForSecondsRealtime(0.2f);
			}
		}
		/// Blocks gameplay until the client's view is loaded/bound.
		public async Task PrepareAsync (CancellationToken token) {
			if (!isActiveAndEnabled) throw new InvalidOperationException("Enable the world streamer before starting a heist.");
			while (true) {
				token.ThrowIfCancellationRequested();
				if (stopping) throw new OperationCanceledException(token);
				if (Error != null) throw new InvalidOperationException(Error);
				bool ready = true;
				// Uses the same residency test as the loading loop; unload timing is ignored here.
				foreach (var area in Areas) if ((area.AlwaysLoaded || Distance(area) <= LoadRadius(area)) && area.View == null) { ready = false; break; }
				if (ready) return;
				await Task.Yield();
			}
		}
		private float Distance (Area area) {
			var frame = Session.Runner?.Game.Frames.Predicted;
			if (frame != null && Session.LocalView != null) {
				var entity = Session.LocalView.EntityRef;
				// A riding raccoon measures from its vehicle instead.
				if (frame.TryGet(entity, out HeistRaccoon raccoon) && raccoon.Vehicle.IsValid)
					entity = raccoon.Vehicle;
				if (frame.TryGet(entity, out Quantum.Transform3D transform))
					return PlanarDistance(area.Bounds, transform.Position.ToUnityVector3());
			}
			// Takes the smallest distance from the menu camera and every spawn point; with
			// neither, it stays at float.MaxValue and only always-loaded areas load.
			float distance = Session.MenuCamera != null ? PlanarDistance(area.Bounds, Session.MenuCamera.transform.position) : float.MaxValue;
			foreach (var spawn in Session.World.Spawns)
				distance = Mathf.Min(distance, PlanarDistance(area.Bounds, spawn.ToUnityVector3()));
			return distance;
		}
		private static float PlanarDistance (Bounds bounds, Vector3 point) {
			// Height is ignored. For bounds centred at the origin with extents (10, 5, 10), the
			// point (15, 100, 0) becomes (15, 0, 0), giving a distance of 5.
			point.y = bounds.center.y;
			return Mathf.Sqrt(bounds.SqrDistance(point));
		}
		private float LoadRadius (Area area) => Mathf.Max(1, area.LoadDistance > 0 ? area.LoadDistance : LoadDistance);
		/// <summary>
		/// The unload radius always exceeds the load radius by at least 1. An area load distance of
		/// 30 gives the default 40, while 50 gives 51.
		/// </summary>
		private float UnloadRadius (Area area) => Mathf.Max(LoadRadius(area) + 1, area.UnloadDistance > 0 ? area.UnloadDistance : UnloadDistance);

		private bool Bind (Area area, Scene scene) {
			if (!scene.IsValid() || !scene.isLoaded) { Fail("Area did not finish loading: " + area.ScenePath); return false; }
			HeistArea view = null;
			foreach (var root in scene.GetRootGameObjects()) {
				if (!root.TryGetComponent(out HeistArea candidate)) continue;
				// A second root HeistArea fails the bind.
				if (view != null) { Fail("Area needs exactly one root HeistArea: " + area.ScenePath); return false; }
				view = candidate;
			}
			// Door and camera counts must match the values stored at bake time.
			if (view == null || view.Doors.Length != area.DoorCount || view.Cameras.Length != area.CameraCount) {
				Fail("Area bindings are stale. Bake the co-op level: " + area.ScenePath); return false;
			}
			// The area fades in only during a running heist and only for areas that are not always
			// loaded; otherwise it is revealed at once.
			try { view.Bind(Session); view.Reveal(Session.Runner != null && !area.AlwaysLoaded ? FadeInDuration : 0, UnlitFadeShader); }
			catch (Exception exception) { Fail(exception.Message); return false; }
			area.View = view;
			area.OutsideSince = -1;
			if (LightmapSettings.lightProbes != null && LightmapSettings.lightProbes.count > 0)
				LightProbes.TetrahedralizeAsync();
			return true;
		}
		/// <summary>
		/// Setting Error ends the streaming loop and is rethrown by PrepareAsync.
		/// </summary>
		private void Fail (string message) { Error = "World streaming: " + message; Debug.LogError(Error, this); }
		private void Quitting () => quitting = true;
		/// <summary>
		/// Returns null for a scene that is not loaded, so callers have nothing to wait on.
		/// </summary>
		private static AsyncOperation Unload (string path) {
			var scene = SceneManager.GetSceneByPath(path);
			return scene.IsValid() && scene.isLoaded ? SceneManager.UnloadSceneAsync(scene) : null;
		}
		private void OnDestroy () {
			stopping = true;
			Application.quitting -= Quitting;
			// Nothing is unloaded during application quit or outside play mode.
			if (quitting || !Application.isPlaying) return;
			foreach (var area in Areas) if (area != null && !string.IsNullOrEmpty(area.ScenePath)) Unload(area.ScenePath);
		}
	}
}
