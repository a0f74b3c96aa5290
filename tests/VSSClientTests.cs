/*
 * Tests the static service controls and the VSSClient singleton. It checks starting and stopping
 * the VSS service, and that GetInstance needs the running service and keeps giving one instance.
 * It also checks that each snapshot in a set gets its own device and a drive letter counting down
 * from Z, and that a missing volume raises an error named by its code.
 */
using System.Collections;
using System.IO;
using DalnoVan.ExchangeVSS;
using System.ServiceProcess;
using Xunit;

// The VSS client is a singleton, and the stand-ins keep their state per process: one test at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DalnoVan.ExchangeVSS.Tests
{
    public class VSSClientTests
    {
        [Fact]
        public void StartAndStopControlTheVssService()
        {
            // Service state lasts for the whole process, so each test starts or stops the service
            // itself rather than relying on another test's state.
            Assert.True(VSSClient.StartVssService());
            Assert.True(VSSClient.IsVssServiceRunning());

            Assert.True(VSSClient.StopVssService(true));
            Assert.False(VSSClient.IsVssServiceRunning());

            Assert.Equal("SwPrv", VSSClient.GetMSPrv().ServiceName);
        }

        [Fact]
        public void GetInstanceNeedsTheRunningService()
        {
            VSSClient.StopVssService(true);
            Assert.Null(VSSClient.GetInstance());

            VSSClient.StartVssService();
            VSSClient client = VSSClient.GetInstance();
            Assert.NotNull(client);
            // While the service runs, repeated calls return the same client.
            Assert.Same(client, VSSClient.GetInstance());
            client.Dispose();
        }

        [Fact]
        public void CreateVssVolumeMapsEachSnapshotToAFreeDriveLetter()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            VSSClient.StartVssService();
            VSSClient client = VSSClient.GetInstance();
            try
            {
                Assert.True(client.CreateVssVolume(new ArrayList { "/", folder }));

                // The device name comes back in upper case.
                Assert.StartsWith(@"\\?\GLOBALROOT\DEVICE\HARDDISKVOLUMESHADOWCOPY", client.GetVssVoume("/"));
                Assert.NotEqual(client.GetVssVoume("/"), client.GetVssVoume(folder));
                // Letters go out in list order from Z downward: "/" gets Z:\, the folder Y:\.
                Assert.Equal(@"Z:\", client.GetVssVoumeMountPoint("/"));
                Assert.Equal(@"Y:\", client.GetVssVoumeMountPoint(folder));
                Assert.True(client.ReleaseVssVolume(true));
            }
            finally
            {
                client.Dispose();
            }

            // Dispose freed the drive letters
            client = VSSClient.GetInstance();
            try
            {
                client.CreateVssVolume(new ArrayList { folder });
                // A fresh instance hands out letters from Z again.
                Assert.Equal(@"Z:\", client.GetVssVoumeMountPoint(folder));
            }
            finally
            {
                client.Dispose();
                // Non-recursive delete, since nothing was written into the folder.
                Directory.Delete(folder);
            }
        }

        [Fact]
        public void CreateVssVolumeOfAMissingVolumeThrows()
        {
            VSSClient.StartVssService();
            VSSClient client = VSSClient.GetInstance();
            try
            {
                System.Exception error = Assert.ThrowsAny<System.Exception>(() => client.CreateVssVolume(new ArrayList { "/no/such/volume" }));
                // The exception's message is the name of the error code.
                Assert.Equal("VSS_E_OBJECT_NOT_FOUND", error.Message);

                // A good volume after the missing one does not hide the error
                error = Assert.ThrowsAny<System.Exception>(() => client.CreateVssVolume(new ArrayList { "/no/such/volume", "/" }));
                Assert.Equal("VSS_E_OBJECT_NOT_FOUND", error.Message);
            }
            finally
            {
                client.Dispose();
            }
        }
    }
}
