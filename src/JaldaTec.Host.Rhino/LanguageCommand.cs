using JaldaTec.Kernel.Ui;
using Rhino;
using Rhino.Commands;
using Rhino.Input;

namespace JaldaTec.Host.Rhino;

/// <summary>
/// Ngôn ngữ giao diện: hỏi mã ngôn ngữ (<see cref="CommandCatalog.ParseLanguage"/>), lưu vào tuỳ chọn bảng rồi đọc lại
/// ngôn ngữ; bảng JaldaTec dựng lại nhãn sau lệnh.
/// </summary>
public sealed class RILanguageCommand : Command
{
    public override string EnglishName => "RILanguage";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        var code = HostText.Code;
        // The current language code is offered as the default answer.
        var got = RhinoGet.GetString(HostText.L("Ngôn ngữ giao diện (vi/en/ja)"), false, ref code);
        if (got != Result.Success) return got;
        // ParseLanguage normalises the answer, and it is stored lower-case ("vi", "en", "ja") so
        // that ReadLanguage can parse it back.
        MarketSession.Prefs.Language = CommandCatalog.ParseLanguage(code).ToString().ToLowerInvariant();
        MarketSession.PrefsStore.Save(MarketSession.Prefs);
        // Invalidate runs before the confirmation is printed, so the message already uses the new
        // language.
        HostText.Invalidate();
        RhinoApp.WriteLine("JaldaTec: " + HostText.T("ngôn ngữ giao diện: Tiếng Việt.", "interface language: English.", "表示言語: 日本語。"));
        return Result.Success;
    }
}
