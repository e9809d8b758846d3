using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;

namespace AX;

/// <summary>찍기 창이 마지막으로 머문 자리·차림·가져갈 곳·찍은 뒤 할 일. 재·간격·두께·인스펙터 폭도 함께 둔다</summary>
public sealed class ShotSettings : SettingsBook<ShotSettings.State>
{
    /// <summary>
    /// It is joined to the given folder or the default settings folder. The whole State lives in
    /// this one file.
    /// </summary>
    public const string FileName = "axi.json";

    /// <summary>재는 선의 길이 16~120 — 가까운 한 칸이 어긋나지 않을 만큼</summary>
    public const double StepSizeMin = 16, StepSizeMax = 120;

    /// <summary>선·형태·지우개의 두께 1~20 — 굵은 줄을 긋고 곧 눈에 띄게 줄인다</summary>
    public const double StrokeMin = 1, StrokeMax = 20;

    /// <summary>선·형광펜·손 그림 두께가 읽고 적힐 때 닿는 끝</summary>
    public const double BrushMax = 200;

    /// <summary>빨간 타이머가 오르는 길이 — 없음·셋·다섯·열</summary>
    public static readonly int[] Delays = { 0, 3, 5, 10 };

    /// <summary>@p folder가 들어오면 그 안의 axi.json을 읽는다. 들어오지 않으면 기본 설정 폴더를 쓴다</summary>
    public ShotSettings(string? folder = null) : base(
        Path.Combine(folder ?? SettingsFolder.Default, FileName), new State())
    {
        // This is checked once, after the base constructor. FirstRun is get-only, so it keeps this
        // value for the object's lifetime even if the file appears later.
        FirstRun = !File.Exists(FilePath);
    }

    public bool ShotCopy => Current.ShotCopy;
    public bool ShotEdit => Current.ShotEdit;
    public bool ShotToBoard => Current.ShotToBoard;

    /// <summary>찍은 게 남지 않는다</summary>
    public bool ShotNoSave => Current.ShotNoSave;

    /// <summary>⌘↖ 좌표·지름 자</summary>
    public bool ShotNoPointer => Current.ShotNoPointer;

    /// <summary>캔버스 비율에 맞춰 창이 자동으로 알맞은 크기를 취한다</summary>
    public bool ShotAutoFrame => Current.ShotAutoFrame;

    /// <summary>연필이냐 브러시냐</summary>
    public string? ShotPencilTool => Current.ShotPencilTool;

    public int? ShotSmoothing => Current.ShotSmoothing;

    public void SetShotSmoothing(int percent)
    {
        // The value is clamped before the comparison: 150 stores 100, and a repeated 150 then
        // matches and commits nothing.
        percent = Math.Clamp(percent, 0, 100);
        if (percent == Current.ShotSmoothing) return;
        Commit(Current with { ShotSmoothing = percent });
    }

    public void SetShotPencilTool(string tool)
    {
        // Setters that compare first skip Commit when nothing changes.
        if (tool == Current.ShotPencilTool) return;
        Commit(Current with { ShotPencilTool = tool });
    }

    /// <summary>화살촉·선·형태 갈피를 처음부터 넓게 두었다가, 손에 익으면 2(손질만)·1(화살촉만)으로 줄인다</summary>
    public string? ShotView => Current.ShotView;
    public string? ShotBoard => Current.ShotBoard;
    public Rect? ShotBounds => Current.ShotBounds;
    public bool ShotMaximized => Current.ShotMaximized;
    public double? ShotSideWidth => Current.ShotSideWidth;

    /// <summary>찍기 창을 손글씨판처럼 연다 — 찍기가 닿는 자리는 같고, 판의 갈피는 「판」으로 둔다</summary>
    public bool ShotStartBoard => Current.ShotStartBoard;

    /// <summary>띄우는 찍기 창이 갈 차림을 한 차례 정한 흔적 — 숫자판 안내를 띄우는 사람이 건다</summary>
    public bool ShotTrayTold => Current.ShotTrayTold;

    /// <summary>허브에서 방법으로 나아가는 갈래 — 덮연필과 형태가 한 눈에 나오는 「글씨·형태」가 떠난 뒤의 갈피다</summary>
    public string? ShotTreeView => Current.ShotTreeView;

    /// <summary>보통 찍기 창은 메인과 나란하다 — 맨 위로 올리면 그 창 위로 덮인다</summary>
    public bool ShotTopmost => Current.ShotTopmost;

    /// <summary>연장선·칸수·유사선·기울기를 맨 위 셋 옆에 붙여 적는 쪽은 처음엔 열려 있다</summary>
    public bool ShotSideOpen => Current.ShotSideOpen;

    public bool ShotInspectorOpen => Current.ShotInspectorOpen;
    public double? ShotInspectorWidth => Current.ShotInspectorWidth;

    /// <summary>「색」 도크가 닫힌 차림</summary>
    public bool ShotColorDockClosed => Current.ShotColorDockClosed;

    public void SetShotColorDockClosed(bool closed)
    {
        if (closed == Current.ShotColorDockClosed) return;
        Commit(Current with { ShotColorDockClosed = closed });
    }

    public double? ShotLayersHeight => Current.ShotLayersHeight;

    /// <summary>요소가 고른 색 · 재는 선의 줄 · 재는 선 · 손 그림 세 갈래의 두께. 찍기 창에는 줄 몫만 남기고,
    /// 예·붙여넣기는 파이 간격이 정하니 거기엔 두지 않았다
    /// (열 수대로 잡고 다 쓰는 다른 그림판과 달리 여기엔 이만큼만 둔다). 점은 둘레에 굴곡이 없어 설정으로 두지 않는다</summary>
    public string? ShotStrokePick => Current.ShotStrokePick;
    public string? ShotFillPick => Current.ShotFillPick;

    /// <summary>「색」 도크의 됫박이 고르는 색 — 요소가 고른 색 · 글자 · 재는 선 수정 자리의 선 · 칠 · 표시 세 줄</summary>
    public string Pick(string kind) => kind switch
    {
        "stroke" => Current.ShotStrokePick,
        "fill" => Current.ShotFillPick,
        "ring" => Current.ShotRingPick,
        "stepink" => Current.ShotStepInkPick,
        "fore" => Current.ShotForePick,
        "back" => Current.ShotBackPick,
        _ => null,
    };

    /// <summary> 옆 색 줄은 「각자」가 단일 진리다 — 찍기 요소 도크 옆의 다섯 자리와 됫박 됫줄의 색 줄</summary>
    public string? Swatches(string row) => row switch
    {
        "stroke" => Current.ShotStrokeSwatches,
        "ink" => Current.ShotInkSwatches,
        "fill" => Current.ShotFillSwatches,
        "ring" => Current.ShotRingSwatches,
        "stepink" => Current.ShotStepInkSwatches,
        _ => null,
    };

    /// <summary>설정 파일이 아직 없던 첫 실행 — 바탕류 안내가 붙여 쓴다</summary>
    public bool FirstRun { get; }
    public double? ShotStepSize => Current.ShotStepSize;
    public double? ShotStrokeWidth => Current.ShotStrokeWidth;
    public double? ShotHighlighterWidth => Current.ShotHighlighterWidth;
    public double? ShotPencilWidth => Current.ShotPencilWidth;

    public int ShotDelay => Current.ShotDelay;

    /// <summary>파일에 적힌 값을 읽는다 — 비었거나 범위를 벗어난 값은 바탕값으로 둔다</summary>
    protected override void Read(Dictionary<string, string> saved, ref State state)
    {
        // The fallbacks here are the state's current values, which are State's defaults, so a
        // missing key leaves the default.
        state = state with
        {
            ShotCopy = Flag(saved, "shotCopy", state.ShotCopy),
            ShotEdit = Flag(saved, "shotEdit", state.ShotEdit),
            ShotToBoard = Flag(saved, "shotToBoard", state.ShotToBoard),
            ShotNoSave = Flag(saved, "shotNoSave", state.ShotNoSave),
            ShotNoPointer = Flag(saved, "shotNoPointer", state.ShotNoPointer),
            ShotAutoFrame = Flag(saved, "shotAutoFrame", state.ShotAutoFrame),
        };
        // Only "pencil" or "brush" is taken. Any other saved text leaves the tool null.
        if (saved.TryGetValue("shotPencilTool", out var pencilTool) && pencilTool is "pencil" or "brush")
            state = state with { ShotPencilTool = pencilTool };
        // Blank or whitespace text is ignored for every string key below, so it reads back as null
        // rather than as an empty string.
        if (saved.TryGetValue("shotView", out var viewStored) && !string.IsNullOrWhiteSpace(viewStored))
            state = state with { ShotView = viewStored };
        if (saved.TryGetValue("shotTreeView", out var treeStored) && !string.IsNullOrWhiteSpace(treeStored))
            state = state with { ShotTreeView = treeStored };
        if (saved.TryGetValue("shotStrokePick", out var strokePick) && !string.IsNullOrWhiteSpace(strokePick))
            state = state with { ShotStrokePick = strokePick };
        if (saved.TryGetValue("shotFillPick", out var fillPick) && !string.IsNullOrWhiteSpace(fillPick))
            state = state with { ShotFillPick = fillPick };
        if (saved.TryGetValue("shotRingPick", out var ringPick) && !string.IsNullOrWhiteSpace(ringPick))
            state = state with { ShotRingPick = ringPick };
        if (saved.TryGetValue("shotStepInkPick", out var stepInkPick) && !string.IsNullOrWhiteSpace(stepInkPick))
            state = state with { ShotStepInkPick = stepInkPick };
        if (saved.TryGetValue("shotForePick", out var forePick) && !string.IsNullOrWhiteSpace(forePick))
            state = state with { ShotForePick = forePick };
        if (saved.TryGetValue("shotBackPick", out var backPick) && !string.IsNullOrWhiteSpace(backPick))
            state = state with { ShotBackPick = backPick };
        if (saved.TryGetValue("shotStrokeSwatches", out var strokeSwatches) && !string.IsNullOrWhiteSpace(strokeSwatches))
            state = state with { ShotStrokeSwatches = strokeSwatches };
        if (saved.TryGetValue("shotInkSwatches", out var inkSwatches) && !string.IsNullOrWhiteSpace(inkSwatches))
            state = state with { ShotInkSwatches = inkSwatches };
        if (saved.TryGetValue("shotFillSwatches", out var fillSwatches) && !string.IsNullOrWhiteSpace(fillSwatches))
            state = state with { ShotFillSwatches = fillSwatches };
        if (saved.TryGetValue("shotRingSwatches", out var ringSwatches) && !string.IsNullOrWhiteSpace(ringSwatches))
            state = state with { ShotRingSwatches = ringSwatches };
        if (saved.TryGetValue("shotStepInkSwatches", out var stepInkSwatches) && !string.IsNullOrWhiteSpace(stepInkSwatches))
            state = state with { ShotStepInkSwatches = stepInkSwatches };
        // When FromStored gives null, ShotBoard keeps its default.
        if (saved.TryGetValue("shotBoard", out var shotBoard))
        {
            var board = SettingsFolder.FromStored(shotBoard);
            if (board != null) state = state with { ShotBoard = board };
        }
        // The literal fallbacks here match State's defaults. Sizes must be above 0, step size must
        // lie in 16–120, and stroke widths must lie in 1–200 (BrushMax, not StrokeMax); anything
        // else becomes null, dropped rather than clamped as the setters do. Smoothing in 0–100 is
        // rounded. Delay is cut to int and must be in Delays, so 3.7 reads as 3 and 4 reads as 0.
        state = state with
        {
            ShotBounds = ToRect(ParseFrame(saved.GetValueOrDefault("shotBounds"))),
            ShotMaximized = Flag(saved, "shotMaximized", false),
            ShotSideWidth = Number(saved, "shotSideWidth") is > 0 and var sideWidth ? sideWidth : null,
            ShotStartBoard = Flag(saved, "shotStartBoard", false),
            ShotTrayTold = Flag(saved, "shotTrayTold", false),
            ShotTopmost = Flag(saved, "shotTopmost", false),
            ShotSideOpen = Flag(saved, "shotSideOpen", true),
            ShotInspectorOpen = Flag(saved, "shotInspectorOpen", true),
            ShotInspectorWidth = Number(saved, "shotInspectorWidth") is > 0 and var inspectorWidth ? inspectorWidth : null,
            ShotLayersHeight = Number(saved, "shotLayersHeight") is > 0 and var layersHeight ? layersHeight : null,
            ShotColorDockClosed = Flag(saved, "shotColorDockClosed", false),
            ShotStepSize = Number(saved, "shotStepSize") is >= StepSizeMin and <= StepSizeMax and var reach ? reach : null,
            ShotStrokeWidth = StrokeIn(Number(saved, "shotStrokeWidth")),
            ShotHighlighterWidth = StrokeIn(Number(saved, "shotHighlighterWidth")),
            ShotPencilWidth = StrokeIn(Number(saved, "shotPencilWidth")),
            ShotSmoothing = Number(saved, "shotSmoothing") is >= 0 and <= 100 and var smoothing ? (int)Math.Round(smoothing) : null,
            ShotDelay = Number(saved, "shotDelay") is { } d && Delays.Contains((int)d) ? (int)d : 0,
        };
    }

    /// <summary>숫자는 왕복을 잃지 않게 적고, 값이 없는 난은 적지 않는다</summary>
    protected override Dictionary<string, string> Write(State state)
    {
        // Flags are written as bool.ToString text and the delay as an invariant integer, so these
        // keys are always present.
        var d = new Dictionary<string, string>
        {
            ["shotCopy"] = state.ShotCopy.ToString(),
            ["shotEdit"] = state.ShotEdit.ToString(),
            ["shotToBoard"] = state.ShotToBoard.ToString(),
            ["shotNoSave"] = state.ShotNoSave.ToString(),
            ["shotNoPointer"] = state.ShotNoPointer.ToString(),
            ["shotAutoFrame"] = state.ShotAutoFrame.ToString(),
            ["shotMaximized"] = state.ShotMaximized.ToString(),
            ["shotStartBoard"] = state.ShotStartBoard.ToString(),
            ["shotTrayTold"] = state.ShotTrayTold.ToString(),
            ["shotTopmost"] = state.ShotTopmost.ToString(),
            ["shotSideOpen"] = state.ShotSideOpen.ToString(),
            ["shotInspectorOpen"] = state.ShotInspectorOpen.ToString(),
            ["shotColorDockClosed"] = state.ShotColorDockClosed.ToString(),
            ["shotDelay"] = state.ShotDelay.ToString(CultureInfo.InvariantCulture),
        };
        // Null values are left out, so reading falls back to defaults. ToStored is the counterpart
        // of FromStored in Read.
        if (state.ShotBoard is { } board) d["shotBoard"] = SettingsFolder.ToStored(board);
        if (state.ShotView is { } view) d["shotView"] = view;
        if (state.ShotPencilTool is { } pt) d["shotPencilTool"] = pt;
        if (state.ShotTreeView is { } tree) d["shotTreeView"] = tree;
        if (state.ShotStrokePick is { } sp) d["shotStrokePick"] = sp;
        if (state.ShotFillPick is { } fp) d["shotFillPick"] = fp;
        if (state.ShotRingPick is { } rp) d["shotRingPick"] = rp;
        if (state.ShotStepInkPick is { } si) d["shotStepInkPick"] = si;
        if (state.ShotForePick is { } fore) d["shotForePick"] = fore;
        if (state.ShotBackPick is { } back) d["shotBackPick"] = back;
        if (state.ShotStrokeSwatches is { } ss) d["shotStrokeSwatches"] = ss;
        if (state.ShotInkSwatches is { } ink) d["shotInkSwatches"] = ink;
        if (state.ShotFillSwatches is { } fs) d["shotFillSwatches"] = fs;
        if (state.ShotRingSwatches is { } rs) d["shotRingSwatches"] = rs;
        if (state.ShotStepInkSwatches is { } sis) d["shotStepInkSwatches"] = sis;
        // The order is X, Y, W, H, the tuple order ToRect takes from ParseFrame in Read.
        if (state.ShotBounds is { } b)
            d["shotBounds"] = FormatFrame(b.X, b.Y, b.Width, b.Height);
        if (state.ShotSideWidth is { } w) d["shotSideWidth"] = Text(w);
        if (state.ShotInspectorWidth is { } iw) d["shotInspectorWidth"] = Text(iw);
        if (state.ShotLayersHeight is { } lh) d["shotLayersHeight"] = Text(lh);
        if (state.ShotStepSize is { } reach) d["shotStepSize"] = Text(reach);
        if (state.ShotStrokeWidth is { } sw) d["shotStrokeWidth"] = Text(sw);
        if (state.ShotHighlighterWidth is { } hw) d["shotHighlighterWidth"] = Text(hw);
        if (state.ShotPencilWidth is { } pw) d["shotPencilWidth"] = Text(pw);
        if (state.ShotSmoothing is { } smoothing) d["shotSmoothing"] = Text(smoothing);
        return d;
    }

    /// <summary>저장된 자리(X Y W H)를 찍기 창 자리로 — 읽지 못한 자리는 null</summary>
    public static Rect? ToRect((double x, double y, double w, double h)? frame) =>
        frame is { } f ? new Rect(f.x, f.y, f.w, f.h) : null;

    /// <summary>
    /// This commits without comparing, unlike most setters.
    /// </summary>
    public void SetShotAfter(bool copy, bool edit) => Commit(Current with { ShotCopy = copy, ShotEdit = edit });

    /// <summary>보관 대신 프로그램 창에 뿌리는지 — 보관된 곳이 따로 있다</summary>
    public void SetShotToBoard(bool toBoard) => Commit(Current with { ShotToBoard = toBoard });

    /// <summary>그 장만 찍고 남지 않게</summary>
    public void SetShotNoSave(bool noSave) => Commit(Current with { ShotNoSave = noSave });

    /// <summary>⌘↖ 좌표·지름 자</summary>
    public void SetShotNoPointer(bool noPointer) => Commit(Current with { ShotNoPointer = noPointer });

    public void SetShotAutoFrame(bool on)
    {
        if (on == Current.ShotAutoFrame) return;
        Commit(Current with { ShotAutoFrame = on });
    }

    public void SetShotView(string view)
    {
        if (view == Current.ShotView) return;
        Commit(Current with { ShotView = view });
    }

    /// <summary>마지막 저장 자리를 옮긴다 — 저장창이 저장폴더로 집어 넣어도 공용 틀을 손대진 않는다</summary>
    public void SetShotBoard(string? path)
    {
        // The path is made absolute against the current directory and compared without case. A
        // relative path and its full form therefore count as the same place. Null clears it.
        var full = path == null ? null : Path.GetFullPath(path);
        if (string.Equals(full, Current.ShotBoard, StringComparison.OrdinalIgnoreCase)) return;
        Commit(Current with { ShotBoard = full });
    }

    /// <summary>찍기 창의 자리는 공용 틀로 잡힌다</summary>
    public void SetShotFrame(Rect bounds, bool maximized)
    {
        // Zero or negative sizes keep the last frame. Rect.Empty, whose width is negative
        // infinity, is rejected too.
        if (bounds is { Width: <= 0 } or { Height: <= 0 }) return;
        if (bounds == Current.ShotBounds && maximized == Current.ShotMaximized) return;
        Commit(Current with { ShotBounds = bounds, ShotMaximized = maximized });
    }

    public void SetShotStartBoard(bool board)
    {
        if (board == Current.ShotStartBoard) return;
        Commit(Current with { ShotStartBoard = board });
    }

    public void SetShotTreeView(string view)
    {
        if (view == Current.ShotTreeView) return;
        Commit(Current with { ShotTreeView = view });
    }

    public void SetShotTopmost(bool on)
    {
        if (on == ShotTopmost) return;
        Commit(Current with { ShotTopmost = on });
    }

    /// <summary>연장선·칸수·유사선·기울기를 옆으로 붙여 적는 쪽을 여닫는다</summary>
    public void SetShotSideOpen(bool open)
    {
        if (open == ShotSideOpen) return;
        Commit(Current with { ShotSideOpen = open });
    }

    public void SetShotInspectorOpen(bool open)
    {
        if (open == ShotInspectorOpen) return;
        Commit(Current with { ShotInspectorOpen = open });
    }

    /// <summary>빨간 타이머가 오르는 길이 — Delays에 없는 값은 받지 않는다</summary>
    public void SetShotDelay(int seconds)
    {
        // Values outside Delays, such as 4, are ignored.
        if (seconds == ShotDelay || !Delays.Contains(seconds)) return;
        Commit(Current with { ShotDelay = seconds });
    }

    public void SetShotTrayTold()
    {
        // This setter only turns the flag on, and no setter here turns it off.
        if (Current.ShotTrayTold) return;
        Commit(Current with { ShotTrayTold = true });
    }

    /// <summary>테두리 가장자리로 끌어 넓히고 접는 쪽의 너비(허브도 같은 틀로 받는다).
    /// 그림판·창 목록와 같은 틀이다 </summary>
    public void SetShotSideWidth(double width)
    {
        // The width is stored rounded, so 301.6 becomes 302. Math.Round sends halves to even, so
        // 300.5 becomes 300.
        if (!double.IsFinite(width) || width <= 0 || width == Current.ShotSideWidth) return;
        Commit(Current with { ShotSideWidth = Math.Round(width) });
    }

    /// <summary>인스펙터의 너비 — 반올림해 적는다</summary>
    public void SetShotInspectorWidth(double width)
    {
        if (!double.IsFinite(width) || width <= 0) return;
        // Rounding before the comparison means a change of less than half a pixel commits nothing.
        var stored = Math.Round(width);
        if (stored == Current.ShotInspectorWidth) return;
        Commit(Current with { ShotInspectorWidth = stored });
    }

    public void SetPick(string kind, string color)
    {
        // Blank colours are ignored. For an unknown kind, Pick returns null, so any non-blank
        // colour reaches the switch and throws.
        if (string.IsNullOrWhiteSpace(color) || color == Pick(kind)) return;
        var n = kind switch
        {
            "stroke" => Current with { ShotStrokePick = color },
            "fill" => Current with { ShotFillPick = color },
            "ring" => Current with { ShotRingPick = color },
            "stepink" => Current with { ShotStepInkPick = color },
            "fore" => Current with { ShotForePick = color },
            "back" => Current with { ShotBackPick = color },
            _ => throw new ArgumentException("쪽 이름은 stroke · fill · ring · stepink · fore · back", nameof(kind)),
        };
        Commit(n);
    }

    public void SetSwatches(string row, string value)
    {
        // There is no blank check, so an empty value is kept. Read skips blank text, though, so
        // after a reload the row is null. For an unknown row, a null value returns here, and
        // anything else throws below.
        if (value == Swatches(row)) return;
        var n = row switch
        {
            "stroke" => Current with { ShotStrokeSwatches = value },
            "ink" => Current with { ShotInkSwatches = value },
            "fill" => Current with { ShotFillSwatches = value },
            "ring" => Current with { ShotRingSwatches = value },
            "stepink" => Current with { ShotStepInkSwatches = value },
            _ => throw new ArgumentException("색 줄 이름은 stroke · ink · fill · ring · stepink", nameof(row)),
        };
        Commit(n);
    }

    public void SetShotStepSize(double size)
    {
        if (!double.IsFinite(size)) return;
        // The size is clamped and then rounded: 10 becomes 16, and 57.6 becomes 58. Read instead
        // drops saved sizes outside 16–120.
        size = Math.Round(Math.Clamp(size, StepSizeMin, StepSizeMax));
        if (size == Current.ShotStepSize) return;
        Commit(Current with { ShotStepSize = size });
    }

    /// <summary>읽은 숫자(@p width)가 범위 밖이면 값을 차리지 않게</summary>
    private static double? StrokeIn(double? width) => width is >= StrokeMin and <= BrushMax ? width : null;

    public void SetShotStroke(double width, bool highlighter)
    {
        if (!double.IsFinite(width)) return;
        // The width is clamped to 1–200 but not rounded: 0.5 becomes 1, and 250 becomes 200. The
        // ceiling is BrushMax, not StrokeMax.
        width = Math.Clamp(width, StrokeMin, BrushMax);
        if (highlighter ? width == Current.ShotHighlighterWidth : width == Current.ShotStrokeWidth) return;
        Commit(highlighter ? Current with { ShotHighlighterWidth = width } : Current with { ShotStrokeWidth = width });
    }

    /// <summary>찍기 창의 손 그림 두께</summary>
    public void SetShotPencilWidth(double width)
    {
        if (!double.IsFinite(width)) return;
        // This uses the same 1–200 range as SetShotStroke, with no rounding.
        width = Math.Clamp(width, StrokeMin, BrushMax);
        if (width == Current.ShotPencilWidth) return;
        Commit(Current with { ShotPencilWidth = width });
    }

    /// <summary>층 목록의 높이 — 반올림해 적는다</summary>
    public void SetShotLayersHeight(double height)
    {
        // Zero, negative and non-finite heights are ignored. Rounding before the comparison keeps
        // sub-pixel changes from committing.
        if (!double.IsFinite(height) || height <= 0) return;
        var stored = Math.Round(height);
        if (stored == Current.ShotLayersHeight) return;
        Commit(Current with { ShotLayersHeight = stored });
    }

    /// <summary>
    /// These defaults are what a missing or rejected key becomes on read, and the literal fallbacks
    /// in Read must stay in step with them. Setters build a shallow copy with `with` and hand it to
    /// Commit.
    /// </summary>
    public sealed record State(bool ShotCopy = true,
                               bool ShotEdit = true,
                               bool ShotToBoard = true,
                               string? ShotView = default,

                               /// <summary>마지막으로 찍은 자리 — 이어 찍으면 거기로</summary>
                               string? ShotBoard = default,

                               /// <summary>마지막으로 머문 자리 — 다시 열 때 그 자리에서 연다(공용 틀)</summary>
                               Rect? ShotBounds = default,
                               /// <summary>마지막으로 창을 늘린 때 — 다음으로 열 때 늘린 자리로</summary>
                               bool ShotMaximized = false,

                               /// <summary>마지막 닫힘에서 옆 쪽의 너비, 없으면 바탕대로 잡음(공용 틀)</summary>
                               double? ShotSideWidth = default,

                               bool ShotStartBoard = false,
                               /// <summary>숫자판 안내는 한 번만 말한다</summary>
                               bool ShotTrayTold = false,
                               string? ShotTreeView = default,
                               bool ShotTopmost = false,
                               bool ShotSideOpen = true,
                               int ShotDelay = 0,
                               bool ShotInspectorOpen = true,
                               double? ShotInspectorWidth = default,
                               double? ShotLayersHeight = default,
                               /// <summary>색 도크가 닫힌 차림</summary>
                               bool ShotColorDockClosed = false,
                               string? ShotStrokePick = default,
                               string? ShotFillPick = default,
                               string? ShotRingPick = default,
                               string? ShotStepInkPick = default,
                               string? ShotForePick = default,
                               string? ShotBackPick = default,
                               /// <summary>요소 인스펙터 옆의 「각자」 줄 — null이면 테마대로 비친다</summary>
                               string? ShotStrokeSwatches = default,
                               string? ShotInkSwatches = default,
                               string? ShotFillSwatches = default,
                               string? ShotRingSwatches = default,
                               string? ShotStepInkSwatches = default,
                               double? ShotStepSize = default,
                               double? ShotStrokeWidth = default,
                               double? ShotHighlighterWidth = default,
                               double? ShotPencilWidth = default,
                               /// <summary>연필이냐 브러시냐 — 손 그림의 드라이브 방식</summary>
                               string? ShotPencilTool = default,
                               int? ShotSmoothing = default,
                               /// <summary>찍은 것이 남지 않는다</summary>
                               bool ShotNoSave = false,
                               bool ShotNoPointer = false,
                               bool ShotAutoFrame = false);
}
