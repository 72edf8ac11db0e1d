using System;

namespace WellaZa
{
    /// <summary>An error answer of the elnoza.si API: HTTP status, the JSON error code and its description.</summary>
    internal class ApiException : Exception
    {
        public int Status { get; private set; }
        public string Code { get; private set; }
        public string Detail { get; private set; }

        public ApiException(int status, string code, string detail, string message) : base(message)
        {
            Status = status;
            Code = code ?? "";
            Detail = detail ?? "";
        }
    }
}
