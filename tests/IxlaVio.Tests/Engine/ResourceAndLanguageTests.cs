/*
 * Checks that model display names follow the culture set on Strings.Culture and fall back to the
 * raw class name when a registry does not know it. It also checks that LanguageCodes maps codes to
 * display names and back, and resolves "auto" from the current UI culture. Both tests change
 * process-wide culture settings and restore them in finally blocks.
 */
using System.Globalization;
using MosaicCensorSystem;
using MosaicCensorSystem.Properties;
using MosaicCensorSystem.Utils;

namespace IxlaVio.Tests.Engine;

public class ResourceAndLanguageTests
{
    [Fact]
    public void DisplayNames_ComeFromTheResources_InKoreanAndEnglish_WithTheClassNameAsFallback()
    {
        // Strings.Culture is static, so it is saved and restored in finally; otherwise a failed
        // assertion would leave the culture changed for later tests.
        var saved = Strings.Culture;
        try
        {
            Strings.Culture = new CultureInfo("ko");
            Assert.Equal("여성 얼굴", ModelRegistry.Standard.GetDisplayName("여성얼굴"));
            Assert.Equal("몸 전체", ModelRegistry.Standard.GetDisplayName("몸 전체"));
            Assert.Equal("가슴 (노출)", ModelRegistry.Oriented.GetDisplayName("Breast_Nude"));

            Strings.Culture = new CultureInfo("en");
            Assert.Equal("Whole body", ModelRegistry.Standard.GetDisplayName("몸 전체"));
            Assert.Equal("Female face", ModelRegistry.Oriented.GetDisplayName("Face_Female"));

            // 그 모델의 클래스가 아니면 이름 그대로 (StickerPickerWindow 가 두 모델을 차례로 묻는 근거)
            Assert.Equal("Face_Female", ModelRegistry.Standard.GetDisplayName("Face_Female"));
            // A name that neither registry lists also comes back unchanged rather than throwing.
            Assert.Equal("Unknown", ModelRegistry.Oriented.GetDisplayName("Unknown"));
        }
        finally
        {
            Strings.Culture = saved;
        }
    }

    [Fact]
    public void LanguageCodes_MapBothWays_AndResolveAuto()
    {
        Assert.Equal("en", LanguageCodes.DisplayToCode(LanguageCodes.CodeToDisplay("en")));
        Assert.Equal("ko", LanguageCodes.DisplayToCode(LanguageCodes.CodeToDisplay("ko")));
        // A display name with no mapping turns into "auto".
        Assert.Equal("auto", LanguageCodes.DisplayToCode("Français"));

        var saved = CultureInfo.CurrentUICulture;
        try
        {
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("en", LanguageCodes.Resolve("auto"));
            Assert.Equal("ko", LanguageCodes.Resolve("ko"));
            // fr-FR is neither en nor ko, so "auto" resolves to ko, and the display text for
            // "auto" matches the one for "ko".
            CultureInfo.CurrentUICulture = new CultureInfo("fr-FR");
            Assert.Equal("ko", LanguageCodes.Resolve("auto"));
            Assert.Equal(LanguageCodes.CodeToDisplay("ko"), LanguageCodes.CodeToDisplay("auto"));
        }
        finally
        {
            CultureInfo.CurrentUICulture = saved;
        }
    }
}
