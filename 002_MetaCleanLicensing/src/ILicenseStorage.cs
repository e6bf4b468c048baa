/*
 * Defines where the installation id and the stored licence record are kept.
 */
namespace MetaClean.Licensing;

public interface ILicenseStorage
{
    Guid InstallationId();

    StoredLicense? Load();

    void Save(StoredLicense value);

    void PurgeAuthorization();
}
