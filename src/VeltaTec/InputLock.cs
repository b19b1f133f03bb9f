/*
 * Takes the game's mouse and keyboard away from the local player while a page is open, and gives
 * them back afterwards. Acquire saves the player's look and move flags, then Maintain frees and
 * shows the cursor and forces both flags on. Release restores the saved flags and relocks the
 * cursor. All state is static, so repeated Acquire or Release calls do nothing until the other one
 * runs.
 */
using GameNetcodeStuff;
using UnityEngine;

namespace VeltaTec;

// 페이지가 띄워진 동안 게임의 마우스·키보드 조작을 모두 막는다.
internal static class InputLock
{
    /// <summary>
    /// Stays true for 0.3 seconds of unscaled time after Release: a release at 12.0 blocks until
    /// 12.3. The starting value of -10 keeps it false at startup.
    /// </summary>
    public static bool Blocking => _held || Time.unscaledTime - _releasedAt < 0.3f;
    static float _releasedAt = -10f;

    static bool _held;
    static PlayerControllerB _player;
    static bool _prevLook, _prevMove;

    public static void Acquire()
    {
        if (_held) return;
        _held = true;
        _player = Store.LocalPlayer;
        if (_player != null)
        {
            _prevLook = _player.disableLookInput;
            _prevMove = _player.disableMoveInput;
        }
        Maintain();
    }

    // 이미 빼앗은 자리를 들여다볼 뿐이다 — 빼앗기지 않았으면 한 줄도 하지 않는다.
    public static void Maintain()
    {
        if (!_held) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        if (_player != null)
        {
            _player.disableLookInput = true;
            _player.disableMoveInput = true;
            // Zeroing the move vector stops the player from drifting on input that was already
            // read.
            _player.moveInputVector = Vector2.zero;
        }
    }

    public static void Release()
    {
        if (!_held) return;
        _held = false;
        _releasedAt = Time.unscaledTime;
        if (_player != null)
        {
            _player.disableLookInput = _prevLook;
            _player.disableMoveInput = _prevMove;
        }
        _player = null;
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
    }
}
