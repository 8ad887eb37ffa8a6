/*
 * Severity levels for log messages, from plain information to errors.
 */
namespace LMaxFeeder
{
    public enum LogLevel
    {
        Info,
        StrongInfo,
        Error
    }
}
