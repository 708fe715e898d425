// Stand-in for the OPOS Common Control Objects' constants (interop OPOSCONSTANTSLib):
// only the UnifiedPOS firmware update status values that ELDEVIK names.
namespace OPOSCONSTANTSLib {
    public enum OPOS_Constants {
        OPOS_SUE_UF_COMPLETE = 2200,
        OPOS_SUE_UF_FAILED_DEV_OK = 2201,
        OPOS_SUE_UF_FAILED_DEV_UNRECOVERABLE = 2202,
        OPOS_SUE_UF_FAILED_DEV_NEEDS_FIRMWARE = 2203,
        OPOS_SUE_UF_FAILED_DEV_UNKNOWN = 2204,
        OPOS_SUE_UF_COMPLETE_DEV_NOT_RESTORED = 2205
    }
}
