// Stand-in for NAudio.WinMM's WaveOutEvent, built into the desktop program only when it is not
// built for Windows, where there is no winmm.dll to play through. It plays to nowhere: a background
// thread pulls the provider's bytes at the real rate, a block of half the latency at a time, and
// discards them. Play, Pause, Stop, PlaybackState and PlaybackStopped (raised on the creator's
// synchronization context once the thread ends) behave as NAudio's.
using System.Diagnostics;

namespace NAudio.Wave;

public class WaveOutEvent : IWavePlayer
{
    readonly SynchronizationContext? context = SynchronizationContext.Current;
    readonly object gate = new();
    IWaveProvider? provider;
    Thread? thread;
    volatile PlaybackState state = PlaybackState.Stopped;
    public int DesiredLatency { get; set; } = 300;
    public float Volume { get; set; } = 1;
    public PlaybackState PlaybackState => state;
    public WaveFormat OutputWaveFormat => provider!.WaveFormat;
    public event EventHandler<StoppedEventArgs>? PlaybackStopped;

    public void Init(IWaveProvider waveProvider)
    {
        if (state != PlaybackState.Stopped) throw new InvalidOperationException("Can't re-initialize during playback");
        provider = waveProvider;
    }

    public void Play()
    {
        if (provider is null) throw new InvalidOperationException("Must call Init first");
        lock (gate)
        {
            if (state == PlaybackState.Playing) return;
            var starting = state == PlaybackState.Stopped;
            state = PlaybackState.Playing; Monitor.PulseAll(gate);
            if (starting) { thread = new Thread(Pull) { IsBackground = true, Name = "WaveOutEvent stand-in" }; thread.Start(); }
        }
    }

    public void Pause() { lock (gate) if (state == PlaybackState.Playing) state = PlaybackState.Paused; }

    public void Stop()
    {
        Thread? running;
        lock (gate) { state = PlaybackState.Stopped; Monitor.PulseAll(gate); running = thread; thread = null; }
        if (running != Thread.CurrentThread) running?.Join();
    }

    void Pull()
    {
        Exception? error = null;
        try
        {
            var format = provider!.WaveFormat;
            int blockMs = Math.Max(1, DesiredLatency / 2);
            var block = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond * blockMs / 1000 / format.BlockAlign * format.BlockAlign)];
            var clock = Stopwatch.StartNew(); long due = 0;
            while (true)
            {
                lock (gate)
                {
                    while (state == PlaybackState.Paused) { Monitor.Wait(gate); clock.Restart(); due = 0; }
                    if (state == PlaybackState.Stopped) break;
                }
                // The end of the stream ends playback, as on Windows.
                if (provider.Read(block, 0, block.Length) == 0) { lock (gate) state = PlaybackState.Stopped; break; }
                due += blockMs;
                var wait = due - clock.ElapsedMilliseconds;
                if (wait > 0) lock (gate) if (state == PlaybackState.Playing) Monitor.Wait(gate, (int)wait);
            }
        }
        catch (Exception ex) { error = ex; lock (gate) state = PlaybackState.Stopped; }
        var stopped = PlaybackStopped;
        if (stopped is null) return;
        if (context is null) stopped(this, new StoppedEventArgs(error));
        else context.Post(_ => stopped(this, new StoppedEventArgs(error)), null);
    }

    public void Dispose() => Stop();
}
