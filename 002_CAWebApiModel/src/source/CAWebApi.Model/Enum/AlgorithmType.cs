/*
 * Two algorithm choices; Dstu comes first, so it is 0 and the default.
 */
using System;

namespace CAWebApi.Model.Enum
{
    public enum AlgorithmType
    {
        Dstu,
        Rsa
    }
}
