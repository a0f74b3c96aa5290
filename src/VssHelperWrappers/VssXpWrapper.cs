/*
 * Adapts VSSHelper to IVssWrapper, mostly by forwarding each call unchanged. It also keeps one
 * VssExchangeMetadata that only QueryWriters fills, by copying the helper's Exchange component
 * arrays into it. GetExchangeMetadata hands that stored value back, so callers need to query
 * writers before the metadata holds anything.
 */
namespace DalnoVan.VssHelperWrappers
{
    using DalnoVan.VSSXP;

    public class VssXpWrapper : IVssWrapper
    {
        VSSHelper helper;
        /// <summary>
        /// Starts empty in the constructor and is filled only by a successful QueryWriters.
        /// </summary>
        VssExchangeMetadata exchange_metadata;

        public VssXpWrapper()
        {
            helper = new VSSHelper();
            exchange_metadata = new VssExchangeMetadata();
        }

        public uint AddVolume(string volume)
        {
            return helper.AddVolume(volume);
        }


        public int CreateVSSCopy(string volume, ref int index, ref string vssVolume)
        {
            return helper.CreateVSSCopy(volume, ref index, ref vssVolume);
        }

        public uint CreateVssVolume()
        {
            return helper.CreateVssVolume();
        }

        public bool GetCurrentVolume(ref string originalVolume, ref string vssVolume)
        {
            return helper.GetCurrentVolume(ref originalVolume, ref vssVolume);
        }

        public bool NextVolume()
        {
            return helper.NextVolume();
        }

        public int ReleaseVSSCopy(int index)
        {
            return helper.ReleaseVSSCopy(index);
        }

        public int ReleaseVSSCopy(int index, bool success)
        {
            return helper.ReleaseVSSCopy(index, success);
        }

        public uint ReleaseVssVolume(bool success)
        {
            return helper.ReleaseVssVolume(success);
        }

        public void Reset()
        {
            helper.Reset();
        }



        public VssExchangeMetadata GetExchangeMetadata()
        {
            // Returns the stored metadata without querying, so it reflects the latest successful
            // QueryWriters, if any.
            return exchange_metadata;
        }

        public int QueryWriters(out string[] writers)
        {
            int n_exch_components = 0;
            // The helper's return value is only used to decide whether to copy the metadata.
            int result = helper.QueryWriters(ref n_exch_components);
            // writers is taken from the helper even when the query failed.
            writers = helper.writers;

            if (result == 0)
            {
                exchange_metadata.component_captions = helper.exch_comp_caption;
                exchange_metadata.component_names = helper.exch_comp_name;
                exchange_metadata.component_fullpaths = helper.exch_comp_fullpath;
                exchange_metadata.component_logicalpaths = helper.exch_comp_logicpath;
                exchange_metadata.n_components = helper.n_exch_components;
                exchange_metadata.component_affected_volumes = helper.exch_comp_affected_volumes;
                exchange_metadata.component_affected_paths = helper.exch_comp_affected_paths;
            }
            // Returns the component count that the helper wrote into n_exch_components, not the
            // status code in result.
            return n_exch_components;
        }

        public uint CreateVssExchangeCopy(string volume, ref int index, out string[] vssVolumes,
            VSS_BACKUP_TYPE backupType, string backupComponentsXMLFilename,
            string writerMetadataXMLFilename)
        {
            // The helper fills this single-volume output, but it is discarded; callers get the
            // full list from shadow_volumes instead.
            string vssVolume = "";

            uint result = helper.CreateVssExchangeCopy(volume, ref index, ref vssVolume,
                (int)backupType, backupComponentsXMLFilename, writerMetadataXMLFilename);

            vssVolumes = helper.shadow_volumes;

            return result;
        }

        public uint VssExchangeRestore(out int index, string backupComponentsXML,
            string writerMetadataXML, out string volume)
        {
            // Out parameters must be assigned before they can be passed by ref to the helper.
            index = -1;
            volume = string.Empty;
            return helper.VssExchangeRestore(ref index, backupComponentsXML, writerMetadataXML, ref volume);
        }

        public uint VssExchangePostRestore(int index)
        {
            return helper.VssExchangePostRestore(index);
        }
    }
}
