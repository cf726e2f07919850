/*
 * Shows a vehicle-test station's state from the predicted Quantum frame. TryGetState finds the
 * station entity whose Index equals BakedIndex. Update rewrites the world-space Display text only
 * when the selection changes. OnGUI draws a prompt panel while the local raccoon is in range and
 * free. Station names come from the HeistWorld asset at BakedIndex.
 */
using System;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.InputSystem;
using RaccoonHeist.Comic;

namespace RaccoonHeist {
public sealed class HeistVehicleStation:MonoBehaviour {
  [Serializable] public struct Choice { public string Name; public EntityPrototype Prototype; public HeistVehicleConfig Config; }
  public HeistSession Session;
  public Choice[] Choices=Array.Empty<Choice>();
  public Transform SpawnPoint;
  public float Range=1.8f;
  /// <summary>
  /// This must match the simulation state's Index and the position in HeistWorld.VehicleStations.
  /// </summary>
  public int BakedIndex;
  public TextMesh Display;
  /// <summary>
  /// -1 forces a rewrite the next time state is found.
  /// </summary>
  int displayedSelection=-1;
  GUIStyle title,controls,detail;
  bool TryGetState(out Frame frame,out HeistVehicleStationState state) {
    // A destroyed session counts as missing as well as a null one.
    frame=Session!=null?Session.Runner?.Game?.Frames.Predicted:null; state=default;
    if(frame==null) return false;
    var filter=frame.Filter<HeistVehicleStationState>();
    while(filter.Next(out _,out state)) if(state.Index==BakedIndex) return true;
    return false;
  }
  void Update() {
    if(!TryGetState(out var frame,out var state)) {displayedSelection=-1;return;}
    if(Display==null||displayedSelection==state.Selection) return;
    displayedSelection=state.Selection;
    // Choice names come from the world asset, not from this component's Choices.
    var definition=frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).VehicleStations[BakedIndex];
    Display.text="VEHICLE TEST\n"+definition.Choices[state.Selection].Name.ToUpperInvariant();
  }
  void OnGUI() {
    // Comic panel for the station; gamepad prompts only when a gamepad is
    // present and no keyboard is.
    if(Session==null||Session.MenuOpen||Session.LocalView==null) return;
    var local=Session.LocalView.EntityRef;
    if(!TryGetState(out var frame,out var state)) return;
    // No prompt appears while driving, caught, focused on something or carrying.
    if(!frame.TryGet(local,out HeistRaccoon raccoon)||raccoon.Vehicle.IsValid||raccoon.Caught) return;
    if(raccoon.Focus.IsValid||raccoon.CarriedItem.IsValid) return;
    var definition=frame.FindAsset<HeistWorld>(frame.RuntimeConfig.HeistWorld).VehicleStations[BakedIndex];
    if(!HeistVehicleStations.InRange(definition,frame.Get<Transform3D>(local).Position)) return;
    if(title==null)title=new GUIStyle(GUI.skin.label){fontSize=22,fontStyle=FontStyle.Bold,alignment=TextAnchor.MiddleCenter,normal={textColor=ComicGui.Ink}};
    if(controls==null)controls=new GUIStyle(title){fontSize=15};if(detail==null)detail=new GUIStyle(title){fontSize=12,fontStyle=FontStyle.Normal};
    // Layout scaled by screen height against 900 pixels, so a fullscreen
    // window reads as the same comic card as windowed; the panel sits at the
    // bottom centre.
    float scale=Mathf.Clamp(Screen.height/900f,.75f,1.4f);
    var savedMatrix=GUI.matrix;
    GUI.matrix=Matrix4x4.Scale(new Vector3(scale,scale,1));
    const float width=540,height=136;
    // Screen size is divided by scale because the matrix scales everything. At 1920x1080 and scale
    // 1.2, this gives left=800-270=530 and top=900-136-20=744.
    float left=Screen.width/scale/2-width/2,top=Screen.height/scale-height-20;
    ComicGui.Panel(new Rect(left,top,width,height),new Color(.96f,.94f,.85f), true);
    GUI.Label(new Rect(left+12,top+6,width-24,22),"PARKING LOT  /  VEHICLE TEST",detail);
    // Selection is shown 1-based.
    GUI.Label(new Rect(left+12,top+30,width-24,32),definition.Choices[state.Selection].Name+"   "+(state.Selection+1)+" / "+definition.Choices.Length,title);
    bool gamepadOnly=Gamepad.current!=null && Keyboard.current==null;
    GUI.Label(new Rect(left+12,top+65,width-24,26),gamepadOnly?"D-PAD LEFT / RIGHT   CYCLE       X   SPAWN":"[ / ]   CYCLE VEHICLE       E   SPAWN",controls);
    // Any feedback value other than the three listed falls back to the generic hint.
    string status=state.Feedback==HeistVehicleStations.Occupied?"Step away from the test vehicle; everyone must exit first.":state.Feedback==HeistVehicleStations.PadBlocked?"Spawn space blocked. Clear the marked bay, then press E again.":state.Feedback==HeistVehicleStations.Spawned?"Vehicle ready in the marked bay. Walk over and press E to enter.":"Spawning replaces the previous test vehicle.";
    GUI.Label(new Rect(left+10,top+100,width-20,24),status,detail);
    // Restoring the matrix keeps other OnGUI drawing unscaled.
    GUI.matrix=savedMatrix;
  }
}
}
