// Stand-in for the native VSS requester helper (DalnoVan.VSSXP.VSSHelper), with Windows' Volume Shadow Copy
// service and the Exchange writer behind it. A volume is a folder on this machine; a snapshot is a device name
// \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopyN and copies no data. The Exchange writer is present when the
// environment variable VSS_EXCHANGE_STORE names a folder: each *.edb file under it is one database component.
namespace DalnoVan.VSSXP
{
    using System;
    using System.Collections;
    using System.IO;
    using System.Threading;
    using System.Xml.Linq;

    /// <summary>
    /// Takes snapshot sets of volumes and runs Exchange backups and restores
    /// </summary>
    public class VSSHelper
    {
        #region Constants
        private const uint VSS_E_BAD_STATE = 0x80042301;
        private const uint VSS_E_OBJECT_NOT_FOUND = 0x80042308;
        private const uint VSS_E_OBJECT_ALREADY_EXISTS = 0x8004230D;
        private const uint VSS_E_INVALID_XML_DOCUMENT = 0x80042311;

        private const string ShadowCopyDevicePrefix = @"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy";
        private const string ExchangeWriterName = "Microsoft Exchange Writer";
        private const string ExchangeLogicalPath = @"Microsoft Exchange Server\Microsoft Information Store";
        #endregion

        // Shadow copy devices are numbered for the whole machine, here for the process
        private static int lastShadowCopy;

        private ArrayList queuedVolumes = new ArrayList();
        private ArrayList currentSet;
        private int currentPosition = -1;
        private Hashtable heldSets = new Hashtable();
        private Hashtable restoreSessions = new Hashtable();
        private int nextIndex;

        #region Fields
        public string[] writers;
        public string[] exch_comp_caption;
        public string[] exch_comp_name;
        public string[] exch_comp_fullpath;
        public string[] exch_comp_logicpath;
        public string[] exch_comp_affected_volumes;
        public string[] exch_comp_affected_paths;
        public int n_exch_components;
        public string[] shadow_volumes;
        #endregion

        #region Snapshot sets
        /// <summary>
        /// Queues a volume for the next snapshot set.
        /// </summary>
        public uint AddVolume(string volume)
        {
            if (!Directory.Exists(volume))
            {
                return VSS_E_OBJECT_NOT_FOUND;
            }
            if (queuedVolumes.Contains(volume))
            {
                return VSS_E_OBJECT_ALREADY_EXISTS;
            }
            queuedVolumes.Add(volume);
            return 0;
        }

        /// <summary>
        /// Snapshots the queued volumes as the current set.
        /// </summary>
        public uint CreateVssVolume()
        {
            if (queuedVolumes.Count == 0)
            {
                return VSS_E_BAD_STATE;
            }
            currentSet = SnapshotQueuedVolumes();
            currentPosition = -1;
            return 0;
        }

        /// <summary>
        /// Goes back to before the first volume of the current set.
        /// </summary>
        public void Reset()
        {
            currentPosition = -1;
        }

        /// <summary>
        /// Moves to the next volume of the current set; false past the last one.
        /// </summary>
        public bool NextVolume()
        {
            if (currentSet == null || currentPosition + 1 >= currentSet.Count)
            {
                return false;
            }
            currentPosition++;
            return true;
        }

        /// <summary>
        /// Gives the current volume of the current set and its snapshot device.
        /// </summary>
        public bool GetCurrentVolume(ref string originalVolume, ref string vssVolume)
        {
            if (currentSet == null || currentPosition < 0 || currentPosition >= currentSet.Count)
            {
                return false;
            }
            string[] pair = (string[])currentSet[currentPosition];
            originalVolume = pair[0];
            vssVolume = pair[1];
            return true;
        }

        /// <summary>
        /// Deletes the current set.
        /// </summary>
        public uint ReleaseVssVolume(bool success)
        {
            if (currentSet == null)
            {
                return VSS_E_BAD_STATE;
            }
            currentSet = null;
            currentPosition = -1;
            return 0;
        }

        /// <summary>
        /// Snapshots one volume as a set of its own, held under a new index.
        /// </summary>
        public int CreateVSSCopy(string volume, ref int index, ref string vssVolume)
        {
            if (!Directory.Exists(volume))
            {
                return unchecked((int)VSS_E_OBJECT_NOT_FOUND);
            }
            ArrayList set = new ArrayList();
            set.Add(Snapshot(volume));
            index = Hold(set);
            vssVolume = ((string[])set[0])[1];
            return 0;
        }

        /// <summary>
        /// Deletes the set held under the index.
        /// </summary>
        public int ReleaseVSSCopy(int index)
        {
            return ReleaseVSSCopy(index, true);
        }

        /// <summary>
        /// Deletes the set held under the index, ending its backup.
        /// </summary>
        public int ReleaseVSSCopy(int index, bool success)
        {
            if (!heldSets.ContainsKey(index))
            {
                return unchecked((int)VSS_E_OBJECT_NOT_FOUND);
            }
            heldSets.Remove(index);
            return 0;
        }

        private string[] Snapshot(string volume)
        {
            return new string[] { volume, ShadowCopyDevicePrefix + Interlocked.Increment(ref lastShadowCopy) };
        }

        private ArrayList SnapshotQueuedVolumes()
        {
            ArrayList set = new ArrayList();
            foreach (string volume in queuedVolumes)
            {
                set.Add(Snapshot(volume));
            }
            queuedVolumes.Clear();
            return set;
        }

        private int Hold(ArrayList set)
        {
            int index = nextIndex++;
            heldSets[index] = set;
            return index;
        }
        #endregion

        #region Exchange
        /// <summary>
        /// Fills in the writers present and the Exchange writer's components.
        /// </summary>
        public int QueryWriters(ref int count)
        {
            string store = Environment.GetEnvironmentVariable("VSS_EXCHANGE_STORE");
            string[] databases = null;
            writers = new string[0];
            if (!String.IsNullOrEmpty(store) && Directory.Exists(store))
            {
                writers = new string[] { ExchangeWriterName };
                databases = Directory.GetFiles(store, "*.edb", SearchOption.AllDirectories);
                Array.Sort(databases);
            }

            exch_comp_name = Each(databases, Path.GetFileNameWithoutExtension);
            exch_comp_caption = Each(databases, Path.GetFileNameWithoutExtension);
            exch_comp_logicpath = Each(databases, delegate(string database) { return ExchangeLogicalPath; });
            exch_comp_fullpath = Each(databases, Path.GetDirectoryName);
            exch_comp_affected_volumes = Each(databases, Path.GetPathRoot);
            exch_comp_affected_paths = Each(databases, delegate(string database) { return database; });
            n_exch_components = databases == null ? 0 : databases.Length;
            count = n_exch_components;
            return 0;
        }

        /// <summary>
        /// Snapshots the queued volumes and volume as a new set, and writes the writer's metadata and
        /// the backup components document, both XML in UTF-16.
        /// </summary>
        public uint CreateVssExchangeCopy(string volume, ref int index, ref string vssVolume, int backupType,
            string backupComponentsXMLFilename, string writerMetadataXMLFilename)
        {
            if (!String.IsNullOrEmpty(volume))
            {
                uint result = AddVolume(volume);
                if (result != 0)
                {
                    return result;
                }
            }
            if (queuedVolumes.Count == 0)
            {
                return VSS_E_BAD_STATE;
            }

            int count = 0;
            QueryWriters(ref count);
            ArrayList set = SnapshotQueuedVolumes();
            index = Hold(set);

            XElement metadata = new XElement("WRITER_METADATA", new XAttribute("writerName", ExchangeWriterName));
            XElement backup = new XElement("BACKUP_COMPONENTS", new XAttribute("backupType", backupType));
            for (int i = 0; i < n_exch_components; i++)
            {
                metadata.Add(new XElement("COMPONENT",
                    new XAttribute("name", exch_comp_name[i]),
                    new XAttribute("caption", exch_comp_caption[i]),
                    new XAttribute("logicalPath", exch_comp_logicpath[i]),
                    new XAttribute("fullPath", exch_comp_fullpath[i]),
                    new XAttribute("affectedVolume", exch_comp_affected_volumes[i]),
                    new XAttribute("affectedPath", exch_comp_affected_paths[i])));
                backup.Add(new XElement("COMPONENT",
                    new XAttribute("writerName", ExchangeWriterName),
                    new XAttribute("logicalPath", exch_comp_logicpath[i]),
                    new XAttribute("name", exch_comp_name[i])));
            }

            shadow_volumes = new string[set.Count];
            for (int i = 0; i < set.Count; i++)
            {
                string[] pair = (string[])set[i];
                shadow_volumes[i] = pair[1];
                backup.Add(new XElement("SNAPSHOT", new XAttribute("volume", pair[0]), new XAttribute("device", pair[1])));
            }
            vssVolume = shadow_volumes[0];

            new XDocument(new XDeclaration("1.0", "utf-16", null), metadata).Save(writerMetadataXMLFilename);
            new XDocument(new XDeclaration("1.0", "utf-16", null), backup).Save(backupComponentsXMLFilename);
            return 0;
        }

        /// <summary>
        /// Opens a restore session for a backup's two documents, and gives the volume restored to.
        /// </summary>
        public uint VssExchangeRestore(ref int index, string backupComponentsXML, string writerMetadataXML, ref string volume)
        {
            XElement backup;
            XElement metadata;
            try
            {
                backup = XDocument.Parse(backupComponentsXML).Root;
                metadata = XDocument.Parse(writerMetadataXML).Root;
            }
            catch (Exception)
            {
                return VSS_E_INVALID_XML_DOCUMENT;
            }
            if (backup.Name != "BACKUP_COMPONENTS" || metadata.Name != "WRITER_METADATA"
                || backup.Attribute("backupType") == null || backup.Element("SNAPSHOT") == null)
            {
                return VSS_E_INVALID_XML_DOCUMENT;
            }

            // Every backed up component must be one of the writer's
            ArrayList names = new ArrayList();
            foreach (XElement component in metadata.Elements("COMPONENT"))
            {
                names.Add((string)component.Attribute("name"));
            }
            foreach (XElement component in backup.Elements("COMPONENT"))
            {
                if ((string)component.Attribute("writerName") != (string)metadata.Attribute("writerName")
                    || !names.Contains((string)component.Attribute("name")))
                {
                    return VSS_E_INVALID_XML_DOCUMENT;
                }
            }

            index = nextIndex++;
            restoreSessions[index] = backup;
            volume = (string)backup.Element("SNAPSHOT").Attribute("volume");
            return 0;
        }

        /// <summary>
        /// Closes a restore session.
        /// </summary>
        public uint VssExchangePostRestore(int index)
        {
            if (!restoreSessions.ContainsKey(index))
            {
                return VSS_E_OBJECT_NOT_FOUND;
            }
            restoreSessions.Remove(index);
            return 0;
        }

        private static string[] Each(string[] databases, Converter<string, string> part)
        {
            return databases == null ? null : Array.ConvertAll(databases, part);
        }
        #endregion
    }
}
