// 代替: Windows ランタイムの Windows.Globalization.Language (ImageExporter の OcrPipeline が使う分のみ)
using System;
using System.Text.RegularExpressions;

namespace Windows.Globalization {
    /// <summary> 言語(BCP-47 の言語タグ) </summary>
    public sealed class Language {
        // BCP-47 の整形式: 言語[-拡張言語][-文字][-地域][-変種][-拡張][-私用] または 私用のみ
        static readonly Regex WellFormed = new Regex(
            @"^(([a-z]{2,3}(-[a-z]{3}){0,3}|[a-z]{4,8})(-[a-z]{4})?(-([a-z]{2}|[0-9]{3}))?(-([a-z0-9]{5,8}|[0-9][a-z0-9]{3}))*(-[0-9a-wyz](-[a-z0-9]{2,8})+)*(-x(-[a-z0-9]{1,8})+)?|x(-[a-z0-9]{1,8})+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary> 言語タグから作成する。整形式でないタグは ArgumentException </summary>
        public Language(string languageTag) {
            if (languageTag == null || !WellFormed.IsMatch(languageTag)) {
                throw new ArgumentException("Language tag is not well-formed: " + languageTag, "languageTag");
            }
            LanguageTag = languageTag;
        }

        /// <summary>
        /// This is internal here, while the Windows Language class exposes LanguageTag publicly.
        /// </summary>
        internal string LanguageTag { get; private set; }
    }
}
