/*
 * Plain data holders with no logic: settings for a sweep analysis run, the figures and sample
 * arrays for one burst, and a result holding a list of bursts plus DTMF digit fields.
 */
using System;
using System.Collections.Generic;
namespace ToneBurst.Services;
public class SweepAnalyzeOptions
{
public string InputPath { get; set; } = "";
public double SweepStart { get; set; }
public int SweepOct { get; set; }
public double SweepInterval { get; set; }
public int WindowPeriods { get; set; } = 16;
public double ThresholdDb { get; set; }
public bool NoiseFloor { get; set; }
public bool SetNoiseFloor { get; set; }
/// <summary>
/// NaN marks a limit that was never set, distinct from a real 0; checks must use double.IsNaN,
/// since NaN == NaN is false.
/// </summary>
public double SweepYMin { get; set; } = double.NaN;
public double SweepYMax  { get; set; } = double.NaN;
public bool SvgSweep    { get; set; }
public bool SvgMini     { get; set; }
public bool SvgDiscrete { get; set; }
public bool PngSweep    { get; set; }
public bool PngMini     { get; set; }
public bool PngDiscrete { get; set; }
public bool EtcMarkers  { get; set; }
}
public class BurstResult
{
public int Index { get; set; }
public double Frequency { get; set; }
public double DutArea { get; set; }
public double RefArea { get; set; }
public double DiffArea { get; set; }
public double RatioPercent { get; set; }
public int WindowSamples { get; set; }
public int EnvelopeSampleRate { get; set; }
public double DutPeakAmplitude { get; set; }
/// <summary>
/// These four arrays start empty, not null, so code can read Length or loop over a result that was
/// never filled.
/// </summary>
public double[] DutEtcDB { get; set; } = Array.Empty<double>();
public double[] RefEtcDB { get; set; } = Array.Empty<double>();
public int[] DutSamples { get; set; } = Array.Empty<int>();
public int[] RefSamples { get; set; } = Array.Empty<int>();
/// <summary>
/// Stays -96.0 unless a caller assigns another value.
/// </summary>
public double NoiseFloorDb { get; set; } = -96.0;
}
public class SweepAnalysisResult
{
public List<BurstResult> Bursts { get; set; } = new();
public string     DtmfDigits   { get; set; } = "";
public bool       DtmfDecoded  { get; set; }
public string     DtmfBandUsed { get; set; } = "";
}
