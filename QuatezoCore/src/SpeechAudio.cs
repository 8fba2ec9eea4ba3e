namespace Quatezo.Core;

/// A recording for the speech engine: 16 kHz mono samples from 48 kHz 16-bit PCM. 48 kHz is
/// three times that, so one sample in three is kept, after a low-pass filter at 7 kHz that
/// keeps what lies above the new 8 kHz limit from folding back into the speech band.
public static class SpeechAudio
{
	public const int SampleRate = 16000;

	/// <summary>
	/// The cutoff is a fraction of the 48 kHz rate: 7/48 is 7 kHz. 33 taps give an odd length with
	/// one centre tap, so the filter has no shift.
	/// </summary>
	private static readonly float[] Taps = LowPass(33, 7.0 / 48);

	public static float[] From48k(ReadOnlySpan<short> pcm)
	{
		// Trailing samples that do not fill a group of three are dropped: 100 input samples give
		// 33.
		var output = new float[pcm.Length / 3];
		var center = Taps.Length / 2;
		for (var j = 0; j < output.Length; j++)
		{
			var at = j * 3;
			double sum = 0;
			for (var i = 0; i < Taps.Length; i++)
			{
				var source = at + i - center;
				// Samples past either edge count as silence.
				if (source >= 0 && source < pcm.Length) sum += Taps[i] * pcm[source];
			}
			// Dividing by 32768 maps 16-bit samples to [-1, 1). The clamp catches filter overshoot
			// on loud input.
			output[j] = (float)Math.Clamp(sum / 32768.0, -1, 1);
		}
		return output;
	}

	/// A sinc filter windowed with a Blackman window: smooth at both ends, so its edges add
	/// little ripple to the response.
	private static float[] LowPass(int count, double cutoff)
	{
		var taps = new double[count];
		var mid = count / 2;
		for (var i = 0; i < count; i++)
		{
			var step = i - mid;
			// At step 0 sin(x)/x tends to its limit, 2·cutoff, avoiding a division by zero.
			var value = step == 0 ? 2 * cutoff : Math.Sin(2 * Math.PI * cutoff * step) / (Math.PI * step);
			var window = 0.42
				- 0.5 * Math.Cos(2 * Math.PI * i / (count - 1))
				+ 0.08 * Math.Cos(4 * Math.PI * i / (count - 1));
			taps[i] = value * window;
		}
		// Normalised for unity gain at DC, so the level stays as found.
		var sum = taps.Sum();
		return taps.Select(v => (float)(v / sum)).ToArray();
	}
}
