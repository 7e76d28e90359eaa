/*
 * Drives a simulated bus through the update controllers to check where an update is refused:
 * images outside a node's allowed version range, programming without an erase, signing twice,
 * flash reads at refused addresses and EEPROM writes while the password is locked. Each test first
 * describes the nodes with Bus and Node and the firmware file with Image, then builds a Bench
 * whose controllers and models talk to that simulation.
 */
using System.Collections.Generic;
using System.Linq;
using TivaCUpdater.Communication;
using TivaCUpdater.FirmwareBinary;
using TivaCUpdater.Updater;
using TivaCUpdater.Updater.Data;
using VelbeFen.Communication;
using Xunit;
using static TivaCUpdater.Tests.Setup;

namespace TivaCUpdater.Tests
{
    /// <summary>
    /// The update's refusals and the device steps that it rests on.
    /// </summary>
    public class UpdateTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so Reset here clears the static simulation
        /// state that the previous test left behind.
        /// </summary>
        public UpdateTests()
        {
            Reset();
        }

        [Theory]
        [InlineData(0x0106, 0xFFFF)]
        [InlineData(0xFFFF, 0x0104)]
        public void ImageOutsideTheNodesVersionRange_FailsTheUpdate(int minFwVersion, int maxFwVersion)
        {
            // In the first case the minimum 0x0106 lies above the image's 0x0105, in the second
            // the maximum 0x0104 lies below it; node 6 keeps its defaults and is still updated, so
            // one refusal does not stop the other node.
            SimulatedNodeFile node = Node(5, usb: true);
            node.MinFwVersion = (ushort)minFwVersion;
            node.MaxFwVersion = (ushort)maxFwVersion;
            Bus(node, Node(6));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();
            bench.MainController.InitConnection();

            bench.MainController.UpdateDevices(false);

            Assert.Equal("Update failed: invalid FW Version", bench.Nodes[0].UpdateStatus);
            Assert.True(bench.Nodes[0].UpdateFailed);
            Assert.Equal("Successfully updated to v1.05", bench.Nodes[1].UpdateStatus);
            // The overall status takes the failed node's message, and the run still counts as
            // finished.
            Assert.Equal("Update failed: invalid FW Version", bench.ViewModel.StatusText);
            Assert.Equal("Update Failed!", bench.ViewModel.UpdatingStatus);
            Assert.True(bench.ViewModel.IsUpdateFinished);
        }

        [Fact]
        public void Programming_NeedsErasedFlash()
        {
            Bus(Node(5, usb: true));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();
            bench.ConnController.InitBaseConnection();
            UpdaterController updater = new UpdaterController(bench.MainModel);
            updater.SelectNode(5);
            Assert.Equal(UpdaterRetCode.OK, updater.ReadUpdaterInfo());
            FirmwareController.GetLatestCompatibleFirmware(BccDrive, 1, updater.UpdaterInfo.MemMap, out FirmwareData fwData);
            Assert.Equal(FirmwareRetCode.OK, FirmwareController.VerifyFirmware(fwData, updater.UpdaterInfo.MemMap));

            // A second programming pass on written flash is refused until an erase, and an image
            // that is already signed cannot be signed again.
            Assert.Equal(UpdaterRetCode.OK, updater.ProgramFirmware(fwData));
            Assert.Equal(UpdaterRetCode.FLASH_NOT_ERASED, updater.ProgramFirmware(fwData));
            Assert.Equal(UpdaterRetCode.OK, updater.EraseFirmware());
            Assert.Equal(UpdaterRetCode.OK, updater.ProgramFirmware(fwData));
            Assert.Equal(UpdaterRetCode.OK, updater.SignFirmware());
            Assert.Equal(UpdaterRetCode.SIGN_FW_ERR, updater.SignFirmware());

            // A refused start address reads nothing, not the words after the last read
            UpdaterCommController comm = new UpdaterCommController(bench.CommModel) { NodeId = 5 };
            Assert.Equal(CommRetCode.OK, comm.ReadFirmwareFlash(FwStart, 4, out _, 0, 0));
            Assert.Equal(CommRetCode.SDO_ABORT, comm.ReadFirmwareFlash(0x40000, 4, out List<byte> data, 0, 0));
            Assert.Empty(data);
        }

        [Fact]
        public void EraseEepromMarker_UnlocksThePasswordFirst()
        {
            Bus(Node(5, 0x0102, usb: true));
            Bench bench = new Bench();
            bench.ConnController.InitBaseConnection();
            UpdaterCommController comm = new UpdaterCommController(bench.CommModel) { NodeId = 5 };
            // A direct EEPROM write while the password is locked is aborted, so the success below
            // rests on the unlock that EraseEepromMarker does before it writes.
            Assert.Equal(CommRetCode.SDO_ABORT, comm.WriteEeprom(1, 0));
            UpdaterController updater = new UpdaterController(bench.MainModel);
            updater.SelectNode(5);

            Assert.Equal(UpdaterRetCode.OK, updater.EraseEepromMarker());

            Assert.Equal(CommRetCode.OK, comm.ReadPasswordStatus(out uint status));
            Assert.Equal(UpdaterCommController.PW_STATUS_UNLOCKED, status);
            Assert.Equal(CommRetCode.OK, comm.ReadEepromVarMap(DeviceMode.Firmware, out TivaCUpdater.Updater.Model.Eeprom eeprom));
            Assert.Equal(0, eeprom.EepromMarker);
        }
    }
}
