namespace DradeRa.Core.Formats.Pdf;

/// <summary>JPEG 머리(SOFn)에서 그림 크기와 회색(성분 1개)인지를 읽는다.</summary>
public static class JpegSize
{
    public static bool TryRead(byte[] jpeg, out int width, out int height, out bool gray)
    {
        width = height = 0;
        gray = false;
        if (jpeg == null || jpeg.Length < 4 || jpeg[0] != 0xFF || jpeg[1] != 0xD8) return false;
        int p = 2;
        while (p + 4 <= jpeg.Length)
        {
            if (jpeg[p] != 0xFF) { p++; continue; }
            byte marker = jpeg[p + 1];
            if (marker == 0xFF) { p++; continue; }
            if (marker == 0xD8 || marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) { p += 2; continue; }
            if (marker == 0xD9 || marker == 0xDA) return false; // 크기 전에 그림이 시작됐다
            int length = (jpeg[p + 2] << 8) | jpeg[p + 3];
            // SOF0~SOF15 가운데 DHT(C4)·JPG(C8)·DAC(CC)가 아닌 것.
            if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
            {
                if (p + 9 >= jpeg.Length) return false;
                height = (jpeg[p + 5] << 8) | jpeg[p + 6];
                width = (jpeg[p + 7] << 8) | jpeg[p + 8];
                gray = jpeg[p + 9] == 1;
                return width > 0 && height > 0;
            }
            p += 2 + length;
        }
        return false;
    }
}
