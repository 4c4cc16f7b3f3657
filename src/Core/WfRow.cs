namespace CwDecoder.Core;

/// <summary>One waterfall row: the window's levels in dB from bin S, with the running minimum.</summary>
public class WfRow
{
    /// <summary>First bin of the window this row was taken from.</summary>
    public int S;
    /// <summary>SpectrumEngine.WIN levels in dB.</summary>
    public float[] Db = Array.Empty<float>();
    public double DbMin;
}
