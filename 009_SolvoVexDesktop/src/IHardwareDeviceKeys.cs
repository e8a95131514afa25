/*
 * Defines creating, opening and deleting RSA keys, each by name.
 */
using System.Security.Cryptography;

namespace SolvoVex.Desktop
{
    internal interface IHardwareDeviceKeys { RSA Create(string name); RSA Open(string name); void Delete(string name); }
}
