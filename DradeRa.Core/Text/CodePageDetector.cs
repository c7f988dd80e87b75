using System.Text;

namespace DradeRa.Core.Text;

/// <summary>
/// 압축파일 속 이름 바이트를 어느 글자표(코드 페이지)로 풀지 가리고, 그 글자표로 풀어 씁니다.
/// 한국어 이름은 거의 CP949 아니면 UTF-8 로 오고, 일본어(CP932)·중국어 간체(CP936)가 가끔 섞입니다.
/// </summary>
public static class CodePageDetector
{
    private const int Utf8 = 65001;
    private const int Korean = 949;
    private const int Chinese = 936;

    /// <summary>짐작할 때 견주어 보는 옛 글자표. 점수가 같으면 앞의 것을 고릅니다.</summary>
    private static readonly int[] Legacy = [949, 932, 936];

    /// <summary>
    /// 한국어 이름에 흔히 나오는 음절. 다른 나라 글자표로 쓴 이름을 CP949 로 풀면 한글이 나와도
    /// 드문 음절이 대부분이라, 이 표에 든 음절이 많은지로 제대로 풀렸는지를 가립니다.
    /// </summary>
    private const string CommonHangul =
        "가각간갈감강개거건걸검것게격견결경계고곡공과관광교구국군권귀규그극근글금기길김까나날남내너넣년노놀누눈는늘니님" +
        "다단달담당대더던데도독동되된될두드든들등디때또라락란람랑래량러런레려력련령로록론료루류르른를름리린림립" +
        "마만많말망매머먼메면명모목몸못무문물미민바박반받발방배백버번법변별병보복본부분불비사산살상새색생서석선설성세소속손송수숙순술스습승시식신실심" +
        "아안알암압애액야약양어억언업없에여역연열영예오온올완왕외요용우운울원월위유육으은을음응의이익인일임입있" +
        "자작잔장재저적전절점정제조족존종좌주준중즈증지직진질집차착참창채책처천철청체초총최추축출충취측치친" +
        "카커코크키타탄태터테토통투트특파판패퍼편평포표품프피필하학한할함합항해했행향허험현협형호화확환활회효후휴희히";

    /// <summary>
    /// 중국어 이름에 흔히 나오는 한자(간체). CP949 이름을 CP936 으로 풀어도 한자가 나오지만
    /// 자주 쓰는 글자는 드물어, 이 표로 중국어로 제대로 풀렸는지를 가립니다.
    /// </summary>
    private const string CommonHanzi =
        "的一是不了人我在有他这中大来上个国到说们为子和你地出道也时年得就那要下以生会自着去之过家学对可她里后小么心多天而能好都然没日于起还发成事只作当想看文无开手十用主行方又如前所本见经头面公同三已老从动两长知民样现分将外但身些与高意进把法此实回二理美点月明其种声全工己话儿者向情部正名定女问力机给等几很业最间新什打便位因重被走电四第门相次东政海口使教西再平真听世气信北少关并内加化由却代军产入先山五太水万市眼体别处总才场师书比住员九笑性通目华报立马命张活难神数件安表原车白应路期叫死常提感金何更反合放做系计或司利受光王果亲界及今京务制解各任至清物台象记边共风战干接它许八特觉望直服毛林题建南度统色字请交爱让认算论百吃义科怎元社术结六功指思非流每青管夫连远资队跟带花快条院变联言权往展该领传近留红治决周保达办运武半候七必城父强步完革深区即求品士转量空甚众技轻程告江语英基派满式李息写呢识极令黄德收脸钱党倒未持取设始版双历越史商千片容研像找友孩站广改议形委早房音火际则首单据导影失拿网香似斯专石若兵弟谁校读志飞观争究包组造落视济喜离虽坏兴" +
        "档案图照料频乐软游戏夹载装置具份课习录会议旧复制备注册账号码库存档测试项目客户销售财务合同简历申请证明附件讲义视频音乐歌曲电影图片文档资料表格说明下载安装";

    /// <summary>옛 글자표로 이만큼은 말이 되어야 두 바이트짜리 UTF-8 보다 믿습니다.</summary>
    private const double Plausible = 2;

    static CodePageDetector() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>이름 바이트를 그 글자표로 풉니다. 풀 수 없는 바이트는 대체 글자가 됩니다.</summary>
    public static string Decode(byte[] bytes, int codePage) => Encoding.GetEncoding(codePage).GetString(bytes);

    /// <summary>
    /// 이름들을 풀 글자표 하나를 정합니다. 직접 정한 글자표가 있으면 그것을, 이름이 모두 영문이면 UTF-8 을,
    /// 모두 올바른 UTF-8 이고 그럴 만하면 UTF-8 을 쓰고, 아니면 글자표마다 풀어 보고 점수로 고릅니다.
    /// </summary>
    /// <param name="names">이름의 원시 바이트.</param>
    /// <param name="declaredUtf8">압축파일이 이름을 UTF-8 이라고 밝혔는지.</param>
    /// <param name="forcedCodePage">직접 정한 글자표. 0 이면 자동.</param>
    /// <param name="utf8Likely">올바른 UTF-8 이면 견주지 않고 UTF-8 로 볼지. 머리가 옛 글자표를 가리키면 false.</param>
    public static CodePageDecision Detect(IEnumerable<byte[]> names, bool declaredUtf8, int forcedCodePage, bool utf8Likely = true)
    {
        if (forcedCodePage != 0)
        {
            return new CodePageDecision { CodePage = forcedCodePage, Source = CodePageSource.Forced };
        }

        var high = new List<byte[]>();
        bool allUtf8 = true;
        bool wide = false;
        foreach (byte[] name in names)
        {
            if (Utf8Validator.IsPureAscii(name))
            {
                continue;
            }

            high.Add(name);
            allUtf8 = allUtf8 && Utf8Validator.IsValid(name);
            wide = wide || name.Any(b => b >= 0xE0);
        }

        if (high.Count == 0)
        {
            return new CodePageDecision { CodePage = Utf8, Source = CodePageSource.AllAscii };
        }

        // 두 바이트짜리 UTF-8 은 옛 글자표의 두 바이트 글자와 겹칠 수 있어("图片" 이 "ͼƬ" 로 읽히는 따위),
        // 세 바이트 글자가 있거나 옛 글자표로는 말이 잘 되지 않을 때만 UTF-8 로 봅니다.
        // UTF-8 이라고 밝혔거나 세 바이트 글자가 있으면 옛 글자표와 견주지 않습니다.
        bool utf8Plain = allUtf8 && (declaredUtf8 || (utf8Likely && wide));
        (int best, double bestScore) = utf8Plain ? default : Best(high, Legacy);
        if (utf8Plain || (allUtf8 && utf8Likely && bestScore < Plausible))
        {
            return new CodePageDecision { CodePage = Utf8, Source = declaredUtf8 ? CodePageSource.Utf8Flag : CodePageSource.Utf8Decoded };
        }

        if (allUtf8)
        {
            double utf8Score = Score(high, Utf8);
            if (utf8Score >= bestScore)
            {
                (best, bestScore) = (Utf8, utf8Score);
            }
        }

        if (bestScore <= 0)
        {
            // 어느 글자표로도 말이 되지 않습니다 — 한국어 기본값으로 두고 짐작이라고 알립니다.
            return new CodePageDecision { CodePage = Korean, Source = CodePageSource.Fallback, Score = bestScore };
        }

        return new CodePageDecision { CodePage = best, Source = CodePageSource.Scored, Score = bestScore };
    }

    /// <summary>점수가 가장 높은 글자표. 같으면 앞의 것입니다.</summary>
    private static (int CodePage, double Score) Best(List<byte[]> names, int[] codePages)
    {
        (int CodePage, double Score) best = (0, double.MinValue);
        foreach (int codePage in codePages)
        {
            double score = Score(names, codePage);
            if (score > best.Score)
            {
                best = (codePage, score);
            }
        }

        return best;
    }

    /// <summary>이름들을 그 글자표로 풀었을 때 영문 밖 글자 하나당 평균 점수.</summary>
    private static double Score(List<byte[]> names, int codePage)
    {
        Encoding encoding = Encoding.GetEncoding(codePage, EncoderFallback.ReplacementFallback, new DecoderReplacementFallback("\uFFFD"));
        double total = 0;
        int count = 0;
        foreach (byte[] name in names)
        {
            foreach (char c in encoding.GetString(name))
            {
                if (c < 0x80)
                {
                    continue;
                }

                count++;
                total += Weight(c, codePage);
            }
        }

        return count == 0 ? 0 : total / count;
    }

    /// <summary>
    /// 글자 하나가 그 글자표로 제대로 풀린 이름에 얼마나 그럴듯한지. 한 나라의 바이트를 다른 나라 글자표로 풀어도
    /// 글자는 나오지만 자주 쓰는 글자는 드물게 나오므로, 자주 쓰는 한글·한자에 큰 점수를 줍니다.
    /// 풀리지 않은 바이트·사용자 정의 영역·반각 가타카나(CP949 바이트를 CP932 로 풀면 나옵니다)는 깎습니다.
    /// </summary>
    private static double Weight(char c, int codePage)
    {
        if (c == '\uFFFD')
        {
            return -3;
        }

        if (c >= '\uAC00' && c <= '\uD7A3')
        {
            return CommonHangul.Contains(c) ? 3 : 0.5;
        }

        if (c >= '\u3131' && c <= '\u318E')
        {
            return 0.5;
        }

        if (c >= '\u3041' && c <= '\u30FF')
        {
            // CP949·CP936 에도 가나 자리가 있어, 한글 자모나 기호의 바이트가 그리 풀리곤 합니다.
            return codePage is Korean or Chinese ? 0 : 3;
        }

        if ((c >= '\u4E00' && c <= '\u9FFF') || (c >= '\u3400' && c <= '\u4DBF') || (c >= '\uF900' && c <= '\uFAFF'))
        {
            return CommonHanzi.Contains(c) ? 3 : 0.5;
        }

        if ((c >= '\uFF61' && c <= '\uFF9F') || (c >= '\uE000' && c <= '\uF8FF'))
        {
            return -1;
        }

        return 0;
    }
}
