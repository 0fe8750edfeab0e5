// Stand-in for the Godot engine (GodotSharp), which needs a running native engine that cannot be
// had here. It holds only the members that the mod and the game's stand-in call. The host advances
// the one SceneTree frame by frame; timers, tweens, audio playback and queued frees run on those
// frames, and the engine time that Time.GetTicksMsec reports moves with them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot
{
    public static class Engine
    {
        private static readonly SceneTree _mainLoop = new();

        public static MainLoop GetMainLoop() => _mainLoop;
    }

    public static class Time
    {
        internal static double ElapsedSec;

        /// <summary>Engine time since start, in milliseconds.</summary>
        public static ulong GetTicksMsec() => (ulong)Math.Round(ElapsedSec * 1000);
    }

    public class MainLoop : GodotObject
    {
    }

    public class SceneTree : MainLoop
    {
        private readonly List<SceneTreeTimer> _timers = new();
        private readonly List<Tween> _tweens = new();
        private readonly List<Node> _deleteQueue = new();
        internal readonly List<Node> NodesInTree = new();

        public SceneTree() => Root.EnterTree(this);

        public Window Root { get; } = new Window { Name = "root" };
        public bool Paused { get; set; }
        public event Action? ProcessFrame;

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true)
        {
            var timer = new SceneTreeTimer { TimeLeft = timeSec, ProcessAlways = processAlways };
            _timers.Add(timer);
            return timer;
        }

        public Tween CreateTween()
        {
            var tween = new Tween();
            _tweens.Add(tween);
            return tween;
        }

        internal void QueueDelete(Node node)
        {
            if (!_deleteQueue.Contains(node)) _deleteQueue.Add(node);
        }

        /// <summary>
        /// Runs one frame of the given length: engine time moves on, ProcessFrame is raised, the
        /// nodes that may process (paused or not) advance, the timers that may process count down
        /// and fire when due, tweens step while the tree is not paused, and the nodes queued for
        /// deletion are freed.
        /// </summary>
        public bool _Process(double delta)
        {
            Time.ElapsedSec += delta;
            ProcessFrame?.Invoke();
            foreach (var node in NodesInTree.ToList())
                if (GodotObject.IsInstanceValid(node) && (!Paused || node.ProcessMode == Node.ProcessModeEnum.Always))
                    node.Tick(delta);
            foreach (var timer in _timers.ToList())
            {
                if (Paused && !timer.ProcessAlways) continue;
                timer.TimeLeft -= delta;
                if (timer.TimeLeft > 0) continue;
                _timers.Remove(timer);
                timer.Fire();
            }
            if (!Paused)
                foreach (var tween in _tweens.ToList())
                    if (!tween.Step(delta)) _tweens.Remove(tween);
            foreach (var node in _deleteQueue.ToList())
                node.Free();
            _deleteQueue.Clear();
            return false;
        }
    }

    public class SceneTreeTimer : GodotObject
    {
        public double TimeLeft { get; set; }
        internal bool ProcessAlways;
        public event Action? Timeout;

        internal void Fire() => Timeout?.Invoke();
    }

    public readonly struct Callable
    {
        private readonly Action _action;

        private Callable(Action action) => _action = action;

        public static Callable From(Action action) => new(action);

        public void Call() => _action();
    }

    /// <summary>
    /// Runs its steps in order: a property step moves "visible_ratio" or "modulate:a" from its value
    /// at the step's start to the final value over the given time, a callback step calls once.
    /// </summary>
    public class Tween : GodotObject
    {
        private sealed class TweenStep
        {
            public GodotObject? Target;
            public string Property = "";
            public float From, To;
            public double Duration, Elapsed;
            public bool Started;
            public Callable? Callback;
        }

        private readonly Queue<TweenStep> _steps = new();
        private bool _killed;

        public void TweenProperty(GodotObject @object, string property, float finalVal, double duration)
            => _steps.Enqueue(new TweenStep { Target = @object, Property = property, To = finalVal, Duration = duration });

        public void TweenCallback(Callable callback) => _steps.Enqueue(new TweenStep { Callback = callback });

        public void Kill() => _killed = true;

        /// <summary>Returns false once the tween has finished or was killed.</summary>
        internal bool Step(double delta)
        {
            while (!_killed && _steps.TryPeek(out var step))
            {
                if (step.Callback is Callable callback)
                {
                    _steps.Dequeue();
                    callback.Call();
                    continue;
                }
                // A tween whose object was freed stops, as the engine's does.
                if (!IsInstanceValid(step.Target)) { _killed = true; break; }
                if (!step.Started) { step.From = Get(step.Target!, step.Property); step.Started = true; }
                double used = Math.Min(delta, step.Duration - step.Elapsed);
                step.Elapsed += used;
                delta -= used;
                float t = step.Duration <= 0 ? 1f : (float)(step.Elapsed / step.Duration);
                Set(step.Target!, step.Property, step.From + (step.To - step.From) * t);
                if (step.Elapsed < step.Duration) return true;
                _steps.Dequeue();
            }
            return !_killed && _steps.Count > 0;
        }

        private static float Get(GodotObject target, string property) => property switch
        {
            "visible_ratio" => ((RichTextLabel)target).VisibleRatio,
            "modulate:a" => ((CanvasItem)target).Modulate.A,
            _ => throw new NotSupportedException(property),
        };

        private static void Set(GodotObject target, string property, float value)
        {
            if (property == "visible_ratio") ((RichTextLabel)target).VisibleRatio = value;
            else if (property == "modulate:a") ((CanvasItem)target).Modulate = ((CanvasItem)target).Modulate with { A = value };
            else throw new NotSupportedException(property);
        }
    }
}
