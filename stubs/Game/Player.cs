// Stand-in for the game: the player controller. Its Update maps keys to the input handlers as the
// game's input actions do; grabbing, dropping and slot switching follow simple rules.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong playerClientId;
        public ulong actualClientId;
        public string playerUsername = "Player";
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public int health = 100;
        public Camera gameplayCamera;
        public float grabDistance = 3f;
        public GrabbableObject currentlyHeldObjectServer;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public bool isHoldingObject;

        private void Update()
        {
            if (!IsOwner || isPlayerDead) return;
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame) Interact_performed();
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) ActivateItem_performed();
            if (keyboard != null && keyboard.gKey.wasPressedThisFrame) Discard_performed();
        }

        private void Interact_performed()
        {
            if (inSpecialInteractAnimation || isTypingChat || inTerminalMenu) return;
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            foreach (RaycastHit hit in Physics.RaycastAll(eye.position, eye.forward, grabDistance))
            {
                GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
                if (item == null || !item.grabbable || item.isHeld) continue;
                BeginGrabObject(item);
                return;
            }
        }

        private void BeginGrabObject(GrabbableObject item)
        {
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0 || currentlyHeldObjectServer != null) return;
            currentItemSlot = slot;
            ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.isHeld = true;
            item.playerHeldBy = this;
            item.GrabItem();
        }

        private void ActivateItem_performed()
        {
            if (currentlyHeldObjectServer == null || inSpecialInteractAnimation || isTypingChat) return;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        private void Discard_performed()
        {
            if (currentlyHeldObjectServer != null) DiscardHeldObject();
        }

        /// <summary>Lets go of the held item: placed at placePosition, or dropped to the floor below.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            item.DiscardItem();
            if (placeObject) item.transform.position = placePosition;
            else
            {
                Vector3 from = transform.position + transform.forward * 0.5f + Vector3.up;
                item.transform.position = transform.position;
                foreach (RaycastHit hit in System.Linq.Enumerable.OrderBy(Physics.RaycastAll(from, Vector3.down, 30f, ~0, QueryTriggerInteraction.Ignore), h => h.distance))
                    if (!hit.transform.IsChildOf(item.transform)) { item.transform.position = hit.point; break; }
            }
        }
    }
}
