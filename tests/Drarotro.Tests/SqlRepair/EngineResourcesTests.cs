using System;
using Drarotro.SqlRepair.Engine;
using Xunit;

namespace Drarotro.Tests.SqlRepair
{
    public class EngineResourcesTests
    {
        [Fact]
        public void InitContext_WithNoServer_ReportsTheRebuiltConnectionText()
        {
            var ex = Assert.Throws<Exception>(() => SqlEngine.InitContext("Data Source=127.0.0.1,1;User ID=sa;Password=x;Connect Timeout=1"));
            Assert.Equal("Unable to connect to the SQL Server.", ex.Message);
        }
    }
}
