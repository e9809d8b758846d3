using System.Net;
using System.Net.Http;

namespace AX
{
    /// <summary>신고 받는 곳이 신고를 거절했다. Permanent 면 같은 신고를 다시 보내도 받지 않는다(다시 묻지 않는다).</summary>
    public sealed class ReportRejectedException : HttpRequestException
    {
        /// <summary>
        /// The status is kept both as an int and as the base class's status code. When an error is
        /// given it is appended, as "· 429 · text".
        /// </summary>
        public ReportRejectedException(int status, string? error, bool permanent)
            : base($"신고를 받지 않음 · {status}" + (error == null ? "" : " · " + error), null, (HttpStatusCode)status)
        {
            Status = status;
            Error = error;
            Permanent = permanent;
        }

        public bool Permanent { get; }

        public int Status { get; }

        public string? Error { get; }
    }
}
