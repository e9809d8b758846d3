using System;
using System.Collections.Generic;
using System.Windows;

namespace AX;

/// <summary>탐색기의 모양 · 수치만 담은 곳. 다른 코드는 이 값을 읽기만 합니다.</summary>
public static class ExplorerLook
{
    // 머리글 브랜드
    public const string Name = "LIST EXPLORER";

    // 좌측 패널 접기 · 펴기
    public const string PanelFold = "패널 접기";
    public const string PanelUnfold = "패널 펴기";
    public const double FoldedRail = 40;

    // 모서리 단추
    public const double CornerButton = 19.2;
    public const double CornerGap = 14;
    public const double CornerRadius = 6;
    public const double CornerIcon = 10.4;
    public const double CornerRowGap = 6;
    public const string CornerFill = "#202020";
    public const string CornerLine = "#454545";
    public const string CornerIconColor = "#9A9A9A";
    public const string CornerHoverLine = "#6F93BC";

    // 업데이트 가능 표시 선
    public const double UpdateLine = 2;

    // 톱니 단추와 제목
    public const double GearIcon = 15.36;
    public const string GearHoverIcon = "#E6E6E6";
    public const string UpdateTitle = "업데이트";
    public const string SettingsTitle = "설정";
    public const string LatestTitle = "마지막 폴더만 펼치기";
    public const string LatestTip = "마지막 폴더만 펼치기 — 켜면 켤 때마다 가장 최근 폴더(마지막 연도 → 달 → 날)만 펼칩니다 · 끄면 펼쳐 둔 그대로 엽니다";

    // 업데이트 발견 후 아이콘 숨쉬기와 개수 배지
    public const double UpdateBreathMs = 2000;
    public const string UpdateBreathFrom = "#3A3A3A";
    public const string UpdateAccent = "#2A7FC9";
    public const string UpdateBreathTo = "#37A5FF";
    public const string UpdateAccentLine = "#5AA0DC";
    public const double UpdateCountSize = 12;
    public const double UpdateCountFont = 8;
    public const int UpdateCountFrom = 1;
    public const int UpdateCountMax = 9;

    // 스크롤 막대
    public const double ScrollWidth = 10;
    public const double ScrollIdle = 3;
    public const double ScrollHot = 6;
    public const double ScrollArrow = 10;
    public const string ScrollThumb = "#4A4A4A";
    public const string ScrollThumbHover = "#6A6A6A";
    public const string ScrollThumbDrag = "#808080";
    public const string ScrollArrowColor = "#8A8A8A";
    public const string ScrollArrowHover = "#C8C8C8";
    public const string ScrollArrowPress = "#EDEDED";

    // 접기 단추의 두 라벨 — 다음 누름에서 적용됩니다.
    public const string FoldAll = "모두 접기";
    public const string FoldStep = "한 단 펼치기";

    public const double FlowGap = 6;
    public const double ListCellText = 130;

    // 현재 항목 알림 — 퍼지는 고리
    public const double PulseMs = 1500;
    public const double PulseSpread = 7;
    public const string PulseColor = "#6F93BC";

    // 선택 올가미
    public const string PickLine = "#2A7FC9";
    public const int PickFillAlpha = 34;
    public const double PickEdge = 24;
    public const double PickSpeedMin = 2;
    public const double PickSpeedMax = 40;
    public const int PickTickMs = 16;

    // 줄 보기
    public const double ListRow = 24;
    public const double ListThumbMin = 18;
    public const double ListThumbMax = 108;
    /// <summary>
    /// ListThumbOf maps size 0–100 linearly onto 18–108 px, and non-finite sizes count as 0. Size
    /// 50 gives a thumbnail 63 px high; ListThumbWidthOf makes it 112 wide and ListRowOf gives a 69
    /// px row.
    /// </summary>
    public const double ListSizeMax = 100;
    public const double ListRowPad = 6;
    public const double ListSubMin = 36;

    // 자세히 보기 — 줄 높이
    public const double ColumnRow = 24;

    // 보기 방식과 타일 크기
    public const string TreeModeDefault = "list";
    public const double TileMin = 64;
    public const double TileMax = 400;
    public const double TreeTileMin = 32;
    public const double TileDefault = 200;
    public const double TreeTileDefault = 120;
    /// <summary>
    /// WheelSize moves one step per 120 units of delta and never less than one step for a nonzero
    /// delta. Delta 240 moves 40, delta 30 still moves 20, and delta 0 moves nothing. The result is
    /// clamped to the caller's range.
    /// </summary>
    public const double WheelTileStep = 20;

    // 카드 비율 16:9
    public const double CardRatio = 16.0 / 9.0;

    // 영상 훑어보기(마우스를 움직이면 장면이 바뀝니다)
    public const int ScrubFrames = 16;
    public const int ScrubWidth = 320;
    public const string ScrubFolder = "strip";
    public const string ScrubTitle = "영상 훑어보기";
    public const string ScrubTip = "영상 썸네일 위에서 마우스를 좌우로 움직이면 그 자리의 장면이 보입니다";

    public const string MenuSend = "보내기";

    // 맥락 메뉴
    public const string MenuReveal = "탐색기에서 보기";
    public const string MenuTrash = "휴지통으로 보내기";
    public const bool ScrubDefault = true;

    // 칸 정보 — 기본값
    public const string InfoDefault = "simple";

    // 썸네일 크기 두 단계
    public const int ThumbSmall = 256;
    /// <summary>
    /// ThumbStage picks 256 when the cell width times the DPI scale is at most 256, and 800
    /// otherwise. Scales below 1 count as 1. Example: 200 px at scale 1.5 → 300 → 800.
    /// </summary>
    public const int ThumbLarge = 800;

    // 썸네일 캐시 크기와 정리
    public const long CacheLimitDefault = 2147483648;
    public const double CachePruneRatio = 0.75;
    public const double CacheLimitMinGb = 0.5;
    public const double CacheLimitMaxGb = 20;
    public const int CacheIdleDays = 90;

    // 썸네일 만들기 — 작업자 수 · 큐 상한 · 메모리 상한
    public const int ThumbWorkers = 2;
    public const int ThumbReadWorkers = 4;
    public const int ThumbQueueMax = 1024;
    /// <summary>
    /// 201326592 bytes is 192 MiB.
    /// </summary>
    public const long ThumbMemoryBytes = 201326592;
    public const int ThumbBucketMin = 64;

    // 캐시 공식의 표식 — 공식이 바뀌면 값을 올립니다. 같은 캐시 키로 예전 것이 되살아나지 않도록.
    public const int ThumbRule = 2;

    // 타일 간격 — 카드 너비에 비례
    public const double TileGapMin = 5;
    public const double TileGapMax = 18;
    /// <summary>
    /// The gap is 15% of card width, with halves rounded away from zero, then kept within 5–18.
    /// Card 30 → 4.5 → 5, card 100 → 15, card 160 → 24 → 18.
    /// </summary>
    public const double TileGapRatio = 0.15;
    public const double TileRowGapMax = 8;
    /// <summary>
    /// TilePad is floor((gap − 1) / 2), so the smallest gap, 5, gives 2, and gap 15 gives 7, which
    /// is capped to 6.
    /// </summary>
    public const double TilePadMax = 6;

    // 접기는 닫힌 칸부터 하나씩만 엽니다 — 다른 칸이 열려 있거나 끝까지 열렸으면 모두 접습니다(0).
    public static int NextFoldDepth(int chainLength, int openPrefix, bool othersOpen)
        => !othersOpen && openPrefix < chainLength ? openPrefix + 1 : 0;

    /// <summary>열린 칸의 앞부분 길이(처음부터 연속으로 열린 칸의 수).</summary>
    public static int OpenPrefix<T>(IReadOnlyList<T> chain, Func<T, bool> isOpen)
    {
        // Only the leading run counts: the first closed entry stops the count even if later
        // entries are open. An empty chain gives 0.
        var n = 0;
        while (n < chain.Count && isOpen(chain[n])) n++;
        return n;
    }

    /// <summary>줄 보기의 칸 너비 — 썸네일 너비 + 글 칸.</summary>
    public static double ListCell(double thumbWidth) => thumbWidth + ListCellText;

    /// <summary>보내기 메뉴의 한 줄 라벨.</summary>
    public static string SendLine(string label, string action)
        => string.IsNullOrEmpty(action) ? label + " 로" : label + " 로 · " + action;

    /// <summary>마우스 위치 비율 → 장면 번호.</summary>
    public static int ScrubIndex(double ratio)
        => !double.IsFinite(ratio) ? 0 : Math.Clamp((int)Math.Floor(ratio * ScrubFrames), 0, ScrubFrames - 1);

    /// <summary>장면 번호 → 밀리초. 16등분의 가운데 시각.</summary>
    public static long ScrubAtMs(double seconds, int index)
        => !double.IsFinite(seconds) || !(seconds > 0) ? 0 : (long)Math.Floor(seconds * 1000 * (2 * index + 1) / (2d * ScrubFrames));

    /// <summary>칸 정보의 값은 셋 중 하나입니다. 모르는 값은 legacyDetails 면 'detail', 아니면 'simple'.</summary>
    public static string NormalizeInfo(string? mode, bool legacyDetails = false)
        => mode is not null && Array.IndexOf(InfoModes, mode) >= 0 ? mode : legacyDetails ? "detail" : InfoDefault;
    /// <summary>
    /// NormalizeInfo matches against this array with case-sensitive equality, so InfoDefault must
    /// stay one of these values. The titles below line up with these values by position.
    /// </summary>
    public static readonly string[] InfoModes = ["none", "simple", "detail"];
    public static readonly string[] InfoModeTitles = ["안 보이게", "간단히", "자세히"];
    public static readonly string[] InfoFields = ["resolution", "size", "format"];
    /// <summary>
    /// Keep this in the same order and length as InfoFields.
    /// </summary>
    public static readonly string[] InfoFieldTitles = ["해상도", "용량", "포맷"];

    /// <summary>칸 너비(DPI 반영)에 맞는 썸네일 크기 단계.</summary>
    public static int ThumbStage(double cellWidth, double dpiScale = 1) => cellWidth * Math.Max(1, dpiScale) <= ThumbSmall ? ThumbSmall : ThumbLarge;
    /// <summary>
    /// Non-finite or non-positive sizes fall back to 256. Sizes up to 64 px share the 64 bucket.
    /// Larger sizes round up to a multiple of 128, capped at 800. Example: 130 → 256, 700 → 768,
    /// 900 → 800.
    /// </summary>
    public static int Bucket(double pixels)
        => double.IsFinite(pixels) && pixels > 0
            ? (pixels <= TileMin ? ThumbBucketMin : Math.Min(ThumbLarge, (int)Math.Ceiling(pixels / 128) * 128))
            : ThumbSmall;

    // 타일 너비를 범위 안으로
    public static double ClampTile(double width)
        => double.IsFinite(width) ? Math.Clamp(Math.Round(width), TileMin, TileMax) : TileDefault;
    /// <summary>
    /// The tree view allows tiles down to 32 instead of 64, and non-finite widths fall back to 120
    /// instead of 200.
    /// </summary>
    public static double ClampTreeTile(double width)
        => double.IsFinite(width) ? Math.Clamp(Math.Round(width), TreeTileMin, TileMax) : TreeTileDefault;

    /// <summary>카드 너비 → 칸 사이 간격.</summary>
    public static double TileGap(double card) => Math.Clamp(Math.Round(card * TileGapRatio, MidpointRounding.AwayFromZero), TileGapMin, TileGapMax);

    /// <summary>줄 사이 간격 — 간격을 8에서 막습니다.</summary>
    public static double TileRowGap(double card) => Math.Min(TileGap(card), TileRowGapMax);

    /// <summary>카드 둘레 여백 — (간격−1)/2 의 정수 부분, 최대 6.</summary>
    public static double TilePad(double card) => Math.Min(TilePadMax, Math.Floor((TileGap(card) - 1d) / 2));

    /// <summary>여백을 빼고 칸 사이에 남는 간격.</summary>
    public static double TileCellGap(double card) => TileGap(card) - 2 * TilePad(card);

    /// <summary>카드와 칸의 두께.</summary>
    public static (Thickness Card, Thickness Cell) TileBox(double card)
    {
        var pad = TilePad(card);
        var row = TileRowGap(card);
        var band = Math.Floor(row / 2);
        // An odd row gap leaves one pixel, which goes to the cell's bottom margin. Example: card
        // 100 gives gap 15, row gap 8, pad 6 and band 4, so Card is (5,3,5,3) and Cell is
        // (0,0,3,0).
        return (new Thickness(pad - 1, band - 1, pad - 1, band - 1), new Thickness(0, 0, TileCellGap(card), row - 2 * band));
    }

    /// <summary>크기 값(0 ~ 100) → 줄 썸네일 높이.</summary>
    public static double ListThumbOf(double size) => Math.Round(ListThumbMin + (double.IsFinite(size) ? Math.Clamp(size, 0, ListSizeMax) : 0) / ListSizeMax * (ListThumbMax - ListThumbMin));

    /// <summary>줄 썸네일 높이 → 너비(16:9).</summary>
    public static double ListThumbWidthOf(double height) => Math.Round(height * CardRatio);

    /// <summary>줄 높이 = 썸네일 높이 + 세로 여백, 최소 줄 높이 이상.</summary>
    public static double ListRowOf(double height) => Math.Max(ListRow, height + ListRowPad);

    /// <summary>Alt+휠로 칸 크기를 조절합니다.</summary>
    public static double WheelSize(double now, double delta, double min, double max)
        => Math.Clamp(Math.Round(now + Math.Sign(delta) * WheelTileStep * Math.Max(1, Math.Abs(delta) / 120d)), min, max);
    /// <summary>
    /// Math.Round rounds halves to even here: width 200 gives 112.5, which becomes 112.
    /// </summary>
    public static double CardHeight(double width) => Math.Round(width / CardRatio);

    // ── 자세히 보기의 열 ──
    public static readonly string[] Columns = ["name", "date", "size", "length", "resolution", "kind"];
    /// <summary>
    /// Keep this in the same order and length as Columns, since each title sits at its key's index.
    /// </summary>
    public static readonly string[] ColumnTitles = ["이름", "날짜", "용량", "길이", "해상도", "종류"];

    // ── 옵션 표시 순서 ──
    public static readonly string[] OptionOrder = ["mode", "size", "details", "sort", "folders-first", "filter", "subfolders", "scrub"];
    /// <summary>
    /// Keep this in the same order and length as OptionOrder, since each title sits at its key's
    /// index.
    /// </summary>
    public static readonly string[] OptionTitles = ["보기 방식", "썸네일 크기", "칸 정보", "정렬", "폴더 먼저", "거르기", "하위 폴더 포함", "영상 훑어보기"];
}
