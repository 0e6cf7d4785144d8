using Microsoft.AspNetCore.Identity;

namespace PelvoTor.Data;

/// <summary>
/// Adds no members of its own, so only the standard Identity columns are stored.
/// </summary>
public class ApplicationUser : IdentityUser
{
}
