namespace Lorrator.LPParticles.ParticleInfo
{
    /// <summary>
    /// The result formats a user can choose. Members are stored as their int value (registry,
    /// selector index) and follow the order of LPAMobile.HardwareResult.ResultFormat, which
    /// ResultHelper relies on.
    /// </summary>
    public enum Format
    {
        ISO4406_1999,
        NAS1638,
        AS4059ETable2,
        AS4059ETable1,
        ISO11218,
        AS4059FTable2,
        AS4059FTable1
    }
}
