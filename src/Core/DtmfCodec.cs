namespace ToneBurst.Core;

/// <summary>
/// Encodes test settings as dual-tone digit strings and decodes them back; both directions share
/// DigitMap, so a digit's tone pair is the same for generation and detection.
/// </summary>
public static class DtmfCodec
{
    // DTMF digit-to-tone mapping: each row is [lowIndex, highIndex]
    private static readonly int[][] DigitMap =
    {
        new[] { 3, 1 }, // 0
        new[] { 0, 0 }, // 1
        new[] { 0, 1 }, // 2
        new[] { 0, 2 }, // 3
        new[] { 1, 0 }, // 4
        new[] { 1, 1 }, // 5
        new[] { 1, 2 }, // 6
        new[] { 2, 0 }, // 7
        new[] { 2, 1 }, // 8
        new[] { 2, 2 }  // 9
    };

    /// <summary>Determine DTMF band (LOW/MID/HIGH) based on test frequency.</summary>
    public static DtmfBand GetBand(double testFreq)
    {
        // Band choice depends only on the test frequency, so encoder and decoder must be given the
        // same frequency to agree on tone sets; 800 Hz falls in LOW and 4000 Hz in MID.
        if (testFreq <= 800.0)
            return new DtmfBand("LOW", new[] { 697.0, 770.0, 852.0, 941.0 }, new[] { 1209.0, 1336.0, 1477.0, 1633.0 }, DigitMap);
        if (testFreq <= 4000.0)
            return new DtmfBand("MID", new[] { 2800.0, 3080.0, 3400.0, 3760.0 }, new[] { 4840.0, 5340.0, 5900.0, 6530.0 }, DigitMap);
        return new DtmfBand("HIGH", new[] { 7900.0, 8700.0, 9600.0, 10600.0 }, new[] { 13700.0, 15100.0, 16700.0, 18500.0 }, DigitMap);
    }

    /// <summary>Encode test frequency as DTMF burst string: '1' + 5-digit frequency.</summary>
    public static string EncodeBurst(double freq)
    {
        int f = (int)Math.Round(freq);
        // Burst code is the prefix '1' plus five digits, e.g. 1000.4 Hz gives "101000";
        // frequencies of 100000 Hz or more produce more than five digits.
        return "1" + f.ToString("D5");
    }

    /// <summary>Encode sweep parameters as DTMF string.</summary>
    public static string EncodeSweep(double sweepStart, double sweepEnd, int sweepOct, double intervalMs)
    {
        // Sweep code is '2' followed by fields of 5, 5, 2 and 4 digits, 17 characters in all,
        // which matches DecodeTones' default maxDigits. Values are truncated, not rounded, and
        // wider values lengthen the string.
        return "2" + string.Format("{0:D5}{1:D5}{2:D2}{3:D4}",
            (int)sweepStart, (int)sweepEnd, sweepOct, (int)intervalMs);
    }

    /// <summary>Encode frequency as 5-digit string.</summary>
    public static string EncodeFrequency(double freq)
    {
        return ((int)Math.Round(freq)).ToString("D5");
    }

    /// <summary>Generate DTMF PCM samples for a string of 0-9 digits.</summary>
    public static double[] GenerateTones(string digits, DtmfBand band, int sampleRate)
    {
        int toneMs = 75;
        // Each digit lasts 75 ms, e.g. 7200 samples at 96 kHz; DecodeTones must use the same
        // length so its token boundaries line up.
        int samplesPerTone = (int)(sampleRate * toneMs / 1000.0);
        int totalSamples = samplesPerTone * digits.Length;
        var output = new double[totalSamples];

        double twoPi = 2.0 * Math.PI;
        // A 5 ms raised-cosine fade at each end of every tone (480 samples at 96 kHz) limits
        // clicks between digits.
        int rampSamples = (int)(sampleRate * 0.005);

        for (int d = 0; d < digits.Length; d++)
        {
            int c = digits[d] - '0';
            // Characters other than 0-9 are left as silence, but they still take up a tone slot,
            // so the following digits keep their positions.
            if (c < 0 || c > 9) continue;

            int loIndex = band.DigitToFreqs[c][0];
            int hiIndex = band.DigitToFreqs[c][1];
            double fLo = band.LowGroup[loIndex];
            double fHi = band.HighGroup[hiIndex];
            int tokenStart = d * samplesPerTone;

            for (int i = 0; i < samplesPerTone; i++)
            {
                double t = (double)i / sampleRate;
                // Each tone is weighted 0.5, so the sum of the two stays within ±1.
                double val = 0.5 * Math.Sin(twoPi * fLo * t) +
                             0.5 * Math.Sin(twoPi * fHi * t);

                if (i < rampSamples)
                {
                    double ramp = 0.5 * (1.0 - Math.Cos(Math.PI * i / rampSamples));
                    val *= ramp;
                }
                else if (i >= samplesPerTone - rampSamples)
                {
                    double ramp = 0.5 * (1.0 - Math.Cos(Math.PI * (samplesPerTone - 1 - i) / rampSamples));
                    val *= ramp;
                }

                output[tokenStart + i] = val;
            }
        }

        return output;
    }

    /// <summary>Decode DTMF tones from PCM samples.</summary>
    public static string DecodeTones(int[] samples, int startSample, int sampleRate, DtmfBand band, int maxDigits = 17)
    {
        int toneMs = 75;
        int samplesPerTone = (int)(sampleRate * toneMs / 1000.0);
        var sb = new System.Text.StringBuilder();

        for (int tokenIndex = 0; tokenIndex < maxDigits; tokenIndex++)
        {
            int tokenStart = startSample + tokenIndex * samplesPerTone;
            // Decoding stops at the first slot that would run past the buffer, so a truncated
            // recording returns fewer digits.
            if (tokenStart + samplesPerTone > samples.Length) break;

            int bestLoIdx = -1, bestHiIdx = -1;
            double bestLoMag = 0.0, bestHiMag = 0.0;

            for (int i = 0; i < band.LowGroup.Length; i++)
            {
                double mag = Goertzel(samples, tokenStart, samplesPerTone, band.LowGroup[i], sampleRate);
                if (mag > bestLoMag) { bestLoMag = mag; bestLoIdx = i; }
            }

            for (int i = 0; i < band.HighGroup.Length; i++)
            {
                double mag = Goertzel(samples, tokenStart, samplesPerTone, band.HighGroup[i], sampleRate);
                if (mag > bestHiMag) { bestHiMag = mag; bestHiIdx = i; }
            }

            // Map the strongest low/high tone pair to its digit
            for (int d = 0; d <= 9; d++)
            {
                // Every low/high index pair in DigitMap is unique, so at most one digit matches.
                // Pairs not used by any digit, including the result for silence, which stays at
                // -1/-1, append nothing.
                if (band.DigitToFreqs[d][0] == bestLoIdx && band.DigitToFreqs[d][1] == bestHiIdx)
                {
                    sb.Append(d);
                    break;
                }
            }
        }

        return sb.ToString();
    }

    private static double Goertzel(int[] samples, int start, int length, double freq, int sampleRate)
    {
        // The bin index is fractional (k = N*freq/fs, not rounded); it is used together with the
        // non-integer w below.
        double k = length * freq / sampleRate;
        double w = (2.0 * Math.PI * k) / length;
        double cosw = 2.0 * Math.Cos(w);

        double s0 = 0.0;
        double s1 = 0.0;

        for (int i = 0; i < length; i++)
        {
            double s2 = samples[start + i] + cosw * s1 - s0;
            s0 = s1;
            s1 = s2;
        }

        // The squared magnitude uses the last two filter states; the square root returns
        // amplitude, which is enough for comparing tones.
        return Math.Sqrt(s1 * s1 + s0 * s0 - cosw * s1 * s0);
    }

    /// <summary>Gets the low and high frequencies for a given digit.</summary>
    public static Tuple<double, double> GetFrequenciesForDigit(int digit, DtmfBand band)
    {
        if (digit < 0 || digit > 9) throw new ArgumentOutOfRangeException(nameof(digit));
        int[] indices = DigitMap[digit];
        double loFreq = band.LowGroup[indices[0]];
        double hiFreq = band.HighGroup[indices[1]];
        return Tuple.Create(loFreq, hiFreq);
    }
}
