// Host example: stands in for the game that loads the plug-in (see README, "Run").
using System.Diagnostics;
using Sandbox;
using VRageRender;

namespace GameHost;

/// <summary>
/// Stands in for the game: builds a small world in the game API stand-in, creates the plug-in the game loads
/// (TorpedoControl.Plugin), calls Init, then runs an engine step and Update 60 times a second, and Dispose at the end.
/// --frames N or --seconds N end it after that many frames or seconds; Ctrl+C (SIGINT) ends it too.
/// </summary>
static class Program
{
    const double Frame = 1 / 60.0;
    static volatile bool stopping;

    static int Main(string[] args)
    {
        long? Switch(string name) { int i = Array.IndexOf(args, name); return i >= 0 && i + 1 < args.Length && long.TryParse(args[i + 1], out var n) ? n : null; }
        long frames = Switch("--frames") ?? Switch("--seconds") * 60 ?? long.MaxValue;
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        var world = World.Build();
        var plugin = new TorpedoControl.Plugin();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stopping = true; };
        plugin.Init(null!);
        Console.WriteLine($"Мир «{world.Session.Name}»: носитель {world.Carrier.EntityId}, торпеда {world.Torpedo.EntityId} (RC {world.TorpedoRemote.EntityId}), цель {world.Raider.EntityId}");
        var clock = Stopwatch.StartNew();
        try
        {
            for (long frame = 0; frame < frames && !stopping; frame++)
            {
                MySandboxGame.Step(Frame);
                plugin.Update();
                // What the HUD would show, every 2 seconds.
                var texts = MyRenderProxy.Frame.Where(d => d.Kind == "text" && !d.Color.Equals(VRageMath.Color.Black)).Select(d => d.Text.Replace('\n', ' ')).ToArray();
                if (frame % 120 == 0 && texts.Length > 0) Console.WriteLine("HUD: " + string.Join(" | ", texts));
                var wait = (frame + 1) * Frame * 1000 - clock.ElapsedMilliseconds;
                if (wait > 0) Thread.Sleep((int)wait);
            }
        }
        finally { plugin.Dispose(); }
        Console.WriteLine("Плагин отключён");
        return 0;
    }
}
