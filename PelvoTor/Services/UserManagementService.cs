/*
 * Wraps ASP.NET Core Identity's UserManager to list, create, edit and delete users and to reset
 * their passwords. Permissions are stored as user claims of type "permission", and admin status is
 * membership in the "Admin" role, with a separate "SuperAdmin" role. Methods that change another
 * account take the acting user's id, look that user up, and treat a missing actor as not
 * SuperAdmin. Changes return an (ok, error) tuple instead of throwing; the error is empty on
 * success and otherwise holds a message or Identity error descriptions joined with "; ".
 */
using PelvoTor.Data;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;

namespace PelvoTor.Services;

public class UserManagementService
{
    private readonly UserManager<ApplicationUser> _userManager;

    public UserManagementService(UserManager<ApplicationUser> userManager)
    {
        _userManager = userManager;
    }

    /// <summary>
    /// Loads every user into memory, then awaits two queries per user for roles and claims, so the
    /// work grows with the user count. Permission claims with the same value collapse into one
    /// entry in the set.
    /// </summary>
    public async Task<List<UserDto>> GetAllUsersAsync()
    {
        var users = _userManager.Users.ToList();
        var result = new List<UserDto>();
        
        foreach (var u in users)
        {
            var roles = await _userManager.GetRolesAsync(u);
            var claims = await _userManager.GetClaimsAsync(u);
            var perms = claims.Where(c => c.Type == "permission").Select(c => c.Value).ToHashSet();
            
            result.Add(new UserDto(
                u.Id,
                u.UserName ?? string.Empty,
                roles.Contains("Admin"),
                roles.Contains("SuperAdmin"),
                perms
            ));
        }
        
        return result;
    }

    public async Task<(bool ok, string error)> CreateUserAsync(string userName, string password, bool isAdmin, HashSet<string> permissions)
    {
        // Only a blank name is checked here; password rules are left to CreateAsync, whose errors
        // come back joined.
        if (string.IsNullOrWhiteSpace(userName))
        {
            return (false, "Nazwa użytkownika jest wymagana.");
        }

        // The name lookup runs before CreateAsync so that a taken name returns this specific
        // message.
        var existing = await _userManager.FindByNameAsync(userName);
        if (existing is not null)
        {
            return (false, "Użytkownik o tej nazwie już istnieje.");
        }

        var user = new ApplicationUser { UserName = userName };
        var createRes = await _userManager.CreateAsync(user, password);
        if (!createRes.Succeeded)
        {
            return (false, string.Join("; ", createRes.Errors.Select(e => e.Description)));
        }

        // The results of AddToRoleAsync and AddClaimAsync are not inspected, so success is
        // reported once the user row exists.
        if (isAdmin)
        {
            await _userManager.AddToRoleAsync(user, "Admin");
        }

        foreach (var p in permissions)
        {
            await _userManager.AddClaimAsync(user, new Claim("permission", p));
        }

        return (true, string.Empty);
    }

    /// <summary>
    /// Checks run in this order: the target must exist, the target must not be SuperAdmin, and then
    /// a non-SuperAdmin actor may neither grant Admin nor edit someone already in Admin. For
    /// example, an Admin actor editing a plain user with makeAdmin false passes, but the same call
    /// with makeAdmin true is refused.
    /// </summary>
    public async Task<(bool ok, string error)> UpdatePermissionsAsync(string actorId, string targetUserId, bool makeAdmin, HashSet<string> permissions)
    {
        var target = await _userManager.FindByIdAsync(targetUserId);
        if (target is null)
        {
            return (false, "Użytkownik nie istnieje.");
        }

        var targetIsSuperAdmin = await _userManager.IsInRoleAsync(target, "SuperAdmin");
        if (targetIsSuperAdmin)
        {
            return (false, "Nie można edytować konta SuperAdmin.");
        }

        var actor = await _userManager.FindByIdAsync(actorId);
        var actorIsSuperAdmin = actor is not null && await _userManager.IsInRoleAsync(actor, "SuperAdmin");
        if (!actorIsSuperAdmin && (makeAdmin || await _userManager.IsInRoleAsync(target, "Admin")))
        {
            return (false, "Tylko SuperAdmin może nadawać rolę Admin.");
        }

        var targetIsAdmin = await _userManager.IsInRoleAsync(target, "Admin");
        // The role is changed only when the current state differs from the requested one.
        if (makeAdmin && !targetIsAdmin)
        {
            await _userManager.AddToRoleAsync(target, "Admin");
        }
        else if (!makeAdmin && targetIsAdmin)
        {
            await _userManager.RemoveFromRoleAsync(target, "Admin");
        }

        // Replaces the permission set as a whole: all existing "permission" claims are removed and
        // each requested one is added. Other claim types are left alone, and an empty set leaves
        // the user with no permissions.
        var existingClaims = (await _userManager.GetClaimsAsync(target))
            .Where(c => c.Type == "permission").ToList();
        await _userManager.RemoveClaimsAsync(target, existingClaims);

        foreach (var p in permissions)
        {
            await _userManager.AddClaimAsync(target, new Claim("permission", p));
        }

        // A new security stamp lets sign-ins that are validated against the stamp pick up the
        // changed role and claims.
        await _userManager.UpdateSecurityStampAsync(target);
        return (true, string.Empty);
    }

    // Blokada usunięcia: konto SuperAdmin i bazowe konto admin; konta Admin — tylko przez SuperAdmina.
    public async Task<(bool ok, string error)> DeleteUserAsync(string actorId, string targetUserId)
    {
        var target = await _userManager.FindByIdAsync(targetUserId);
        if (target is null)
        {
            return (false, "Użytkownik nie istnieje.");
        }

        if (await _userManager.IsInRoleAsync(target, "SuperAdmin"))
        {
            return (false, "Nie można usunąć konta SuperAdmin.");
        }

        // The base account is matched by name ignoring case, so "ADMIN" is also protected whatever
        // its roles.
        if (string.Equals(target.UserName, "admin", StringComparison.OrdinalIgnoreCase))
        {
            return (false, "Nie można usunąć bazowego konta admin.");
        }

        var actor = await _userManager.FindByIdAsync(actorId);
        var actorIsSuperAdmin = actor is not null && await _userManager.IsInRoleAsync(actor, "SuperAdmin");

        if (await _userManager.IsInRoleAsync(target, "Admin") && !actorIsSuperAdmin)
        {
            return (false, "Tylko SuperAdmin może usunąć konto Admin.");
        }

        var res = await _userManager.DeleteAsync(target);
        if (!res.Succeeded)
        {
            return (false, string.Join("; ", res.Errors.Select(e => e.Description)));
        }

        return (true, string.Empty);
    }

    // Resetuje hasło użytkownika bez podawania starego hasła.
    // Tylko SuperAdmin może resetować hasła SuperAdmin i cudzych kont Admin.
    public async Task<(bool ok, string error)> ChangePasswordAsync(string actorId, string targetUserId, string newPassword)
    {
        var target = await _userManager.FindByIdAsync(targetUserId);
        if (target is null)
        {
            return (false, "Użytkownik nie istnieje.");
        }

        var actor = await _userManager.FindByIdAsync(actorId);
        var actorIsSuperAdmin = actor is not null && await _userManager.IsInRoleAsync(actor, "SuperAdmin");
        var targetIsSuperAdmin = await _userManager.IsInRoleAsync(target, "SuperAdmin");

        if (targetIsSuperAdmin && !actorIsSuperAdmin)
        {
            return (false, "Nie można zmienić hasła konta SuperAdmin.");
        }

        // An Admin who is not SuperAdmin may still reset their own password, because the actor's
        // id equals the target's id. A missing actor gives null, which never matches, so the reset
        // is refused.
        if (await _userManager.IsInRoleAsync(target, "Admin") && !actorIsSuperAdmin && actor?.Id != target.Id)
        {
            return (false, "Tylko SuperAdmin może zmienić hasło konta Admin.");
        }

        // The reset token is generated and used at once, so no old password is needed; password
        // validators still apply inside ResetPasswordAsync.
        var token = await _userManager.GeneratePasswordResetTokenAsync(target);
        var res = await _userManager.ResetPasswordAsync(target, token, newPassword);
        if (!res.Succeeded)
        {
            return (false, string.Join("; ", res.Errors.Select(e => e.Description)));
        }

        await _userManager.UpdateSecurityStampAsync(target);
        return (true, string.Empty);
    }

    /// <summary>
    /// A read-only view built by GetAllUsersAsync. IsAdmin and IsSuperAdmin reflect separate roles,
    /// so both can be true for the same user.
    /// </summary>
    public record UserDto(
        string Id,
        string UserName,
        bool IsAdmin,
        bool IsSuperAdmin,
        HashSet<string> Permissions
    );
}
