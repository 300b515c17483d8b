using MMO.Battle;
using MMO.Core;
using MMO.Gameplay;
using MMO.UI;
using UnityEngine;
using static MMO.Host.Build;

namespace MMO.Host
{
    /// <summary>
    /// The village's battle parts: two encounter zones (weak 公鸡 at the right (11, 1), strong 大黄狗 at
    /// the bottom right (11, -5); standing in one for its delay loads BattleScene) and the cook's rat spawner
    /// (bottom left) with the rat prefab and its RatDialog prefab. The zones and the rat area lie at
    /// z = 1, behind the village's clickable objects (z = 0), so clicks reach the rat and NPCs.
    /// They are root objects after the PlayerSpawner, so the hero exists when their Start runs
    /// (EncounterManager places it on the way back from a battle).
    /// </summary>
    public static partial class GameScene
    {
        [SceneBuilder(Name, Order = 30)]
        static void BuildBattle()
        {
            // A lost battle sends the hero back here: the village's default spawn.
            Transform respawn = GameObject.Find("PlayerSpawner").transform;

            Zone("EncounterZone", 11f, 1f, 6f, 4f, respawn, Monster("公鸡", 50, 8, 3, 4, "啄击", "鸡鸣"));
            Zone("DogZone", 11f, -5f, 6f, 4f, respawn, Monster("大黄狗", 120, 60, 10, 12, "撕咬", "狂吠"));

            GameObject area = World("CookRatArea", -10f, -4f);
            area.transform.position = new Vector3(-10f, -4f, 1f);
            Box(area, 5f, 3f, trigger: true);
            var spawner = area.AddComponent<CookRatSpawner>();
            spawner.ratPrefab = RatPrefab();
        }

        /// <summary>An encounter zone of w x h at (x, y), z = 1; a lost battle lands the hero at respawn.</summary>
        internal static void Zone(string name, float x, float y, float w, float h, Transform respawn, MonsterData monster)
        {
            GameObject zone = World(name, x, y);
            zone.transform.position = new Vector3(x, y, 1f);
            Sprite(zone, "encounter_grass");
            Box(zone, w, h, trigger: true);
            var encounter = zone.AddComponent<EncounterManager>();
            encounter.monsters = new[] { monster };
            encounter.spawnPointAnchor = respawn;
        }

        internal static MonsterData Monster(string name, int hp, int attack, int defense, int speed, string normal, string magic)
        {
            var m = ScriptableObject.CreateInstance<MonsterData>();
            m.name = name;
            m.monsterName = name;
            m.monsterSprite = BattleArt("monster_" + name, 8f);
            m.maxHp = hp;
            m.attack = attack;
            m.defense = m.magicDefense = defense;
            m.speed = speed;
            m.normalSkillName = normal;
            m.magicSkillName = magic;
            return m;
        }

        /// <summary>A blank placeholder sprite drawn size x size world units (battle art is big: the battle camera shows 160 x 90).</summary>
        static Sprite BattleArt(string name, float size)
        {
            Sprite blank = Blank(name);
            Sprite s = UnityEngine.Sprite.Create(blank.texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 4f / size);
            s.name = name;
            return s;
        }

        /// <summary>
        /// The rat: sprite, collider, NpcInteraction (its interact distance) and CookTaskRat, whose
        /// level-1 numbers are the rat asset's own (its header says level 1 = the asset's values).
        /// </summary>
        static GameObject RatPrefab()
        {
            MonsterData data = Monster("老鼠", 40, 35, 5, 8, "啃咬", "偷袭");
            GameObject rat = Prefab("Rat");
            Sprite(rat, "rat");
            Box(rat, 1f, 1f);
            rat.AddComponent<NpcInteraction>().npcName = "老鼠";
            var cookRat = rat.AddComponent<CookTaskRat>();
            cookRat.ratData = data;
            cookRat.ratDialogPrefab = RatDialogPrefab();
            cookRat.hpBase = data.maxHp;
            cookRat.atkBase = data.attack;
            cookRat.defBase = data.defense;
            cookRat.spdBase = data.speed;
            return rat;
        }

        /// <summary>The fight-or-leave popup (RatDialogPanel finds FightButton and LeaveButton by name).</summary>
        static GameObject RatDialogPrefab()
        {
            GameObject dialog = Prefab("RatDialog", typeof(RectTransform));
            ((RectTransform)dialog.transform).sizeDelta = new Vector2(640f, 320f);
            dialog.AddComponent<UnityEngine.UI.Image>().sprite = Blank("dialog_background");
            Text("Message", dialog.transform, "一只老鼠叼着调料跑了！", 0, 80, 600, 60);
            Button("FightButton", dialog.transform, "哪里跑", -130, -80, 200, 70);
            Button("LeaveButton", dialog.transform, "离开", 130, -80, 200, 70);
            dialog.AddComponent<RatDialogPanel>();
            return dialog;
        }
    }
}
