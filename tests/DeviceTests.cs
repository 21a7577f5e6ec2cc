using System;
using BravaTo;
using Xunit;

namespace BravaTo.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void OpenReadsTheDeviceState()
        {
            using (Device lDevice = new Device())
            {
                Assert.True(lDevice.Connected);
                Assert.True(lDevice.Recording);
                Assert.False(lDevice.ConfigurationModified);
                Assert.Equal(0UL, lDevice.CurrentRecordIndex);
            }
        }

        [Fact]
        public void SetPropertyStoresValidValuesAndMapsDriverErrors()
        {
            using (Device lDevice = new Device())
            {
                Assert.Throws<AccessViolationException>(() => lDevice.SetProperty((Properties)1, 0, true));
                Assert.Throws<AccessViolationException>(() => lDevice.SetProperty((Properties)1, 0, 2.5));
                lDevice.StopRecording();

                lDevice.SetProperty((Properties)1, 3, true);
                Assert.True(lDevice.ConfigurationModified);
                lDevice.WriteConfiguration();
                lDevice.SetProperty((Properties)7, 2, 2.5);
                Assert.True(lDevice.ConfigurationModified);

                Assert.Throws<ArgumentException>(() => lDevice.SetProperty((Properties)8, 0, true));
                Assert.Throws<ArgumentException>(() => lDevice.SetProperty((Properties)0, 4, 2.5));

                lDevice.Disconnect();
                Assert.Throws<InvalidOperationException>(() => lDevice.SetProperty((Properties)1, 0, true));
                Assert.Throws<InvalidOperationException>(() => lDevice.SetProperty((Properties)1, 0, 2.5));
            }
        }

        [Fact]
        public void WriteAndRestoreConfigurationClearModified()
        {
            using (Device lDevice = new Device())
            {
                lDevice.StopRecording();
                lDevice.SetProperty((Properties)2, 1, 4.0);
                lDevice.WriteConfiguration();
                Assert.False(lDevice.ConfigurationModified);
                lDevice.SetProperty((Properties)2, 1, 5.0);
                lDevice.RestoreConfiguration();
                Assert.False(lDevice.ConfigurationModified);

                lDevice.Disconnect();
                Assert.Throws<InvalidOperationException>(() => lDevice.WriteConfiguration());
                Assert.Throws<InvalidOperationException>(() => lDevice.RestoreConfiguration());
            }
        }

        [Fact]
        public void StopEndsRecordingAndDataTransferOnce()
        {
            using (Device lDevice = new Device())
            {
                lDevice.StopRecording();
                Assert.False(lDevice.Recording);
                Assert.Throws<InvalidOperationException>(() => lDevice.StopRecording());

                lDevice.StopDataTransfer();
                Assert.Throws<InvalidOperationException>(() => lDevice.StopDataTransfer());
            }
        }

        [Fact]
        public void DisconnectEndsTheConnection()
        {
            using (Device lDevice = new Device())
            {
                lDevice.Disconnect();
                Assert.False(lDevice.Connected);
            }
        }
    }
}
