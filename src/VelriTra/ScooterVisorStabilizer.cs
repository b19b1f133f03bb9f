/*
 * Holds the local rider's visor at a fixed pose relative to the gameplay camera while a scooter is
 * mounted. On the first usable frame, and whenever the visor or camera object changes, it records
 * the visor's camera-space position and rotation and its local transform. Every LateUpdate after
 * that it writes the camera-relative pose and the scale back. It removes itself when the player is
 * no longer the local rider or no scooter is mounted, and OnDestroy restores the recorded local
 * pose.
 */
using GameNetcodeStuff;
using UnityEngine;
namespace VelriTra;
[DefaultExecutionOrder(2900)]
public sealed class ScooterVisorStabilizer : MonoBehaviour
{
    PlayerControllerB _player;
    Transform _visor;
    Transform _camera;
    Vector3 _relativePosition;
    Quaternion _relativeRotation;
    Vector3 _originalScale;
    Vector3 _originalLocalPosition;
    Quaternion _originalLocalRotation;
    bool _captured;
    bool _warned;
    void Awake() => _player = GetComponent<PlayerControllerB>();
    void LateUpdate()
    {
        if (_player == null || _player != ScooterPlugin.LocalRider || ScooterPlugin.MountedScooter == null) { Destroy(this); return; }
        var visor = _player.localVisor;
        var camera = _player.gameplayCamera == null ? null : _player.gameplayCamera.transform;
        // If the camera is under the visor, moving the visor would also move the camera, so the
        // component only warns once and does nothing.
        if (visor == null || camera == null || camera.IsChildOf(visor)) { if (!_warned) { _warned = true; ScooterPlugin.Log.LogWarning("[SCOOTER VISOR 036] localVisor/camera unavailable; no stabilization."); } return; }
        // Recaptures whenever the visor or camera object is replaced, so the offsets always match
        // the current pair.
        if (!_captured || visor != _visor || camera != _camera)
        {
            _visor = visor; _camera = camera; _relativePosition = camera.InverseTransformPoint(visor.position);
            _relativeRotation = Quaternion.Inverse(camera.rotation) * visor.rotation;
            _originalScale = visor.localScale; _originalLocalPosition = visor.localPosition; _originalLocalRotation = visor.localRotation;
            _captured = true; ScooterPlugin.Log.LogInfo("[SCOOTER VISOR 036] Camera-relative helmet mask stabilized.");
        }
        // localVisor is a camera child; restore the captured relative pose after camera-mount animation.
        _visor.position = _camera.TransformPoint(_relativePosition);
        _visor.rotation = _camera.rotation * _relativeRotation;
        _visor.localScale = _originalScale;
    }
    void OnDestroy()
    {
        if (!_captured || _visor == null) return;
        _visor.localPosition = _originalLocalPosition; _visor.localRotation = _originalLocalRotation; _visor.localScale = _originalScale;
    }
}
