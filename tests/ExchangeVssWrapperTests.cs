/*
 * Tests ExchangeVssWrapper against a temporary folder that serves as the Exchange store. It covers
 * shadow copy paths of single files, the listing of two empty .edb databases, and a full backup
 * restored from its two XML documents. It also covers failures when the store or valid documents
 * are missing.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using DalnoVan.ExchangeVSS;
using DalnoVan.VssHelperWrappers;
using Xunit;

namespace DalnoVan.ExchangeVSS.Tests
{
    public class ExchangeVssWrapperTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test has a fresh empty folder that
        /// Dispose deletes.
        /// </summary>
        private readonly string store = Directory.CreateTempSubdirectory().FullName;

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VSS_EXCHANGE_STORE", null);
            Directory.Delete(store, true);
        }

        private void CreateStore()
        {
            File.WriteAllText(Path.Combine(store, "Mailbox01.edb"), "");
            File.WriteAllText(Path.Combine(store, "Mailbox02.edb"), "");
            // QueryWriters reads this variable; each .edb file under the folder becomes one
            // database component, here two.
            Environment.SetEnvironmentVariable("VSS_EXCHANGE_STORE", store);
        }

        [Fact]
        public void GetVSSFileGivesEachFileBelowOneShadowCopy()
        {
            string first = Path.Combine(store, "a.txt");
            string second = Path.Combine(store, "b.txt");
            using (ExchangeVssWrapper wrapper = new ExchangeVssWrapper())
            {
                string firstOnVss = wrapper.GetVSSFile(first);
                string secondOnVss = wrapper.GetVSSFile(second);

                // Strips the original path off the end, leaving the device, e.g.
                // \\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy3; the second file must sit below
                // that same device.
                string device = firstOnVss.Substring(0, firstOnVss.Length - first.Length);
                Assert.StartsWith(@"\\?\GLOBALROOT\Device\HarddiskVolumeShadowCopy", device);
                Assert.Equal(device + first, firstOnVss);
                Assert.Equal(device + second, secondOnVss);

                Assert.Equal(0, wrapper.Finalize(first));
                Assert.Equal(0, wrapper.Finalize());
            }
        }

        [Fact]
        public void GetExchangeWriterListsTheDatabases()
        {
            CreateStore();
            using (ExchangeVssWrapper wrapper = new ExchangeVssWrapper())
            {
                string[] writers;
                VssExchangeMetadata metadata;
                Assert.Equal(2, wrapper.GetExchangeWriter(out writers, out metadata));

                Assert.Equal(new[] { "Microsoft Exchange Writer" }, writers);
                // QueryWriters sorts the files, so Mailbox01 comes before Mailbox02; captions are
                // file names without the extension.
                Assert.Equal(new[] { "Mailbox01", "Mailbox02" }, metadata.component_captions);
                Assert.Equal(new[] { Path.Combine(store, "Mailbox01.edb"), Path.Combine(store, "Mailbox02.edb") }, metadata.component_affected_paths);
                Assert.Equal(new[] { store, store }, metadata.component_fullpaths);
                // Path.GetPathRoot of an absolute path is "/" on Linux and macOS, so the affected
                // volume is that root.
                Assert.Equal(new[] { "/", "/" }, metadata.component_affected_volumes);
            }
        }

        [Fact]
        public void ExchangeBackupCanBeRestored()
        {
            CreateStore();
            string backupComponents = Path.Combine(store, "backup-components.xml");
            string writerMetadata = Path.Combine(store, "writer-metadata.xml");
            using (ExchangeVssWrapper wrapper = new ExchangeVssWrapper())
            {
                int index;
                Hashtable drives;
                Assert.True(wrapper.CreateExchangeBackup(out index, out drives, backupComponents, writerMetadata, VSS_BACKUP_TYPE.VSS_BT_FULL));
                // The volume root "/" is mapped to the first drive letter handed out, Z:\.
                Assert.Equal(@"Z:\", drives["/"]);
                Assert.True(File.Exists(backupComponents));
                Assert.True(File.Exists(writerMetadata));
                wrapper.FinalizeExchangeBackup(index, true);

                int restoreIndex;
                Assert.True(wrapper.RestoreExchangeBackup(out restoreIndex, backupComponents, writerMetadata));
                Assert.True(restoreIndex >= 0);
                wrapper.PostRestoreExchangeBackup(restoreIndex);
            }

            // The helper wrapper hands on the restored volume
            string volume;
            int helperIndex;
            // Both documents are read as UTF-16, the encoding named in their XML declaration.
            new VssXpWrapper().VssExchangeRestore(out helperIndex, File.ReadAllText(backupComponents, Encoding.Unicode),
                File.ReadAllText(writerMetadata, Encoding.Unicode), out volume);
            Assert.Equal("/", volume);
        }

        [Fact]
        public void ExchangeBackupAndRestoreFailWithoutTheirInputs()
        {
            string notADocument = Path.Combine(store, "backup-components.xml");
            File.WriteAllText(notADocument, "not a backup");
            using (ExchangeVssWrapper wrapper = new ExchangeVssWrapper())
            {
                int index;
                Hashtable drives;
                // CreateStore isn't called, so the variable is unset, no Exchange writer is
                // present and the backup is expected to fail.
                Assert.False(wrapper.CreateExchangeBackup(out index, out drives, Path.Combine(store, "b.xml"), Path.Combine(store, "w.xml"), VSS_BACKUP_TYPE.VSS_BT_FULL));

                // The text is not XML, so parsing the documents fails.
                Assert.False(wrapper.RestoreExchangeBackup(out index, notADocument, notADocument));
                Assert.Equal(-1, index);
            }
        }
    }
}
