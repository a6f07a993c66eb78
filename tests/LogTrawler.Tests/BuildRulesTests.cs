using LogTrawler.Sources;
using Xunit;

namespace LogTrawler.Tests;

public class BuildRulesTests
{
    [Fact]
    public void SqlGuardAcceptsSelect() => Assert.True(SqlGuard.IsReadOnly("SELECT 1"));
}
