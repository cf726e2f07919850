using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace RaccoonHeist
{
    /// <summary>
    /// Lifts an existing arena into the prefab runtime: the environment supplies scene lighting
    /// and camera, while one fresh animal prefab provides the visible body and camera target.
    /// </summary>
    [DefaultExecutionOrder(-300)]
    public sealed class RaccoonEnvironment : MonoBehaviour
    {
        [SerializeField] private string environmentScene = "Assets/Scenes/City.unity";
        [SerializeField] private GameObject playerRig;

        private void Awake()
        {
            // Kept inactive until the environment has loaded, so the player never starts without
            // scenery or colliders.
            if (playerRig != null) playerRig.SetActive(false);
        }

        private IEnumerator Start()
        {
            if (playerRig == null || string.IsNullOrWhiteSpace(environmentScene))
            {
                Debug.LogError("RaccoonEnvironment requires an environment scene and a player rig.", this);
                yield break;
            }

            // A scene that is already loaded, for example open in the editor, is reused instead of
            // loaded a second time.
            Scene environment = SceneManager.GetSceneByPath(environmentScene);
            if (!environment.isLoaded)
            {
                if (!Application.CanStreamedLevelBeLoaded(environmentScene))
                {
                    Debug.LogError($"Add the configured raccoon environment scene to Build Settings: {environmentScene}", this);
                    yield break;
                }
                yield return SceneManager.LoadSceneAsync(environmentScene, LoadSceneMode.Additive);
                environment = SceneManager.GetSceneByPath(environmentScene);
            }

            // A scene authored as a player start usually carries its own camera and listener.
            // Keep only those source components disabled; the loaded environment still contributes
            // geometry, lighting, ambience, metrics, and authored colliders.
            foreach (GameObject root in environment.GetRootGameObjects())
            {
                foreach (Camera camera in root.GetComponentsInChildren<Camera>(true)) camera.enabled = false;
                foreach (AudioListener listener in root.GetComponentsInChildren<AudioListener>(true)) listener.enabled = false;
            }
            // The environment becomes active so its lighting settings apply and new objects are
            // created in it.
            SceneManager.SetActiveScene(environment);

            // Pushes transform changes into physics before the player activates, so its first
            // ground checks see the loaded colliders.
            Physics.SyncTransforms();
            playerRig.SetActive(true);
        }
    }
}
