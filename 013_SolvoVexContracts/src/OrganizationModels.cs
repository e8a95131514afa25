/*
 * Plain profile records: a user's ID, email, and organizations with their roles.
 */
namespace SolvoVex.Contracts;

public sealed record OrganizationInfo(Guid Id, string Name, string Role);

public sealed record ManagementProfile(string UserId, string Email, OrganizationInfo[] Organizations);
