// Stand-in for the game (assembly_valheim): the player camera.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public float m_minDistance = 1f;
    public float m_maxDistance = 6f;
    public float m_maxDistanceBoat = 6f;
    private float m_distance = 4f;
    private bool m_freeFly;

    private void Awake() => instance = this;

    private void OnDestroy() => instance = null;

    private void LateUpdate() => UpdateCamera(Time.unscaledDeltaTime);

    public static bool InFreeFly() => instance && instance.m_freeFly;

    /// <summary>
    /// Only places the camera behind the player here; the game's camera also turns and zooms.
    /// </summary>
    private void UpdateCamera(float dt)
    {
        Player player = Player.m_localPlayer;
        if (!player) return;
        float maxDistance = player.GetControlledShip() != null ? m_maxDistanceBoat : m_maxDistance;
        m_distance = Mathf.Clamp(m_distance, m_minDistance, maxDistance);
        if (player.IsDead()) return;
        transform.position = player.transform.position - player.transform.forward * m_distance + Vector3.up * 2f;
    }
}
