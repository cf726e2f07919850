// Stand-in for the presentation SDK's entity view updater: one view instance per entity with a View component.
namespace Quantum
{
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    /// <summary>
    /// Keeps the views of one game in step with its predicted frame: an entity whose View
    /// component names an EntityView asset with a prefab gets an instance of that prefab under
    /// this object, activated with the frame; it is updated on each view update of the game and
    /// deactivated and destroyed once the entity, its View component or the game is gone.
    /// The game observed is the one given to SetCurrentGame, else (if none was ever given) the
    /// default runner's game.
    /// </summary>
    public class QuantumEntityViewUpdater : MonoBehaviour
    {
        private readonly Dictionary<EntityRef, QuantumEntityView> views = new Dictionary<EntityRef, QuantumEntityView>();
        private QuantumGame assignedGame;
        private bool gameAssigned;
        private QuantumGame viewsGame;
        private IQuantumViewContext viewContext;
        private bool contextSearched;
        private int lastSyncFrame = -1;

        /// <summary>The game whose entities are shown now, or null.</summary>
        public QuantumGame ObservedGame
        {
            get
            {
                // Once a game was assigned, only that game is shown, so views never jump to another runner's game.
                if (gameAssigned) return assignedGame?.Session != null && !assignedGame.Session.IsDestroyed ? assignedGame : null;
                var runner = QuantumRunner.Default;
                return runner != null && runner.IsRunning ? runner.Game : null;
            }
        }

        /// <summary>The view context component on this object or one of its parents.</summary>
        public IQuantumViewContext ViewContext
        {
            get
            {
                if (!contextSearched)
                {
                    contextSearched = true;
                    viewContext = GetComponentInParent<IQuantumViewContext>();
                }
                return viewContext;
            }
        }

        /// <summary>Shows this game from now on; views of another game are removed first.</summary>
        public void SetCurrentGame(QuantumGame game)
        {
            assignedGame = game;
            gameAssigned = true;
            if (viewsGame != null && viewsGame != game) RemoveAll();
        }

        /// <summary>The view of the entity, or null while it has none.</summary>
        public QuantumEntityView GetView(EntityRef entity)
        {
            return views.TryGetValue(entity, out var view) && view != null ? view : null;
        }

        private void Awake()
        {
            QuantumCallback.Subscribe<CallbackUpdateView>(this, OnUpdateViewCallback);
            QuantumCallback.Subscribe<CallbackGameDestroyed>(this, OnGameDestroyed);
        }

        private void LateUpdate()
        {
            // A frame in which the game raised no view update (paused, or serviced elsewhere)
            // still brings views up to its current frame.
            if (lastSyncFrame != Time.frameCount) Synchronize();
        }

        private void OnDestroy()
        {
            QuantumCallback.UnsubscribeListener(this);
            RemoveAll();
        }

        private void OnUpdateViewCallback(CallbackUpdateView callback)
        {
            if (callback.Game == ObservedGame) Synchronize();
        }

        private void OnGameDestroyed(CallbackGameDestroyed callback)
        {
            if (callback.Game == viewsGame) RemoveAll();
        }

        private void Synchronize()
        {
            lastSyncFrame = Time.frameCount;
            var game = ObservedGame;
            if (game != viewsGame) RemoveAll();
            var frame = game?.Frames.Predicted;
            if (frame == null) return;
            viewsGame = game;

            // Views whose entity went away or now shows another asset are removed first.
            foreach (var pair in views.ToArray())
            {
                if (pair.Value == null || !frame.TryGet(pair.Key, out View current) || current.Current != pair.Value.Asset)
                    Remove(pair.Key);
            }

            var created = new List<QuantumEntityView>();
            var filter = frame.Filter<View>();
            while (filter.Next(out var entity, out var view))
            {
                if (views.ContainsKey(entity) || !view.Current.IsValid) continue;
                var asset = frame.FindAsset(view.Current);
                if (asset == null || asset.Prefab == null) continue;
                created.Add(Create(game, frame, entity, view.Current, asset.Prefab));
            }

            foreach (var instance in views.Values.ToArray())
                if (instance != null && !created.Contains(instance)) instance.UpdateView();
        }

        private QuantumEntityView Create(QuantumGame game, Frame frame, EntityRef entity, AssetRef<EntityView> asset, GameObject prefab)
        {
            var instance = Instantiate(prefab, transform);
            instance.name = $"{prefab.name} {entity}";
            var view = instance.GetComponent<QuantumEntityView>();
            if (view == null) view = instance.AddComponent<QuantumEntityView>();
            view.Bind(this, game, entity, asset);
            views[entity] = view;
            view.ApplyTransform();
            // A prefab kept inactive (so it does not run as a template) comes alive once bound and placed.
            if (!instance.activeSelf) instance.SetActive(true);
            view.Activate(frame);
            return view;
        }

        private void Remove(EntityRef entity)
        {
            if (!views.TryGetValue(entity, out var view)) return;
            views.Remove(entity);
            if (view == null) return;
            view.Deactivate();
            Destroy(view.gameObject);
        }

        private void RemoveAll()
        {
            foreach (var entity in views.Keys.ToArray()) Remove(entity);
            viewsGame = null;
        }
    }
}
