// Stand-in for the licence server client: there is no licence server, so every check refuses.
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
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
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(challenge + "|" + featureId + "|" + status)));
            }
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

        protected TcLicensingException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
