namespace Rift.Wave
{
    /// <summary>Floor ring wave kind: None turns the ring wave off, Low is jumped, High is ducked.</summary>
    internal enum FloorRingKind
    {
        None,
        Low,
        High,
    }
}
