/*
 * Builds a shop room inside the company building's container at run time, and runs it from a
 * Harmony postfix on StartOfRound.LateUpdate rather than from Unity's own Update calls. Awake
 * installs the hook once. On every game frame the postfix calls TickFromStartOfRound, or only
 * TickDetachedItems if the plugin component has been destroyed. That tick builds the room on
 * arrival: the opened wall, door, desk, merchant, shelves filled by SolteDorAlchemyLibrary18 and
 * the entrance mat from SolteDorDecor. It tears the room down on leaving and answers E presses.
 * The helper classes cache their materials in static fields, so these are created once and reused
 * by every later build. _heldLastTick is written at the very end of each tick, so every E check in
 * a frame compares against the item held on the previous frame.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using LethalLib.Modules;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CyviVik
{
    /// <summary>
    /// Builds one shared oak-plank material, whose texture is generated pixel by pixel, and lays it
    /// on flat quads.
    /// </summary>
    internal static class GJOakFloor
    {
        /// <summary>
        /// Cached on the first Material() call and returned from then on; _grain is the texture it
        /// uses.
        /// </summary>
        private static Material _oak;
        private static Texture2D _grain;
        /// <summary>
        /// Returns a pseudo-random value in [0,1). Mathf.Repeat wraps the large sine product back
        /// into that range, and the same input always gives the same output, so each board keeps a
        /// stable tone.
        /// </summary>
        private static float Hash(float value)
        {
            return Mathf.Repeat(Mathf.Sin(value * 12.9898f + 78.233f) * 43758.5453f, 1f);
        }
        /// <summary>
        /// Returns the cached material if there is one; otherwise it creates it and generates the
        /// texture, and throws if no usable shader exists.
        /// </summary>
        private static Material Material()
        {
            if (_oak != null) return _oak;
            // Takes the first shader found in this order, so the property names set below depend
            // on which one was found.
            Shader s = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard") ?? Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Texture");
            if (s == null) throw new InvalidOperationException("ELNEVEX oak floor shader missing");
            // A render queue of 2000 is Unity's opaque Geometry queue.
            _oak = new Material(s){name="GJ_055_Natural_HoneyOak_WoodFloor",renderQueue=2000};
            // Each property is set only if the chosen shader has it, because HDRP and built-in
            // shaders use different names.
            if(_oak.HasProperty("_BaseColor")) _oak.SetColor("_BaseColor",Color.white);
            if(_oak.HasProperty("_Color")) _oak.SetColor("_Color",Color.white);
            // These lines, together with the tag and keyword below, force an opaque, depth-writing
            // surface whichever shader was picked.
            if(_oak.HasProperty("_SurfaceType")) _oak.SetFloat("_SurfaceType",0f);
            if(_oak.HasProperty("_Surface")) _oak.SetFloat("_Surface",0f);
            if(_oak.HasProperty("_ZWrite")) _oak.SetFloat("_ZWrite",1f);
            if(_oak.HasProperty("_Metallic")) _oak.SetFloat("_Metallic",0f);
            if(_oak.HasProperty("_Smoothness")) _oak.SetFloat("_Smoothness",0.25f);
            _oak.SetOverrideTag("RenderType","Opaque");
            _oak.DisableKeyword("_SURFACE_TYPE_TRANSPARENT");
            // Mipmaps are enabled and wrapping is set to repeat, so floor UVs above 1 tile the
            // texture.
            _grain = new Texture2D(512,512,TextureFormat.RGBA32,true){name="GJ_055_Oak_Staggered_Boards",wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Bilinear,anisoLevel=4};
            Color32[] pixels=new Color32[512*512];
            // The texture width is split into 8 planks, each 64 pixels wide.
            const int plankCount=8;
            for(int y=0;y<512;y++)
            {
                float ry=(y+.5f)/512f;
                for(int x=0;x<512;x++)
                {
                    float rx=(x+.5f)/512f;
                    // Example: x=100 gives rx≈0.196 and rx*8≈1.57, so plank=1 and px≈0.57 across
                    // that plank.
                    int plank=Mathf.FloorToInt(rx*plankCount);
                    float px=Mathf.Repeat(rx*plankCount,1f);
                    // Each plank is cut into 4 board lengths along y. Odd planks are shifted half
                    // a length so their end joints are staggered. Example: y=0 on plank 1 gives
                    // u≈0.504.
                    float u=Mathf.Repeat(ry*4f+((plank&1)==0?0f:.5f),1f);
                    // Board index along the plank; the half-length shift means odd planks can
                    // reach 4.
                    int seg=Mathf.FloorToInt(ry*4f+((plank&1)==0?0f:.5f));
                    // One random tone per board piece, used for every pixel of that piece.
                    float pl=Hash(plank*37f+seg*17f);
                    const float fiberCycles=49f;
                    // Two sine stripes across the plank width, the second finer, both bent by y,
                    // form the grain. Together they add at most ±0.093 to the tone.
                    float featherA=Mathf.Sin((px*fiberCycles+Mathf.Sin(ry*23f+pl*6f)*.47f)*3.1f);
                    float featherB=Mathf.Sin(px*237f+Mathf.Sin(ry*44f)*.68f);
                    float wood=featherA*.065f+featherB*.028f;
                    // The per-board offset lies in ±0.095 and is added to the grain.
                    float plankTone=(pl-.5f)*.19f+wood;
                    float edge=Mathf.Min(px,1f-px),end=Mathf.Min(u,1f-u);
                    // joint is 0 on a seam and reaches 1 once a pixel is .022/8 of a plank's width
                    // from a side or .018/4 of a board length from an end, so only pixels right at
                    // a seam are darkened.
                    float joint=Mathf.Clamp01(Mathf.Min(edge*plankCount/.022f,end*4f/.018f));
                    float tone=.96f+plankTone;
                    // Seam pixels drop to 30% brightness; inner pixels stay unchanged.
                    tone*=Mathf.Lerp(.3f,1f,joint);
                    // A soft dark spot centred at px .47, u .54 on each board. At its centre
                    // patch=1, so the tone falls by 9% to 21% depending on pl.
                    float bu=(px-.47f)/.17f,bv=(u-.54f)/.11f;float patch=Mathf.Exp(-(bu*bu+bv*bv)*1.5f);
                    tone*=1f-patch*(.09f+.12f*pl);
                    // Base colour (170,119,73) times tone, clamped to a byte; a tone of 1 gives
                    // exactly that colour, fully opaque.
                    pixels[y*512+x]=new Color32((byte)Mathf.Clamp(170f*tone,0,255),(byte)Mathf.Clamp(119f*tone,0,255),(byte)Mathf.Clamp(73f*tone,0,255),255);
                }
            }
            // Apply(true,false) rebuilds the mipmaps from the new pixels and keeps the texture
            // readable.
            _grain.SetPixels32(pixels);_grain.Apply(true,false);
            if(_oak.HasProperty("_BaseColorMap")) _oak.SetTexture("_BaseColorMap",_grain);
            if(_oak.HasProperty("_MainTex")) _oak.SetTexture("_MainTex",_grain);
            if(_oak.HasProperty("_UnlitColorMap")) _oak.SetTexture("_UnlitColorMap",_grain);
            return _oak;
        }
        /// <summary>
        /// Adds one upward-facing quad, width by depth, centred on parent's origin at height y,
        /// using the shared oak material.
        /// </summary>
        internal static void Create(Transform parent,float width,float depth,float y)
        {
            GameObject go=new GameObject("GJ_055_Wood_Plank_Floor_SingleMesh");go.transform.SetParent(parent,false);
            var verts=new[]{new Vector3(-width*.5f,y,-depth*.5f),new Vector3(width*.5f,y,-depth*.5f),new Vector3(-width*.5f,y,depth*.5f),new Vector3(width*.5f,y,depth*.5f)};
            // The texture repeats every 3.52 m across and 5.5 m in depth; a 10.6 m width gives
            // about 3.01 repeats.
            float uTiles=width/3.52f,vTiles=depth/5.5f;
            var mesh=new Mesh{name="GJ_055_OakPlanks_Quad",vertices=verts,normals=new[]{Vector3.up,Vector3.up,Vector3.up,Vector3.up},
                uv=new[]{new Vector2(0f,0f),new Vector2(uTiles,0f),new Vector2(0f,vTiles),new Vector2(uTiles,vTiles)},triangles=new[]{0,2,1,2,3,1}};
            mesh.RecalculateBounds();go.AddComponent<MeshFilter>().sharedMesh=mesh;var r=go.AddComponent<MeshRenderer>();r.sharedMaterial=Material();r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
        }
    }

    /// <summary>
    /// Places two shelf units against the room's back wall, fills them with props, and adds a sign
    /// and an optional warm light. It counts how many props loaded and how many were skipped.
    /// </summary>
    internal static class SolteDorAlchemyLibrary18
    {
        /// <summary>
        /// Reset at the start of each Create and reported in its final log line.
        /// </summary>
        private static int _placed,_failed;
        /// <summary>
        /// An empty child holding only a local position and a yaw, so props placed under it inherit
        /// its transform.
        /// </summary>
        private static Transform Group(Transform parent,string n,Vector3 pos,float yaw=0f)
        {GameObject go=new GameObject(n);go.transform.SetParent(parent,false);go.transform.localPosition=pos;go.transform.localRotation=Quaternion.Euler(0f,yaw,0f);return go.transform;} 
        /// <summary>
        /// Loads a mesh by asset name and removes every collider on it, inactive children included,
        /// so props never block movement. Any exception is counted and logged and returns null, so
        /// the callers carry on.
        /// </summary>
        private static GameObject Place(Transform parent,string asset,Vector3 localPos,float scale=1f,float yaw=0f)
        {
            try{GameObject go=RuntimeMeshes.Create(asset,parent,localPos,Quaternion.Euler(0f,yaw,0f),scale);foreach(Collider c in go.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.Destroy(c);_placed++;return go;}
            catch(Exception e){_failed++;Debug.LogWarning("[ELNEVEX Store 18] Visual prop "+asset+" unavailable: "+e.Message);return null;}
        }
        /// <summary>
        /// A shadowless point light, parented so its position follows parent's transform.
        /// </summary>
        private static void Glow(Transform parent,string name,Vector3 point,Color color,float intensity,float range)
        {
            GameObject go=new GameObject("GJ18_Light_"+name);go.transform.SetParent(parent,false);go.transform.localPosition=point;var l=go.AddComponent<Light>();
            l.type=LightType.Point;l.color=color;l.intensity=intensity;l.range=range;l.shadows=LightShadows.None;
        }
        /// <summary>
        /// Scales the shelf group with ShelfScale(.8). The solid box collider is added only when
        /// the shelf mesh itself loaded; because it sits on the scaled group, its 3.6 × 3 × 0.51
        /// box scales with the shelf.
        /// </summary>
        private static Transform Shelf(Transform room,Vector3 pos,string name)
        {
            Transform shelf=Group(room,name,pos,0f);shelf.localScale=ShelfScale(.8f);
            if(Place(shelf,"GJ18_ArchiveShelf",Vector3.zero)==null) return shelf;
            BoxCollider b=shelf.gameObject.AddComponent<BoxCollider>();
            b.center=new Vector3(0f,1.50f,0f);b.size=new Vector3(3.60f,3.00f,.51f);b.isTrigger=false;
            return shelf;
        }
        /// <summary>
        /// Height factor makes the shelf 1.42 times the WallRack mesh's height, clamped to .7–1.45.
        /// The .1 floor stops a near-zero height from blowing up the division. Example: WallRack 2
        /// m and shelf 3 m give 2.84/3≈.947, so (.8,.947,.8) for footprint .8.
        /// </summary>
        internal static Vector3 ShelfScale(float footprint)
        {
            float targetHeight=RuntimeMeshes.GetLocalBounds("WallRack").size.y*1.42f;float meshHeight=Mathf.Max(.1f,RuntimeMeshes.GetLocalBounds("GJ18_ArchiveShelf").size.y);
            float h=Mathf.Clamp(targetHeight/meshHeight,.7f,1.45f);float fw=footprint>=.9f?1f:.8f;return new Vector3(fw,h,fw);
        }
        /// <summary>
        /// Props sit on five rows at local heights 2.69, 2.07, 1.45, .83 and .21, 0.62 apart. They
        /// are in the shelf's local space, so they scale with it. A missing asset leaves only a
        /// gap.
        /// </summary>
        private static void FillLeft(Transform shelf)
        {
            Place(shelf,"GJ18_Ivy",new Vector3(-1.34f,2.69f,.01f),.8f,0f);Place(shelf,"GJ18_ArchiveChests",new Vector3(-.32f,2.69f,.015f),.7f,0f);Place(shelf,"GJ18_Armillary",new Vector3(1.15f,2.69f,.005f),.84f,0f);
            Place(shelf,"GJ18_LeatherBooks",new Vector3(-.68f,2.07f,.04f),.73f,0f);Place(shelf,"GJ18_ArcanePotions",new Vector3(1.03f,2.07f,-.05f),.94f,0f);
            Place(shelf,"GJ18_LeatherBooks",new Vector3(-.65f,1.45f,.03f),.78f,0f);Place(shelf,"GJ18_Scrolls",new Vector3(.69f,1.45f,-.045f),.85f,0f);Place(shelf,"GJ18_HornSkull",new Vector3(1.38f,1.45f,.03f),.72f,0f);
            Place(shelf,"GJ18_ArchiveChests",new Vector3(-.87f,.83f,.03f),.72f,0f);Place(shelf,"GJ18_ShopLantern",new Vector3(.20f,.83f,-.08f),.8f,0f);Place(shelf,"GJ18_CrystalDome",new Vector3(1.25f,.83f,-.04f),.89f,0f);
            Place(shelf,"GJ18_Scrolls",new Vector3(-1.13f,.21f,.03f),.85f,0f);Place(shelf,"GJ18_LeatherBooks",new Vector3(.38f,.21f,.01f),.7f,0f);Place(shelf,"GJ18_SpecimenJar",new Vector3(1.48f,.21f,-.055f),.83f,0f);
        }
        /// <summary>
        /// Uses the same five row heights as FillLeft, with a different arrangement.
        /// </summary>
        private static void FillRight(Transform shelf)
        {
            Place(shelf,"GJ18_LeatherBooks",new Vector3(-.67f,2.69f,.02f),.86f,0f);Place(shelf,"GJ18_HornSkull",new Vector3(.55f,2.69f,.01f),.93f,0f);Place(shelf,"GJ18_Ivy",new Vector3(1.45f,2.69f,.035f),.6f,0f);
            Place(shelf,"GJ18_ArcanePotions",new Vector3(-.7f,2.07f,-.06f),1.02f,0f);Place(shelf,"GJ18_LeatherBooks",new Vector3(.77f,2.07f,.03f),.7f,0f);Place(shelf,"GJ18_CrystalDome",new Vector3(1.49f,2.07f,-.08f),.69f,0f);
            Place(shelf,"GJ18_Hourglass",new Vector3(-1.38f,1.45f,-.02f),.92f,0f);Place(shelf,"GJ18_LeatherBooks",new Vector3(-.22f,1.45f,.02f),.84f,0f);Place(shelf,"GJ18_SpecimenJar",new Vector3(1.33f,1.45f,-.055f),1.00f,0f);
            Place(shelf,"GJ18_LeatherBooks",new Vector3(-.8f,.83f,.03f),.73f,0f);Place(shelf,"GJ18_ArchiveChests",new Vector3(.75f,.83f,.005f),.88f,0f);Place(shelf,"GJ18_ShopLantern",new Vector3(1.47f,.83f,-.085f),.66f,0f);
            Place(shelf,"GJ18_ArchiveChests",new Vector3(-.65f,.21f,.015f),.87f,0f);Place(shelf,"GJ18_Scrolls",new Vector3(.58f,.21f,-.02f),1.00f,0f);Place(shelf,"GJ18_LeatherBooks",new Vector3(1.37f,.21f,.015f),.46f,0f);
        }

        /// <summary>
        /// Both out values stay null when room is null or too small, so callers must check them.
        /// </summary>
        internal static void Create(Transform room,float width,float depth,bool warmLights,out Transform left,out Transform right)
        {
            left=null;right=null;if(room==null)return;
            // Smaller rooms get no library at all; the logged reason is keeping the door
            // reachable.
            if(width<10.6f||depth<5.4f)
            {
                Debug.LogWarning("[ELNEVEX Store 19] Container smaller than 10.6x5.4m. Alchemy library omitted to preserve door access.");
                return;
            }
            // wallZ is the back wall at +depth/2. Both shelves stand .43 m in front of it, with
            // centres 2.88 m apart in x, and the sign hangs .25 m in front at 3.57 m up.
            _placed=0;_failed=0;float wallZ=depth*.5f;
            left=Shelf(room,new Vector3(1.66f,0f,wallZ-.43f),"GJ19_AlchemyShelf_Left_Editable");
            right=Shelf(room,new Vector3(4.54f,0f,wallZ-.43f),"GJ19_AlchemyShelf_Right_Editable");
            FillLeft(left);FillRight(right);
            Place(room,"GJ18_WoodSign",new Vector3(3.16f,3.57f,wallZ-.25f),1f,0f);
            if(warmLights)
            {
                // The light is a child of the scaled left shelf, so its offset is scaled along
                // with that shelf.
                Glow(left,"ShelfAmber",new Vector3(0,2.55f,-.65f),new Color(1f,.66f,.32f),65f,3.4f);
            }
            Debug.Log("[ELNEVEX Store 20] 3D ALCHEMY LIBRARY instantiated: "+_placed+" mesh assets (18 editable GLB kinds), "+_failed+" optional skips. B-editable S/L shelves with height matched to shovel rack; purple light removed; warm shelf light retained; sales desk empty; no item changes.");
        }
    }
    /// <summary>
    /// Creates the entrance mat: a textured quad just inside the door, using a material loaded from
    /// a PNG next to the mesh assets.
    /// </summary>
    internal static class SolteDorDecor
    {
        /// <summary>
        /// Cached together with _material after the first successful load.
        /// </summary>
        private static Texture2D _texture;
        private static Material _material;
        /// <summary>
        /// Any failure throws to the caller, and nothing is cached before the image decodes, so a
        /// later call tries the load again.
        /// </summary>
        private static Material WelcomeMatMaterial()
        {
            if(_material!=null)return _material;
            string path=Path.Combine(RuntimeMeshes.DirectoryPath,"GJ_Decor_Rug.png");
            if(!File.Exists(path))throw new FileNotFoundException("ELNEVEX Store mat missing",path);
            // The 2×2 size is replaced, because LoadImage resizes the texture to the image's
            // dimensions.
            var texture=new Texture2D(2,2,TextureFormat.RGBA32,false);
            if(!ImageConversion.LoadImage(texture,File.ReadAllBytes(path),false))throw new InvalidDataException("ELNEVEX Store entrance mat PNG cannot be decoded");
            texture.name="GJ_EntranceMat_Texture_10";texture.wrapMode=TextureWrapMode.Clamp;texture.filterMode=FilterMode.Bilinear;
            _texture=texture;
            // Unlit shaders are tried first, so the mat shows its image without scene lighting.
            Shader shader=Shader.Find("HDRP/Unlit")??Shader.Find("Unlit/Texture")??Shader.Find("Standard");if(shader==null)throw new InvalidOperationException("ELNEVEX Store welcome mat shader not found");
            _material=new Material(shader){name="GJ_EntranceMat_Material_10"};
            if(_material.HasProperty("_BaseColor"))_material.SetColor("_BaseColor",Color.white);
            if(_material.HasProperty("_UnlitColor"))_material.SetColor("_UnlitColor",Color.white);
            if(_material.HasProperty("_Color"))_material.SetColor("_Color",Color.white);
            if(_material.HasProperty("_BaseColorMap"))_material.SetTexture("_BaseColorMap",_texture);
            if(_material.HasProperty("_UnlitColorMap"))_material.SetTexture("_UnlitColorMap",_texture);
            if(_material.HasProperty("_MainTex"))_material.SetTexture("_MainTex",_texture);
            if(_material.HasProperty("_ZWrite"))_material.SetFloat("_ZWrite",1f);
            if(_material.HasProperty("_SurfaceType"))_material.SetFloat("_SurfaceType",0f);
            _material.SetOverrideTag("RenderType","Opaque");
            return _material;
        }

        /// <summary>
        /// The mat is placed .82 m inward from the door and clamped so its 1.6 × 1.12 m area, plus
        /// margins of .16 m and .13 m, stays inside the room.
        /// </summary>
        internal static GameObject CreateEntranceMat(Transform room,Vector3 doorLocal,float roomWidth,float roomDepth,float floorRise)
        {
            // A door at z≤0 gives inward=+1; otherwise the mat extends toward -z. Flipping the
            // tangent as well keeps the texture's v axis pointing into the room, so the image
            // reads the same way from either door side.
            float inward=doorLocal.z<=0?1f:-1f;
            Vector3 normal=Vector3.forward*inward,tangent=Vector3.right*inward;
            // Example: roomWidth 10.6 and door x 5 clamp to 5.3-.96=4.34.
            float safeX=Mathf.Clamp(doorLocal.x,-roomWidth*.5f+.8f+.16f,roomWidth*.5f-.8f-.16f);
            // Example: depth 5.4 and door z -2.7 give safeZ -1.88, inside the ±2.01 limit.
            float safeZ=doorLocal.z+inward*0.82f;float innerSafeZ=roomDepth*.5f-.56f-.13f;safeZ=Mathf.Clamp(safeZ,-innerSafeZ,innerSafeZ);
            // Raised .065 m above floorRise so the quad sits just above the floor surface.
            Vector3 position=new Vector3(safeX,floorRise+.065f,safeZ);
            Vector3 extentAcross=tangent*0.8f,extentPainted=normal*0.56f;
            Mesh mesh=new Mesh{name="GJ_EntranceMat_WideUprightUV_15"};
            mesh.vertices=new[]{-extentAcross-extentPainted,extentAcross-extentPainted,-extentAcross+extentPainted,extentAcross+extentPainted};
            mesh.uv=new[]{new Vector2(0f,0f),new Vector2(1f,0f),new Vector2(0f,1f),new Vector2(1f,1f)};
            mesh.normals=new[]{Vector3.up,Vector3.up,Vector3.up,Vector3.up};mesh.triangles=new[]{0,2,1,2,3,1};mesh.RecalculateBounds();
            GameObject mat=new GameObject("GJ_Entrance_WelcomeMat_ONLY_10");mat.transform.SetParent(room,false);mat.transform.localPosition=position;
            mat.AddComponent<MeshFilter>().sharedMesh=mesh;var r=mat.AddComponent<MeshRenderer>();r.sharedMaterial=WelcomeMatMaterial();r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;
            return mat;
        }
    }


    /// <summary>
    /// Keeps the hook and its owner in static fields, so per-frame ticks do not depend on the
    /// plugin component's own update calls.
    /// </summary>
    internal static class SolteDorItemsDriver
    {
        private static CompanyShowroomPlugin owner;
        private static ManualLogSource log;
        private static Harmony harmony;
        /// <summary>
        /// Earliest unscaled time at which another tick error may be logged.
        /// </summary>
        private static float nextErrorLog;
        private static bool firstTickLogged;
        private static bool ownerDestroyedLogged;

        /// <summary>
        /// owner and log are replaced on every call, but the patch is made only once. If the target
        /// lookup or the patch fails, harmony stays null, so a later Install call tries again.
        /// </summary>
        internal static void Install(CompanyShowroomPlugin plugin,ManualLogSource logger)
        {
            owner=plugin;log=logger;
            if(harmony!=null)return;
            try
            {
                MethodInfo original=AccessTools.Method(typeof(StartOfRound),"LateUpdate");
                MethodInfo postfix=AccessTools.Method(typeof(SolteDorItemsDriver),nameof(AfterRoundLateUpdate));
                if(original==null||postfix==null)
                {
                    logger.LogError("[ELNEVEX ITEMS NATIVE v31] Hook target missing: StartOfRound.LateUpdate; cannot guarantee item ticks.");
                    return;
                }
                Harmony h=new Harmony("gj.store.native_itemloop.v31");
                // The postfix runs after each StartOfRound.LateUpdate, so ticks happen only while
                // such an instance is updating.
                h.Patch(original,postfix:new HarmonyMethod(postfix));
                harmony=h;
            }
            catch(Exception e){logger.LogError("[ELNEVEX ITEMS NATIVE v31] Hook install failed: "+e);} 
        }

        /// <summary>
        /// ReferenceEquals is true only for a real null, after shutdown or before Install. p==null
        /// uses Unity's overloaded equality, which is also true for a destroyed component whose C#
        /// object still exists.
        /// </summary>
        private static void AfterRoundLateUpdate()
        {
            CompanyShowroomPlugin p=owner;
            if(ReferenceEquals(p,null))return;
            try
            {
                bool destroyed=p==null;
                if(!firstTickLogged){firstTickLogged=true;log?.LogInfo("[ELNEVEX ITEMS NATIVE v31] First postfixed game frame; ownerDestroyed="+destroyed);}
                // A destroyed owner only gets the desk-slot tick; its fields keep their last
                // values.
                if(destroyed)p.TickDetachedItems();
                else p.TickFromStartOfRound();
            }
            catch(Exception e)
            {
                // Errors are logged at most once per 5 s of unscaled time; the rest are dropped.
                if(Time.unscaledTime<nextErrorLog)return;
                nextErrorLog=Time.unscaledTime+5f;log?.LogError("[ELNEVEX ITEMS NATIVE v31] Game-loop tick failed: "+e);
            }
        }

        internal static void OnOwnerDestroyed(CompanyShowroomPlugin plugin)
        {
            // Only logs once, and leaves the patch and the owner reference in place so ticks
            // continue.
            if(!ReferenceEquals(owner,plugin))return;
            if(!ownerDestroyedLogged)
            {
                ownerDestroyedLogged=true;log?.LogWarning("[ELNEVEX ITEMS NATIVE v31] Owner MonoBehaviour OnDestroy called; preserving native patch for item ticks.");
            }
        }

        /// <summary>
        /// Removes the patch and clears all static state, so a later Install starts fresh.
        /// </summary>
        internal static void ShutdownForQuit(CompanyShowroomPlugin plugin)
        {
            if(!ReferenceEquals(owner,plugin))return;
            try{harmony?.UnpatchSelf();}
            catch(Exception e){log?.LogWarning("[ELNEVEX ITEMS NATIVE v31] Quit cleanup: "+e.Message);}
            // Runs even if unpatching threw.
            harmony=null;owner=null;log=null;nextErrorLog=0f;firstTickLogged=false;ownerDestroyedLogged=false;
        }
    }
    /// <summary>
    /// Builds the merchant's showroom inside the company building's blue container while the
    /// company is loaded and takes it down on leaving. The game's own frame loop drives it through
    /// SolteDorItemsDriver, so the desk keeps working even if this component is destroyed.
    /// </summary>
    [BepInPlugin("ELNEVEX.CompanyShowroom", "ELNEVEX Company Showroom", "0.1.59")]
    public sealed class CompanyShowroomPlugin : BaseUnityPlugin
    {
        internal static CompanyShowroomPlugin _instance;
        /// <summary>
        /// Root of everything built; destroying it removes the whole room. Tick code tells a
        /// destroyed root apart from a never-built one.
        /// </summary>
        internal GameObject _showroom;
        /// <summary>
        /// Its Door is handed to the anchor search as a hint, then replaced by the anchor that was
        /// found.
        /// </summary>
        internal VanillaCompanyContainer.Anchor _nativeAnchor;
        internal Vector3 _shopPosition;
        /// <summary>
        /// Recomputed only by TickFromStartOfRound; it gates desk placement in TickDetachedItems.
        /// </summary>
        internal bool _inCompany;
        /// <summary>
        /// The desk's BoxCollider. A placement counts only when the aim ray hits exactly this
        /// collider.
        /// </summary>
        internal Collider _shovelPlacementSurface;
        internal Transform _shovelPlacementDesk;
        /// <summary>
        /// Unscaled time before which no new build attempt is made.
        /// </summary>
        private float _nextBuild;
        // The item held at the end of the last tick: a shovel picked up off the desk by this same
        // E press is not put straight back.
        private GrabbableObject _heldLastTick;
        /// <summary>
        /// The door opening size given to the wall cut, the shell replacement and the room builder
        /// alike.
        /// </summary>
        private const float DoorWidth = 1.44f, DoorHeight = 2.43f;
        /// <summary>
        /// Compared exactly against itemName.
        /// </summary>
        private const string ShovelName = "Shovel";
        // Colour ids 0-15: red, orange, yellow, green, blue, indigo, white, black, lime, sky,
        // brown, light pink, peach, purple, rainbow (a hue per renderer), hot pink.
        private static readonly Color[] ShovelTints =
        {
            new Color(.9f,.12f,.1f), new Color(1f,.5f,.05f), new Color(1f,.88f,.1f), new Color(.15f,.7f,.2f),
            new Color(.1f,.35f,.95f), new Color(.15f,.12f,.5f), Color.white, new Color(.06f,.06f,.06f),
            new Color(.6f,.95f,.25f), new Color(.45f,.8f,1f), new Color(.45f,.28f,.12f), new Color(1f,.75f,.85f),
            new Color(1f,.7f,.55f), new Color(.55f,.2f,.8f), Color.white, new Color(1f,.2f,.6f)
        };

        private void Awake()
        {
            // Nothing is built here; building waits for the first tick in the company scene.
            _instance = this;
            SolteDorItemsDriver.Install(this, Logger);
            Logger.LogInfo("[ELNEVEX Store] Company showroom ready: built inside the blue container on landing at the company.");
        }

        private void OnDestroy() { SolteDorItemsDriver.OnOwnerDestroyed(this); }

        private void OnApplicationQuit() { SolteDorItemsDriver.ShutdownForQuit(this); }

        private static PlayerControllerB LocalPlayer() => GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;

        /// <summary>
        /// Casts from the camera along its view for the player's grab distance, on all layers,
        /// ignoring triggers, and returns the first collider hit, so a closer object hides the desk
        /// or the merchant.
        /// </summary>
        private static Collider AimedCollider(PlayerControllerB player)
        {
            if (player == null || player.gameplayCamera == null) return null;
            Transform eye = player.gameplayCamera.transform;
            return Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, player.grabDistance, ~0, QueryTriggerInteraction.Ignore) ? hit.collider : null;
        }

        /// <summary>
        /// Uses the first door component under the showroom; that door's IsLeafAimed decides
        /// whether it counts as aimed at.
        /// </summary>
        private GJContainerDoorRuntime AimedDoor(PlayerControllerB player)
        {
            GJContainerDoorRuntime door = _showroom != null ? _showroom.GetComponentInChildren<GJContainerDoorRuntime>() : null;
            return door != null && player != null && door.IsLeafAimed(player.gameplayCamera, player.grabDistance) ? door : null;
        }

        private static bool IsShovel(GrabbableObject item) => item != null && item.itemProperties != null && item.itemProperties.itemName == ShovelName;

        /// <summary>The shovel lying loose in the desk slot, if any.</summary>
        private GrabbableObject ShovelOnDesk()
        {
            // Scans every grabbable in the scene and returns the first loose shovel within 0.5 m
            // of the slot point.
            if (_shovelPlacementSurface == null) return null;
            foreach (GrabbableObject item in FindObjectsOfType<GrabbableObject>())
                if (!item.isHeld && IsShovel(item) && Vector3.Distance(item.transform.position, DeskSlotWorld23()) < .5f) return item;
            return null;
        }

        internal bool IsMerchantAimed()
        {
            Collider aimed = AimedCollider(LocalPlayer());
            // The merchant gets this component and its own BoxCollider in BuildShowroom, so a ray
            // hit on that collider counts.
            return aimed != null && aimed.GetComponentInParent<VeltaTecCustomerFacing>() != null;
        }

        internal Item FindShovel()
        {
            // Searches all loaded Item assets, inactive ones included, and returns the first named
            // Shovel.
            foreach (Item item in Resources.FindObjectsOfTypeAll<Item>())
                if (item != null && item.itemName == ShovelName) return item;
            return null;
        }

        /// <summary>The middle of the desk top, where a placed shovel lies.</summary>
        internal Vector3 DeskSlotWorld23()
        {
            // Callers check the surface before using this zero.
            if (_shovelPlacementSurface == null) return Vector3.zero;
            // The world-space bounds' top centre. An upright desk at local y .5 with height .9
            // gives .95 m above the room origin.
            Bounds top = _shovelPlacementSurface.bounds;
            return new Vector3(top.center.x, top.max.y, top.center.z);
        }

        /// <summary>E on the merchant: he reaches out to the customer.</summary>
        internal bool TryMerchantReach()
        {
            // Returns true whenever the merchant is aimed at, even without a pose player, so the E
            // press counts as handled.
            if (!IsMerchantAimed()) return false;
            Cloak20PosePlayer pose = _showroom.GetComponentInChildren<Cloak20PosePlayer>();
            if (pose != null) pose.PlayReach();
            return true;
        }

        internal bool TryPlaceHeldShovelOnDesk()
        {
            PlayerControllerB player = LocalPlayer();
            GrabbableObject held = player != null ? player.currentlyHeldObjectServer : null;
            // Needs a held shovel that was already held last tick, so the E that grabbed it does
            // not drop it again. It also needs the aim on the desk collider itself and an empty
            // slot.
            if (!IsShovel(held) || held != _heldLastTick || AimedCollider(player) != _shovelPlacementSurface || ShovelOnDesk() != null) return false;
            // Drops the shovel through the game's discard routine with the slot point as the
            // target position.
            player.DiscardHeldObject(true, null, DeskSlotWorld23(), false);
            // Turns it relative to the desk so it lies along the desk top.
            held.transform.rotation = _shovelPlacementDesk.rotation * Quaternion.Euler(0f, 90f, 90f);
            return true;
        }

        internal static void ApplyVanillaShovelTint(NetworkObject shovel, int colorId)
        {
            Renderer[] renderers = shovel.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                // Id 14 spreads hues by renderer index; with 4 renderers the hues are 0, .25, .5
                // and .75. Any other id indexes the table, so an id outside 0–15 throws.
                Color tint = colorId == 14 ? Color.HSVToRGB((float)i / renderers.Length, .8f, 1f) : ShovelTints[colorId];
                foreach (Material material in renderers[i].materials)
                {
                    if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
                    if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
                }
            }
        }

        /// <summary>
        /// Finds the blue container, opens its front (a cut into the native wall, else the shell
        /// replacement, else an assisted passage through the closed wall) and builds the room with
        /// its door and lights, the merchant behind his desk, the library shelves and the mat.
        /// </summary>
        internal void BuildShowroom()
        {
            // On failure _showroom stays null, so the tick tries again in 2 s.
            if (!GJNativeShellReplacement.TryFindStandaloneHouseAnchor(_nativeAnchor.Door, DoorWidth, DoorHeight, out VanillaCompanyContainer.Anchor anchor, out string reason))
            {
                Logger.LogWarning("[ELNEVEX Store] " + reason);
                return;
            }
            _nativeAnchor = anchor;
            // The shell replacement is tried only if the cut fails, and detail comes from
            // whichever ran last.
            bool opened = GJNativeWallCut.TryCarve(anchor, DoorWidth, DoorHeight, out string detail) || GJNativeShellReplacement.TryReplace(anchor, DoorWidth, DoorHeight, out detail);
            Logger.LogInfo("[ELNEVEX Store] " + reason + " " + detail);
            _showroom = new GameObject("GJ_ELNEVEX_Company_Showroom");
            Transform room = _showroom.transform;
            // The room takes the anchor's centre and rotation, so every child below uses
            // container-local coordinates.
            room.SetPositionAndRotation(anchor.Center, anchor.Rotation);
            _shopPosition = room.position;
            // !opened is passed on for the case where neither the cut nor the replacement worked.
            GJContainerRoom.CreateAttached(room, anchor, false, !opened, 2, DoorWidth, DoorHeight, 0f, true);

            // back is the back wall's z. The desk spans back-2.7 to back-1.9 and the merchant
            // stands at back-1.5, between the desk and the wall.
            float back = anchor.Depth * .5f;
            GameObject desk = GameObject.CreatePrimitive(PrimitiveType.Cube);
            desk.name = "GJ_Merchant_SalesDesk";
            desk.transform.SetParent(room, false);
            desk.transform.localPosition = new Vector3(3.1f, .5f, back - 2.3f);
            desk.transform.localScale = new Vector3(2.4f, .9f, .8f);
            // A cube primitive comes with a BoxCollider, which becomes the slot surface.
            _shovelPlacementSurface = desk.GetComponent<BoxCollider>();
            _shovelPlacementDesk = desk.transform;

            string assets = RuntimeMeshes.DirectoryPath;
            Vector3 stand = new Vector3(3.1f, .05f, back - 1.5f);
            GameObject merchant;
            // Any exception from the preferred figure falls back to the simpler one.
            try { merchant = Cloak20Merchant.Create(room, stand, Quaternion.identity, 1f, assets, 8f, 2f, 10f, 24f, true); }
            catch (Exception e)
            {
                Logger.LogWarning("[ELNEVEX Store] CLOAK_20 merchant unavailable, using the breathing CLOAK_08 figure: " + e.Message);
                merchant = CloakedMerchant.Create(room, stand, Quaternion.identity, 1f, assets);
            }
            merchant.AddComponent<VeltaTecCustomerFacing>().Configure(room, anchor.Width, anchor.Depth);
            BoxCollider body = merchant.AddComponent<BoxCollider>();
            // The collider is sized from Cloak20Merchant.ModelHeight even when the fallback figure
            // was used.
            body.center = new Vector3(0f, Cloak20Merchant.ModelHeight * .5f, 0f);
            body.size = new Vector3(.9f, Cloak20Merchant.ModelHeight, .7f);

            SolteDorAlchemyLibrary18.Create(room, anchor.Width, anchor.Depth, true, out _, out _);
            // The door point is converted to room space, which is what CreateEntranceMat expects.
            SolteDorDecor.CreateEntranceMat(room, room.InverseTransformPoint(anchor.Door), anchor.Width, anchor.Depth, 0f);
            Logger.LogInfo("[ELNEVEX Store] Showroom built inside the blue container: room, door, merchant, desk, library and mat.");
        }

        private void OnGUI()
        {
            if (_showroom == null) return;
            PlayerControllerB player = LocalPlayer();
            // Priority goes merchant, then door, then desk slot; only one prompt is shown.
            string prompt = IsMerchantAimed() ? "[E] 상인과 거래하기" : AimedDoor(player) != null ? "[E] 컨테이너 문 열기 / 닫기" : ShovelDeskSlotPrompt23();
            // A 440-pixel label, centred horizontally, 62% of the way down the screen.
            if (prompt != null) GUI.Label(new Rect(Screen.width * .5f - 220f, Screen.height * .62f, 440f, 32f), prompt);
        }

        /// <summary>The prompt for the desk slot the player aims at, or null.</summary>
        internal string ShovelDeskSlotPrompt23()
        {
            PlayerControllerB player = LocalPlayer();
            Collider aimed = AimedCollider(player);
            GrabbableObject onDesk = ShovelOnDesk();
            // Returns null unless the aim is on the desk collider or on the shovel lying there; a
            // null aim returns before player is used.
            if (aimed == null || _shovelPlacementSurface == null || (aimed != _shovelPlacementSurface && (onDesk == null || aimed.GetComponentInParent<GrabbableObject>() != onDesk))) return null;
            // With a shovel in hand, the text depends on whether the slot is taken. With empty
            // hands, a prompt shows only when a shovel lies on the desk. Any other held item gives
            // null.
            if (IsShovel(player.currentlyHeldObjectServer)) return onDesk != null ? "삽 배치대에 이미 삽이 있습니다" : "[E] 책상 전용 슬롯에 삽 놓기";
            return onDesk != null && player.currentlyHeldObjectServer == null ? "[E] 책상 위 삽 집기" : null;
        }

        /// <summary>
        /// Each game frame: builds the showroom in the company (retried every 2 s until the
        /// container is found), removes it and restores the container on leaving, and answers E on
        /// the container door and the merchant.
        /// </summary>
        internal void TickFromStartOfRound()
        {
            // Checked every frame by scene name; everything below depends on it.
            _inCompany = SceneManager.GetSceneByName("CompanyBuilding").isLoaded;
            if (!_inCompany)
            {
                // ReferenceEquals catches a root that was built even if Unity already destroyed
                // it, and the inner check destroys only a live one. Restore therefore runs once
                // per visit.
                if (!ReferenceEquals(_showroom, null))
                {
                    if (_showroom != null) Destroy(_showroom);
                    VanillaCompanyContainer.Restore();
                    Logger.LogInfo("[ELNEVEX Store] Left the company: showroom removed, blue container restored.");
                }
                // Cleared so the next visit builds at once.
                _showroom = null; _shovelPlacementSurface = null; _shovelPlacementDesk = null; _nextBuild = 0f;
                return;
            }
            if (_showroom == null && Time.unscaledTime >= _nextBuild)
            {
                // The retry time is set before building, so a failed build waits 2 s.
                _nextBuild = Time.unscaledTime + 2f;
                BuildShowroom();
            }
            PlayerControllerB player = LocalPlayer();
            // E is handled only while the room exists, and the door takes priority over the
            // merchant.
            if (_showroom != null && Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame)
            {
                GJContainerDoorRuntime door = AimedDoor(player);
                if (door != null) door.SetOpen(!door.IsOpen);
                else if (player != null && player.currentlyHeldObjectServer == _heldLastTick) TryMerchantReach(); // not the E that just picked an item up
            }
            // Runs after the merchant check, so _heldLastTick still holds the previous frame's
            // item there.
            TickDetachedItems();
        }

        /// <summary>The desk slot: E puts the held shovel down in it. Runs on without this component.</summary>
        internal void TickDetachedItems()
        {
            // Without a local player the held item is not recorded, so _heldLastTick keeps its old
            // value.
            PlayerControllerB player = LocalPlayer();
            if (player == null) return;
            // When the owner is destroyed, _inCompany keeps whatever the last full tick set.
            if (_inCompany && Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame) TryPlaceHeldShovelOnDesk();
            // Must stay last, so that next frame's checks see this frame's held item.
            _heldLastTick = player.currentlyHeldObjectServer;
        }
    }
}
