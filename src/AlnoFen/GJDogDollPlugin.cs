/*
 * Registers a throwable, battery-powered dog item as a shop item and keeps its state in sync over
 * the network. On Awake it binds and adjusts config values, loads the mesh, material, icon and
 * sounds from disk, applies Harmony patches, builds a networked PhysicsProp prefab and registers
 * it, then starts the other item systems. Update and LateUpdate pass ticks to those systems, and
 * Update also re-registers six named Netcode message handlers whenever a new listening
 * NetworkManager appears. Toggle, recharge and throw requests go from a client to the server
 * (client id 0) as a NetworkObjectId, while the host calls the authoritative path directly. The
 * server checks who holds the item, acts on its DogDollController, and sends the resulting state
 * or flight data to every other connected client.
 */
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using Unity.Netcode;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using BepInEx.Logging;

namespace AlnoFen
{
	[BepInPlugin(PluginInfo.PLUGIN_GUID, "ELNEVEX Items", "0.5.53")]
	public class GJDogDollPlugin : BaseUnityPlugin
	{
		/// <summary>
		/// Unity's message methods only forward to the protected methods below, and OnGUI draws the
		/// calibration HUD on every GUI event.
		/// </summary>
		void Awake(){InitializeGJItems();} void Update(){UpdateItems();} void LateUpdate(){LateUpdateItems();} void OnGUI(){GJCardboardNativeArms.DrawCalibrationHUD();}
		/// <summary>
		/// Exposes the protected BaseUnityPlugin Logger so the static SetOptional can log through
		/// Instance.
		/// </summary>
		internal ManualLogSource DogLogger { get { return Logger; } }
		/// <summary>
		/// Assigned first in InitializeGJItems, so it is null until Awake has run.
		/// </summary>
		public static GJDogDollPlugin Instance;
		public static ConfigEntry<int> Price;
		public static ConfigEntry<float> Volume,HopHeight,HopsPerSecond,NoiseRange,ChargeSeconds;
		public static Mesh DogMesh;
		public static Material DogMaterial;
		public static AudioClip DogSong,PickupSfx,DropSfx;
		public static Sprite DogIcon;
		public static Item DogItem;
		Harmony harmony;
		/// <summary>
		/// Static, so the item is built and registered at most once per process even if Awake runs
		/// again. It is set only after a registration succeeds.
		/// </summary>
		static bool registered=false;
		static string assetsDirectory="";
		/// <summary>
		/// boundManager and handlersReady record which NetworkManager already has the six named
		/// handlers. Both are cleared when networking stops, so the next session registers them
		/// again.
		/// </summary>
		NetworkManager boundManager;
		bool handlersReady;
		/// <summary>
		/// Host and clients register the same six names, so a message only reaches a handler on a
		/// peer that has these same strings.
		/// </summary>
		const string ToggleMessage="gj.dogdoll.v030.toggle";
		const string StateMessage="gj.dogdoll.v030.state";
		const string ThrowMessage="gj.dogdoll.v033.throw";
		const string FlightStartMessage="gj.dogdoll.v034.flightstart";
		const string FlightEndMessage="gj.dogdoll.v034.flightend";
		const string RechargeMessage="gj.dogdoll.v036.recharge";
		public static ConfigEntry<float> ThrowSpeed,ThrowLift;
		public static ConfigEntry<float> HandX,HandY,HandZ,HandRX,HandRY,HandRZ,HandScale;
		public static ConfigEntry<float> FloorX,FloorY,FloorZ,FloorRX,FloorRY,FloorRZ,FloorScale;
		public static ConfigEntry<float> ActiveX,ActiveY,ActiveZ,ActiveRX,ActiveRY,ActiveRZ,ActiveScale;
		public static ConfigEntry<float> FlightX,FlightY,FlightZ,FlightRX,FlightRY,FlightRZ,FlightScale;

		protected void InitializeGJItems()
		{
			Instance=this;
			Price=Config.Bind("Store","Price",30,"Store price in credits. Fixed at 30 for Poppy.");
			// Any other stored price is written back to 30 and saved, so editing the config never
			// changes the shop price.
			if(Price.Value!=30){Price.Value=30;Config.Save();}
			Volume=Config.Bind("Sound","Volume",0.75f,"Song volume [0,1]. Dog Doll now plays at 90% of the configured value.");
			HopHeight=Config.Bind("Animation","HopHeight",0.12f,"Bounce height in metres.");
			HopsPerSecond=Config.Bind("Animation","HopsPerSecond",3f,"Bounces per second.");
			NoiseRange=Config.Bind("Gameplay","NoiseRange",35f,"Server-side detectable noise radius.");
			ChargeSeconds=Config.Bind("Battery","DurationSeconds",120f,"Full charge lifetime (seconds). v0.3.9 upgrades previous value by 2.5x once.");
			ConfigEntry<bool> batteryUpgradeApplied=Config.Bind("Battery","CapacityUpgraded_v039",false,"One-time migration guard; keep enabled after upgrade.");
			// A fresh config also starts with the guard false, so the default 120 s becomes
			// Max(10, 300) = 300 s on the first run. The flag is then saved as true and later runs
			// keep 300.
			if(!batteryUpgradeApplied.Value){ChargeSeconds.Value=Mathf.Max(10f,ChargeSeconds.Value*2.5f);batteryUpgradeApplied.Value=true;Config.Save();}
			ThrowSpeed=Config.Bind("Throw","Speed",25f,"Initial forward throw speed (metres/second).");
			ThrowLift=Config.Bind("Throw","Lift",5f,"Initial upward throw velocity (metres/second).");
			// Only a stored value within 0.001 of 19 m/s (or 4 m/s for lift) is raised to 25 (or
			// 5), and any other user value is kept.
			if(Mathf.Abs(ThrowSpeed.Value-19f)<0.001f){ThrowSpeed.Value=25f;}
			if(Mathf.Abs(ThrowLift.Value-4f)<0.001f){ThrowLift.Value=5f;}
			Logger.LogInfo("[DOG BATTERY] Capacity="+ChargeSeconds.Value.ToString("F1")+"s; delivered full.");
			HandX=Config.Bind("Pose.Hand","X",0f,"Equipped model offset X (metres).");
			HandY=Config.Bind("Pose.Hand","Y",0f,"Equipped model offset Y (metres).");
			HandZ=Config.Bind("Pose.Hand","Z",0f,"Equipped model offset Z (metres).");
			HandRX=Config.Bind("Pose.Hand","Pitch",0f,"Equipped model rotation X (degrees).");
			HandRY=Config.Bind("Pose.Hand","Yaw",-90f,"Equipped model rotation Y (degrees).");
			HandRZ=Config.Bind("Pose.Hand","Roll",0f,"Equipped model rotation Z (degrees).");
			HandScale=Config.Bind("Pose.Hand","Scale",0.78f,"Equipped model size multiplier.");
			FloorX=Config.Bind("Pose.Floor","X",0f,"Floor model offset X (metres).");
			FloorY=Config.Bind("Pose.Floor","Y",0f,"Additional height above the detected floor (metres).");
			FloorZ=Config.Bind("Pose.Floor","Z",0f,"Floor model offset Z (metres).");
			FloorRX=Config.Bind("Pose.Floor","Pitch",0f,"Floor model rotation X (degrees).");
			FloorRY=Config.Bind("Pose.Floor","Yaw",0f,"Floor model rotation Y (degrees).");
			FloorRZ=Config.Bind("Pose.Floor","Roll",-90f,"Floor model rotation Z (degrees), default belly-down attempt.");
			FloorScale=Config.Bind("Pose.Floor","Scale",1f,"Floor model size multiplier.");
			ActiveX=Config.Bind("Pose.Active","X",0f,"Visual offset X when singing/hopping on floor.");
			ActiveY=Config.Bind("Pose.Active","Y",0f,"Visual offset height when singing/hopping.");
			ActiveZ=Config.Bind("Pose.Active","Z",0f,"Visual offset Z when singing/hopping.");
			ActiveRX=Config.Bind("Pose.Active","Pitch",0f,"Singing visual pitch.");
			ActiveRY=Config.Bind("Pose.Active","Yaw",0f,"Singing visual yaw.");
			ActiveRZ=Config.Bind("Pose.Active","Roll",0f,"Singing visual roll.");
			ActiveScale=Config.Bind("Pose.Active","Scale",1f,"Singing visual size.");
			FlightX=Config.Bind("Pose.Flight","X",0f,"Visual offset X while thrown.");
			FlightY=Config.Bind("Pose.Flight","Y",0f,"Visual offset Y while thrown.");
			FlightZ=Config.Bind("Pose.Flight","Z",0f,"Visual offset Z while thrown.");
			FlightRX=Config.Bind("Pose.Flight","Pitch",0f,"Throwing visual pitch.");
			FlightRY=Config.Bind("Pose.Flight","Yaw",0f,"Throwing visual yaw.");
			FlightRZ=Config.Bind("Pose.Flight","Roll",-90f,"Throwing visual roll.");
			FlightScale=Config.Bind("Pose.Flight","Scale",1f,"Throwing visual size.");
			// The song and effects come from the Assets subfolder, but icon.png is read from the
			// plugin's own folder.
			assetsDirectory=Path.Combine(Path.GetDirectoryName(Info.Location),"Assets");
			// The mesh, material and icon share one try, so an exception in an early load leaves
			// the later fields null. RegisterItem then refuses to run if the mesh or material is
			// missing.
			try
			{
				DogMesh=RuntimeAssets.LoadMesh(Path.Combine(assetsDirectory,"dogmesh.bin"));
				DogMaterial=RuntimeAssets.LoadMaterial(Path.Combine(assetsDirectory,"material.png"));
				DogIcon=RuntimeAssets.LoadSprite(Path.Combine(Path.GetDirectoryName(Info.Location),"icon.png"));
				Logger.LogInfo("[DOG ASSET] Mesh vertices="+DogMesh.vertexCount+" material="+(DogMaterial.shader?.name));
			}
			catch(Exception e){Logger.LogError("[DOG ASSET] "+e);}
			// The song loads in its own try so a bad WAV only leaves DogSong null and does not
			// block registration.
			try
			{
				DogSong=RuntimeAssets.LoadPcmWav(Path.Combine(assetsDirectory,"Dogsong.wav"));
				Logger.LogInfo("[DOG AUDIO] PCM WAV READY clip="+DogSong.length.ToString("F2")+"s samples="+DogSong.samples+" channels="+DogSong.channels);
			}
			catch(Exception e){Logger.LogError("[DOG AUDIO] WAV load failed: "+e);}
			// If Pickup.wav throws, Drop.wav is never attempted and both effects stay null.
			try
			{PickupSfx=RuntimeAssets.LoadPcmWav(Path.Combine(assetsDirectory,"Pickup.wav"));DropSfx=RuntimeAssets.LoadPcmWav(Path.Combine(assetsDirectory,"Drop.wav"));Logger.LogInfo("[DOG SFX] Pickup.wav and Drop.wav ready");}
			catch(Exception e){Logger.LogError("[DOG SFX] Effects failed to load: "+e);}
			harmony=new Harmony("gj.items.v052");
			// A patch failure is logged and startup continues, so the item can still be
			// registered. Only this folder's patch classes: the assembly holds the other plugins' too.
			try{foreach(Type t in AccessTools.GetTypesFromAssembly(typeof(GJDogDollPlugin).Assembly))if(t.Namespace==typeof(GJDogDollPlugin).Namespace)harmony.CreateClassProcessor(t).Patch();}
			catch(Exception e){Logger.LogError("[ELNEVEX ITEMS] Harmony patch failed; continuing shop registration: "+e);}
			// Must run after the asset loads because it checks DogMesh and DogMaterial. The other
			// systems initialize afterwards, whether or not registration succeeded.
			RegisterItem();
			WoodPlankSystem.Initialize(this);
			GJCardboard.Initialize(this);
			GJItemsLocalization.Initialize(Config,Logger);
			Logger.LogInfo("[ELNEVEX ITEMS] Velnovan item family loaded: Poppy, Cardboard, Wooden Plank, and Box Cat.");
			Logger.LogInfo("[DOG POSES] Use BepInEx\\config "+PluginInfo.PLUGIN_GUID+".cfg");
		}

		void RegisterItem()
		{
			if(registered)return;
			try
			{
				// Throwing here lands in the catch below, which logs the error and leaves
				// registered false.
				if(DogMesh==null||DogMaterial==null)throw new InvalidOperationException("Missing model or material; refusing to register invisible item.");
				Item item=ScriptableObject.CreateInstance<Item>();
				item.name="GJ_DogDoll_ItemData";
				item.itemName="Poppy";
				item.creditsWorth=Price.Value;
				item.isScrap=false;
				item.weight=1.05f;
				item.requiresBattery=true;
				// Uses the capacity after the one-time multiply, never below 10 seconds.
				item.batteryUsage=Mathf.Max(10f,ChargeSeconds.Value);
				item.twoHanded=false;
				if(DogIcon!=null)item.itemIcon=DogIcon;
				// Fields that may not exist on Item are set through SetOptional, which skips
				// missing or mistyped ones.
				SetOptional(item,"toolTips",new string[]{"LMB : Throw","R : Music ON / OFF"});
				SetOptional(item,"canBeGrabbedBeforeGameStart",true);
				SetOptional(item,"positionOffset",new Vector3(0.02f,0.1f,0.25f));
				SetOptional(item,"rotationOffset",Vector3.zero);
				SetOptional(item,"restingRotation",Vector3.zero);
				SetOptional(item,"verticalOffset",0f);
				SetOptional(item,"spawnPositionTypes",new List<ItemGroup> { });
				// The DontDestroyWithOwner flag is set by reflection so the item is not despawned
				// when its owner disconnects. It is set only where the field exists on the
				// NetworkObject type.
				GameObject prefab=NetworkPrefabs.CreateNetworkPrefab("GJ_DogDoll_Independent_Prefab_v030");
				if(prefab!=null&&prefab.GetComponent<NetworkObject>()!=null)
				{
					FieldInfo ownerField=AccessTools.Field(prefab.GetComponent<NetworkObject>().GetType(),"DontDestroyWithOwner");
					if(ownerField!=null)ownerField.SetValue(prefab.GetComponent<NetworkObject>(),true);
					else Logger.LogWarning("[DOG NETWORK] DontDestroyWithOwner unavailable in this Netcode version.");
				}
				prefab.name="GJ_DogDoll_Independent_Prefab_v030";
				// NameToLayer returns -1 for an unknown layer, and the prefab then keeps its
				// default layer.
				int propsLayer=LayerMask.NameToLayer("Props");
				if(propsLayer>=0)prefab.layer=propsLayer;
				// Assigning an undefined tag throws in Unity, so that case is caught and only
				// logged.
				try{prefab.tag="PhysicsProp";}
				catch(Exception){Logger.LogWarning("[DOG PREFAB] PhysicsProp tag unavailable.");}
				// The mesh and the looping music live on a child object, so the child's transform
				// is kept apart from the root's collider and rigidbody.
				GameObject visual=new GameObject("DogVisual");
				visual.transform.SetParent(prefab.transform,false);
				visual.layer=prefab.layer;visual.transform.localPosition=Vector3.zero;
				visual.AddComponent<MeshFilter>().sharedMesh=DogMesh;
				MeshRenderer renderer=visual.AddComponent<MeshRenderer>();
				renderer.sharedMaterial=DogMaterial;
				BoxCollider box=prefab.AddComponent<BoxCollider>();
				// With center y 0.20 and height 0.42, the box spans from -0.01 to 0.41 m above the
				// root.
				box.center=new Vector3(0,0.20f,0);box.size=new Vector3(0.43f,0.42f,0.36f);
				Rigidbody body=prefab.AddComponent<Rigidbody>();
				// Kinematic and without gravity, so the physics engine does not move the body on
				// its own. The frozen X/Z rotation would allow only yaw if it ever became
				// non-kinematic.
				body.mass=1f;body.interpolation=RigidbodyInterpolation.None;body.isKinematic=true;body.useGravity=false;
				body.collisionDetectionMode=CollisionDetectionMode.ContinuousDynamic;
				body.constraints=RigidbodyConstraints.FreezeRotationX|RigidbodyConstraints.FreezeRotationZ;
				// Sound travels from the actual item, loops separately, and keeps a smaller center to prevent ear blasts.
				AudioSource pickupAudio=prefab.AddComponent<AudioSource>();
				// The pickup/drop source is fully 3D, with linear falloff from 1.5 m to silence at
				// 25 m and no Doppler pitch shift.
				pickupAudio.playOnAwake=false;
				pickupAudio.spatialBlend=1f;pickupAudio.rolloffMode=AudioRolloffMode.Linear;
				pickupAudio.minDistance=1.5f;pickupAudio.maxDistance=25f;pickupAudio.dopplerLevel=0f;
				AudioSource music=visual.AddComponent<AudioSource>();
				music.playOnAwake=false;music.loop=true;music.spatialBlend=1f;music.spread=0f;
				// Volume is scaled to 90% and clamped, so the default 0.75 plays at 0.675, and a
				// configured 1.2 gives 1.08, which clamps to 1.
				music.dopplerLevel=0f;music.minDistance=2.5f;music.maxDistance=40f;music.rolloffMode=AudioRolloffMode.Linear;music.volume=Mathf.Clamp01(Volume.Value*0.9f);
				PhysicsProp prop=prefab.AddComponent<PhysicsProp>();
				prop.itemProperties=item;prop.grabbable=true;prop.grabbableToEnemies=true;prop.isInFactory=false;
				// The item starts with a full, non-empty battery (charge 1).
				prop.insertedBattery=new Battery(false,1f);
				SetOptional(prop,"mainObjectRenderer",renderer);
				item.spawnPrefab=prefab;
				// The controller is added after the PhysicsProp and the spawnPrefab link are set
				// up.
				prefab.AddComponent<DogDollController>();
				DogItem=item;
				LethalLib.Modules.Items.RegisterShopItem(item,Price.Value);
				// Set last, so an exception at any earlier step leaves the item unregistered.
				registered=true;
				Logger.LogInfo("[DOG PREFAB] Created NEW PhysicsProp prefab, mesh="+DogMesh.vertexCount+", collider="+box.size+", network="+(prefab.GetComponent<NetworkObject>()!=null));
				Logger.LogInfo("[DOG STORE] Poppy registered for "+Price.Value+" credits. Use POPPY (one word); price fixed at 30 credits.");
			}
			catch(Exception e){Logger.LogError("[DOG REGISTER FAILED] "+e);}
		}
		// Optional fields differ between Lethal Company ItemProperties versions.
		// Setting only those present prevents a version mismatch from
		// aborting the whole store registration.
		static void SetOptional(object obj,string fieldName,object value)
		{
			// Reflection and assignment errors are only logged through Instance's logger and never
			// propagate to the caller.
			try
			{
				FieldInfo f=AccessTools.Field(obj.GetType(),fieldName);
				// A null value or a type that does not fit is skipped silently. For example, a
				// Vector3 goes into a Vector3 field, but a bool offered to a float field is
				// ignored.
				if(f!=null&&value!=null&&f.FieldType.IsAssignableFrom(value.GetType()))f.SetValue(obj,value);
			}
			catch(Exception e){Instance?.DogLogger.LogWarning("Optional field "+fieldName+": "+e.Message);}
		}

		// Camera-follow offset must be calculated after LethalLib/default camera LateUpdate;
		// Update is too early and causes downward render lag/jitter.
		protected void LateUpdateItems()
		{
			GJItemsTerminalPresentation.LateTick();
			GJCardboard.LateTick();
			GJCardboardThirdPerson.Tick();
		}

		protected void UpdateItems()
		{
			// The other systems tick before the network check, so they keep running when no
			// session is active.
			GJVanillaShipVisibility44.Tick();
			WoodPlankSystem.Tick();
			GJCardboard.Tick();
			GJCardboardNativeArms.EditorTick();
			GJItemsLocalization.Tick();
			NetworkManager nm=NetworkManager.Singleton;
			// Clearing both fields when networking stops makes the next session's NetworkManager
			// get fresh handler registrations.
			if(nm==null||!nm.IsListening||nm.CustomMessagingManager==null){handlersReady=false;boundManager=null;return;}
			// Register when already connected and also when rejoining/reconnecting.
			// This lets a late-loaded mod instance work when entering an existing game.
			if(handlersReady&&boundManager==nm)return;
			// If any registration throws, handlersReady stays false and the whole set is tried
			// again on the next Update.
			try
			{
				nm.CustomMessagingManager.RegisterNamedMessageHandler(ToggleMessage,OnToggleMessage);
				nm.CustomMessagingManager.RegisterNamedMessageHandler(RechargeMessage,OnRechargeMessage);
				nm.CustomMessagingManager.RegisterNamedMessageHandler(StateMessage,OnStateMessage);
				nm.CustomMessagingManager.RegisterNamedMessageHandler(ThrowMessage,OnThrowMessage);
				nm.CustomMessagingManager.RegisterNamedMessageHandler(FlightStartMessage,OnFlightStartMessage);
				nm.CustomMessagingManager.RegisterNamedMessageHandler(FlightEndMessage,OnFlightEndMessage);
				boundManager=nm;
				handlersReady=true;
				Logger.LogInfo("[DOG NET] Named handlers ready. Host="+nm.IsHost+" clientId="+nm.LocalClientId);
			}
			catch(Exception e){Logger.LogError("[DOG NET] Could not register handlers: "+e.Message);}
		}
		/// <summary>
		/// Does nothing until handlers are bound and the object is spawned. The host validates with
		/// its own client id, while a client sends the 8-byte object id to the server (id 0)
		/// reliably and in order.
		/// </summary>
		public void RequestToggle(DogDollController controller)
		{
			NetworkManager nm=NetworkManager.Singleton;NetworkObject n=controller.GetComponent<NetworkObject>();
			if(!handlersReady||nm==null||n==null||!n.IsSpawned)return;
			if(nm.IsServer){AuthoritativeToggle(controller,nm.LocalClientId);return;}
			using(FastBufferWriter w=new FastBufferWriter(sizeof(ulong),Unity.Collections.Allocator.Temp)){ulong id=n.NetworkObjectId;w.WriteValueSafe(ref id);nm.CustomMessagingManager.SendNamedMessage(ToggleMessage,0uL,w,NetworkDelivery.ReliableSequenced);}
		}
		/// <summary>
		/// Same shape as RequestToggle, but it also tolerates a null controller.
		/// </summary>
		public void RequestRecharge(DogDollController dog)
		{
			NetworkManager nm=NetworkManager.Singleton;NetworkObject n=dog!=null?dog.GetComponent<NetworkObject>():null;
			if(nm==null||!handlersReady||n==null||!n.IsSpawned)return;
			if(nm.IsServer){AuthoritativeRecharge(dog,nm.LocalClientId);return;}
			using(FastBufferWriter w=new FastBufferWriter(sizeof(ulong),Unity.Collections.Allocator.Temp)){ulong id=n.NetworkObjectId;w.WriteValueSafe(ref id);nm.CustomMessagingManager.SendNamedMessage(RechargeMessage,0uL,w,NetworkDelivery.ReliableSequenced);}
		}
		void OnRechargeMessage(ulong sender,FastBufferReader reader)
		{
			// Only the server acts. An id that is not in SpawnedObjects is ignored.
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||!nm.IsServer)return;
			reader.ReadValueSafe(out ulong id);
			if(!nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject n)||n==null)return;
			// The controller may be null here, and AuthoritativeRecharge rejects that case.
			AuthoritativeRecharge(n.GetComponent<DogDollController>(),sender);
		}
		void AuthoritativeRecharge(DogDollController dog,ulong sender)
		{
			// Only the client currently holding the item may recharge it.
			if(dog==null||dog.Item==null||dog.Item.playerHeldBy==null||dog.Item.playerHeldBy.actualClientId!=sender)return;
			bool nearCharger=false;
			// Scans every ItemCharger in the scene on each request and measures the 3.5 m range
			// from the holder's position, not the item's.
			foreach(ItemCharger charger in FindObjectsOfType<ItemCharger>())if(charger!=null&&Vector3.Distance(charger.transform.position,dog.Item.playerHeldBy.transform.position)<3.5f){nearCharger=true;break;}
			if(!nearCharger)return;
			// After recharging, clients other than the host receive the new playing flag and
			// seconds left.
			dog.Recharge();Broadcast(dog);
			Logger.LogInfo("[DOG CHARGE] Full "+ChargeSeconds.Value+"-second recharge at vanilla charger by "+sender);
		}
		void OnToggleMessage(ulong senderClientId,FastBufferReader reader)
		{
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||!nm.IsServer)return;
			reader.ReadValueSafe(out ulong id);
			if(!nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject n)||n==null)return;
			DogDollController dog=n.GetComponent<DogDollController>();
			if(dog!=null)AuthoritativeToggle(dog,senderClientId);
		}
		void AuthoritativeToggle(DogDollController dog,ulong senderId)
		{
			// The toggle is ignored unless the requesting client is the current holder.
			if(dog.Item==null||dog.Item.playerHeldBy==null||dog.Item.playerHeldBy.actualClientId!=senderId)return;
			dog.ServerToggle();Broadcast(dog);
		}
		public void Broadcast(DogDollController dog)
		{
			// Server only. Clients receive state through OnStateMessage and never send it.
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||!nm.IsServer||!nm.IsListening)return;
			NetworkObject n=dog.GetComponent<NetworkObject>();if(n==null||!n.IsSpawned)return;
			// Packs 13 bytes (8-byte id, 1-byte bool, 4-byte float) in the order OnStateMessage
			// reads them. The host is skipped because it already holds this state.
			ulong id=n.NetworkObjectId;bool p=dog.Playing;float t=dog.SecondsLeft;
			foreach(ulong client in nm.ConnectedClientsIds)
			{
				if(client==nm.LocalClientId)continue;
				using(FastBufferWriter w=new FastBufferWriter(sizeof(ulong)+sizeof(bool)+sizeof(float),Unity.Collections.Allocator.Temp)){w.WriteValueSafe(ref id);w.WriteValueSafe(ref p);w.WriteValueSafe(ref t);nm.CustomMessagingManager.SendNamedMessage(StateMessage,client,w,NetworkDelivery.ReliableSequenced);}
			}
		}
		// Holding LMB only starts aiming. The real throw is sent when LMB is released.
		public void RequestThrow(DogDollController controller,Vector3 direction,Vector3 origin)
		{
			NetworkManager nm=NetworkManager.Singleton;NetworkObject n=controller.GetComponent<NetworkObject>();
			if(!handlersReady||nm==null||n==null||!n.IsSpawned)return;
			// Normalized before sending, and the server still checks the length again.
			direction=direction.normalized;
			if(nm.IsServer){QueueAuthorizedThrow(controller,nm.LocalClientId,direction,origin);return;}
			// The buffer is 8 bytes of id plus two Vector3s of 12 bytes each, 32 bytes in total.
			using(FastBufferWriter w=new FastBufferWriter(sizeof(ulong)+2*3*sizeof(float),Unity.Collections.Allocator.Temp))
			{ulong id=n.NetworkObjectId;w.WriteValueSafe(ref id);w.WriteValueSafe(ref direction);w.WriteValueSafe(ref origin);nm.CustomMessagingManager.SendNamedMessage(ThrowMessage,0uL,w,NetworkDelivery.ReliableSequenced);}
		}
		void OnThrowMessage(ulong senderClientId,FastBufferReader reader)
		{
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||!nm.IsServer)return;
			reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out Vector3 direction);reader.ReadValueSafe(out Vector3 origin);
			// Rejects directions whose length is below 0.1 or above about 1.118, so zero-length or
			// inflated vectors never reach the throw.
			if(direction.sqrMagnitude<0.01f||direction.sqrMagnitude>1.25f)return;
			if(!nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject n)||n==null)return;
			DogDollController dog=n.GetComponent<DogDollController>();
			if(dog!=null)QueueAuthorizedThrow(dog,senderClientId,direction.normalized,origin);
		}
		void QueueAuthorizedThrow(DogDollController dog,ulong senderClientId,Vector3 direction,Vector3 origin)
		{
			// Fast third-person release can update the actual holder a moment after our local
			// known-good grabber. Accept the finisher as the planner while it still controls the
			// object. Do not independently require playerHeldBy on the host: it can already be back to
			// null while the client-authored networked transform is still attached to the hand,
			// producing a visible hold followed by a silent return under open third-person camera.
			if(dog.Item==null||!dog.WasRecentlyHeldBy(senderClientId))return;
			// 12.25 is 3.5 squared. An origin 5 m from the item (25 > 12.25) is replaced with the
			// item's position plus 0.35 m up.
			if((origin-dog.transform.position).sqrMagnitude>12.25f)origin=dog.transform.position+Vector3.up*.35f;
			dog.QueueThrow(direction,origin);
			Logger.LogInfo("[DOG THROW] Queued server throw from client="+senderClientId+" direction="+direction);
		}

		// Authoritative position endpoints. Clients arrive at the exact host landing.
		public void BroadcastFlightStart(DogDollController dog,Vector3 origin,Vector3 velocity)
		{
			// Sends the start point and initial velocity (8 + 24 bytes) to each client except the
			// host, in order, with fragmentation allowed.
			NetworkManager nm=NetworkManager.Singleton;NetworkObject n=dog.GetComponent<NetworkObject>();
			if(nm==null||!nm.IsServer||n==null||!n.IsSpawned)return;
			foreach(ulong client in nm.ConnectedClientsIds)
			{
				if(client==nm.LocalClientId)continue;
				using(FastBufferWriter w=new FastBufferWriter(sizeof(ulong)+6*sizeof(float),Unity.Collections.Allocator.Temp))
				{ulong id=n.NetworkObjectId;w.WriteValueSafe(ref id);w.WriteValueSafe(ref origin);w.WriteValueSafe(ref velocity);nm.CustomMessagingManager.SendNamedMessage(FlightStartMessage,client,w,NetworkDelivery.ReliableFragmentedSequenced);}
			}
		}
		/// <summary>
		/// Sends the server's landing point (8 + 12 bytes) so every client ends the flight at the
		/// same position.
		/// </summary>
		public void BroadcastFlightEnd(DogDollController dog,Vector3 landed)
		{
			NetworkManager nm=NetworkManager.Singleton;NetworkObject n=dog.GetComponent<NetworkObject>();
			if(nm==null||!nm.IsServer||n==null||!n.IsSpawned)return;
			foreach(ulong client in nm.ConnectedClientsIds)
			{
				if(client==nm.LocalClientId)continue;
				using(FastBufferWriter w=new FastBufferWriter(sizeof(ulong)+3*sizeof(float),Unity.Collections.Allocator.Temp))
				{ulong id=n.NetworkObjectId;w.WriteValueSafe(ref id);w.WriteValueSafe(ref landed);nm.CustomMessagingManager.SendNamedMessage(FlightEndMessage,client,w,NetworkDelivery.ReliableFragmentedSequenced);}
			}
		}
		void OnFlightStartMessage(ulong from,FastBufferReader reader)
		{
			// Clients only, and only messages from the server are accepted, so one client cannot
			// start a flight on another.
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||nm.IsServer||from!=NetworkManager.ServerClientId)return;
			reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out Vector3 origin);reader.ReadValueSafe(out Vector3 velocity);
			if(nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject n)&&n!=null)
			{DogDollController dog=n.GetComponent<DogDollController>();if(dog!=null)dog.BeginRemoteFlight(origin,velocity);}
		}
		void OnFlightEndMessage(ulong from,FastBufferReader reader)
		{
			// Same sender check as the flight start. Ids that are not spawned are dropped after
			// reading.
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||nm.IsServer||from!=NetworkManager.ServerClientId)return;
			reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out Vector3 landed);
			if(nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject n)&&n!=null)
			{DogDollController dog=n.GetComponent<DogDollController>();if(dog!=null)dog.EndRemoteFlight(landed);}
		}

		void OnStateMessage(ulong senderClientId,FastBufferReader reader)
		{
			// Reads id, playing and seconds left in the exact order Broadcast writes them, and
			// only from the server.
			NetworkManager nm=NetworkManager.Singleton;if(nm==null||nm.IsServer||senderClientId!=NetworkManager.ServerClientId)return;
			reader.ReadValueSafe(out ulong id);reader.ReadValueSafe(out bool playing);reader.ReadValueSafe(out float left);
			if(nm.SpawnManager.SpawnedObjects.TryGetValue(id,out NetworkObject n)&&n!=null)
			{DogDollController dog=n.GetComponent<DogDollController>();if(dog!=null)dog.ApplyRemoteState(playing,left);}
		}
	}
}
