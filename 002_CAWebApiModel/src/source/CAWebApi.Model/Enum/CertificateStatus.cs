/*
 * Certificate states numbered 0 to 6; Undefined is the default.
 */
using System;

namespace CAWebApi.Model.Enum
{
    public enum CertificateStatus
    {
        Undefined,
        Issued,
        Blocked,
        Renewed,
        Revoked,
        Expired,
        Replaced
    }
}
