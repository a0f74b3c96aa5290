/*
 * Takes Volume Shadow Copy snapshots through an IVssWrapper helper, either one file at a time or
 * as an Exchange-aware backup. For single files, GetVSSFile snapshots the file's root volume on
 * first use and rewrites the path onto the shadow volume. Each root is tracked in the volumes and
 * volumeIndices tables until Finalize releases it. For Exchange, CreateExchangeBackup adds the
 * volumes named in the writer metadata, takes one snapshot set and maps each shadow volume to a
 * free drive letter with DefineDosDevice. FinalizeExchangeBackup releases that set and then calls
 * Dispose, which removes the drive letters.
 */
namespace DalnoVan.ExchangeVSS
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using DalnoVan.VssHelperWrappers;
    using System.Text;
    using System.Runtime.InteropServices;
    using DalnoVan.Logging;
    using DalnoVan.Diagnostics.Interfaces;

    /// <summary>
    /// Exchange VSS
    /// </summary>
    public class ExchangeVssWrapper : IDisposable
    {
        //////////////////////////////////////////////////////////////////////
        // The following DDD_* constants may be passed to DefineDosDevice().
        //
        internal const uint DDD_RAW_TARGET_PATH = 0x00000001;
        /// <summary>
        /// Of these flags, the shown code passes only DDD_REMOVE_DEFINITION, when unmapping;
        /// mapping passes 0.
        /// </summary>
        internal const uint DDD_REMOVE_DEFINITION = 0x00000002;
        internal const uint DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        internal const uint DDD_NO_BROADCAST_SYSTEM = 0x00000008;


        /// <summary>
        /// Win32 calls that create, remove or look up MS-DOS device names, which is how shadow
        /// volumes get drive letters here.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);
        [DllImport("kernel32.dll")]
        static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);

        /// <summary>
        /// Maps an upper-cased shadow volume name to the drive root it was given, such as "X:\";
        /// Dispose and GetVssDriveMap read it.
        /// </summary>
        private Hashtable shadowVolumesMap = new Hashtable();

        /// <summary>
        /// The helper
        /// </summary>
        private IVssWrapper helper;

        /// <summary>
        /// Initiailzes a new instance of the <see cref="ExchangeVssWrapper"/> class.
        /// </summary>
        public ExchangeVssWrapper()
        {
            DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new[] { "Windows XP VSS" }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);

            // The helper is always the VssXpWrapper, so every snapshot call in this class goes
            // through it.
            helper = new VssXpWrapper();
            volumes = new Hashtable();
            volumeIndices = new Hashtable();
        }

        #region Methods
        /// <summary>
        /// Returns the Volume Shadow Copy version of the given file if it exists. Returns the given file except that it will
        /// be in a shadow copy volume
        /// </summary>
        /// <param name="file">File to create VSS for</param>
        /// <returns></returns>
        public string GetVSSFile(string file)
        {
            DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new[] { file }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);

            // The root of the path is the key for both tables, so all files on one volume share
            // one snapshot.
            string volume = GetVolumeFromFile(file);

            if (!volumes.ContainsKey(volume))
            {
                CreateVSSCopy(volume);
            }

            // For "C:\data\a.edb" the volume is "C:\", the remainder is "data\a.edb", and it is
            // joined onto the shadow volume path recorded for "C:\".
            string fileOnVss = Path.Combine(volumes[volume] as string, file.Substring(volume.Length));
            return fileOnVss;
        }

        /// <summary>
        /// Gets the volume from file.
        /// </summary>
        /// <param name="filename">The filename.</param>
        /// <returns></returns>
        private string GetVolumeFromFile(string filename)
        {
            DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new[] { filename }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);
            return Directory.GetDirectoryRoot(filename);
        }

        /// <summary>
        /// Creates the VSS copy.
        /// </summary>
        /// <param name="volume"></param>
        /// <returns></returns>
        private int CreateVSSCopy(string volume)
        {
            DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new[] { volume }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);

            int result = 0;
            // index stays -1 unless the helper assigns one, and vssVol starts as the original
            // volume.
            int index = -1;
            string vssVol = volume;

            try
            {
                result = helper.CreateVSSCopy(volume, ref index, ref vssVol);
            }
            catch (Exception e)
            {
                DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new[] { volume }, "Thread name: " + System.Threading.Thread.CurrentThread.Name, e.Message, e.StackTrace);
                // Frees whatever the failed call may have allocated, then rethrows so that no
                // table entry is added for this volume.
                helper.ReleaseVSSCopy(index);
                throw;
            }

            // Both tables are filled only when the helper call did not throw, whatever result code
            // it returned; Finalize relies on them staying in step.
            volumes.Add(volume, vssVol);
            volumeIndices.Add(volume, index);

            return result;
        }

        /// <summary>
        /// Performs required cleanup on given file
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public int Finalize(string file)
        {
            DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new[] { file }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);

            int result = 0;
            string volume = GetVolumeFromFile(file);

            // Volumes this instance never snapshotted are skipped, and the method returns 0 for
            // them.
            if (volumeIndices.ContainsKey(volume))
            {
                result = helper.ReleaseVSSCopy((int)volumeIndices[volume]);

                volumeIndices.Remove(volume);
                volumes.Remove(volume);
            }

            return result;
        }

        public int Finalize()
        {
            DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new object[] { }, "Thread name: " + System.Threading.Thread.CurrentThread.Name);

            int result = 0;
            // Keys are collected first and removed after the loop, because changing a Hashtable
            // while enumerating it throws InvalidOperationException.
            ArrayList volumesToRemove = new ArrayList();

            foreach (string volume in volumes.Keys)
            {
                result = helper.ReleaseVSSCopy((int)volumeIndices[volume]);
                volumesToRemove.Add(volume);

                // The volume whose release failed has already been queued, so it is dropped from
                // the tables too; volumes after it stay tracked, and the failing code is returned.
                if (result != 0)
                {
                    break;
                }
            }

            foreach (Object volumeToRemove in volumesToRemove)
            {
                volumeIndices.Remove(volumeToRemove);
                volumes.Remove(volumeToRemove);
            }

            return result;
        }

        public int GetExchangeWriter(out string[] writers, out VssExchangeMetadata metadata)
        {
            // With the VssXpWrapper helper, res is the number of Exchange components rather than a
            // status code, and the query also refreshes the metadata that is read next.
            int res = helper.QueryWriters(out writers);
            metadata = helper.GetExchangeMetadata();
            return res;
        }

        private bool IsDriveFree(string driveLetter)
        {
            bool bRes = false;
            StringBuilder sLogical = new StringBuilder(1024);
            // A name with no current mapping leaves the buffer empty, which is the test for a free
            // letter.
            QueryDosDevice(driveLetter, sLogical, 1024);
            if (sLogical.Length == 0)
            {
                bRes = true;
            }
            return bRes;
        }

        private bool MapVolumeToDrive(string driveLetter, string volumeName)
        {
            bool bRes = false;
            StringBuilder sLogical = new StringBuilder(1024);
            QueryDosDevice(driveLetter, sLogical, 1024);

            if (IsDriveFree(driveLetter))
            {
                bRes = false;
            }
            // Flags of 0 add a definition for the letter that points at the shadow volume's device
            // name; the result of this call is the method's result.
            bRes = DefineDosDevice(0, driveLetter, volumeName);
            return bRes;
        }

        private void MapVssVolumeToDrive(string volumename)
        {
            // Searches downward from Z: for the first letter with no mapping; for example, if Z:
            // and Y: are taken, X: is used.
            char chLetter = 'Z';
            while (!IsDriveFree(chLetter + ":")) chLetter--;
            if (MapVolumeToDrive(chLetter + ":", volumename.ToUpper()))
            {
                string driveLetter = chLetter + @":\";
                // Only successful mappings are recorded, with both the key and the value
                // upper-cased so that lookups match whatever case callers pass.
                shadowVolumesMap.Add(volumename.ToUpper(), driveLetter.ToUpper());
            }
        }

        private bool UnmapVolumeFromDrive(string driveLetter, string volumeName)
        {
            return DefineDosDevice(DDD_REMOVE_DEFINITION, driveLetter, volumeName);
        }

        public string GetVssDriveMap(string volumeName)
        {
            // Returns null when the volume was never mapped.
            return (string) shadowVolumesMap[volumeName.ToUpper()];
        }

        public void Dispose()
        {
            try
            {
                foreach (DictionaryEntry entry in shadowVolumesMap)
                {
                    string driveLetter = entry.Value.ToString();
                    string volumeName = entry.Key.ToString();
                    // The stored value "X:\" becomes "X:" because DefineDosDevice takes the device
                    // name without the backslash.
                    UnmapVolumeFromDrive(driveLetter.ToUpper().Replace(@"\", ""), volumeName);
                }    
            } finally
            {
                // The map is emptied even if an unmapping throws, so a second Dispose does not try
                // those letters again.
                shadowVolumesMap = new Hashtable();
            }
        }

        public bool CreateExchangeBackup(out int index, out Hashtable drives, string backupComponentsXMLFilename,
            string writerMetadataXMLFilename, VSS_BACKUP_TYPE backupType)
        {
            bool result = true;

            index = -1;
            drives = new Hashtable();

            string[] vssVols;
            VssExchangeMetadata metadata = helper.GetExchangeMetadata();

            // The metadata stays empty until writers are queried, so the query runs once to fill
            // it.
            if (metadata.IsNotInitialized)
            {
                string[] writers;
                helper.QueryWriters(out writers);

                metadata = helper.GetExchangeMetadata();
            }

            try
            {
                var affectedVolumes = new List<string>();
                foreach(var volume in metadata.component_affected_volumes)
                {
                    // Avoiding duplications in Volumes list
                    if (affectedVolumes.Contains(volume)) { continue; }
                    helper.AddVolume(volume);
                    affectedVolumes.Add(volume);
                }

                DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new object[] { }, "Snapshot creation...");

                // Takes a single snapshot set covering every volume added above; vssVols returns
                // the shadow volume names.
                helper.CreateVssExchangeCopy("", ref index, out vssVols, backupType,
                    backupComponentsXMLFilename, writerMetadataXMLFilename);

                DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new object[] { }, "Finished.");
                DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new object[] { }, String.Format("Created VSS volumes count: {0}", vssVols.Length));

                // i walks the affected volumes, including repeats, while j advances only for new
                // keys, so the j-th distinct volume is paired with vssVols[j]; for example, with
                // ["C:\","D:\","C:\"], C:\ gets vssVols[0], D:\ gets vssVols[1] and the second C:\
                // is skipped.
                for (int i = 0, j = 0; i < metadata.component_affected_volumes.Length; ++i)
                {
                    if (!drives.ContainsKey(metadata.component_affected_volumes[i]))
                    {
                        MapVssVolumeToDrive(vssVols[j]);
                        string drive = GetVssDriveMap(vssVols[j]);

                        string key = metadata.component_affected_volumes[i];
                        drives.Add(key, drive);
                        ++j;

                        DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new object[] { }, String.Format("Added {0} as drive {1}.", key, drive));
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticsService.Instance.ReportDiagnosticInformation(DiagnosticLevel.Verbose, new object[] { }, "Call 'CreateVssExchangeCopy' is failed.", ex.Message, ex.StackTrace);
                // Failures are reported as false rather than thrown, and index and drives keep
                // whatever values they had reached.
                result = false;
            }

            return result;
        }

        public void FinalizeExchangeBackup(int index, bool success)
        {
            helper.ReleaseVSSCopy(index, success);
            // The drive letters mapped during the backup are removed once the snapshot set has
            // been released.
            Dispose();
        }

        public bool RestoreExchangeBackup(out int index, string backupComponentsXMLFilename, string writerMetadataXMLFilename)
        {
            index = -1;

            string backupComponentsXML = null;
            using (FileStream fsXML = new FileStream(backupComponentsXMLFilename, FileMode.Open, FileAccess.Read))
            {
                // Both files are decoded as UTF-16 text; a missing file throws here instead of
                // producing a false result.
                StreamReader readerXML = new StreamReader(fsXML, new UnicodeEncoding());
                backupComponentsXML = readerXML.ReadToEnd();
            }

            string writerMetadataXML = null;
            using (FileStream fsXML = new FileStream(writerMetadataXMLFilename, FileMode.Open, FileAccess.Read))
            {
                StreamReader readerXML = new StreamReader(fsXML, new UnicodeEncoding());
                writerMetadataXML = readerXML.ReadToEnd();
            }

            string volname = string.Empty;
            uint result = helper.VssExchangeRestore(out index, backupComponentsXML,
                writerMetadataXML, out volname);

            // The volume name returned by the restore is not used; success means the helper
            // returned 0.
            return result == 0;
        }

        public void PostRestoreExchangeBackup(int index)
        {
            helper.VssExchangePostRestore(index);
        }
        #endregion
        #region Properties
        /// <summary>
        /// volumes maps a root path to its shadow volume path, and volumeIndices maps the same root
        /// to the helper's snapshot index.
        /// </summary>
        Hashtable volumes;
        Hashtable volumeIndices;

        /// <summary>
        /// Gets the exchange stores data
        /// </summary>
        /// <returns>VssExchangeMetadata of the exchange writer</returns>
        internal VssExchangeMetadata GetExchangeStoresData()
        {
            LoggerService.LogInformation("GetExchangeStoresData; Start");
            VssExchangeMetadata backupStoresInfo;
            try
            {
                backupStoresInfo = helper.GetExchangeMetadata();

                // A null affected-paths list is taken as a sign that writers have not been queried
                // yet, so they are queried and the metadata is read again.
                if (backupStoresInfo.component_affected_paths == null)
                {
                    LoggerService.LogInformation("GetExchangeStoresData; result.component_affected_paths == null");
                    string[] writers = null;
                    helper.QueryWriters(out writers);

                    backupStoresInfo = helper.GetExchangeMetadata();
                }
            }
            catch (Exception ex)
            {
                LoggerService.LogError("GetExchangeStoresData; Error", ex);
                // The error is logged and rethrown unchanged, so callers still see the failure.
                throw;
            }
            return backupStoresInfo;
        }
        #endregion
    }
}
