using ELVIVEX.Templater;
using Xunit;

namespace ELVIVEX.Templater.Tests
{
    public class DocumentFactoryTests
    {
        [Fact]
        public void BuilderBuildsAFactory()
        {
            Assert.NotNull(DocumentFactory.Builder().Build());
        }
    }
}
