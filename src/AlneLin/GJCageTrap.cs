/*
 * Adds a placeable cage trap to the shop and, after a capture, swaps the trapped enemy for one of
 * six fixed-value scrap items, with all of this kept in step over Unity Netcode named messages.
 * Initialize loads meshes and materials and registers the items once. Tick keeps message handlers
 * bound to the live NetworkManager, clears cached state when the session, round or save slot
 * changes, runs the local player's hold-to-install and hold-E-to-recover actions, and drives the
 * server tick of every joined GJCageTrapController. Clients ask, the host checks and applies, then
 * broadcasts phase changes and scrap values. Clients buffer any message whose object is not
 * spawned yet until a later Tick.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Extras;
using LethalLib.Modules;
using UnityEngine;
using UnityEngine.AI;
using Unity.Netcode;
namespace AlneLin;

/// <summary>
/// Static hub shared by every cage controller. Codes, NamesKo, NamesEn, Values and Captured are
/// parallel arrays indexed by species number 0 to 5, the same numbers TrySpecies returns.
/// </summary>
internal static class GJCageTrap {
    /// <summary>
    /// Species order here fixes the meaning of every species index in the file, so a new entry must
    /// be added at the same position in all parallel arrays and in TrySpecies.
    /// </summary>
    internal static string[] Codes = {"nutcracker","hoarderbug","bunkerspider","snareflea","baboonhawk","thumper"};
    /// <summary>
    /// Used as the display-name suffix of each captured scrap item in RegisterCaptured, in the same
    /// index order as Codes.
    /// </summary>
    internal static string[] NamesKo = {"병정","비축벌레","벙커거미","올가미벼룩","개코매","덩치"};
    internal static string[] NamesEn = {"Nutcracker","Hoarding Bug","Bunker Spider","Snare Flea","Baboon Hawk","Thumper"};
    /// <summary>
    /// Fixed scrap value per species: used as min and max value, as the scan-node subtext and in
    /// FinishCapture, so species 0 always sells for 130.
    /// </summary>
    internal static int[] Values = {130,65,100,60,95,120};
    internal static Item TrapItem;
    /// <summary>
    /// Filled by RegisterCaptured; a slot left null makes FinishCapture throw and cancel that
    /// capture.
    /// </summary>
    internal static Item[] Captured = new Item[6];
    internal static GJCagePlugin Owner;
    internal static Mesh BaseMesh, RoofMesh, OrbMesh;
    internal static Mesh[] WallMeshes = new Mesh[4], ShardMeshes = new Mesh[4];
    internal static Material Steel, Aqua;
    /// <summary>
    /// The NetworkManager the handlers were registered on; when Singleton changes, Tick registers
    /// them again and resets caches.
    /// </summary>
    private static NetworkManager manager;
    private static bool networkReady, initialized;
    /// <summary>
    /// lastRound and lastSaveSlot only detect a change of round object or save file, which triggers
    /// ResetSessionCache.
    /// </summary>
    private static StartOfRound lastRound;
    private static string lastSaveSlot;
    /// <summary>
    /// Unscaled-time deadlines: nextTick paces the server tick, nextSync paces client resync
    /// requests, nextInput debounces local input.
    /// </summary>
    private static float nextTick, nextSync, nextInput;
    /// <summary>
    /// Message names are matched by string on both ends, so host and clients must use identical
    /// names.
    /// </summary>
    internal const string PlaceMsg = "gj.cage.place.v1", StateMsg = "gj.cage.state.v1", SyncMsg = "gj.cage.sync.v1", ValueMsg = "gj.cage.value.v1", AckMsg = "gj.cage.place.ack.v2";
    internal const string RetrieveBeginMsg = "gj.cage.retrieve.begin.v1", RetrieveFinishMsg = "gj.cage.retrieve.finish.v1";
    /// <summary>
    /// Both durations drive the progress bars; RetrieveSeconds also sets the minimum hold time the
    /// server accepts.
    /// </summary>
    private const float InstallSeconds = 3f, RetrieveSeconds = 3f;
    internal const float CageCloseSeconds = 1.15f, StrongEnemyLockedSeconds = 5f, StrongEnemyBreakAt = 6.15f;
    internal const string VanillaFirstThumperImpact = "Ram1"; // first vanilla Thumper bull-charge audio cue
    internal const float ShardLifeSeconds = 1.1f;
    /// <summary>
    /// Initialize puts the same loaded clip in every slot; slots stay null when the WAV file is
    /// absent or fails to load.
    /// </summary>
    private static readonly AudioClip[] impactFallbacks = new AudioClip[3];
    /// <summary>
    /// Only its length is used here, as the valid range of hit indices in GetStrongImpactClip.
    /// </summary>
    internal static readonly float[] StrongImpactTimes = {1.95f, 3.65f, 5.35f};
    /// <summary>
    /// A state message received for a cage that is not yet spawned on this client, replayed by Tick
    /// once it spawns.
    /// </summary>
    private struct CageState { internal byte phase; internal int kind; internal ulong enemyId; internal Vector3 pos; internal float yaw; }
    private static readonly List<GJCageTrapController> Traps = new List<GJCageTrapController>();
    /// <summary>
    /// Keyed by NetworkObjectId; only the latest state per cage is kept.
    /// </summary>
    private static readonly Dictionary<ulong, CageState> Pending = new Dictionary<ulong, CageState>();
    /// <summary>
    /// Scrap values from the host, waiting until the object is spawned locally and has a
    /// GrabbableObject.
    /// </summary>
    private static readonly Dictionary<ulong,int> PendingValues = new Dictionary<ulong,int>();
    private struct PlacementProgress { internal GrabbableObject item; internal GJCageTrapController cage; internal Vector3 position, playerStart; internal float yaw, startedAt; }
    /// <summary>
    /// Local-only progress; at most one placement or one retrieval runs at a time, since
    /// BeginPlacement refuses while either is set.
    /// </summary>
    private struct RetrievalProgress { internal ulong cageId; internal GJCageTrapController cage; internal float startedAt; }
    private struct HostRetrieval { internal ulong cageId; internal float startedAt; }
    private static PlacementProgress? placing;
    private static RetrievalProgress? retrieving;
    /// <summary>
    /// Server-side record of when each client began retrieving, keyed by sender client id; a new
    /// begin overwrites the old one.
    /// </summary>
    private static readonly Dictionary<ulong, HostRetrieval> HostRetrievals = new Dictionary<ulong, HostRetrieval>();
    /// <summary>
    /// Runs once; all assets are read from an Assets folder beside the plugin DLL. Any failure,
    /// such as a missing mesh or no usable shader, is logged and leaves initialized false, which
    /// makes Tick and OnVanillaActivate do nothing. The fallback impact WAV is optional and its
    /// failure is only a warning.
    /// </summary>
    internal static void Initialize(GJCagePlugin plugin){ if(initialized) return; Owner=plugin; try { string root = Path.Combine(Path.GetDirectoryName(plugin.Info.Location),"Assets"); BaseMesh=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_BASE_Static.bin")); WallMeshes[0]=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_WALL_FRONT.bin")); WallMeshes[1]=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_WALL_BACK.bin")); WallMeshes[2]=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_WALL_LEFT.bin")); WallMeshes[3]=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_WALL_RIGHT.bin")); RoofMesh=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_ROOF_Spring_Lid.bin")); for(int i=0;i<ShardMeshes.Length;i++) ShardMeshes[i]=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_SHARD_"+i+".bin")); OrbMesh=RuntimeAssets.LoadMesh(Path.Combine(root,"Cage_ORB_Round.bin")); Steel=RuntimeAssets.LoadMaterial(Path.Combine(root,"GJ_Cage_Atlas.png")); Aqua=NewColorMaterial("Cage_Translucent_Glass",new Color(.72f,.91f,1f,.055f),true); string impact=Path.Combine(root,"Cage_Impact_Fallback.wav"); if(File.Exists(impact)){ try{ AudioClip fallback=RuntimeAssets.LoadPcmWav(impact); for(int i=0;i<impactFallbacks.Length;i++) impactFallbacks[i]=fallback; }catch(Exception ex){ plugin.CageLogger.LogWarning("[GJ CAGE SFX] Fallback WAV unavailable: "+ex.Message); } } RegisterItems(plugin); initialized=true; plugin.CageLogger.LogInfo("[GJ CAGE] Registered 1 shop trap + 6 capture-only scrap variants. Full vanilla monster look is drawn from loaded game meshes."); } catch(Exception ex){ plugin.CageLogger.LogError("[GJ CAGE] Registration failed; existing store unaffected: "+ex); } }
    /// <summary>
    /// Every valid hit index gets the same clip. All loaded AudioClips are searched on each call
    /// for the vanilla cue name, case-insensitively; the first match sets vanilla true. Otherwise
    /// the fallback is returned, which is null when no WAV was loaded. An index outside 0 to 2
    /// returns null.
    /// </summary>
    internal static AudioClip GetStrongImpactClip(int hit, out bool vanilla){ vanilla=false; if(hit<0 || hit>=StrongImpactTimes.Length) return null; foreach(AudioClip clip in Resources.FindObjectsOfTypeAll<AudioClip>()){ if(clip!=null && string.Equals(clip.name,VanillaFirstThumperImpact,StringComparison.OrdinalIgnoreCase)){ vanilla=true; return clip; } } return impactFallbacks[0]; }
    /// <summary>
    /// Makes a sphere use the shared translucent Aqua material with no shadows; does nothing when
    /// the sphere or its MeshRenderer is missing.
    /// </summary>
    internal static void AddOrbOutline(Transform sphere){
        if(sphere==null) return; MeshRenderer renderer=sphere.GetComponent<MeshRenderer>(); if(renderer==null) return;
        renderer.sharedMaterial=Aqua; renderer.enabled=true; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
    }
    /// <summary>
    /// Tries HDRP unlit, HDRP lit, Standard, then Unlit/Color, and throws when none exists. The
    /// colour is written to whichever of the three colour properties the chosen shader has, so one
    /// call works across render pipelines.
    /// </summary>
    private static Material NewColorMaterial(string name,Color color,bool transparent){ Shader shader=Shader.Find("HDRP/Unlit")??Shader.Find("HDRP/Lit")??Shader.Find("Standard")??Shader.Find("Unlit/Color"); if(shader==null) throw new InvalidOperationException("No suitable shader for containment sphere"); Material material=new Material(shader){name=name}; if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",color); if(material.HasProperty("_UnlitColor")) material.SetColor("_UnlitColor",color); if(material.HasProperty("_Color")) material.SetColor("_Color",color); if(transparent){
        // Each transparency property is set only if present. Blend factors 5 and 10 are Unity's
        // SrcAlpha and OneMinusSrcAlpha, depth writes are off, and queue 3000 is the transparent
        // queue, so alpha such as the .055 of Aqua shows through.
        material.SetOverrideTag("RenderType","Transparent"); if(material.HasProperty("_SurfaceType")) material.SetFloat("_SurfaceType",1f); if(material.HasProperty("_BlendMode")) material.SetFloat("_BlendMode",0f); if(material.HasProperty("_Mode")) material.SetFloat("_Mode",2f); if(material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend",5f); if(material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend",10f); if(material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite",0f); if(material.HasProperty("_AlphaCutoffEnable")) material.SetFloat("_AlphaCutoffEnable",0f); if(material.HasProperty("_TransparentDepthPrepassEnable")) material.SetFloat("_TransparentDepthPrepassEnable",0f); if(material.HasProperty("_TransparentDepthPostpassEnable")) material.SetFloat("_TransparentDepthPostpassEnable",0f); if(material.HasProperty("_EnableBlendModePreserveSpecularLighting")) material.SetFloat("_EnableBlendModePreserveSpecularLighting",0f); material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT"); material.EnableKeyword("_ALPHABLEND_ON"); material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON"); material.SetShaderPassEnabled("ForwardOnly",true); material.SetShaderPassEnabled("Forward",true); material.renderQueue=3000; } return material; }
    /// <summary>
    /// Sets a field by reflection only when it exists and the value's type fits it; a null value, a
    /// missing field or any exception, including a null obj, is ignored, so item fields absent from
    /// the game's type are skipped silently.
    /// </summary>
    internal static void Optional(object obj, string name, object value){ try{ FieldInfo f=AccessTools.Field(obj.GetType(),name); if(f!=null && value!=null && f.FieldType.IsAssignableFrom(value.GetType())) f.SetValue(obj,value); }catch{} }
    /// <summary>
    /// The child keeps local identity transform because of SetParent(parent,false) and takes the
    /// parent's layer so it renders and collides like the parent. Mesh and material are shared, not
    /// copied.
    /// </summary>
    internal static GameObject MeshChild(Transform parent,string name,Mesh mesh,Material material){
        GameObject child=new GameObject(name); child.transform.SetParent(parent,false); child.layer=parent.gameObject.layer;
        MeshFilter filter=child.AddComponent<MeshFilter>(); filter.sharedMesh=mesh; MeshRenderer renderer=child.AddComponent<MeshRenderer>(); renderer.sharedMaterial=material; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        return child;
    }
    private static Item NewItem(string assetName, string displayName, bool isScrap, int value, Sprite icon){ Item item=ScriptableObject.CreateInstance<Item>(); item.name=assetName; item.itemName=displayName;
        // Scrap variants have no shop price, are two-handed and weigh 1.24 against 1.25 for the
        // trap.
        item.isScrap=isScrap; item.creditsWorth=isScrap?0:value; item.weight=isScrap?1.24f:1.25f; item.twoHanded=isScrap; item.twoHandedAnimation=true; item.grabAnim="HoldLung";
        // minValue and maxValue are both set to value, so the game never rolls a random scrap
        // value for these items. Only the shop trap gets a tooltip.
        item.grabAnimationTime=.25f; item.requiresBattery=false; item.spawnPositionTypes=new List<ItemGroup>(); item.itemIcon=icon; Optional(item,"canBeGrabbedBeforeGameStart",true); Optional(item,"positionOffset",new Vector3(0f,-.14f,.44f)); Optional(item,"rotationOffset",Vector3.zero); Optional(item,"restingRotation",Vector3.zero); Optional(item,"verticalOffset",.07f); Optional(item,"itemSpawnsOnGround",true); Optional(item,"minValue",value); Optional(item,"maxValue",value); Optional(item,"toolTips",isScrap?new string[0]:new[]{"좌클릭: 3초 설치 / 설치 후 E 3초 회수"}); return item; }
    /// <summary>
    /// Builds the network prefab LethalLib creates and gives it a grabbable physics-prop setup. The
    /// result is linked to the item through item.spawnPrefab.
    /// </summary>
    private static GameObject NewPhysicsPrefab(string uniqueName, Item item, bool isScrap){ GameObject root=NetworkPrefabs.CreateNetworkPrefab(uniqueName);
        // Set by reflection so the NetworkObject field is changed only if it exists: the cage is
        // not destroyed when its owner leaves.
        if(root!=null && root.GetComponent<NetworkObject>()!=null){ FieldInfo dontDestroy=AccessTools.Field(root.GetComponent<NetworkObject>().GetType(),"DontDestroyWithOwner"); if(dontDestroy!=null) dontDestroy.SetValue(root.GetComponent<NetworkObject>(), true); }
        if(root.GetComponent<NetworkObject>()!=null){
            // Automatic parent sync is turned off on the NetworkObject for the same reason, via
            // reflection.
            FieldInfo autoParentSync=AccessTools.Field(root.GetComponent<NetworkObject>().GetType(),"AutoObjectParentSync");
            if(autoParentSync!=null) autoParentSync.SetValue(root.GetComponent<NetworkObject>(), false);
        }
        root.name=uniqueName; int propLayer=LayerMask.NameToLayer("Props"); if(propLayer>=0) root.layer=propLayer;
        try { root.tag="PhysicsProp"; } catch { }
        // Collider centre .8 and height 1.6 put its bottom exactly at the root origin, so the cage
        // rests on the floor point it is placed at. The body is kinematic with no gravity, so
        // physics never moves it, and the AudioSource is fully 3D.
        BoxCollider box=root.AddComponent<BoxCollider>(); box.center=new Vector3(0f,.8f,0f); box.size=new Vector3(1.05f,1.6f,1.05f); Rigidbody rb=root.AddComponent<Rigidbody>(); rb.mass=4f; rb.isKinematic=true; rb.useGravity=false; AudioSource source=root.AddComponent<AudioSource>(); source.playOnAwake=false; source.spatialBlend=1f;
        // Enemies may grab the shop trap but not captured scrap. mainObjectRenderer is set from
        // the root here and overwritten by callers with the base mesh renderer.
        PhysicsProp prop=root.AddComponent<PhysicsProp>(); prop.itemProperties=item; prop.grabbable=true; prop.grabbableToEnemies=!isScrap; prop.isInFactory=false; Optional(prop,"mainObjectRenderer",root.GetComponent<Renderer>()); item.spawnPrefab=root; return root; }
    /// <summary>
    /// One icon loaded from beside the DLL is shared by the trap and all six captured items.
    /// </summary>
    private static void RegisterItems(GJCagePlugin plugin){ Sprite icon=RuntimeAssets.LoadSprite(Path.Combine(Path.GetDirectoryName(plugin.Info.Location),"cage_icon.png"));
        // Only the shop trap carries GJCageTrapController, and it is sold for 90 credits.
        TrapItem=NewItem("GJ_CageTrap_Item_v1","Cage Trap",false,90,icon); GameObject trapPrefab=NewPhysicsPrefab("GJ_CageTrap_Net_v1",TrapItem,false); MeshRenderer part=MeshChild(trapPrefab.transform,"Cage_Main_Base",BaseMesh,Steel).GetComponent<MeshRenderer>(); Optional(trapPrefab.GetComponent<PhysicsProp>(),"mainObjectRenderer",part); trapPrefab.AddComponent<GJCageTrapController>(); Items.RegisterShopItem(TrapItem,90);
        for(int i=0;i<Captured.Length;i++) RegisterCaptured(i,icon);
    }
    /// <summary>
    /// Each captured species gets its own item and prefab with a CapturedCageController holding the
    /// species index and a scan node showing Values[i]. It is registered as scrap with zero rarity
    /// and no level types; in this file it is spawned only by FinishCapture.
    /// </summary>
    internal static void RegisterCaptured(int i,Sprite icon){ Item c=NewItem("GJ_CageCaptured_"+Codes[i]+"_v1","케이지에 갇힌 "+NamesKo[i],true,Values[i],icon); GameObject p=NewPhysicsPrefab("GJ_CageCaptured_Net_"+Codes[i]+"_v1",c,true); MeshRenderer renderer=MeshChild(p.transform,"Captured_Base",BaseMesh,Steel).GetComponent<MeshRenderer>(); Optional(p.GetComponent<PhysicsProp>(),"mainObjectRenderer",renderer); CapturedCageController controller=p.AddComponent<CapturedCageController>(); controller.species=i; AddScanNode(p,c.itemName,Values[i]); Captured[i]=c; Items.RegisterScrap(c,0,LethalLib.Modules.Levels.LevelTypes.None);
    }
    /// <summary>
    /// Uses the ScanNode layer by name, falling back to a fixed layer number when the name is not
    /// defined.
    /// </summary>
    private static void AddScanNode(GameObject root,string name,int value){ GameObject scan=new GameObject("ScanNode"); scan.transform.SetParent(root.transform,false); scan.transform.localPosition=new Vector3(0f,.81f,0f); int layer=LayerMask.NameToLayer("ScanNode"); if(layer<0) layer=22; scan.layer=layer;
        BoxCollider box=scan.AddComponent<BoxCollider>(); box.size=new Vector3(1.38f,1.46f,1.38f); box.isTrigger=false;
        // The node reads from up to 25 units away; line of sight and creature ID are set only if
        // those fields exist.
        ScanNodeProperties info=scan.AddComponent<ScanNodeProperties>(); info.headerText=name; info.subText="Value: $"+value; info.scrapValue=value; info.minRange=0; info.maxRange=25; info.nodeType=2; Optional(info,"requiresLineOfSight",false); Optional(info,"creatureScanID",-1);
    }
    /// <summary>
    /// Drops everything tied to one session: buffered messages, local progress, host retrieval
    /// records, destroyed controllers and the appearance cache. Timers go to 0 so the next Tick
    /// ticks and resyncs at once.
    /// </summary>
    private static void ResetSessionCache(){
        Pending.Clear();
        PendingValues.Clear();
        VanillaCageAppearance.ResetSession();
        Traps.RemoveAll(t => t==null);
        StopPlacementAnimation();
        StopRetrievalAnimation();
        HostRetrievals.Clear();
        nextInput=nextSync=nextTick=0f;
    }

    /// <summary>
    /// Also forgets the save slot, so the first slot seen afterwards is stored without triggering a
    /// second reset.
    /// </summary>
    internal static void OnVanillaSaveReset(){
        ResetSessionCache();
        lastSaveSlot=null;
        Owner?.CageLogger.LogInfo("[GJ CAGE SAVE] Vanilla save reset observed; transient capture caches cleared.");
    }

    /// <summary>
    /// Registry that Tick walks; Join ignores duplicates so a controller is ticked once.
    /// </summary>
    internal static void Join(GJCageTrapController cage){ if(!Traps.Contains(cage)) Traps.Add(cage); } internal static void Leave(GJCageTrapController cage){ Traps.Remove(cage); }
    /// <summary>
    /// Must be called repeatedly; pacing uses Time.unscaledTime, so a paused timescale does not
    /// stop syncing.
    /// </summary>
    internal static void Tick(){
        if(!initialized)return;
        NetworkManager nm=NetworkManager.Singleton;
        // Without a listening network, caches are reset once (only if something was tracked), then
        // tracking clears so a later connection starts fresh.
        if(nm==null || !nm.IsListening || nm.CustomMessagingManager==null){ if(networkReady || manager!=null || lastRound!=null) ResetSessionCache(); networkReady=false; manager=null; lastRound=null; lastSaveSlot=null; return; }
        StartOfRound round=StartOfRound.Instance;
        // A new StartOfRound or NetworkManager object means a new session; cached state would
        // refer to objects that no longer exist.
        if((lastRound!=null && round!=null && lastRound!=round) || (manager!=null && manager!=nm)) ResetSessionCache();
        if(round!=null) lastRound=round;
        string slot=GameNetworkManager.Instance!=null ? GameNetworkManager.Instance.currentSaveFileName : null;
        if(!string.IsNullOrEmpty(slot)){
            // Only a switch from one non-empty slot to another resets; the first slot seen is just
            // recorded.
            if(!string.IsNullOrEmpty(lastSaveSlot) && lastSaveSlot!=slot) ResetSessionCache();
            lastSaveSlot=slot;
        }
        // Handlers bind to the current manager. On failure Tick returns before any other work and
        // tries again next call; nextSync=0 makes a client ask for a full resync right after
        // binding.
        if(!networkReady || manager!=nm){
            networkReady=false;
            try{
                nm.CustomMessagingManager.RegisterNamedMessageHandler(PlaceMsg,OnPlace);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(StateMsg,OnState);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(SyncMsg,OnSync);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(ValueMsg,OnValue);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(AckMsg,OnPlaceAck);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(RetrieveBeginMsg,OnRetrieveBegin);
                nm.CustomMessagingManager.RegisterNamedMessageHandler(RetrieveFinishMsg,OnRetrieveFinish);
                manager=nm;networkReady=true;nextSync=0f;
            }catch(Exception ex){ Owner.CageLogger.LogWarning("[GJ CAGE NET] "+ex.Message); return; }
        }
        // Local input is handled before network housekeeping, on host and client alike.
        TickLocalActions();
        // A copy is iterated because Apply or ServerTick may change Traps through Join or Leave.
        foreach(GJCageTrapController t in Traps.ToArray()){
            if(t==null)continue;
            NetworkObject no=t.GetComponent<NetworkObject>();
            // Replays a buffered state once the cage has spawned here, and removes it so it is
            // applied once.
            if(no!=null && no.IsSpawned && Pending.TryGetValue(no.NetworkObjectId,out CageState pending)){ Pending.Remove(no.NetworkObjectId); t.Apply(pending.phase,pending.kind,pending.enemyId,pending.pos,pending.yaw); }
        }
        if(PendingValues.Count>0){
            foreach(ulong id in PendingValues.Keys.ToArray()){
                if(nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject no) && no!=null){
                    // An entry is removed only after its value is set; objects not spawned yet
                    // keep their entry for a later Tick.
                    GrabbableObject item=no.GetComponent<GrabbableObject>(); if(item!=null){ item.SetScrapValue(PendingValues[id]); CapturedCageController captured=no.GetComponent<CapturedCageController>(); if(captured!=null) captured.RefreshScanNode(); PendingValues.Remove(id); }
                }
            }
        }
        // The server runs every controller's tick at most every 0.12 s.
        if(nm.IsServer && Time.unscaledTime>=nextTick){ nextTick=Time.unscaledTime+0.12f; foreach(GJCageTrapController t in Traps.ToArray()) if(t!=null) t.ServerTick(); }
        // Clients send an empty request every 4 s; the host answers in OnSync with the state of
        // every cage and captured item, which repairs missed or early messages.
        if(!nm.IsServer && Time.unscaledTime>=nextSync){ nextSync=Time.unscaledTime+4f; using FastBufferWriter writer=new FastBufferWriter(2,Unity.Collections.Allocator.Temp,-1); nm.CustomMessagingManager.SendNamedMessage(SyncMsg,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced); }
    }
    /// <summary>
    /// Acts only for the trap item the local player is holding, and only once initialized and
    /// networked; placement then goes through BeginPlacement.
    /// </summary>
    internal static void OnVanillaActivate(GrabbableObject obj){ if(!initialized||!networkReady||obj==null||obj.itemProperties!=TrapItem)return; PlayerControllerB p=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null; if(!CanAct(p)||p.currentlyHeldObjectServer!=obj)return; BeginPlacement(p,obj); }
    /// <summary>
    /// The local player may act only when alive and not typing, in the terminal or in a special
    /// interaction.
    /// </summary>
    private static bool CanAct(PlayerControllerB player){ return player!=null && !player.isPlayerDead && !player.isTypingChat && !player.inTerminalMenu && !player.inSpecialInteractAnimation; }

    /// <summary>
    /// Ignored during the input cooldown or while another action runs. The cage must be folded
    /// (Phase 0) and a floor found ahead; otherwise a 0.35 s cooldown stops repeat attempts.
    /// Position, facing and the player's start point are stored for the checks in TickLocalActions.
    /// </summary>
    private static void BeginPlacement(PlayerControllerB player, GrabbableObject obj){ if(Time.unscaledTime<nextInput || placing.HasValue || retrieving.HasValue)return; NetworkObject held=obj!=null?obj.GetComponent<NetworkObject>():null; if(held==null || !held.IsSpawned || obj.itemProperties!=TrapItem)return; GJCageTrapController cage=held.GetComponent<GJCageTrapController>(); if(cage==null || cage.Phase!=0)return; Vector3 point; if(!FindGround(player,held,out point)){ Owner.CageLogger.LogInfo("[GJ CAGE] Installation needs a level floor in front of player."); nextInput=Time.unscaledTime+0.35f; return; } placing=new PlacementProgress{item=obj,cage=cage,position=point,yaw=player.transform.eulerAngles.y,playerStart=player.transform.position,startedAt=Time.unscaledTime}; cage.SetLocalWorkProgress(0f,true); nextInput=Time.unscaledTime+.35f; Owner.CageLogger.LogInfo("[GJ CAGE] Installing... 3 seconds."); }
    /// <summary>
    /// The ghost's material was created just for it by NewColorMaterial, so it is destroyed with
    /// the ghost rather than left behind.
    /// </summary>
    private static void StopPlacementAnimation(){ if(Owner!=null){ Transform ghost=Owner.transform.Find("GJ_Cage_Placement_Ghost"); if(ghost!=null){ Transform baseChild=ghost.Find("Ghost_Base"); if(baseChild!=null){ MeshRenderer r=baseChild.GetComponent<MeshRenderer>(); if(r!=null) UnityEngine.Object.Destroy(r.sharedMaterial); } UnityEngine.Object.Destroy(ghost.gameObject); } } if(placing.HasValue && placing.Value.cage!=null) placing.Value.cage.ClearLocalWorkProgress(); placing=null; }
    private static void StopRetrievalAnimation(){ if(retrieving.HasValue && retrieving.Value.cage!=null) retrieving.Value.cage.ClearLocalWorkProgress(); retrieving=null; }
    /// <summary>
    /// Runs one of three branches per call: placement in progress, retrieval in progress, or
    /// waiting for a new left-click or E press.
    /// </summary>
    private static void TickLocalActions(){
        PlayerControllerB player=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null;
        var mouse=UnityEngine.InputSystem.Mouse.current; var keyboard=UnityEngine.InputSystem.Keyboard.current;
        if(placing.HasValue){ PlacementProgress p=placing.Value;
            // Placement cancels if the player cannot act, swaps items, walks 1.5 m or more from
            // where it began, or the cage left Phase 0.
            if(!CanAct(player)||p.cage==null||p.cage.Phase!=0||player.currentlyHeldObjectServer!=p.item||Vector3.Distance(player.transform.position,p.playerStart)>=1.5f){ StopPlacementAnimation(); return; }
            // Releasing the left button cancels; with no mouse device this check is skipped.
            if(mouse!=null&&!mouse.leftButton.isPressed){ StopPlacementAnimation(); return; }
            // The green ghost is created on first use under the plugin object, then moved to the
            // chosen point each call.
            if(Owner!=null){ Transform g=Owner.transform.Find("GJ_Cage_Placement_Ghost"); if(g==null){ Material gm=NewColorMaterial("GJ_Cage_Placement_Ghost_Green",new Color(.22f,1f,.32f,.30f),true); GameObject go=new GameObject("GJ_Cage_Placement_Ghost"); g=go.transform; g.SetParent(Owner.transform,false); g.gameObject.layer=p.item.gameObject.layer; MeshChild(g,"Ghost_Base",BaseMesh,gm); } g.SetPositionAndRotation(p.position,Quaternion.Euler(0f,p.yaw,0f)); }
            // Progress is elapsed over 3 s: after 1.5 s it is .5. At 1 the ghost is removed before
            // the commit and a 0.4 s cooldown follows.
            float progress=Mathf.Clamp01((Time.unscaledTime-p.startedAt)/InstallSeconds); p.cage.SetLocalWorkProgress(progress,true); if(progress>=1f){ StopPlacementAnimation(); CommitPlacement(player,p.item,p.position,p.yaw); nextInput=Time.unscaledTime+.4f; }
            return;
        }
        if(retrieving.HasValue){ RetrievalProgress p=retrieving.Value;
            // Retrieval cancels if E is released, the player cannot act or holds anything, the
            // cage is not installed (Phase 1), or the player is more than 2.8 m from it.
            if((keyboard==null||!keyboard.eKey.isPressed)||!CanAct(player)||player.currentlyHeldObjectServer!=null||p.cage==null||p.cage.Phase!=1||Vector3.Distance(player.transform.position,p.cage.transform.position)>2.8f){ StopRetrievalAnimation(); return; }
            // The id is copied first because StopRetrievalAnimation clears retrieving.
            float progress=Mathf.Clamp01((Time.unscaledTime-p.startedAt)/RetrieveSeconds); p.cage.SetLocalWorkProgress(progress,false); if(progress>=1f){ ulong id=p.cageId; StopRetrievalAnimation(); FinishRetrievalRequest(id); nextInput=Time.unscaledTime+0.6f; }
            return;
        }
        if(!CanAct(player)||Time.unscaledTime<nextInput) return;
        if(mouse!=null && mouse.leftButton.wasPressedThisFrame && player.currentlyHeldObjectServer!=null && player.currentlyHeldObjectServer.itemProperties==TrapItem){ BeginPlacement(player,player.currentlyHeldObjectServer); return; }
        // E starts recovery only empty-handed, on the trap FindRetrievableTrap picks.
        if(keyboard!=null && keyboard.eKey.wasPressedThisFrame && player.currentlyHeldObjectServer==null){ GJCageTrapController trap=FindRetrievableTrap(player); if(trap!=null) BeginRetrieval(trap); }
    }
    /// <summary>
    /// Picks the nearest installed trap within 2.85 m whose direction from the eye is within about
    /// 74 degrees of the view (dot above .28). A trap 2 m away straight ahead has dot near 1 and
    /// qualifies; one beside the player has dot near 0 and does not.
    /// </summary>
    private static GJCageTrapController FindRetrievableTrap(PlayerControllerB player){ Vector3 eye=player.gameplayCamera!=null?player.gameplayCamera.transform.position:player.transform.position+Vector3.up; Vector3 fwd=player.gameplayCamera!=null?player.gameplayCamera.transform.forward:player.transform.forward; GJCageTrapController best=null; float bestDist=2.85f; foreach(GJCageTrapController t in Traps){ if(t==null||t.Phase!=1)continue; float d=Vector3.Distance(player.transform.position,t.transform.position); Vector3 to=(t.transform.position+Vector3.up*.1f-eye).normalized; if(d<bestDist && Vector3.Dot(fwd,to)>.28f){ best=t; bestDist=d; } } return best; }
    /// <summary>
    /// The server timestamps the start itself: the host records directly, a client sends the cage
    /// id, and the finish is later checked against that record.
    /// </summary>
    private static void BeginRetrieval(GJCageTrapController cage){ NetworkObject no=cage.GetComponent<NetworkObject>(); if(no==null || !no.IsSpawned || !networkReady)return; retrieving=new RetrievalProgress{cageId=no.NetworkObjectId,cage=cage,startedAt=Time.unscaledTime}; cage.SetLocalWorkProgress(0f,false); NetworkManager nm=NetworkManager.Singleton; if(nm.IsServer){ RecordRetrievalStart(nm.LocalClientId,no.NetworkObjectId); } else using(FastBufferWriter writer=new FastBufferWriter(16,Unity.Collections.Allocator.Temp,-1)){ ulong id=no.NetworkObjectId; writer.WriteValueSafe(id); nm.CustomMessagingManager.SendNamedMessage(RetrieveBeginMsg,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced); } Owner.CageLogger.LogInfo("[GJ CAGE] Retrieving... hold E for 3 seconds."); }
    private static void RecordRetrievalStart(ulong sender, ulong id){ HostRetrievals[sender]=new HostRetrieval{cageId=id,startedAt=Time.unscaledTime}; }
    /// <summary>
    /// The host handles its own finish directly; a client sends only the cage id.
    /// </summary>
    private static void FinishRetrievalRequest(ulong id){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!networkReady)return; if(nm.IsServer){ ServerRetrieve(nm.LocalClientId,id); return; } using FastBufferWriter writer=new FastBufferWriter(16,Unity.Collections.Allocator.Temp,-1); writer.WriteValueSafe(id); nm.CustomMessagingManager.SendNamedMessage(RetrieveFinishMsg,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced); }
    /// <summary>
    /// Server only; the sender id comes from the transport, so clients cannot record starts for
    /// other clients.
    /// </summary>
    private static void OnRetrieveBegin(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer)return; r.ReadValueSafe(out ulong id); RecordRetrievalStart(sender,id); }
    private static void OnRetrieveFinish(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer)return; r.ReadValueSafe(out ulong id); ServerRetrieve(sender,id); }
    /// <summary>
    /// Accepts a recovery only after a matching begin from the same sender at least 2.88 s ago on
    /// the server clock (RetrieveSeconds less 0.12 for latency).
    /// </summary>
    private static bool ServerRetrieve(ulong sender,ulong id){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer||StartOfRound.Instance==null)return false;
        if(!HostRetrievals.TryGetValue(sender,out HostRetrieval started) || started.cageId!=id || Time.unscaledTime-started.startedAt<RetrieveSeconds-0.12f) return false;
        // The record is removed before the remaining checks, so any failed finish needs a new
        // begin.
        HostRetrievals.Remove(sender);
        if(!nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject no)||no==null)return false;
        GJCageTrapController cage=no.GetComponent<GJCageTrapController>(); if(cage==null||cage.Phase!=1)return false;
        // The sender must control a living player who is empty-handed and within 2.85 m of the
        // cage.
        PlayerControllerB player=System.Linq.Enumerable.FirstOrDefault(StartOfRound.Instance.allPlayerScripts,p=>p!=null&&p.actualClientId==sender&&p.isPlayerControlled&&!p.isPlayerDead); if(player==null||player.currentlyHeldObjectServer!=null||Vector3.Distance(player.transform.position,cage.transform.position)>2.85f)return false;
        // Folding to Phase 0 with no species makes the cage a normal item again; the host applies
        // it and tells the other clients.
        Vector3 pos=cage.transform.position; float yaw=cage.transform.eulerAngles.y; cage.Apply(0,-1,0,pos,yaw); Broadcast(id,0,-1,0,pos,yaw);
        Owner.CageLogger.LogInfo("[GJ CAGE] Recovered: fold complete, original item can be picked up again.");
        return true; }
    /// <summary>
    /// Uses IMGUI, so it must run from OnGUI. When idle it only shows the recover hint while a trap
    /// is targetable. Otherwise the bar is 280 px times progress, so half done is 140 px, with
    /// remaining seconds shown at the right.
    /// </summary>
    internal static void DrawWorkProgress(){ if(!placing.HasValue&&!retrieving.HasValue){ PlayerControllerB local=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null; if(CanAct(local)&&local.currentlyHeldObjectServer==null&&FindRetrievableTrap(local)!=null) GUI.Box(new Rect((Screen.width-305f)/2f,Screen.height*.69f,305f,34f),"Hold E for 3s to recover cage"); return; } float elapsed=placing.HasValue?Time.unscaledTime-placing.Value.startedAt:Time.unscaledTime-retrieving.Value.startedAt; float duration=placing.HasValue?InstallSeconds:RetrieveSeconds; string label=placing.HasValue?"Installing Cage Trap":"Recovering Cage Trap (hold E)"; float value=Mathf.Clamp01(elapsed/duration); float width=300f,left=(Screen.width-width)/2f; Rect area=new Rect(left,Screen.height*.69f,width,50f); GUI.Box(area,label); GUI.Box(new Rect(left+10f,area.y+26f,280f*value,13f),""); GUI.Label(new Rect(left+208f,area.y+2f,80f,19f),Mathf.Max(0f,duration-elapsed).ToString("F1")+"s"); }

    /// <summary>
    /// Accepts surfaces no steeper than about 47 degrees (normal.y at least .68), and rejects the
    /// held cage itself, players and enemies.
    /// </summary>
    private static bool IsSuitableFloor(RaycastHit hit, NetworkObject held){ if(hit.collider==null || hit.normal.y<.68f)return false; Transform t=hit.collider.transform; if(held!=null && (t==held.transform || t.IsChildOf(held.transform)))return false; if(hit.collider.GetComponentInParent<PlayerControllerB>()!=null)return false; if(hit.collider.GetComponentInParent<EnemyAI>()!=null)return false; return true; }
    /// <summary>
    /// Tries the spot the camera looks at, then a downward probe ahead. Each result is lifted 0.015
    /// m off the surface and must be within 1.25 m of the player's height.
    /// </summary>
    private static bool FindGround(PlayerControllerB player, NetworkObject held, out Vector3 point){
        // Without a gameplay camera the player's body transform is used for the rays.
        point=Vector3.zero; Transform cam=player.gameplayCamera!=null?player.gameplayCamera.transform:player.transform;
        // 1. Exact surface seen by the player
        foreach(RaycastHit hit in Physics.RaycastAll(cam.position,cam.forward,4.0f,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)) if(IsSuitableFloor(hit,held) && Vector3.Distance(player.transform.position,hit.point)<=3.7f && Mathf.Abs(hit.point.y-player.transform.position.y)<=1.25f){ point=hit.point+Vector3.up*0.015f;return true; }
        // 2. Downward ray a little in front of the player
        Vector3 f=Vector3.ProjectOnPlane(cam.forward,Vector3.up); if(f.sqrMagnitude<.05f)f=Vector3.ProjectOnPlane(player.transform.forward,Vector3.up); f.Normalize();
        // The probe starts 1.7 m ahead and 1.9 m up and reaches 2.2 m below the feet, but the
        // height limit keeps only hits within 1.25 m.
        foreach(RaycastHit hit in Physics.RaycastAll(player.transform.position+f*1.7f+Vector3.up*1.9f,Vector3.down,4.1f,~0,QueryTriggerInteraction.Ignore).OrderBy(h=>h.distance)) if(IsSuitableFloor(hit,held) && Mathf.Abs(hit.point.y-player.transform.position.y)<=1.25f){ point=hit.point+Vector3.up*0.015f;return true; }
        return false;
    }
    /// <summary>
    /// The host validates and drops the item at once; a client sends id, position and yaw and drops
    /// only when OnPlaceAck reports acceptance.
    /// </summary>
    private static void CommitPlacement(PlayerControllerB player, GrabbableObject obj, Vector3 point, float yaw){ NetworkObject held=obj!=null?obj.GetComponent<NetworkObject>():null; if(held==null || !held.IsSpawned || !networkReady)return; ulong id=held.NetworkObjectId; float x=point.x,y=point.y,z=point.z;
        NetworkManager nm=NetworkManager.Singleton;
        if(nm.IsServer){ if(ServerPlace(nm.LocalClientId,id,point,yaw)) player.DiscardHeldObject(true,null,point,true); }
        else using(FastBufferWriter writer=new FastBufferWriter(64,Unity.Collections.Allocator.Temp,-1)){
            writer.WriteValueSafe(id); writer.WriteValueSafe(x); writer.WriteValueSafe(y); writer.WriteValueSafe(z); writer.WriteValueSafe(yaw); nm.CustomMessagingManager.SendNamedMessage(PlaceMsg,NetworkManager.ServerClientId,writer,NetworkDelivery.ReliableSequenced);
        }
    }
    /// <summary>
    /// Reads the fields in the order CommitPlacement wrote them and always answers the sender, so a
    /// rejected client is told.
    /// </summary>
    private static void OnPlace(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer)return; r.ReadValueSafe(out ulong id); r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z); r.ReadValueSafe(out float yaw); bool accepted=ServerPlace(sender,id,new Vector3(x,y,z),yaw); using(FastBufferWriter w=new FastBufferWriter(36,Unity.Collections.Allocator.Temp,-1)){ w.WriteValueSafe(id); w.WriteValueSafe(accepted); w.WriteValueSafe(x); w.WriteValueSafe(y); w.WriteValueSafe(z); nm.CustomMessagingManager.SendNamedMessage(AckMsg,sender,w,NetworkDelivery.ReliableSequenced); } }
    /// <summary>
    /// Only the server's ack counts. The item is dropped only if the player still holds the object
    /// with that id, since the hands may have changed meanwhile.
    /// </summary>
    private static void OnPlaceAck(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||nm.IsServer||sender!=NetworkManager.ServerClientId)return; r.ReadValueSafe(out ulong id); r.ReadValueSafe(out bool accepted); r.ReadValueSafe(out float x); r.ReadValueSafe(out float y); r.ReadValueSafe(out float z); if(!accepted){ Owner.CageLogger.LogWarning("[GJ CAGE PLACE] Host rejected position."); return; } PlayerControllerB local=GameNetworkManager.Instance!=null?GameNetworkManager.Instance.localPlayerController:null; if(local==null || local.currentlyHeldObjectServer==null)return; NetworkObject held=local.currentlyHeldObjectServer.GetComponent<NetworkObject>(); if(held!=null && held.NetworkObjectId==id) local.DiscardHeldObject(true,null,new Vector3(x,y,z),true); }
    /// <summary>
    /// The server checks the cage is the trap item in Phase 0, the sender controls a living player
    /// within 4.5 m of the point, and that player holds it.
    /// </summary>
    private static bool ServerPlace(ulong sender,ulong id,Vector3 pos,float yaw){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer||StartOfRound.Instance==null)return false; if(!nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject no)||no==null)return false; GJCageTrapController cage=no.GetComponent<GJCageTrapController>(); GrabbableObject obj=no.GetComponent<GrabbableObject>(); if(cage==null||obj==null||cage.Phase!=0||obj.itemProperties!=TrapItem)return false; PlayerControllerB player=System.Linq.Enumerable.FirstOrDefault(StartOfRound.Instance.allPlayerScripts,p=>p!=null&&p.actualClientId==sender&&p.isPlayerControlled&&!p.isPlayerDead); if(player==null||Vector3.Distance(player.transform.position,pos)>4.5f)return false;
        if(obj.playerHeldBy!=player)return false;
        // Checks again for a suitable floor within .31 m of the sent height, probing from 1.6 m
        // above down 3.2 m, so a client cannot place it in mid-air.
        RaycastHit[] hits=Physics.RaycastAll(pos+Vector3.up*1.6f,Vector3.down,3.2f,~0,QueryTriggerInteraction.Ignore); bool ground=false; foreach(RaycastHit hit in hits.OrderBy(h=>h.distance))if(IsSuitableFloor(hit,no)&&Mathf.Abs(hit.point.y-pos.y)<=.31f){ground=true;break;} if(!ground)return false;
        // The installed cage is made ungrabbable and flagged out of the ship and elevator, then
        // the new phase goes to all clients.
        cage.Apply(1,-1,0,pos,yaw); obj.grabbable=false; obj.isInShipRoom=false; obj.isInElevator=false; Broadcast(no.NetworkObjectId,1,-1,0,pos,yaw); Owner.CageLogger.LogInfo("[GJ CAGE PLACE] Installed at "+pos); return true; }
    /// <summary>
    /// The host's own client is skipped because the host applied the state already. recipient
    /// ulong.MaxValue means every client; otherwise only that one. Field order must match OnState.
    /// </summary>
    private static void Broadcast(ulong id,byte phase,int kind,ulong enemyId,Vector3 pos,float yaw,ulong recipient=ulong.MaxValue){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer||!networkReady)return; foreach(ulong c in nm.ConnectedClientsIds){ if(c==nm.LocalClientId)continue; if(recipient!=ulong.MaxValue&&recipient!=c)continue; using(FastBufferWriter w=new FastBufferWriter(72,Unity.Collections.Allocator.Temp,-1)){ float x=pos.x,y=pos.y,z=pos.z; w.WriteValueSafe(id);w.WriteValueSafe(phase);w.WriteValueSafe(kind);w.WriteValueSafe(enemyId);w.WriteValueSafe(x);w.WriteValueSafe(y);w.WriteValueSafe(z);w.WriteValueSafe(yaw); nm.CustomMessagingManager.SendNamedMessage(StateMsg,c,w,NetworkDelivery.ReliableSequenced); } } }
    /// <summary>
    /// Only the server's messages count. A cage not yet spawned here has its state buffered,
    /// replacing older state for the same id.
    /// </summary>
    private static void OnState(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||nm.IsServer||sender!=NetworkManager.ServerClientId)return; r.ReadValueSafe(out ulong id);r.ReadValueSafe(out byte phase);r.ReadValueSafe(out int kind);r.ReadValueSafe(out ulong enemy);r.ReadValueSafe(out float x);r.ReadValueSafe(out float y);r.ReadValueSafe(out float z);r.ReadValueSafe(out float yaw); CageState state=new CageState{phase=phase,kind=kind,enemyId=enemy,pos=new Vector3(x,y,z),yaw=yaw}; if(nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject no)&&no!=null&&no.GetComponent<GJCageTrapController>()!=null) no.GetComponent<GJCageTrapController>().Apply(phase,kind,enemy,state.pos,yaw); else Pending[id]=state; }
    /// <summary>
    /// Answers one client's resync: every cage not folded, plus the current value of every spawned
    /// captured cage.
    /// </summary>
    private static void OnSync(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer)return; foreach(GJCageTrapController t in Traps.ToArray()) if(t!=null&&t.Phase!=0){ NetworkObject no=t.GetComponent<NetworkObject>(); if(no!=null&&no.IsSpawned) Broadcast(no.NetworkObjectId,t.Phase,t.Species,t.EnemyId,t.transform.position,t.transform.eulerAngles.y,sender); }
        foreach(CapturedCageController captured in UnityEngine.Object.FindObjectsOfType<CapturedCageController>()){ if(captured==null)continue; NetworkObject no=captured.GetComponent<NetworkObject>(); GrabbableObject item=captured.GetComponent<GrabbableObject>(); if(no!=null&&no.IsSpawned&&item!=null) BroadcastValue(no.NetworkObjectId,item.scrapValue,sender); }
    }
    /// <summary>
    /// Sends the trap's current position and facing with the given phase.
    /// </summary>
    internal static void BroadcastState(GJCageTrapController trap,byte phase,int kind,ulong enemyId){ NetworkObject no=trap.GetComponent<NetworkObject>(); if(no!=null&&no.IsSpawned)Broadcast(no.NetworkObjectId,phase,kind,enemyId,trap.transform.position,trap.transform.eulerAngles.y); }
    /// <summary>
    /// Same recipient rules as Broadcast; the payload is the object id and an int value.
    /// </summary>
    internal static void BroadcastValue(ulong id,int value,ulong recipient=ulong.MaxValue){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer||!networkReady)return; foreach(ulong c in nm.ConnectedClientsIds){ if(c==nm.LocalClientId)continue; if(recipient!=ulong.MaxValue&&recipient!=c)continue; using(FastBufferWriter w=new FastBufferWriter(24,Unity.Collections.Allocator.Temp,-1)){ w.WriteValueSafe(id); w.WriteValueSafe(value); nm.CustomMessagingManager.SendNamedMessage(ValueMsg,c,w,NetworkDelivery.ReliableSequenced); } } }
    /// <summary>
    /// Values are always buffered, even for spawned objects, and Tick applies them.
    /// </summary>
    private static void OnValue(ulong sender,FastBufferReader r){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||nm.IsServer||sender!=NetworkManager.ServerClientId)return; r.ReadValueSafe(out ulong id); r.ReadValueSafe(out int value); PendingValues[id]=value; }
    /// <summary>
    /// Matches the exact runtime class name in lowercase, so a subclass with another name is not
    /// matched. Dead or null enemies fail; an unknown class leaves kind -1.
    /// </summary>
    internal static bool TrySpecies(EnemyAI enemy,out int kind){ kind=-1; if(enemy==null||enemy.isEnemyDead)return false; string type=enemy.GetType().Name.ToLowerInvariant(); if(type=="nutcrackerenemyai")kind=0; else if(type=="hoarderbugai")kind=1; else if(type=="sandspiderai")kind=2; else if(type=="centipedeai")kind=3; else if(type=="baboonbirdai")kind=4; else if(type=="crawlerai")kind=5; return kind>=0; }
    /// <summary>
    /// Fails for dead enemies and those with HP below 1.
    /// </summary>
    internal static bool TryHP(EnemyAI enemy,out int hp){ hp=0; if(enemy==null||enemy.isEnemyDead)return false; hp=enemy.enemyHP; return hp>=1; }
    /// <summary>
    /// Union of the round's spawned list and a scene search; the HashSet stops duplicates, and the
    /// lazy iterator runs the scene search only once the caller reads past the first list.
    /// </summary>
    internal static IEnumerable<EnemyAI> ActiveEnemies(){ HashSet<EnemyAI> found=new HashSet<EnemyAI>(); RoundManager round=RoundManager.Instance; if(round!=null && round.SpawnedEnemies!=null)foreach(EnemyAI enemy in round.SpawnedEnemies){ if(enemy!=null && enemy.gameObject.activeInHierarchy && found.Add(enemy))yield return enemy; }
        foreach(EnemyAI enemy in UnityEngine.Object.FindObjectsOfType<EnemyAI>()){ if(enemy!=null && enemy.gameObject.activeInHierarchy && found.Add(enemy))yield return enemy; }
    }
    /// <summary>
    /// Server only. The species must index Captured; a dead or missing enemy cancels the capture
    /// instead.
    /// </summary>
    internal static void FinishCapture(GJCageTrapController trap,EnemyAI enemy,int species){ NetworkManager nm=NetworkManager.Singleton; if(nm==null||!nm.IsServer||trap==null||species<0||species>=Captured.Length)return;
        if(enemy==null || enemy.isEnemyDead){ trap.CancelCapture(); return; }
        try{
            Item capturedItem=Captured[species]; if(capturedItem==null || !capturedItem.isScrap || capturedItem.spawnPrefab==null) throw new InvalidOperationException("The captured species has no registered vanilla scrap Item: "+species);
            // The scrap appears .18 m above the trap with its rotation.
            GameObject result=UnityEngine.Object.Instantiate(capturedItem.spawnPrefab, trap.transform.position+Vector3.up*0.18f, trap.transform.rotation);
            NetworkObject resultNetwork=result.GetComponent<NetworkObject>(); GrabbableObject resultObject=result.GetComponent<GrabbableObject>();
            if(resultNetwork==null || resultObject==null){ UnityEngine.Object.Destroy(result); trap.CancelCapture(); return; }
            // The scrap item takes the trap's inside-factory flag and cannot be grabbed by
            // enemies.
            resultObject.itemProperties=capturedItem; resultObject.grabbable=true; resultObject.grabbableToEnemies=false; resultObject.isInShipRoom=false; resultObject.isInElevator=false; resultObject.isInFactory=trap.GetComponent<GrabbableObject>().isInFactory;
            VanillaCageAppearance.FindLoadedPrefab(species);
            // Spawn after its real LethalLib Item is attached, so grabbing is the ordinary vanilla scrap pickup path.
            resultNetwork.Spawn();
            // Value is set after spawning and also broadcast, since clients apply it through
            // PendingValues; species 5 gives 120.
            int value=Values[species]; resultObject.SetScrapValue(value); CapturedCageController captured=result.GetComponent<CapturedCageController>(); if(captured!=null) captured.RefreshScanNode(); BroadcastValue(resultNetwork.NetworkObjectId,value);
            Owner.CageLogger.LogInfo("[GJ CAGE REAL SCRAP] item="+capturedItem.itemName+", isScrap="+capturedItem.isScrap+", value="+resultObject.scrapValue+", twoHanded="+capturedItem.twoHanded+", networkId="+resultNetwork.NetworkObjectId);
            // Enemy and trap are despawned only after the scrap exists; any earlier exception
            // skips this and cancels the capture.
            NetworkObject eno=enemy.GetComponent<NetworkObject>(); if(eno!=null&&eno.IsSpawned)eno.Despawn(true);
            NetworkObject tno=trap.GetComponent<NetworkObject>(); if(tno!=null&&tno.IsSpawned)tno.Despawn(true);
            Owner.CageLogger.LogInfo("[GJ CAGE SUCCESS] "+NamesEn[species]+" captured as "+value+" credit scrap.");
        } catch(Exception ex){ Owner.CageLogger.LogError("[GJ CAGE] Capture reward failure; enemy retained where possible: "+ex); trap.CancelCapture(); }
    }
}
