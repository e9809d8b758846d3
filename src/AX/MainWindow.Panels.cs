using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;

namespace AX;

// 본 창의 양옆 — 탐색기와 인스펙터의 여닫기 · 너비, 인스펙터의 선 색, 그리고 이 배치를 이름 붙여 두는 레이아웃
public partial class MainWindow
{
    const double SideWidth = 300, InspectorWidth = 240;

    readonly LayoutStore _layouts = new("axi");

    void InitPanels()
    {
        var history = new ColorHistory();
        history.Load(Common.PaletteColors);
        history.Changed += (_, _) => Common.SetPaletteColors(history.Colors);
        StrokeColor.History = history;
        if (_shot.Pick("stroke") is { } stroke) StrokeColor.Color = stroke;
        StrokeColor.ColorChanged += (_, color) => _shot.SetPick("stroke", color);

        // 인스펙터 단축키 — 글 칸의 Tab 은 글 칸에 둔다
        PreviewKeyDown += (_, e) =>
        {
            if (ShortcutKey.IsTextTab(e) || !ShortcutKey.TryParse(Common.ShortcutFor(InspectorLook.ShortcutId), out var key) || !key.Matches(e)) return;
            e.Handled = true;
            OnInspectorFoldClick(this, e);
        };
        ShowPanels();
    }

    /// <summary>저장된 여닫기와 너비대로 양옆을 놓는다.</summary>
    void ShowPanels()
    {
        var side = _shot.ShotSideOpen;
        Side.Visibility = SideSplitter.Visibility = side ? Visibility.Visible : Visibility.Collapsed;
        SideRail.Visibility = side ? Visibility.Collapsed : Visibility.Visible;
        SideColumn.Width = new GridLength(side ? _shot.ShotSideWidth ?? SideWidth : ExplorerLook.FoldedRail);

        var inspector = _shot.ShotInspectorOpen;
        Inspector.Visibility = InspectorSplitter.Visibility = inspector ? Visibility.Visible : Visibility.Collapsed;
        InspectorRail.Visibility = inspector ? Visibility.Collapsed : Visibility.Visible;
        InspectorColumn.Width = new GridLength(inspector ? _shot.ShotInspectorWidth ?? InspectorWidth : InspectorLook.FoldedRail);
        var key = Common.ShortcutFor(InspectorLook.ShortcutId);
        InspectorFold.ToolTip = InspectorLook.Tip(true, key);
        InspectorUnfold.ToolTip = InspectorLook.Tip(false, key);
    }

    void OnSideFoldClick(object sender, RoutedEventArgs e)
    {
        _shot.SetShotSideOpen(!_shot.ShotSideOpen);
        ShowPanels();
    }

    void OnInspectorFoldClick(object sender, RoutedEventArgs e)
    {
        _shot.SetShotInspectorOpen(!_shot.ShotInspectorOpen);
        ShowPanels();
    }

    void OnSplitterDone(object sender, DragCompletedEventArgs e)
    {
        if (_shot.ShotSideOpen) _shot.SetShotSideWidth(SideColumn.ActualWidth);
        if (_shot.ShotInspectorOpen) _shot.SetShotInspectorWidth(InspectorColumn.ActualWidth);
    }

    // ── 레이아웃 ──

    MenuItem LayoutMenu(bool accessKeys)
    {
        var layouts = ToolMenuBar.Top("레이아웃", accessKeys);
        _menus.Add(layouts, "지금 배치를 이름 붙여 저장", SaveLayout);
        _menus.Sub(layouts, "적용", item => Names(item, ApplyLayout));
        _menus.Sub(layouts, "지우기", item => Names(item, RemoveLayout));
        _menus.Add(layouts, "모두 지우기", RemoveAllLayouts, enabled: () => _layouts.Names().Count > 0);
        layouts.Items.Add(new Separator());
        _menus.Sub(layouts, "내보내기", item => Names(item, ExportLayout));
        _menus.Add(layouts, "가져오기", ImportLayout);
        return layouts;

        void Names(MenuItem item, Action<string> act)
        {
            foreach (var name in _layouts.Names()) item.Items.Add(_menus.Plain(name, () => act(name)));
        }
    }

    /// <summary>양옆이 열렸는지와 너비.</summary>
    JsonObject Panels() => new()
    {
        ["sideOpen"] = _shot.ShotSideOpen,
        ["sideWidth"] = _shot.ShotSideWidth ?? SideWidth,
        ["inspectorOpen"] = _shot.ShotInspectorOpen,
        ["inspectorWidth"] = _shot.ShotInspectorWidth ?? InspectorWidth,
    };

    static T? Value<T>(JsonObject panels, string key) where T : struct =>
        panels[key] is JsonValue value && value.TryGetValue<T>(out var found) ? found : null;

    void SaveLayout()
    {
        if (NameInputDialog.Ask(this, "레이아웃 저장", "양옆 패널이 열렸는지와 너비를 이 이름으로 둡니다", "") is not { } name) return;
        if (LayoutStore.NameProblem(name) is { } problem)
        {
            Say(problem);
            return;
        }
        if (_layouts.Exists(name) && !AxMessage.Confirm(this, "레이아웃 저장", $"{name} 레이아웃이 이미 있습니다 · 지금 배치로 바꿀까요?", "바꾸기", "그만두기", AxMessageIcon.Info, false, "")) return;
        try
        {
            _layouts.Save(name, Panels());
            Say($"레이아웃 저장 · {name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say($"레이아웃을 저장하지 못했습니다 · {ex.Message}"); }
    }

    void ApplyLayout(string name)
    {
        if (_layouts.Load(name) is not { } panels)
        {
            Say($"레이아웃을 읽지 못했습니다 · {name}");
            return;
        }
        if (Value<bool>(panels, "sideOpen") is { } side) _shot.SetShotSideOpen(side);
        if (Value<double>(panels, "sideWidth") is { } sideWidth) _shot.SetShotSideWidth(sideWidth);
        if (Value<bool>(panels, "inspectorOpen") is { } inspector) _shot.SetShotInspectorOpen(inspector);
        if (Value<double>(panels, "inspectorWidth") is { } inspectorWidth) _shot.SetShotInspectorWidth(inspectorWidth);
        ShowPanels();
        Say($"레이아웃 적용 · {name}");
    }

    void RemoveLayout(string name)
    {
        try
        {
            _layouts.Remove(name);
            Say($"레이아웃을 지웠습니다 · {name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say($"레이아웃을 지우지 못했습니다 · {ex.Message}"); }
    }

    void RemoveAllLayouts()
    {
        if (!AxMessage.Confirm(this, "레이아웃 모두 지우기", "저장한 레이아웃을 모두 지울까요?", "모두 지우기", "그만두기", AxMessageIcon.Info, true, "")) return;
        try { Say($"레이아웃 {_layouts.RemoveAll()}개를 지웠습니다"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say($"레이아웃을 지우지 못했습니다 · {ex.Message}"); }
    }

    void ExportLayout(string name)
    {
        var dialog = new SaveFileDialog { FileName = name + LayoutStore.Extension, Filter = $"AX 레이아웃|*{LayoutStore.Extension}" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            if (_layouts.Load(name) is not { } panels) throw new InvalidDataException($"레이아웃을 읽지 못했습니다 · {name}");
            _layouts.Export(dialog.FileName, name, panels);
            Say($"레이아웃 내보냄 · {dialog.FileName}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { Say(ex.Message); }
    }

    void ImportLayout()
    {
        var dialog = new OpenFileDialog { Filter = $"AX 레이아웃|*{LayoutStore.Extension}" };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var name = _layouts.Import(dialog.FileName, existing => AxMessage.Confirm(this, "레이아웃 가져오기",
                $"{existing} 레이아웃이 이미 있습니다 · 가져온 것으로 바꿀까요?", "바꾸기", "그만두기", AxMessageIcon.Info, false, ""));
            Say(name is null ? "가져오기를 그만두었습니다" : $"레이아웃 가져옴 · {name}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException) { Say($"레이아웃을 가져오지 못했습니다 · {ex.Message}"); }
    }
}
