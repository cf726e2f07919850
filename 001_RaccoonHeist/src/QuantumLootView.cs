using Photon.Deterministic;
using Quantum;
using UnityEngine;

namespace RaccoonHeist {
/// <summary>
/// Runs late so that the carry rig's socket has already been posed for this frame.
/// </summary>
[DefaultExecutionOrder(350)]
public sealed class QuantumLootView:Quantum.QuantumEntityViewComponent<HeistSession> {
  public Vector3 CarryOffset;
  public Vector3 CarryEuler;
  public Vector3 MouthGripPoint;
  public float MouthGripThickness = .035f;
  public HeistCarryMode CarryMode;
  EntityRef carrier;
  RaccoonCarryRig rig;
  BoxCollider cosmeticCollider;
  bool protectedFromReveal;
  MaterialPropertyBlock revealProperties;
  // Mesh renderers that receive the occlusion-protection property. Populated
  // on activation.
  public MeshRenderer[] OcclusionRenderers {get;private set;}
  public override void OnActivate(Frame frame){
    if(revealProperties==null)revealProperties=new MaterialPropertyBlock();
    cosmeticCollider=GetComponent<BoxCollider>();OcclusionRenderers=GetComponentsInChildren<MeshRenderer>(true);
    OnUpdateView();
  }
  public override void OnUpdateView() {
    if(PredictedFrame==null||!PredictedFrame.TryGet(EntityRef,out HeistLoot loot))return;
    // The carrier's rig is looked up again whenever the carrier changes or
    // its rig is still missing.
    if(carrier!=loot.Carrier||(loot.Carrier.IsValid&&rig==null)) {
      // A view missing for the carrier leaves the rig null, and the lookup is retried on the next
      // update.
      carrier=loot.Carrier; var carrierView=carrier.IsValid?ViewContext.ViewUpdater.GetView(carrier):null; rig=RaccoonCarryRig.Find(carrierView);
    }
    // The cosmetic collider is off while the item is carried.
    if(cosmeticCollider!=null)cosmeticCollider.enabled=!carrier.IsValid;
    // Occlusion protection changes only when carrying starts or stops.
    if(protectedFromReveal!=carrier.IsValid) {
      protectedFromReveal=carrier.IsValid;
      foreach(var renderer in OcclusionRenderers) {
        renderer.GetPropertyBlock(revealProperties);
        revealProperties.SetFloat("_OcclusionProtected",protectedFromReveal?1:0);
        // The block is cleared after each renderer so one renderer's values never carry over to
        // the next.
        renderer.SetPropertyBlock(revealProperties); revealProperties.Clear();
      }
    }
  }
  void LateUpdate() {
    if(rig!=null&&rig.TrySocket(out var point,out Quaternion rotation)) {
      // Carry Euler is relative to the socket; in mouth carry the item is
      // shifted so its grip point sits on the socket.
      var mouth=CarryMode==HeistCarryMode.Mouth;
      var attitude=rotation*Quaternion.Euler(CarryEuler);
      // Example: with a grip point of (0, 0, 0.1) and no rotation, the item moves back 0.1 m so
      // that its grip lands on the socket.
      transform.SetPositionAndRotation(point+rotation*CarryOffset-(mouth?attitude*MouthGripPoint:Vector3.zero),attitude);
    }
  }
}
}
