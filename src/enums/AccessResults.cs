namespace MelviLin.enums
{
    /// <summary>
    /// Results of an access event as the access control system reports them; only the result that
    /// the collector checks is listed.
    /// </summary>
    public enum AccessResults
    {
        LNL_AR_ACTIVATION_ERROR
    }
}
