/*
 * Runs a backup program's steps in order against the paths given on the command line. It starts
 * the VSS service and snapshots the volumes of all paths as one set through the VSSClient
 * singleton. It prints each path's snapshot device and mount point, then releases the set and
 * disposes the client. Next, one ExchangeVssWrapper prints each path as it lies on a shadow copy
 * and lists the Exchange writer's databases. When there is at least one database, it takes a full
 * backup into two XML documents in a temporary folder and restores from those same documents.
 */
namespace DalnoVan.ExchangeVSS.Example
{
    using System;
    using System.Collections;
    using System.IO;
    using DalnoVan.ExchangeVSS;
    using DalnoVan.VssHelperWrappers;

    /// <summary>
    /// Does a backup program's part: snapshots the given paths, gives files on a shadow copy,
    /// and backs up and restores the Exchange databases.
    /// Usage: dotnet run --project example -- PATH...
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            ArrayList paths = new ArrayList();
            foreach (string arg in args)
            {
                // Full paths, so the same strings serve as keys for the later lookups and for
                // GetVSSFile.
                paths.Add(Path.GetFullPath(arg));
            }

            Console.WriteLine("== Snapshot of the volumes");
            try
            {
                // GetInstance returns null unless the service runs, so the service is started
                // first.
                VSSClient.StartVssService();
                VSSClient client = VSSClient.GetInstance();
                try
                {
                    client.CreateVssVolume(paths);
                    foreach (string path in paths)
                    {
                        Console.WriteLine("{0}: {1} as {2}", path, client.GetVssVoume(path), client.GetVssVoumeMountPoint(path));
                    }
                    // Releases the set before Dispose, which frees its drive letters.
                    client.ReleaseVssVolume(true);
                }
                finally
                {
                    client.Dispose();
                }
            }
            catch (Exception e)
            {
                // A failure here only ends the snapshot part; the Exchange part below still runs.
                Console.WriteLine("Error: " + e.Message);
            }

            using (ExchangeVssWrapper wrapper = new ExchangeVssWrapper())
            {
                Console.WriteLine("== Files on a shadow copy");
                foreach (string path in paths)
                {
                    Console.WriteLine("{0}: {1}", path, wrapper.GetVSSFile(path));
                }
                wrapper.Finalize();

                Console.WriteLine("== Exchange");
                string[] writers;
                VssExchangeMetadata metadata;
                wrapper.GetExchangeWriter(out writers, out metadata);
                Console.WriteLine("Writers: " + String.Join(", ", writers));
                // The component arrays are parallel: entry i of each describes the same database.
                for (int i = 0; i < metadata.n_components; i++)
                {
                    Console.WriteLine("Database {0}: {1} on {2}", metadata.component_captions[i],
                        metadata.component_affected_paths[i], metadata.component_affected_volumes[i]);
                }
                if (metadata.n_components > 0)
                {
                    string folder = Directory.CreateTempSubdirectory().FullName;
                    string backupComponents = Path.Combine(folder, "backup-components.xml");
                    string writerMetadata = Path.Combine(folder, "writer-metadata.xml");

                    int index;
                    Hashtable drives;
                    bool created = wrapper.CreateExchangeBackup(out index, out drives, backupComponents, writerMetadata,
                        VSS_BACKUP_TYPE.VSS_BT_FULL);
                    Console.WriteLine("Backup created: {0}", created);
                    foreach (DictionaryEntry drive in drives)
                    {
                        Console.WriteLine("Volume {0} as {1}", drive.Key, drive.Value);
                    }
                    // Ends the backup under its index before the restore reads the documents back.
                    wrapper.FinalizeExchangeBackup(index, true);

                    int restoreIndex;
                    wrapper.RestoreExchangeBackup(out restoreIndex, backupComponents, writerMetadata);
                    Console.WriteLine("Restore index: {0}", restoreIndex);
                    wrapper.PostRestoreExchangeBackup(restoreIndex);
                    // Removes the folder together with both documents.
                    Directory.Delete(folder, true);
                }
            }
        }
    }
}
