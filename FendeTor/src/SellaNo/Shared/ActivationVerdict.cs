/*
 * Three-way license verdict, keeping Undetermined apart from NotLicensed.
 */
using System.Net.Http;
using System.Security.Cryptography;

namespace SellaNo.Shared
{
    public enum ActivationVerdict
    {
        Licensed,
        NotLicensed,
        Undetermined
    }
}
