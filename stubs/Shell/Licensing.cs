// Stand-in for the licence server client: there is no licence server, so every check refuses.
using System;
using System.Collections.Generic;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;
using Valdano.Licensing.Base.Results;

namespace Valdano.Licensing.Base.Results
{
    public class TcLicensingServerCheckResult
    {
        public string ErrorCode { get; set; }
        public string ErrorText { get; set; }
    }

    public class TcLicensingCheckResult
    {
        public bool Status { get; set; }
        public string Response { get; set; }
        public string ErrorCode { get; set; }
        public string ErrorText { get; set; }
        public IList<TcLicensingServerCheckResult> ErrorMessages { get; } = new List<TcLicensingServerCheckResult>();
    }
}

namespace Valdano.DradaRio.SystemFW.Licensing
{
    public enum TeFeatureId
    {
        TT
    }

    public static class TcLicenseUtil
    {
        public static string GenerateChallenge()
        {
            return Guid.NewGuid().ToString("N");
        }

        public static TcLicensingCheckResult CheckLicense(string challenge, TeFeatureId featureId)
        {
            return new TcLicensingCheckResult
            {
                Status = false,
                ErrorCode = "NoLicenseServer",
                ErrorText = "No licence server is available to grant feature " + featureId
            };
        }

        public static string GetLicenseCheckResponse(string challenge, TeFeatureId featureId, bool status)
        {
            // Asked only after a check grants the licence, which no check here does.
            return null;
        }

        public static bool IsResponseValid(string response, string expectedResponse)
        {
            // Without a licence server no response can be verified.
            return false;
        }
    }

    [Serializable]
    public class TcLicensingException : TcException
    {
        public TcLicensingException(string message) : base(message)
        {
        }
    }
}
