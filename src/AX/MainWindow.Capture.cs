using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using AX.Shot;

namespace AX;

// 본 창의 찍기 — 영역 · 창 고르기, 같은 영역 다시, 화면 전체. 찍은 그림은 캡처 폴더의 연\월\일에 PNG 로 남긴다
public partial class MainWindow
{
    enum Shot { Pick, Again, All }

    bool _capturing;

    MenuItem CaptureMenu(bool accessKeys)
    {
        var capture = ToolMenuBar.Top("캡처", accessKeys);
        _menus.Add(capture, "영역 · 창 찍기", () => Capture(Shot.Pick), shortcutId: "shot.capture");
        _menus.Add(capture, "같은 영역 다시 찍기", () => Capture(Shot.Again));
        _menus.Add(capture, "화면 전체 찍기", () => Capture(Shot.All));
        capture.Items.Add(new Separator());
        _menus.Sub(capture, "찍기 전 기다림", item =>
        {
            foreach (var seconds in ShotSettings.Delays)
            {
                var line = _menus.Plain(seconds == 0 ? "바로" : $"{seconds}초", () => _shot.SetShotDelay(seconds));
                line.IsCheckable = true;
                line.IsChecked = _shot.ShotDelay == seconds;
                item.Items.Add(line);
            }
        });
        _menus.Add(capture, "마우스 포인터 빼기", () => _shot.SetShotNoPointer(!_shot.ShotNoPointer), check: () => _shot.ShotNoPointer);
        _menus.Add(capture, "찍은 뒤 클립보드에 복사", () => _shot.SetShotAfter(!_shot.ShotCopy, _shot.ShotEdit), check: () => _shot.ShotCopy);
        _menus.Add(capture, "파일로 남기지 않기", () => _shot.SetShotNoSave(!_shot.ShotNoSave), check: () => _shot.ShotNoSave);
        return capture;
    }

    /// <summary>찍고, 남기고, 복사하고, 보인다. 고르기를 그만두면 아무 것도 하지 않는다.</summary>
    async void Capture(Shot how)
    {
        if (_capturing) return;
        _capturing = true;
        try
        {
            var again = Common.ShotLastRegion;
            if (how == Shot.Again && again is null)
            {
                Say("다시 찍을 영역이 아직 없습니다 · 먼저 영역을 골라 찍으세요");
                return;
            }
            if (_shot.ShotDelay > 0 && !await ShotSnipper.CountdownAsync(_shot.ShotDelay)) return;
            var pointer = !_shot.ShotNoPointer;
            var picture = how switch
            {
                Shot.Pick => ShotSnipper.Pick(pointer),
                Shot.Again => ShotSnipper.Area(again!.Value, pointer),
                _ => ShotSnipper.All(pointer),
            };
            if (picture is null) return;
            if (how == Shot.Pick && ShotSnipper.LastPicked is { } picked) Common.SetShotLastRegion(picked);
            if (_shot.ShotCopy) Clipboard.SetImage(picture);
            Picture.Source = picture;
            if (_shot.ShotNoSave)
            {
                Say("찍었습니다 · 파일로 남기지 않았습니다");
                return;
            }
            var path = CapturePath.For(Common.ShotCaptureDirectory, Common.FilePrefix, DateTime.Now);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(picture));
            using (var file = File.Create(path)) encoder.Save(file);
            Reveal(Path.GetDirectoryName(path)!, path);
            Say(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ExternalException)
        {
            CrashGuard.Log("shot-capture", ex);
            Say($"찍지 못했습니다 · {ex.Message}");
        }
        finally { _capturing = false; }
    }
}
