/*
 * Checks which voice category the mod plays for each combat event by feeding the host's event
 * lines and pairing each line with the category expected, or null for silence. Most tests turn
 * cooldowns off first, so each pair is judged on its own. The timing tests keep the cooldowns and
 * move time with wait lines, which the host runs as 60 frames a second.
 */
using Xunit;

namespace VoiceModFramework.Tests
{
    public class CombatTests : ModTest
    {
        public CombatTests(ModFixture mod) : base(mod) { }

        [Fact]
        public void Each_combat_event_of_the_local_player_plays_its_category()
        {
            Mod.InCombat();
            NoCooldowns();
            // damage takes unblocked then blocked damage, so 6 0 is a plain hit and 6 3 a partly
            // blocked one. power takes type, amount, owner and an optional source, so a debuff on
            // me from the enemy is debuff, and one on the enemy from me is debuff_apply. turn 24
            // sets HP to 24 of the 80 max HP that the host gives every player.
            Expect(("card STRIKE", "card"), ("damage 6 0", "damage"), ("damage 6 3", "damage_partial"), ("block", "block"),
                ("power buff 1 me", "buff"), ("power debuff 1 me enemy", "debuff"), ("power debuff 2 enemy me", "debuff_apply"),
                ("stars", "star_gain"), ("kill", "kill"), ("channel", "orb_channel"), ("evoke", "orb_evoke"),
                ("summon", "summon"), ("turn 24", "low_hp"));
        }

        [Fact]
        public void Card_lines_fall_back_from_the_cards_folder_to_stars_spent_to_card()
        {
            Mod.InCombat();
            NoCooldowns();
            // BASH with 2 stars still gets card_bash, so a card's own folder wins over stars
            // spent. STRIKE with 1 star gets card_star, and with 0 it gets the plain card line.
            Expect(("card BASH", "card_bash"), ("card BASH 2", "card_bash"), ("card STRIKE 1", "card_star"), ("card STRIKE 0", "card"));
            // A file that does not decode is passed over for the next folder.
            Assert.Equal(Line("card"), Mod.Heard("card BROKEN"));
        }

        [Fact]
        public void Only_hits_past_block_rises_on_the_player_and_debuffs_the_player_puts_on_enemies_speak()
        {
            Mod.InCombat();
            NoCooldowns();
            // Zero unblocked damage, a power amount of 0, a buff on the enemy and a debuff the
            // enemy puts on itself all stay silent; the last pair shows the mod still speaks.
            Expect(("damage 0 6", null), ("power buff 0 me", null), ("power buff 1 enemy me", null),
                ("power debuff 1 enemy enemy", null), ("power buff 1 me", "buff"));
        }

        [Fact]
        public void Events_of_another_player_stay_silent()
        {
            Mod.InCombat("IRONCLAD DEFECT");
            NoCooldowns();
            // by DEFECT makes DEFECT's player the actor. The last line has no by, so it belongs to
            // IRONCLAD, the first listed and so the local player, and it speaks.
            Expect(("card STRIKE by DEFECT", null), ("damage 5 0 by DEFECT", null), ("block by DEFECT", null),
                ("power buff 1 me by DEFECT", null), ("stars by DEFECT", null), ("channel by DEFECT", null),
                ("summon by DEFECT", null), ("turn 5 by DEFECT", null), ("card STRIKE", "card"));
        }

        [Fact]
        public void Category_and_global_cooldowns_hold_lines_back_until_their_time()
        {
            Mod.InCombat();
            // The second card falls in the card category's cooldown, and stars falls in the global
            // one started by that first card.
            Expect(("card STRIKE", "card"), ("card STRIKE", null), ("stars", null));
            Mod.Run("wait 1.1");
            // A line held back by the global cooldown still starts its own category's cooldown.
            Expect(("stars", null), ("channel", "orb_channel"), ("card STRIKE", null));
            // About 2.1 s after the first card and 1 s after channel, the card line is let
            // through.
            Mod.Run("wait 1");
            Expect(("card STRIKE", "card"));
        }

        [Fact]
        public void Trigger_chance_and_toggles_gate_the_lines()
        {
            Mod.InCombat();
            NoCooldowns();
            // A chance of 0 silences every event left to chance.
            Mod.Set("voice_chance", "0", "100");
            // Kills and combat start, end and defeat are not left to chance.
            Expect(("card STRIKE", null), ("damage 5 0", null), ("block", null), ("kill", "kill"));
            Mod.Set("voice_chance", "100", "100");
            Expect(("card STRIKE", "card"));
            Mod.Set("enable_card", "false", "true");
            Expect(("card STRIKE", null), ("damage 5 0", "damage"));
            Mod.Set("enable_combat_voice", "false", "true");
            Expect(("damage 5 0", null), ("kill", null));
            // With enabled off, damage stays silent even after combat voice is turned back on.
            Mod.Set("enabled", "false", "true");
            Mod.Set("enable_combat_voice", "true", "true");
            Expect(("damage 5 0", null));
        }

        [Fact]
        public void A_potion_mutes_damage_block_and_powers_until_it_is_used()
        {
            Mod.InCombat();
            NoCooldowns();
            // Between potion start and potion end, damage, block and powers of either kind stay
            // silent; the potion's end speaks, and damage speaks again after it.
            Expect(("potion start", null), ("damage 5 0", null), ("block", null), ("power buff 1 me", null), ("power debuff 1 me", null),
                ("potion end", "potion_use"), ("damage 5 0", "damage"));
        }

        [Fact]
        public void Low_hp_speaks_once_a_combat_at_or_below_the_threshold()
        {
            Mod.InCombat();
            // 25 of 80 HP stays silent and 24 speaks. A later drop to 10 in the same combat is
            // silent, and a new combat after victory speaks again; each wait 2.1 lets the
            // cooldowns lapse.
            Expect(("turn 25", null), ("turn 24", "low_hp"));
            Mod.Run("wait 2.1");
            Expect(("turn 10", null));
            Mod.Run("endturn", "victory", "wait 2.1");
            Mod.InCombat();
            Expect(("turn 10", "low_hp"));
        }

        [Fact]
        public void Combat_start_and_victory_lines_follow_the_room_and_defeat_ends_the_run()
        {
            Mod.Run("players IRONCLAD", "room elite");
            // After victory the combat is left, so a card is silent; the next room then decides
            // which start line the combat gets.
            Expect(("combat", "elite_start"), ("victory", "victory"), ("card STRIKE", null));
            Mod.Run("wait 2.1", "room boss");
            Expect(("combat", "boss_start"), ("victory", "boss_victory"));
            Mod.Run("wait 2.1", "room monster");
            // After defeat, neither cards nor kills speak.
            Expect(("combat", "combat_start"), ("gameover", "defeat"), ("card STRIKE", null), ("kill", null));
        }

        [Fact]
        public void Idle_speaks_after_the_idle_time_again_each_idle_time_and_stops_at_turn_end()
        {
            Mod.InCombat();
            Mod.Set("idle_trigger_sec", "3", "30");
            // turn 80 starts a turn at full HP. With a 3 s idle time nothing is heard by 2.5 s, a
            // line comes by 4.1 s and another within the next 4 s.
            Mod.Run("turn 80");
            Assert.Null(Mod.Heard("wait 2.5"));
            Assert.Equal(Line("idle"), Mod.Heard("wait 1.6"));
            Assert.Equal(Line("idle"), Mod.Heard("wait 4"));
            Mod.Run("endturn");
            Assert.Null(Mod.Heard("wait 8"));
        }

        [Fact]
        public void A_voice_pauses_and_resumes_with_the_game()
        {
            Mod.InCombat();
            Assert.Equal(Line("card"), Mod.Heard("card STRIKE"));
            // pause stops the tree, and a playing voice is reported paused on the next report.
            Assert.Contains("♪ voice paused", Mod.Run("pause", "wait 0.1"));
            double position = Mod.Player.GetPlaybackPosition();
            Mod.Run("wait 1");
            Assert.True(Mod.Player.StreamPaused);
            // A paused stream's position does not move with the frames, so a second of waiting
            // leaves it where it was.
            Assert.Equal(position, Mod.Player.GetPlaybackPosition());
            Assert.Contains("♪ voice resumed", Mod.Run("resume", "wait 0.1"));
            Assert.True(Mod.Player.GetPlaybackPosition() > position);
        }
    }
}
