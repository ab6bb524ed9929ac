namespace GuitarVideoBuilder;

/// <summary>The three effects whose order the FX chain follows.</summary>
public enum FxType { EQ, Comp, Reverb }

public static class FxTypeHelper
{
    /// <summary>The key saved in settings and projects; Enum.TryParse&lt;FxType&gt; reads it back.</summary>
    public static string ToConfigKey(FxType type) => type.ToString();
}
