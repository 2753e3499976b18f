/*
 * Groups the "Database" test classes so xUnit runs them one after another and never alongside
 * other collections.
 */
using Xunit;

namespace IxleTia.ERechnungAssistent.Tests
{
    [CollectionDefinition("Database", DisableParallelization = true)]
    public class DatabaseCollection {}
}
