using System;
using System.Globalization;
using System.Linq;

namespace MosaicCensorSystem.Utils
{
    /// <summary>
    /// UI 언어 코드 ↔ 표시 이름. 리소스가 가진 언어(ko, en)와 "auto"(시스템 UI 언어, 없으면 한국어).
    /// </summary>
    public static class LanguageCodes
    {
        private static readonly (string Code, string Display)[] Languages =
        {
            ("ko", "한국어"),
            ("en", "English"),
        };

        /// <summary>표시 이름 → 코드. 모르는 이름은 auto.</summary>
        public static string DisplayToCode(string display) =>
            Languages.FirstOrDefault(l => l.Display == display).Code ?? "auto";

        /// <summary>코드(auto 포함) → 표시 이름.</summary>
        public static string CodeToDisplay(string code)
        {
            string resolved = Resolve(code);
            return Languages.First(l => l.Code == resolved).Display;
        }

        /// <summary>auto·빈 값·모르는 코드를 실제 언어 코드(ko/en)로 정한다.</summary>
        public static string Resolve(string code)
        {
            string two = string.IsNullOrEmpty(code) || code.Length < 2 ? "" : code.Substring(0, 2).ToLowerInvariant();
            if (Languages.Any(l => l.Code == two)) return two;
            string system = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return Languages.Any(l => l.Code == system) ? system : "ko";
        }
    }
}
