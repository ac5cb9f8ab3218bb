namespace SelroTra.EquipmentTimers.Audio
{
    /// <summary>The kind of a parsed JSON value.</summary>
    public enum JsonKind
    {
        /// <summary>
        /// Numeric values are fixed explicitly.
        /// </summary>
        Null = 0,
        Bool = 1,
        Number = 2,
        String = 3,
        Array = 4,
        Object = 5,
    }
}
