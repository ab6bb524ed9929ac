/*
 * Implements one biquad section in direct form I, with a0 taken as 1. When UseCascade is set, the
 * output passes through the same coefficients again using a separate history, which doubles the
 * filter order.
 */
using NAudio.Wave;

namespace GuitarVideoBuilder;

/// <summary>
/// Because this is a struct, state persists only when Process is called on the stored value and not
/// on a copy.
/// </summary>
internal struct BiquadState
{
    public double B0, B1, B2;
    public double A1, A2;
    public double X1, X2, Y1, Y2;
    public double X1b, X2b, Y1b, Y2b;
    public bool UseCascade;

    public float Process(float input)
    {
        var x = (double)input;
        var y = B0 * x + B1 * X1 + B2 * X2 - A1 * Y1 - A2 * Y2;
        X2 = X1;
        X1 = x;
        Y2 = Y1;
        Y1 = y;

        if (!UseCascade)
            return (float)y;

        var x2 = y;
        var y2 = B0 * x2 + B1 * X1b + B2 * X2b - A1 * Y1b - A2 * Y2b;
        X2b = X1b;
        X1b = x2;
        Y2b = Y1b;
        Y1b = y2;
        return (float)y2;
    }

    public void Reset()
    {
        X1 = X2 = Y1 = Y2 = 0;
        X1b = X2b = Y1b = Y2b = 0;
    }
}
