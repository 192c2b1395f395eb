using System;
using System.Collections.Generic;
using Lab.Desktop.Domain.Features.LocalUsers.Primitives;

namespace Lab.Desktop.Domain.Features.LocalUsers
{
    /// <summary>
    /// Fixed ids and keys for the built-in roles, so code and stored data can recognise them
    /// whatever text they show.
    /// </summary>
    public static class FactoryRoles
    {
        /// <summary>
        /// These ids are written into the seed rows and looked up later, so changing one breaks the
        /// match with a database already seeded.
        /// </summary>
        public static readonly Guid AdminRoleId = new("0a9e0001-0000-4000-8000-000000000001");
        public static readonly Guid OperatorRoleId = new("0a9e0001-0000-4000-8000-000000000002");
        public static readonly Guid ViewerRoleId = new("0a9e0001-0000-4000-8000-000000000003");
        public static readonly Guid AnonymousRoleId = new("0a9e0001-0000-4000-8000-000000000004");
        public static readonly Guid MaintainerRoleId = new("0a9e0001-0000-4000-8000-000000000005");
        public static readonly Guid DeveloperRoleId = new("0a9e0001-0000-4000-8000-000000000006");

        // The stable key of each seeded role. The seed stores it as the role's Name and
        // Description; the text shown for it is resolved at presentation (see EnglishNameOf).
        public const string AnonymousKey = "factory:anonymous";
        /// <summary>
        /// Stored as the seeded role's Name and Description; the text shown for it comes from
        /// EnglishNameOf, so these values must not change.
        /// </summary>
        public const string AdminKey = "factory:admin";
        public const string ViewerKey = "factory:viewer";
        public const string OperatorKey = "factory:operator";
        public const string MaintainerKey = "factory:maintainer";
        public const string DeveloperKey = "factory:developer";

        // The English text of the built-in roles, returned by EnglishNameOf for their keys.
        public const string AnonymousName = "Not signed in";
        /// <summary>
        /// English text only; changing it changes what AnswersTo accepts as a name but not what is
        /// stored.
        /// </summary>
        public const string AdminName = "Admin";
        public const string OperatorName = "Operator";
        public const string ViewerName = "Viewer";
        public const string MaintainerName = "Maintainer";
        public const string DeveloperName = "Developer";

        /// <summary>
        /// The English text of a built-in role's stored key, or <paramref name="stored"/> itself
        /// for anything else, such as a role an operator added.
        /// </summary>
        public static string EnglishNameOf(string stored) => stored switch
        {
            AnonymousKey => AnonymousName,
            AdminKey => AdminName,
            ViewerKey => ViewerName,
            OperatorKey => OperatorName,
            MaintainerKey => MaintainerName,
            DeveloperKey => DeveloperName,
            _ => stored
        };

        /// <summary>
        /// Whether <paramref name="candidate"/>, trimmed, names the role stored as
        /// <paramref name="stored"/> — either its stored text or its English name, ignoring case.
        /// An empty candidate names nothing.
        /// </summary>
        public static bool AnswersTo(string stored, string? candidate)
        {
            // A null or all-whitespace candidate trims to empty and matches no role.
            var word = candidate?.Trim();
            if (string.IsNullOrEmpty(word)) return false;
            // Either form matches, so "admin" and "factory:admin" both name the seeded admin role;
            // the stored text is compared untrimmed.
            return string.Equals(stored, word, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(EnglishNameOf(stored), word, System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The roles a new database starts with.
        /// </summary>
        public static IReadOnlyList<LocalRole> CreateSeed() =>
        [
            new()
            {
                // Only the admin and anonymous rows get their own Kind; the other four are Custom
                // and differ only by key and permission mask.
                Id = AdminRoleId,
                Name = AdminKey,
                Description = AdminKey,
                Kind = LocalRoleKind.Admin,
                Permissions = LocalPermissionRules.AdminMask
            },
            new()
            {
                Id = AnonymousRoleId,
                Name = AnonymousKey,
                Description = AnonymousKey,
                Kind = LocalRoleKind.Anonymous,
                Permissions = LocalPermissionRules.AnonymousMask
            },
            new()
            {
                Id = ViewerRoleId,
                Name = ViewerKey,
                Description = ViewerKey,
                Kind = LocalRoleKind.Custom,
                Permissions = LocalPermissionRules.ViewerMask
            },
            new()
            {
                Id = OperatorRoleId,
                Name = OperatorKey,
                Description = OperatorKey,
                Kind = LocalRoleKind.Custom,
                Permissions = LocalPermissionRules.OperatorMask
            },
            new()
            {
                Id = MaintainerRoleId,
                Name = MaintainerKey,
                Description = MaintainerKey,
                Kind = LocalRoleKind.Custom,
                Permissions = LocalPermissionRules.MaintainerMask
            },
            new()
            {
                Id = DeveloperRoleId,
                Name = DeveloperKey,
                Description = DeveloperKey,
                Kind = LocalRoleKind.Custom,
                Permissions = LocalPermissionRules.DeveloperMask
            }
        ];
    }
}
