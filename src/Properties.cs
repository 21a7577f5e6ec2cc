namespace BravaTo
{
    /// <summary>
    /// Ids of the driver's properties, as taken by Device.SetProperty. No member is named here:
    /// a caller casts the driver's numeric property id to this type.
    /// </summary>
    public enum Properties
    {
    }
}
