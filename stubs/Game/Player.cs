// Stand-in for the game: the player controller. Its Update maps keys to the input handlers as the
// game's input actions do; grabbing, dropping and slot switching follow simple rules.
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour, IVisibleThreat
    {
        /// <summary>How visible the player is to an enemy looking for threats.</summary>
        float IVisibleThreat.GetVisibility() => isPlayerDead ? 0f : 1f;
        public ulong actualClientId;
        public bool isPlayerControlled = true;
        public bool isPlayerDead;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialInteractAnimation;
        public int health = 100;
        public Camera gameplayCamera;
        public float grabDistance = 3f;
        public GrabbableObject currentlyHeldObjectServer;
        public float carryWeight = 1f;
        public Transform serverItemHolder;
        public Transform localItemHolder;
        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public bool isHoldingObject;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public bool isInsideFactory;
        public bool isCrouching;
        public bool isSprinting;
        public bool twoHandedAnimation;
        public bool disableLookInput;
        public bool localArmsMatchCamera;
        public float sinkingValue;
        public EnemyAI inAnimationWithEnemy;
        public QuickMenuManager quickMenuManager;
        public Animator playerBodyAnimator;
        public SkinnedMeshRenderer thisPlayerModel;
        public SkinnedMeshRenderer thisPlayerModelArms;
        public Transform playerModelArmsMetarig;
        public Transform rightArmProceduralTarget;
        public Transform leftHandItemTarget;
        public float movementSpeed = 4.6f;
        public float sprintMeter = 1f;
        public CharacterController thisController;
        public bool disableMoveInput;
        public Vector2 moveInputVector;
        public bool isClimbingLadder;
        public Transform localVisor;
        public GrabbableObject currentlyHeldObject;
        public GrabbableObject ItemOnlySlot;
        public AudioSource movementAudio;
        private Vector3 lastStepPosition;
        private float fallValue;
        private static AudioClip footstep;

        private void Update()
        {
            SetShipRoomFlags();
            if (!IsOwner || !isPlayerControlled || isPlayerDead) return;
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;
            // Q and E are also the held item's left/right actions (E is Interact too).
            if (keyboard != null && keyboard.qKey.wasPressedThisFrame) ItemSecondaryUse_performed();
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame) ItemTertiaryUse_performed();
            if (keyboard != null && keyboard.eKey.wasPressedThisFrame) Interact_performed();
            if (mouse != null && mouse.leftButton.wasPressedThisFrame) ActivateItem_performed();
            if (keyboard != null && keyboard.gKey.wasPressedThisFrame) Discard_performed();
            if (keyboard == null) return;
            if (keyboard.leftShiftKey.wasPressedThisFrame) Sprint_performed();
            if (keyboard.leftShiftKey.wasReleasedThisFrame) Sprint_canceled();
            if (keyboard.leftCtrlKey.wasPressedThisFrame) Crouch_performed();
            if (keyboard.spaceKey.wasPressedThisFrame) Jump_performed();
            KeyControl[] digits = { keyboard.digit1Key, keyboard.digit2Key, keyboard.digit3Key, keyboard.digit4Key };
            for (int i = 0; i < digits.Length; i++) if (digits[i].wasPressedThisFrame) SwitchToItemSlot(i);
            if (mouse != null && mouse.scroll.ReadValue().y != 0f) ScrollMouse_performed();
            moveInputVector = disableMoveInput ? Vector2.zero : new Vector2((keyboard.dKey.isPressed ? 1f : 0f) - (keyboard.aKey.isPressed ? 1f : 0f), (keyboard.wKey.isPressed ? 1f : 0f) - (keyboard.sKey.isPressed ? 1f : 0f));
            if (thisController != null && thisController.enabled)
            {
                // Off the ground, and not on a ladder or in a special interact, the player falls faster each frame.
                fallValue = thisController.isGrounded || isClimbingLadder || inSpecialInteractAnimation ? 0f : fallValue - 38f * Time.deltaTime;
                thisController.Move((transform.rotation * new Vector3(moveInputVector.x, 0f, moveInputVector.y) * (movementSpeed * (isSprinting ? 2.25f : 1f)) + Vector3.up * fallValue) * Time.deltaTime);
            }
            // The body animation steps once per 1.5 m covered on the ground, however the body moved.
            Vector3 travel = transform.position - lastStepPosition;
            travel.y = 0f;
            if (travel.magnitude < 1.5f) return;
            lastStepPosition = transform.position;
            if (travel.magnitude < 5f) PlayFootstepLocal();
        }

        private void Sprint_performed() { isSprinting = true; }

        // The game's other input actions; no key of the stand-in reaches them.
        private void OpenMenu_performed() { }
        /// <summary>The wheel steps to the next slot (down) or the previous one (up).</summary>
        private void ScrollMouse_performed()
        {
            if (inTerminalMenu || isTypingChat) return;
            SwitchToItemSlot((currentItemSlot + (Mouse.current.scroll.ReadValue().y > 0f ? ItemSlots.Length - 1 : 1)) % ItemSlots.Length);
        }
        private void Emote1_performed() { }
        private void Emote2_performed() { }
        private void QEItemInteract_performed() { }
        private void InspectItem_performed() { }
        private void UseUtilitySlot_performed() { }
        private void SpeedCheat_performed() { }
        private void SetFreeCamera_performed() { }

        /// <summary>Q: the held item's left action.</summary>
        private void ItemSecondaryUse_performed() { if (CanInteractItem()) currentlyHeldObjectServer.ItemInteractLeftRightOnClient(false); }

        /// <summary>E: the held item's right action.</summary>
        private void ItemTertiaryUse_performed() { if (CanInteractItem()) currentlyHeldObjectServer.ItemInteractLeftRightOnClient(true); }

        private bool CanInteractItem() => currentlyHeldObjectServer != null && !inSpecialInteractAnimation && !isTypingChat && !inTerminalMenu;

        private void Sprint_canceled() { isSprinting = false; }

        private void Crouch_performed() { Crouch(!isCrouching); }

        private void Jump_performed()
        {
            if (movementAudio != null && StartOfRound.Instance != null) movementAudio.PlayOneShot(StartOfRound.Instance.playerJumpSFX);
        }

        public void PlayFootstepLocal()
        {
            if (footstep == null) footstep = AudioClip.Create("Footstep", 2400, 1, 24000, false);
            if (movementAudio != null) movementAudio.PlayOneShot(footstep);
        }

        private void Interact_performed()
        {
            if (inSpecialInteractAnimation || isTypingChat || inTerminalMenu) return;
            Transform eye = gameplayCamera != null ? gameplayCamera.transform : transform;
            foreach (RaycastHit hit in System.Linq.Enumerable.OrderBy(Physics.RaycastAll(eye.position, eye.forward, grabDistance), h => h.distance))
            {
                InteractTrigger trigger = hit.collider.GetComponent<InteractTrigger>();
                if (trigger != null) { trigger.Interact(transform); return; }
                GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
                if (item == null || !item.grabbable || item.isHeld) continue;
                BeginGrabObject(item);
                return;
            }
        }

        private void BeginGrabObject(GrabbableObject item)
        {
            // Holding something, the item goes to the first free slot, which becomes current; not beside a two-handed item.
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : System.Array.IndexOf(ItemSlots, null);
            if (slot < 0 || (currentlyHeldObjectServer != null && currentlyHeldObjectServer.itemProperties != null && currentlyHeldObjectServer.itemProperties.twoHanded)) return;
            if (slot != currentItemSlot) SwitchToItemSlot(slot, item);
            currentItemSlot = slot;
            ItemSlots[slot] = item;
            currentlyHeldObjectServer = item;
            isHoldingObject = true;
            item.isHeld = true;
            item.playerHeldBy = this;
            carryWeight += Weight(item);
            item.EnablePhysics(false);
            item.GrabItem();
        }

        private void ActivateItem_performed()
        {
            if (!CanUseItem()) return;
            currentlyHeldObjectServer.UseItemOnClient(true);
        }

        private bool CanUseItem()
        {
            return currentlyHeldObjectServer != null && !inSpecialInteractAnimation && !isTypingChat;
        }

        private void Discard_performed()
        {
            if (currentlyHeldObjectServer != null) DiscardHeldObject();
        }

        public void Crouch(bool crouch)
        {
            isCrouching = crouch;
        }

        /// <summary>Takes the damage; at no health left the player dies.</summary>
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true)
        {
            health -= damageNumber;
            if (health <= 0) { health = 0; KillPlayer(Vector3.zero); }
        }

        /// <summary>Puts the player at the position, as the facility's entrance does.</summary>
        public void TeleportPlayer(Vector3 pos) { transform.position = pos; }

        public void KillPlayer(Vector3 bodyVelocity)
        {
            isPlayerDead = true;
        }

        /// <summary>Lets go of every item in the slots: each falls to the floor below the player.</summary>
        public void DropAllHeldItems(bool itemsFall = true, bool disconnecting = false, bool isInShip = false, bool isInElevator = false, Vector3 slot1Position = default, Vector3 slot2Position = default, Vector3 slot3Position = default, Vector3 slot4Position = default, Vector3 utilitySlotPosition = default)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
            {
                GrabbableObject item = ItemSlots[i];
                if (item == null) continue;
                ItemSlots[i] = null;
                carryWeight -= Weight(item);
                item.isPocketed = false;
                item.EnableItemMeshes(true);
                item.DiscardItem();
                item.EnablePhysics(true);
                SetItemInShipRoom(item);
                DropToFloor(item);
            }
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
        }

        /// <summary>The let-go item falls to the floor below the spot half a metre ahead of the player, or to his feet where there is none.</summary>
        private void DropToFloor(GrabbableObject item)
        {
            item.FallTo(item.FloorBelow(transform.position + transform.forward * 0.5f + Vector3.up) ?? transform.position);
        }

        /// <summary>Makes the slot current: its item is held, the one before goes to the pocket.</summary>
        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (fillSlotWithItem != null) ItemSlots[slot] = fillSlotWithItem;
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != ItemSlots[slot])
            {
                currentlyHeldObjectServer.isPocketed = true;
                currentlyHeldObjectServer.EnableItemMeshes(false);
            }
            currentItemSlot = slot;
            currentlyHeldObjectServer = ItemSlots[slot];
            isHoldingObject = currentlyHeldObjectServer != null;
            if (currentlyHeldObjectServer == null) return;
            currentlyHeldObjectServer.isPocketed = false;
            currentlyHeldObjectServer.EnableItemMeshes(true);
        }

        /// <summary>What an item adds to the carried weight (its weight above 1).</summary>
        private static float Weight(GrabbableObject item) => item.itemProperties != null ? Mathf.Clamp(item.itemProperties.weight - 1f, 0f, 10f) : 0f;

        /// <summary>Destroys the item in the slot, as when it is sold or used up.</summary>
        public void DestroyItemInSlotAndSync(int itemSlot)
        {
            GrabbableObject item = ItemSlots[itemSlot];
            if (item == null) return;
            ItemSlots[itemSlot] = null;
            carryWeight -= Weight(item);
            if (item == currentlyHeldObjectServer) { currentlyHeldObjectServer = null; isHoldingObject = false; }
            Destroy(item.gameObject);
        }

        /// <summary>Lets go of the held item: placed at placePosition, or dropped to the floor below.</summary>
        public void DiscardHeldObject(bool placeObject = false, NetworkObject parentObjectTo = null, Vector3 placePosition = default, bool matchRotationOfParent = true)
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            carryWeight -= Weight(item);
            item.DiscardItem();
            item.EnablePhysics(true);
            SetItemInShipRoom(item);
            if (placeObject) item.FallTo(placePosition);
            else DropToFloor(item);
        }

        /// <summary>The player is in the ship's room, and so in the ship, while inside the room's bounds.</summary>
        private void SetShipRoomFlags()
        {
            isInHangarShipRoom = isInElevator = InShipRoom(transform.position);
        }

        /// <summary>An item let go of lies in the ship's room, and so in the ship, when inside the room's bounds: it is then the ship's child, else the props container's.</summary>
        private static void SetItemInShipRoom(GrabbableObject item)
        {
            item.isInShipRoom = item.isInElevator = InShipRoom(item.transform.position);
            item.transform.SetParent(item.isInElevator ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer, true);
        }

        private static bool InShipRoom(Vector3 position) => StartOfRound.Instance.shipInnerRoomBounds.bounds.Contains(position);
    }
}

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
}
