/*
 * Builds one tone-burst sweep recording and writes it as a WAV file. Generate first computes every
 * segment's position, then fills a zeroed integer buffer: a one-second silent lead-in, DTMF digits
 * describing the sweep, a start PRN sync block, one 4-cycle burst per frequency slot, two seconds
 * of quiet and an end PRN block with the same samples. Pink noise is added over the whole buffer
 * last; then the file is written, a summary is logged and the layout returned.
 */
using ToneBurst.Core;

namespace ToneBurst.Services;

public class SweepGenerateOptions
{
    public double SweepStart { get; set; } = 100.0;
    public double SweepEnd { get; set; } = 20000.0;
    public int SweepOct { get; set; } = 3;
    public double HeadroomDb { get; set; } = 3.0;
    public double Distortion { get; set; }
    public double DistortionMod { get; set; }
    public double NoiseDb { get; set; }
    public bool UseDistortion { get; set; }
    public DistortionMode[]? Modes { get; set; }
    public string? OutputPath { get; set; }
}

public class SweepGenerateResult
{
    public string WavPath { get; set; } = "";
    public List<double> Frequencies { get; set; } = new();
    public double IntervalMs { get; set; }
    public int TotalSamples { get; set; }
}

public class SweepGenerator
{
    private readonly DirectoryManager _dirs;
    private readonly ILogger _log;

    public SweepGenerator(DirectoryManager dirs, ILogger log)
    {
        _dirs = dirs;
        _log = log;
    }

    public SweepGenerateResult Generate(SweepGenerateOptions opts)
    {
        const int SR = AudioConstants.SampleRate;
        
        long peakAmp = AudioConstants.GetPeakAmplitude(opts.HeadroomDb);


        const double twoPi = 2.0 * Math.PI;

        // Slots last 25 periods of the start frequency but never under 250 ms: a 100 Hz start
        // gives 250 ms (24000 samples at 96 kHz), a 50 Hz start gives 500 ms.
        double intervalMs = Math.Max(250.0, 1000.0 / opts.SweepStart * 25);
        int intervalSamples = (int)Math.Round(intervalMs * SR / 1000.0);

        var frequencies = new List<double>();
        double freq = opts.SweepStart;
        double octMult = Math.Pow(2.0, 1.0 / opts.SweepOct);
        // Steps by 2^(1/SweepOct) up to SweepEnd inclusive; only the stored copy is rounded, so
        // rounding does not accumulate. Example at 1/3 octave from 100 Hz: 100, 126, 159, 200. An
        // end below the start gives no bursts.
        while (freq <= opts.SweepEnd)
        {
            frequencies.Add(Math.Round(freq));
            freq *= octMult;
        }

        int startToneSamples = (int)(SR * 1.0);

        var startBand = DtmfCodec.GetBand(opts.SweepStart);
        int dtmfSymbolSamples = (int)(SR * 0.05);
        int dtmfGapSamples = (int)(SR * 0.025);
        // Each digit takes 50 ms of tone plus 25 ms of silence, 7200 samples at 96 kHz.
        int dtmfTotalPerDigit = dtmfSymbolSamples + dtmfGapSamples;
        string dtmfDigits = DtmfCodec.EncodeSweep(opts.SweepStart, opts.SweepEnd, opts.SweepOct, intervalMs);
        int dtmfTotalSamples = dtmfDigits.Length * dtmfTotalPerDigit;

        int endToneSamples = (int)(SR * 1.0);
        int prnSamples = (int)(SR * 0.1);
        // Half the start frequency, capped at 2 kHz, and logged as the high-pass cutoff: a 100 Hz
        // start gives 50 Hz.
        double prnFreq = Math.Min(2000.0, opts.SweepStart / 2.0);
        double[] startPrnSignal = PrnSync.GenerateFiltered(prnSamples, SR, prnFreq);
        int baseGapSamples = (int)(SR * 1.0);

        int totalBurstSamples = intervalSamples * frequencies.Count;

        // With Modes null the sweep is written clean even when UseDistortion is set.
        bool useDistortion = opts.UseDistortion && opts.Modes != null;

        int quietPeriodSamples = (int)(SR * 1.0);
        int preEndPrnGapSamples = (int)(SR * 1.0);
        int endSilence = (int)(SR * 0.5);

        int startTonePos = startToneSamples;
        // This is where the start sync begins, after the coded digits and the end-tone gap.
        int startPrnPos = startTonePos + dtmfTotalSamples + endToneSamples;
        int firstBurstPos = startPrnPos + prnSamples + baseGapSamples;
        // This is the start of the end sync. It comes after every burst slot plus 2 s of quiet.
        int endPrnPos = firstBurstPos + totalBurstSamples + quietPeriodSamples + preEndPrnGapSamples;
        // Order from the start: 1 s silence, DTMF, 1 s gap, 100 ms PRN, 1 s gap, the burst slots,
        // 2 s quiet, 100 ms end PRN, 0.5 s trailing silence. actualSpacing, the distance between
        // the two PRN starts, is only logged.
        int totalSamples = endPrnPos + prnSamples + endSilence;
        int actualSpacing = endPrnPos - startPrnPos;
        int[] signal = new int[totalSamples];

        // Generate DTMF start burst in high band
        double startBurstPeak = peakAmp * 0.25;

        // Each 50 ms symbol gets a Hann window, and each tone peaks at a quarter of peakAmp, so
        // the pair stays within half of it. Every character of dtmfDigits is read as a numeric
        // digit.
        for (int d = 0; d < dtmfDigits.Length; d++)
        {
            var freqs = DtmfCodec.GetFrequenciesForDigit((int)char.GetNumericValue(dtmfDigits[d]), startBand);
            int digitPos = startTonePos + d * dtmfTotalPerDigit;

            for (int n = 0; n < dtmfSymbolSamples; n++)
            {
                double t = (double)n / SR;
                double window = 0.5 * (1.0 - Math.Cos(twoPi * n / (dtmfSymbolSamples - 1)));
                double tone1 = freqs.Item1 * twoPi * t;
                double tone2 = freqs.Item2 * twoPi * t;
                double value = window * startBurstPeak * (Math.Sin(tone1) + Math.Sin(tone2));
                signal[digitPos + n] = (int)Math.Round(value);
            }
        }

        // Generate start PRN with high-pass filter
        int prnRampSamples = (int)(SR * 0.01);
        // Half of peakAmp, with 10 ms (960-sample) raised-cosine fades at both ends so the block
        // starts and stops without a step.
        double prnPeak = peakAmp * 0.5;

        for (int n = 0; n < prnSamples; n++)
        {
            double window = 1.0;
            if (n < prnRampSamples)
                window = 0.5 * (1.0 - Math.Cos(Math.PI * n / prnRampSamples));
            else if (n >= prnSamples - prnRampSamples)
            {
                int p = n - (prnSamples - prnRampSamples);
                window = 0.5 * (1.0 + Math.Cos(Math.PI * p / prnRampSamples));
            }
            signal[startPrnPos + n] = (int)Math.Round(startPrnSignal[n] * prnPeak * window);
        }

        // Generate bursts with or without distortion
        for (int fi = 0; fi < frequencies.Count; fi++)
        {
            double f = frequencies[fi];
            // Bursts start 500 samples, about 5.2 ms, into their slot. A distorted burst is longer
            // than a clean one because ApplyDistortion appends a tail, and it is normalized to a
            // peak of 1 before scaling by peakAmp.
            int burstPos = firstBurstPos + fi * intervalSamples + 500;

            if (useDistortion)
            {
                // Apply distortion only to the burst itself
                var cleanBurst = BurstDSP.GenerateCleanBurst(f, SR);
                var distortedBurst = BurstDSP.ApplyDistortion(cleanBurst, f, SR, opts.Modes!, out _);
                
                BurstDSP.WriteBurst(signal, burstPos, distortedBurst, peakAmp);
            }
            else
            {
                var burst = BurstDSP.GenerateCleanBurst(f, SR);
                BurstDSP.WriteBurst(signal, burstPos, burst, peakAmp);
            }
        }

        // Generate end PRN
        for (int n = 0; n < prnSamples; n++)
        {
            double window = 1.0;
            if (n < prnRampSamples)
                window = 0.5 * (1.0 - Math.Cos(Math.PI * n / prnRampSamples));
            else if (n >= prnSamples - prnRampSamples)
            {
                int p = n - (prnSamples - prnRampSamples);
                window = 0.5 * (1.0 + Math.Cos(Math.PI * p / prnRampSamples));
            }
            // Same reference and fades as the start block, so both sync blocks carry identical
            // samples.
            signal[endPrnPos + n] = (int)Math.Round(startPrnSignal[n] * prnPeak * window);
        }

        // Add noise if requested
        BurstDSP.AddPinkNoise(signal, peakAmp, opts.NoiseDb);

        // Generate output path
        string wavBase = $"toneburst_sweep_{(int)opts.SweepStart}Hz-{(int)opts.SweepEnd}Hz_1-{opts.SweepOct}oct";
        // Example name: 100 to 20000 Hz at 1/3 octave with 60 dB noise gives
        // toneburst_sweep_100Hz-20000Hz_1-3oct_noise60dB; frequencies and noise level are
        // truncated to whole numbers.
        if (useDistortion)
            wavBase += "_distortion";
        if (opts.NoiseDb > 0)
            wavBase += $"_noise{(int)opts.NoiseDb}dB";

        // An explicit OutputPath keeps its name with the extension forced to .wav; otherwise the
        // file goes to the GEN directory.
        string wavPath = opts.OutputPath != null
            ? Path.ChangeExtension(opts.OutputPath, ".wav")
            : _dirs.GetOutputPath(wavBase, ".wav", OutputMode.Generate);

        WavFile.Write(wavPath, signal, SR);

        double totalMs = (double)totalSamples / SR * 1000.0;
        // The DTMF start is 1000 ms because the lead-in is fixed at one second.
        double dtmfMs = (double)startTonePos / SR * 1000.0;
        double startPrnMs = (double)startPrnPos / SR * 1000.0;
        double endPrnMs = (double)endPrnPos / SR * 1000.0;
        double firstBurstMs = (double)firstBurstPos / SR * 1000.0;

        _log.Info("");
        _log.Info("Tone Burst Sweep WAV Generated");
        _log.Info("==============================");
        _log.Info($"  Frequency Range  : {opts.SweepStart} Hz - {opts.SweepEnd} Hz");
        _log.Info($"  Cycles           : 4");
        _log.Info($"  Octave Stepping  : 1/{opts.SweepOct} octave");
        _log.Info($"  Number of Bursts : {frequencies.Count}");
        _log.Info($"  Burst Interval   : {intervalMs:F2} ms");
        _log.Info($"  DTMF Encoding    : '{dtmfDigits}' [{startBand.Name} band] at {dtmfMs:F0}ms");
        _log.Info($"  PRN HP Cutoff    : {prnFreq:F0} Hz (2-pole Butterworth)");
        _log.Info($"  Sync Signals     : Start PRN at {startPrnMs:F0}ms, End PRN at {endPrnMs:F0}ms");
        _log.Info($"  PRN-to-PRN Span  : {actualSpacing} samples ({(double)actualSpacing / SR * 1000.0:F1} ms)");
        _log.Info($"  Bursts Start At  : {firstBurstMs:F1} ms");
        _log.Info($"  Sample Rate      : {SR} Hz");
        _log.Info($"  Bit Depth        : 24-bit");
        _log.Info($"  Total Duration   : {totalMs:F2} ms ({totalMs / 1000.0:F3} s)");
        if (useDistortion || opts.NoiseDb > 0)
        {
            _log.Info($"Distortion Parameters:");
            if (useDistortion && opts.Modes != null)
            {
                _log.Info("  Type             : Multi-mode peaking EQ");
                for (int i = 0; i < opts.Modes.Length; i++)
                {
                    var m = opts.Modes[i];
                    if (m.IsActive)
                    {
                        _log.Info($"  Mode {i + 1}          : freq={m.FreqRatio:F2}x Q={m.Q:F0} gain={m.GainDb:F0}dB window={m.WindowCyc:F1}Cyc delay={m.DelayCyc:F1}Cyc");
                    }
                }
            }
            if (opts.NoiseDb > 0)
            {
                _log.Info($"  Added Noise      : -{opts.NoiseDb} dB (Gaussian pink noise)");
            }
        }
        _log.Info("");
        _log.Info("Frequencies:");
        for (int fi = 0; fi < frequencies.Count; fi++)
        {
            // Listed times are slot starts; each burst itself begins 500 samples later.
            _log.Info($"  {fi + 1}. {frequencies[fi]:F2} Hz at {firstBurstMs + fi * intervalMs:F2} ms");
        }
        _log.Info("  Output File      : " + wavPath);
        _log.Info("");

        // Frequencies is the list used to place the bursts, holding the rounded values.
        return new SweepGenerateResult
        {
            WavPath = wavPath,
            Frequencies = frequencies,
            IntervalMs = intervalMs,
            TotalSamples = totalSamples
        };
    }
}
