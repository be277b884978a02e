/*
 * Plays short matches through GameHost to check the remaining custom abilities, the game's ability
 * list and two ModStats helpers. Match gives each player their own list of abilities and sets no
 * aim. Tests that need aim schedule an At callback at tick 290 that points the mouse at player 2's
 * position at that moment, ten ticks before the cast at 300. Press and At take absolute ticks,
 * while Step counts ticks from the current one, and most assertions pass host.Summary() as the
 * failure message.
 */
using System.Linq;
using BoplAnimePack;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class AbilityTestsB
    {
        /// <summary>Boots as the loader does and starts a match of players with these abilities (one list each).</summary>
        static GameHost Match(params string[][] abilities)
        {
            var host = new GameHost();
            host.Boot();
            // The player count is the number of lists, and player n gets list n - 1.
            host.SetPlayers(abilities.Length);
            for (int i = 0; i < abilities.Length; i++) host.SetAbilities(i + 1, abilities[i]);
            host.StartGame();
            return host;
        }

        static string[] A(params string[] names) => names;
        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);
        static PlayerPhysics Phys(int id) => P(id).Slime.playerPhysics;
        /// <summary>
        /// Converts a fixed-point world position to floats and then to screen pixels through the
        /// main camera.
        /// </summary>
        static void AimMouseAt(Vec2 world) => Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3((float)world.x, (float)world.y, 0f)));

        [Fact]
        public void J16_RollingRollAppliesAnOutcomeAfterTheSpin()
        {
            var host = Match(A("Rolling Roll"), A("Dash"));
            host.Press(1, "ability0", 300);
            host.Step(310);
            // Ten ticks after the cast no RollStatus_1 object exists yet; 40 ticks later either
            // the status is shown or player 1 is dead, and the assertion accepts both.
            Assert.Null(GameObject.Find("RollStatus_1"));
            host.Step(40);
            Assert.True(!P(1).IsAlive || GameObject.Find("RollStatus_1") != null, host.Summary());
        }

        [Fact]
        public void J17_FlamethrowerBurnsTheEnemyInTheJet()
        {
            var host = Match(A("Flamethrower"), A("Dash"));
            host.Press(2, "left", 0, 60);
            // Aim half a unit below where player 2 stands at tick 290, after its 60-tick walk
            // left.
            host.At(290, () => AimMouseAt(P(2).Position - new Vec2(Fix.Zero, Fix.One / 2)));
            host.Press(1, "ability0", 300, 100);
            host.Step(420);
            Assert.False(P(2).IsAlive, host.Summary());
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void J18_StrongHitKnocksTheEnemyAway()
        {
            var host = Match(A("Strong Hit"), A("Dash"));
            host.Press(1, "right", 0, 40);
            host.Press(2, "left", 0, 40);
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Step(290);
            // x is read at tick 290, after both players walked towards each other; 90 ticks later
            // player 2 must be more than 3 units further right, away from player 1.
            Fix before = P(2).Position.x;
            host.Press(1, "ability0", 300, 40);
            host.Step(90);
            Assert.True(P(2).Position.x > before + (Fix)3, host.Summary());
        }

        [Fact]
        public void J19_BlackSunPullsTheTargetIntoItsDimensionTheSurvivorCountsAndTheCasterIsSlowed()
        {
            var host = Match(A("Black Sun"), A("Dash"));
            // Read before the match so the later check is a delta, whatever count earlier tests
            // left in the profile.
            int survived = ModStats.GetLocalProfile().BlackSunSurvived;
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Press(1, "ability0", 300, 30);
            host.Step(340);
            // Forty ticks after the cast player 2 is in dimension 101 and the caster has grown
            // past scale 1.
            Assert.Equal(101, DimensionIsolation.GetPlayerDimension(2));
            Assert.True(P(1).Scale > Fix.One, host.Summary());
            host.Step(360);
            // By tick 700 player 2 is back in dimension 0, the survival is counted and player 1's
            // max speed is below player 2's; 300 ticks later the speeds are equal, so the slow has
            // worn off.
            Assert.Equal(0, DimensionIsolation.GetPlayerDimension(2));
            Assert.Equal(survived + 1, ModStats.GetLocalProfile().BlackSunSurvived);
            Assert.True(Phys(1).maxSpeed < Phys(2).maxSpeed, host.Summary());
            host.Step(300);
            Assert.Equal(Phys(2).maxSpeed, Phys(1).maxSpeed);
        }

        [Fact]
        public void J20_TuskNailSpinsSlowsAndSilencesTheEnemyFor3s()
        {
            var host = Match(A("Tusk Act 4"), A("Dash"));
            host.Press(2, "left", 0, 40);
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Press(1, "ability0", 300);
            host.Step(400);
            // 100 ticks after the cast player 2's max speed is below 14, the same line J27 uses
            // for a faster player; by tick 600 player 2 can cast slot 0 again, so the silence has
            // ended.
            Assert.True(Phys(2).maxSpeed < (Fix)14, host.Summary());
            host.Step(200);
            Assert.True(P(2).Slime.isAbilityCastable(0));
        }

        [Fact]
        public void J22_ReturnByDeathRewindsToTheCheckpoint()
        {
            var host = Match(A("Return by Death"), A("Dash"));
            int rewinds = ModStats.GetLocalProfile().Rewinds;
            // Player 1 walks left for 40 ticks from tick 120; by 240 the death log is empty, the
            // position is exactly x = -12 and the profile shows one more rewind.
            host.Press(1, "left", 120, 40);
            host.Step(240);
            Assert.True(P(1).IsAlive, host.Summary());
            Assert.Empty(GameSession.DeathLog);
            Assert.Equal((Fix)(-12), P(1).Position.x);
            Assert.Equal(rewinds + 1, ModStats.GetLocalProfile().Rewinds);
        }

        [Fact]
        public void J21_SoftAndWetBubbleStealsTheEnemysFriction()
        {
            var host = Match(A("Soft & Wet"), A("Dash"));
            host.Press(2, "left", 0, 40);
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Press(1, "ability0", 300);
            // Player 2's right press ends at tick 430, yet between 460 and 470 it still moves more
            // than one unit.
            host.Press(2, "right", 400, 30);
            host.Step(460);
            Fix x = P(2).Position.x;
            host.Step(10);
            Assert.True(P(2).Position.x - x > Fix.One, host.Summary());
        }

        [Fact]
        public void J23_RoyalPowerTurnsTheSubjectsBetrayalOnHimself()
        {
            var host = Match(A("Royal Power"), A("Dash"), A("Dash"));
            host.Press(1, "right", 0, 30);
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Press(1, "ability0", 300, 30);
            host.Step(360);
            // The same killPlayer(2) call on player 1's collision kills player 1 at the end of
            // J25; here, after the cast on player 2, player 1 lives and player 2 dies instead.
            P(1).Slime.playerCollision.killPlayer(2);
            host.Step();
            Assert.True(P(1).IsAlive, host.Summary());
            Assert.False(P(2).IsAlive);
        }

        [Fact]
        public void J24_HideAndSeekHuntsTheVesselAndStrikesFromBehind()
        {
            var host = Match(A("Hide & Seek"), A("Dash"));
            host.Press(2, "left", 0, 40);
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Press(1, "ability0", 300);
            // The second press comes 60 ticks after the first; by 420 player 2 is dead and player
            // 1 alive.
            host.Press(1, "ability0", 360);
            host.Step(420);
            Assert.False(P(2).IsAlive, host.Summary());
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void J25_ParryCancelsAKillInsideTheWindow()
        {
            var host = Match(A("Parry"), A("Dash"));
            host.Press(2, "left", 0, 40);
            host.Press(1, "ability0", 300);
            host.Step(305);
            // Five ticks after the parry the kill call is cancelled; 90 ticks later the same call
            // kills player 1 at once, with no step between, so the window has closed by tick 395.
            P(1).Slime.playerCollision.killPlayer(2);
            host.Step(60);
            Assert.True(P(1).IsAlive, host.Summary());
            host.Step(30);
            P(1).Slime.playerCollision.killPlayer(2);
            Assert.False(P(1).IsAlive);
        }

        [Fact]
        public void J26_HierophantGreenSplashKillsOnTheSecondBolt()
        {
            var host = Match(A("Hierophant Green"), A("Dash"));
            host.Press(1, "right", 0, 30);
            host.Press(2, "left", 0, 40);
            host.At(290, () => AimMouseAt(P(2).Position));
            host.Press(1, "ability0", 300);
            host.Step(400);
            Assert.False(P(2).IsAlive, host.Summary());
        }

        [Fact]
        public void J27_MadeInHeavenAcceleratesTheCaster()
        {
            var host = Match(A("Made in Heaven"), A("Dash"));
            host.Press(1, "ability0", 300);
            host.Step(330);
            // 30 ticks after the cast the caster's max speed is above 14.
            Assert.True(Phys(1).maxSpeed > (Fix)14, host.Summary());
        }

        [Fact]
        public void J28_BlackFlashAfterADashSlamsTheVictimIntoTheGround()
        {
            var host = Match(A("Dash", "Strong Hit"), A("Dash"));
            host.Press(1, "right", 0, 40);
            host.Press(2, "left", 0, 40);
            // Aim two units below player 2; the dash at 300 is followed 10 ticks later by a
            // 10-tick Strong Hit, and the death must be a stomp.
            host.At(290, () => AimMouseAt(P(2).Position - new Vec2(Fix.Zero, (Fix)2)));
            host.Press(1, "ability0", 300);
            host.Press(1, "ability1", 310, 10);
            host.Step(400);
            Assert.False(P(2).IsAlive, host.Summary());
            Assert.Equal(CauseOfDeath.Stomped, P(2).CauseOfDeath);
        }

        [Fact]
        public void J29_ModAbilitiesJoinTheGamesListWithIcons()
        {
            var host = new GameHost();
            host.Boot();
            // Entries after the first nine must include 25 with CustomInstantAbility and a
            // Confusion entry built on ThrowItem2, and each must have a sprite.
            var mod = host.AbilityList.sprites.Skip(9).ToList();
            Assert.Equal(25, mod.Count(n => n.associatedGameObject.GetComponent<CustomInstantAbility>() != null));
            Assert.NotNull(mod.Single(n => n.name == "Confusion").associatedGameObject.GetComponent<ThrowItem2>());
            Assert.All(mod, n => Assert.NotNull(n.sprite));
            // A further InjectInto call must leave 35 entries in all, and after the start player
            // 1's pickup prefab holds this same list object.
            AbilityRegistry.InjectInto(host.AbilityList);
            Assert.Equal(35, host.AbilityList.sprites.Count);
            host.SetPlayers(2);
            host.StartGame();
            Assert.Same(host.AbilityList, P(1).Slime.abilityPickupPrefab.abilityIcons);
        }

        [Fact]
        public void EffectsOfAPlayerInD4CAreHiddenFromTheLocalPlayerUntilHeReturns()
        {
            var host = Match(A("Dash"), A("Infinity", "D4C"));
            // Player 2 is made remote, so the local player is the one who must not see its
            // effects.
            P(2).IsLocalPlayer = false;
            host.Press(2, "ability0", 300);
            host.Press(2, "ability1", 310);
            host.Step(330);
            // The dome's renderers are collected once at tick 330, while player 2 is in D4C, and
            // the same renderers are checked again after the exit press at 340.
            var dome = GameObject.Find("InfinityDome_2").GetComponentsInChildren<Renderer>();
            Assert.All(dome, r => Assert.False(r.enabled));
            host.Press(2, "ability1", 340);
            host.Step(30);
            Assert.All(dome, r => Assert.True(r.enabled));
        }

        [Fact]
        public void WaterLevelComesFromTheKillZoneInRangeElseTheSceneBounds()
        {
            var host = Match(A("Dash"), A("Dash"));
            // -20 comes from the kill zone; at 3 the kill zone's height is passed over and
            // SceneBounds.waterHeight of -7 is used.
            KillZone.instance.WaterHeight = -20f;
            Assert.Equal((Fix)(-20), ModStats.GetCurrentWaterLevel());
            KillZone.instance.WaterHeight = 3f;
            SceneBounds.waterHeight = (Fix)(-7);
            Assert.Equal((Fix)(-7), ModStats.GetCurrentWaterLevel());
        }

        [Fact]
        public void DeathInWaterIsADrowningOrADeathBelowTheWaterLine()
        {
            var host = Match(A("Dash"), A("Dash"));
            PlayerCollision col = P(2).Slime.playerCollision;
            // A drowning counts wherever the player is; another cause counts only once the body is
            // moved down to y = -13.
            Assert.True(ModStats.IsDeathInWater(col, CauseOfDeath.Drowned));
            Assert.False(ModStats.IsDeathInWater(col, CauseOfDeath.Other));
            P(2).Slime.body.position = new Vec2(Fix.Zero, (Fix)(-13));
            Assert.True(ModStats.IsDeathInWater(col, CauseOfDeath.Other));
        }
    }
}
