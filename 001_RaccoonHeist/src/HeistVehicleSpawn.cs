/*
 * Holds a vehicle prototype and config for a scene spawn point, and hides its optional preview as
 * soon as it wakes.
 */
using Quantum;
using UnityEngine;

namespace RaccoonHeist {
public sealed class HeistVehicleSpawn:MonoBehaviour {
  public EntityPrototype Prototype;
  public HeistVehicleConfig Config;
  // Editor-only until a Quantum entity view arrives.
  [Tooltip("Editor-only visual preview; hidden when the Quantum session supplies its own view.")]
  public GameObject Preview;
  void Awake() { if(Preview!=null) Preview.SetActive(false); }
}
}
