/*
 * Creates Volume Shadow Copy snapshots for a list of volumes, exposes each snapshot through a free
 * DOS drive letter, and manages the VSS Windows service. A single VSSClient instance is handed out
 * by GetInstance only while the VSS service is running. CreateVssVolume adds the volumes to an
 * IVssWrapper, creates the snapshot set with retries, then LoadAllVolumes walks the result. That
 * walk fills two shared tables: original volume to shadow volume, and shadow volume to mapped
 * drive. The lookup methods chain those tables, and Dispose removes every drive mapping before
 * releasing the snapshot and clearing the singleton. The static service helpers poll
 * ServiceController status and do not need an instance.
 */
using System;
using DalnoVan.VssHelperWrappers;
using System.ServiceProcess;
using System.Collections;
using System.Runtime.InteropServices;
using DalnoVan.Diagnostics.Interfaces;
using System.Threading;
using System.Text;
using System.Security.Principal;

namespace DalnoVan.ExchangeVSS
{
    /// <summary>
    /// Used to call all the VSS interfaces and Methods
    /// </summary>
    public class VSSClient : IDisposable
    {
        #region Constants
        // Application constants
        private const string VssServiceName = "VSS";
        /// <summary>
        /// Name of the Windows service returned by GetMSPrv; nothing else in this class uses it.
        /// </summary>
        private const string McpServiceName = "SwPrv";
        /// <summary>
        /// Keys are upper-cased shadow volume names and values are the drive letter each one was
        /// mapped to, in the form "X:\\". Entries are added only when DefineDosDevice succeeds, and
        /// Dispose walks this table to undo each mapping.
        /// </summary>
        private Hashtable shadowVolumesMap = new Hashtable();

        /// <summary>
        /// Win32 call that creates or removes a DOS device name; it is used both to expose a shadow
        /// volume as a drive and to remove that drive again.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern bool DefineDosDevice(uint dwFlags, string lpDeviceName, string lpTargetPath);
        /// <summary>
        /// Win32 call that writes the target of a DOS device name into the buffer. This class only
        /// checks whether that target is empty, to tell if a drive letter is in use.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern uint QueryDosDevice(string lpDeviceName, StringBuilder lpTargetPath, uint ucchMax);
        /// <summary>
        /// Flag values for DefineDosDevice; in this class only DDD_REMOVE_DEFINITION is passed, and
        /// mapping passes zero so the target is taken as a path.
        /// </summary>
        internal const uint DDD_RAW_TARGET_PATH = 0x00000001;
        internal const uint DDD_REMOVE_DEFINITION = 0x00000002;
        internal const uint DDD_EXACT_MATCH_ON_REMOVE = 0x00000004;
        internal const uint DDD_NO_BROADCAST_SYSTEM = 0x00000008;

        #endregion

        /// <summary>
        /// Wrapper around the native VSS calls; it is replaced by ReCreateVSSHelper at construction
        /// and before each snapshot retry, so it is only valid for the current attempt.
        /// </summary>
        private IVssWrapper helper;
        /// <summary>
        /// Maps each upper-cased original volume to its upper-cased shadow volume, as reported by
        /// the helper after a successful snapshot; GetVssVoume reads it.
        /// </summary>
        private Hashtable volumes;
        /// <summary>
        /// Singleton handed out by GetInstance; Dispose sets it back to null so the next
        /// GetInstance builds a fresh client.
        /// </summary>
        private static VSSClient vssclient;

        /// <summary>
        /// Picks only which trace message ReCreateVSSHelper logs. Version 5.1 gives false, other
        /// 5.x versions give true, and major 6 or later gives true, so 4.0 would give false.
        /// </summary>
        private bool EnabledEnhancedVss
        {
            get
            {
                switch (Environment.OSVersion.Version.Major)
                {
                    case 5:
                        switch (Environment.OSVersion.Version.Minor)
                        {
                            case 1:
                                return false;
                            default:
                                return true;
                        }
                    default:
                        return Environment.OSVersion.Version.Major >= 6;
                }
            }
        }

        /// <summary>
        /// Return true if vss is enabled on this os (XP or later)
        /// </summary>
        public static bool IsVssEnabled
        {
            // Accepts Windows 5.1 and later: 5.0 gives false, 5.1 and 5.2 give true, and any major
            // version of 6 or above gives true whatever the minor.
            get
            {
                int major = Environment.OSVersion.Version.Major;
                int minor = Environment.OSVersion.Version.Minor;
                return (major == 5 && minor >= 1) || major >= 6;
            }
        }




        /// <summary>
        /// Default constructor (Do not Call this constructor, so that objects can not be created outside this class)
        /// </summary>
        private VSSClient()
        {
            // The helper must exist before any snapshot call, so it is built first; the volume
            // table starts empty and is filled only by LoadAllVolumes.
            ReCreateVSSHelper();
            volumes = new Hashtable();
        }


        /// <summary>
        /// Dispose method of the class.
        /// releases all the VSS Volumes alloted to volumes in prev session.
        /// </summary>
        public void Dispose()
        {
            // The drive mappings are removed first, and the finally block releases the snapshot
            // and resets state even if an unmapping call throws.
            try
            {
                string driveLetter;
                string volumeName;
                foreach (DictionaryEntry map in shadowVolumesMap)
                {
                    // Values are stored as "X:\\"; upper-casing and removing the backslash turns
                    // that into "X:", the device name form DefineDosDevice expects.
                    driveLetter = map.Value.ToString();
                    volumeName = map.Key.ToString();
                    UnmapVolumeFromDrive(driveLetter.ToUpper().Replace("\\", ""), volumeName);
                }
            } finally
            {
                // After ReleaseVss the table is replaced rather than cleared, and the singleton is
                // dropped so GetInstance must construct a new client with a new helper.
                ReleaseVss();

                shadowVolumesMap = new Hashtable();
                vssclient = null;
            }
        }


        /// <summary>
        /// Method used to get the instance of the class.
        /// </summary>
        /// <returns></returns>
        public static VSSClient GetInstance()
        {
            // Returns a new or existing client while the service is running. When the service is
            // not running it drops any cached client and returns null, so callers must check the
            // result.
            if (IsVssServiceRunning() && vssclient == null)
                vssclient = new VSSClient();
            else if (!IsVssServiceRunning())
                vssclient = null;
            return vssclient;
        }



        /// <summary>
        /// Used to create the shadow voulme
        /// </summary>
        /// <param name="volumes">the volms to be included in snpshot</param>
        public bool CreateVssVolume(ArrayList volumes)
        {
            // The parameter named volumes hides the field of the same name, so inside this method
            // volumes means the caller's list. The field is filled only indirectly through
            // LoadAllVolumes.
            bool success = false;
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { volumes }, "");
            UInt64 lhResult = 0;
            string errorName = "";
            int retryCount = 0;
            // Up to six attempts. Before each retry the method waits retryCount times five
            // seconds, so 5, 10, 15, 20 and 25 seconds, 75 seconds in all; it does not wait after
            // the sixth attempt.
            int maxRetries = 6;
            try
            {
                while (retryCount < maxRetries)
                {
                    // Each attempt adds every volume to the current helper, because the helper is
                    // rebuilt between attempts and loses earlier additions. The first nonzero
                    // result stops adding, and an empty list leaves lhResult at zero.
                    foreach( string volume in volumes ){

                        lhResult = helper.AddVolume(volume);

                        if (lhResult != 0)
                        {
                            break;
                        }
                    }

                    if (lhResult == 0)
                    {
                        lhResult = helper.CreateVssVolume();

                        // Retryable codes skip the error check here and fall through to the retry
                        // branch. A zero result leaves errorName empty, so the snapshot volumes
                        // are enumerated and mapped to drives and success becomes true.
                        if (!IsRetryableError(lhResult))
                        {
                            errorName = CheckError(lhResult);
                            if (errorName == "")
                            {
                                LoadAllVolumes();
                                success = true;
                            }
                        }
                    }

                    // Any non-retryable result ends the loop, including zero and failures from
                    // AddVolume. A retryable AddVolume failure is retried just like a retryable
                    // CreateVssVolume failure.
                    if (!IsRetryableError(lhResult))
                    {
                        break;
                    }
                    // The result is reset before the next attempt. If all six attempts fail with
                    // retryable codes, lhResult is zero at the final check, so no exception is
                    // thrown and the method returns false.
                    lhResult = 0;
                    retryCount++;


                    // Releases the old helper with a false flag and builds a new one, so every
                    // retry starts from an empty snapshot set.
                    ReCreateVSSHelper();

                    if (retryCount < maxRetries)
                    {
                        Thread.Sleep(retryCount * 5000);
                    }
                }

                // Only a non-retryable, nonzero result reaches a named error here. The exception
                // thrown is caught just below and rethrown wrapped, so callers always see an outer
                // exception whose message is errorName.
                errorName = CheckError(lhResult);
                if (errorName != "")
                {
                    DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { volumes }, "VSS_ERROR: " + errorName);
                    throw new Exception(errorName);
                }
            }
            catch (Exception m)
            {
                // Exceptions from LoadAllVolumes are also caught here; errorName is empty in that
                // case, so the outer message is empty and the mapping message sits in the inner
                // exception.
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { volumes }, "VSS_ERROR: " + errorName, m.Message, m.StackTrace);
                throw new Exception(errorName, m);
            }
            return success;
        }

        /// <summary>
        /// Called from the constructor and between snapshot retries. Any existing helper first has
        /// its volume released with a false flag; the returned code is ignored.
        /// </summary>
        private void ReCreateVSSHelper()
        {

            if (helper != null)
            {
                helper.ReleaseVssVolume(false);
                helper = null;
            }

            if (EnabledEnhancedVss)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "Windows Enhanced VSS");
            }
            else
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "Windows Reduced VSS");
            }
            // Both OS branches end up with the same wrapper type; EnabledEnhancedVss only changes
            // the trace text logged just above.
            helper = new VssXpWrapper();
        }

        /// <summary>
        /// Used to load and map all the snpshots volumes to drive no
        /// </summary>
        private void LoadAllVolumes()
        {
            // Reset restarts the helper's volume enumeration. Each NextVolume call that returns
            // true makes GetCurrentVolume return the original and shadow names of the next volume.
            string volume = "";
            string vssVolume = "";
            try
            {
                helper.Reset();
                while (helper.NextVolume())
                {
                    helper.GetCurrentVolume(ref volume, ref vssVolume);
                    // Hashtable.Add throws on a duplicate key. A volume already present from an
                    // earlier snapshot on this instance therefore fails here and is reported as a
                    // mapping error.
                    volumes.Add(volume.ToUpper(), vssVolume.ToUpper());
                    MapVssVolumeToDrive(vssVolume.ToUpper());
                }
            }
            catch (Exception m)
            {
                // Any failure, whether from the helper, a duplicate key or drive mapping, is
                // logged and rethrown with a fixed message; volumes already added or mapped before
                // the failure stay in the tables.
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { }, "VSS_ERROR: Mapping the drives", m.Message, m.StackTrace);
                throw new Exception("VSS_ERROR: Mapping the drives", m);
            }
        }

        /// <summary>
        ///  return true if the vss service running
        /// </summary>
        /// <returns></returns>
        public static bool IsVssServiceRunning()
        {
            // Returns false without querying services on systems before 5.1; otherwise the service
            // counts as running when its status is Running or StartPending.
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "");
            bool isVssServiceRunning = false;
            if (IsVssEnabled)
            {
                ServiceController vssService = GetService(VssServiceName);

                isVssServiceRunning = (vssService.Status.Equals(ServiceControllerStatus.Running) ||
                                vssService.Status.Equals(ServiceControllerStatus.StartPending));
            }
            return isVssServiceRunning;

        }

        /// <summary>
        /// Return the service with the specific service name
        /// </summary>
        public static ServiceController GetService(String serviceName)
        {
            // Scans all installed services for an exact, case-sensitive name match and returns the
            // first one found, or null when none matches.
            ServiceController vssService = null;
            foreach (ServiceController service in ServiceController.GetServices())
            {
                if (service.ServiceName.Equals(serviceName))
                {
                    vssService = service;
                    break;
                }
            }
            return vssService;
        }

        /// <summary>
        /// Returns a service controller to the VSS service
        /// </summary>
        public static ServiceController GetVssService()
        {
            return GetService(VssServiceName);
        }

        /// <summary>
        /// Return a service controller to the MSPRV (Microsoft shadow provider service)
        /// </summary>
        /// <returns></returns>
        public static ServiceController GetMSPrv()
        {
            return GetService(McpServiceName);
        }

        /// <summary>
        /// Used to stop the VSS serice
        /// </summary>
        /// <returns></returns>
        public static bool StopVssService(bool waitForStop)
        {
            // The result is true only if a running service was asked to stop. With waitForStop
            // set, it becomes whether the Stopped status was reached, whatever the status was
            // before.
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "");
            bool returnResult = false;

            // A missing service, or one not in the Running state, is not stopped; without waiting
            // the method then returns false.
            ServiceController vssService = GetVssService();

            if ((vssService != null) && (vssService.Status.Equals(ServiceControllerStatus.Running)))
            {
                vssService.Stop();
                returnResult = true;
            }

            if (vssService != null && waitForStop)
                returnResult = WaitForStatus(vssService, ServiceControllerStatus.Stopped);

            return returnResult;

        }

        /// <summary>
        /// Uses the default limit of 10 polls, about one second.
        /// </summary>
        public static bool WaitForStatus(ServiceController service, ServiceControllerStatus requiredStatus)
        {
            return WaitForStatus(service, requiredStatus, 10);

        }

        /// <summary>
        /// Polls every 100 ms until the status matches; a null service gives false at once, and a
        /// service already at the status gives true at once. The counter is checked after each
        /// sleep, so with a limit of 10 the loop gives up after the eleventh sleep, about 1.1
        /// seconds, logs both statuses and returns false.
        /// </summary>
        public static bool WaitForStatus(ServiceController service, ServiceControllerStatus requiredStatus, int maxWaitTimes)
        {
            if (service == null)
                return false;

            int loopCounter = 0;
            bool returnResult = true;

            while (! service.Status.Equals(requiredStatus))
            {
                Thread.Sleep(100);
                loopCounter++;

                if (loopCounter > maxWaitTimes)
                {
                    DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { }, 
                                                "VSS_Required status not reached - " + requiredStatus +" Current statis is - "+ service.Status);
                    returnResult = false;
                    break;
                }
                // ServiceController caches its Status, so Refresh is needed before the next
                // comparison or the loop would never see the change.
                service.Refresh();
            }

            return returnResult;
        }

        /// <summary>
        /// Function to Wait for a status of the VSS service for about one second (checked every 100 milliseconds)
        /// </summary>
        /// <param name="requiredStatus">The required status.</param>
        /// <returns>False, if the required status was not reached.</returns>
        public static bool WaitForStatus(ServiceControllerStatus requiredStatus)
        {
            // Returns false when no VSS service is installed; otherwise waits with the default
            // limit.
            ServiceController vssService = GetVssService();

            if (vssService == null)
                return false;
            return WaitForStatus(vssService, requiredStatus);
        }

        /// <summary>
        /// Used to start the VSS service
        /// </summary>
        /// <returns></returns>
        public static bool StartVssService()
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "VSS Trying to start the VSS service");
            ServiceController vssService = GetVssService();
            bool returnResult = false;



            // Start is requested only when the service exists and is not already Running; a
            // service in StartPending also gets a Start call.
            if ((vssService != null) && (!vssService.Status.Equals(ServiceControllerStatus.Running)))
            {
                vssService.Start();
                returnResult = true;
            }

            if (vssService != null)
            {
                // For any existing service the result is replaced by whether Running was reached
                // within the default wait, so a service that was already running gives true. A
                // missing service gives false.
                returnResult = WaitForStatus(vssService, ServiceControllerStatus.Running);
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "VSS Start checking if the service is running");

            }

            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "VSS Service is now running: " + returnResult);
            return returnResult;
        }


        
        /// <summary>
        /// Function to Get the Vss Volume corresponding to the drive letter.
        /// </summary>
        /// <param name="mountpoint">Drive Letter.</param>
        /// <returns>Vss Volume.</returns>
        public string GetVssVoume(string mountpoint)
        {

            // Keys were upper-cased when stored, so the lookup upper-cases too. A mount point with
            // no snapshot gives null, because the Hashtable indexer returns null for a missing
            // key.
            return (string)volumes[mountpoint.ToUpper()];

        }

        /// <summary>
        /// Function to Get the Drive Letter corresponding to the VssVolume.
        /// </summary>
        /// <param name="volumeName">VssVolume.</param>
        /// <returns>Drive Letter.</returns>
        public string GetVssDriveMap(string volumeName)
        {
            // Expects the shadow volume name as stored by LoadAllVolumes; the result is in the
            // form "X:\\", or null when that volume was never mapped.
            return (string)shadowVolumesMap[volumeName.ToUpper()];
        }

        /// <summary>
        /// Function to Get the drive letter the snapshot of a mount point is mapped to.
        /// </summary>
        /// <param name="mountpoint">Mount point of the original volume</param>
        /// <returns>Mapped drive letter, or empty if none</returns>
        public string GetVssVoumeMountPoint(string mountpoint)
        {
            // Chains the two tables: mount point to shadow volume, then shadow volume to drive. No
            // snapshot gives an empty string, while a snapshot whose mapping failed gives null
            // from GetVssDriveMap.
            string volumeName = "";
            string driveLetter = "";
            volumeName = GetVssVoume(mountpoint.ToUpper());

            if ((volumeName != null) && (volumeName != ""))
            {
                driveLetter = GetVssDriveMap(volumeName.ToUpper());
            }

            return driveLetter;
        }


        /// <summary>
        /// Function to Release a Vss Volume specified.
        /// </summary>
        /// <param name="success">Success flag passed to the VSS helper on release</param>
        /// <returns>True if success else False.</returns>
        public bool ReleaseVssVolume(bool success)
        {
            // Unlike ReleaseVss, this passes the caller's flag and does not reset the helper's
            // enumeration.
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { success }, "");
            bool returnResult = false;
            UInt64 lhResult = 0;
            String errorName = "";
            try
            {


                lhResult = helper.ReleaseVssVolume(success);

                // Every nonzero code is treated as failure here, including the informational codes
                // that CheckError names, such as VSS_S_ASYNC_FINISHED. The exception thrown is
                // caught below and rethrown with errorName as its message.
                errorName = CheckError(lhResult);
                if (errorName != "")
                {
                    DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { success }, "Thread name: " + Thread.CurrentThread.Name + " VSS_ERROR: " + errorName);
                    throw new Exception(errorName);
                }

                returnResult = true;
            }
            catch (Exception m)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { success }, "Thread name: " + Thread.CurrentThread.Name + " VSS_ERROR: " + errorName, m.Message, m.StackTrace);
                throw new Exception(errorName, m);
            }

            return returnResult;
        }

        /// <summary>
        /// Used to Release all the Vss Volume locks.
        /// </summary>
        private void ReleaseVss()
        {

            // Used only from Dispose. It always passes true and resets the helper's enumeration,
            // and it logs rather than throws, so disposal finishes even when the release fails.
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "");

            UInt64 lhResult = 0;
            string errorName = "";
            try
            {
                lhResult = helper.ReleaseVssVolume(true);

                helper.Reset();

                errorName = CheckError(lhResult);
                if (errorName != "")
                {                    
                    DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "Thread name: " + Thread.CurrentThread.Name + " VSS_ERROR: " + errorName);
                }
            }
            catch (Exception m)
            {
                DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { "" }, "Thread name: " + Thread.CurrentThread.Name + " VSS_ERROR: " + errorName, m.Message, m.StackTrace);
            }

        }

        /// <summary>
        /// Function to Map a volume to a Drive letter.
        /// </summary>
        /// <param name="volumename">Volume.</param>
        private void MapVssVolumeToDrive(string volumename)
        {
            DiagnosticsService.GetDiagnosticsService().ReportDiagnosticInformation(DiagnosticLevel.Trace, new Object[] { volumename }, "");
            // Searches downward from Z for the first letter with no DOS device; for example, if Z:
            // and Y: are taken it picks X:. The stored value adds a backslash, giving "X:\\".
            char driveLetter = 'Z';
            while (IsDriveFree(driveLetter + ":") == false)
            {
                driveLetter--;
            }

            // If DefineDosDevice fails, nothing is recorded. GetVssDriveMap then returns null for
            // that volume, and Dispose does not try to unmap it.
            if (MapVolumeToDrive(driveLetter + ":", volumename.ToUpper()))
            {
                string strDriveLetter = driveLetter + ":\\";
                shadowVolumesMap.Add(volumename.ToUpper(), strDriveLetter.ToUpper());
            }
        }

        /// <summary>
        /// Function to Check for Errors after which the snapshot is tried again.
        /// </summary>
        /// <param name="hResult">Result of the function</param>
        /// <returns>True if the error is worth a retry else False</returns>
        private bool IsRetryableError(UInt64 hResult)
        {
            // The retryable codes are the ones CheckError names
            // VSS_E_MAXIMUM_NUMBER_OF_VOLUMES_REACHED, FLUSH_WRITES_TIMEOUT, HOLD_WRITES_TIMEOUT,
            // UNEXPECTED_WRITER_ERROR, SNAPSHOT_SET_IN_PROGRESS,
            // MAXIMUM_NUMBER_OF_SNAPSHOTS_REACHED and WRITER_NOT_RESPONDING. Every other code,
            // zero included, gives false.
            bool results = false;
            switch (hResult)
            {
                case 0x80042312:
                    results = true;
                    break;
                case 0x80042313:
                    results = true;
                    break;
                case 0x80042314:
                    results = true;
                    break;
                case 0x80042315:
                    results = true;
                    break;
                case 0x80042316:
                    results = true;
                    break;
                case 0x80042317:
                    results = true;
                    break;
                case 0x80042319:
                    results = true;
                    break;
                default: results = false;
                    break;
            }
            return results;

        }

        /// <summary>
        /// Function to Check for Errors.
        /// </summary>
        /// <param name="hResult">Result of the function</param>
        /// <returns>Name of the error, or empty if there is none</returns>
        private string CheckError(UInt64 hResult)
        {
            // Callers treat the empty string as success, and only zero maps to it; named success
            // codes also return a non-empty name.
            string functionResult = "";

            switch (hResult)
            {
                case 0:
                    functionResult = "";
                    break;
                case 0x42309:
                    functionResult = "VSS_S_ASYNC_PENDING";
                    break;
                case 0x4230A:
                    functionResult = "VSS_S_ASYNC_FINISHED";
                    break;
                case 0x4230B:
                    functionResult = "VSS_S_ASYNC_CANCELLED";
                    break;
                case 0x42320:
                    functionResult = "VSS_S_SOME_SNAPSHOTS_NOT_IMPORTED";
                    break;
                case 0x08004237:
                    functionResult = "VSS_E_REBOOT_REQUIRED";
                    break;
                case 0x80042301:
                    functionResult = "VSS_E_BAD_STATE";
                    break;
                case 0x80042303:
                    functionResult = "VSS_E_PROVIDER_ALREADY_REGISTERED";
                    break;
                case 0x80042304:
                    functionResult = "VSS_E_PROVIDER_NOT_REGISTERED";
                    break;
                case 0x80042306:
                    functionResult = "VSS_E_PROVIDER_VETO";
                    break;
                case 0x80042307:
                    functionResult = "VSS_E_PROVIDER_IN_USE";
                    break;
                case 0x80042308:
                    functionResult = "VSS_E_OBJECT_NOT_FOUND";
                    break;
                case 0x8004230C:
                    functionResult = "VSS_E_VOLUME_NOT_SUPPORTED";
                    break;
                case 0x8004230E:
                    functionResult = "VSS_E_VOLUME_NOT_SUPPORTED_BY_PROVIDER";
                    break;
                case 0x8004230D:
                    functionResult = "VSS_E_OBJECT_ALREADY_EXISTS";
                    break;
                case 0x8004230F:
                    functionResult = "VSS_E_UNEXPECTED_PROVIDER_ERROR";
                    break;
                case 0x80042310:
                    functionResult = "VSS_E_CORRUPT_XML_DOCUMENT";
                    break;
                case 0x80042311:
                    functionResult = "VSS_E_INVALID_XML_DOCUMENT";
                    break;
                case 0x80042312:
                    functionResult = "VSS_E_MAXIMUM_NUMBER_OF_VOLUMES_REACHED";
                    break;
                case 0x80042313:
                    functionResult = "VSS_E_FLUSH_WRITES_TIMEOUT";
                    break;
                case 0x80042314:
                    functionResult = "VSS_E_HOLD_WRITES_TIMEOUT";
                    break;
                case 0x80042315:
                    functionResult = "VSS_E_UNEXPECTED_WRITER_ERROR";
                    break;
                case 0x80042316:
                    functionResult = "VSS_E_SNAPSHOT_SET_IN_PROGRESS";
                    break;
                case 0x80042317:
                    functionResult = "VSS_E_MAXIMUM_NUMBER_OF_SNAPSHOTS_REACHED";
                    break;
                case 0x80042318:
                    functionResult = "VSS_E_WRITER_INFRASTRUCTURE";
                    break;
                case 0x80042319:
                    functionResult = "VSS_E_WRITER_NOT_RESPONDING";
                    break;
                case 0x8004231A:
                    functionResult = "VSS_E_WRITER_ALREADY_SUBSCRIBED";
                    break;
                case 0x8004231B:
                    functionResult = "VSS_E_UNSUPPORTED_CONTEXT";
                    break;
                case 0x8004231D:
                    functionResult = "VSS_E_VOLUME_IN_USE";
                    break;
                case 0x8004231E:
                    functionResult = "VSS_E_MAXIMUM_DIFFAREA_ASSOCIATIONS_REACHED";
                    break;
                case 0x8004231F:
                    functionResult = "VSS_E_INSUFFICIENT_STORAGE";
                    break;
                case 0x80042320:
                    functionResult = "VSS_E_NO_SNAPSHOTS_IMPORTED";
                    break;
                case 0x80042321:
                    functionResult = "VSS_E_SOME_SNAPSHOTS_NOT_IMPORTED";
                    break;
                case 0x80042322:
                    functionResult = "VSS_E_MAXIMUM_NUMBER_OF_REMOTE_MACHINES_REACHED";
                    break;
                case 0x80042323:
                    functionResult = "VSS_E_REMOTE_SERVER_UNAVAILABLE";
                    break;
                case 0x80042324:
                    functionResult = "VSS_E_REMOTE_SERVER_UNSUPPORTED";
                    break;
                case 0x80042325:
                    functionResult = "VSS_E_REVERT_IN_PROGRESS";
                    break;
                case 0x80042326:
                    functionResult = "VSS_E_REVERT_VOLUME_LOST";
                    break;
                default:
                    // Codes not in the table are formatted in lower-case hex, so 0x8004ABCD
                    // becomes "VSS_UNKNOWN HRESULT:8004abcd". Callers therefore still treat an
                    // unknown code as an error.
                    functionResult = "VSS_UNKNOWN HRESULT:" + string.Format("{0:x}", hResult);
                    break;
            }
            return functionResult;
        }

        /// <summary>
        /// Function to Map a volume to the input Driver.
        /// </summary>
        /// <param name="driveLetter">Input Driver Letter</param>
        /// <param name="volumeName">Input Volume</param>
        /// <returns></returns>
        private bool MapVolumeToDrive(string driveLetter, string volumeName)
        {
            StringBuilder returnStr;
            bool functionsResult = false;
            returnStr = new StringBuilder(1024);
            QueryDosDevice(driveLetter, returnStr, 1024);
            if (IsDriveFree(driveLetter))
            {
                functionsResult = false;
            }


            // A zero flag makes DefineDosDevice treat the volume name as a path target; the return
            // value is the result of that call alone.
            functionsResult = DefineDosDevice(0, driveLetter, volumeName);
            return functionsResult;
        }

        /// <summary>
        /// Function to check if the drive letter is still free.
        /// </summary>
        /// <param name="driveLetter">Input Drive.</param>
        /// <returns>True if no device is defined for the drive.</returns>
        private bool IsDriveFree(string driveLetter)
        {
            // The device name is passed as "X:" with no backslash. QueryDosDevice leaves the
            // buffer empty when no device is defined for that name, and that empty buffer is what
            // marks the letter as free.
            bool functionResults = false;
            StringBuilder returnStr;

            returnStr = new StringBuilder(1024);
            QueryDosDevice(driveLetter, returnStr, 1024);
            if (returnStr.Length == 0)
            {
                functionResults = true;
            }

            return functionResults;
        }

        /// <summary>
        /// Function to UnMap the specified volume from the specified drive.
        /// </summary>
        /// <param name="driveLetter">Input Drive.</param>
        /// <param name="volumeName">Input Volume.</param>
        /// <returns>True if Unmap is success else false.</returns>
        private bool UnmapVolumeFromDrive(string driveLetter, string volumeName)
        {
            // Removes the definition created by MapVolumeToDrive. The drive must be given as "X:",
            // which is why Dispose strips the stored backslash, and the volume name is passed as
            // the target of the definition to remove.
            return DefineDosDevice(DDD_REMOVE_DEFINITION, driveLetter, volumeName);

        }
    }
}
