/*
 * Drives whole matches through GameHost to check player 1's custom abilities and the rules they
 * rest on. Each test boots the host, sets the player count and player 1's abilities, starts the
 * game and points the virtual mouse at a world point. It then queues inputs with Press, whose tick
 * is absolute and whose optional last value is the hold length, and advances time with Step, which
 * counts ticks from the current one, as the arithmetic in J09 shows. Results are read from the
 * players, the managers' Instance singletons and GameSession.DeathLog, and most tests end by
 * requiring host.Errors to be empty.
 */
using System.Linq;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests
{
    /// <summary>
    /// xUnit runs the tests of one named collection one at a time, and these need that because they
    /// all act on the same static state: Mouse.current, PlayerHandler.Get(), the managers' Instance
    /// fields and GameSession.DeathLog.
    /// </summary>
    [Collection("game")]
    public class AbilityTestsA
    {
        // Custom abilities are ready at most 4.5 s after spawning (the round-start head start).
        const int Ready = 280;

        /// <summary>Boots the host and starts a two-player match with player 1 (keyboard and mouse) holding these abilities, aiming at player 2.</summary>
        static GameHost Match(params string[] abilities) => Match(2, abilities);

        /// <summary>
        /// Only player 1's abilities are set here, so a test that needs another player armed builds
        /// the host by hand, as D4CCasterIsOutOfReachOfAnEnemyBlast does. The default aim at (12,
        /// 0) is where the assertions expect player 2 to start; player 1 starts at x = -12, as
        /// HoldReleasedWithoutATargetCostsNoCooldown shows.
        /// </summary>
        static GameHost Match(int players, params string[] abilities)
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(players);
            host.SetAbilities(1, abilities);
            host.StartGame();
            AimAt(12, 0);
            return host;
        }

        static void AimAt(float x, float y) => Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f)));

        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        [Fact]
        public void J02_TheHandPullsTheEnemyInFront()
        {
            var host = Match("The Hand");
            host.Press(1, "ability0", Ready);
            host.Step(Ready + 30);

            Assert.True(P(2).IsAlive);
            // Player 2 starts near x = 12, so ending between -11 and -8 puts it just in front of
            // player 1 at -12, still alive.
            Assert.InRange((float)P(2).Position.x, -11f, -8f);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J03_BoogieWoogieSwapsPlaces()
        {
            var host = Match("Boogie Woogie");
            host.Press(1, "ability0", Ready, 10);
            host.Step(Ready + 20);

            // After a 10-tick hold aimed at player 2, the two spawns are mirrored: each player
            // ends within 2 units of where the other started.
            Assert.InRange((float)P(1).Position.x, 10f, 14f);
            Assert.InRange((float)P(2).Position.x, -14f, -10f);
            // A swap that finds a target spends the cooldown; in
            // HoldReleasedWithoutATargetCostsNoCooldown, with no target, the slot stays ready.
            Assert.False(P(1).Slime.isAbilityReady(0));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J04_KamikazeBlowsUpCasterAndEnemy()
        {
            var host = Match("Kamikaze");
            // The hold lasts 200 ticks but the check comes at Ready + 160, so both deaths must
            // already have happened while the button is still down.
            host.Press(1, "ability0", Ready, 200);
            host.Step(Ready + 160);

            Assert.Equal(CauseOfDeath.StrongExplosion, P(1).CauseOfDeath);
            Assert.Equal(CauseOfDeath.StrongExplosion, P(2).CauseOfDeath);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J05_MeteoriteChargedOnTheGroundCrushesTheEnemy()
        {
            var host = Match("Meteorite");
            host.Press(1, "ability0", Ready, 90);

            // The round gets a budget of Ready + 600 ticks and the result is asserted, so a round
            // that never ends fails here.
            Assert.True(host.RunUntilRoundEnds(Ready + 600));
            Assert.True(P(1).IsAlive);
            Assert.False(P(2).IsAlive);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J06_LifeControlLinkKillsThePartnerWhenTheCasterDies()
        {
            // Three players, because with two the link breaks without a kill
            // (LifeLinkBreaksWithoutAKillWhenTwoPlayersAreLeft); the cursor is moved to world (0,
            // 0) before the cast.
            var host = Match(3, "Life Control");
            AimAt(0, 0);
            host.Press(1, "ability0", Ready, 20);
            // After linking, player 1 walks left for 120 ticks and drowns; the linked player 2
            // dies with it, credited to player 1 in the death log, while player 3 lives.
            host.Press(1, "left", Ready + 40, 120);
            host.Step(Ready + 160);

            Assert.Equal(CauseOfDeath.Drowned, P(1).CauseOfDeath);
            Assert.False(P(2).IsAlive);
            Assert.Contains(GameSession.DeathLog, l => l.Contains("player 2 killed by 1 "));
            Assert.True(P(3).IsAlive);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J07_ChargedFugaArrowKillsTheEnemy()
        {
            var host = Match("Fuga");
            // The aim point lies above and to the right of player 2, not on it, and the charge is
            // held for 200 ticks.
            AimAt(23.7f, 17.3f);
            host.Press(1, "ability0", Ready, 200);

            Assert.True(host.RunUntilRoundEnds(Ready + 500));
            Assert.True(P(1).IsAlive);
            Assert.False(P(2).IsAlive);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J08_ConfusionIsThrownAsPurpleSmokeThatReversesTheEnemysControls()
        {
            var host = Match("Confusion");
            AimAt(0, 12);
            // Confusion is thrown at tick 490 rather than at Ready, and player 2 holds left from
            // 580 to 680, so at 640 the smoke is out and player 2 is pressing left.
            host.Press(1, "ability0", 490, 18);
            host.Press(2, "left", 580, 100);
            host.Step(640);

            // The cast slot must carry ConfusionSmokeCloneMarker, and Single fails unless exactly
            // one FlammableSmoke exists, so the purple tint and the smoke check apply to that one
            // cloud.
            Assert.NotNull(P(1).Slime.abilities[0].GetComponent<ConfusionSmokeCloneMarker>());
            FlammableSmoke cloud = Object.FindObjectsOfType<FlammableSmoke>().Single();
            Assert.True(AnimePackManager.IsConfusionSmoke(cloud));
            Assert.Equal(new Color(0.74f, 0.24f, 1f, 0.94f), cloud.childSpriteRen.color);
            Assert.True(AnimePackManager.Instance.IsPlayerConfused(2));
            Assert.False(AnimePackManager.Instance.IsPlayerConfused(1));
            // Reversed controls: player 2 is holding left, yet its horizontal axis reads +1.
            Assert.Equal(Fix.One, P(2).HorizontalAxis());
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J09_ZaWarudoTapStopsTimeBrieflyAndHoldStopsItLonger()
        {
            var host = Match("ZA WARUDO!");
            // A 5-tick tap, with both players walking right from Ready + 10 to Ready + 40.
            host.Press(1, "ability0", Ready, 5);
            host.Press(2, "right", Ready + 10, 30);
            host.Press(1, "right", Ready + 10, 30);
            host.Step(Ready + 50);
            AnimePackManager zw = AnimePackManager.Instance;
            Assert.True(zw.IsZaWarudoActive);
            // At Ready + 50 player 2 is still at x = 12 (to one decimal place) while player 1 has
            // moved past -10, so only the caster moves; 30 ticks later, at Ready + 80, the short
            // stop is over.
            Assert.Equal(12f, (float)P(2).Position.x, 1);
            Assert.True((float)P(1).Position.x > -10f);
            host.Step(30);
            Assert.False(zw.IsZaWarudoActive);

            // Press takes an absolute tick while Step counts ticks, so Step(hold - Tick + 100)
            // lands 100 ticks into the 200-tick hold.
            int hold = host.Tick + 700;
            host.Press(1, "ability0", hold, 200);
            host.Step(hold - host.Tick + 100);
            // Still charging 100 ticks in; active when the hold reaches 200 ticks and 150 ticks
            // after that, and off 250 ticks after release, far longer than the tap's stop, which
            // was over by Ready + 80.
            Assert.False(zw.IsZaWarudoActive);
            host.Step(100);
            Assert.True(zw.IsZaWarudoActive);
            host.Step(150);
            Assert.True(zw.IsZaWarudoActive);
            host.Step(100);
            Assert.False(zw.IsZaWarudoActive);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J10_MandomRewindsADrownedPlayerBackToLife()
        {
            var host = Match(3, "Mandom");
            // Player 3 walks right from tick 60 for 150 ticks and has drowned by Ready - 1, the
            // first check; the Mandom press is already queued for Ready.
            host.Press(3, "right", 60, 150);
            host.Press(1, "ability0", Ready);
            host.Step(Ready - 1);
            Assert.Equal(CauseOfDeath.Drowned, P(3).CauseOfDeath);

            host.Step(60);
            // 60 ticks after the cast the drowned player is alive again, marked
            // CauseOfDeath.Rewind and placed between x = 10 and 14.
            Assert.True(P(3).IsAlive);
            Assert.Equal(CauseOfDeath.Rewind, P(3).CauseOfDeath);
            Assert.InRange((float)P(3).Position.x, 10f, 14f);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J11_KingCrimsonCasterSurvivesTheWater()
        {
            var host = Match("King Crimson");
            host.Press(1, "ability0", Ready);
            // Walking left for 120 ticks drowns player 1 in J06, but inside King Crimson a
            // 110-tick walk takes it past x = -16 alive.
            host.Press(1, "left", Ready + 2, 110);
            host.Step(Ready + 120);

            Assert.True(JoJoPack2Manager.Instance.IsInKingCrimson(1));
            Assert.True(P(1).IsAlive);
            Assert.True((float)P(1).Position.x < -16f);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J12_CMoonTurnsTheEnemysGravityUpward()
        {
            var host = Match("C-Moon");
            // The aim point is 15 units above player 1's spawn, yet player 2 is the one that rises
            // above y = 5 while the caster stays near y = 0.
            AimAt(-12, 15);
            host.Press(1, "ability0", Ready, 20);
            host.Step(Ready + 80);

            Assert.True((float)P(2).Position.y > 5f);
            Assert.InRange((float)P(1).Position.y, -1f, 1f);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J13_KillerQueenDetonatesItsFakeDropUnderTheEnemy()
        {
            var host = Match("Killer Queen");
            // The first tap places the drop, player 2 walks left for 90 ticks, and the tap at
            // Ready + 95 detonates it; the Blast death is credited to player 1.
            host.Press(1, "ability0", Ready);
            host.Press(2, "left", Ready, 90);
            host.Press(1, "ability0", Ready + 95);
            host.Step(Ready + 100);

            Assert.Equal(CauseOfDeath.Blast, P(2).CauseOfDeath);
            Assert.Contains(GameSession.DeathLog, l => l.Contains("player 2 killed by 1 "));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J14_D4CExitSendsACloneThatKillsTheNearbyEnemy()
        {
            var host = Match("D4C");
            host.Press(1, "ability0", Ready);
            // Player 2 walks left for 95 ticks while player 1 is in D4C; the press at Ready + 100
            // exits, and 120 ticks later player 2 is dead and credited to player 1.
            host.Press(2, "left", Ready, 95);
            host.Step(Ready + 20);
            Assert.True(JoJoPack3Manager.Instance.IsInD4C(1));

            host.Press(1, "ability0", Ready + 100);
            host.Step(120);
            Assert.False(JoJoPack3Manager.Instance.IsInD4C(1));
            Assert.False(P(2).IsAlive);
            Assert.Contains(GameSession.DeathLog, l => l.Contains("player 2 killed by 1 "));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J15_InfinityKeepsTheEnemyFromReachingTheCaster()
        {
            var host = Match("Infinity");
            host.Press(1, "ability0", Ready);
            // Player 2 walks left for 150 ticks from Ready + 5; the gap to player 1 must stay
            // between 1.5 and 4 units, so player 2 is stopped short of the caster but not far from
            // it.
            host.Press(2, "left", Ready + 5, 150);
            host.Step(Ready + 150);

            Assert.True(P(2).IsAlive);
            Assert.InRange((float)(P(2).Position.x - P(1).Position.x), 1.5f, 4f);
            Assert.Empty(host.Errors);
        }
            // The rules and branches the ability jobs rest on: round-start head start, hold lifecycle, ability branches.

        [Fact]
        public void ModAbilitiesStartTheRoundPartlyCharged()
        {
            // Boogie Woogie becomes castable between tick 115 and 125, well before Ready. The Dash
            // slot's timer equals the elapsed seconds to one decimal, so only the mod ability gets
            // the head start.
            var host = Match("Boogie Woogie", "Dash");
            host.Step(115);
            Assert.False(P(1).Slime.isAbilityReady(0));
            host.Step(10);
            Assert.True(P(1).Slime.isAbilityReady(0));
            Assert.Equal(host.Tick * GameHost.TickSeconds, (float)P(1).Slime.abilityCooldownTimers[1], 1);
        }

        [Fact]
        public void HoldReleasedWithoutATargetCostsNoCooldown()
        {
            var host = Match("Boogie Woogie");
            // Aim at x = -30, behind player 1, where no player stands; after the 10-tick hold
            // player 1 is still at -12 and the slot is ready.
            AimAt(-30, 0);
            host.Press(1, "ability0", Ready, 10);
            host.Step(Ready + 15);

            Assert.Equal(-12f, (float)P(1).Position.x, 1);
            Assert.True(P(1).Slime.isAbilityReady(0));
        }

        [Fact]
        public void RefusedCastStaysLockedUntilTheButtonIsReleased()
        {
            var host = Match("Life Control");
            AimAt(0, 0);
            // With two players, a 60-tick hold from Ready: 30 ticks in, the slot is locked, and at
            // Ready + 70, 10 ticks after release, it is ready again, so the refused cast locks
            // only while the button is down and costs no cooldown.
            host.Press(1, "ability0", Ready, 60);
            host.Step(Ready + 30);
            Assert.False(P(1).Slime.isAbilityReady(0));
            host.Step(40);
            Assert.True(P(1).Slime.isAbilityReady(0));
        }

        [Fact]
        public void LifeLinkBreaksWithoutAKillWhenTwoPlayersAreLeft()
        {
            var host = Match(3, "Life Control");
            AimAt(0, 0);
            host.Press(1, "ability0", Ready, 20);
            // Player 3 walks right and dies first, leaving two players; player 1 then walks left
            // from Ready + 200, and player 2 must end as the round's winner.
            host.Press(3, "right", Ready + 30, 150);
            host.Press(1, "left", Ready + 200, 100);

            Assert.True(host.RunUntilRoundEnds(Ready + 400));
            Assert.False(P(3).IsAlive);
            Assert.True(P(2).WonThisRound);
        }

        [Fact]
        public void ZaWarudoLetGoDuringTheLongChargeStopsNothing()
        {
            var host = Match("ZA WARUDO!");
            // A 60-tick hold falls between J09's 5-tick tap and its 200-tick charge: at Ready + 62
            // nothing is stopped and the slot is locked, and by Ready + 217 the slot is ready
            // again with time never stopped.
            host.Press(1, "ability0", Ready, 60);
            host.Step(Ready + 62);
            Assert.False(AnimePackManager.Instance.IsZaWarudoActive);
            Assert.False(P(1).Slime.isAbilityReady(0));
            host.Step(155);
            Assert.False(AnimePackManager.Instance.IsZaWarudoActive);
            Assert.True(P(1).Slime.isAbilityReady(0));
        }

        [Fact]
        public void KingCrimsonEndsEarlyOnAFreshPress()
        {
            var host = Match("King Crimson");
            host.Press(1, "ability0", Ready);
            // The second press is queued at Ready + 40: King Crimson is active at Ready + 20 and
            // over at Ready + 50.
            host.Press(1, "ability0", Ready + 40);
            host.Step(Ready + 20);
            Assert.True(JoJoPack2Manager.Instance.IsInKingCrimson(1));
            host.Step(30);
            Assert.False(JoJoPack2Manager.Instance.IsInKingCrimson(1));
        }

        [Fact]
        public void KillerQueenWheelPicksTheMineWhichKillsOnlyTheMinedPlayer()
        {
            var host = Match("Killer Queen");
            // A 30-tick hold, unlike J13's tap; player 2 walks left, player 1 taps at Ready + 90,
            // player 2 walks back right and player 1 taps again at Ready + 160. No
            // DynamicAbilityPickup may be left, so the drop was not the pick.
            host.Press(1, "ability0", Ready, 30);
            host.Press(2, "left", Ready, 85);
            host.Press(1, "ability0", Ready + 90);
            host.Press(2, "right", Ready + 95, 60);
            host.Press(1, "ability0", Ready + 160);
            host.Step(Ready + 165);

            Assert.Empty(Object.FindObjectsOfType<DynamicAbilityPickup>());
            Assert.Equal(CauseOfDeath.Blast, P(2).CauseOfDeath);
            Assert.True(P(1).IsAlive);
        }

        [Fact]
        public void D4CCasterIsOutOfReachOfAnEnemyBlast()
        {
            // Built by hand because player 2 also needs an ability, which Match cannot set; no aim
            // is set.
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(2);
            host.SetAbilities(1, "D4C");
            host.SetAbilities(2, "Kamikaze");
            host.StartGame();
            host.Press(1, "ability0", Ready);
            host.Press(2, "left", Ready, 100);
            // Player 2 walks at player 1 and holds Kamikaze from Ready + 5 for 40 ticks; unlike
            // J04, where caster and target both die, only the Kamikaze user dies while player 1 is
            // inside D4C.
            host.Press(2, "ability0", Ready + 5, 40);
            host.Step(Ready + 100);

            Assert.Equal(CauseOfDeath.StrongExplosion, P(2).CauseOfDeath);
            Assert.True(P(1).IsAlive);
        }
    }
}
