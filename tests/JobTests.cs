/*
 * Runs the program's jobs end to end on the simulated bus: connecting and identifying nodes,
 * updating, autostart, the help window, exit, the skip-defaults setting, a lost USB connection and
 * the EEPROM marker routine. Each test describes a bus, writes an image and builds a Bench, then
 * drives the main controller or a view model command. Commands are awaited through Bench.Run;
 * InitConnection, UpdateDevices and Exit are called directly and asserted at once. Results are
 * checked in the view model and again on the nodes through readNode and readFlash, which make
 * their own updater objects on the bench's models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TivaCUpdater.Communication;
using TivaCUpdater.Model.Enum;
using TivaCUpdater.Updater;
using TivaCUpdater.Updater.Model;
using TivaCUpdater.ViewModel;
using Xunit;
using static TivaCUpdater.Tests.Setup;

namespace TivaCUpdater.Tests
{
    /// <summary>
    /// One run of each job of the program on the simulated bus.
    /// </summary>
    public class JobTests
    {
        public JobTests()
        {
            Reset();
        }

        private static UpdaterInfo readNode(Bench bench, int nodeId)
        {
            // A fresh UpdaterController for each call, so the node is read again instead of taken
            // from what the program already holds.
            UpdaterController updater = new UpdaterController(bench.MainModel);
            updater.SelectNode(nodeId);
            Assert.Equal(UpdaterRetCode.OK, updater.ReadUpdaterInfo());
            return updater.UpdaterInfo;
        }

        private static List<byte> readFlash(Bench bench, int nodeId, uint address, int length)
        {
            UpdaterCommController comm = new UpdaterCommController(bench.CommModel);
            Assert.Equal(CommRetCode.OK, comm.ReadFirmwareFlash(nodeId, address, length, out List<byte> data, 0, 0));
            return data;
        }

        [Fact]
        public void ConnectAndIdentify_PutsNodesIntoTheUpdateAgentAndFindsTheImage()
        {
            // Both nodes run version 0x0102; node 5 is the USB one.
            Bus(Node(5, 0x0102, usb: true), Node(6, 0x0102));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();

            bench.MainController.InitConnection();

            Assert.Equal("Ready for Update", bench.ViewModel.StatusText);
            Assert.True(bench.ViewModel.ReadyToUpdate);
            // A version shows as v, the high byte, a dot and the low byte as two digits, so 0x0105
            // becomes v1.05; build variant 1 shows as B001.
            Assert.Equal("Firmware v1.05 found", bench.ViewModel.FirmwareStatus);
            Assert.Equal("B001", bench.ViewModel.BuildVariant);
            Assert.Equal("20.11.2026 10:30", bench.ViewModel.BuildTimeStamp);
            Assert.Equal(new[] { "5", "6" }, bench.Nodes.Select(n => n.NodeID));
            foreach (NodeViewModel node in bench.Nodes)
            {
                Assert.Equal("bcc Drive", node.DeviceName);
                Assert.Equal("UpdateAgent", node.DeviceMode);
                Assert.Equal("v1.02", node.DeviceFWVersion);
                Assert.Equal("02.03.2026 14:20", node.BuildTimeStamp);
                Assert.Equal("Ready for update", node.UpdateStatus);
            }
            Assert.Equal("21050006", bench.Nodes[1].SerialNumber);
            // The node itself reports UpdateAgent mode, not only the view model.
            Assert.Equal(DeviceMode.UpdateAgent, readNode(bench, 6).DeviceMode);

            // An UpdaterInfo never filled from a node keeps serial number 0 after a mode change.
            UpdaterInfo unread = new UpdaterInfo();
            unread.UpdateDeviceMode(DeviceMode.Firmware);
            Assert.Equal(0u, unread.DeviceSerialNumber);
        }

        [Fact]
        public void Update_ProgramsSignsAndRestartsEveryNodeWithTheImage()
        {
            // No fwVersion is given, yet both nodes are updated.
            Bus(Node(5, usb: true), Node(6));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();
            bench.MainController.InitConnection();
            Assert.Equal(Status.ReadyForUpdate, bench.Status);

            Bench.Run(bench.ViewModel.UpdateClickedCommand);

            Assert.Equal("Update Successful", bench.ViewModel.StatusText);
            foreach (NodeViewModel node in bench.Nodes)
            {
                // With the post-update routine on, the status of each node has a second line for
                // the defaults.
                Assert.Equal("Successfully updated to v1.05" + Environment.NewLine + "Successfully loaded defaults", node.UpdateStatus);
                Assert.True(node.UpdateSuccessful);
                Assert.Equal("Firmware", node.DeviceMode);
            }
            foreach (int nodeId in new[] { 5, 6 })
            {
                UpdaterInfo info = readNode(bench, nodeId);
                Assert.Equal(DeviceMode.Firmware, info.DeviceMode);
                Assert.Equal(0x0105, info.FwDescr.FwVersion);
                Assert.True(info.FwDescr.IsUaSignCrcAssigned());
                Assert.Equal(Vectors(), readFlash(bench, nodeId, FwStart, Vectors().Length));
                // Only 44 bytes, eleven of the twelve descriptor words, are compared: the last
                // word is the crc, 0xFFFFFFFF in the image but expected to be assigned on the
                // node, as the IsUaSignCrcAssigned check above shows.
                Assert.Equal(Descriptor(0x0105, Timestamp105).Take(44), readFlash(bench, nodeId, FwDescrAddr, 44));
                Assert.Equal(Code(), readFlash(bench, nodeId, CodeAddr, Code().Length));
            }
        }

        [Fact]
        public void Autostart_LeavesNodesThatRunTheImageAlone()
        {
            // The node already runs version 0x0105 with the image's timestamp, so there is nothing
            // newer to install.
            Bus(Node(5, 0x0105, usb: true, timestamp: Timestamp105));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench(autoStart: true);

            // With AutoStart set, loading the window alone is expected to connect and judge the
            // node.
            Bench.Run(bench.ViewModel.WindowLoadedCommand);

            Assert.Equal("Ready for Update", bench.ViewModel.StatusText);
            Assert.Equal("Firmware up-to-date", bench.Nodes.Single().UpdateStatus);
            Assert.True(bench.Nodes.Single().UpdateSuccessful);
            // Not erased: the signed descriptor is still in flash.
            UpdaterInfo info = readNode(bench, 5);
            Assert.Equal(0x0105, info.FwDescr.FwVersion);
            Assert.True(info.FwDescr.IsUaSignCrcAssigned());
        }

        [Fact]
        public void Help_OffersWhatIsBesideTheProgram()
        {
            Bus(Node(5, usb: true));
            string image = Image("bcc-drive-v1.05.behx", 0x0105);
            // readme.txt sits beside the image, doc/ holds Help.pdf and log/ exists, so all four
            // buttons have a target.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(image), "readme.txt"), "v1.05");
            Directory.CreateDirectory(Folder("doc"));
            File.WriteAllText(Path.Combine(Folder("doc"), "Help.pdf"), "%PDF");
            Directory.CreateDirectory(Folder("log"));
            Bench bench = new Bench();
            bench.MainController.InitConnection();

            Bench.Run(bench.ViewModel.CheckHelpFilesCommand);

            // Four entries give a height of 300; two entries, below, give 220.
            Assert.Equal(4, bench.StatusModel.HelpWindowEntries);
            Assert.Equal(300, bench.ViewModel.HelpWindowHeight);
            Assert.True(bench.ViewModel.IsButtonOpenHelpFileVisible && bench.ViewModel.IsButtonOpenReadmeVisible
                && bench.ViewModel.IsButtonOpenFirmwareDirectoryVisible && bench.ViewModel.IsButtonOpenLogDirectoryVisible);

            Directory.Delete(Folder("doc"), true);
            // The fresh bench is never connected and doc/ is gone; the help file and readme
            // buttons are then hidden, although readme.txt is still in firmware/.
            Bench fresh = new Bench();
            Bench.Run(fresh.ViewModel.CheckHelpFilesCommand);

            Assert.Equal(2, fresh.StatusModel.HelpWindowEntries);
            Assert.Equal(220, fresh.ViewModel.HelpWindowHeight);
            Assert.False(fresh.ViewModel.IsButtonOpenHelpFileVisible || fresh.ViewModel.IsButtonOpenReadmeVisible);
        }

        [Fact]
        public void Exit_ResetsNodesLeftInTheUpdateAgent()
        {
            Bus(Node(5, 0x0102, usb: true));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();
            bench.MainController.InitConnection();
            // The connection alone puts node 5 into the update agent.
            Assert.Equal(DeviceMode.UpdateAgent, readNode(bench, 5).DeviceMode);

            // After Exit, node 5 runs its firmware again with the old version 0x0102, so nothing
            // was erased.
            bench.ViewModel.Exit();

            UpdaterInfo info = readNode(bench, 5);
            Assert.Equal(DeviceMode.Firmware, info.DeviceMode);
            Assert.Equal(0x0102, info.FwDescr.FwVersion);
        }

        [Fact]
        public void Settings_SkipPostUpdateRoutine_LeavesOutTheDefaults()
        {
            Directory.CreateDirectory(Folder("settings"));
            // The file sits in settings/, which Reset had removed, and sets this one option.
            File.WriteAllText(Path.Combine(Folder("settings"), "ApplicationSettings.xml"),
                "<ApplicationSettings><SkipPostUpdateRoutine>true</SkipPostUpdateRoutine></ApplicationSettings>");
            Bus(Node(5, usb: true));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();
            bench.MainController.InitConnection();

            // Called directly and checked at once, so it returns only after the update has ended.
            bench.MainController.UpdateDevices(false);

            Assert.Equal("Update Successful", bench.ViewModel.StatusText);
            // No second line for the defaults, unlike an update with default settings.
            Assert.Equal("Successfully updated to v1.05", bench.Nodes.Single().UpdateStatus);
        }

        [Fact]
        public void ConnectionLost_ResetOfTheUsbNodeWhenNoLossIsExpected()
        {
            Bus(Node(5, usb: true), Node(6));
            Image("bcc-drive-v1.05.behx", 0x0105);
            Bench bench = new Bench();
            bench.MainController.InitConnection();
            Assert.Equal(Status.ReadyForUpdate, bench.Status);

            // The USB node 5 is reset by NMT while the program waits, ready to update; the loss is
            // fatal, disables the update and drops the CANopen object.
            bench.CommController.SendNmt(5, NmtCommand.RESET_NODE, false);

            Assert.Equal("Lost USB Connection!", bench.ViewModel.StatusText);
            Assert.True(bench.ViewModel.IsInFatalErrorState);
            Assert.False(bench.ViewModel.ReadyToUpdate);
            Assert.Null(bench.CommModel.CanOpen);
        }

        [Fact]
        public void EraseEepromMarker_IsThePostUpdateRoutineOfItsDevices()
        {
            Bus(Node(5, usb: true, productCode: 0x0CB0));
            Image("ulc-v1.05.behx", 0x0105, productCode: 0x0CB0);
            Bench bench = new Bench();
            bench.MainController.InitConnection();
            // The marker is 0x5AA5 before the update and 0 after it, while the status still ends
            // with the defaults line.
            Assert.Equal(0x5AA5, readNode(bench, 5).Eeprom.EepromMarker);

            bench.MainController.UpdateDevices(false);

            Assert.Equal("Update Successful", bench.ViewModel.StatusText);
            Assert.Equal("ULC AC Servo Drive", bench.Nodes.Single().DeviceName);
            Assert.EndsWith("Successfully loaded defaults", bench.Nodes.Single().UpdateStatus);
            Assert.Equal(0, readNode(bench, 5).Eeprom.EepromMarker);
        }
    }
}
