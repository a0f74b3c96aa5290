/*
 * Declares the backup types and the snapshot operations that the Exchange wrapper calls, and
 * VssXpWrapper implements them by forwarding to a native helper.
 */
namespace DalnoVan.VssHelperWrappers
{
    /// <summary>
    /// The implementation passes these values to the helper as plain integers, so each explicit
    /// number is what the helper receives.
    /// </summary>
    public enum VSS_BACKUP_TYPE
    {
        VSS_BT_UNDEFINED = 0,
        VSS_BT_FULL = 1,
        VSS_BT_INCREMENTAL = 2,
        VSS_BT_DIFFERENTIAL = 3,
        VSS_BT_LOG = 4,
        VSS_BT_COPY = 5,
        VSS_BT_OTHER = 6
    };

    /// <summary>
    /// Covers both plain per-volume snapshots and the Exchange backup, restore and post-restore
    /// steps, which take an index returned by the earlier calls.
    /// </summary>
    internal interface IVssWrapper
    {
        uint AddVolume(string volume);

        int CreateVSSCopy(string volume, ref int index, ref string vssVolume);

        uint CreateVssVolume();

        bool GetCurrentVolume(ref string originalVolume, ref string vssVolume);

        bool NextVolume();

        int ReleaseVSSCopy(int index);

        int ReleaseVSSCopy(int index, bool success);

        uint ReleaseVssVolume(bool success);

        void Reset();



        VssExchangeMetadata GetExchangeMetadata();

        int QueryWriters(out string[] writers);

        uint CreateVssExchangeCopy(string volume, ref int index, out string[] vssVolumes,
            VSS_BACKUP_TYPE backupType, string backupComponentsXMLFilename,
            string writerMetadataXMLFilename);

        uint VssExchangeRestore(out int index, string backupComponentsXML,
            string writerMetadataXML, out string volume);

        uint VssExchangePostRestore(int index);
    }
}
