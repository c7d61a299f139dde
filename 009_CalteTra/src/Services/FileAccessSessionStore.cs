namespace CalteTra.Services;

public sealed class FileAccessSessionStore
{
}
