/*
 * Plays alert sounds and voice cues through one NAudio output device, which is opened the first
 * time any cue is requested. Each speak method calls EnsureOutput. That builds an AlertAudioMixer
 * from embedded WAV clips, applies the current ducking level and starts a WaveOutEvent that pulls
 * samples from the mixer; cues then reach the mixer through Enqueue. If loading or opening fails,
 * a failed flag is latched and the message goes to Error, so later calls return quietly until
 * SetActive(false) clears the flag.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NAudio.Wave;

namespace TorpedoControl;

internal sealed class EnemySiren : IDisposable
{
    private WaveOutEvent output;
    private AlertAudioMixer mixer;
    private int duckPercent = 70;
    private bool failed;
    public string Error { get; private set; } = "";
    /// <summary>
    /// Clamps to 0–100, so 150 becomes 100; the value is kept even while the mixer is null, so
    /// EnsureOutput can apply it when the mixer is built.
    /// </summary>
    public void SetDucking(int percent) { duckPercent = Math.Clamp(percent, 0, 100); mixer?.SetDucking(duckPercent); }
    private bool EnsureOutput()
    {
        if (failed) return false;
        if (output != null) return true;
        // Only InvalidOperationException, IOException, MmException and ArgumentException are
        // turned into the failed state; any other exception escapes to the caller.
        try
        {
            // The ??= keeps a mixer built by an earlier attempt whose device opening failed, so a
            // retry reuses the decoded clips instead of reading them again.
            mixer ??= new(ReadWave("EnemySiren"), new Dictionary<string, float[]>
            {
                ["TargetDetected"] = ReadWave("TargetDetected"), ["TargetLocked"] = ReadWave("TargetLocked"),
                ["Launch"] = ReadWave("Launch"), ["IncomingMissile"] = ReadWave("IncomingMissile"),
                ["AutoInterceptOn"] = ReadWave("AutoInterceptOn"), ["AutoInterceptOff"] = ReadWave("AutoInterceptOff"),
                ["AutoTargetOn"] = ReadWave("AutoTargetOn"), ["AutoTargetOff"] = ReadWave("AutoTargetOff"),
                ["AutoLaunchOn"] = ReadWave("AutoLaunchOn"), ["AutoLaunchOff"] = ReadWave("AutoLaunchOff"),
                ["EnemyPowerLost"] = ReadWave("EnemyPowerLost"), ["AttackModeOn"] = ReadWave("AttackModeOn"),
                ["ReturnToFormation"] = ReadWave("ReturnToFormation"), ["FormationStarted"] = ReadWave("FormationStarted"),
                ["EnemyPlayerKilled"] = ReadWave("EnemyPlayerKilled"),
            }, 44100);
            mixer.SetDucking(duckPercent);
            var candidate = new WaveOutEvent { DesiredLatency = 100 };
            // If Init or Play throws, the half-built device is disposed before the exception is
            // rethrown, so output stays null.
            try { candidate.Init(new MixerProvider(mixer)); candidate.Play(); }
            catch { candidate.Dispose(); throw; }
            output = candidate; Error = ""; return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or NAudio.MmException or ArgumentException) { failed = true; Error = ex.Message; return false; }
    }
    /// <summary>
    /// Adapts the mixer to ISampleProvider and declares 44100 Hz mono IEEE float, so the device
    /// pulls samples straight from mixer.Read.
    /// </summary>
    private sealed class MixerProvider(AlertAudioMixer mixer) : NAudio.Wave.ISampleProvider
    {
        public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(44100, 1);
        public int Read(float[] buffer, int offset, int count) => mixer.Read(buffer, offset, count);
    }
    /// <summary>
    /// Maps each clip name to its sample count; the first missing or wrongly formatted clip throws
    /// IOException instead of returning a partial map.
    /// </summary>
    internal static Dictionary<string, int> ValidateAssets() => new[] {"EnemySiren","TargetDetected","TargetLocked","Launch","IncomingMissile","AutoInterceptOn","AutoInterceptOff","AutoTargetOn","AutoTargetOff","AutoLaunchOn","AutoLaunchOff","EnemyPowerLost","EnemyPlayerKilled","AttackModeOn","ReturnToFormation","FormationStarted"}.ToDictionary(name=>name,name=>ReadWave(name).Length);
    private static float[] ReadWave(string name)
    {
        // Clips are embedded resources named after the namespace, for example
        // TorpedoControl.Launch.wav; a missing resource becomes an IOException, which
        // EnsureOutput's filter catches.
        using var stream=typeof(EnemySiren).Assembly.GetManifestResourceStream(typeof(EnemySiren).Namespace+"."+name+".wav")??throw new IOException("Не найден звук: "+name);
        using var reader=new WaveFileReader(stream);
        // Only 44100 Hz mono is accepted, matching the rate given to the mixer and the format
        // MixerProvider declares.
        if(reader.WaveFormat.SampleRate!=44100||reader.WaveFormat.Channels!=1)throw new IOException("Звук должен быть 44100 Гц, моно: "+name);
        // Samples are read in blocks of 4096 floats, and only the n values actually filled are
        // kept from the last, shorter block.
        var provider=reader.ToSampleProvider();var samples=new List<float>();var block=new float[4096];int n;
        while((n=provider.Read(block,0,block.Length))>0)samples.AddRange(block.Take(n));
        return samples.ToArray();
    }
    /// <summary>
    /// Returns before touching the device when neither flag is set; with both set, the detected cue
    /// is queued ahead of the locked cue.
    /// </summary>
    public void Speak(bool detected,bool locked){if((!detected&&!locked)||!EnsureOutput())return;if(detected)mixer.Enqueue("TargetDetected",false);if(locked)mixer.Enqueue("TargetLocked",false);}
    public void SpeakLaunch(){if(EnsureOutput())mixer.Enqueue("Launch",true);}
    public void SpeakIncomingMissile(){if(EnsureOutput())mixer.Enqueue("IncomingMissile",false);}
    public void SpeakCombat(bool powerLost,bool playerKilled)
    {
        if((!powerLost&&!playerKilled)||!EnsureOutput())return;
        if(powerLost)mixer.Enqueue("EnemyPowerLost",false);
        if(playerKilled)mixer.Enqueue("EnemyPlayerKilled",false);
    }
    public void CancelVoice()=>mixer?.CancelVoice();
    public void SpeakFleetAction(string kind)
    {
        // An unknown kind maps to an empty name, so nothing is queued and the device is not
        // opened.
        string name=kind switch{"AttackOn"=>"AttackModeOn","ReturnToFormation"=>"ReturnToFormation","FormationStarted"=>"FormationStarted",_=>""};
        if(name.Length>0&&EnsureOutput())mixer.Enqueue(name,true);
    }
    public void SpeakAutoIntercept(bool enabled)=>Notify(enabled,"AutoInterceptOn","AutoInterceptOff");
    public void SpeakAutoTarget(bool enabled)=>Notify(enabled,"AutoTargetOn","AutoTargetOff");
    public void SpeakAutoLaunch(bool enabled)=>Notify(enabled,"AutoLaunchOn","AutoLaunchOff");
    private void Notify(bool enabled,string on,string off){if(EnsureOutput())mixer.Enqueue(enabled?on:off,true);}
    /// <summary>
    /// Deactivating never opens the device and clears the failed latch, so the next activation
    /// calls EnsureOutput again.
    /// </summary>
    public void SetActive(bool active){if(active){if(EnsureOutput())mixer.SetActive(true);}else{mixer?.SetActive(false);failed=false;}}
    /// <summary>
    /// The mixer is silenced and its voice cancelled before the device stops; output is set to
    /// null, so a later EnsureOutput would open a new device.
    /// </summary>
    public void Dispose(){mixer?.SetActive(false);mixer?.CancelVoice();output?.Stop();output?.Dispose();output=null;}
}
