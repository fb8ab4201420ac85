/*
 * Checks a profile's fields and a password against fixed formats and ranges. It throws
 * ArgumentException with a user-facing message at the first broken rule.
 */
using System.Text.RegularExpressions;

namespace DordeLix.Core;

public static class ProfileValidation
{
    public static void Validate(PlayerProfile profile, bool allowEmptyUsername = false)
    {
        if (!Regex.IsMatch(profile.Id, "^[a-f0-9]{32}$")) throw new ArgumentException("Invalid profile identifier.");
        if (profile.Name.Length is < 1 or > 48 || profile.Name.Any(char.IsControl))
            throw new ArgumentException("Use a profile name of 1–48 characters.");
        GameOptions.Validate(profile.GameOptions);
        // The username check is skipped only when empty names are allowed and the name is empty.
        // ProfileStore passes true, so a profile without a username can still be loaded and saved.
        if (!allowEmptyUsername || profile.Username.Length != 0)
        {
            if (!Regex.IsMatch(profile.Username, "^[A-Za-z0-9_]{3,16}$"))
                throw new ArgumentException("Your game username must contain 3–16 letters, numbers or underscores.");
        }
        // Game and menu resolutions must both fall between 640×480 and 7680×4320.
        if (profile.Width is < 640 or > 7680 ||
            profile.Height is < 480 or > 4320 ||
            profile.MenuWidth is < 640 or > 7680 ||
            profile.MenuHeight is < 480 or > 4320)
            throw new ArgumentException("Choose a supported screen resolution.");
        if (profile.EnabledModules.Count > 256 || profile.EnabledModules.Any(x => !Regex.IsMatch(x, "^[a-z0-9-]{1,64}$")))
            throw new ArgumentException("Invalid addon selection.");
        // At most two packs are allowed, each nexthd or xiview. A null set fails here instead of
        // throwing later.
        if (profile.EnabledTexturePacks is null ||
            profile.EnabledTexturePacks.Count > 2 ||
            profile.EnabledTexturePacks.Any(x => x is not ("nexthd" or "xiview")))
            throw new ArgumentException("Invalid visual pack selection.");
    }

    public static void Password(string password)
    {
        // Accepts 1–32 printable ASCII characters, space through tilde. Tabs and any non-ASCII
        // letter fail.
        if (password.Length is < 1 or > 32 || password.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException("Use your game password (up to 32 English letters, numbers, symbols or spaces).");
    }
}
