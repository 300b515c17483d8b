using MMO.Core;
using MMO.Gameplay;
using UnityEngine;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// "Game Scene", the village. This file builds the base (Order 0): camera, GameManager,
    /// UISceneLoader, the PlayerSpawner with the three hero prefabs, the village boundary and the
    /// landing point. Later parts (NPCs, encounter zone, ...) go in their own files as
    /// <c>partial class GameScene</c> with a <c>[SceneBuilder(GameScene.Name, Order = 10..)]</c> static
    /// method; they run after this one in the same build and may use the objects below.
    /// </summary>
    public static partial class GameScene
    {
        public const string Name = "Game Scene";

        /// <summary>The village's bounds (world units); the hero is clamped to them.</summary>
        public static readonly Vector2 Min = new Vector2(-15f, -8f), Max = new Vector2(15f, 8f);

        // The objects of the current build, for later parts.
        public static GameObject Map { get; private set; }            // parent of NPCs and props

        [SceneBuilder(Name, Order = 0)]
        static void Base()
        {
            MainCamera(0f, 0f, 8.5f);   // shows the whole village (30 x 16)
            new GameObject("GameManager").AddComponent<GameManager>();
            new GameObject("AudioManager").AddComponent<AudioManager>();
            new GameObject("UISceneLoader").AddComponent<UISceneLoader>().uiSceneName = "UIScene";
            Map = World("Map", 0f, 0f);

            // A prefab can only point at assets, so the heroes' MapPlayer points at the village
            // boundary kept as an asset of its own.
            var boundary = Prefab("VillageBoundary").AddComponent<MapBoundary>();
            boundary.minBound = Min;
            boundary.maxBound = Max;

            var spawner = World("PlayerSpawner", 0f, -1f).AddComponent<PlayerSpawner>();
            spawner.boyPrefab = Hero("Boy", "hero_boy", boundary);
            spawner.girlPrefab = Hero("Girl", "hero_girl", boundary);
            spawner.childPrefab = Hero("Child", "hero_child", boundary);

            // Where a teleport back to the village lands (PlayerSpawner's default point name).
            World("ReturnPoint", 2f, -3f).AddComponent<SpawnPoint>();
        }

        /// <summary>A hero prefab: sprite, body, click-to-walk controller, clamped to the map's boundary.</summary>
        internal static GameObject Hero(string name, string sprite, MapBoundary boundary)
        {
            GameObject hero = Prefab(name);
            Sprite(hero, sprite);
            var body = hero.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;
            var col = hero.AddComponent<CircleCollider2D>();
            col.radius = 0.3f;
            hero.AddComponent<PlayerController>();
            hero.AddComponent<MapPlayer>().mapBoundary = boundary;
            return hero;
        }
    }
}
