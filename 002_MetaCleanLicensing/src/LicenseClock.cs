/*
 * Supplies the current UTC time; SystemLicenseClock reads it from DateTimeOffset.UtcNow.
 */
namespace MetaClean.Licensing;

public interface ILicenseClock
{
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemLicenseClock : ILicenseClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
