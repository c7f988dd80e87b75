namespace DradeRa.Core.Formats.Zip;

/// <summary>
/// ZIP의 DOS 날짜·시각(16비트 둘). 초는 2초 단위라 홀수 초는 내려 적고,
/// 1980-01-01 앞은 그날로, 2107-12-31 뒤는 그날 끝으로 맞춘다.
/// </summary>
public static class DosDateTime
{
    private static readonly DateTime First = new DateTime(1980, 1, 1);
    private static readonly DateTime Last = new DateTime(2107, 12, 31, 23, 59, 58);

    public static void FromDateTime(DateTime value, out ushort date, out ushort time)
    {
        if (value < First) value = First;
        if (value > Last) value = Last;
        date = (ushort)(((value.Year - 1980) << 9) | (value.Month << 5) | value.Day);
        time = (ushort)((value.Hour << 11) | (value.Minute << 5) | (value.Second / 2));
    }

    /// <summary>맞지 않는 값(0월·32일 따위)이면 1980-01-01.</summary>
    public static DateTime ToDateTime(ushort date, ushort time)
    {
        int year = (date >> 9) + 1980, month = (date >> 5) & 0x0F, day = date & 0x1F;
        int hour = time >> 11, minute = (time >> 5) & 0x3F, second = (time & 0x1F) * 2;
        if (month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59)
            return First;
        return new DateTime(year, month, day, hour, minute, second);
    }
}
