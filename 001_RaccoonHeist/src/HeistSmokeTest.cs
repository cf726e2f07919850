/*
 * Runs a scripted, automated session when the command line carries -heist-smoke, and otherwise
 * does nothing. Start reads the options, hooks log and checksum callbacks, connects through the
 * session with TickInput as the input source, and can turn on network simulation. Update then
 * polls each frame: it logs verified players every 120 frames, collects service-time samples, and
 * can take a screenshot or probe the animations. When the time is up it logs summary lines, and
 * Finish leaves the session and quits. Exit codes are 2 for a failed connection, 3 for falling
 * through the map, 4 for errors and 5 for a failed rejection test.
 */
using System;
using System.Threading.Tasks;
using Photon.Deterministic;
using Quantum;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

// Launches the ordinary game flow (Host/Join would use the same session API),
// drives predictable inputs, and writes deterministic checksums for headless clients.
// It is inert during ordinary development runs.
namespace RaccoonHeist {
public sealed class HeistSmokeTest:MonoBehaviour {
public HeistSession Session;
/// <summary>
/// seconds defaults to 35. lastReport is the verified frame number of the last status report.
/// errors counts error logs plus a missing local view.
/// </summary>
float seconds=35f; float started; int lastReport; int errors; bool running,ending;
/// <summary>
/// The buffer holds 8192 samples, roughly 136 seconds at the 60 fps target once the 5-second warmup
/// is over; samples beyond that are dropped.
/// </summary>
string mode; string[] arguments; readonly double[] serviceSamples=new double[8192]; int sampleCount;
bool screenshot,animationsChecked;
async void Start(){
 arguments=Environment.GetCommandLineArgs(); mode=Argument("-heist-smoke");
 // Returning here leaves running false, so Update also stays idle.
 if(string.IsNullOrEmpty(mode)) return; // inert during ordinary development
 Application.SetStackTraceLogType(LogType.Log,StackTraceLogType.None);
 QualitySettings.vSyncCount=0; Application.targetFrameRate=60;
 // A bare flag makes Argument return "true", which fails to parse and keeps the default.
 if(float.TryParse(Argument("-heist-seconds"),out var requested)) seconds=requested;
 Application.logMessageReceived+=OnLog;
 // The next frame is verified only after every peer has run this tick, so
 // its checksum is directly comparable between the headless clients.
 QuantumCallback.Subscribe(this,(CallbackChecksumComputed c)=>{
  // Only checksums from this session's own game are logged.
  if(Session.Runner!=null&&c.Game==Session.Runner.Game) Debug.Log($"HEIST_CHECKSUM frame={c.Frame} value={c.Checksum}");
 });
 // Verified reports are logged only on every 120th frame.
 if(Argument("-heist-profile")!=null) QuantumCallback.Subscribe(this,(CallbackTaskProfilerReportGenerated c)=>{ if(c.Report.IsVerified&&c.Report.Frame%120==0) Debug.Log($"HEIST_PROFILE {JsonUtility.ToJson(c.Report)}"); });
 // Scripted input is installed before Connect, so every tick uses it.
 Session.TestInput=TickInput; Session.TestVersionSuffix=Argument("-heist-version");
 // The connection is online unless mode is "solo", and it joins only when mode is "join". It is
 // not awaited yet, so the cancel test can interrupt it.
 var connection=Session.Connect(mode!="solo",mode=="join",Argument("-heist-room"),"us");
 // Leaves 50 ms into the connection; the connection task is still awaited afterwards.
 if(Argument("-heist-cancel")!=null){await Task.Delay(50);await Session.Leave();}
 await connection;
 if(Argument("-heist-expect-reject")!=null){
  // The rejection test passes only if the session ended with no runner, no client and not busy.
  bool rejected=Session.Runner==null&&Session.Client==null&&!Session.Busy;
  Debug.Log($"HEIST_REJECTION_TEST passed={rejected} status={Session.Status}"); await Session.Leave(); Application.Quit(rejected?0:5); return;
 }
 if(Session.Runner==null){Debug.LogError("HEIST_SMOKE_FAIL connection");Application.Quit(2);return;}
 Debug.Log($"HEIST_ROOM {Session.RoomCode}");
 // Network simulation needs a real client, so it never applies to solo runs.
 if(int.TryParse(Argument("-heist-lag"),out int lag)&&lag>0&&Session.Client!=null){
  // Real peer settings for latency/jitter/loss.
  var peer=Session.Client.RealtimePeer;
  peer.NetworkSimulationSettings.IncomingLag=lag; peer.NetworkSimulationSettings.OutgoingLag=lag;
  peer.NetworkSimulationSettings.IncomingJitter=15; peer.NetworkSimulationSettings.OutgoingJitter=15;
  peer.NetworkSimulationSettings.IncomingLossPercentage=2; peer.NetworkSimulationSettings.OutgoingLossPercentage=2;
  peer.IsSimulationEnabled=true;
  Debug.Log($"HEIST_NETWORK_SIMULATION lag_each_way={lag} jitter=15 loss_each_way=2%");
 }
 // Timing starts after connecting, so the run length excludes connect time.
 started=Time.realtimeSinceStartup; running=true;
}
/// <summary>
/// Tick 450 traces as follows: 450/150=3 gives (-1,0); 450/300=1 turns Sprint off; 450/600=0 turns
/// Sneak off; 450%180=90 turns Jump off. Jump is held for the first 18 ticks of every 180.
/// </summary>
Quantum.Input TickInput(int tick){
 // Square walking loop, 150 ticks per side.
 var dir=(tick/150)%4==0?new FPVector2(0,1):(tick/150)%4==1?new FPVector2(1,0):(tick/150)%4==2?new FPVector2(0,-1):new FPVector2(-1,0);
 return new Quantum.Input{
  Move=dir,Sprint=(tick/300)%2==0,Sneak=(tick/600)%2==1,Jump=(tick%180)<18};
}
/// <summary>
/// This also counts the script's own HEIST_SMOKE_FAIL and HEIST_ANIMATION_FAIL error lines.
/// </summary>
void OnLog(string message,string trace,LogType type){ if(type==LogType.Exception||type==LogType.Error||type==LogType.Assert) errors++; }
void Update(){
 // ending stops all further work after the summary or a fall failure.
 if(!running||ending) return;
 var elapsed=Time.realtimeSinceStartup-started;
 // Animation sampling is isolated instances and does not advance the sim.
 if(!animationsChecked&&elapsed>5&&Argument("-heist-check-animations")!=null){animationsChecked=true;CheckBoardingAnimations();}
 // Sampling starts after the 5-second warmup.
 if(elapsed>5&&sampleCount<serviceSamples.Length) serviceSamples[sampleCount++]=Session.LastServiceMilliseconds;
 // Runs once after 10 seconds. A bare flag would give the path "true".
 if(!screenshot&&elapsed>10&&Argument("-heist-screenshot") is string screenshotPath){screenshot=true;CaptureCamera(screenshotPath);}
 var f=Session.Runner?.Game.Frames.Verified;
 // lastReport starts at 0, so the first report is at verified frame 120 and each later one at
 // least 120 frames after the previous.
 if(f!=null&&f.Number>=lastReport+120){
  lastReport=f.Number;
  int players=0;
  var filter=f.Filter<HeistRaccoon,Transform3D>();
  while(filter.Next(out _,out var raccoon,out var transform)){
   players++; Debug.Log($"HEIST_PLAYER frame={f.Number} slot={(int)raccoon.Player} position={transform.Position} jumps={raccoon.JumpSequence} caught={raccoon.Caught}");
   // Exits immediately with code 3, skipping Finish, so the session is not left.
   if(transform.Position.Y.AsFloat<-10f){Debug.LogError("HEIST_SMOKE_FAIL fell through map");ending=true;Application.Quit(3);return;}
  }
  Debug.Log($"HEIST_STATUS frame={f.Number} players={players} ping={Session.Ping} local_view={Session.LocalView!=null}");
 }
 if(Time.realtimeSinceStartup-started<seconds) return;
 ending=true;
 if(Session.LocalView==null) errors++;
 // Only the filled part of the buffer is sorted. With 200 samples, the median is index 100 and p95
 // is index 190.
 if(sampleCount>0){Array.Sort(serviceSamples,0,sampleCount);Debug.Log($"HEIST_SERVICE_MS samples={sampleCount} median={serviceSamples[sampleCount/2]:F3} p95={serviceSamples[(int)(sampleCount*.95)]:F3} max={serviceSamples[sampleCount-1]:F3}");}
 Debug.Log($"HEIST_SMOKE_RESULT mode={mode} errors={errors} verified={(f!=null?f.Number:0)}");
 Finish();
}
/// <summary>
/// Exit code 0 means no errors and 4 means any errors; -heist-noquit keeps the app running.
/// </summary>
async void Finish(){await Session.Leave();if(Argument("-heist-noquit")==null) Application.Quit(errors==0?0:4);}
/// <summary>
/// Returns null when the flag is absent and "true" when it is last. Otherwise it returns the next
/// argument, even if that is another flag.
/// </summary>
string Argument(string name){int i=Array.IndexOf(arguments,name);return i<0?null:(i+1<arguments.Length?arguments[i+1]:"true");}

void CaptureCamera(string path)
{
  var cam=Session.LocalView.FollowCamera.GetComponent<Camera>();
  var target=RenderTexture.GetTemporary(1280,720,24,RenderTextureFormat.ARGB32);
  // The previous active target is restored in finally.
  var previous=RenderTexture.active;
  Texture2D texture=null;
  try{
    // URP cameras are rendered manually through a render request, not an
    // ordinary Camera.targetTexture.
    var request=new UnityEngine.Rendering.Universal.UniversalRenderPipeline.SingleCameraRequest{destination=target};
    UnityEngine.Rendering.RenderPipeline.SubmitRenderRequest(cam,request);
    // ReadPixels reads from the active render texture.
    RenderTexture.active=target;
    texture=new Texture2D(target.width,target.height,TextureFormat.RGB24,false);
    texture.ReadPixels(new Rect(0,0,target.width,target.height),0,0);
    texture.Apply();
    System.IO.File.WriteAllBytes(path,texture.EncodeToPNG());
    Debug.Log($"HEIST_CAPTURE camera={cam.enabled} position={cam.transform.position} player={Session.LocalView.Motor.transform.position}");
  }
  finally{
    RenderTexture.active=previous;
    // The texture and the temporary target are freed even if writing fails.
    if(texture!=null)Destroy(texture);
    RenderTexture.ReleaseTemporary(target);
  }
}

// Sample the idle clip and then the walk clip on a clone of each vehicle's
// driver and require the rig pose to change. Every probe instance is destroyed.
void CheckBoardingAnimations()
{
int checkedCount=0;
foreach(var vehicleView in Session.VehicleViews)
{
  var boarding=vehicleView.Boarding;
  if(boarding==null) continue;
  GameObject cloneObject=null;
  try{
    boarding.RestoreDriver();
    cloneObject=UnityEngine.Object.Instantiate(boarding.DriverRoot.gameObject);
    // Renderers are disabled so the probe is never drawn.
    foreach(var probeRenderer in cloneObject.GetComponentsInChildren<Renderer>(true)) probeRenderer.enabled=false;
    var animator=cloneObject.GetComponent<Animator>();
    // A disabled Animator does not overwrite the sampled pose, and without root motion sampling
    // cannot move the root.
    if(animator==null||animator.enabled||animator.applyRootMotion) throw new InvalidOperationException("Driver must have a manually sampled Animator with root motion disabled.");
    var skinned=cloneObject.GetComponentInChildren<SkinnedMeshRenderer>(true);
    var bones=skinned.bones;
    var idle=new Vector3[bones.Length];
    var idleRotation=new Quaternion[bones.Length];
    // Check both the inactive and the active clone.
    foreach(var active in new[]{false,true}) {
      cloneObject.SetActive(active);
      // The idle pose is taken at time 0 and compared with the walk clip at a quarter of its
      // length.
      boarding.IdleClip.SampleAnimation(cloneObject,0);
      for(int bone=0;bone<bones.Length;bone++){idle[bone]=bones[bone].localPosition;idleRotation[bone]=bones[bone].localRotation;}
      boarding.WalkClip.SampleAnimation(cloneObject,boarding.WalkClip.length*.25f);
      bool moved=false;
      // One bone moving more than 0.001 units or 0.5 degrees is enough to pass.
      for(int bone=0;bone<bones.Length;bone++)moved|=Vector3.Distance(idle[bone],bones[bone].localPosition)>.001f||Quaternion.Angle(idleRotation[bone],bones[bone].localRotation)>.5f;
      if(!moved) throw new InvalidOperationException("Driver clips did not change the rig pose (active="+active+").");
    }
    checkedCount++;
  }catch(Exception exception){ Debug.LogError("HEIST_ANIMATION_FAIL "+vehicleView.name+": "+exception.Message); }
  finally{ if(cloneObject!=null) UnityEngine.Object.Destroy(cloneObject); }
}
// This error also counts toward the final errors total.
if(checkedCount==0) Debug.LogError("HEIST_ANIMATION_FAIL no vehicle drivers checked");
Debug.Log("HEIST_ANIMATION_RESULT checked="+checkedCount);
}

void OnDestroy() { Application.logMessageReceived-=OnLog; QuantumCallback.UnsubscribeListener(this); }
}
}
