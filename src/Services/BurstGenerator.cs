/*
 * Builds a test WAV for one frequency: a DTMF header that encodes the frequency, a high-pass
 * filtered PRN sync block, a tone burst that distortion modes can reshape, and a second PRN. Pink
 * noise is then added over the whole file. All section offsets are computed first from fixed gaps,
 * the sample array is allocated once at the total length, and each section is written into its
 * slot. BurstAnalyzer assumes the same header and sync offsets, so changing one side needs the
 * same change on the other.
 */
using ToneBurst.Core;

namespace ToneBurst.Services;

public class BurstGenerateOptions
{
    public double Frequency { get; set; } = 1000;
    public double HeadroomDb { get; set; } = 3.0;
    public double Distortion { get; set; }
    public double DistortionMod { get; set; }
    public double NoiseDb { get; set; }
    public bool OutputWav { get; set; } = true;
    public bool UseDistortion { get; set; }
    public DistortionMode[]? Modes { get; set; }
    public bool OutputSvg { get; set; }
    public bool OutputPng { get; set; }
    public string? OutputPath { get; set; }
}

public class BurstGenerateResult
{
    public int[] Samples { get; set; } = Array.Empty<int>();
    public string WavPath { get; set; } = "";
    public string OutputBaseName { get; set; } = "";
    public double Frequency { get; set; }
    public int BurstSamples { get; set; }
    public int BurstStartSample { get; set; }
    public double DtmfDurationMs { get; set; }
    public double BurstStartMs { get; set; }
    public string DtmfDigits { get; set; } = "";
    public string DtmfBandName { get; set; } = "";
    public int EndPrnStartSample { get; set; }
    public bool HasDistortion { get; set; }
    public string DistortionType { get; set; } = "";
    public int DistortionPeriods { get; set; }
    public double DistortionAmplitude { get; set; }
    public double DistortionFreqShift { get; set; }
}

public class BurstGenerator
{
    private readonly DirectoryManager _dirs;
    private readonly ILogger _log;

    public BurstGenerator(DirectoryManager dirs, ILogger log)
    {
        _dirs = dirs;
        _log = log;
    }

    public BurstGenerateResult Generate(BurstGenerateOptions opts)
    {
        int sampleRate = AudioConstants.SampleRate;
        long peakAmp = AudioConstants.GetPeakAmplitude(opts.HeadroomDb);

        double testFreq = opts.Frequency;
        double twoPi = 2.0 * Math.PI;
        // This is four periods, for example 192 samples at 48000 Hz and 1000 Hz. It only appears
        // in the result as BurstSamples; the body itself comes from BurstDSP.
        int periodSamples = (int)Math.Round(sampleRate * 4.0 / testFreq);

        // --- Build DTMF header ---
        int dtmfStart = (int)(sampleRate * 1.0);
        DtmfBand band = DtmfCodec.GetBand(testFreq);
        string digits = DtmfCodec.EncodeBurst(testFreq);

        int burstDur = (int)(sampleRate * 0.05);   // 50 ms fixed
        int silenceDur = (int)(sampleRate * 0.025); // 25 ms fixed
        int digitStep = burstDur + silenceDur;      // 75 ms
        int dtmfLen = digits.Length * digitStep;    // 6 * 75ms = 450ms

        int dtmfGap = (int)(sampleRate * 1.0);          // 1 s silence after DTMF
        int prnWindowSamples = (int)(sampleRate * 0.1); // 100 ms (sync correlation window)
        double prnHpCutoff = Math.Min(2000.0, testFreq / 2.0);
        // The same PRN array serves both sync blocks, and BurstAnalyzer recomputes the cutoff
        // min(2000, f/2) from the frequency it decodes.
        double[] prn = PrnSync.GenerateFiltered(prnWindowSamples, sampleRate, prnHpCutoff);

        int headerGap = (int)(sampleRate * 1.0);        // 1 s silence after header PRN

        // Distortion needs both the flag and a Modes array; without it, tailLen stays 0.
        bool hasDistortion = opts.UseDistortion && opts.Modes != null;

        // --- Build analyzable burst: separate body, then distort body only ---
        double[] cleanBody = BurstDSP.GenerateCleanBurst(testFreq, sampleRate);

        double[] burstTone;
        int tailLen = 0;
        if (hasDistortion)
        {
            burstTone = BurstDSP.ApplyDistortion(cleanBody, testFreq, sampleRate, opts.Modes!, out tailLen);
        }
        else
        {
            burstTone = cleanBody;
        }
        // The body length, including any distortion tail, shifts the end PRN and the total length.
        int bodyLen = burstTone.Length;

        // --- Gaps between sections ---
        int gap1 = (int)(sampleRate * 1.0);
        int gap2 = (int)(sampleRate * 1.0);
        int gap3 = (int)(sampleRate * 0.5);

        // --- Sample layout ---
        //   [silence(1s)][DTMF][dtmfGap(1s)][headerPRN(100ms)][headerGap(1s)]
        //   [body][gap1(1s)][gap2(1s)][endPRN(100ms)][gap3(500ms)]
        int headerPrnStart = dtmfStart + dtmfLen + dtmfGap;
        // For a six-digit header at 48000 Hz, the header PRN starts at 48000 + 21600 + 48000 =
        // 117600 and the burst at 117600 + 4800 + 48000 = 170400.
        int burstStart = headerPrnStart + prnWindowSamples + headerGap;
        int endPrnStart = burstStart + bodyLen + gap1 + gap2;
        int totalLen = endPrnStart + prnWindowSamples + gap3;

        var samples = new int[totalLen];

        // --- DTMF header ---
        double dtmfPeak = peakAmp * 0.25;
        // Each digit tone sums two sines at a quarter of peakAmp each, so it peaks at no more than
        // half of peakAmp, and a Hann window shapes it over 50 ms. The expression digits[w] - '0'
        // turns the digit character into its keypad index.
        for (int w = 0; w < digits.Length; w++)
        {
            var (f1, f2) = DtmfCodec.GetFrequenciesForDigit(digits[w] - '0', band);
            int pos = dtmfStart + w * digitStep;
            for (int i = 0; i < burstDur; i++)
            {
                double t = (double)i / sampleRate;
                double tone = 0.5 * (1.0 - Math.Cos(twoPi * i / (burstDur - 1)))
                            * dtmfPeak * (Math.Sin(twoPi * f1 * t) + Math.Sin(twoPi * f2 * t));
                samples[pos + i] = (int)Math.Round(tone);
            }
        }

        // --- Header PRN ---
        int syncEdgeRamp = (int)(sampleRate * 0.01);
        double prnPeakHeader = peakAmp * 0.5;
        // Raised-cosine fades over the first and last 10 ms (480 samples at 48000 Hz) soften the
        // PRN edges, and the middle runs at half of peakAmp.
        for (int i = 0; i < prnWindowSamples; i++)
        {
            double phase = 1.0;
            if (i < syncEdgeRamp)
                phase = 0.5 * (1.0 - Math.Cos(Math.PI * i / syncEdgeRamp));
            else if (i >= prnWindowSamples - syncEdgeRamp)
            {
                int ei = i - (prnWindowSamples - syncEdgeRamp);
                phase = 0.5 * (1.0 + Math.Cos(Math.PI * ei / syncEdgeRamp));
            }
            samples[headerPrnStart + i] = (int)Math.Round(prn[i] * prnPeakHeader * phase);
        }

        // --- Burst body (4 periods + optional distortion tail) ---
        BurstDSP.WriteBurst(samples, burstStart, burstTone, peakAmp);

        // --- End PRN ---
        double endPrnPeak = peakAmp * 0.5;
        // The end PRN repeats the header PRN with the same ramps and level.
        for (int i = 0; i < prnWindowSamples; i++)
        {
            double phase = 1.0;
            if (i < syncEdgeRamp)
                phase = 0.5 * (1.0 - Math.Cos(Math.PI * i / syncEdgeRamp));
            else if (i >= prnWindowSamples - syncEdgeRamp)
            {
                int ei = i - (prnWindowSamples - syncEdgeRamp);
                phase = 0.5 * (1.0 + Math.Cos(Math.PI * ei / syncEdgeRamp));
            }
            samples[endPrnStart + i] = (int)Math.Round(prn[i] * endPrnPeak * phase);
        }

        // --- Background pink noise ---
        BurstDSP.AddPinkNoise(samples, peakAmp, opts.NoiseDb, 12345);

        // --- Write WAV ---
        var outputBase = $"toneburst_{(int)testFreq}Hz";
        // For example, 1000 Hz with distortion and NoiseDb 20 gives
        // toneburst_1000Hz_distortion_noise20dB. The frequency is truncated, so 1000.7 Hz is also
        // named 1000Hz.
        if (hasDistortion) outputBase += "_distortion";
        if (opts.NoiseDb > 0) outputBase += $"_noise{(int)opts.NoiseDb}dB";

        var wavPath = "";
        if (opts.OutputWav)
        {
            // When OutputWav is off, nothing is written and WavPath stays empty.
            wavPath = opts.OutputPath ?? _dirs.GetOutputPath(outputBase, ".wav", OutputMode.Generate);
            WavFile.Write(wavPath, samples, sampleRate);
        }

        // --- Output preview log ---
        double dtmfStartMs = (double)dtmfStart / sampleRate * 1000.0;
        double dtmfDurationMs = (double)dtmfLen / sampleRate * 1000.0;
        double startPrnMs = (double)headerPrnStart / sampleRate * 1000.0;
        double burstStartMs = (double)burstStart / sampleRate * 1000.0;
        double endPrnMs = (double)endPrnStart / sampleRate * 1000.0;
        int prnSpan = endPrnStart - headerPrnStart;
        double prnSpanMs = (double)prnSpan / sampleRate * 1000.0;
        double totalMs = (double)totalLen / sampleRate * 1000.0;

        _log.Info("");
        _log.Info("Tone Burst WAV Generated");
        _log.Info("==============================");
        _log.Info($"  Frequency        : {testFreq} Hz");
        _log.Info($"  Cycles           : 4");
        _log.Info($"  DTMF Encoding    : '{digits}' [{band.Name} band] at {dtmfStartMs:F0}ms");
        _log.Info($"  PRN HP Cutoff    : {prnHpCutoff:F0} Hz (2-pole Butterworth)");
        _log.Info($"  Sync Signals     : Start PRN at {startPrnMs:F0}ms, End PRN at {endPrnMs:F0}ms");
        _log.Info($"  PRN-to-PRN Span  : {prnSpan} samples ({prnSpanMs:F1} ms)");
        _log.Info($"  Burst Start At   : {burstStartMs:F1} ms");
        _log.Info($"  Sample Rate      : {sampleRate} Hz");
        _log.Info($"  Bit Depth        : 24-bit");
        _log.Info($"  Total Duration   : {totalMs:F2} ms ({totalMs / 1000.0:F3} s)");

        if (hasDistortion || opts.NoiseDb > 0)
        {
            _log.Info("Distortion Parameters:");
            if (hasDistortion && opts.Modes != null)
            {
                _log.Info($"  Type             : Multi-mode peaking EQ");
                _log.Info($"  Tail Length      : {tailLen} samples ({(double)tailLen / sampleRate * 1000.0:F1} ms)");
                for (int m = 0; m < opts.Modes.Length; m++)
                {
                    var mode = opts.Modes[m];
                    if (mode.IsActive)
                        _log.Info($"  Mode {m + 1}          : freq={mode.FreqRatio:F2}x Q={mode.Q:F0} gain={mode.GainDb:F0}dB window={mode.WindowCyc:F1}Cyc delay={mode.DelayCyc:F1}Cyc");
                }
            }
            if (opts.NoiseDb > 0)
                _log.Info($"  Added Noise      : -{opts.NoiseDb} dB (Gaussian pink noise)");
        }
        _log.Info($"  Output File      : {wavPath}");
        _log.Info("");

        // DistortionPeriods, DistortionAmplitude and DistortionFreqShift are fixed values here and
        // are not taken from the modes.
        return new BurstGenerateResult
        {
            Samples = samples,
            WavPath = wavPath,
            OutputBaseName = outputBase,
            Frequency = testFreq,
            BurstSamples = periodSamples,
            BurstStartSample = burstStart,
            DtmfDurationMs = dtmfDurationMs,
            BurstStartMs = burstStartMs,
            DtmfDigits = digits,
            DtmfBandName = band.Name,
            EndPrnStartSample = endPrnStart,
            HasDistortion = hasDistortion,
            DistortionType = hasDistortion ? "Multi-mode PEQ" : "",
            DistortionPeriods = 0,
            DistortionAmplitude = 0.0,
            DistortionFreqShift = 1.0,
        };
    }
}
