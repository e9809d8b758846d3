using System.Runtime.InteropServices;

namespace AX;

/// <summary>
/// 룰러 오버레이가 그래픽 카드로 직접 그리는 합성(DirectComposition) 장치 묶음.
/// </summary>
internal sealed partial class SnipComposition : IDisposable
{
    private nint _d3d;
    private nint _context;
    private nint _dcomp;

    [DllImport("d3d11.dll")]
    private static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels,
        uint levels, uint sdkVersion, out nint device, out int featureLevel, out nint context);

    [DllImport("dcomp.dll")]
    private static extern int DCompositionCreateDevice(nint dxgiDevice, in Guid iid, out nint device);

    /// <summary>하드웨어 그래픽 장치로 만들었는지 — 아니면 소프트웨어 래스터.</summary>
    public bool Hardware { get; private set; }

    private readonly record struct SurfaceSize(int Width, int Height, bool Drawn);

    private readonly Dictionary<nint, SurfaceSize> _sizes = [];

    private SnipComposition()
    {
    }

    /// <summary>
    /// 하드웨어 장치, 안 되면 소프트웨어 래스터로 한 번 더 시도 — 그래픽 장치가 사라진 뒤에도 스냅을
    /// 열 수 있도록. 둘 다 안 되면 null.
    /// </summary>
    public static SnipComposition? TryCreate()
    {
        // 1 = D3D_DRIVER_TYPE_HARDWARE, 5 = D3D_DRIVER_TYPE_WARP
        foreach (var (driver, hardware) in new[] { (1, true), (5, false) })
        {
            // Each attempt gets its own fresh instance, so a failed hardware attempt leaves
            // nothing behind for the WARP attempt. Hardware records which driver worked.
            var composition = new SnipComposition { Hardware = hardware };
            try
            {
                // 32 = D3D11_CREATE_DEVICE_BGRA_SUPPORT, 7 = D3D11_SDK_VERSION
                if (D3D11CreateDevice(nint.Zero, driver, nint.Zero, 32u, nint.Zero, 0,
                    7u, out composition._d3d, out _, out composition._context) < 0)
                    continue;

                // DXGI 장치를 꺼내 DirectComposition에 넘긴다 — 표면은 이 장치를 타고 그래픽 카드에서 합성된다.
                var iidDxgi = new Guid("54ec77fa-1377-44e6-8c32-88fd5f44c84c");
                if (Marshal.QueryInterface(composition._d3d, in iidDxgi, out var dxgi) < 0)
                {
                    composition.Dispose();
                    continue;
                }

                var iidDComp = new Guid("c37ea93a-e7aa-450d-b16f-9746cb0407f3");
                var hr = DCompositionCreateDevice(dxgi, in iidDComp, out composition._dcomp);
                // The reference from QueryInterface is released before hr is checked, so it is
                // freed on both the success and the failure path.
                Marshal.Release(dxgi);
                if (hr < 0)
                {
                    composition.Dispose();
                    continue;
                }

                return composition;
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                // OS 구성요소가 없는 곳 — d3d11/dcomp는 다른 수단으로는 쓸 수 없다.
                composition.Dispose();
                // A missing DLL or entry point would fail the same way for WARP, so return null
                // instead of trying the next driver.
                return null;
            }
        }
        return null;
    }

    /// <summary>그래픽 장치가 아직 살아 있는지 — 최소화·세션 잠금·원격 전환 따위로 장비가 사라졌을 수 있다.</summary>
    public unsafe bool Valid()
    {
        // After Dispose or a failed creation the handle is zero. Report the device as invalid
        // without calling through it.
        if (_dcomp == nint.Zero) return false;
        var valid = 0;
        return Call(_dcomp, 26, &valid) >= 0 && valid != 0;
    }

    /// <summary>지금까지 쌓은 비주얼을 그래픽 카드에 제출한다.</summary>
    public void Commit() => Check(Call(_dcomp, 3), "Commit");

    /// <summary>표면을 내려놓는다 — 더는 그리지 않는 표면은 합성에서 빼야 그래픽 카드가 놓아준다.</summary>
    public void ReleaseSurface(nint surface)
    {
        // Drop the cached size first, so a later surface that gets the same pointer value does not
        // pick up a stale size.
        _sizes.Remove(surface);
        Release(surface);
    }

    /// <summary>인터페이스 참조를 놓는다 — 0이면 아무것도 하지 않는다.</summary>
    public static void Release(nint unknown)
    {
        if (unknown != nint.Zero) Marshal.Release(unknown);
    }

    public void Dispose()
    {
        _sizes.Clear();
        // References are released in reverse order of creation.
        Release(_dcomp);
        Release(_context);
        Release(_d3d);
        // Zeroing the handles makes a second Dispose do nothing, because Release skips zero.
        _dcomp = _context = _d3d = nint.Zero;
    }

    /// <summary>COM 호출규약 — v테이블의 index번 함수를 꺼낸다.</summary>
    private static unsafe nint Slot(nint com, int index) => ((nint*)*(nint*)com)[index];

    private static void Check(int hr, string what)
    {
        // A negative HRESULT means failure. The message shows it as eight hex digits, so -1 prints
        // as 0xFFFFFFFF.
        if (hr < 0) throw new COMException($"합성 레이어 {what} 실패 0x{hr:X8}", hr);
    }

    private struct Box
    {
        public uint Left, Top, Front, Right, Bottom, Back;
    }

    private struct Point { public int X, Y; }
    private struct Rect { public int Left, Top, Right, Bottom; }
}
