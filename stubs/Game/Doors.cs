// Stand-in for the game: doors (DoorLock with its AnimatedObjectTrigger and InteractTrigger). E on a
// door's trigger opens or closes it unless it is locked; enemies open doors through OpenDoorAsEnemy.
// E on a ladder's trigger starts the climb, a special interact, until E lets go.
using System.Collections;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;

public class DoorLock : NetworkBehaviour
{
    public InteractTrigger doorTrigger;
    public DoorLock twinDoor;
    public bool isLocked;
    private bool isDoorOpened;

    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered)
    {
        if (isLocked) return;
        AnimatedObjectTrigger animation = GetComponent<AnimatedObjectTrigger>();
        if (animation != null) { animation.TriggerAnimation(playerWhoTriggered); SetDoorAsOpen(animation.boolValue); }
        else SetDoorAsOpen(!isDoorOpened);
    }

    public void OpenDoorAsEnemy()
    {
        if (isDoorOpened || isLocked) return;
        OpenDoorAsEnemyServerRpc();
    }

    public void OpenDoorAsEnemyServerRpc()
    {
        AnimatedObjectTrigger animation = GetComponent<AnimatedObjectTrigger>();
        if (animation != null && !animation.boolValue) animation.TriggerAnimationNonPlayer(false, false, false);
        SetDoorAsOpen(true);
    }

    public void SetDoorAsOpen(bool isOpen) { isDoorOpened = isOpen; }

    public void LockDoor(float timeToLockAutomatically = 30f) { isLocked = true; }

    public void UnlockDoor() { isLocked = false; }
}

public class AnimatedObjectTrigger : NetworkBehaviour
{
    public Animator triggerAnimator;
    public bool isBool = true;
    public bool boolValue;
    public string animationString = "open";

    public void TriggerAnimation(PlayerControllerB playerWhoTriggered) { TriggerAnimationNonPlayer(false, false, false); }

    public void TriggerAnimationNonPlayer(bool playSecondaryAudios = false, bool overrideBool = false, bool setBoolFalse = false)
    {
        boolValue = isBool ? !boolValue : boolValue;
        if (triggerAnimator != null) triggerAnimator.SetBool(animationString, boolValue);
    }
}

[System.Serializable]
public class InteractEvent : UnityEvent<PlayerControllerB> { }

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public string hoverTip = "Use : [E]";
    public string disabledHoverTip;
    public Sprite hoverIcon;
    public bool holdInteraction;
    public bool oneHandedItemAllowed = true;
    public bool twoHandedItemAllowed;
    public bool isLadder;
    public InteractEvent onInteract = new InteractEvent();

    public void Interact(Transform playerTransform)
    {
        if (!interactable) return;
        if (isLadder) StartCoroutine(ClimbLadder(playerTransform.GetComponent<PlayerControllerB>()));
        onInteract.Invoke(playerTransform.GetComponent<PlayerControllerB>());
    }

    /// <summary>The player climbs the ladder, busy in a special interact, until he presses E again to let go.</summary>
    private IEnumerator ClimbLadder(PlayerControllerB player)
    {
        player.isClimbingLadder = true;
        player.inSpecialInteractAnimation = true;
        do yield return null; while (!Keyboard.current.eKey.wasPressedThisFrame);
        player.isClimbingLadder = false;
        player.inSpecialInteractAnimation = false;
    }
}
