/*
 * Enumerations describing a microcontroller part: its family, device class, part number, package,
 * temperature range and qualification status. Part numbers and device classes carry fixed,
 * non-sequential codes, so their values must stay as listed rather than being renumbered.
 */
namespace TivaCUpdater.Updater.Model
{
    public enum Family
    {
        F_TC_Series = 0
    }

    public enum DeviceClass
    {
        DC_M4C_123x = 5,
        DC_Snowflake = 10,
    }

    public enum PartNumber
    {
        PN_123GH6PM = 0xA1,
        PN_123FH6PM = 0xB1,
        PN_123GH6PGE = 0xC5,
        PN_1294KCPDT = 0x34,
        PN_1294NCPDT = 0x1F,
    }

    public enum PackageType
    {
        QFP = 1,
        BGA = 2,
    }

    public enum TemperatureRange
    {
        Commercial = 0,
        Industrial = 1,
        Extended = 2,
        IndustrialOrExtended = 3,
    }

    public enum QualificationStatus
    {
        EngineeringSample = 0,
        PilotProduction = 1,
        FullyQualified = 2,
    }

}
