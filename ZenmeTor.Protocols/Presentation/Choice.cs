namespace ZenmeTor.Protocols.Presentation;

/// <summary>Option d'une liste déroulante : une valeur et son libellé affiché.</summary>
public sealed record Choice<T>(T Value, string Label)
{
    /// <inheritdoc />
    public override string ToString() => Label;
}
