namespace AX;

/// <summary>도구가 받는 파일과 받지 않는 파일의 종류별 개수.</summary>
public sealed record SendSplit(IReadOnlyList<string> Accepted, IReadOnlyList<(string Kind, int Count)> Left);
