/*
 * Names the three kinds of match by which an item was found.
 */
namespace BirthdayReminder;

public enum MatchKind
{
    ExactAppId,
    ExactNormalizedTitle,
    PublicCatalogAlias
}
