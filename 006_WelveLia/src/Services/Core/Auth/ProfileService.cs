using WelveLia.Services.Interfaces.Core.Identity;

using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using WelveLia.Infrastructure.Identity;
using WelveLia.Infrastructure.Persistence.Context;
using Microsoft.AspNetCore.Identity;
using System.Security.Claims;
using Exception = System.Exception;

namespace WelveLia.Services.Core.Auth;

/// <summary>
/// Changes the avatar and display name of the user named by the principal's NameIdentifier claim.
/// </summary>
public class ProfileService : IProfileService
{
    private readonly UserManager<ApplicationUser> _userManager;
    private readonly PSDatabaseContext _dbContext;
    private readonly IWebHostEnvironment _environment;
    public ProfileService(
        UserManager<ApplicationUser> userManager,
        IWebHostEnvironment environment,
        PSDatabaseContext dbContext)
    {
        _userManager = userManager;
        _environment = environment;
        _dbContext = dbContext;
    }

    public async Task<string> UpdateAvatarAsync(IFormFile avatar, ClaimsPrincipal userPrincipal, CancellationToken cancellationToken)
    {
        // Verify the presence of an uploaded file
        if (avatar == null || avatar.Length == 0)
            throw new ArgumentException("No file selected for upload.");

        // Check allowed file extensions
        var fileExtension = Path.GetExtension(avatar.FileName).ToLowerInvariant();
        // The extension is lowercased first, so "photo.PNG" is accepted as ".png".
        var allowedExtensions = new[] { ".jpg", ".jpeg", ".png" };
        if (!allowedExtensions.Contains(fileExtension))
            throw new ArgumentException("Unsupported file format.");

        // Generate a unique name for the file
        var fileName = Guid.NewGuid().ToString() + fileExtension;
        // This folder matches the "/uploads/avatars/" prefix written to AvatarUrl below; the two
        // must change together.
        var uploadsFolder = Path.Combine(_environment.WebRootPath, "uploads", "avatars");

        // Retrieve the user ID from the claims
        var userId = userPrincipal.FindFirstValue(ClaimTypes.NameIdentifier);
        // A principal without a NameIdentifier claim cannot be tied to a user.
        if (string.IsNullOrEmpty(userId))
            throw new UnauthorizedAccessException("User is not authenticated.");

        // Find the user by ID
        var user = await _userManager.FindByIdAsync(userId) ?? throw new UnauthorizedAccessException("User not found.");

        // Delete the old avatar if it exists
        if (!string.IsNullOrEmpty(user.AvatarUrl))
        {
            // The stored URL starts with '/'. Path.Combine would treat that as rooted and drop
            // WebRootPath, so the slash is trimmed first.
            var oldFilePath = Path.Combine(_environment.WebRootPath, user.AvatarUrl.TrimStart('/'));
            if (File.Exists(oldFilePath))
            {
                File.Delete(oldFilePath);
            }
        }

        // Create the folder if it doesn't exist
        if (!Directory.Exists(uploadsFolder))
        {
            // Also creates any missing parent folders.
            Directory.CreateDirectory(uploadsFolder);
        }

        // Full path of the file
        var filePath = Path.Combine(uploadsFolder, fileName);

        // Save the file to the server
        await using (var stream = new FileStream(filePath, FileMode.Create))
        {
            // FileMode.Create would overwrite an existing file, but the GUID name keeps each
            // upload in a new file.
            await avatar.CopyToAsync(stream, cancellationToken);
        }

        // Update the user's avatar in the database
        user.AvatarUrl = "/uploads/avatars/" + fileName;

        var result = await _userManager.UpdateAsync(user);
        if (!result.Succeeded)
            throw new Exception("Failed to update user avatar.");

        // Return the path to the uploaded avatar
        return user.AvatarUrl;
    }

    /// <summary>
    /// The display name is stored as given; no length or content rules are applied here.
    /// </summary>
    public async Task UpdateDisplayNameAsync(string displayName, ClaimsPrincipal userPrincipal, CancellationToken cancellationToken)
    {
        // Retrieve the logged-in user
        var userId = userPrincipal.FindFirstValue(ClaimTypes.NameIdentifier);
        if (string.IsNullOrEmpty(userId))
            throw new UnauthorizedAccessException("User is not authenticated.");

        var user = await _userManager.FindByIdAsync(userId) ?? throw new UnauthorizedAccessException("User not found.");

        user.DisplayName = displayName;

        var result = await _userManager.UpdateAsync(user);
        if (!result.Succeeded)
            throw new Exception("Failed to update preferred language.");
    }
}   
