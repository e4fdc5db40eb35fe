/*
 * Explicitly numbered status-change actions; an unset field holds Unknown (0).
 */
using System;

namespace CAWebApi.Model.Enum
{
    public enum ChangeCertStatus
    {
        Unknown = 0,
        Block = 1,
        Renew = 2,
        Revoke = 3
    }
}
