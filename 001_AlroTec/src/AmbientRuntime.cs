/*
 * Keeps one persistent runtime that holds a list of timed screen pulses (flash, impact LUT, bloom
 * and focus) plus registered warp drivers. It drives two hidden global post-process volumes from
 * the newest live bloom and focus pulses, and leases BloomRuntime while any pulse or warp exists.
 * While leased, it attaches AmbientCamera to qualifying game cameras every half second. Each
 * camera's OnRenderImage draws warps into a copy of the frame, blends in the newest impact LUT
 * through the Uber and Lerp shaders, then asks the runtime to composite flashes and a bloom tint.
 * A scene change, disable or destroy clears every pulse and warp, which drops the lease and
 * disables the camera components.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.PostProcessing;
namespace AlroTec{
[DefaultExecutionOrder(1200)]
public class AmbientRuntime:MonoBehaviour{
/// <summary>
/// Set only by Ensure, and cleared in OnDestroy only when it still points at this object.
/// </summary>
static AmbientRuntime _instance;
/// <summary>
/// Kept in insertion order: index 0 is the oldest pulse, which Add evicts first, and Latest
/// searches from the end.
/// </summary>
readonly List<AmbientPulse> _pulses=new List<AmbientPulse>();
/// <summary>
/// Read by AmbientCamera during rendering. It is capped at 24 by RegisterWarp, and destroyed
/// drivers are pruned in Update.
/// </summary>
internal readonly List<SpaceWarpDriver> Warps=new List<SpaceWarpDriver>();
readonly List<AmbientCamera> _cameras=new List<AmbientCamera>();
PostProcessProfile _bloomProfile,_focusProfile;
PostProcessVolume _bloomVolume,_focusVolume;
Bloom _bloom;DepthOfField _focus;
/// <summary>
/// _leased is true between an AcquireAmbient call and its matching ReleaseAmbient.
/// </summary>
BloomRuntime _leaseOwner;bool _leased;
/// <summary>
/// Both limit warnings share _nextLimitWarning, so a pulse-limit warning also silences the
/// warp-limit warning for 4 seconds.
/// </summary>
float _nextScan,_nextLimitWarning;
internal static AmbientRuntime Existing{get{return _instance;}}
internal bool Active{get{return _pulses.Count>0||Warps.Count>0;}}
/// <summary>
/// Tests list membership only, so an expired bloom or focus pulse still counts until Update removes
/// it.
/// </summary>
bool NeedsPost{get{return _pulses.Exists(delegate(AmbientPulse pulse){return pulse is BloomPulse||pulse is FocusPulse;});}}
internal PostProcessResources ResourcesAsset{
get{return _leaseOwner!=null?_leaseOwner.ResourcesAsset:null;}}
/// <summary>
/// Created lazily and kept across scene loads. Its state is reset through activeSceneChanged
/// instead of being destroyed with the scene.
/// </summary>
public static AmbientRuntime Ensure(){
if(_instance!=null)return _instance;
GameObject o=new GameObject("AlroTec Ambient");
DontDestroyOnLoad(o);
_instance=o.AddComponent<AmbientRuntime>();
return _instance;}
void OnEnable(){SceneManager.activeSceneChanged+=SceneChanged;}
void OnDisable(){SceneManager.activeSceneChanged-=SceneChanged;ResetAll();}
void SceneChanged(Scene previous,Scene current){ResetAll();}
/// <summary>
/// The volume is global but starts disabled with weight 0, so it has no effect until UpdateVolumes
/// finds a matching pulse.
/// </summary>
PostProcessVolume Volume(string name,PostProcessProfile profile,float priority){
GameObject o=new GameObject(name);
o.transform.SetParent(transform,false);
o.layer=BloomRuntime.VolumeLayer;
o.hideFlags=HideFlags.HideAndDontSave;
o.AddComponent<RuntimePostFxVolume>();
PostProcessVolume v=o.AddComponent<PostProcessVolume>();
v.isGlobal=true;v.priority=priority;v.weight=0;v.sharedProfile=profile;v.enabled=false;
return v;}
void Profiles(){
// Both profiles and volumes are built together, so this single null check guards all four objects.
if(_bloomProfile!=null)return;
_bloomProfile=ScriptableObject.CreateInstance<PostProcessProfile>();
_bloom=_bloomProfile.AddSettings<Bloom>();
_bloom.enabled.Override(true);
_bloomVolume=Volume("TORLELIN Ambient Bloom Pulse",_bloomProfile,11000);
_focusProfile=ScriptableObject.CreateInstance<PostProcessProfile>();
_focus=_focusProfile.AddSettings<DepthOfField>();
_focus.enabled.Override(true);
_focusVolume=Volume("TORLELIN Ambient Background Defocus",_focusProfile,11001);}
void Add(AmbientPulse pulse,AmbientEnvelope envelope){
// At 32 pulses, the oldest is disposed and dropped before the new one is appended, so the 33rd
// pulse evicts _pulses[0].
if(_pulses.Count>=32){
_pulses[0].Dispose();_pulses.RemoveAt(0);
if(Time.unscaledTime>=_nextLimitWarning){
_nextLimitWarning=Time.unscaledTime+4;
AmbientX.Warn("32 ambient pulses active; oldest pulse released.");}}
pulse.Envelope=envelope;
// Birth is read in the envelope's own time mode, and BirthFrame records the frame the pulse was
// queued.
pulse.Birth=EffectObjectX.Now(envelope.TimeMode);
pulse.BirthFrame=Time.frameCount;
_pulses.Add(pulse);
// The lease and volumes are synced right away so the new pulse can take effect this frame rather
// than waiting for Update.
SyncLease();UpdateVolumes();}
internal void Flash(Color color,AmbientEnvelope envelope){
if(color.a<=0)return;
Add(new FlashPulse{Color=color},envelope);}
internal void Impact(string style,float strength,float contrast,float threshold,Color color,AmbientEnvelope envelope){
if(strength<=0)return;
ImpactPulse pulse=new ImpactPulse{Strength=strength};
// If BuildLut throws, the pulse is disposed and never added, so no pulse without a LUT enters the
// list from here.
try{pulse.BuildLut(style,contrast,threshold,color);Add(pulse,envelope);
AmbientX.Info("Impact frame queued: style="+style+" strength="+strength+" lut="+(pulse.Lut!=null));}
catch(Exception e){pulse.Dispose();AmbientX.Warn("Impact LUT: "+e.Message);}}
internal void PulseBloom(float intensity,float threshold,float knee,AmbientEnvelope envelope){
// Profiles must run before Add so that UpdateVolumes inside Add finds the bloom volume.
Profiles();
Add(new BloomPulse{Intensity=intensity,Threshold=threshold,Knee=knee},envelope);
AmbientX.Info("Bloom pulse queued: intensity="+intensity+" threshold="+threshold+" duration="+envelope.Duration);}
internal void Defocus(Transform target,float distance,float strength,float aperture,float focalLength,KernelSize kernel,AmbientEnvelope envelope){
if(strength<=0)return;
Profiles();
Add(new FocusPulse{Target=target,Distance=distance,Strength=strength,Aperture=aperture,FocalLength=focalLength,Kernel=kernel},envelope);}
internal bool RegisterWarp(SpaceWarpDriver driver){
if(Warps.Count>=24){
if(Time.unscaledTime>=_nextLimitWarning){
_nextLimitWarning=Time.unscaledTime+4;
AmbientX.Warn("Space trails limited to 24 simultaneous sources.");}
// Returns false when the cap is hit, so the caller knows the driver was not registered.
return false;}
Warps.Add(driver);SyncLease();return true;}
internal void UnregisterWarp(SpaceWarpDriver driver){Warps.Remove(driver);SyncLease();}
/// <summary>
/// Walks from newest to oldest and returns the first T that is unexpired with positive weight. A
/// newer pulse therefore replaces an older one of the same type instead of blending with it.
/// </summary>
internal T Latest<T>() where T:AmbientPulse{
for(int i=_pulses.Count-1;i>=0;i--){
T value=_pulses[i] as T;
if(value!=null&&!value.Expired&&value.Weight>0)return value;}
return null;}
/// <summary>
/// Called from each camera's OnPreCull, so the focus distance is set per camera. The target is
/// projected onto the camera's forward axis: a target 5 units ahead gives 5. A target behind the
/// camera or within 0.1 keeps pulse.Distance, and the result never goes below 0.1.
/// </summary>
internal void PrepareFocus(Camera camera){
FocusPulse pulse=Latest<FocusPulse>();if(pulse==null||_focus==null)return;
float distance=pulse.Distance;
if(pulse.Target!=null){
float along=Vector3.Dot(pulse.Target.position-camera.transform.position,camera.transform.forward);
if(along>.1f)distance=along;}
_focus.focusDistance.Override(Mathf.Max(.1f,distance));}
/// <summary>
/// Each volume is enabled only while a live pulse of its type exists. Focus weight is Weight times
/// Strength, so 0.5 and 0.8 give 0.4. The focusDistance set here is overridden per camera by
/// PrepareFocus.
/// </summary>
void UpdateVolumes(){
if(_bloomVolume!=null){
BloomPulse pulse=Latest<BloomPulse>();
_bloomVolume.enabled=pulse!=null;_bloomVolume.weight=pulse!=null?pulse.Weight:0;
if(pulse!=null){
_bloom.intensity.Override(pulse.Intensity);
_bloom.threshold.Override(pulse.Threshold);
_bloom.softKnee.Override(pulse.Knee);}}
if(_focusVolume!=null){
FocusPulse pulse=Latest<FocusPulse>();
_focusVolume.enabled=pulse!=null;_focusVolume.weight=pulse!=null?pulse.Weight*pulse.Strength:0;
if(pulse!=null){
_focus.aperture.Override(pulse.Aperture);_focus.focalLength.Override(pulse.FocalLength);
_focus.kernelSize.Override(pulse.Kernel);_focus.focusDistance.Override(pulse.Distance);}}}
void Update(){
// Removal runs backwards so that RemoveAt does not shift entries still to be checked.
for(int i=_pulses.Count-1;i>=0;i--)if(_pulses[i].Expired){_pulses[i].Dispose();_pulses.RemoveAt(i);}
// The equality check uses Unity's null test, so destroyed drivers are removed as well.
Warps.RemoveAll(delegate(SpaceWarpDriver driver){return driver==null;});
UpdateVolumes();SyncLease();
// While leased, cameras are rescanned every 0.5 s so cameras enabled later also receive
// AmbientCamera.
if(_leased&&Time.unscaledTime>=_nextScan){_nextScan=Time.unscaledTime+.5f;ScanCameras();}}
/// <summary>
/// Acquires the lease when activity starts, releases it and the cameras when activity stops, and
/// otherwise only updates whether post-processing is needed.
/// </summary>
void SyncLease(){
if(Active&&!_leased){
_leaseOwner=BloomRuntime.Ensure();_leaseOwner.AcquireAmbient(NeedsPost);
_leased=true;ScanCameras();_nextScan=Time.unscaledTime+.5f;}
else if(!Active&&_leased){
ReleaseCameras();_leased=false;
if(_leaseOwner!=null)_leaseOwner.ReleaseAmbient();
_leaseOwner=null;}
else if(_leased&&_leaseOwner!=null)_leaseOwner.SetAmbientPost(NeedsPost);}
void ScanCameras(){
_cameras.RemoveAll(delegate(AmbientCamera item){return item==null;});
foreach(Camera camera in Camera.allCameras){
// Skips disabled, non-game and screenless cameras, and cameras whose culling mask contains nothing
// but layer 5.
if(camera==null||!camera.isActiveAndEnabled||camera.cameraType!=CameraType.Game||(camera.cullingMask&~(1<<5))==0||!AmbientScreenShakeRuntime.HasScreenOutput(camera))continue;
AmbientCamera component=camera.GetComponent<AmbientCamera>();
// An existing AmbientCamera is reused, so repeated scans add at most one component per camera.
if(component==null)component=camera.gameObject.AddComponent<AmbientCamera>();
component.Runtime=this;component.enabled=true;
if(!_cameras.Contains(component))_cameras.Add(component);}}
void ReleaseCameras(){
foreach(AmbientCamera component in _cameras)if(component!=null){component.enabled=false;component.ReleaseResources();}
_cameras.Clear();}
/// <summary>
/// Destroys the warp drivers' game objects rather than just unregistering them. SyncLease runs
/// last, when Active is false, so the lease is released.
/// </summary>
void ResetAll(){
foreach(AmbientPulse pulse in _pulses)pulse.Dispose();_pulses.Clear();
foreach(SpaceWarpDriver driver in Warps)if(driver!=null)Destroy(driver.gameObject);
Warps.Clear();
if(_bloomVolume!=null){_bloomVolume.enabled=false;_bloomVolume.weight=0;}
if(_focusVolume!=null){_focusVolume.enabled=false;_focusVolume.weight=0;}
SyncLease();}
/// <summary>
/// Composites flashes in list order with the "over" operator. Red at alpha 0.5, then blue at 0.5,
/// gives alpha 0.5+0.5·0.5=0.75 and colour 2/3 blue, 1/3 red. The latest bloom pulse is then laid
/// on as white with alpha Clamp01(Intensity·0.03)·Weight, so intensity 10 at weight 1 gives 0.3.
/// </summary>
internal void DrawFlashes(AmbientCamera camera,RenderTexture source,RenderTexture destination){
Color accumulated=Color.clear;
foreach(AmbientPulse pulse in _pulses){
FlashPulse flash=pulse as FlashPulse;if(flash==null)continue;
Color value=flash.Color;value.a*=flash.Weight;
float alpha=value.a+accumulated.a*(1-value.a);
if(alpha>0){
Vector3 rgb=(new Vector3(value.r,value.g,value.b)*value.a+new Vector3(accumulated.r,accumulated.g,accumulated.b)*accumulated.a*(1-value.a))/alpha;
accumulated=new Color(rgb.x,rgb.y,rgb.z,alpha);}}
BloomPulse bloom=Latest<BloomPulse>();
if(bloom!=null){
float alpha=Mathf.Clamp01(bloom.Intensity*.03f)*bloom.Weight;
if(alpha>0){
float total=alpha+accumulated.a*(1-alpha);
Vector3 rgb=(Vector3.one*alpha+new Vector3(accumulated.r,accumulated.g,accumulated.b)*accumulated.a*(1-alpha))/total;
accumulated=new Color(rgb.x,rgb.y,rgb.z,total);}}
camera.DrawFlash(source,destination,accumulated);}
/// <summary>
/// Destroys the settings and profiles that Profiles created with CreateInstance.
/// </summary>
void OnDestroy(){
ResetAll();
if(_bloom!=null)Destroy(_bloom);
if(_focus!=null)Destroy(_focus);
if(_bloomProfile!=null)Destroy(_bloomProfile);
if(_focusProfile!=null)Destroy(_focusProfile);
if(_instance==this)_instance=null;}
}

[DefaultExecutionOrder(-200)]
public class AmbientCamera:MonoBehaviour{
/// <summary>
/// Assigned by ScanCameras. A null value makes OnRenderImage a plain copy.
/// </summary>
internal AmbientRuntime Runtime;
Camera _camera;Material _copy,_color;PropertySheetFactory _sheets;CommandBuffer _command;bool _warned,_logged;
void Awake(){_camera=GetComponent<Camera>();}
void OnPreCull(){if(Runtime!=null&&_camera!=null)Runtime.PrepareFocus(_camera);}
/// <summary>
/// Tries the game's CopyStd shader first, then two Shader.Find fallbacks. The material is cached
/// once created, and failure warns only once.
/// </summary>
bool CopyMaterial(){
if(_copy!=null)return true;
PostProcessResources resources=Runtime!=null?Runtime.ResourcesAsset:null;
Shader shader=resources!=null&&resources.shaders!=null?resources.shaders.copyStd:null;
if(shader==null)shader=Shader.Find("Hidden/PostProcessing/CopyStd");
if(shader==null)shader=Shader.Find("Unlit/Texture");
if(shader==null||!shader.isSupported){WarnOnce("Required screen copy shader unavailable.");return false;}
_copy=new Material(shader){hideFlags=HideFlags.HideAndDontSave,name="TORLELIN Ambient screen refraction"};
AmbientX.Info("Screen refraction shader: "+shader.name);
return true;}
bool ColorMaterial(){
if(_color!=null)return true;
Shader shader=Shader.Find("Hidden/Internal-Colored");
if(shader==null||!shader.isSupported)return false;
_color=new Material(shader){hideFlags=HideFlags.HideAndDontSave,name="TORLELIN Ambient screen flash"};
// These are Unity enum values: SrcAlpha/OneMinusSrcAlpha blending, culling off, and ZTest Always,
// so the quad alpha-blends over everything.
_color.SetInt("_SrcBlend",5);_color.SetInt("_DstBlend",10);
_color.SetInt("_Cull",0);_color.SetInt("_ZWrite",0);_color.SetInt("_ZTest",8);
_color.SetColor("_Color",Color.white);
return true;}
/// <summary>
/// Matches the source format and size but drops depth, MSAA and mips. Callers must pass the result
/// to ReleaseTemporary.
/// </summary>
RenderTexture Temporary(RenderTexture source){
RenderTextureDescriptor descriptor=source.descriptor;
descriptor.depthBufferBits=0;descriptor.msaaSamples=1;
descriptor.useMipMap=false;descriptor.autoGenerateMips=false;
RenderTexture result=RenderTexture.GetTemporary(descriptor);
result.filterMode=FilterMode.Bilinear;
result.wrapMode=TextureWrapMode.Clamp;
return result;}
void OnRenderImage(RenderTexture source,RenderTexture destination){
// With nothing active the frame is copied unchanged.
if(Runtime==null||!Runtime.Active){Graphics.Blit(source,destination);return;}
RenderTexture refraction=null,impact=null,scratch=null;
try{
RenderTexture current=source;
if(Runtime.Warps.Count>0&&CopyMaterial()){
// Source is copied in first so areas the drivers do not draw keep the original image.
refraction=Temporary(source);Graphics.Blit(source,refraction);
RenderTexture old=RenderTexture.active;bool sRgb=GL.sRGBWrite;
try{
RenderTexture.active=refraction;
// sRGB writes are enabled only in linear colour space with an sRGB target. The previous state is
// restored in the finally below.
GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&refraction.sRGB;
GL.PushMatrix();
try{
GL.LoadOrtho();_copy.mainTexture=source;
if(_copy.SetPass(0)){
foreach(SpaceWarpDriver driver in Runtime.Warps)
if(driver!=null)driver.Draw(_camera,source.width,source.height);}}
finally{GL.PopMatrix();}}
finally{RenderTexture.active=old;GL.sRGBWrite=sRgb;}
current=refraction;}
// The newest impact pulse is graded through Uber's LDR 2D LUT path into impact, then lerped from
// current toward it by Strength·Weight into scratch. A value of 1·0.5 gives a half-graded frame.
ImpactPulse pulse=Runtime.Latest<ImpactPulse>();
PostProcessResources resources=Runtime.ResourcesAsset;
if(pulse!=null&&pulse.Lut!=null){
if(resources!=null&&resources.shaders!=null&&resources.shaders.uber!=null&&resources.shaders.texture2dLerp!=null){
if(_sheets==null)_sheets=new PropertySheetFactory();
if(_command==null)_command=new CommandBuffer{name="TORLELIN Ambient impact frame"};
impact=Temporary(source);scratch=Temporary(source);
_command.Clear();
PropertySheet grade=_sheets.Get(resources.shaders.uber);
grade.ClearKeywords();grade.properties.Clear();
grade.EnableKeyword("COLOR_GRADING_LDR_2D");
// Flips V on platforms whose UV origin is at the top.
grade.properties.SetVector(Shader.PropertyToID("_UVTransform"),SystemInfo.graphicsUVStartsAtTop?new Vector4(1,-1,0,1):new Vector4(1,1,0,0));
grade.properties.SetFloat(Shader.PropertyToID("_RenderViewportScaleFactor"),1);
grade.properties.SetTexture(Shader.PropertyToID("_Lut2D"),pulse.Lut);
// The LUT parameters are 1/width, 1/height and height−1, so a 1024×32 strip gives (1/1024, 1/32,
// 31).
grade.properties.SetVector(Shader.PropertyToID("_Lut2D_Params"),new Vector4(1f/pulse.Lut.width,1f/pulse.Lut.height,pulse.Lut.height-1,0));
// A white texture keeps auto-exposure neutral in the grade.
grade.properties.SetTexture(Shader.PropertyToID("_AutoExposureTex"),RuntimeUtilities.whiteTexture);
RuntimeUtilities.BlitFullscreenTriangle(_command,current,impact,grade,0);
PropertySheet lerp=_sheets.Get(resources.shaders.texture2dLerp);
lerp.ClearKeywords();lerp.properties.Clear();
lerp.properties.SetTexture(Shader.PropertyToID("_To"),impact);
lerp.properties.SetFloat(Shader.PropertyToID("_Interp"),pulse.Strength*pulse.Weight);
RuntimeUtilities.BlitFullscreenTriangle(_command,current,scratch,lerp,0);
Graphics.ExecuteCommandBuffer(_command);current=scratch;}
else WarnOnce("Impact frame needs the game's PostProcessResources and Uber/Lerp shaders.");}
// DrawFlashes always writes destination, even when no flash or bloom is present.
Runtime.DrawFlashes(this,current,destination);
// Diagnostics are logged once per camera until ReleaseResources clears _logged.
if(!_logged){
_logged=true;
try{
PostProcessLayer layer=_camera.GetComponent<PostProcessLayer>();
Bloom bloom=layer!=null&&layer.isActiveAndEnabled?layer.GetSettings<Bloom>():null;
AmbientX.Info("Camera rendering: "+_camera.name
+" output="+(_camera.targetTexture==null?"screen":"displayed render texture")
+" post="+(layer!=null&&layer.isActiveAndEnabled)
+" finalBlit="+(layer!=null&&layer.finalBlitToCameraTarget)
+" effectiveBloom="+(bloom!=null&&bloom.enabled.value)
+" intensity="+(bloom!=null?bloom.intensity.value.ToString():"unavailable")
+". Render submission is not a visual measurement.");}
catch(Exception e){WarnOnce("Post-processing diagnostics: "+e.Message);}}}
catch(Exception e){WarnOnce("Camera effect failed: "+e.Message);Graphics.Blit(source,destination);}
finally{
// Temporaries are freed on success, on failure and when steps are skipped.
if(refraction!=null)RenderTexture.ReleaseTemporary(refraction);
if(impact!=null)RenderTexture.ReleaseTemporary(impact);
if(scratch!=null)RenderTexture.ReleaseTemporary(scratch);}}
/// <summary>
/// Copies source first, then alpha-blends a full-screen quad over destination. In linear space the
/// colour is linearised but its alpha is kept as given.
/// </summary>
internal void DrawFlash(RenderTexture source,RenderTexture destination,Color color){
if(color.a<=0){Graphics.Blit(source,destination);return;}
Color flashColor=QualitySettings.activeColorSpace==ColorSpace.Linear?color.linear:color;flashColor.a=color.a;
Graphics.Blit(source,destination);
if(!ColorMaterial()){WarnOnce("Required flash shader unavailable.");return;}
RenderTexture old=RenderTexture.active;bool sRgb=GL.sRGBWrite;
try{
RenderTexture.active=destination;
GL.sRGBWrite=QualitySettings.activeColorSpace==ColorSpace.Linear&&(destination==null||destination.sRGB);
GL.PushMatrix();
try{
GL.LoadOrtho();
// Returning here still runs both finally blocks, and destination already holds the unflashed copy.
if(!_color.SetPass(0))return;
GL.Begin(GL.QUADS);
GL.Color(flashColor);
GL.Vertex3(0,0,.1f);GL.Vertex3(1,0,.1f);GL.Vertex3(1,1,.1f);GL.Vertex3(0,1,.1f);
GL.End();}
finally{GL.PopMatrix();}}
finally{RenderTexture.active=old;GL.sRGBWrite=sRgb;}}
/// <summary>
/// Allows one warning per component until ReleaseResources resets _warned.
/// </summary>
void WarnOnce(string text){if(_warned)return;_warned=true;AmbientX.Warn(text);}
/// <summary>
/// Also clears _warned and _logged, so a camera re-enabled by a later lease can warn and log again.
/// </summary>
internal void ReleaseResources(){
if(_copy!=null)Destroy(_copy);_copy=null;
if(_color!=null)Destroy(_color);_color=null;
if(_sheets!=null)_sheets.Release();_sheets=null;
if(_command!=null)_command.Release();_command=null;
_warned=false;_logged=false;}
void OnDestroy(){ReleaseResources();}
}
}
