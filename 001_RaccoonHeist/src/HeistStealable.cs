/*
 * Marks a scene object as stealable loot and holds its carry settings. Reset sizes the required
 * BoxCollider to fit all child meshes. At play, Awake hides the authored renderers and colliders,
 * but only once baking has set BakedView.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist {
// Place an ordinary triangle mesh in a child. The baked Quantum view replaces
// it at runtime.
[AddComponentMenu("Raccoon Heist/Stealable Item")]
[RequireComponent(typeof(BoxCollider))]
[DefaultExecutionOrder(-180)]
[DisallowMultipleComponent]
public sealed class HeistStealable:MonoBehaviour {
  public string DisplayName="Loot";
  public HeistCarryMode CarryMode=HeistCarryMode.Mouth;
  [Min(0)]public float WeightKg=.3f;
  [Range(.2f,1.5f)]public float InteractionRange=.8f;
  [HideInInspector]public EntityView BakedView;
  [Tooltip("Item rotation relative to the carry socket. Geometry keeps its authored size.")]
  public Vector3 CarryEuler;
  public Vector3 CarryOffset;
  [Header("Mouth grip")]
  [Tooltip("Optional child marker at the part to bite. Empty uses the collider center. Carry Euler sets the item's orientation.")]
  public Transform MouthGrip;
  [Tooltip("Thickness in metres at the bite point, not the item's total size. The lower jaw opens to fit this grip.")]
  [Range(.01f,.08f)]public float MouthGripThickness=.035f;
  void Reset() {
    DisplayName=gameObject.name;
    var collider=GetComponent<BoxCollider>();
    bool found=false; Bounds bounds=new();
    foreach(var filter in GetComponentsInChildren<MeshFilter>(true)) {
      if(filter.sharedMesh==null) continue;
      var meshBounds=filter.sharedMesh.bounds;
      for(int i=0;i<8;i++) {
        // Bits 0, 1 and 2 of i pick the x, y and z sign, so i=5 gives the corner (+,-,+). Each
        // corner goes from mesh space to world space and then into this object's space, so rotated
        // or scaled children fit.
        var point=transform.InverseTransformPoint(filter.transform.TransformPoint(meshBounds.center+Vector3.Scale(meshBounds.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1))));
        // The first corner seeds a zero-size box; default Bounds would wrongly include the origin.
        if(!found) {bounds=new Bounds(point,Vector3.zero);found=true;} else bounds.Encapsulate(point);
      }
    }
    // With no meshes, the collider is left unchanged.
    if(found) { collider.center=bounds.center; collider.size=bounds.size; }
  }
  void Awake() {
    // An unbaked item returns before hiding, so it stays visible.
    if(BakedView==null) { Debug.LogError("Stealable Item needs Bake Active Co-op Level before play.",this); return; }
    foreach(var renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled=false;
    foreach(var collider in GetComponentsInChildren<Collider>(true)) collider.enabled=false;
  }
}
}
