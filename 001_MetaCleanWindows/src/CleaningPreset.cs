/*
 * Members share WatchPreset's names and order, so values zero to three match.
 */
namespace MetaClean.Windows;

public enum CleaningPreset
{
    CredentialsOnly,
    PrivacyClean,
    AllRemovable,
    Custom
}
