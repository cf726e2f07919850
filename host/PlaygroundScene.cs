// Stands in for the standalone raccoon scene files: RaccoonEnvironment with the player rig, and the environment scene it loads.
namespace RaccoonHeist.Host
{
    using UnityEngine;

    public static class PlaygroundScene
    {
        public const string PlaygroundPath = "Assets/Scenes/Playground.unity";
        public const string EnvironmentPath = "Assets/Scenes/PlaygroundEnvironment.unity";

        /// <summary>Registers the playground first (build index 0) and the environment it loads additively.</summary>
        public static void Register()
        {
            EngineHost.RegisterScene(PlaygroundPath, BuildPlayground);
            EngineHost.RegisterScene(EnvironmentPath, BuildEnvironment);
        }

        static void BuildPlayground()
        {
            var environment = new GameObject("Raccoon Environment").AddComponent<RaccoonEnvironment>();
            var rig = Object.Instantiate(Prefabs.RaccoonRig());
            rig.transform.position = Level.Spawns[0];
            GameScene.Set(environment, "environmentScene", EnvironmentPath);
            GameScene.Set(environment, "playerRig", rig);
        }

        /// <summary>The heist level's geometry, with a camera and listener of its own that the playground switches off.</summary>
        static void BuildEnvironment()
        {
            var geometry = new GameObject("Level").transform;
            foreach (var box in Level.Boxes)
            {
                var go = new GameObject(box.Name);
                go.transform.SetParent(geometry, false);
                go.transform.position = box.Center;
                go.AddComponent<BoxCollider>().size = box.Extents * 2f;
            }

            var view = new GameObject("Environment Camera");
            view.transform.position = new Vector3(0f, 14f, -26f);
            view.AddComponent<Camera>();
            view.AddComponent<AudioListener>();
        }
    }
}
