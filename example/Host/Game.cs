// The game's part, played by an example: the game cannot be had here. It loads the mods from a
// mods folder, calls their initializers, runs the engine stand-in's frames and calls the game's
// hooks for the events it is given, then prints what the player hears and sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Godot;
using MegaCrit.Sts2.Core.Combat;
using MegaCrit.Sts2.Core.Commands;
using MegaCrit.Sts2.Core.Context;
using MegaCrit.Sts2.Core.Entities.Creatures;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Entities.Powers;
using MegaCrit.Sts2.Core.Hooks;
using MegaCrit.Sts2.Core.Modding;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Nodes;
using MegaCrit.Sts2.Core.Nodes.Rooms;
using MegaCrit.Sts2.Core.Nodes.Screens.CharacterSelect;
using MegaCrit.Sts2.Core.Nodes.Vfx;
using MegaCrit.Sts2.Core.Rewards;
using MegaCrit.Sts2.Core.Rooms;
using MegaCrit.Sts2.Core.Runs;
using MegaCrit.Sts2.Core.Saves;

namespace GameHost
{
    /// <summary>
    /// Holds one scene tree with the game's root nodes, turns event lines into hook calls, and
    /// keeps what it last printed so that each report shows only what changed.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// One frame at 60 frames a second; Wait turns seconds into a whole number of these, so
        /// wait 1.1 runs 66 frames.
        /// </summary>
        public const double FrameSec = 1.0 / 60;
        // The settings menu's page for the voice mod.
        private const string VoiceModSettingsId = "voicemod";

        private readonly TextWriter _out;
        private readonly SceneTree _tree = (SceneTree)Engine.GetMainLoop();
        private readonly NGame _game = new() { Name = "Game" };
        private readonly NRun _run = new() { Name = "Run" };
        private readonly NCharacterSelectScreen _characterSelect = new() { Name = "CharacterSelect" };
        /// <summary>
        /// The single enemy of every combat. Cards target it, kill reports its death, and no event
        /// changes its HP.
        /// </summary>
        private readonly Creature _enemy = new("ENEMY", 40);
        private readonly PotionModel _potion = new();
        /// <summary>
        /// Has no players until a players event, so LocalPlayer stays null until then.
        /// </summary>
        private RunState _runState = new(Array.Empty<Player>());
        private CombatState? _combat;
        private NCombatRoom? _combatRoom;
        private string _shownSubtitle = "";
        /// <summary>
        /// Starts at -1, not 0, so that a voice already at position 0 on the first report counts as
        /// starting.
        /// </summary>
        private double _lastPosition = -1;
        private bool _lastPaused;
        /// <summary>
        /// Bubbles already announced, so each one is printed once when it appears and once when it
        /// is freed.
        /// </summary>
        private readonly HashSet<NSpeechBubbleVfx> _shownBubbles = new();

        /// <summary>
        /// _tree is taken when the field is initialized, before this body runs. NGame goes under
        /// the root, and the run and character select screens go under NGame.
        /// </summary>
        public Game(TextWriter output)
        {
            _out = output;
            _tree.Root.AddChild(_game);
            _game.AddChild(_run);
            _game.AddChild(_characterSelect);
        }

        /// <summary>
        /// Loads &lt;folder&gt;/&lt;folder&gt;.dll of each folder in the mods folder, then calls the
        /// static method that each [ModInitializer] names.
        /// </summary>
        public void LoadMods(string modsDir)
        {
            // Folders are sorted ordinally, so load order, and with it initializer order, does not
            // depend on the file system. A folder without a dll of its own name is skipped.
            var assemblies = new List<Assembly>();
            foreach (var dir in Directory.GetDirectories(modsDir).OrderBy(d => d, StringComparer.Ordinal))
            {
                string dll = Path.Combine(dir, Path.GetFileName(dir) + ".dll");
                if (File.Exists(dll)) assemblies.Add(Assembly.LoadFrom(dll));
            }
            // Every type of every loaded mod is scanned. A type that carries the attribute has its
            // named static method called with no arguments, public or not.
            foreach (var type in assemblies.SelectMany(a => a.GetTypes()))
                if (type.GetCustomAttribute<ModInitializerAttribute>() is { } init)
                {
                    _out.WriteLine($"[Game] Initializing mod {type.Assembly.GetName().Name}");
                    type.GetMethod(init.InitializerMethod, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null);
                }
            // Reports once, so anything the initializers put in the tree is printed before the
            // first event.
            Report();
        }

        /// <summary>Plays one event line, then runs one short frame.</summary>
        public void Handle(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;
            Player? actor = LocalContext.LocalPlayer;
            // A trailing "by X" chooses the actor by character id: "card STRIKE by DEFECT" plays
            // as DEFECT's player with words card STRIKE. An id no player has leaves the actor
            // null, and events that need one then fail inside the try below.
            if (words.Count > 2 && words[^2] == "by")
            {
                actor = _runState.Players.FirstOrDefault(p => p.Character.Id.Entry == words[^1]);
                words.RemoveRange(words.Count - 2, 2);
            }
            try
            {
                Play(words, actor);
            }
            catch (Exception ex)
            {
                // Settings calls through reflection, which wraps a thrown exception, so the inner
                // message is printed when there is one.
                _out.WriteLine($"[Game] cannot play \"{line.Trim()}\": {(ex.InnerException ?? ex).Message}");
            }
            // Prints what the event itself changed before the frame runs; RunFrame then prints
            // what the frame changed.
            Report();
            RunFrame();
        }

        private void Play(List<string> w, Player? actor)
        {
            // A missing argument and a number that does not parse both throw, and Handle reports
            // either as a line it cannot play.
            string Arg(int i) => i < w.Count ? w[i] : throw new ArgumentException("missing argument");
            int Num(int i) => int.Parse(Arg(i), CultureInfo.InvariantCulture);
            // Only the word enemy means the enemy; any other word, such as me, means the actor's
            // creature.
            Creature Who(int i) => Arg(i) == "enemy" ? _enemy : actor!.Creature;
            switch (w[0])
            {
                case "players":
                    // Every player gets 80 max HP, and the first listed becomes the local player:
                    // "players IRONCLAD DEFECT" makes IRONCLAD local.
                    _runState = new RunState(w.Skip(1).Select(id => new Player(new CharacterModel(id), 80)));
                    LocalContext.LocalPlayer = _runState.Players.FirstOrDefault();
                    break;
                case "select": _characterSelect.SelectCharacter(new CharacterModel(Arg(1))); break;
                case "room": Hook.AfterRoomEntered(_runState, Room(Arg(1))); break;
                case "combat":
                    // The old room is only queued for freeing, so it leaves at the end of the
                    // frame, after the new one is added.
                    _combatRoom?.QueueFree();
                    _tree.Root.AddChild(_combatRoom = new NCombatRoom());
                    Hook.BeforeCombatStart(_runState, _combat = new CombatState());
                    break;
                // The stars spent are optional and default to 0: "card BASH 2" records 2.
                case "card": new CardModel(Arg(1), actor!) { LastStarsSpent = w.Count > 2 ? Num(2) : 0 }.OnPlayWrapper(_enemy); break;
                case "damage":
                    // Only unblocked damage is taken from HP. Both numbers are needed: "damage 6
                    // 3" is 6 unblocked and 3 blocked.
                    actor!.Creature.CurrentHp -= Num(1);
                    Hook.AfterDamageReceived(_runState, actor.Creature, new DamageResult { UnblockedDamage = Num(1), BlockedDamage = Num(2) });
                    break;
                // Does nothing outside a combat, when there is no room to hold the spark.
                case "block": _combatRoom?.CombatVfxContainer.AddChild(NBlockSparkVfx.Create(actor!.Creature)!); break;
                case "power":
                    // Form: power buff|debuff amount owner [source]; "power debuff 2 enemy me"
                    // puts 2 on the enemy from the actor.
                    var type = Arg(1) == "buff" ? PowerType.Buff : Arg(1) == "debuff" ? PowerType.Debuff : throw new ArgumentException("buff or debuff");
                    Hook.AfterPowerAmountChanged(new PowerModel(type, Who(3)), Num(2), w.Count > 4 ? Who(4) : null);
                    break;
                case "reward": Hook.AfterRewardTaken(_runState, actor!, Reward(Arg(1))); break;
                // Any second word other than start or end matches neither case and falls to the
                // unknown event line.
                case "potion" when Arg(1) == "start": Hook.BeforePotionUsed(_runState, _combat, _potion, actor!.Creature); break;
                case "potion" when Arg(1) == "end": Hook.AfterPotionUsed(_runState, _combat, _potion, actor!.Creature); break;
                case "turn":
                    // Sets HP to the given value rather than subtracting it, then starts the
                    // actor's turn.
                    actor!.Creature.CurrentHp = Num(1);
                    Hook.AfterPlayerTurnStart(actor);
                    break;
                case "stars": PlayerCmd.GainStars(1, actor!); break;
                case "kill": Hook.AfterDeath(_runState, _enemy); break;
                case "victory":
                    // A victory outside a combat still passes the hook a fresh combat state.
                    Hook.AfterCombatVictory(_runState, _combat ?? new CombatState());
                    LeaveCombat();
                    break;
                case "gameover":
                    _run.ShowGameOverScreen(new SerializableRun());
                    LeaveCombat();
                    break;
                case "smith": Hook.AfterRestSiteSmith(actor!); break;
                case "buy": Hook.AfterItemPurchased(actor!); break;
                case "channel": Hook.AfterOrbChanneled(actor!); break;
                case "evoke": Hook.AfterOrbEvoked(actor!); break;
                case "summon": Hook.AfterSummon(actor!); break;
                case "endturn": Hook.BeforeTurnEnd(_runState); break;
                case "menu": _game.ReturnToMainMenu(); break;
                case "pause": _tree.Paused = true; break;
                case "resume": _tree.Paused = false; break;
                case "wait": Wait(double.Parse(Arg(1), CultureInfo.InvariantCulture)); break;
                // Everything after the key is rejoined with single spaces, so a value may hold
                // spaces, but runs of spaces shrink to one.
                case "set": Settings(Arg(1), string.Join(' ', w.Skip(2))); break;
                // A null value stands for a button press.
                case "press": Settings(Arg(1), null); break;
                default: _out.WriteLine($"[Game] unknown event: {w[0]}"); break;
            }
        }

        private static AbstractRoom Room(string kind) => kind switch
        {
            "monster" => new CombatRoom(RoomType.Monster),
            "elite" => new CombatRoom(RoomType.Elite),
            "boss" => new CombatRoom(RoomType.Boss),
            "rest" => new RestSiteRoom(),
            "event" => new EventRoom(),
            "shop" => new MerchantRoom(),
            "treasure" => new TreasureRoom(),
            _ => throw new ArgumentException("unknown room " + kind),
        };

        private static Reward Reward(string kind) => kind switch
        {
            "card" => new CardReward(),
            "special" => new SpecialCardReward(),
            "relic" => new RelicReward(),
            "gold" => new GoldReward(),
            _ => throw new ArgumentException("unknown reward " + kind),
        };

        /// <summary>
        /// Clears both fields at once, so block does nothing and the potion hooks get a null combat
        /// until the next combat event.
        /// </summary>
        private void LeaveCombat()
        {
            _combatRoom?.QueueFree();
            _combatRoom = null;
            _combat = null;
        }

        /// <summary>The settings menu: a person changes a value or presses a button.</summary>
        private void Settings(string key, string? value)
        {
            // The settings mod is found by type name in whatever assemblies are loaded, so the
            // host needs no reference to it; the first assembly that defines the type wins.
            var api = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("ModConfig.ModConfigApi")).FirstOrDefault(t => t != null);
            if (api == null) _out.WriteLine("[Game] there is no settings menu: the settings mod is not loaded.");
            else api.GetMethod("SetValue")!.Invoke(null, new object?[] { VoiceModSettingsId, key, value });
        }

        public void Wait(double seconds)
        {
            // Rounds to whole frames: 0.1 s runs 6 frames, and anything under half a frame runs
            // none.
            for (int frames = (int)Math.Round(seconds / FrameSec); frames > 0; frames--) RunFrame();
        }

        public void RunFrame()
        {
            _tree._Process(FrameSec);
            Report();
        }

        /// <summary>Prints what changed for the player: a voice line that starts or pauses, the subtitle, speech bubbles.</summary>
        private void Report()
        {
            // Taken once per report in depth-first order, so "first" below means first in that
            // order.
            var nodes = Descendants(_tree.Root).ToList();
            // Only the first audio player is watched.
            if (nodes.OfType<AudioStreamPlayer>().FirstOrDefault() is { } voice)
            {
                double position = voice.GetPlaybackPosition();
                // Play puts the position at 0 and each frame moves it on, so a line is seen
                // starting on the one report before its first frame: 0 after 1/60 prints, and 1/60
                // after 0 does not.
                if (voice.Playing && position == 0 && _lastPosition != 0) _out.WriteLine("♪ voice line starts");
                // A change of pause is only printed while the voice plays, but it is always
                // recorded, so pausing a stopped voice prints nothing later either.
                if (voice.Playing && voice.StreamPaused != _lastPaused) _out.WriteLine(voice.StreamPaused ? "♪ voice paused" : "♪ voice resumed");
                _lastPosition = position;
                _lastPaused = voice.StreamPaused;
            }
            // The subtitle is the first rich text label under any canvas layer; its grandparent is
            // taken as the box whose position is printed.
            if (nodes.OfType<CanvasLayer>().SelectMany(Descendants).OfType<RichTextLabel>().FirstOrDefault() is { } label)
            {
                var box = (Control)label.GetParent()!.GetParent()!;
                // Hidden wins over fading. Fading means the label's parent has an alpha below 1.
                string state = !label.IsVisibleInTree() ? "hidden" : ((CanvasItem)label.GetParent()!).Modulate.A < 1f ? "fading" : "shown";
                string subtitle = $"💬 subtitle \"{label.Text}\" at ({box.Position.X:0}, {box.Position.Y:0}), {state}";
                // Printed only when the whole line differs, so text, position or state changing
                // prints it again.
                if (subtitle != _shownSubtitle) _out.WriteLine(_shownSubtitle = subtitle);
            }
            // HashSet.Add is true only for a bubble not yet in the set, so this both filters and
            // records.
            foreach (var bubble in nodes.OfType<NSpeechBubbleVfx>().Where(_shownBubbles.Add))
                _out.WriteLine($"💬 speech bubble over {bubble.Speaker?.Name}: \"{bubble.GetNodeOrNull<RichTextLabel>("%Text")?.Text}\"");
            // Copied to a list first, since the set is changed inside the loop.
            foreach (var bubble in _shownBubbles.Where(b => !GodotObject.IsInstanceValid(b)).ToList())
            {
                _shownBubbles.Remove(bubble);
                _out.WriteLine($"💬 speech bubble over {bubble.Speaker?.Name} is gone");
            }
        }

        /// <summary>Every node below the given one, depth first.</summary>
        public static IEnumerable<Node> Descendants(Node node)
        {
            // Children are printed before their own children, and the child count is read again on
            // each step.
            for (int i = 0; i < node.GetChildCount(); i++)
            {
                yield return node.GetChild(i);
                foreach (var deeper in Descendants(node.GetChild(i))) yield return deeper;
            }
        }
    }
}
