/*
 * Prepares text for spoken announcements: pause characters become ASCII commas, '|' splits the
 * text into segments, and each segment is kept only if it has speakable content, with yuan amounts
 * shortened. BuildSegments drives the flow by running NormalizeSpeechText on the whole text,
 * splitting on SegmentMarker, then calling AddSegment, which filters through IsSpeakableSegment
 * and stores the result of NormalizeAmountSegment.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace CMemberCash.BLL
{
    /// <summary>
    /// 播报分段规范化：校验、规范化分段文本。
    /// </summary>
    public static class VoiceSpeechSegmentHelper
    {
        public const char SegmentMarker = '|';

        private static readonly Regex AmountYuanRegex = new Regex(@"^(\d+)(?:\.(\d+))?元$", RegexOptions.Compiled);
        private static readonly Regex PunctuationOnlyRegex = new Regex(@"^[\s\p{P}\p{S}]+$", RegexOptions.Compiled);
        private static readonly Regex MultiCommaRegex = new Regex(@",{2,}", RegexOptions.Compiled);

        /// <summary>
        /// 单段内停顿：; 、 。 ， ； → 半角逗号，并合并连续逗号。
        /// 保留 | 作为分段符。
        /// </summary>
        public static string NormalizeSpeechText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            // Only the listed separators change; the ASCII comma and '.' stay, so decimals such as
            // 5.50 survive. For example, ' 5.00元；谢谢。。 ' becomes '5.00元,谢谢,,', is collapsed to
            // '5.00元,谢谢,' and is trimmed to '5.00元,谢谢'.
            var sb = new StringBuilder(text.Length);
            foreach (char ch in text.Trim())
            {
                switch (ch)
                {
                    case ';':
                    case '、':
                    case '。':
                    case '，':
                    case '；':
                        sb.Append(',');
                        break;
                    default:
                        sb.Append(ch);
                        break;
                }
            }

            string collapsed = MultiCommaRegex.Replace(sb.ToString(), ",");
            return collapsed.Trim().Trim(',');
        }

        /// <summary>去掉文本中的所有纵线分段符。</summary>
        public static string RemoveSegmentMarkers(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            return text.Replace(SegmentMarker.ToString(), string.Empty);
        }

        /// <summary>5.00元 → 5元；5.50元 → 5.5元；小数全为 0 视为整数。</summary>
        public static string NormalizeAmountSegment(string segment)
        {
            string normalized = NormalizeSpeechText(segment);
            if (string.IsNullOrEmpty(normalized))
            {
                return string.Empty;
            }

            // The whole segment must be an amount; any text around it makes the regex fail, and
            // the segment is then returned as normalized. For example, '005.50元' gives '5.5元' and
            // '0.00元' gives '0元'.
            Match m = AmountYuanRegex.Match(normalized);
            if (m.Success)
            {
                string intPart = m.Groups[1].Value;
                string intNorm = intPart.TrimStart('0');
                if (string.IsNullOrEmpty(intNorm))
                {
                    intNorm = "0";
                }

                if (!m.Groups[2].Success)
                {
                    return intNorm + "元";
                }

                string frac = m.Groups[2].Value.TrimEnd('0');
                if (string.IsNullOrEmpty(frac))
                {
                    return intNorm + "元";
                }

                return intNorm + "." + frac + "元";
            }

            return normalized;
        }

        /// <summary>
        /// 按 | 切分文本建段（自动规范化、剔除空/纯标点）。
        /// </summary>
        public static List<string> BuildSegments(string text)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(text))
            {
                return result;
            }

            string normalized = NormalizeSpeechText(text);
            if (string.IsNullOrEmpty(normalized))
            {
                return result;
            }

            // For example, '支付|5.00元|。' normalises to '支付|5.00元|' (the final comma is trimmed),
            // splits into '支付', '5.00元' and '', and yields ['支付', '5元'].
            string[] parts = normalized.Split(new char[] { SegmentMarker });
            foreach (string part in parts)
            {
                string trimmed = (part ?? string.Empty).Trim().Trim(',');
                AddSegment(result, trimmed);
            }

            return result;
        }

        /// <summary>是否为可播报的有效分段（非空且非纯标点）。</summary>
        public static bool IsSpeakableSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment))
            {
                return false;
            }
            string normalized = NormalizeAmountSegment(segment);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }
            // Text made only of whitespace, punctuation and Unicode symbols, such as '!?' or '--',
            // is not speakable.
            return !PunctuationOnlyRegex.IsMatch(normalized);
        }

        private static void AddSegment(List<string> segments, string segment)
        {
            if (!IsSpeakableSegment(segment))
            {
                return;
            }
            // The segment is normalised again here because IsSpeakableSegment only tests its
            // normalised form and does not return it.
            segments.Add(NormalizeAmountSegment(segment));
        }
    }
}
