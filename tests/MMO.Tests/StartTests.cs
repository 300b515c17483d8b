/*
 * Plays the start-up flow through the text host and checks snippets of the "show" dump, which
 * prints each object as name, tags and position. Covered in turn: boot, login, character select
 * and create, the village HUD and toasts, walking, quitting and resuming, the single-instance lock
 * and the settings panel. SaveHero writes a ready account before Boot, so a test can start from a
 * saved character. Boot takes the single-instance lock, and Dispose releases it so the next test's
 * Boot can take it again.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MMO.Core;
using MMO.UI;
using Xunit;

namespace MMO.Tests
{
    using Host = MMO.Host.Host;        // inside MMO.*, "Host" alone names the namespace MMO.Host
    using GameScene = MMO.Host.GameScene;

    /// <summary>Issue 4, one test a job: start, select, create, village HUD, walk, resume, one copy, settings.</summary>
    public class StartTests : GameTest
    {
        /// <summary>
        /// Runs each command line through the host and joins the returned text.
        /// </summary>
        static string Play(params string[] lines) => string.Concat(lines.Select(Host.Run));

        /// <summary>The local account with one character, as the game saves it.</summary>
        static void SaveHero(int slot, string name, int level, string scene = "", float x = 0, float y = 0)
        {
            // Adds to an existing local account or creates one, so several calls can fill several
            // slots.
            AccountData account = SaveSystem.LoadAccount("local") ?? AccountData.CreateNew("local");
            var p = new PlayerData { playerName = name, characterId = 0, level = level, posScene = scene, posX = x, posY = y };
            // InitByLevel is called before saving, so the stored character carries the values of
            // its level.
            p.InitByLevel();
            account.SetCharacter(slot, p);
            // Marking the slot as last played makes the select screen highlight it at once, which
            // EnterVillage relies on.
            account.lastPlayedSlot = slot;
            SaveSystem.SaveAccount(account);
            // The name is registered too, as creating the character would do.
            SaveSystem.RegisterPlayerName(name);
        }

        /// <summary>
        /// Enters with whatever slot the select screen highlights, so it needs a saved last-played
        /// slot.
        /// </summary>
        static string EnterVillage() => Play("click LoginButton", "click EnterGameButton");

        public override void Dispose()
        {
            SingleInstanceGuard.Release();
            base.Dispose();
        }

        [Fact]
        public void Job1_LoginShowsStartAndVersion_ClickOrEnterOpensSelect()
        {
            Host.Boot();
            string screen = Play("show");
            // In the show dump a button's label appears on an indented child line below it.
            Assert.Contains("LoginButton  [button]\n        Text  \"开始游戏\"", screen);
            Assert.Contains("VersionText  \"v0.1.0\"", screen);
            Assert.Contains("[CharacterSelectScene]", Play("click LoginButton", "show"));
            Host.Boot();
            // A fresh boot checks that the Return key opens character select as the button does.
            Assert.Contains("[CharacterSelectScene]", Play("key Return", "show"));
        }

        [Fact]
        public void Job2_SelectShowsEmptySlots_CreateBack_AndEntersTheSavedScene()
        {
            Host.Boot();
            Play("click LoginButton");
            // Counting the pieces between empty-slot name texts gives six slots, all shown as
            // empty.
            Assert.Equal(6, Play("show CharacterSelectPanel").Split("NameText  \"空\"").Length - 1);
            Assert.Contains("该槽位为空，请先创建角色", Play("click Slot1", "show TipText"));
            Assert.Contains("[CreateCharacterScene]", Play("click CreateButton", "show"));
            Assert.Contains("[CharacterSelectScene]", Play("click BackButton", "show"));
            Assert.Contains("[LoginScene]", Play("click BackButton", "show"));

            // Slot index 2 is shown as Slot3, so slot objects are numbered from 1.
            SaveHero(2, "阿福", 3, "Game Scene", 4f, 1f);
            Play("click LoginButton");
            string slot = Play("show Slot3");
            Assert.Contains("NameText  \"阿福\"", slot);
            Assert.Contains("InfoText  \"Lv.3\"", slot);
            Assert.Contains("Highlight", slot);                          // selected at once
            // The hero appears at the saved position (4, 1) in the saved scene.
            Assert.Contains("Boy  <hero_boy>  @(4, 1)", Play("click Slot3", "click EnterGameButton", "show Boy"));
        }

        [Fact]
        public void Job3_CreateRefusesNoLookEmptyOrTakenName_ThenSavesAndEntersTheVillage()
        {
            // Registering the one-character name beforehand is what makes the later taken-name
            // message appear.
            SaveSystem.RegisterPlayerName("阿");
            Host.Boot();
            Play("click LoginButton", "click CreateButton");
            Assert.Contains("请先选择形象", Play("click EnterGameButton", "show TipText"));
            Assert.Contains("GirlPortrait  <girl_idle_0>", Play("click GirlThumb", "show CreateCharacterPanel"));
            Assert.Contains("请输入角色名", Play("click EnterGameButton", "show TipText"));
            Assert.Contains("已有玩家叫「阿」", Play("type NameInput 阿", "click EnterGameButton", "show TipText"));
            // Spaces and punctuation are dropped as typed; the field stops at 12.
            Assert.Contains("Text  \"阿福ok12345678\"", Play("type NameInput 福 ok!12345678999", "show NameInput"));
            string village = Play("click EnterGameButton", "show");
            Assert.Contains("Girl  <hero_girl>", village);
            Assert.Contains("NameText  \"阿福ok12345678\"", village);
            Assert.Equal("阿福ok12345678", SaveSystem.LoadAccount("local").GetCharacter(0).playerName);
            Assert.True(SaveSystem.IsPlayerNameTaken("阿"));   // the name checks kept the registered name
        }

        [Fact]
        public void Job4_HudShowsTheCharacter_BarTooltip_Clock_ToastsOneAtATime()
        {
            SaveHero(0, "阿福", 3);
            Host.Boot();
            string hud = EnterVillage() + Play("show PlayerHUD");
            Assert.Contains("NameText  \"阿福\"", hud);
            Assert.Contains("LevelText  \"Lv.3\"", hud);
            // A new character's health bar is full (value 1 on a 0..1 slider).
            Assert.Contains("HpBar  [slider 1 of 0..1]", hud);
            Assert.DoesNotContain("测试勇者", hud);
            PlayerData p = GameManager.Instance.Player;
            Assert.Contains($"气血 {p.currentHp} / {p.MaxHp}", Play("hover HpBar", "show TooltipPanel"));
            Assert.Contains($"饱腹 {p.currentHunger} / {p.maxHunger}", Play("hover HungerBar", "show TooltipPanel"));

            // The clock's text is the part between the first pair of quotes in its dump line.
            string Clock() => Play("show ClockText").Split('"')[1];
            string before = Clock();
            // The clock follows wall time, so real time must pass as well as game time before it
            // changes.
            Thread.Sleep(1100);
            Play("wait 1.1");
            Assert.NotEqual(before, Clock());

            BattleRewardHUD.ShowMessage("第一条");
            BattleRewardHUD.ShowMessage("第二条");
            // Toasts show one at a time for 3 s each: the first after 0.1 s, the second 3 s later,
            // and none after another 3.1 s.
            Assert.Contains("RewardText  \"第一条\"", Play("wait 0.1", "show BattleRewardHUD"));
            Assert.Contains("RewardText  \"第二条\"", Play("wait 3", "show BattleRewardHUD"));
            Assert.DoesNotContain("RewardText", Play("wait 3.1", "show BattleRewardHUD"));

            // The HUD switched off and on again while a toast shows: that toast ends, the next follows.
            BattleRewardHUD.ShowMessage("第三条");
            BattleRewardHUD.ShowMessage("第四条");
            var toasts = Host.Find("BattleRewardHUD");
            Play("wait 0.1");
            toasts.SetActive(false);
            toasts.SetActive(true);
            Assert.Contains("RewardText  \"第四条\"", Play("wait 3.1", "show BattleRewardHUD"));
        }

        [Fact]
        public void Job5_ClickatWalksTheHeroThere_ClampedToTheVillage()
        {
            SaveHero(0, "阿福", 1);
            Host.Boot();
            EnterVillage();
            Assert.Contains("Boy  <hero_boy>  @(0, -1)", Play("show Boy"));
            Assert.Contains("Boy  <hero_boy>  @(-1, -4)", Play("clickat -1 -4", "wait 2", "show Boy"));
            // A target far above the village is clamped to GameScene.Max.y on the way.
            Assert.Contains($"Boy  <hero_boy>  @(-1, {GameScene.Max.y})", Play("clickat -1 30", "wait 10", "show Boy"));
        }

        [Fact]
        public void Job6_QuitSavesEncrypted_AndTheHeroResumesWhereItStopped()
        {
            SaveHero(0, "阿福", 4);
            Host.Boot();
            EnterVillage();
            // The quit command saves and stops the host, which Host.Quit reports.
            Play("clickat -1 -4", "wait 2", "quit");
            Assert.True(Host.Quit);
            string save = Path.Combine(DataPath, "accounts", "local.json");
            Assert.StartsWith("ENC1:", File.ReadAllText(save));
            // The save is encrypted and a .bak copy is written beside it.
            Assert.True(File.Exists(save + ".bak"));

            Host.Boot();
            string village = EnterVillage() + Play("show");
            // A new boot resumes at the spot the hero walked to and keeps level 4.
            Assert.Contains("Boy  <hero_boy>  @(-1, -4)", village);
            Assert.Contains("LevelText  \"Lv.4\"", village);
        }

        [Fact]
        public void Job7_ASecondCopyOnTheSameDataQuitsAtBoot()
        {
            // Releases any lock a previous test may hold, so that this process's Boot takes it as
            // the first copy.
            SingleInstanceGuard.Release();
            Host.Boot();                                          // the first copy holds the lock
            var start = new ProcessStartInfo("dotnet", "\"" + typeof(Host).Assembly.Location + "\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            // The second process is pointed at the same data folder through this environment
            // variable, so both compete for one lock.
            start.Environment["PERSISTENT_DATA_PATH"] = DataPath;
            using (Process second = Process.Start(start))
            {
                second.StandardInput.WriteLine("show");
                // Closing stdin after one command lets the second copy reach end of input even if
                // it reads commands.
                second.StandardInput.Close();
                string output = second.StandardOutput.ReadToEnd();
                Assert.True(second.WaitForExit(30000));
                Assert.Contains("[单实例] 已有实例运行中，本次启动退出。", output);
                // The second copy prints the single-instance message and exits before echoing any
                // command; it gets up to 30 s to exit.
                Assert.DoesNotContain("> show", output);
            }
            // The first copy is unaffected and still plays.
            Assert.False(Host.Quit);
            Assert.Contains("[CharacterSelectScene]", Play("click LoginButton", "show"));
        }

        [Fact]
        public void Job8_SettingsOpens_ExitQuits_ResetAsksThenDeletesAndQuits()
        {
            SaveHero(0, "阿福", 1);
            Host.Boot();
            EnterVillage();
            // The reset button exists only once the settings panel is opened.
            Assert.DoesNotContain("ResetSaveButton", Play("show"));
            Assert.Contains("ResetSaveButton", Play("click SettingsButton", "show SettingsPanel"));
            Play("click ExitButton");
            Assert.True(Host.Quit);

            Host.Boot();
            EnterVillage();
            // The first click arms the reset. Closing the panel and waiting 11 s lets that ask run
            // out, so the reopened button shows its normal label again.
            Play("click SettingsButton", "click ResetSaveButton", "click SettingsPanel/CloseButton", "wait 11", "click SettingsButton");
            Assert.Contains("Text  \"重置本地存档\"", Play("show ResetSaveButton"));   // the ask ran out while closed
            Assert.Contains("Text  \"确认清空？\"", Play("click ResetSaveButton", "show ResetSaveButton"));
            Assert.False(Host.Quit);
            // A second click within the ask confirms: the saves are deleted and the game quits.
            Play("click ResetSaveButton");
            PropertyInfo suppress = typeof(SaveSystem).GetProperty("SuppressSave");
            try
            {
                Assert.True(Host.Quit);
                Assert.False(File.Exists(Path.Combine(DataPath, "accounts", "local.json")));
                Assert.False(File.Exists(Path.Combine(DataPath, "accounts", "local.json.bak")));
            }
            finally { suppress.SetValue(null, false); }           // a new process starts saving again
        }
    }
}
