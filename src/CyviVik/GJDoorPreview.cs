/*
 * Draws a yellow wireframe made of thin cubes that marks a native door opening and the room behind
 * it. The frame hangs under one root object. The root sits at the anchor's door position in x and
 * z, at the anchor's centre height, and takes the anchor's rotation, so every beam offset is in
 * that local frame. The first call to Create makes one shared material, and later calls reuse it.
 * Each cube's collider is switched off. Create returns the root, and the caller is left holding
 * the whole preview.
 */
using UnityEngine;

namespace CyviVik
{
    // Non-physical yellow outline of the native door opening and the room bounds,
    // used while positioning the store.
    internal static class GJDoorPreview
    {
        /// <summary>
        /// Built on the first Create call and shared by all later previews. It stays null if no
        /// shader in the fallback chain is found, and then beams keep the primitive's default
        /// material.
        /// </summary>
        private static Material _material;

        private static void Beam(Transform parent, string name, Vector3 position, Vector3 scale)
        {
            var c = GameObject.CreatePrimitive(PrimitiveType.Cube);
            c.name = "GJ_Preview_" + name; c.transform.SetParent(parent, false); c.transform.localPosition = position; c.transform.localScale = scale;
            // Switching off the collider keeps the preview from blocking players or raycasts.
            var col = c.GetComponent<Collider>(); if (col != null) col.enabled = false;
            var rend = c.GetComponent<MeshRenderer>(); if (rend != null) rend.sharedMaterial = _material;
        }

        internal static GameObject Create(VanillaCompanyContainer.Anchor native, float doorWidth = 1.44f, float doorHeight = 2.43f, float doorOffsetX = 0f)
        {
            if (_material == null)
            {
                // Tries the shaders in order and uses the first one found.
                var shader = Shader.Find("HDRP/Unlit") ?? Shader.Find("Unlit/Color") ?? Shader.Find("Standard") ?? Shader.Find("HDRP/Lit");
                if (shader != null)
                {
                    _material = new Material(shader);
                    _material.name = "GJ_PositionPreview_Yellow_Unlit";
                    var yellow = new Color(1f, 0.78f, 0.08f, 1f);
                    // Sets whichever colour properties the chosen shader exposes, so the same
                    // yellow shows under both HDRP and built-in shader names.
                    if (_material.HasProperty("_BaseColor")) _material.SetColor("_BaseColor", yellow);
                    if (_material.HasProperty("_UnlitColor")) _material.SetColor("_UnlitColor", yellow);
                    if (_material.HasProperty("_Color")) _material.SetColor("_Color", yellow);
                    if (_material.HasProperty("_EmissiveColor")) _material.SetColor("_EmissiveColor", yellow);
                    if (_material.HasProperty("_SurfaceType")) _material.SetFloat("_SurfaceType", 0f);
                    // Queue 2000 is Unity's standard opaque Geometry queue.
                    _material.renderQueue = 2000;
                }
            }
            // The root uses the door's x and z but the room centre's y, so every vertical offset
            // below is measured from the centre height.
            var root = new GameObject("GJ_Store_Preview_NON_PHYSICAL") { transform = { position = new Vector3(native.Door.x, native.Center.y, native.Door.z), rotation = native.Rotation } };
            float halfWidth = native.Width * 0.5f; float roomDepth = native.Depth;
            // For example, a door 1.2 above centre with the default height 2.43 gives a bottom of
            // 1.2 - 1.215 = -0.015.
            float doorCenterY = native.Door.y - native.Center.y; float doorBottomY = doorCenterY - doorHeight * 0.5f;

            // The door frame is drawn 0.25 in front of the root, on negative z, so it stays apart
            // from the room's front edge line.
            Beam(root.transform, "DoorLeft", new Vector3(-doorWidth * 0.5f, doorCenterY, -0.25f), new Vector3(0.075f, doorHeight, 0.075f));
            Beam(root.transform, "DoorRight", new Vector3(doorWidth * 0.5f, doorCenterY, -0.25f), new Vector3(0.075f, doorHeight, 0.075f));
            Beam(root.transform, "DoorHeader", new Vector3(0f, doorBottomY + doorHeight, -0.25f), new Vector3(doorWidth, 0.075f, 0.075f));
            Beam(root.transform, "DoorFoot", new Vector3(0f, doorBottomY, -0.25f), new Vector3(doorWidth, 0.075f, 0.075f));

            // The room outline moves by -doorOffsetX so an off-centre door stays at the root. The
            // room runs from z 0 to Depth behind the door.
            Beam(root.transform, "Front", new Vector3(-doorOffsetX, 0.1f, 0f), new Vector3(native.Width, 0.085f, 0.085f));
            Beam(root.transform, "Back", new Vector3(-doorOffsetX, 0.1f, roomDepth), new Vector3(native.Width, 0.085f, 0.085f));
            Beam(root.transform, "Left", new Vector3(-halfWidth - doorOffsetX, 0.1f, roomDepth * 0.5f), new Vector3(0.085f, 0.085f, roomDepth));
            Beam(root.transform, "Right", new Vector3(halfWidth - doorOffsetX, 0.1f, roomDepth * 0.5f), new Vector3(0.085f, 0.085f, roomDepth));
            // The rear posts are centred at half the room height, so they span Height upwards from
            // the centre level.
            Beam(root.transform, "LeftRearPost", new Vector3(-halfWidth - doorOffsetX, native.Height * 0.5f, roomDepth), new Vector3(0.085f, native.Height, 0.085f));
            Beam(root.transform, "RightRearPost", new Vector3(halfWidth - doorOffsetX, native.Height * 0.5f, roomDepth), new Vector3(0.085f, native.Height, 0.085f));
            return root;
        }
    }
}
