/*
 * Members share CleaningPreset's names and order, so values zero to three match.
 */
namespace MetaClean.Windows;

public enum WatchPreset
{
    CredentialsOnly,
    PrivacyClean,
    AllRemovable,
    Custom
}
