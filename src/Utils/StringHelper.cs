/*
 * Turns packed firmware version, UA version, build variant and timestamp values into display text.
 * It returns "n/a" when a value is all ones or when any decoded part falls outside its accepted
 * range.
 */
using TivaCUpdater.Updater.Data;

namespace TivaCUpdater.Utils;

public static class StringHelper
{
    public static string GetFwVersionString(ushort version, FwVersionVariant variant)
    {
        if (version == 0xFFFF)
        {
            return "n/a";
        }

        switch (variant)
        {
            // Major prints the whole 16-bit value in decimal, so 0x0105 gives "v261".
            case FwVersionVariant.Major:
                {
                    return $"v{version}";
                }

            case FwVersionVariant.MajorMinor:
            case FwVersionVariant.Unknown:
            default:
                {
                    // MajorMinor, Unknown and unlisted variants all take the high byte as major
                    // and the low byte as a two-digit minor, so 0x0105 gives "v1.05".
                    byte major = (byte)((version >> 8) & 0xFF);
                    byte minor = (byte)((version >> 0) & 0xFF);
                    return $"v{major}.{minor:D2}";
                }
        }
    }

    public static string GetUaVersionString(uint version)
    {
        if (version == 0xFFFFFFFF)
        {
            return "n/a";
        }

        // UA version is xx.xx.xxxx
        byte major = (byte)((version >> 24) & 0xFF);
        byte minor = (byte)((version >> 16) & 0xFF);
        ushort patch = (ushort)((version >> 0) & 0xFFFF);

        // The patch part is printed without padding, so 0x01020003 gives "v1.2.3".
        return $"v{major}.{minor}.{patch}";
    }

    public static string GetBuildVariantString(ushort buildVariant)
    {
        if (buildVariant > 999)
        {
            return "n/a";
        }

        // Values 0 to 999 are padded to three digits, so 7 gives "B007".
        return $"B{buildVariant:D03}";
    }

    public static string GetTimestampString(uint timestamp)
    {
        if (timestamp == 0xFFFFFFFF)
        {
            return "n/a";
        }

        // Bits 31–20 hold the year, 19–16 the month, 15–11 the day, 10–6 the hour and 5–0 the
        // minute. Each part is checked in that order, and the first one out of range yields "n/a".
        int year = (int)((timestamp >> 20) & 0xFFF);
        if (year < 2000 || year > 2100)
        {
            return "n/a";
        }

        int month = (int)((timestamp >> 16) & 0xF);
        if (month < 1 || month > 12)
        {
            return "n/a";
        }

        int day = (int)((timestamp >> 11) & 0x1F);
        if (day < 1 || day > 31)
        {
            return "n/a";
        }

        int hour = (int)((timestamp >> 6) & 0x1F);
        if (hour < 0 || hour > 23)
        {
            return "n/a";
        }

        int minute = (int)((timestamp >> 0) & 0x3F);
        if (minute < 0 || minute > 59)
        {
            return "n/a";
        }

        // The output order is day.month.year, then hours:minutes, with every part zero-padded.
        return $"{day:D2}.{month:D2}.{year:D4} {hour:D2}:{minute:D2}";
    }
}
