/*
 * Three certificate kinds; Root is 0, so an unset field holds it.
 */
namespace CAWebApi.Model.Enum
{
    public enum CaCertificateType
    {
        Root,
        Tsp,
        Ocsp
    }
}
