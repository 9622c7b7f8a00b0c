/*
 * Stand-in for the game (Valheim): its environment and front-end singletons (the environment
 * manager with the sun and the weather particles, the HUD's loading screen, the game's respawn
 * wait, the flashing-lights setting) and the small helpers the plugin asks, with plain bodies that
 * do the game's visible part. Not the game.
 */
using UnityEngine;

public static class Utils
{
    /// <summary>The camera the game renders with: the stand-in's main camera.</summary>
    public static Camera GetMainCamera() => Camera.main;

    /// <summary>A name hash that stays the same from run to run (FNV-1a).</summary>
    internal static int StableHash(string text)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in text ?? "") { h ^= c; h *= 16777619; }
            return (int)h;
        }
    }

    /// <summary>The object's name without the "(Clone)" marks that Instantiate adds.</summary>
    internal static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        while (name.EndsWith("(Clone)")) name = name.Substring(0, name.Length - "(Clone)".Length).TrimEnd();
        return name;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    /// <summary>The sun (or moon): the directional light.</summary>
    public Light m_dirLight;
    /// <summary>The particle systems of the current weather.</summary>
    private GameObject[] m_currentPSystems;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Changes the weather's particle systems: the old ones stop, the new ones start (for the host).</summary>
    public void SetWeatherParticles(GameObject[] psystems)
    {
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, false);
        m_currentPSystems = psystems;
        if (m_currentPSystems != null) SetParticleArrayEnabled(m_currentPSystems, true);
    }

    private void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        foreach (GameObject go in psystems)
        {
            if (go == null) continue;
            go.SetActive(enabled);
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                if (enabled) ps.Play();
                else ps.Stop();
        }
    }
}

public class Hud : MonoBehaviour
{
    /// <summary>Seconds the loading screen takes to fade in or out.</summary>
    private const float FadeDuration = 1f;

    public static Hud instance;
    public CanvasGroup m_loadingScreen;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>
    /// As the game: the loading screen shows and fades in while there is no spawned local player,
    /// the player teleports or waits to respawn; otherwise it fades out and then hides.
    /// </summary>
    private void Update()
    {
        if (m_loadingScreen == null) return;
        Player player = Player.m_localPlayer;
        bool show = player == null || !player.m_spawned || player.IsTeleporting() || (Game.instance != null && Game.instance.WaitingForRespawn());
        GameObject screen = m_loadingScreen.gameObject;
        if (show && screen != gameObject) screen.SetActive(true);
        m_loadingScreen.alpha = Mathf.MoveTowards(m_loadingScreen.alpha, show ? 1f : 0f, Time.deltaTime / FadeDuration);
        if (!show && m_loadingScreen.alpha <= 0f && screen != gameObject) screen.SetActive(false);
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    /// <summary>Set while the player is dead and the world waits to spawn them again.</summary>
    public bool m_waitingForRespawn;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool WaitingForRespawn() => m_waitingForRespawn;
}

public class Settings : MonoBehaviour
{
    public static bool ReduceFlashingLights;
}
