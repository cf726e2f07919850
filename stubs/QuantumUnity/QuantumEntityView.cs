// Stand-in for the presentation SDK's entity view: the instantiated prefab that shows one simulation entity.
namespace Quantum
{
    using System;
    using System.Collections.Generic;
    using UnityEngine;

    /// <summary>
    /// Sits on the root of a view instance. The updater binds it to its entity, and each update it
    /// follows the entity's Transform3D, interpolated between the previous and current predicted
    /// frame, before its view components update.
    /// </summary>
    public class QuantumEntityView : MonoBehaviour
    {
        private readonly List<QuantumEntityViewComponent> components = new List<QuantumEntityViewComponent>();

        public EntityRef EntityRef { get; private set; }
        public QuantumGame Game { get; private set; }
        internal QuantumEntityViewUpdater ViewUpdater { get; private set; }

        /// <summary>The EntityView asset the instance was made from.</summary>
        internal AssetRef<EntityView> Asset { get; private set; }

        internal void Bind(QuantumEntityViewUpdater updater, QuantumGame game, EntityRef entity, AssetRef<EntityView> asset)
        {
            ViewUpdater = updater;
            Game = game;
            EntityRef = entity;
            Asset = asset;
            components.Clear();
            components.AddRange(GetComponentsInChildren<QuantumEntityViewComponent>(true));
            foreach (var component in components) component.Bind(this);
        }

        internal void Activate(Frame frame)
        {
            foreach (var component in components)
            {
                if (component == null) continue;
                component.IsActive = true;
                Call(() => component.OnActivate(frame));
            }
        }

        internal void UpdateView()
        {
            ApplyTransform();
            foreach (var component in components)
                if (component != null && component.IsActive) Call(component.OnUpdateView);
        }

        internal void Deactivate()
        {
            foreach (var component in components)
            {
                if (component == null || !component.IsActive) continue;
                Call(component.OnDeactivate);
                component.IsActive = false;
            }
        }

        /// <summary>One failing component is logged and does not keep the others from their calls.</summary>
        private static void Call(Action call)
        {
            try
            {
                call();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>Moves the instance to its entity's interpolated pose; entities without a Transform3D keep theirs.</summary>
        internal void ApplyTransform()
        {
            var frame = Game?.Frames.Predicted;
            if (frame == null || !frame.TryGet(EntityRef, out Transform3D current)) return;
            var previousFrame = Game.Frames.PredictedPrevious;
            if (previousFrame == null || !previousFrame.TryGet(EntityRef, out Transform3D previous)) previous = current;
            var alpha = Mathf.Clamp01(Game.InterpolationFactor);
            transform.SetPositionAndRotation(
                Vector3.Lerp(previous.Position.ToUnityVector3(), current.Position.ToUnityVector3(), alpha),
                Quaternion.Slerp(previous.Rotation.ToUnityQuaternion(), current.Rotation.ToUnityQuaternion(), alpha));
        }
    }

    /// <summary>Marks the component that entity view components reach as their ViewContext.</summary>
    public interface IQuantumViewContext
    {
    }

    /// <summary>A behaviour on a view instance that the updater activates, updates and deactivates.</summary>
    public abstract class QuantumEntityViewComponent : MonoBehaviour
    {
        internal QuantumEntityView OwnerView { get; private set; }
        public EntityRef EntityRef => OwnerView != null ? OwnerView.EntityRef : EntityRef.None;
        public QuantumGame Game => OwnerView != null ? OwnerView.Game : null;
        public Frame PredictedFrame => Game?.Frames.Predicted;
        public Frame PredictedPreviousFrame => Game?.Frames.PredictedPrevious;
        public Frame VerifiedFrame => Game?.Frames.Verified;

        /// <summary>True from OnActivate until OnDeactivate.</summary>
        public bool IsActive { get; internal set; }

        internal virtual void Bind(QuantumEntityView view) => OwnerView = view;

        public virtual void OnActivate(Frame frame)
        {
        }

        public virtual void OnUpdateView()
        {
        }

        public virtual void OnDeactivate()
        {
        }
    }

    /// <summary>An entity view component that reaches the view context of type T above its updater.</summary>
    public abstract class QuantumEntityViewComponent<T> : QuantumEntityViewComponent where T : IQuantumViewContext
    {
        public T ViewContext { get; private set; }

        internal override void Bind(QuantumEntityView view)
        {
            base.Bind(view);
            ViewContext = view.ViewUpdater != null && view.ViewUpdater.ViewContext is T context ? context : default;
        }
    }
}
