/*
 * Carries a short error code for rejected enrollment input, exposed separately as Code.
 */
namespace SolvoVex.RdpExtension.Manager;

internal sealed class EnrollmentInputException : Exception
{
    public EnrollmentInputException(string code) : base(code)
    {
        Code = code;
    }

    internal string Code { get; }
}
