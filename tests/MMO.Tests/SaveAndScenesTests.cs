/*
 * Checks persistence and scene rules without the text host. It calls SaveSystem against the
 * per-test DataPath and builds GameManager objects by hand. It drives the engine with EngineHost
 * frames and checks the click dispatcher and InstanceSceneTable directly. Saves go through
 * SaveCharacter or SaveAccount and are read back with LoadAccount. Each account lives in
 * accounts/<name>.json, next to its .bak copy and a player_names.json index.
 */
using System.IO;
using MMO.Auth;
using MMO.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MMO.Tests
{
    public class SaveAndScenesTests : GameTest
    {
        /// <summary>
        /// Path of the "local" account's save file; the backup and any set-aside bad copies use
        /// this name plus a suffix.
        /// </summary>
        string AccountFile => Path.Combine(DataPath, "accounts", "local.json");

        static PlayerData Hero(string name, int silver = 0)
        {
            return new PlayerData { playerName = name, silver = silver };
        }

        /// <summary>The session character select leaves behind, then the GameManager that adopts it.</summary>
        static GameManager EnterGame(int slot, PlayerData hero)
        {
            // The session is filled in before AddComponent because Unity runs Awake inside
            // AddComponent, and the new manager adopts PendingPlayer then.
            AccountSession.SetCurrentAccount("local");
            AccountSession.SetCurrentCharacter(slot);
            AccountSession.PendingPlayer = hero;
            return new GameObject("GameManager").AddComponent<GameManager>();
        }

        [Fact]
        public void CharacterSavedIntoASlotComesBackFromAnEncryptedFile()
        {
            // Saving into slot 3 also records it as the last played slot. Slot 0 was never
            // written, so it reports not created.
            SaveSystem.SaveCharacter("local", 3, Hero("小明", 42));
            string raw = File.ReadAllText(AccountFile);
            // Files begin with the "ENC1:" marker and hold no readable character name.
            Assert.StartsWith("ENC1:", raw);
            Assert.DoesNotContain("小明", raw);
            AccountData account = SaveSystem.LoadAccount("local");
            Assert.Equal(3, account.lastPlayedSlot);
            Assert.Equal(42, account.GetCharacter(3).silver);
            Assert.False(account.IsSlotCreated(0));
        }

        [Fact]
        public void CorruptMainFileIsRecoveredFromTheBackup()
        {
            SaveSystem.SaveCharacter("local", 0, Hero("甲", 1));
            SaveSystem.SaveCharacter("local", 0, Hero("甲", 2));   // the first save becomes .bak
            // The main file keeps its marker but its content cannot be read, so loading falls back
            // to the .bak copy (silver 1).
            File.WriteAllText(AccountFile, "ENC1:garbage");
            Assert.Equal(1, SaveSystem.LoadAccount("local").GetCharacter(0).silver);
            // The unreadable file is not deleted but set aside under a "local.json.bad_" name.
            Assert.NotEmpty(Directory.GetFiles(Path.GetDirectoryName(AccountFile), "local.json.bad_*"));
            // The recovered copy was written back as the main file.
            Assert.Equal(1, SaveSystem.LoadAccount("local").GetCharacter(0).silver);
        }

        [Fact]
        public void NamesAreTakenFromTheIndexAndFromSavedCharacters()
        {
            Assert.False(SaveSystem.IsPlayerNameTaken("阿花"));
            SaveSystem.RegisterPlayerName("阿花");
            Assert.True(SaveSystem.IsPlayerNameTaken("阿花"));
            // The name registered by a save must be found even with the index file gone, so the
            // check also scans saved characters.
            SaveSystem.SaveCharacter("other", 0, Hero("小黑"));
            File.Delete(Path.Combine(DataPath, "player_names.json"));
            Assert.True(SaveSystem.IsPlayerNameTaken("小黑"));
            // An empty name counts as taken, so it can never be chosen.
            Assert.True(SaveSystem.IsPlayerNameTaken(""));
        }

        [Fact]
        public void ResetLocalSaveWipesTheSavesAndStopsSaving()
        {
            // Two saves leave both a main file and a .bak, so the reset has more than one file to
            // remove.
            SaveSystem.SaveCharacter("local", 0, Hero("甲"));
            SaveSystem.SaveCharacter("local", 0, Hero("甲"));
            SaveSystem.RegisterPlayerName("甲");
            try
            {
                // Reset empties the accounts folder, deletes the name index and writes
                // no_adopt.flag. Saving is then switched off: the next save writes nothing and
                // LoadAccount returns null.
                Assert.True(SaveSystem.ResetLocalSave("local"));
                Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(AccountFile)));
                Assert.False(File.Exists(Path.Combine(DataPath, "player_names.json")));
                Assert.True(File.Exists(Path.Combine(DataPath, "no_adopt.flag")));
                SaveSystem.SaveCharacter("local", 1, Hero("乙"));
                Assert.Null(SaveSystem.LoadAccount("local"));
            }
            finally
            {
                // SuppressSave lasts for the whole process; the other tests need saving back.
                typeof(SaveSystem).GetProperty("SuppressSave").GetSetMethod(true).Invoke(null, new object[] { false });
            }
        }

        [Fact]
        public void PlayIsSavedPeriodicallyAndOnQuit()
        {
            GameManager gm = EnterGame(0, Hero("小明"));
            gm.Player.gold = 5;
            // Advancing game time past autoSaveInterval triggers the periodic save, so gold 5 is
            // already on disk.
            EngineHost.Advance(gm.autoSaveInterval + 1f);
            Assert.Equal(5, SaveSystem.LoadAccount("local").GetCharacter(0).gold);
            gm.Player.gold = 9;
            // Quitting saves once more, which picks up the later change (gold 9).
            Application.Quit();
            Assert.Equal(9, SaveSystem.LoadAccount("local").GetCharacter(0).gold);
        }

        [Fact]
        public void GameManagerAndPlayerOutliveSceneLoadsAndLaterCopiesLeave()
        {
            AccountSession.SetCurrentAccount("local");
            AccountSession.SetCurrentCharacter(0);
            AccountSession.PendingPlayer = Hero("小明");
            // Each scene's builder makes its own GameManager, so loading hmxjScene creates a
            // second copy that must give way to the first.
            EngineHost.RegisterScene("Game Scene", () => new GameObject("GameManager").AddComponent<GameManager>());
            EngineHost.RegisterScene("hmxjScene", () => new GameObject("GameManager").AddComponent<GameManager>());
            EngineHost.LoadFirstScene("Game Scene");
            GameManager first = GameManager.Instance;
            PlayerData hero = first.Player;

            first.LoadScene("hmxjScene");
            EngineHost.Frame();
            // Two frames run after the load before anything is checked.
            EngineHost.Frame();

            Assert.Equal("hmxjScene", SceneManager.GetActiveScene().name);
            Assert.Same(first, GameManager.Instance);
            Assert.Same(hero, GameManager.Instance.Player);
            // The first manager and its player object survive the load, and only one GameManager
            // is left.
            Assert.Single(Object.FindObjectsOfType<GameManager>());
        }

        [Fact]
        public void RegistrationIdsStayUniqueAcrossRestarts()
        {
            AccountSession.SetCurrentAccount("local");
            SaveSystem.SaveCharacter("local", 0, new PlayerData { playerName = "老号", registrationId = 7 });
            // New ids continue after the highest saved one (7), giving 8 and then 9.
            Assert.Equal(8, GameManager.GenerateNewRegistrationId());
            Assert.Equal(9, GameManager.GenerateNewRegistrationId());
            EngineHost.Reset();   // a restart: only the files remain
            // After a reset only the files remain, yet the next id is 10, so the last handed-out
            // id was kept on disk.
            Assert.Equal(10, GameManager.GenerateNewRegistrationId());
        }

        [Fact]
        public void AClickOnAnNpcIsTakenWithoutASecondMouseDownAndGroundIsNot()
        {
            // Camera at z = -10 looking at the origin: the clickable NPC sits at the origin and
            // the Mute object 3 units to its right.
            var cam = new GameObject("Main Camera").AddComponent<Camera>();
            cam.transform.position = new Vector3(0f, 0f, -10f);
            var npc = new GameObject("Npc");
            npc.AddComponent<BoxCollider2D>();
            npc.AddComponent<NpcInteraction>();   // no dialog prefab: a click it received would log an error
            var mute = new GameObject("Mute");   // an NPC script that doesn't take clicks
            mute.transform.position = new Vector3(3f, 0f, 0f);
            mute.AddComponent<BoxCollider2D>();
            mute.AddComponent<MMO.Gameplay.VillagerNPC>();
            // Console output is captured so the absence of the click log line can be checked
            // afterwards.
            var log = new StringWriter();
            TextWriter console = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                // The test takes the screen centre (960, 540) as the origin and 108 screen pixels
                // as one world unit. The first point therefore hits the NPC, and 960 + 3 × 108
                // hits Mute, whose script takes no clicks, so it reports false.
                Assert.True(ClickInteractDispatcher.TryDispatch(new Vector2(960f, 540f)));
                Assert.False(ClickInteractDispatcher.TryDispatch(new Vector2(960f + 3f * 108f, 540f)));
                // A point over empty ground hits no collider and is not taken.
                Assert.False(ClickInteractDispatcher.TryDispatch(new Vector2(100f, 100f)));
            }
            finally { System.Console.SetOut(console); }
            Assert.DoesNotContain("NPC点击", log.ToString());
        }

        [Fact]
        public void OnlyTk1AndTk2AreDungeonLevelsAndHmxjIsTheHall()
        {
            Assert.True(InstanceSceneTable.IsInstance("tk1"));
            Assert.True(InstanceSceneTable.IsInstance("tk2"));
            Assert.False(InstanceSceneTable.IsInstance("hmxjScene"));
            Assert.False(InstanceSceneTable.IsInstance("Game Scene"));
            Assert.True(InstanceSceneTable.IsHall("hmxjScene"));
            Assert.False(InstanceSceneTable.IsHall("tk1"));
        }

        [Fact]
        public void ACharacterSavedInADungeonLevelResumesInTheHall()
        {
            // The resume scene is the hall when the saved scene is a level or the hall, and the
            // given default when the saved scene is empty.
            Assert.Equal("hmxjScene", InstanceSceneTable.GetEnterSceneName("tk2", "Game Scene"));
            Assert.Equal("Game Scene", InstanceSceneTable.GetEnterSceneName("", "Game Scene"));
            Assert.Equal("hmxjScene", InstanceSceneTable.GetEnterSceneName("hmxjScene", "Game Scene"));
        }
    }
}
