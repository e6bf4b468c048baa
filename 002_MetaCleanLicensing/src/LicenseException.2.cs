namespace MetaClean.Licensing;

public sealed partial class LicenseException
{
    /// <summary>Creates the exception for an error, with the message MessageFor gives it.</summary>
    public LicenseException(LicenseError error) : base(MessageFor(error)) => Error = error;
}
