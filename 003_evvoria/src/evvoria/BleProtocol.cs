/*
 * Declares the callback contract and status enums for BLE data sessions and firmware update
 * reporting. IDataUpdater takes status and progress keyed by a ulong id, along with a timeout
 * callback and an error-mode reset. AFOTAUpdaterStatus, BLEDataSessionStatus and AFUpdaterReport
 * share one numbering scheme, so many codes keep their name when cast from one enum to another.
 */
namespace evvoria
{
    public interface IDataUpdater
    {
        void timeoutAfterWrited();

        /// <summary>
        /// progress is a plain int, and the interface enforces no range on it.
        /// </summary>
        void reportStatus(ulong id, BLEDataSessionStatus status, int progress);

        void errorResetMode(ulong id);
    }

    /// <summary>
    /// Values run from 1 to 30 with 6 absent. From 7 upward, and at 1, the names match
    /// BLEDataSessionStatus at the same numbers.
    /// </summary>
    public enum AFOTAUpdaterStatus
    {
        FileSizeIllegal = 1,
        WriteOTAReady = 2,
        WriteOTAReport = 3,
        StatusErr = 4,
        WriteOTADone = 5,
        FWWriteReport = 7,
        StatusUnknown = 8,
        StatusPktFormatErr = 9,
        StatusNoSpace = 10,
        StatusBatLowErr = 11,
        StatusErrorModeErr = 12,
        StatusOTARangeErr = 13,
        StatusOTASeqErr = 14,
        StatusOTAFileIllegalErr = 15,
        StatusFlashWriteErr = 16,
        WokringModeChanged = 17,
        StatusErrorWritePageTimeout = 18,
        StatusWriteOTAPktFormatErr = 19,
        StatusWriteOTANoSpace = 20,
        StatusWriteOTABatLowErr = 21,
        StatusWriteOTAModeErr = 22,
        StatusWriteOTAUnknown = 23,
        StatusUpdateFWPktFormatErr = 24,
        StatusUpdateFWNoSpace = 25,
        StatusUpdateFWBatLowErr = 26,
        StatusUpdateFWModeErr = 27,
        StatusUpdateFWOTARangeErr = 28,
        StatusUpdateFWOTAFileIllegalErr = 29,
        StatusUpdateFWUnknown = 30
    }

    /// <summary>
    /// Shares the numbers of AFOTAUpdaterStatus but lacks 4 and 6, and gives 2, 3 and 5
    /// session-specific names.
    /// </summary>
    public enum BLEDataSessionStatus
    {
        FileSizeIllegal = 1,
        AfterSetURL = 2,
        Transfering = 3,
        BlocksWriteDone = 5,
        FWWriteReport = 7,
        StatusUnknown = 8,
        StatusPktFormatErr = 9,
        StatusNoSpace = 10,
        StatusBatLowErr = 11,
        StatusErrorModeErr = 12,
        StatusOTARangeErr = 13,
        StatusOTASeqErr = 14,
        StatusOTAFileIllegalErr = 15,
        StatusFlashWriteErr = 16,
        WokringModeChanged = 17,
        StatusErrorWritePageTimeout = 18,
        StatusWriteOTAPktFormatErr = 19,
        StatusWriteOTANoSpace = 20,
        StatusWriteOTABatLowErr = 21,
        StatusWriteOTAModeErr = 22,
        StatusWriteOTAUnknown = 23,
        StatusUpdateFWPktFormatErr = 24,
        StatusUpdateFWNoSpace = 25,
        StatusUpdateFWBatLowErr = 26,
        StatusUpdateFWModeErr = 27,
        StatusUpdateFWOTARangeErr = 28,
        StatusUpdateFWOTAFileIllegalErr = 29,
        StatusUpdateFWUnknown = 30
    }

    /// <summary>
    /// Implicit values run from ANY = 0 to CUSID_WPS = 3, so the default value is ANY.
    /// </summary>
    public enum BribeDorSDKConstant
    {
        ANY,

        CUSID_TY,

        CUSID_RY,

        CUSID_WPS,
    }

    /// <summary>
    /// Each member has the same name and number as in AFOTAUpdaterStatus, so casting between the
    /// two enums keeps the name for these five codes.
    /// </summary>
    public enum AFUpdaterReport
    {
        WriteOTAReport = 3,
        WriteOTADone = 5,
        FWWriteReport = 7,
        StatusBatLowErr = 11,
        StatusWriteOTABatLowErr = 21,
    }
}
