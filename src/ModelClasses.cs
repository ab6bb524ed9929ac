/*
 * Declares the EQ band kinds, a tab preview's play state, and EQBand, which holds one band's
 * settings. The band fields are volatile so one thread can change them while audio code reads
 * them. Each parameter setter raises Dirty so a reader can tell when to recompute its filter.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using System.Windows;

namespace GuitarVideoBuilder;

public enum EQBandType { LowCut, HighPass, LowPass, LowShelf, HighShelf, Peak }

/// <summary>
/// Play state of a tab's preview. Empty means its pipeline has been disposed and must be rebuilt
/// before it can play again.
/// </summary>
public enum PlayState { Idle, Playing, Paused, Empty }

public class EQBand
{
    public EQBandType Type { get; }
    public string Label { get; }
    public volatile bool Enabled;
    /// <summary>
    /// Starts true, so a new band reads as needing its first computation.
    /// </summary>
    private volatile bool _dirty = true;
    private volatile float _frequency;
    private volatile float _gainDb;
    private volatile float _q;
    private volatile int _slope;

    public float Frequency { get => _frequency; set { _frequency = value; _dirty = true; } }
    public float GainDb { get => _gainDb; set { _gainDb = value; _dirty = true; } }
    public float Q { get => _q; set { _q = value; _dirty = true; } }
    public int Slope { get => _slope; set { _slope = value; _dirty = true; } }
    public bool Dirty { get => _dirty; set => _dirty = value; }

    /// <summary>
    /// The Min/Max limits are only exposed; the setters don't clamp to them.
    /// </summary>
    public float MinFreq { get; }
    public float MaxFreq { get; }
    public float MinGain { get; } = -24f;
    public float MaxGain { get; } = 24f;
    public float MinQ { get; } = 0.1f;
    public float MaxQ { get; } = 10f;

    public EQBand(EQBandType type, string label, float freq, float gainDb, float q,
        float minFreq = 20f, float maxFreq = 20000f, int slope = 12)
    {
        Type = type;
        Label = label;
        // A new band starts disabled whatever its settings.
        Enabled = false;
        _frequency = freq;
        _gainDb = gainDb;
        _q = q;
        _slope = slope;
        MinFreq = minFreq;
        MaxFreq = maxFreq;
    }
}
