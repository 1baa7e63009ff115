namespace FwUpdaterCore
{
    /// <summary>
    /// Results of the FwUpdateCoreAPI calls.
    /// </summary>
    public enum FWU_CORE_API_RESULT
    {
        SUCCESS,
        SUCCESS_NOTSUPPORT,
        SUCCESS_VALIDATION_FAIL,
        SUCCESS_BOARDID_FAIL,
        ESIF_E_PARAMETER_IS_OUT_OF_BOUNDS
    }
}
