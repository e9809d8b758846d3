namespace EVRARO;

/// <summary>파이프 이름의 꼬리 — 같은 설치의 도구끼리만 기별이 닿게 설치마다 다르다(사용자 세션은 부르는 쪽이 붙인다).</summary>
public static class ToolScope {
  /// <summary>
  /// A property, so every pipe name reads AxPackage.Suffix anew.
  /// </summary>
  public static string Suffix => AxPackage.Suffix;
}
