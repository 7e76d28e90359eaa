// Stand-in for one CANopen device on the simulated bus: a TM4C node with its update agent and
// firmware, kept as flash, EEPROM, shared memory and a few registers. Every answer is computed
// from that state and from what was written to it.
using System;
using System.Collections.Generic;
using System.IO.Hashing;

namespace VelbeFen.Communication
{
    internal class SimulatedNode
    {
        private const uint AbortNoObject = 0x06020000;
        private const uint AbortValueRange = 0x06090030;
        private const uint AbortCannotStore = 0x08000020;
        private const uint AbortDeviceState = 0x08000022;
        private const uint AbortNoData = 0x08000024;

        private const uint UaDeviceType = 0x00700000;
        private const uint UaProductCode = 0x5541004C;
        private const uint UaDescrMarker = 0xCA8E083D;
        private const uint DescrVersion = 0x00010000;
        private const uint UaVersion = 0x02030000;
        // Stream cipher, configurable node ID and baud rate, FW version check
        private const uint UaFeatures = 0x0000000F;
        private const uint UaBuildTimestamp = (2024u << 20) | (5u << 16) | (14u << 11) | (8u << 6) | 30u;
        private const uint FwDescrMarker = 0x581ACA58;
        private const uint ShMemMarker = 0xF8F366B4;
        private const uint RestoreSignature = 0x64616F6C;
        private const uint PasswordMask = 0x11110000;
        private const ushort StayInUa = 0x0001;
        private const ushort IgnoreInUa = 0x0008;
        private const uint ResetCausePor = 0x02;
        private const uint ResetCauseSw = 0x10;

        // Chip: DID0, DID1, UA size (= FW start), flash size, FW descriptor offset from the FW start
        private static readonly Dictionary<string, uint[]> chips = new Dictionary<string, uint[]>
        {
            { "TM4C123GH6PM", new uint[] { 0x10050001, 0x10A1602E, 0x5800, 0x40000, 0x280 } },
            { "TM4C123FH6PM", new uint[] { 0x10050001, 0x10B1602E, 0x5800, 0x40000, 0x280 } },
            { "TM4C123GH6PGE", new uint[] { 0x10050001, 0x10C5402E, 0x5800, 0x40000, 0x280 } },
            { "TM4C1294NCPDT", new uint[] { 0x100A0002, 0x101FE02E, 0xC000, 0x100000, 0x210 } },
            { "TM4C1294KCPDT", new uint[] { 0x100A0002, 0x1034E02E, 0xC000, 0x80000, 0x210 } },
        };

        private readonly SimulatedNodeFile _setup;
        private readonly uint[] _chip;
        private readonly byte[] _flash;
        private readonly ushort[] _eeprom = new ushort[64];
        private readonly ushort[] _shMem = new ushort[16];
        private readonly Random _random = new Random();
        private readonly Dictionary<int, int> _readIndex = new Dictionary<int, int>();
        private readonly List<uint> _fwBuffer = new List<uint>();
        private bool _inUa;
        private uint _resetCause = ResetCausePor;
        private uint _uaStatusFlags;
        private ushort _uaReason;
        private bool _unlocked;
        private uint _challenge;
        private ushort _eepromAddr;
        private uint _flashReadAddr;
        private uint _fwBufferAddr;

        public int NodeId { get; }
        public NmtCommands NmtState { get; private set; }

        private uint fwStart => _chip[2];
        private uint fwDescr => _chip[2] + _chip[4];

        public SimulatedNode(SimulatedNodeFile setup)
        {
            _setup = setup;
            _chip = chips[setup.Chip];
            NodeId = setup.NodeId;
            _flash = new byte[_chip[3]];
            Array.Fill(_flash, (byte)0xFF);
            Array.Fill(_eeprom, (ushort)0xFFFF);
            _eeprom[0] = 1;             // map version
            _eeprom[1] = 0x5AA5;        // marker
            _eeprom[8] = (ushort)setup.NodeId;
            setEepromDword(10, 0x00010000);  // revision
            setEepromDword(12, setup.SerialNumber);
            _eeprom[14] = 500;          // CAN baud rate
            _eeprom[15] = setup.BuildVariant;
            _eeprom[18] = setup.ConfigMode;
            _eeprom[19] = setup.DeviceId;
            _eeprom[30] = setup.MinFwVersion ?? (ushort)0xFFFF;
            _eeprom[31] = setup.MaxFwVersion ?? (ushort)0xFFFF;
            _shMem[0] = (ushort)(ShMemMarker & 0xFFFF);
            _shMem[1] = (ushort)(ShMemMarker >> 16);
            // Words 2-3 reserved, boot counters, flags and reason start at 0.
            _shMem[4] = (ushort)setup.NodeId;
            _shMem[5] = 500;
            _shMem[11] = (ushort)(setup.UsbConnected ? 1 : 0);  // dev flags
            if (setup.FwVersion != null)
            {
                // Initial stack pointer and reset handler, then the signed descriptor
                writeDword(fwStart, 0x20008000);
                writeDword(fwStart + 4, fwStart + 0x2C1);
                uint[] descr = { FwDescrMarker, DescrVersion, setup.FwVersion.Value, setup.ProductCode, fwStart, _chip[3] - fwStart, 0, setup.FwTimestamp, setup.BuildVariant, 0, 0 };
                for (int i = 0; i < descr.Length; i++)
                    writeDword(fwDescr + 4 * (uint)i, descr[i]);
                writeDword(fwDescr + 44, descrCrc());
            }
            boot(0);
        }

        private static SdoAbortException abort(uint code, string description)
        {
            return new SdoAbortException(code, description);
        }

        private uint flashDword(uint addr)
        {
            if (addr + 4 > _flash.Length)
                throw abort(AbortValueRange, "Address outside flash");
            return BitConverter.ToUInt32(_flash, (int)addr);
        }

        private void writeDword(uint addr, uint value)
        {
            BitConverter.GetBytes(value).CopyTo(_flash, (int)addr);
        }

        private uint descrCrc()
        {
            return Crc32.HashToUInt32(new ReadOnlySpan<byte>(_flash, (int)fwDescr, 44));
        }

        private uint eepromDword(int i)
        {
            return (uint)(_eeprom[i] | _eeprom[i + 1] << 16);
        }

        private void setEepromDword(int i, uint value)
        {
            _eeprom[i] = (ushort)value;
            _eeprom[i + 1] = (ushort)(value >> 16);
        }

        private void updateShMemXor()
        {
            ushort xor = 0;
            for (int i = 0; i < 15; i++)
                xor ^= _shMem[i];
            _shMem[15] = xor;
        }

        private uint[] uaDescriptor()
        {
            return new uint[] { UaDescrMarker, DescrVersion, UaVersion, _chip[2], UaFeatures, UaBuildTimestamp, _setup.BuildVariant, 0 };
        }

        // Descriptor (32-bit words), shared memory and EEPROM (16-bit words) by their UA object
        private int entries(int table)
        {
            return table == 0x5000 ? 8 : table == 0x5010 ? 12 : table == 0x5020 ? 16 : 64;
        }

        private uint entry(int table, int i)
        {
            switch (table)
            {
                case 0x5000: return uaDescriptor()[i];
                case 0x5010: return flashDword(fwDescr + 4 * (uint)i);
                case 0x5020: return _shMem[i];
                default: return _eeprom[i];
            }
        }

        /// <summary>
        /// The UA objects exist only in the update agent, the FW objects only in the firmware.
        /// </summary>
        private void checkMode(int index)
        {
            bool uaObject = index is 0x5000 or 0x5010 or 0x5020 or 0x5030 or 0x5090 or 0x50A0 or 0x50A1 or 0x50A8
                or 0x50B0 or 0x50B1 or 0x50B8 or 0x50C0 or 0x50C2 or 0x50D0;
            bool fwObject = index is 0x5001 or 0x5011 or 0x5021 or 0x5031;
            if ((uaObject && !_inUa) || (fwObject && _inUa))
                throw abort(AbortNoObject, "Object does not exist in the object dictionary");
        }

        public uint Read(int index, int sub)
        {
            checkMode(index);
            int table = index & 0xFFF0;
            switch ((index, sub))
            {
                case (0x1000, 0): return _inUa ? UaDeviceType : _setup.DeviceType;
                case (0x1018, 0): return 4;
                case (0x1018, 1): return _setup.VendorId;
                case (0x1018, 2): return _inUa ? UaProductCode : flashDword(fwDescr + 12);
                case (0x1018, 3): return eepromDword(10);
                case (0x1018, 4): return eepromDword(12);
                case (0x2401, 1):
                    _challenge = (uint)_random.Next();
                    return _challenge;
                case (0x2401, 2): return _unlocked ? 1u : 0u;
                case (0x5020, 0): return 14;
                case (0x5020, 1):
                case (0x5020, 2): return (uint)(_shMem[2 * sub - 2] | _shMem[2 * sub - 1] << 16);
                case (0x5020, _) when sub <= 14: return _shMem[sub + 1];
                case (0x5000, 0) or (0x5010, 0) or (0x5030, 0): return (uint)entries(table);
                case (0x5000, _) or (0x5010, _) or (0x5030, _) when sub >= 1 && sub <= entries(table): return entry(table, sub - 1);
                case (0x5021, 0): return 4;
                case (0x5021, 3): return _shMem[4];
                case (0x5021, 4): return _shMem[5];
                case (0x5001, 0) or (0x5011, 0) or (0x5031, 0): return 2;
                case (0x5001 or 0x5011 or 0x5021 or 0x5031, 1):
                    _readIndex.TryGetValue(index, out int current);
                    return (uint)current;
                case (0x5001 or 0x5011 or 0x5021 or 0x5031, 2):
                    // Each read returns the next entry.
                    _readIndex.TryGetValue(index, out int next);
                    if (next >= entries(table))
                        throw abort(AbortNoData, "No data available");
                    _readIndex[index] = next + 1;
                    return entry(table, next);
                case (0x5040, 1): return _chip[0];
                case (0x5040, 2): return _chip[1];
                case (0x5081, 0):
                    uint value = flashDword(_flashReadAddr);
                    _flashReadAddr += 4;
                    return value;
                case (0x50A8, 0): return (uint)_fwBuffer.Count;
                case (0x50C0, 0): return _uaStatusFlags;
                case (0x50C1, 0): return _resetCause;
                case (0x50C2, 0): return _uaReason;
            }
            throw abort(AbortNoObject, "Object does not exist in the object dictionary");
        }

        public void Write(int index, int sub, uint value)
        {
            checkMode(index);
            switch ((index, sub))
            {
                // A CiA 301 device restores its default parameters when the restore signature is
                // written to object 0x1011. Here a correct signature changes no state.
                case (0x1011, 1):
                    if (value != RestoreSignature)
                        throw abort(AbortCannotStore, "Wrong signature");
                    return;
                case (0x2400, 2):
                    if (value >= _eeprom.Length)
                        throw abort(AbortValueRange, "EEPROM address out of range");
                    _eepromAddr = (ushort)value;
                    return;
                case (0x2400, 1):
                    if (!_unlocked)
                        throw abort(AbortDeviceState, "Password locked");
                    _eeprom[_eepromAddr] = (ushort)value;
                    return;
                case (0x2401, 1):
                    _unlocked = value == (_challenge | PasswordMask);
                    return;
                case (0x5001 or 0x5011 or 0x5021 or 0x5031, 1):
                    _readIndex[index] = (int)value;
                    return;
                case (0x5021, 3):
                case (0x5021, 4):
                    _shMem[sub + 1] = (ushort)value;
                    updateShMemXor();
                    return;
                case (0x5080, 0):
                    if (value + 4L > _flash.Length)
                        throw abort(AbortValueRange, "Address outside flash");
                    _flashReadAddr = value;
                    return;
                case (0x5090, 0):
                    erase(value);
                    return;
                case (0x50A0, 0):
                    _fwBufferAddr = value;
                    _fwBuffer.Clear();
                    return;
                case (0x50A1, 0):
                    // The encryption IV: the stand-in can't decrypt, see below.
                    return;
                case (0x50B0, 0):
                case (0x50B1, 0):
                    // Encrypted words are stored as sent: the stand-in can't decrypt them.
                    _fwBuffer.Add(value);
                    return;
                case (0x50B8, 0):
                    programFwBuffer(value);
                    return;
                case (0x50C1, 0):
                    if (value != 0)
                        throw abort(AbortValueRange, "Only 0 clears the reset cause flags");
                    _resetCause = 0;
                    return;
                case (0x50D0, 0):
                    if (flashDword(fwDescr) != FwDescrMarker || flashDword(fwDescr + 44) != 0xFFFFFFFF)
                        throw abort(AbortDeviceState, "No unsigned firmware descriptor");
                    writeDword(fwDescr + 44, descrCrc());
                    return;
                case (0x50F0, 0):
                    Reset((ushort)value);
                    return;
            }
            throw abort(AbortNoObject, "Object does not exist in the object dictionary");
        }

        private void erase(uint command)
        {
            switch (command)
            {
                case 0xFFFFFFFF:
                    Array.Fill(_flash, (byte)0xFF, (int)fwStart, _flash.Length - (int)fwStart);
                    break;
                case 0x1636CD94:
                    Array.Fill(_flash, (byte)0xFF);
                    break;
                case 0xA8142129:
                    Array.Fill(_eeprom, (ushort)0xFFFF);
                    break;
                default:
                    throw abort(AbortValueRange, "Unknown erase command");
            }
        }

        private void programFwBuffer(uint xorChecksum)
        {
            uint xor = 0;
            foreach (uint dword in _fwBuffer)
                xor ^= dword;
            if (xor != xorChecksum)
                throw abort(AbortCannotStore, "Checksum mismatch");
            long end = _fwBufferAddr + 4L * _fwBuffer.Count;
            if (_fwBufferAddr < fwStart || end > _flash.Length)
                throw abort(AbortValueRange, "Address outside the firmware area");
            for (long addr = _fwBufferAddr; addr < end; addr++)
            {
                if (_flash[addr] != 0xFF)
                    throw abort(AbortDeviceState, "Flash not erased");
            }
            for (int i = 0; i < _fwBuffer.Count; i++)
                writeDword(_fwBufferAddr + 4 * (uint)i, _fwBuffer[i]);
            _fwBufferAddr = (uint)end;
            _fwBuffer.Clear();
        }

        public void Nmt(NmtCommands command)
        {
            // Unlike a CANopen node, reset communication here does a full reset: it reruns boot
            // and, on the USB-connected node, drops the link. A CANopen node also sends a boot-up
            // message after either reset; none is sent here. Other commands are only stored in
            // NmtState. Read and Write never check it, so a stopped node still serves SDOs, which
            // a stopped CANopen node does not.
            if (command == NmtCommands.RESET_NODE || command == NmtCommands.RESET_COMMUNICATION)
                Reset(0);
            else
                NmtState = command;
        }

        /// <summary>
        /// Software reset; resetting the node that carries the adapter's USB link drops it.
        /// </summary>
        public void Reset(ushort bootFlags)
        {
            _resetCause |= ResetCauseSw;
            boot(bootFlags);
            if (_setup.UsbConnected)
                SimulatedBus.DropLink();
        }

        /// <summary>
        /// The update agent starts the firmware when vectors, descriptor, signature and version are
        /// valid and the boot flags don't keep it in the update agent.
        /// </summary>
        private void boot(ushort bootFlags)
        {
            bool vectors = flashDword(fwStart) != 0xFFFFFFFF && flashDword(fwStart + 4) != 0xFFFFFFFF;
            bool descr = flashDword(fwDescr) == FwDescrMarker && flashDword(fwDescr + 4) == DescrVersion;
            bool crc = descr && flashDword(fwDescr + 44) == descrCrc();
            ushort version = (ushort)flashDword(fwDescr + 8);
            ushort min = _eeprom[30] == 0xFFFF ? (ushort)0 : _eeprom[30];
            ushort max = _eeprom[31] == 0 ? (ushort)0xFFFF : _eeprom[31];
            bool vers = descr && version >= min && version <= max;
            bool stay = (bootFlags & StayInUa) != 0 && (bootFlags & IgnoreInUa) == 0;
            _inUa = stay || !(vectors && descr && crc && vers);
            _uaStatusFlags = 0x00010001u | (stay ? 0x2u : 0) | (vectors ? 0x100u : 0) | (descr ? 0x200u : 0) | (crc ? 0x400u : 0) | (vers ? 0x800u : 0);
            _uaReason = (ushort)((stay ? 0x1 : 0) | (vectors ? 0 : 0x4) | (descr ? 0 : 0x8) | (descr && !vers ? 0x10 : 0) | (descr && !crc ? 0x40 : 0));
            _shMem[_inUa ? 6 : 7]++;    // boot counters
            _shMem[8] = bootFlags;
            _shMem[9] = (ushort)(stay ? 2 : _inUa ? 0x8003 : 3);   // boot reason
            updateShMemXor();
            NmtState = NmtCommands.ENTER_PREOP_STATE;
            _unlocked = false;
            _fwBuffer.Clear();
            _readIndex.Clear();
        }
    }
}
