using System.Text;
using System.Text.Unicode;

namespace DradeRa.Core.Text;

/// <summary>이름 바이트가 UTF-8 로 읽히는지, 영문·숫자뿐인지 봅니다.</summary>
public static class Utf8Validator
{
    /// <summary>겹친 표기·짝 없는 대리 글자 없이 끝까지 올바른 UTF-8 인지.</summary>
    public static bool IsValid(byte[] bytes) => Utf8.IsValid(bytes);

    /// <summary>모두 0x80 아래라 어느 글자표로 풀어도 같은지.</summary>
    public static bool IsPureAscii(byte[] bytes) => Ascii.IsValid(bytes);
}
