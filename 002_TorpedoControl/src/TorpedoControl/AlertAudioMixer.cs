/*
 * Mixes a looping siren and queued phrase clips into one float sample stream. All state sits
 * behind one lock, so the setters, Enqueue and CancelVoice can run on other threads while Read
 * pulls samples.
 */
namespace TorpedoControl;

/// <summary>One output stream for weapon loops and independent, noncolliding named phrases.</summary>
public sealed class AlertAudioMixer(float[] siren, Dictionary<string, float[]> phrases, int sampleRate)
{
	readonly object gate = new();
	readonly float[] siren = siren;
	readonly Dictionary<string, float[]> phrases = phrases;
	readonly Queue<string> pending = new();
	readonly int sampleRate = sampleRate;
	float[]? voice;
	int sirenPosition, voicePosition;
	float gain = 1;
	int duckPercent = 70;
	bool active;
	public void SetActive(bool value) { lock (gate) active = value; }
	public void SetDucking(int percent) { lock (gate) duckPercent = Math.Clamp(percent, 0, 100); }
	public void Enqueue(string name, bool allowRepeated = false)
	{
		// Unknown or empty clips are dropped. A name already waiting is skipped unless
		// allowRepeated is set, but the phrase now playing is not checked.
		lock (gate) if (phrases.TryGetValue(name, out var clip) && clip.Length > 0
			&& (allowRepeated || !pending.Contains(name))) pending.Enqueue(name);
	}
	public void CancelVoice() { lock (gate) { pending.Clear(); voice = null; voicePosition = 0; } }
	public int Read(float[] buffer, int offset, int count)
	{
		lock (gate)
		{
			for (int n = offset; n < offset + count; n++)
			{
				if (voice is null && pending.Count > 0) { voice = phrases[pending.Dequeue()]; voicePosition = 0; }
				// While a phrase plays the siren is ducked, and the phrase itself is not scaled;
				// at 70 percent the target gain is 0.3. Gain falls over 0.04 s and rises over 0.2
				// s, so at 48000 Hz the falling step is 1/1920 and 1 to 0.3 takes about 1344
				// samples.
				float target = voice is null ? 1f : 1f - duckPercent / 100f;
				float step = 1f / (sampleRate * (target < gain ? 0.04f : 0.2f));
				gain = target < gain ? Math.Max(target, gain - step) : Math.Min(target, gain + step);
				float value = 0;
				if (active && siren.Length > 0) { value = siren[sirenPosition] * gain; sirenPosition = (sirenPosition + 1) % siren.Length; }
				if (voice is not null)
				{
					value += voice[voicePosition++];
					if (voicePosition == voice.Length) voice = null;
				}
				buffer[n] = Math.Clamp(value, -1f, 1f);
			}
		}
		return count;
	}
}
