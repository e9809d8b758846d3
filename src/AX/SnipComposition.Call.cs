namespace AX;

internal sealed partial class SnipComposition
{
    /// <summary>COM 메서드를 v테이블 자리로 부른다 — 첫 인자는 언제나 인터페이스 자신, 돌려받는 것은 HRESULT.</summary>
    private static unsafe int Call(nint com, int index) =>
        ((delegate* unmanaged[Stdcall]<nint, int>)Slot(com, index))(com);

    /// <summary>
    /// Same call for methods that take one pointer after the interface; the pointer is passed
    /// through as is.
    /// </summary>
    private static unsafe int Call(nint com, int index, void* argument) =>
        ((delegate* unmanaged[Stdcall]<nint, void*, int>)Slot(com, index))(com, argument);
}
